/*
 * Runs the steps that follow a trade login in a fixed order: trade risk disclosure, settlement
 * confirmation, broker notices, then company notices. The first two steps return false when the
 * user does not confirm, which ends the flow, and both receive the caller's rejection callback.
 * Each step sits in its own try block, so an exception is logged and the flow moves on to the next
 * step. The disclosure step reads an acknowledged flag from the NoticeInfo store, loads the text
 * from the user agreement file and shows it in a dialog on the UI thread. It records the
 * acknowledgement only when the confirm button was used.
 */
using GalvaRia.CompositeControl.Trade.PostLogin.Internal;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using System.IO;

namespace GalvaRia.CompositeControl.Trade.PostLogin;

/// <summary>交易后置流程：交易风险提示 -&gt; 结算确认 -&gt; 期商通知 -&gt; 公司通知；前一步未确认则后续不继续。</summary>
public static class TradePostLoginFlow
{
    public static async Task RunAsync(BrokerAccount account, ITradeHelper tradeHelper, string userAccount, Func<Window?> ownerWindowResolver, Action? onBlockingDialogRejected = null)
    {
        if (account == null || tradeHelper == null)
            return;

        // An exception in this step is only logged and falls through to the settlement step; only
        // a false result stops the flow.
        try
        {
            // ConfigureAwait(true) keeps each later step on the caller's context, which the dialog
            // steps rely on after resuming.
            if (!await ShowTradeRiskDisclosureIfNeededAsync(account, ownerWindowResolver, onUnAcknowledged: () => onBlockingDialogRejected?.Invoke()).ConfigureAwait(true))
                return;
        }
        catch (Exception ex) { LogHelper.Trade.LogError($"TradePostLoginFlow step1 (trade risk disclosure) exception: {ex}"); }

        try
        {
            if (!await SettlementConfirmHandler.RunAsync(account, tradeHelper, ownerWindowResolver, onUnConfirmed: () => onBlockingDialogRejected?.Invoke()).ConfigureAwait(true))
                return;
        }
        catch (Exception ex) { LogHelper.Trade.LogError($"TradePostLoginFlow step2 (settlement) exception: {ex}"); }

        try
        {
            await BrokerNoticeHandler.RunAsync(account, tradeHelper, ownerWindowResolver).ConfigureAwait(true);
        }
        catch (Exception ex) { LogHelper.Trade.LogError($"TradePostLoginFlow step3 (broker notice) exception: {ex}"); }

        // Company notices need the user account, so a blank one ends the flow after the broker
        // notice step.
        if (string.IsNullOrWhiteSpace(userAccount))
            return;

        try
        {
            await CompanyNoticeHandler.RunAsync(account, userAccount, ownerWindowResolver).ConfigureAwait(true);
        }
        catch (Exception ex) { LogHelper.Trade.LogError($"TradePostLoginFlow step4 (company notice) exception: {ex}"); }
    }

    private static async Task<bool> ShowTradeRiskDisclosureIfNeededAsync(BrokerAccount account, Func<Window?> ownerWindowResolver, Action? onUnAcknowledged)
    {
        // The acknowledgement flag is a single value in the store, not keyed by account, so once
        // it is set the disclosure is skipped for every account.
        if (account == null || HasAcknowledgedTradeRiskDisclosure())
            return true;

        // File reading runs without the captured context; the dialog is then created on the UI
        // thread through InvokeAsync.
        string disclosureText = await TradeRiskDisclosureContent.LoadTextAsync().ConfigureAwait(false);
        bool confirmed = await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            bool confirmState = false;
            var dialog = new SettlementConfirmWindow(disclosureText, TradeRiskDisclosureContent.Title, TradeRiskDisclosureContent.ConfirmButtonText);
            // confirmState becomes true only through the confirm request; closing the window any
            // other way leaves it false, which counts as not acknowledged.
            dialog.ConfirmRequestedAsync += () => { confirmState = true; return Task.FromResult(true); };
            Window? owner = ownerWindowResolver?.Invoke();
            if (owner != null)
            {
                await dialog.ShowDialog(owner);
            }
            else
            {
                // 无所有者窗口时直接 Show，并等待 Closed 收尾
                TaskCompletionSource<bool> closeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The handler detaches itself on the first close, so the completion source is set
                // once.
                EventHandler? close = null;
                close = (_, _) =>
                {
                    dialog.Closed -= close;
                    closeTcs.TrySetResult(true);
                };
                dialog.Closed += close;
                dialog.Show();
                await closeTcs.Task.ConfigureAwait(true);
            }
            return confirmState;
        });
        if (confirmed)
        {
            MarkTradeRiskDisclosureAcknowledged();
            return true;
        }

        // An exception from the rejection callback is logged, so the method still returns false
        // and the flow stops.
        try { onUnAcknowledged?.Invoke(); }
        catch (Exception ex) { LogHelper.Trade.LogError($"TradePostLoginFlow.ShowTradeRiskDisclosureIfNeededAsync onUnAcknowledged exception: {ex}"); }
        return false;
    }

    private static bool HasAcknowledgedTradeRiskDisclosure()
    {
        NoticeInfo info = NoticeRepository.Load();
        return info.TradeRiskDisclosureAcknowledged;
    }

    private static void MarkTradeRiskDisclosureAcknowledged()
    {
        // A failed save is only logged and the flow continues; because the flag was not stored,
        // the disclosure can be shown again on a later run.
        try
        {
            NoticeInfo info = NoticeRepository.Load();
            info.TradeRiskDisclosureAcknowledged = true;
            // The acknowledgement time is stored as a round-trip "O" string that includes the
            // local offset.
            info.TradeRiskDisclosureAcknowledgedAt = DateTimeOffset.Now.ToString("O");
            NoticeRepository.Save(info);
        }
        catch (Exception ex) { LogHelper.Trade.LogError($"TradePostLoginFlow.MarkTradeRiskDisclosureAcknowledged failed: {ex}"); }
    }
}

/// <summary>交易风险提示文案：读取用户协议文件全文。
/// 文件缺失或读取失败时返回 <c>string.Empty</c> 并记入日志。</summary>
public static class TradeRiskDisclosureContent
{
    /// <summary>阻塞弹窗标题</summary>
    public const string Title = "交易风险提示";

    /// <summary>阻塞弹窗按钮文案</summary>
    public const string ConfirmButtonText = "我已知晓";

    /// <summary>读取用户协议文件全文；失败时返回空字符串并写日志。</summary>
    public static async Task<string> LoadTextAsync() {
        string agreementPath = AppPaths.GetUserAgreementPath();
        // Only IO and access errors are caught below; any other exception propagates to the
        // caller's step-level catch.
        try
        {
            if (!File.Exists(agreementPath))
            {
                LogHelper.Trade.LogError("TradeRiskDisclosureContent.LoadTextAsync missing user agreement file: " + agreementPath);
                return string.Empty;
            }
            return await File.ReadAllTextAsync(agreementPath).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogHelper.Trade.LogError($"TradeRiskDisclosureContent.LoadTextAsync failed: path={agreementPath}, ex={ex}");
            return string.Empty;
        }
    }
}
