/*
 * Builds CBAS tracking reports from a page name, path segments, key or mouse input and
 * order-change fields, and sends them through IQuoteDataCore. While the authentication service has
 * no user id, reports stay in a local list. FlushCached later sends that list in order and then
 * asks QuoteCore to push its buffer. The "once" variants drop a repeat of the same mark within
 * five minutes. Sends run in the background, and failures are only logged, except during a cached
 * flush, where unsent reports go back to the head of the list.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Cbas;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business
{
    /// <summary>
    /// CBAS 主上报器。负责把页面 Activated / 点击动作 / 交易回报状态
    /// 统一转换成 CBAS 路径，并在登录前缓存、登录后经 QuoteCore 补发。
    /// </summary>
    public sealed class CbasReporter : ICbasReporter, ITradeOrderReportReporter
    {
        /// <summary>
        /// One shared empty map for reports that have no extra fields, so no new dictionary is made
        /// for each report.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> EmptyExtraFields =
            new Dictionary<string, string>();
        /// <summary>
        /// A mark suppresses repeats for five minutes from its first report; suppressed repeats do
        /// not extend the window.
        /// </summary>
        private static readonly TimeSpan ActionOnceWindow = TimeSpan.FromMinutes(5);

        private readonly IQuoteDataCore _quoteDataCore;
        private readonly IAuthenticationService _authenticationService;
        /// <summary>
        /// _syncRoot guards _cachedReports and _onceMarksSyncRoot guards _onceMarks, so duplicate
        /// checks and caching never wait on each other.
        /// </summary>
        private readonly object _syncRoot = new();
        private readonly object _onceMarksSyncRoot = new();
        private readonly List<CbasEventReport> _cachedReports = [];
        /// <summary>
        /// Maps each mark to its UTC expiry; keys ignore case, so "Open" and "open" share one
        /// window.
        /// </summary>
        private readonly Dictionary<string, DateTime> _onceMarks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 1 while immediate sending is on, 0 otherwise; an int so that Interlocked and Volatile
        /// can work on it.
        /// </summary>
        private int _sendImmediately;

        public CbasReporter(IQuoteDataCore quoteDataCore, IAuthenticationService authenticationService)
        {
            _quoteDataCore = quoteDataCore ?? throw new ArgumentNullException(nameof(quoteDataCore));
            _authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
        }

        public void ReportAction(string pageName, params string[] actionNames)
        {
            // A plain action is recorded as a mouse click with no key input.
            HandleReport(CreateSimpleReport(CbasEventKind.Action, pageName, actionNames, CbasKeyInput.None, CbasMouseInput.Click));
        }

        public void ReportKeyAction(string pageName, CbasKeyInput keyInput, params string[] actionNames)
        {
            HandleReport(CreateSimpleReport(CbasEventKind.Action, pageName, actionNames, keyInput, CbasMouseInput.None));
        }

        public void ReportMouseAction(string pageName, CbasMouseInput mouseInput, params string[] actionNames)
        {
            HandleReport(CreateSimpleReport(CbasEventKind.Action, pageName, actionNames, CbasKeyInput.None, mouseInput));
        }

        public void ReportActionOnce(string onceMark, string pageName, params string[] actionNames)
        {
            ReportActionOnceCore(onceMark, pageName, CbasKeyInput.None, CbasMouseInput.Click, actionNames);
        }

        public void ReportKeyActionOnce(string onceMark, string pageName, CbasKeyInput keyInput, params string[] actionNames)
        {
            ReportActionOnceCore(onceMark, pageName, keyInput, CbasMouseInput.None, actionNames);
        }

        public void ReportMouseActionOnce(string onceMark, string pageName, CbasMouseInput mouseInput, params string[] actionNames)
        {
            ReportActionOnceCore(onceMark, pageName, CbasKeyInput.None, mouseInput, actionNames);
        }

        private void ReportActionOnceCore(
            string onceMark,
            string pageName,
            CbasKeyInput keyInput,
            CbasMouseInput mouseInput,
            params string[] actionNames)
        {
            // A suppressed action is dropped completely; it is neither sent nor cached.
            if (ShouldSuppressOnceMark(onceMark))
            {
                return;
            }

            HandleReport(CreateSimpleReport(CbasEventKind.Action, pageName, actionNames, keyInput, mouseInput));
        }

        public void ReportStatus(string pageName, params string[] pathSegments)
        {
            HandleReport(CreateSimpleReport(CbasEventKind.Status, pageName, pathSegments, CbasKeyInput.None, CbasMouseInput.None));
        }

        public void ReportOrderChanged(string tradeAccountSuffix, string contractCode, string contractType)
        {
            // Null arguments become empty strings, so all three keys are always present.
            var extraFields = new Dictionary<string, string>
            {
                ["tradeAccount"] = tradeAccountSuffix ?? string.Empty,
                ["contractCode"] = contractCode ?? string.Empty,
                ["contractType"] = contractType ?? string.Empty,
            };

            // The path is the fixed page name, then the fixed order-report segment, then
            // contractType; a blank contractType is dropped by CreateSimpleReport.
            HandleReport(CreateSimpleReport(
                CbasEventKind.Status,
                "交易下单",
                ["委托回报", contractType],
                CbasKeyInput.None,
                CbasMouseInput.None,
                extraFields));
        }

        private void HandleReport(CbasEventReport report)
        {
            // The count is 0 only when the page name and every segment are blank after trimming;
            // such a report is dropped with a warning and never cached.
            if (report.PathSegments.Count == 0)
            {
                LogHelper.Quote.LogWarn("CbasReporter.Report: 埋点路径为空，已跳过发送。");
                return;
            }

            // Login is checked on each call; before login the report waits in memory until
            // FlushCached runs after login.
            if (ShouldCacheBeforeLogin())
            {
                CacheReport(report);
                return;
            }

            SendReportInBackground(report);
        }

        /// <summary>
        /// Does nothing while the user id is blank, so the cache is never drained before login. The
        /// drain happens at once under the lock, while the sending runs in the background without
        /// being awaited.
        /// </summary>
        public void FlushCached()
        {
            if (ShouldCacheBeforeLogin())
            {
                return;
            }

            var pendingReports = DrainCachedReports();
            if (pendingReports.Count == 0)
            {
                return;
            }

            _ = FlushCachedCoreAsync(pendingReports);
        }

        /// <summary>
        /// Only asks QuoteCore to push its own buffer; the local cache is not touched.
        /// </summary>
        public void FlushBufferedNow()
        {
            if (ShouldCacheBeforeLogin())
            {
                return;
            }

            _ = FlushBufferedNowCoreAsync();
        }

        /// <summary>
        /// Exchange returns the old flag, so the buffer is flushed only on a change from off to on.
        /// Off to on flushes; on to on, or any change to off, does nothing more.
        /// </summary>
        public void SetImmediateSending(bool enabled)
        {
            var wasEnabled = Interlocked.Exchange(ref _sendImmediately, enabled ? 1 : 0) != 0;
            if (!enabled || wasEnabled)
            {
                return;
            }

            FlushBufferedNow();
        }

        private async Task FlushCachedCoreAsync(List<CbasEventReport> pendingReports)
        {
            // Sends cached reports one at a time in their original order, awaiting each one.
            for (int index = 0; index < pendingReports.Count; index++)
            {
                try
                {
                    await _quoteDataCore.ReportCbasAsync(pendingReports[index]).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The failed report and all after it go back to the front of the cache, in
                    // order, and the final push is skipped. With 5 pending and a failure at index
                    // 2, 3 are requeued and the 2 already sent are not sent again.
                    RequeueReports(pendingReports.Skip(index));
                    LogHelper.Quote.LogError(
                        $"CbasReporter.FlushCachedAsync: 补发缓存埋点失败，剩余 {pendingReports.Count - index} 条已重新入队: {ex}");
                    return;
                }
            }

            try
            {
                // Reached only after every cached report was sent.
                await _quoteDataCore.PushCbas(string.Empty, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"CbasReporter.FlushCachedAsync: 冲刷 QuoteCore 埋点缓冲区失败: {ex}");
            }
        }

        private async Task FlushBufferedNowCoreAsync()
        {
            try
            {
                await _quoteDataCore.PushCbas(string.Empty, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"CbasReporter.FlushBufferedNowCoreAsync: 冲刷 QuoteCore 埋点缓冲区失败: {ex}");
            }
        }

        /// <summary>
        /// Trims the page name and each segment, drops blank ones, and puts the page name first.
        /// </summary>
        private CbasEventReport CreateSimpleReport(
            CbasEventKind kind,
            string pageName,
            IEnumerable<string>? pathSegments,
            CbasKeyInput keyInput,
            CbasMouseInput mouseInput,
            IReadOnlyDictionary<string, string>? extraFields = null)
        {
            var normalizedSegments = new List<string>();
            var normalizedPageName = NormalizeSegment(pageName);
            if (normalizedPageName.Length > 0)
            {
                normalizedSegments.Add(normalizedPageName);
            }

            if (pathSegments != null)
            {
                foreach (var pathSegment in pathSegments)
                {
                    var normalizedSegment = NormalizeSegment(pathSegment);
                    if (normalizedSegment.Length > 0)
                    {
                        normalizedSegments.Add(normalizedSegment);
                    }
                }
            }

            return new CbasEventReport
            {
                Kind = kind,
                PathSegments = normalizedSegments.ToArray(),
                IsRightNow = Volatile.Read(ref _sendImmediately) != 0,
                KeyInput = keyInput ?? CbasKeyInput.None,
                MouseInput = mouseInput ?? CbasMouseInput.None,
                ExtraFields = extraFields ?? EmptyExtraFields,
                OccurredAtUnixTimeSeconds = CreateOccurredAtUnixTimeSeconds()
            };
        }

        /// <summary>
        /// Before login the local clock is used, because server time comes from DateTimeService;
        /// after login, server time is used.
        /// </summary>
        private long CreateOccurredAtUnixTimeSeconds()
        {
            return TimeHelper.ToLegacyUnixSeconds(
                ShouldCacheBeforeLogin() ? DateTime.Now : DateTimeService.ServerTime);
        }

        private bool ShouldCacheBeforeLogin()
        {
            return string.IsNullOrWhiteSpace(_authenticationService.UserId);
        }

        private bool ShouldSuppressOnceMark(string onceMark)
        {
            // A blank mark cannot be used for duplicate checks, so the action is sent normally
            // with a warning.
            var normalizedMark = NormalizeSegment(onceMark);
            if (normalizedMark.Length == 0)
            {
                LogHelper.Quote.LogWarn("CbasReporter.ReportActionOnce: 去重标记为空，已按普通 action 发送。");
                return false;
            }

            // UTC keeps expiries from moving when the local time zone offset changes.
            var now = DateTime.UtcNow;
            lock (_onceMarksSyncRoot)
            {
                // Pruning on each check stops the dictionary from filling up with stale marks.
                PruneExpiredOnceMarks(now);
                if (_onceMarks.TryGetValue(normalizedMark, out var expireAt) && expireAt > now)
                {
                    return true;
                }

                _onceMarks[normalizedMark] = now.Add(ActionOnceWindow);
                return false;
            }
        }

        private void PruneExpiredOnceMarks(DateTime now)
        {
            if (_onceMarks.Count == 0)
            {
                return;
            }

            // Keys are collected first and removed afterwards, because a Dictionary can't be
            // changed while it is being enumerated; the list is created only if something has
            // expired.
            List<string>? expiredMarks = null;
            foreach (var pair in _onceMarks)
            {
                if (pair.Value <= now)
                {
                    expiredMarks ??= [];
                    expiredMarks.Add(pair.Key);
                }
            }

            if (expiredMarks == null)
            {
                return;
            }

            foreach (var expiredMark in expiredMarks)
            {
                _onceMarks.Remove(expiredMark);
            }
        }

        private void CacheReport(CbasEventReport report)
        {
            lock (_syncRoot)
            {
                _cachedReports.Add(report);
            }
        }

        private List<CbasEventReport> DrainCachedReports()
        {
            lock (_syncRoot)
            {
                if (_cachedReports.Count == 0)
                {
                    return [];
                }

                // Copying and clearing under the same lock means a report cached by another thread
                // either joins this batch or lands in the emptied list, and is never lost.
                var pendingReports = new List<CbasEventReport>(_cachedReports);
                _cachedReports.Clear();
                return pendingReports;
            }
        }

        private void RequeueReports(IEnumerable<CbasEventReport> reports)
        {
            lock (_syncRoot)
            {
                // Inserting at index 0 puts the failed reports ahead of anything cached during the
                // flush, so the original order is kept.
                _cachedReports.InsertRange(0, reports.ToList());
            }
        }

        private static string NormalizeSegment(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private void SendReportInBackground(CbasEventReport report)
        {
            // The task is not awaited; SendReportCoreAsync logs its own failures, and a failed
            // report is neither retried nor cached.
            _ = SendReportCoreAsync(report);
        }

        private async Task SendReportCoreAsync(CbasEventReport report)
        {
            try
            {
                await _quoteDataCore.ReportCbasAsync(report).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"CbasReporter.SendReportCoreAsync: 发送埋点失败: {ex}");
            }
        }
    }
}
