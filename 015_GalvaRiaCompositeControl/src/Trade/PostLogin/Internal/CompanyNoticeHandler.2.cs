/*
 * Shows company notices after login, once per notice within a retention window. It resolves the
 * account's counter, fetches the notice list over HTTP, drops ids already recorded for this user,
 * and converts the remaining titles and contents to plain text. It then shows them in one dialog
 * on the UI thread and writes the updated record back. The record is read through
 * CompanyNoticeRepository.Load before filtering, and is saved only after the dialog has closed.
 * Any exception is logged and swallowed, and the file is then left as it was.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

internal static class CompanyNoticeHandler
{
    //3.2.4 公司通告
    private const int RetentionDays = 5;

    public static async Task RunAsync(BrokerAccount account, string userAccount, Func<Window> ownerWindowResolver)
    {
        if(account is null) return;

        try
        {
            if(CompanyCollection.Companies is null) return;
            Counter counter = CompanyCollection.GetCounter(account);
            if(counter is null) return;

            string url = HttpEndpoints.Resolve(UrlType.COMPANY, counter.OutCompanyID ?? string.Empty);
            if(string.IsNullOrEmpty(url)) return;

            string httpResult = await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", 4000).ConfigureAwait(false);
            if(string.IsNullOrWhiteSpace(httpResult)) return;

            List<CompanyNotice> allNotices = JsonHelper.DeserializeObjectByString<List<CompanyNotice>>(httpResult);
            if(allNotices is null || allNotices.Count == 0) return;

            BrokerTradeNoticeInfo dealtInfo = CompanyNoticeRepository.Load(userAccount);

            // Clean expired entries; collect still-valid ids in one pass.
            HashSet<string> validIds = PurgeExpiredAndCollectIds(dealtInfo);

            List<CompanyNotice> freshNotices = new List<CompanyNotice>();
            foreach(CompanyNotice notice in allNotices)
            {
                // Notices without an id are skipped, since they could never be recorded as seen.
                if(string.IsNullOrEmpty(notice.Id) || validIds.Contains(notice.Id)) continue;
                NormalizeCompanyNotice(notice);
                freshNotices.Add(notice);
                // The id is recorded in memory here but only persisted by the Save below, so an
                // exception before then means it shows again next time.
                dealtInfo.BrokerTradeNoticeList.Add(new BrokerTradeNotice
                {
                    NoticeId = notice.Id,
                    ClearDate = DateTime.Now.AddDays(RetentionDays).ToString("yyyyMMdd"),
                });
            }

            // With nothing new there is no dialog and no save, so entries purged above stay in the
            // file until a later run saves.
            if(freshNotices.Count == 0) return;

            // The HTTP await resumes off the UI thread, so the dialog is built and shown through
            // the dispatcher. Awaiting the inner task holds Save back until the dialog closes.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dialog = new CompanyNoticeDialog(freshNotices, account);
                var owner = ownerWindowResolver?.Invoke();
                await ShowDialogOrWaitAsync(dialog, owner).ConfigureAwait(true);
            });

            CompanyNoticeRepository.Save(userAccount, dealtInfo);
        }
        catch(Exception ex)
        {
            LogHelper.Trade.LogError($"CompanyNoticeHandler.RunAsync exception: {ex}");
        }
    }

    private static HashSet<string> PurgeExpiredAndCollectIds(BrokerTradeNoticeInfo info)
    {
        HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        DateTime today = DateTime.Now.Date;
        // Walks backwards so RemoveAt does not shift entries still to be visited. An unparsable
        // ClearDate counts as expired and is removed.
        for(int i = info.BrokerTradeNoticeList.Count - 1; i >= 0; i--)
        {
            BrokerTradeNotice entry = info.BrokerTradeNoticeList[i];
            if(!DateTime.TryParseExact(entry.ClearDate, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime clearDate)
                || clearDate <= today)
            {
                info.BrokerTradeNoticeList.RemoveAt(i);
                continue;
            }

            ids.Add(entry.NoticeId ?? string.Empty);
        }

        return ids;
    }

    private static void NormalizeCompanyNotice(CompanyNotice notice)
    {
        notice.Title = NoticeTextNormalizer.ToPlainText(notice.Title);
        notice.Content = NoticeTextNormalizer.ToPlainText(notice.Content);
    }

    /// <summary>
    /// Modal when an owner window exists. Otherwise the window is shown non-modally and the task
    /// completes only on its Closed event, so callers wait in both cases.
    /// </summary>
    private static async Task ShowDialogOrWaitAsync(Window dialog, Window owner)
    {
        if(owner is not null)
        {
            await dialog.ShowDialog(owner);
            return;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // Closed event. The handler removes itself, so it completes the task once.
        var closeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler handler = null;
        handler = (_, _) =>
        {
            dialog.Closed -= handler;
            closeTcs.TrySetResult(true);
        };
        dialog.Closed += handler;
        dialog.Show();
        await closeTcs.Task.ConfigureAwait(true);
    }
}
