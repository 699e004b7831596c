/*
 * Builds and shows sample copies of the order-confirmation dialog and three account dialogs so
 * their styling can be compared. Each Create method returns a new window. Each matching Show
 * method opens the same kind of window as a dialog owned by the given window. The account dialogs
 * all get their account from CreatePreviewTradeAccount, which falls back to a placeholder when no
 * live account can be found.
 */
using Avalonia.Controls;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Account;
using GalvaRia.Trade.Widgets.AccountOverview;
using GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.Diagnostics;

public static class TradeWidgetDialogPreviewSamples
{
    public static Window CreateOrderConfirmWindow()
    {
        return OrderConfirmDialog.CreatePreviewEntrustWindow(
            "rb2510",
            "买入",
            "开仓",
            "3215.5",
            3,
            "这是一个用于样式比对的委托确认预览。",
            null);
    }

    /// <summary>
    /// This goes through the dialog's own show method with the same fixed sample values, instead of
    /// reusing CreateOrderConfirmWindow.
    /// </summary>
    public static async Task ShowOrderConfirmPreviewAsync(Window? owner)
    {
        await OrderConfirmDialog.ShowEntrustAsync(
            owner,
            "rb2510",
            "买入",
            "开仓",
            "3215.5",
            3,
            "这是一个用于样式比对的委托确认预览。",
            null);
    }

    public static Window CreateBankTransferWindow()
    {
        var account = CreatePreviewTradeAccount();
        return new BankTransferWindow(account);
    }

    public static Task ShowBankTransferPreviewAsync(Window? owner)
    {
        return GalvaRiaWindow.ShowOwnedDialogAsync(CreateBankTransferWindow(), owner);
    }

    public static Window CreateAccountManagementWindow()
    {
        var account = CreatePreviewTradeAccount();
        return new AccountManagementWindow(account);
    }

    public static Task ShowAccountManagementPreviewAsync(Window? owner)
    {
        return GalvaRiaWindow.ShowOwnedDialogAsync(CreateAccountManagementWindow(), owner);
    }

    public static Window CreateCfmmcMonitorWindow()
    {
        var account = CreatePreviewTradeAccount();
        return new CfmmcMonitorWindow(account);
    }

    public static Task ShowCfmmcMonitorPreviewAsync(Window? owner)
    {
        return GalvaRiaWindow.ShowOwnedDialogAsync(CreateCfmmcMonitorWindow(), owner);
    }

    public static BrokerAccount CreatePreviewTradeAccount()
    {
        // The null-conditional chain falls through to the next option when the service, its caller
        // manager or the current account is missing. It also falls through when the account list
        // is null or empty.
        var tradeService = ServiceLocator.GetService<ITrade>();
        var account =
            tradeService?.TradeCallerManagerService?.CurrentAccount
            ?? tradeService?.TradeCallerManagerService?.GetAccounts()?.FirstOrDefault();

        // A placeholder account is used when nothing live is found, so the account dialogs can
        // still be built without a trade service.
        account ??= new BrokerAccount("PreviewBroker", 1, "888888");
        return account;
    }
}
