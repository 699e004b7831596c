/*
 * Toolbar control showing a login-status indicator and a button with the selected trading
 * account's name; pressing the button refreshes and opens a MainTradeAccountSelectContentMenu
 * below it. The content is built in InitControl on every Loaded, starting from the caller
 * manager's current account. A menu choice is broadcast through a static event, so every live
 * instance updates its selected account, button text, tooltip and automation name.
 * ExitCurrentAccount logs out the selected account and broadcasts the first saved account that
 * still has a caller.
 */
using Avalonia.Automation.Peers;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using System;

namespace GalvaRia.CompositeControl
{
    public class MainTradeAccountSelectControl : Avalonia.Controls.ContentControl, IDisposable
    {
        private MainTradeAccountSelectContentMenu _accountMenu;
        private TradeLoginStatusControl _loginStatusControl;
        private FxButton _btnAccount;
        private ITrade _tradeService;

        public BrokerAccount SelectedAccount { get; private set; }
        /// <summary>
        /// Static, so a choice made in any instance reaches all instances; each subscribes in its
        /// constructor and unsubscribes in Dispose.
        /// </summary>
        private static event Action<BrokerAccount> ChangeAccount;
        public MainTradeAccountSelectControl()
        {
            _tradeService = ServiceLocator.GetService<ITrade>();
            // The child controls don't exist until Loaded runs InitControl, so _btnAccount and
            // _loginStatusControl are null before then.
            this.Loaded += MainTradeAccountSelectControl_Loaded;
            ChangeAccount += MainTradeAccountSelectControl_ChangeAccount;
        }

        private void MainTradeAccountSelectControl_Loaded(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            InitControl();
        }


        /// <summary>
        /// May return null when no account is current, in which case the button is left without
        /// content.
        /// </summary>
        private BrokerAccount GetCurrentTradeAccount()
        {

            return _tradeService.TradeCallerManagerService.CurrentAccount;

        }

        /// <summary>
        /// 退出当前账户 调用场景是-在杠杆配资授权用户账户时，需要额外退出别的账户
        /// </summary>
        public void ExitCurrentAccount()
        {

            if (SelectedAccount == null)
            {
                return;
            }

            _tradeService.TradeCallerManagerService.Logout(SelectedAccount, false);


            // Walks the saved accounts in order, padding ids the same way as the menu, and
            // broadcasts only the first one with an existing caller; if none has one, nothing more
            // happens.
            foreach (var settingAccount in TradeAccountSelectManager.HistroyLoginConfig.SettingAccounts)
            {

                var brokerAccount = new BrokerAccount { AccountID = settingAccount.Account, CompanyID = settingAccount.CompanyID, CounterID = settingAccount.CounterID };
                if (_tradeService.TradeHelperService.IsXJYXone(settingAccount.CompanyID, settingAccount.CounterID))
                {
                    brokerAccount.AccountID = brokerAccount.AccountID.PadLeft(12, '0');
                }

                if (_tradeService.TradeCallerManagerService.Exists(brokerAccount))
                {
                 
                    AccountMenuItemClick(brokerAccount, false);
                    
                    return;
                }
            }
 
        }

        /// <summary>
        /// 设置当前账户
        /// </summary>
        /// <param name="brokerAccount"></param>
        public void SetAccount(BrokerAccount brokerAccount)
        {
            // Must run after Loaded, because it uses _btnAccount and _loginStatusControl without a
            // null check; unlike the broadcast handler it also updates the login status.
            SelectedAccount = brokerAccount;
            var name = _tradeService.TradeHelperService.GetBrokerAccountName(SelectedAccount);
            _btnAccount.Content = name;
            Avalonia.Controls.ToolTip.SetTip(_btnAccount, name);
            UpdateAccountAutomation(name);
            _loginStatusControl.LoginStatus = _tradeService.TradeHelperService.GetLoginStatus(SelectedAccount) ? ConnectStatus.LoginSuccess : ConnectStatus.None;

        }

        /// <summary>
        /// Handles the static broadcast, including ones raised by this instance itself.
        /// </summary>
        private void MainTradeAccountSelectControl_ChangeAccount(BrokerAccount brokerAccount)
        {
            SelectedAccount = brokerAccount;
            // Before load only SelectedAccount is stored, and InitControl later replaces it with
            // the manager's current account.
            if (_btnAccount == null)
            {
                return;
            }
            var name = _tradeService.TradeHelperService.GetBrokerAccountName(SelectedAccount);
            _btnAccount.Content = name;
            Avalonia.Controls.ToolTip.SetTip(_btnAccount, name);
            UpdateAccountAutomation(name);
        }

        /// <summary>
        /// Runs on each Loaded, rebuilding the panel, the menu and the button from scratch.
        /// </summary>
        private void InitControl()
        {
            IsTabStop = false;
            var stackPanel = new FxStackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A reload builds a new menu, so the old one drops its change subscription first.
            _accountMenu?.Dispose();
            _accountMenu = new MainTradeAccountSelectContentMenu();
            // Menu choices are routed into the static broadcast rather than applied to this
            // instance directly.
            _accountMenu.AccountMenuItemClick += AccountMenuItemClick;
            _accountMenu.PlacementTarget = this;
            _accountMenu.Placement = Avalonia.Controls.PlacementMode.Bottom;

            _loginStatusControl = new TradeLoginStatusControl
            {
                Margin = new Avalonia.Thickness(0, 0, 5, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center

            };
            _btnAccount = new FxButton { IsTabStop = false };
            GalvaRiaAutomation.SetControl(_btnAccount, "交易账号", "打开交易账号切换菜单", AutomationControlType.Button);
            _btnAccount.Click += _btnAccount_Click;

            stackPanel.Children.Add(_loginStatusControl);
            stackPanel.Children.Add(_btnAccount);

            this.Content = stackPanel;

            var account = GetCurrentTradeAccount();
            SelectedAccount = account;
            if (account != null)
            {
                var name = _tradeService.TradeHelperService.GetBrokerAccountName(account);
                _btnAccount.Content = name;
                Avalonia.Controls.ToolTip.SetTip(_btnAccount, name);
                UpdateAccountAutomation(name);

                // The indicator shows LoginSuccess when GetLoginStatus is true, otherwise None.
                _loginStatusControl.LoginStatus = _tradeService.TradeHelperService.GetLoginStatus(account) ? ConnectStatus.LoginSuccess : ConnectStatus.None;
            }
        }

        /// <summary>
        /// A null or whitespace name leaves only the base label; otherwise the name is appended
        /// after a space.
        /// </summary>
        private void UpdateAccountAutomation(string accountName)
        {
            var name = string.IsNullOrWhiteSpace(accountName) ? "交易账号" : "交易账号 " + accountName;
            GalvaRiaAutomation.SetControl(_btnAccount, name, "打开交易账号切换菜单", AutomationControlType.Button);
        }

        private void _btnAccount_Click(object sender, RoutedEventArgs e)
        {
            // The menu is refreshed with the current selection before every open so the right row
            // is checked.
            _accountMenu.InitAccountMenu(SelectedAccount);
            _accountMenu.Open();
        }

        private void AccountMenuItemClick(BrokerAccount brokerAccount, bool isNewLogin)
        {
            ChangeAccount?.Invoke(brokerAccount);
        }

        /// <summary>
        /// Unsubscribes from the static event, which would otherwise keep this instance reachable,
        /// and releases the menu's own subscription.
        /// </summary>
        public void Dispose()
        {
            ChangeAccount -= MainTradeAccountSelectControl_ChangeAccount;
            _accountMenu?.Dispose();
        }

    }
}
