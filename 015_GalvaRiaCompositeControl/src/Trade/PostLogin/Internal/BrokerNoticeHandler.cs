/*
 * Decides, once per account per trade day, whether to fetch and show broker notices after login,
 * keeping its record in the NoticeInfo store that NoticeRepository loads and saves. RunAsync loads
 * the store, turns the trade day into a yyyyMMdd key and prunes old history. It stops early when
 * the account is already marked for that day, or when the account's counter already holds a notice
 * dated that day. Otherwise it fetches raw notice texts, normalizes them, drops duplicates and
 * adds the rest to the counter's list, then shows only the newly added notices in a dialog on the
 * UI thread. The store is saved after that dialog closes, and any exception is logged and not
 * rethrown.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

/// <summary>最近期商通知</summary>
internal static class BrokerNoticeHandler
{
    /// <summary>
    /// Number of calendar months after which login and notice history is wiped;
    /// ApplyPeriodicClearIfNeeded compares the month difference against it.
    /// </summary>
    private const int ClearMonthInterval = 6;

    public static async Task RunAsync(BrokerAccount account, ITradeHelper tradeHelper, Func<Window?> ownerWindowResolver)
    {
        if (account == null)
            return;

        try
        {
            NoticeInfo info = NoticeRepository.Load() ?? new NoticeInfo();
            // Every per-day check below is keyed on the trade day, not the calendar date, so all
            // stored dates share the yyyyMMdd form produced on the next line.
            DateTime tradeDayDate = await tradeHelper.GetCurrentTradeDay("210000").ConfigureAwait(false);
            string tradeDay = tradeDayDate.ToString("yyyyMMdd");
            ApplyPeriodicClearIfNeeded(info, tradeDay);

            ITradeCallerService callerService = ServiceLocator.GetService<ITradeCallerService>();
            if (callerService == null)
                return;
            // Returns false when this account already has today's trade day recorded, so a second
            // login on the same day only saves the store, including any periodic clear, and shows
            // nothing.
            if (!TryMarkAccountForToday(info, account, tradeDay))
            {
                NoticeRepository.Save(info);
                return;
            }

            Counter counter = CompanyCollection.GetCounter(account);
            // Notices are grouped by counter name, falling back to the company ID and then a fixed
            // label, so accounts on the same counter share one notice list.
            string counterName = counter?.CounterName ?? account.CompanyID ?? "默认柜台";
            BrokerNotice brokerNotice = GetOrAddBrokerNotice(info, counterName);
            // A notice already dated today for this counter means today's notices were fetched
            // through another login on it, so no fetch is made.
            if (HasNoticeForDate(brokerNotice, tradeDay))
            {
                NoticeRepository.Save(info);
                return;
            }

            ResultInfo<List<string>> noticeResult = await callerService.GetNoticeInfo(account).ConfigureAwait(false);
            List<Notice> todayNewNotices = new List<Notice>();
            if (noticeResult.IsError == false && noticeResult.Data != null && noticeResult.Data.Count > 0)
            {
                foreach (string raw in noticeResult.Data)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;
                    string noticeText = NormalizeNoticeText(raw, counter);
                    // A text already stored for this counter under any date is skipped, so only
                    // notices not seen before reach the dialog.
                    if (IsDuplicate(brokerNotice, noticeText))
                        continue;

                    Notice notice = new Notice { NoticeDate = tradeDay, Content = noticeText };
                    brokerNotice.NoticeList.Add(notice);
                    todayNewNotices.Add(notice);
                }
            }

            if (todayNewNotices.Count > 0)
            {
                // The dialog is built and shown on the UI thread, and awaiting the invocation
                // holds the save below until the user has closed it.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    BrokerNoticeWindow dialog = new BrokerNoticeWindow(todayNewNotices, account);
                    Window? owner = ownerWindowResolver?.Invoke();
                    await ShowDialogOrWaitAsync(dialog, owner).ConfigureAwait(true);
                });
            }
            NoticeRepository.Save(info);
        }
        catch (Exception ex) { LogHelper.Trade.LogError($"BrokerNoticeHandler.RunAsync exception: {ex}"); }
    }

    /// <summary>
    /// When no stored clear date exists or it fails to parse, the trade day becomes the start of
    /// the first period and nothing is cleared.
    /// </summary>
    private static void ApplyPeriodicClearIfNeeded(NoticeInfo info, string tradeDay) {
        if (string.IsNullOrEmpty(info.LastClearDate))
        {
            info.LastClearDate = tradeDay;
            return;
        }

        if (!DateTime.TryParseExact(info.LastClearDate, "yyyyMMdd", null,
            System.Globalization.DateTimeStyles.None, out DateTime lastClearDate))
        {
            info.LastClearDate = tradeDay;
            return;
        }
        // Counts calendar months only and ignores the day, measured from the current local date: a
        // clear in month 11 checked in month 4 of the next year gives 12 + (4 - 11) = 5, so
        // history is kept, and a month later it is 6 and both lists are emptied.
        int monthDiff = (DateTime.Now.Year - lastClearDate.Year) * 12 + (DateTime.Now.Month - lastClearDate.Month);
        if (monthDiff < ClearMonthInterval)
            return;

        info.LastClearDate = tradeDay;
        info.LastLoginList.Clear();
        info.BrokerNoticeList.Clear();
    }

    private static bool TryMarkAccountForToday(NoticeInfo info, BrokerAccount account, string tradeDay) {
        // Entries are matched by AccountID; the first sighting of an account adds an entry and
        // counts as its first login of the day.
        var last = info.LastLoginList.Find(x => x.LastLoginAccount == account.AccountID);
        if (last == null) {
            info.LastLoginList.Add(new LastLoginInfo(tradeDay, account.AccountID));
            return true;
        }

        if (string.Equals(last.LastLoginDate, tradeDay, StringComparison.Ordinal))
            return false;

        last.LastLoginDate = tradeDay;
        return true;
    }

    private static BrokerNotice GetOrAddBrokerNotice(NoticeInfo info, string counterName) {
        BrokerNotice? brokerNotice = info.BrokerNoticeList.Find(x => x.BrokerName == counterName);
        if (brokerNotice != null)
            return brokerNotice;

        brokerNotice = new BrokerNotice { BrokerName = counterName };
        info.BrokerNoticeList.Add(brokerNotice);
        return brokerNotice;
    }

    private static bool HasNoticeForDate(BrokerNotice brokerNotice, string tradeDay) {
        return brokerNotice.NoticeList.Find(x => x.NoticeDate == tradeDay) != null;
    }

    private static string NormalizeNoticeText(string raw, Counter? counter)
    {
        return NoticeTextNormalizer.ToPlainText(raw, counter != null && counter.CounterType == GalvaRia.Model.CounterType.The_BROKER);
    }

    private static bool IsDuplicate(BrokerNotice brokerNotice, string text)
    {
        // Line breaks are stripped from both sides, so notices that differ only in CR or LF
        // placement count as the same text.
        string normalized = (text ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
        return brokerNotice.NoticeList.Find(x =>
            (x.Content ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty) == normalized) != null;
    }

    private static async Task ShowDialogOrWaitAsync(Window dialog, Window? owner)
    {
        // With an owner the dialog is modal to it; without one it is shown modeless and the method
        // waits for its Closed event instead.
        if (owner != null)
        {
            await dialog.ShowDialog(owner);
            return;
        }

        // RunContinuationsAsynchronously makes the awaiting code resume outside the Closed event's
        // call stack, and the handler removes itself so the completion source is set only once.
        TaskCompletionSource<bool> closeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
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
}
