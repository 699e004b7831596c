/*
 * Runs the daily settlement-statement confirmation after login and tells the caller whether to
 * proceed. It checks the confirmation status, fetches the statement for the last trading day,
 * shows it in a window on the UI thread, and commits the confirmation from the window's request
 * event. Only a negative status leads to the window. Every other early exit, including errors and
 * exceptions, returns true. On the window path the result is true only after a successful commit
 * with no un-confirm request.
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
    /// <summary>
    /// 为当前账号执行结算单日初次确认流程：确认状态 → 结算单查询 → 弹窗 → 提交确认。
    /// 返回 <c>true</c> 代表可继续进入交易及后续流程；返回 <c>false</c> 代表用户选择了"未确认"或未完成确认，流程应中止。
    /// </summary>
    /// <param name="account">当前登录的券商账户。</param>
    /// <param name="tradeHelper">负责补齐结算单查询参数的交易辅助服务。</param>
    /// <param name="ownerWindowResolver">进入确认窗口的 UI 线程解析器，用于作为 <c>ShowDialog</c> 的 owner；为 <c>null</c> 时以非模态窗口展示。</param>
    /// <param name="onUnConfirmed">用户显式选择"未确认"时的回调，由调用方负责吊销会话。</param>
    public static async Task<bool> RunAsync(BrokerAccount account, ITradeHelper tradeHelper, Func<Window> ownerWindowResolver, Action onUnConfirmed)
    {
        // A null account or no registered ITradeCallerService skips the whole check and lets login
        // continue.
        if(account is null) return true;

        ITradeCallerService tradeCallerService = ServiceLocator.GetService<ITradeCallerService>();
        if(tradeCallerService is null) return true;

        try
        {
            // 1) 确认状态：接口返回 Data == -1 代表当天尚未确认，需要拉结算信息并弹窗。
            ResultInfo<int> infoConfirm = await tradeCallerService.GetSettlementInfoConfirm(account).ConfigureAwait(false);
            // A status error or any non-negative Data lets the caller proceed, so any negative
            // value, not only -1, opens the window.
            if(infoConfirm.ErrorNo != 0 || infoConfirm.Data >= 0)
            {
                return true;
            }

            // 2) 结算信息查询：补齐交易日。
            DateTime lastTradeDay = await tradeHelper.GetLastTradeDay("170000").ConfigureAwait(false);
            // The date is formatted as the eight digits yyyyMMdd and parsed into the int that
            // TradingDay takes.
            GetSettlementInfoArg arg = new()
            {
                TradingDay = int.Parse(lastTradeDay.ToString("yyyyMMdd"))
            };

            ResultInfo<string> settleRes = await tradeCallerService.GetSettlementInfo(account, arg).ConfigureAwait(false);
            // Without statement text there is nothing to confirm, so the caller proceeds.
            if(settleRes.IsError || string.IsNullOrWhiteSpace(settleRes.Data))
            {
                return true;
            }

            // 3) UI：在 UI 线程弹"结算确认"窗口。非模态分支也等到窗口关闭才继续。
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var win = new SettlementConfirmWindow(settleRes.Data, account);
                // These flags are set by the window events and read only after the window has
                // closed.
                bool confirmed = false;
                bool unConfirmed = false;

                // The handler's bool tells the window whether the commit succeeded. A failed or
                // throwing commit leaves confirmed false and is logged.
                win.ConfirmRequestedAsync += async () =>
                {
                    try
                    {
                        ResultInfo commit = await tradeCallerService.SettlementInfoConfirm(account).ConfigureAwait(false);
                        if(commit.IsError)
                        {
                            LogHelper.Trade.LogError($"SettlementInfoConfirm failed: {commit.ErrorMsg}");
                            return false;
                        }

                        confirmed = true;
                        return true;
                    }
                    catch(Exception ex)
                    {
                        LogHelper.Trade.LogError($"SettlementInfoConfirm exception: {ex}");
                        return false;
                    }
                };

                win.UnConfirmRequested += () =>
                {
                    unConfirmed = true;
                };

                Window owner = ownerWindowResolver?.Invoke();
                if(owner is not null)
                {
                    await win.ShowDialog(owner);
                }
                else
                {
                    // Without an owner, the window is shown non-modally and this source completes
                    // on Closed, so both branches wait for the window to close.
                    var closeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    EventHandler handler = null;
                    handler = (_, _) =>
                    {
                        win.Closed -= handler;
                        closeTcs.TrySetResult(true);
                    };
                    win.Closed += handler;
                    win.Show();
                    await closeTcs.Task.ConfigureAwait(true);
                }

                // An un-confirm request wins even if a commit succeeded earlier in the same
                // window. A throwing callback is logged and false is still returned.
                if(unConfirmed)
                {
                    // 用户显式选择"未确认"：调用方负责吊销当前会话。
                    try
                    {
                        onUnConfirmed?.Invoke();
                    }
                    catch(Exception ex)
                    {
                        LogHelper.Trade.LogError($"SettlementConfirm onUnConfirmed callback exception: {ex}");
                    }

                    // 双保险：有些调用方如果没有接入吊销，则直接不放行。
                    return false;
                }

                // 仅在确认提交成功后放行。
                return confirmed;
            });
        }
        catch(Exception ex)
        {
            LogHelper.Trade.LogError($"SettlementConfirmHandler.RunAsync exception: {ex}");
            return true;
        }
    }
}
