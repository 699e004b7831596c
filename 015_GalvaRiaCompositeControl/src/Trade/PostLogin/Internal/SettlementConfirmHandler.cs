/*
 * Asks for settlement statement confirmation after login and reports whether to go on. RunAsync
 * checks with the trade caller service whether the account has already confirmed. If it has not,
 * RunAsync fetches the statement for the last trading day and shows it in a window on the UI
 * thread. The window's confirm request calls the confirm service and records success. Its
 * unconfirm request sets a flag that triggers onUnConfirmed after the window closes. False is
 * returned only when the user declines or closes without a successful confirm; early exits and
 * errors return true.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

internal static class SettlementConfirmHandler
{
    public static async Task<bool> RunAsync(
        BrokerAccount account,
        ITradeHelper tradeHelper,
        Func<Window?> ownerWindowResolver,
        Action? onUnConfirmed)
    {
        // A null account or a missing trade caller service counts as nothing to confirm, so the
        // result is true.
        if (account == null)
            return true;

        var tradeCallerService = ServiceLocator.GetService<ITradeCallerService>();
        if (tradeCallerService == null)
            return true;

        try
        {
            ResultInfo<int> queryRes = await tradeCallerService.GetSettlementInfoConfirm(account).ConfigureAwait(false);
            // Only a successful query with negative Data goes on to fetch the statement and show
            // the window.
            if (queryRes.ErrorNo != 0 || queryRes.Data >= 0)
                return true;  // 查询失败或已确认时无需弹窗

            DateTime lastTradeDay = await tradeHelper.GetLastTradeDay("170000").ConfigureAwait(false);
            // The yyyyMMdd text of the trading day is parsed into an eight-digit integer for the
            // request.
            int tradingDay = int.Parse(lastTradeDay.ToString("yyyyMMdd"));
            GetSettlementInfoArg getArg = new GetSettlementInfoArg
            {
                TradingDay = tradingDay
            };
            ResultInfo<string> settleRes = await tradeCallerService.GetSettlementInfo(account, getArg).ConfigureAwait(false);
            // If there is no statement text, no window is shown and the result is true.
            if (settleRes!.IsError || string.IsNullOrWhiteSpace(settleRes.Data))
                return true;

            return await Dispatcher.UIThread.InvokeAsync<bool>(async () =>
            {
                bool confirmed = false;
                bool unConfirmed = false;
                var win = new SettlementConfirmWindow(settleRes.Data!, account);

                // The handler returns false on a service error or exception so the window learns
                // that the call failed. confirmed is set only when the call succeeds.
                win.ConfirmRequestedAsync += async () =>
                {
                    try
                    {
                        ResultInfo res = await tradeCallerService.SettlementInfoConfirm(account).ConfigureAwait(false);
                        if (res.IsError)
                        {
                            LogHelper.Trade.LogError("SettlementInfoConfirm failed: " + res.ErrorMsg);
                            return false;
                        }
                        confirmed = true;
                        return true;
                    }
                    catch (Exception callEx)
                    {
                        LogHelper.Trade.LogError($"SettlementInfoConfirm exception: {callEx}");
                        return false;
                    }
                };

                win.UnConfirmRequested += () =>
                {
                    unConfirmed = true;
                };

                // A null resolver or a null owner opens the window non-modally. The method then
                // waits for its Closed event, so both paths continue only after the window closes.
                Window? owner = ownerWindowResolver?.Invoke();
                if (owner != null)
                {
                    await win.ShowDialog(owner);
                }
                else
                {
                    var closeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    win.Closed += dQuit;
                    win.Show();
                    await closeTcs.Task.ConfigureAwait(true);

                    void dQuit(object? sender, EventArgs e)
                    {
                        win.Closed -= dQuit;
                        closeTcs.TrySetResult(true);
                    }
                }

                // A decline takes precedence over an earlier successful confirm. Exceptions from
                // the callback are logged and not passed on, and the result is still false.
                if (unConfirmed)
                {
                    try { onUnConfirmed?.Invoke(); }
                    catch (Exception cbEx) { LogHelper.Trade.LogError($"SettlementConfirm onUnConfirmed callback exception: {cbEx}"); }
                    return false;
                }
                // Closing the window without any successful confirm returns false.
                return confirmed;
            });
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"SettlementConfirmHandler.RunAsync exception: {ex}");
            // Any exception, including one raised while the window was shown, is logged and
            // treated as nothing to confirm, so the result is true.
            return true;
        }
    }
}
