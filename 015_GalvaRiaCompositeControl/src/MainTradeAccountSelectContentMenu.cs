/*
 * Context menu that lists the saved trading accounts in
 * TradeAccountSelectManager.HistroyLoginConfig.SettingAccounts, each showing whether it is logged
 * in, and ends with an add-account item. InitAccountMenu rebuilds all rows only while the change
 * flag is set; the flag starts true, is set by the manager's IsChangedEvent and is cleared after
 * each call, so other opens just refresh the login status of existing rows. Pressing a row logs
 * the account in if it has no caller yet, checks that row, reports through AccountMenuItemClick
 * and closes. A row's close button removes the account from history and logs it out unless it is
 * the current account. Dispose must be called when the menu is discarded, to drop the event
 * subscription.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl
{
    public class MainTradeAccountSelectContentMenu : FxContextMenu
    {
        /// <summary>
        /// Receives the chosen account and whether this press performed a new login.
        /// </summary>
        public Action<BrokerAccount, bool> AccountMenuItemClick;

        /// <summary>
        /// 添加交易账户
        /// </summary>
        public Action<TradeAccount> AddNewAccount;

        /// <summary>
        /// Fixed width given to the menu in the constructor.
        /// </summary>
        private const int _contextMenuWidth = 243;
        private const int _normalWidth = 300;
        private const int _addOneColumnWidth = 360;
        private IAuthenticationService _authCenter;
        private ITrade _tradeService;
        /// <summary>
        /// Account rows only, in the same order as in Items, without the trailing add-account item;
        /// refresh and selection walk this list.
        /// </summary>
        private List<TradeAccountMenuItem> _menuItems = new();
        /// <summary>
        /// Starts true so the first InitAccountMenu builds the rows.
        /// </summary>
        private bool _isChanged = true;
        public MainTradeAccountSelectContentMenu()
        {
            _authCenter = ServiceLocator.GetService<IAuthenticationService>();
            _tradeService = ServiceLocator.GetService<ITrade>();
            Width = _contextMenuWidth;
            // Keeps the menu subscribed until Dispose removes the handler.
            TradeAccountSelectManager.IsChangedEvent += TradeAccountSelectManager_IsChangedEvent;
        }

        private void TradeAccountSelectManager_IsChangedEvent(bool isChanged)
        {
            _isChanged = isChanged;

        }

        public void InitAccountMenu(BrokerAccount account)
        {
            var accounts = TradeAccountSelectManager.HistroyLoginConfig.SettingAccounts;
            // Rebuild path: clears both collections and creates one row per saved account.
            if (_isChanged)
            {
                Items.Clear();
                _menuItems.Clear();
                foreach (var settingAccount in accounts)
                {
                    var brokerAccount = new BrokerAccount
                    {
                        AccountID = settingAccount.Account,
                        CompanyID = settingAccount.CompanyID,
                        CounterID = settingAccount.CounterID
                    };
                    if (_tradeService.TradeHelperService.IsXJYXone(settingAccount.CompanyID, settingAccount.CounterID))
                    {
                        // Accounts for which IsXJYXone returns true are queried with the id
                        // zero-padded to 12 characters, for example "123456" becomes
                        // "000000123456"; ids of 12 or more characters are unchanged.
                        brokerAccount.AccountID = brokerAccount.AccountID.PadLeft(12, '0');
                    }
                    bool isLogin = _tradeService.TradeHelperService.GetLoginStatus(brokerAccount);
                    var menuItem = CreateMenuItem(_tradeService.TradeHelperService.GetBrokerAccountName(brokerAccount), settingAccount, isLogin);
                    Items.Add(menuItem);
                    _menuItems.Add(menuItem);
                }
                // The add-account item is added after all account rows and isn't kept in
                // _menuItems.
                var createAccoutMenuItem = new IconMenuItem("添加新账户", FigmaIconKeys.CommonAddCircle24, null);
                createAccoutMenuItem.Click += CreateAccoutMenuItem_Click;
                Items.Add(createAccoutMenuItem);
            }
            else
            {
                // Refresh path: reuses existing rows and only updates their connection state; a
                // saved account without a matching row gets no new row here.
                foreach (var settingAccount in accounts)
                {
                    var brokerAccount = new BrokerAccount
                    {
                        AccountID = settingAccount.Account,
                        CompanyID = settingAccount.CompanyID,
                        CounterID = settingAccount.CounterID
                    };

                    foreach (var menuItem in _menuItems)
                    {
                        // Rows are matched on all three of Account, CompanyID and CounterID,
                        // compared before the id is padded for the status query.
                        if (menuItem.Tag is SettingAccount t_settingAccount && t_settingAccount.Account == brokerAccount.AccountID && t_settingAccount.CompanyID == brokerAccount.CompanyID && t_settingAccount.CounterID == brokerAccount.CounterID)
                        {
                            if (_tradeService.TradeHelperService.IsXJYXone(settingAccount.CompanyID, settingAccount.CounterID))
                            {
                                brokerAccount.AccountID = brokerAccount.AccountID.PadLeft(12, '0');
                            }
                            menuItem.IsConnect = _tradeService.TradeHelperService.GetLoginStatus(brokerAccount);
                        }
                    }
                }
            }
            
            //选中账户
            if (account != null)
            {
                SelectMenuItem(account);
            }
            // Cleared so the next open takes the refresh path unless IsChangedEvent sets the flag
            // again.
            _isChanged = false;
        }

        /// <summary>
        /// The SettingAccount is carried in Tag, which the press, close and selection handlers read
        /// back.
        /// </summary>
        private TradeAccountMenuItem CreateMenuItem(string name, SettingAccount settingAccount, bool isLogin)
        {
            var menuItem = new TradeAccountMenuItem(name, settingAccount, isLogin)
            {
                Tag = settingAccount
            };
            menuItem.PointerPressed += MenuItem_PointerPressed;
            menuItem.CloseEvent += MenuItem_CloseEvent;
            return menuItem;
        }


        /// <summary>
        /// Removes the account from the saved history; its caller is logged out only when one
        /// exists and it isn't the current account.
        /// </summary>
        private void MenuItem_CloseEvent(SettingAccount settingAccount)
        {
            var brokerAccount = new BrokerAccount
            { AccountID = settingAccount.Account, CompanyID = settingAccount.CompanyID, CounterID = settingAccount.CounterID };
            TradeAccountSelectManager.DeleteHistoryConfig(settingAccount.CompanyID, settingAccount.CounterID.ToString(), settingAccount.Account);
            if (_tradeService.TradeCallerManagerService.Exists(brokerAccount) && !(brokerAccount == _tradeService.TradeCallerManagerService.CurrentAccount))
            {
                _tradeService.TradeCallerManagerService.Logout(brokerAccount, false);
            }
        }

        /// <summary>
        /// async void, so every exception is caught and logged here instead of reaching the caller.
        /// </summary>
        private async void MenuItem_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            try
            {
                // Presses whose source is a GalvaRiaIcon, such as the row's close button icon,
                // don't select the row.
                if (e.Source is GalvaRiaIcon)
                {
                    return;
                }
                var isNewLogin = false;
                var settingAccount = (sender as MenuItem).Tag as SettingAccount;
                if (settingAccount == null)
                    return;
                var brokerAccount = new BrokerAccount
                { AccountID = settingAccount.Account, CompanyID = settingAccount.CompanyID, CounterID = settingAccount.CounterID };
                if (_tradeService.TradeHelperService.IsXJYXone(settingAccount.CompanyID, settingAccount.CounterID))
                {
                    brokerAccount.AccountID = brokerAccount.AccountID.PadLeft(12, '0');
                }
                if (!_tradeService.TradeCallerManagerService.Exists(brokerAccount))
                {
                    if (!_tradeService.TradeCallerManagerService.Exists(brokerAccount))
                    {
                        // A failed login returns before any row is checked, any notification is
                        // sent or the menu closes.
                        var res = await _tradeService.GetLoginTrader().BeginLoginWithRetry(brokerAccount, true, false);
                        if (res.IsError == true)
                        {
                            return;
                        }
                        isNewLogin = true;
                    }
                    else
                    {
                        var company = CompanyCollection.Companies?.Find(x => x.CompanyID == brokerAccount.CompanyID);
                    }
                }
                // Order: check the row, notify the owner, then close the menu.
                SelectMenuItem(brokerAccount);
                

                AccountMenuItemClick(brokerAccount, isNewLogin);
                Close();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("MainTradeAccountSelectContentMenu.MenuItem_PointerPressed error: " + ex?.ToString());
            }
        }

        /// <summary>
        /// Checks the row whose saved account matches the given account on id, company and counter,
        /// and unchecks every other row. For accounts where IsXJYXone is true it first writes the
        /// 12-character padded id back into the row's SettingAccount, so that the comparison is
        /// made against the padded id the callers use.
        /// </summary>
        private void SelectMenuItem(BrokerAccount brokerAccount)
        {
            foreach (var item in _menuItems)
            {
                if (item.Tag is SettingAccount settingAccount)
                {
                    if (_tradeService.TradeHelperService.IsXJYXone(settingAccount.CompanyID, settingAccount.CounterID))
                    {
                        settingAccount.Account= settingAccount.Account.PadLeft(12, '0');
                    }
                    if (settingAccount.Account == brokerAccount.AccountID && settingAccount.CompanyID == brokerAccount.CompanyID && settingAccount.CounterID == brokerAccount.CounterID)
                    {
                        item.IsChecked = true;
                    }
                    else
                    {
                        item.IsChecked = false;
                    }
                }
            }
        }

        private void CreateAccoutMenuItem_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Called by MainTradeAccountSelectControl both when it rebuilds its menu and when it is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            TradeAccountSelectManager.IsChangedEvent -= TradeAccountSelectManager_IsChangedEvent;
        }
    }
}
