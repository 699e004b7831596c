/*
 * Menu row for one saved account: a login indicator, a 170-pixel name with tooltip and a 16-pixel
 * close button, laid out horizontally as the Header. The SettingAccount is stored in the Tag of
 * the item, the title and the button. Pressing the close button raises CloseEvent with that
 * account.
 */
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.UI;
using System;

namespace GalvaRia.CompositeControl
{
    public class TradeAccountMenuItem : FxMenuItem
    {
        /// <summary>
        /// Created with the item; IsConnect reads and writes its LoginStatus.
        /// </summary>
        private readonly TradeLoginStatusControl _tradeLoginStatusControl = new TradeLoginStatusControl
        {
            Margin = new Avalonia.Thickness(-8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 20
        };
        public event Action<SettingAccount> CloseEvent;

        /// <summary>
        /// True only for LoginSuccess; setting false shows None rather than any other state.
        /// </summary>
        public bool IsConnect
        {
            get { return _tradeLoginStatusControl.LoginStatus == ConnectStatus.LoginSuccess; }
            set { _tradeLoginStatusControl.LoginStatus = value ? ConnectStatus.LoginSuccess : ConnectStatus.None; }
        }

        public TradeAccountMenuItem(string name, SettingAccount settingAccount, bool isLogin)
        {
            Tag = settingAccount;
            // The automation description is fixed from isLogin at construction and isn't updated
            // when IsConnect changes later.
            GalvaRiaAutomation.SetControl(this, "交易账号 " + name, isLogin ? "已登录交易账号" : "未登录交易账号", AutomationControlType.MenuItem);

            var stackPanel = new FxStackPanel { Orientation = Orientation.Horizontal };
            _tradeLoginStatusControl.LoginStatus = isLogin ? ConnectStatus.LoginSuccess : ConnectStatus.None;
            var title = new FxTextBlock
            {
                Width = 170,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Text = name;
            Avalonia.Controls.ToolTip.SetTip(title, name);
            title.Tag = settingAccount;

            var btnClose = new FxButton
            {
                Variant = GalvaRiaButtonVariant.TextPrimary,
                IconKey = FigmaIconKeys.CommonClose24,
                IconSize = 16,
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Avalonia.Thickness(0, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 16,
                Height = 16,
                Padding = new Avalonia.Thickness(0),
                BorderThickness = new Avalonia.Thickness(0)
            };
            GalvaRiaAutomation.SetControl(btnClose, "删除交易账号 " + name, "从交易账号列表中删除该账号", AutomationControlType.Button);
            btnClose.Tag = settingAccount;
            btnClose.Click += (sender, e) =>
            {
                // Marked handled so the delete click doesn't also act as a click on the menu item.
                e.Handled = true;
                // The account is read back from the button's Tag; if it isn't a SettingAccount, no
                // event is raised.
                var account = (sender as Control)?.Tag as SettingAccount;
                if (account != null)
                {
                    CloseEvent?.Invoke(account);
                }
            };
            stackPanel.Children.Add(_tradeLoginStatusControl);
            stackPanel.Children.Add(title);
            stackPanel.Children.Add(btnClose);
            this.Header = stackPanel;
        }
    }
}
