/*
 * Shows a broker's company notices after login and records which ones were shown, so the same
 * notice stays hidden for five days. RunAsync finds the account's counter and fetches a JSON
 * notice list from the company-notice endpoint. It checks that list against the per-user record
 * from CompanyNoticeRepository, after PurgeExpiredAndCollectIds has dropped entries whose clear
 * date has passed. Each new notice is converted to plain text and recorded with a clear date. The
 * dialog then opens on the UI thread, and the record is saved only after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Xml.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Business.Paths;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

internal static class CompanyNoticeHandler
{
    /// <summary>
    /// Number of days a shown notice stays suppressed. A notice shown on day D gets ClearDate D+5,
    /// which is purged on day D+5, so it is hidden on days D through D+4.
    /// </summary>
    private const int RetentionDays = 5;

    /// <summary>
    /// Returns quietly, with nothing shown or saved, when the account is null, the company list is
    /// missing, no counter is found, the URL is empty, the response is blank or the list is empty.
    /// Any exception is logged and also ends the run without saving.
    /// </summary>
    public static async Task RunAsync(BrokerAccount account, string userAccount, Func<Window?> ownerWindowResolver)
    {
        if (account == null)
            return;

        try
        {
            if (CompanyCollection.Companies == null)
                return;

            Counter? counter = CompanyCollection.GetCounter(account);
            if (counter == null)
                return;

            // A null OutCompanyID is passed as an empty string, and an empty resolved URL ends the
            // run.
            string urlCompany = HttpEndpoints.Resolve(UrlType.UrlCompanyNotice, counter.OutCompanyID ?? string.Empty);
            if (string.IsNullOrEmpty(urlCompany))
                return;

            string jsonText = await HttpHelper.GetStringAsync(urlCompany).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(jsonText))
                return;

            List<CompanyNotice>? notices = JsonHelper.DeserializeObjectByString<List<CompanyNotice>>(jsonText);
            if (notices == null || notices.Count == 0)
                return;

            // Load yields an empty record when the file is missing or unreadable, so every notice
            // with an Id then counts as new.
            BrokerTradeNoticeInfo dealtInfo = CompanyNoticeRepository.Load(userAccount);
            var shownIds = PurgeExpiredAndCollectIds(dealtInfo);
            var freshNotices = new List<CompanyNotice>();
            foreach (CompanyNotice notice in notices)
            {
                // Notices without an Id cannot be tracked, so they are never shown. shownIds is
                // not updated inside this loop, so two entries with the same Id in one response
                // are both shown and both recorded.
                if (string.IsNullOrEmpty(notice.Id) || shownIds.Contains(notice.Id))
                    continue;

                NormalizeCompanyNotice(notice);
                freshNotices.Add(notice);
                // ClearDate is today plus RetentionDays in yyyyMMdd form, the same format
                // PurgeExpiredAndCollectIds parses on later runs.
                dealtInfo.BrokerTradeNoticeList.Add(
                    new BrokerTradeNotice
                    {
                        NoticeId = notice.Id,
                        ClearDate = DateTime.Now.AddDays(RetentionDays).ToString("yyyyMMdd")
                    });
            }

            if (freshNotices.Count == 0)
                return;

            // The dialog must be built and shown on the UI thread. Awaiting the async lambda holds
            // this method until the dialog has closed.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dialog = new CompanyNoticeDialog(freshNotices, account);
                var owner = ownerWindowResolver?.Invoke();
                await ShowDialogOrWaitAsync(dialog, owner).ConfigureAwait(true);
            });

            // Saving happens only after the dialog closes. If showing it throws, the new entries
            // are not saved and the same notices appear again next time.
            CompanyNoticeRepository.Save(userAccount, dealtInfo);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"CompanyNoticeHandler.RunAsync exception: {ex}");
        }
    }

    // 返回「仍在保留期内」的条目 Id 集合，同时剔除已过期条目（ClearDate 早于今天）
    private static HashSet<string> PurgeExpiredAndCollectIds(BrokerTradeNoticeInfo info)
    {
        // Ids are compared ordinally, so they must match the server's Ids exactly, including case.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        DateTime today = DateTime.Now.Date;
        // Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        for (int i = info.BrokerTradeNoticeList.Count - 1; i >= 0; i--)
        {
            BrokerTradeNotice entry = info.BrokerTradeNoticeList[i];
            if (!DateTime.TryParseExact(entry.ClearDate, "yyyyMMdd", null,
                    System.Globalization.DateTimeStyles.None, out DateTime expireDate) || expireDate <= today)
            {
                // 已过 5 天保留期（ClearDate <= 今天）或解析失败，清除
                info.BrokerTradeNoticeList.RemoveAt(i);
                continue;
            }
            // A null NoticeId becomes an empty string, which never matches because notices with
            // empty Ids are skipped earlier.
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
    /// With an owner, the dialog is shown modally. Without one, it opens as a normal window and
    /// this method waits for its Closed event, so both paths return only after the dialog closes.
    /// </summary>
    private static async Task ShowDialogOrWaitAsync(Avalonia.Controls.Window dialog, Window? owner)
    {
        if (owner != null)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            // RunContinuationsAsynchronously stops TrySetResult from running the awaiting code
            // inline inside the Closed event handler.
            var closeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            dialog.Closed += dQuit;
            dialog.Show();
            await closeTcs.Task.ConfigureAwait(true);

            void dQuit(object? sender, EventArgs e)
            {
                // Unsubscribes so the handler no longer keeps a reference to the dialog and the
                // completion source.
                dialog.Closed -= dQuit;
                closeTcs.TrySetResult(true);
            }
        }
    }
}

/// <summary>
/// 公司通告中的单条记录（id/title/content/datatype/ctime）。
/// </summary>
public sealed class CompanyNotice
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string Datatype { get; set; } = string.Empty;
    public string CTime { get; set; } = string.Empty;
}

/// <summary>
/// 已展示公司通告本地缓存。最近 5 天展示过的通告不再弹出（元素携带 ClearDate = 今天 + 5 天）。
/// </summary>
[XmlRoot("BrokerTradeNoticeInfo")]
public sealed class BrokerTradeNoticeInfo
{
    /// <summary>
    /// These element names define the file's XML layout. Renaming them stops entries in existing
    /// files from being read back.
    /// </summary>
    [XmlArray("BrokerTradeNoticeList")]
    [XmlArrayItem("BrokerTradeNotice")]
    public List<BrokerTradeNotice> BrokerTradeNoticeList { get; set; } = new();
}

public sealed class BrokerTradeNotice
{
    public string NoticeId { get; set; } = string.Empty;

    /// <summary>形如 "yyyyMMdd"；到达该日期即视为过期并清理。</summary>
    public string ClearDate { get; set; } = string.Empty;
}
