/*
 * Hosts a web page that shows a stock's financial summary, and answers that page's requests for
 * data. When the security, feed state or attachment changes, RefreshPanel voids any pending
 * snapshot and fires a page event; the page then calls the bridge's getSnapshot handler.
 * GetSnapshotAsync reads financial metrics, cash-flow history and valuation quotes in parallel and
 * returns a JSON-ready object tagged with a revision number. OpenReport accepts a page request
 * only if that request echoes the current revision. Handlers are marshalled to the UI thread, so
 * the shared fields are used without locks.
 */
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.StockAnalysis;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.StockAnalysis
{
    /// <summary>个股财务摘要宿主。</summary>
    internal sealed class StockFinanceOverviewWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelRefreshable
    {
        /// <summary>
        /// Stays null when the browser service is unavailable, so every method that uses it checks
        /// for null first.
        /// </summary>
        private readonly GalvaRiaBrowserView _browser;
        private readonly IStockAnalysisService _analysis = ServiceLocator.GetService<IStockAnalysisService>();
        private readonly IQuoteDataCore _quote = ServiceLocator.GetService<IQuoteDataCore>();
        private readonly IStockFinancialReportLauncher _report = ServiceLocator.TryGetService<IStockFinancialReportLauncher>();
        private readonly GalvaRiaWebPageSourceSnapshot _source = GalvaRiaWebPageSourceSettings.GetSnapshot("stock-finance");
        /// <summary>
        /// While the feed is active, fires a refresh every 30 seconds; ticks are skipped while a
        /// request is in flight.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer = new()
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        /// <summary>
        /// Cancellation source of the snapshot read in progress, or null when none is pending.
        /// </summary>
        private CancellationTokenSource? _request;
        /// <summary>
        /// Report date of the last snapshot that was delivered; OpenReport needs it set.
        /// </summary>
        private DateOnly? _reportDate;
        private Security _security = Security.BadSecurity;
        /// <summary>
        /// Incremented on every invalidation, so a result or page request carrying an older value
        /// is recognised as stale.
        /// </summary>
        private long _revision;
        private bool _active;
        private bool _disposed;

        public StockFinanceOverviewWidget()
        {
            // Without a browser, only a text notice is shown and no timer or bridge is wired up.
            if (!GalvaRiaBrowserService.IsAvailable)
            {
                var text = new FxTextBlock { Text = "当前平台无法打开财务网页", Margin = new Avalonia.Thickness(12) };
                text.SetForegroundKey("Brush.TextSecondary");
                Content = text;
                return;
            }
            _browser = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                _source.ResolvedSource,
                "个股财务",
                nameof(StockFinanceOverviewWidget),
                "StockFinance",
                0,
                0,
                0,
                0,
                AutoOpenDevTools: _source.AutoOpenDevTools,
                PageBridgeFactory: () => new PageBridge(this))
            {
                EnableThemePalette = true
            });
            _browser.ReattachedToVisualTree += OnReattached;
            _refreshTimer.Tick += OnRefreshTimerTick;
            Content = _browser;
        }

        public Security security
        {
            get => _security;
            set
            {
                // Setting the same security again does not trigger a refresh, and any change after
                // Dispose is ignored.
                if (_disposed || _security == value) return;
                _security = value;
                RefreshPanel();
            }
        }

        protected override bool ShouldRestartDataFeedOnSizeChanged(Avalonia.Size oldSize, Avalonia.Size newSize) => false;

        public override void StartDataFeed()
        {
            // Guards against double starts and against starting while hidden or without a browser.
            if (_disposed || _active || _browser is null || !IsEffectivelyVisible) return;
            _active = true;
            _refreshTimer.Start();
            RefreshPanel();
        }

        public override void StopDataFeed()
        {
            _active = false;
            _refreshTimer.Stop();
            // Tells the page it is now inactive and cancels any pending read, so a later
            // getSnapshot returns "inactive".
            RefreshPanel();
        }

        public void RefreshPanel()
        {
            InvalidateSnapshot();
            if (_disposed || _browser is null) return;
            // The script runs only when the loaded page has an absolute URL that the configured
            // source allows; if it is off-site or not yet loaded, only the invalidation takes
            // effect.
            if (!Uri.TryCreate(_browser.CurrentUrl, UriKind.Absolute, out var uri)
                || !_source.Allows(uri)) return;
            // The event detail carries the active flag, e.g. detail false after StopDataFeed.
            var ready = _active ? "true" : "false";
            _ = _browser.ExecuteScriptAsync(
                "window.dispatchEvent(new CustomEvent('galvaria-stock-finance-context-changed', { detail: " + ready + " }));");
        }

        private void InvalidateSnapshot()
        {
            _revision++;
            _reportDate = null;
            // Clears the field before cancelling, so the read being cancelled does not count as
            // the current one.
            var current = _request;
            _request = null;
            current?.Cancel();
        }

        private void OnReattached(object? sender, EventArgs e) => RefreshPanel();

        private void OnRefreshTimerTick(object? sender, EventArgs e)
        {
            // Periodic refreshes happen only for a supported security and only when no read is
            // pending, so a slow read is not restarted every 30 seconds.
            if (!_disposed && _active && IsEffectivelyVisible && _request is null
                && StockAnalysisService.SupportsSecurity(_security))
            {
                RefreshPanel();
            }
        }

        public override void Dispose()
        {
            // Repeat calls do nothing; later steps cancel any pending read before the browser is
            // disposed.
            if (_disposed) return;
            _disposed = true;
            _active = false;
            _refreshTimer.Stop();
            _refreshTimer.Tick -= OnRefreshTimerTick;
            InvalidateSnapshot();
            if (_browser is not null)
            {
                _browser.ReattachedToVisualTree -= OnReattached;
                _browser.Dispose();
            }
            base.Dispose();
        }

        /// <summary>
        /// Builds the object the page renders; "inactive" and "empty" results return before any
        /// data is read.
        /// </summary>
        private async Task<object?> GetSnapshotAsync()
        {
            if (!_active || _disposed) return new { status = "inactive" };
            var selected = _security;
            if (Security.IsNullOrBad(selected)) return new { status = "empty", message = "请选择股票" };
            if (!StockAnalysisService.SupportsSecurity(selected)) return new { status = "empty", message = "该证券暂无可用财务数据" };

            // Starting a new read cancels any earlier one and bumps the revision, so only the
            // newest call can return data.
            InvalidateSnapshot();
            var revision = _revision;
            // The 12-second timeout covers all three reads together.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            _request = cancellation;
            var token = cancellation.Token;
            try
            {
                // ReadPartAsync turns each failure or cancellation into a null value with Failed
                // set, so WhenAll never throws here.
                var snapshotTask = ReadPartAsync(() => _analysis.GetFinancialSnapshotAsync(selected, token), "主要财务指标");
                var cashTask = ReadPartAsync(() => _analysis.GetFinancialHistoryAsync(selected, token), "现金流量表");
                var marketTask = ReadPartAsync(() => ReadValuationAsync(selected, token), "估值行情");
                await Task.WhenAll(snapshotTask, cashTask, marketTask);
                // A newer invalidation or a stop during the await makes this result stale, so it
                // is dropped.
                if (revision != _revision || !_active) return new { status = "inactive" };
                // The revision is unchanged here, so any cancellation must be the 12-second
                // timeout.
                if (token.IsCancellationRequested) return new { status = "error", message = "读取财务数据超时，请重试" };
                var snapshotResult = await snapshotTask;
                var cashResult = await cashTask;
                var marketResult = await marketTask;
                var snapshot = snapshotResult.Value;
                bool failed = snapshotResult.Failed || cashResult.Failed || marketResult.Failed;
                // TryAdd keeps the first value when a metric name repeats; names that are absent
                // later read as null.
                var metrics = new System.Collections.Generic.Dictionary<string, decimal?>(StringComparer.Ordinal);
                if (snapshot != null)
                {
                    foreach (var metric in snapshot.Metrics)
                        metrics.TryAdd(metric.Name, metric.Value);
                }
                // Prefers the cash-flow period that matches the snapshot's report date; otherwise
                // it takes the latest period that has any cash-flow field.
                var cash = cashResult.Value?.FirstOrDefault(item => item.ReportDate == snapshot?.ReportDate && HasCashFlow(item))
                    ?? cashResult.Value?.Where(HasCashFlow).MaxBy(item => item.ReportDate);
                var valuation = marketResult.Value;
                // A P/E that is zero or negative is shown as missing, while P/B is passed on as
                // is; e.g. valuation [-5.2, 1.3] gives pe null and pb 1.3.
                var pe = valuation is not null && valuation[0].HasValue && valuation[0]!.Value > 0 ? valuation[0] : null;
                var pb = valuation?[1];
                // With nothing to show, the result is "error" if any part failed (worth a retry)
                // and "empty" otherwise.
                if ((snapshot is null || !snapshot.Metrics.Any(item => item.Value.HasValue)) && cash is null && pe is null && pb is null)
                    return failed
                        ? new { status = "error", message = "财务数据暂不可用，请重试" }
                        : new { status = "empty", message = "暂无已披露财务数据" };
                // Recorded so OpenReport can open the report for the period on display; it falls
                // back to the cash-flow date.
                _reportDate = snapshot?.ReportDate ?? cash?.ReportDate;
                double? Cash(QuoteField field) => cash is not null && cash.Values.TryGetValue(field, out var value) ? value : null;
                decimal? Metric(string name) => metrics.GetValueOrDefault(name);
                return new
                {
                    status = "data",
                    revision,
                    partial = failed,
                    reportReportAvailable = _report is not null && _reportDate.HasValue,
                    sections = new
                    {
                        dates = new
                        {
                            overview = snapshot?.ReportDate,
                            pitPe = snapshot?.ReportDate,
                            cashFlow = cash?.ReportDate
                        },
                        overview = new
                        {
                            pe,
                            pb,
                            eps = Metric("每股收益"),
                            bookValuePerShare = Metric("每股净资产"),
                            grossMargin = Metric("毛利率"),
                            netMargin = Metric("净利率"),
                            roe = Metric("净资产收益率"),
                            debtRatio = Metric("资产负债率"),
                            goodwillRatio = Metric("商誉净资产比"),
                            pledgeRatio = Metric("质押总股本比")
                        },
                        income = new
                        {
                            revenue = Metric("营业总收入"),
                            revenueYoy = Metric("总营收同比"),
                            netProfit = Metric("归母净利润"),
                            netProfitYoy = Metric("归母净利同比"),
                            deductedProfit = Metric("扣非净利润"),
                            deductedProfitYoy = Metric("扣非净利同比")
                        },
                        cashFlow = new
                        {
                            operating = Cash(QuoteFields.JYJE),
                            investing = Cash(QuoteFields.TZXJLJE),
                            financing = Cash(QuoteFields.CZXJLJE)
                        }
                    }
                };
            }
            finally
            {
                // A newer call may already have replaced the field, so it is cleared only if it
                // still holds this call's source.
                if (ReferenceEquals(_request, cancellation)) _request = null;
            }
        }

        /// <summary>
        /// True if the period has any of the three cash-flow values.
        /// </summary>
        private static bool HasCashFlow(StockFinancialPeriod period)
            => period.Values.ContainsKey(QuoteFields.JYJE)
                || period.Values.ContainsKey(QuoteFields.TZXJLJE)
                || period.Values.ContainsKey(QuoteFields.CZXJLJE);

        private async Task<double?[]?> ReadValuationAsync(Security selected, CancellationToken token)
        {
            QuoteField[] keys = [QuoteFields.price_earnings_ttm, QuoteFields.price_to_book_ratio];
            // Cancellation, including the timeout, surfaces from WaitAsync as an exception that
            // ReadPartAsync catches.
            var response = await _quote.RequestRealtimeV2(selected, keys).WaitAsync(token);
            // A response without data counts as a failure, which sets the partial flag.
            if (response?.data is null) throw new InvalidOperationException("估值行情暂不可用");
            // A response that lacks this security yields two nulls and is not treated as a
            // failure.
            if (!response.data.TryGetValue(selected, out var fields)) return new double?[keys.Length];
            return keys.Select(key =>
            {
                if (!fields.TryGetValue(key, out var raw) || raw is null) return null;
                var value = new FieldValue(raw);
                var number = value.ValueAsDouble();
                // Bad, non-finite and the two listed minimum values all become null.
                return value.IsBad || !double.IsFinite(number)
                    || number == double.MinValue || number == -3.4028234663852886E+38
                    ? null : (double?)number;
            }).ToArray();
        }

        /// <summary>
        /// Cancellation is marked as failed without a log entry; any other exception logs only the
        /// part label and the exception type.
        /// </summary>
        private static async Task<(T? Value, bool Failed)> ReadPartAsync<T>(Func<Task<T>> read, string label) where T : class
        {
            try
            {
                return (await read(), false);
            }
            catch (OperationCanceledException)
            {
                return (null, true);
            }
            catch (Exception e)
            {
                LogHelper.Quote.LogWarn("[StockFinanceOverviewWidget] " + label + "读取失败: " + e.GetType().Name);
                return (null, true);
            }
        }

        /// <summary>
        /// Connects the page's calls to this widget and limits the bridge to URLs the source
        /// allows.
        /// </summary>
        private sealed class PageBridge(StockFinanceOverviewWidget owner) : GalvaRiaWebPageBridge
        {
            public override string Name => "StockFinance";
            public override bool IsAllowed(Uri uri) => owner._source.Allows(uri);
            /// <summary>
            /// Navigating away voids any pending snapshot and the stored report date.
            /// </summary>
            public override void OnNavigationStarted() => owner.InvalidateSnapshot();
            /// <summary>
            /// Both handlers run on the UI thread, where all the widget's mutable state is
            /// accessed.
            /// </summary>
            public override System.Collections.Generic.IReadOnlyDictionary<string, Func<JsonElement?, Task<object?>>> BuildHandlers() => new System.Collections.Generic.Dictionary<string, Func<JsonElement?, Task<object?>>>(StringComparer.Ordinal)
            {
                ["StockFinance.getSnapshot"] = async _ => await Dispatcher.UIThread.InvokeAsync(owner.GetSnapshotAsync),
                ["StockFinance.openReport"] = async args => await Dispatcher.UIThread.InvokeAsync(() => owner.OpenReport(args))
            };
        }

        private object OpenReport(JsonElement? parameters)
        {
            // The page must send back the revision from its last snapshot; after any invalidation
            // the numbers differ and the call returns opened false without opening anything.
            if (!_active || _report is null || _reportDate is not DateOnly reportDate
                || parameters is not { ValueKind: JsonValueKind.Object } value
                || !value.TryGetProperty("revision", out var number)
                || number.ValueKind != JsonValueKind.Number
                || !number.TryGetInt64(out var revision)
                || revision != _revision) return new { opened = false };
            return new { opened = _report.TryOpen(_security, reportDate, out _) };
        }
    }
}
