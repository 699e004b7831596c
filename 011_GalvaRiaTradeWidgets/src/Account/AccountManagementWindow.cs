/*
 * Shows a two-tab dialog for one broker account. The first tab fetches the settlement statement
 * for a chosen trading day; the second changes the trading or fund password. Both tabs call
 * ITradeCallerService with the account given to the constructor and resume on the UI thread. Each
 * writes its outcome into its own text control; a failed result or an exception becomes a message
 * there, and exceptions are also logged.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.Account;

/// <summary>
/// 账单查询及密码管理：按交易日查询结算单，修改交易密码或资金密码。
/// Opened from the "账单查询及密码管理" menu of the trade panels for the current account.
/// </summary>
public sealed class AccountManagementWindow : GalvaRiaWindow
{
    private readonly BrokerAccount _account;
    /// <summary>
    /// Resolved from the service locator when the window is constructed, so the service must be
    /// registered before the window is opened.
    /// </summary>
    private readonly ITradeCallerService _tradeCallerService = ServiceLocator.GetService<ITradeCallerService>();
    /// <summary>
    /// Starts on the day before today's local date.
    /// </summary>
    private readonly FxDatePicker _tradingDayPicker = new() { SelectedDate = DateTimeOffset.Now.Date.AddDays(-1) };
    private readonly FxTextBox _settlementText = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        FontFamily = new FontFamily("Consolas, Menlo, monospace"),
    };
    /// <summary>
    /// The index of this list decides which service method ModifyPasswordAsync calls.
    /// </summary>
    private readonly FxComboBox _passwordKind = new() { ItemsSource = new[] { "交易密码", "资金密码" }, SelectedIndex = 0 };
    private readonly FxTextBox _oldPassword = new() { PasswordChar = '●' };
    private readonly FxTextBox _newPassword = new() { PasswordChar = '●' };
    private readonly FxTextBox _confirmPassword = new() { PasswordChar = '●' };
    private readonly FxTextBlock _passwordMessage = new() { TextWrapping = TextWrapping.Wrap };

    public AccountManagementWindow(BrokerAccount account)
        : base("账单查询及密码管理", null, 760, 560, false)
    {
        // A null account throws here before any UI is built.
        _account = account ?? throw new ArgumentNullException(nameof(account));
        var tracker = TradeControlActionTracker.Attach(this, "账户总览");
        // The tracker lives exactly as long as the window and is disposed when it closes.
        Closed += (_, _) => tracker.Dispose();
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;

        WindowContent = new FxTabControl
        {
            Margin = new Thickness(12),
            ItemsSource = new[]
            {
                new FxTabItem { Header = "账单查询", Content = BuildSettlementPage() },
                new FxTabItem { Header = "密码管理", Content = BuildPasswordPage() },
            },
        };
    }

    private Control BuildSettlementPage()
    {
        var query = new FxButton { Content = "查询", Variant = GalvaRiaButtonVariant.Primary, Margin = new Thickness(8, 0, 0, 0) };
        // QuerySettlementAsync catches its own exceptions, so none escapes from this handler.
        query.Click += async (_, _) => await QuerySettlementAsync();

        var bar = new FxStackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8) };
        bar.Children.Add(new FxTextBlock { Text = "交易日", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        bar.Children.Add(_tradingDayPicker);
        bar.Children.Add(query);

        var page = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        page.Children.Add(bar);
        page.Children.Add(_settlementText);
        return page;
    }

    private async Task QuerySettlementAsync()
    {
        // A cleared picker falls back to yesterday, the same as the initial default.
        var day = _tradingDayPicker.SelectedDate ?? DateTimeOffset.Now.Date.AddDays(-1);
        var arg = new GetSettlementInfoArg
        {
            TradingDay = int.Parse(day.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
        };
        // Replaces any earlier statement and stays until the await completes.
        _settlementText.Text = "正在查询结算单...";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the Text assignment below
            // needs.
            var result = await _tradeCallerService.GetSettlementInfo(_account, arg).ConfigureAwait(true);
            // A null or error result shows the failure text, a successful but blank one shows the
            // no-statement text, and anything else shows the statement itself.
            _settlementText.Text = result is null || result.IsError
                ? "查询失败：" + (result?.ErrorMsg ?? string.Empty)
                : string.IsNullOrWhiteSpace(result.Data) ? "该交易日无结算单" : result.Data;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[AccountManagementWindow] GetSettlementInfo failed: {ex}");
            _settlementText.Text = "查询失败：" + ex.Message;
        }
    }

    private Control BuildPasswordPage()
    {
        var submit = new FxButton { Content = "修改密码", Variant = GalvaRiaButtonVariant.Primary, HorizontalAlignment = HorizontalAlignment.Left };
        submit.Click += async (_, _) => await ModifyPasswordAsync();

        var page = new FxStackPanel { Orientation = Orientation.Vertical, Spacing = 8, Width = 320, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8) };
        page.Children.Add(new FxTextBlock { Text = "密码类型" });
        page.Children.Add(_passwordKind);
        page.Children.Add(new FxTextBlock { Text = "原密码" });
        page.Children.Add(_oldPassword);
        page.Children.Add(new FxTextBlock { Text = "新密码" });
        page.Children.Add(_newPassword);
        page.Children.Add(new FxTextBlock { Text = "确认新密码" });
        page.Children.Add(_confirmPassword);
        page.Children.Add(submit);
        page.Children.Add(_passwordMessage);
        return page;
    }

    private async Task ModifyPasswordAsync()
    {
        // Only the old and new entries are checked for emptiness; an empty confirmation then fails
        // the equality check below.
        if (string.IsNullOrEmpty(_oldPassword.Text) || string.IsNullOrEmpty(_newPassword.Text))
        {
            ShowPasswordMessage("请输入原密码和新密码", isError: true);
            return;
        }

        // Ordinal comparison, so culture or casing never makes two different entries count as
        // equal.
        if (!string.Equals(_newPassword.Text, _confirmPassword.Text, StringComparison.Ordinal))
        {
            ShowPasswordMessage("两次输入的新密码不一致", isError: true);
            return;
        }

        var arg = new ModifyPasswordArg { OldPassword = _oldPassword.Text, NewPassword = _newPassword.Text };
        try
        {
            // Index 0 is the trading (login) password, index 1 the fund account password.
            var result = _passwordKind.SelectedIndex == 1
                ? await _tradeCallerService.ModifyFundAccountPassword(_account, arg).ConfigureAwait(true)
                : await _tradeCallerService.ModifyUserPassword(_account, arg).ConfigureAwait(true);
            if (result is null || result.IsError)
            {
                ShowPasswordMessage("修改失败：" + (result?.ErrorMsg ?? string.Empty), isError: true);
                return;
            }

            // Fields are cleared only on success; a failure leaves the entries in place for
            // another try.
            _oldPassword.Text = _newPassword.Text = _confirmPassword.Text = string.Empty;
            ShowPasswordMessage("密码修改成功", isError: false);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[AccountManagementWindow] ModifyPassword failed: {ex}");
            ShowPasswordMessage("修改失败：" + ex.Message, isError: true);
        }
    }

    private void ShowPasswordMessage(string message, bool isError)
    {
        _passwordMessage.Text = message;
        // The brush key switches between the error look and the secondary text look.
        _passwordMessage.SetForegroundKey(isError ? BrushKeys.DataRise : BrushKeys.TextSecondary);
    }
}
