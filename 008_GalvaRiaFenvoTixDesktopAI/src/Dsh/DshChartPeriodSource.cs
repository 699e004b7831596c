/*
 * Finds the one chart widget on the host's active page and either reports its state or sends it
 * one change: a period, an adjust type, an indicator add, remove or list, or a drawing add or
 * remove. Each public entry point runs Execute on the Avalonia UI thread. Execute re-reads the
 * widget state JSON, picks a single chart and checks isCurrent again just before routing any
 * write. AddDrawingAsync also registers horizontal lines with the shared DshPendingDrawings so the
 * cloud id can be awaited briefly. If that wait times out, the caller receives a ticket to hand to
 * WaitDrawingAsync later.
 */
using System.Globalization;
using System.Text.Json;
using GalvaRia.Business.Chart;
using GalvaRia.Interface.AI;
using Avalonia.Threading;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Chart;
using GalvaRia.Business.Chart.DrawingSync;
using GalvaRia.Business.SensitiveWords;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh; // 【作用】D.S.H K 线图后台探针；UI 线程取值转换，异步线程落账。

/// <summary>
/// Holds no state beyond the three injected collaborators; host and cloud service are fetched
/// through the delegates on every call, so each operation sees whatever those delegates return at
/// that moment.
/// </summary>
internal sealed class DshChartPeriodSource : IDshChartPeriodSource { // 【设计】严密判定唯一图表并回写。
    private readonly Func<IAIWorkspaceHost?> _resolveHost;
    private readonly Func<IDrawLineCloudSyncService?> _resolveCloud;
    private readonly DshPendingDrawings _pendingDrawings;
    /// <summary>
    /// Only pendingDrawings is null-checked; the two resolver delegates are stored as given and
    /// invoked later.
    /// </summary>
    public DshChartPeriodSource(Func<IAIWorkspaceHost?> resolveHost, Func<IDrawLineCloudSyncService?> resolveCloud, DshPendingDrawings pendingDrawings) { // 【作用】接收宿主探针Receives the host probe.
        _resolveHost = resolveHost; _resolveCloud = resolveCloud; _pendingDrawings = pendingDrawings ?? throw new ArgumentNullException(nameof(pendingDrawings));
    }
    /// <summary>
    /// Resumes waiting on a confirmation that AddDrawingAsync returned as PendingTicket. A null
    /// task from WaitAsync is reported as expired; deletion maps to host_chart_drawing_deleted; a
    /// cancellation not caused by the caller's token also counts as expired, while the caller's own
    /// cancellation propagates.
    /// </summary>
    public async Task<DshChartPeriodResult> WaitDrawingAsync(string ticket, Func<bool> isCurrent, CancellationToken token) { // D.S.H 独立等待发起本轮的确认票据。
        // Checked before waiting and again after the await, because the wait can span a page or
        // host switch.
        if (!isCurrent()) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        Task<DrawLineCommitIdentity>? acknowledgement = _pendingDrawings.WaitAsync(ticket, token);
        if (acknowledgement is null) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_confirmation_expired", null, null);
        }
        DrawLineCommitIdentity identity;
        try {
            identity = await acknowledgement.ConfigureAwait(false);
        } catch (DrawLineCommitDeletedException) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_drawing_deleted", null, null);
        } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_confirmation_expired", null, null);
        }
        if (!isCurrent()) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        // On success only the cloud id, formatted with the invariant culture, and the cloud period
        // are filled; current period, market and security stay null.
        return new DshChartPeriodResult(null, Array.Empty<string>(), null, null, null, null, null, null, null, null,
            identity.CloudId.ToString(System.Globalization.CultureInfo.InvariantCulture), identity.Period);
    }
    /// <summary>
    /// The token both cancels the UI dispatch and is rechecked inside Execute, so a request
    /// cancelled while queued neither reads nor writes.
    /// </summary>
    public async Task<DshChartPeriodResult> ExecuteAsync(string period, Func<bool> isCurrent, CancellationToken token) { // 先读后写；Unknown 不猜唯一，写后不回读。
        return await Dispatcher.UIThread.InvokeAsync(() => Execute(period, null, null, null, isCurrent, token), DispatcherPriority.Normal, token);
    }
    public async Task<DshChartPeriodResult> SetAdjustAsync(string adjust, Func<bool> isCurrent, CancellationToken token) { // 【作用】切换复权。
        return await Dispatcher.UIThread.InvokeAsync(() => Execute(null, null, null, null, isCurrent, token, adjust), DispatcherPriority.Normal, token);
    }
    /// <summary>
    /// The List flag is true, so Execute returns the catalog and active ids before the Add flag or
    /// the indicator name are looked at.
    /// </summary>
    public async Task<DshChartPeriodResult> ListIndicatorsAsync(Func<bool> isCurrent, CancellationToken token) { // 只读指标目录。
        return await Dispatcher.UIThread.InvokeAsync(() => Execute(null, null, null, null, isCurrent, token, null, (true, null, true)), DispatcherPriority.Normal, token);
    }
    public async Task<DshChartPeriodResult> SetIndicatorAsync(bool add, string indicator, Func<bool> isCurrent, CancellationToken token) { // 先按 id，再按内置别名；Pine 只接受 id。
        return await Dispatcher.UIThread.InvokeAsync(() => Execute(null, null, null, null, isCurrent, token, null, (add, indicator, false)), DispatcherPriority.Normal, token);
    }
    /// <summary>
    /// The pending confirmation entry for this id is dropped only when Execute reported no error,
    /// and inside the same UI-thread callback as the removal.
    /// </summary>
    public async Task<DshChartPeriodResult> RemoveDrawingAsync(string id, Func<bool> isCurrent, CancellationToken token) { // 只删未锁画线。
        return await Dispatcher.UIThread.InvokeAsync(() => { var result = Execute(null, id, null, null, isCurrent, token); if (result.Error is null) { _pendingDrawings.RemoveDrawing(id); } return result; }, DispatcherPriority.Normal, token);
    }
    /// <summary>
    /// The page target is captured first, then text validation and default loading run off the UI
    /// thread. The write happens only if host, page key, page path and layout still match that
    /// snapshot, so a drawing cannot land on a chart the user switched to meanwhile.
    /// </summary>
    public async Task<DshChartPeriodResult> AddDrawingAsync(string market, string security, string? period, string drawing, Func<bool> isCurrent, CancellationToken token) { // 写前核验目标；默认值捕获属主链。
        // Item2, Item3 and Item4 of this tuple are the page key, page path and layout that the
        // write step compares against the live host.
        var target = await Dispatcher.UIThread.InvokeAsync(() => { IAIWorkspaceHost? host = _resolveHost(); return (host, host?.CurrentPageKey, (host as IAIWorkspacePagePathHost)?.CurrentPagePath, host?.CurrentWorkbenchLayout); }, DispatcherPriority.Normal, token);
        // Rejected text returns before defaults are loaded or any observer or reservation is
        // created.
        if (!await DrawingTextValidation.ValidateAsync(drawing, token).ConfigureAwait(false)) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_drawing_text_rejected", null, null);
        }
        DrawingDefaultSnapshot defaults = await DrawingDefaultSnapshot.LoadAsync(token).ConfigureAwait(false);
        // The observer is null unless the drawing is horizontal, the period parses and a cloud
        // service exists; with no observer the result is returned without waiting for a cloud id.
        DrawLineCommitObserver? observer = ObserveHorizontalCommit(market, security, period, drawing);
        // A reservation is taken only when there is an observer to attach. If the limit is hit,
        // the observer is disposed at once and the drawing is not sent.
        bool reserved = observer is not null && _pendingDrawings.TryReserve();
        if (observer is not null && !reserved) {
            observer.Dispose();
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_confirmation_limit", null, null);
        }
        try {
            var result = await Dispatcher.UIThread.InvokeAsync(() => {
                IAIWorkspaceHost? host = _resolveHost();
                // A different user in the defaults snapshot, or any change of host, page key, page
                // path or layout since the first dispatch, aborts with host_chart_changed.
                if (!defaults.IsCurrentUser() || target.host != host || target.Item2 != host?.CurrentPageKey || !Equals(target.Item3, (host as IAIWorkspacePagePathHost)?.CurrentPagePath) || !Equals(target.Item4, host?.CurrentWorkbenchLayout)) {
                    return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_changed", null, null);
                }
                using IDisposable? defaultScope = defaults.Enter();
                // A null period becomes an empty string, so the drawing branch's equality check
                // against the chart's current period normally fails and reports
                // host_chart_changed.
                return Execute(null, null, drawing, (market, security, period ?? string.Empty), isCurrent, token);
            }, DispatcherPriority.Normal, token);
            if (observer is null || string.IsNullOrEmpty(result.AddedId)) {
                return result;
            }
            // Attach takes ownership of the observer and the reservation; clearing the locals
            // stops the finally block from disposing or releasing what the store now owns.
            string ticket = _pendingDrawings.Attach(result.AddedId, observer);
            observer = null; reserved = false;
            using var acknowledgementDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The confirmation wait is capped at two seconds while still honouring the caller's
            // token.
            acknowledgementDeadline.CancelAfter(TimeSpan.FromSeconds(2));
            try {
                var identity = await _pendingDrawings.WaitAsync(ticket, acknowledgementDeadline.Token).ConfigureAwait(false);
                // The ticket is removed after a confirmation or a deletion, but kept on timeout so
                // WaitDrawingAsync can still find it through PendingTicket.
                _pendingDrawings.Remove(ticket);
                return result with { CloudId = identity.CloudId.ToString(CultureInfo.InvariantCulture), CloudPeriod = identity.Period };
            } catch (DrawLineCommitDeletedException) {
                _pendingDrawings.Remove(ticket);
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_drawing_deleted", null, null);
            } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                return result with { PendingTicket = ticket };
            }
        } finally {
            // Runs on every early return: it releases a reservation that was never attached and
            // disposes an observer that was never handed over.
            if (reserved) { _pendingDrawings.ReleaseReservation(); }
            observer?.Dispose();
        }
    }
    /// <summary>
    /// The drawing JSON is parsed outside the try block, so malformed input throws a JsonException
    /// from AddDrawingAsync before any reservation is made.
    /// </summary>
    private DrawLineCommitObserver? ObserveHorizontalCommit(string market, string security, string? period, string drawing) {
        using JsonDocument document = JsonDocument.Parse(drawing);
        if (!document.RootElement.TryGetProperty("toolType", out var tool) || tool.GetString() != "horizontal" || !PeriodParser.TryParse(period, out Period parsedPeriod) || _resolveCloud() is not { } cloud) {
            return null;
        }
        try {
            // The observer watches two scopes for the same market and security: the resolved
            // period and a fixed period value. Any failure is logged and yields null, so the
            // drawing still proceeds without confirmation.
            string resolved = DrawLineCloudProtocol.ResolvePeriod(parsedPeriod, isCrossPeriod: false);
            return new DrawLineCommitObserver(cloud, [new DrawLineCloudScope(market, security, resolved, "C09C8"), new DrawLineCloudScope(market, security, "69632", "C09C8")]);
        } catch (Exception) {
            DshHostApi.LogFailure("Dsh.Host.AddChartDrawing", "host_chart_cloud_observer_unavailable");
            return null;
        }
    }
    /// <summary>
    /// The mode is chosen by the first optional argument that is set, checked in this order:
    /// indicatorOperation, adjust, drawing, drawingId, period. When all are null it only reads.
    /// Every write path rechecks the token and isCurrent immediately before routing.
    /// </summary>
    private DshChartPeriodResult Execute(string? period, string? drawingId, string? drawing, (string Market, string Security, string Period)? expected, Func<bool> isCurrent, CancellationToken token, string? adjust = null, (bool Add, string? Indicator, bool List)? indicatorOperation = null) {
        token.ThrowIfCancellationRequested(); // 【边界】派发后已 cancel 则直接抛出，不读不写。
        IAIWorkspaceHost? host;
        // isCurrent runs first and host resolution is skipped when it is false; a host with no
        // available pages is treated like a missing host.
        if (!isCurrent() || (host = _resolveHost()) is null || host.GetAvailablePageKeys().Count == 0) { // UI 线程二次确认未变化未过期且存在可用页。
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        IAIChartWorkspaceHost? chartHost = host as IAIChartWorkspaceHost;
        // A chart-aware host supplies its own active chart state; otherwise the page-level widget
        // state for the current page key is used.
        string? activeWidgetsStateJson = chartHost?.GetActiveChartWidgetsStateJson() ?? host.GetActiveWidgetsStateJson(host.CurrentPageKey);
        using JsonDocument document = JsonDocument.Parse(activeWidgetsStateJson!); // 【设计】只解析有效活动页的探针；不镜像打开的旧会话。
        if (document.RootElement.ValueKind != JsonValueKind.Array) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        // Only object entries whose widgetType is one of the three chart kinds are kept; other
        // widgets on the page are ignored.
        JsonElement[] chartCandidates = document.RootElement.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("widgetType", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() is "ComboChart" or "CandleChart" or "TrendChart").ToArray();
        if (chartCandidates.Length == 0) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        JsonElement[] nonTrendCandidates = chartCandidates.Where(static item => item.TryGetProperty("period", out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { } current && !string.Equals(current, "TREND", StringComparison.OrdinalIgnoreCase)).ToArray();
        // A lone chart is taken even when it is a trend chart, and it is then rejected as
        // unavailable. With a CandleChart and a TrendChart whose period is "TREND", only the
        // candle chart remains, so it is picked. Two candle charts with real periods give
        // host_chart_ambiguous.
        JsonElement[] candidates = chartCandidates.Length == 1 ? chartCandidates : nonTrendCandidates;
        if (candidates.Length != 1) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_ambiguous", null, null);
        }
        JsonElement chart = candidates[0];
        string widgetType = chart.GetProperty("widgetType").GetString()!;
        if (widgetType == "TrendChart") {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        // A missing string period or a missing supportedPeriods array makes the chart unusable for
        // every mode, including reads.
        if (!chart.TryGetProperty("period", out var periodValue) || periodValue.ValueKind != JsonValueKind.String || !chart.TryGetProperty("supportedPeriods", out var supported) || supported.ValueKind != JsonValueKind.Array) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        string? current = periodValue.GetString();
        string? market = chart.TryGetProperty("market", out var marketValue) && marketValue.ValueKind == JsonValueKind.String ? marketValue.GetString() : null;
        string? security = chart.TryGetProperty("security", out var securityValue) && securityValue.ValueKind == JsonValueKind.String ? securityValue.GetString() : null;
        string? securityName = chart.TryGetProperty("securityName", out var nameValue) && nameValue.ValueKind == JsonValueKind.String ? nameValue.GetString() : null;
        int? oldId = null;
        // oldId is set only for a parseable market whose info carries a non-zero OldID; otherwise
        // it stays null.
        if (!string.IsNullOrWhiteSpace(market)) {
            Market parsedMarket = Market.Parse(market);
            if (!parsedMarket.IsBad && MarketEx.Info(parsedMarket).OldID != 0) {
                oldId = (int)MarketEx.Info(parsedMarket).OldID;
            }
        }
        DshChartRange? visibleRange = null;
        // visibleRange is set only when both times are non-empty strings and both prices are
        // finite numbers with low not above high. A null range also blocks drawing adds later.
        if (chart.TryGetProperty("visibleRange", out var rangeValue)
            && rangeValue.ValueKind == JsonValueKind.Object
            && rangeValue.TryGetProperty("beginTime", out var start)
            && start.ValueKind == JsonValueKind.String
            && rangeValue.TryGetProperty("endTime", out var end)
            && end.ValueKind == JsonValueKind.String
            && rangeValue.TryGetProperty("lowPrice", out var low)
            && low.ValueKind == JsonValueKind.Number
            && low.TryGetDouble(out double lowPrice)
            && double.IsFinite(lowPrice)
            && rangeValue.TryGetProperty("highPrice", out var high)
            && high.ValueKind == JsonValueKind.Number
            && high.TryGetDouble(out double highPrice)
            && double.IsFinite(highPrice)
            && lowPrice <= highPrice
            && start.GetString() is { Length: > 0 } visibleStart
            && end.GetString() is { Length: > 0 } visibleEnd) {
            visibleRange = new DshChartRange(visibleStart, visibleEnd, lowPrice, highPrice);
        }
        // Non-string, empty and whitespace entries are dropped; if nothing remains, the chart is
        // reported unavailable.
        string[] supportedPeriods = supported.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.String).Select(static item => item.GetString()).Where(static item => !string.IsNullOrWhiteSpace(item)).Select(static item => item!).ToArray();
        if (current is null || supportedPeriods.Length == 0) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        // drawings 缺失或 items 非数组时视为未知；存在时必须严格校验并克隆。
        JsonElement? drawings;
        if (!chart.TryGetProperty("drawings", out var drawingsValue) || drawingsValue.ValueKind != JsonValueKind.Object || !drawingsValue.TryGetProperty("items", out var drawingItems) || drawingItems.ValueKind != JsonValueKind.Array) {
            drawings = null;
        } else {
            // Cloned because the parsed document is disposed when Execute returns, while the
            // drawings element is returned in the read result.
            drawings = drawingItems.Clone();
        }
        if (indicatorOperation is not null) {
            var operation = indicatorOperation.Value;
            if (!chart.TryGetProperty("indicatorCatalog", out var catalogValue) || catalogValue.ValueKind != JsonValueKind.Array || !chart.TryGetProperty("activeCatalogIndicators", out var catalogActive) || catalogActive.ValueKind != JsonValueKind.Array) {
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_indicator_unsupported", null, null);
            }
            // Built-in entries lacking a string id or alias are silently skipped instead of
            // failing the whole catalog.
            DshIndicatorEntry[] catalog = catalogValue.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && item.TryGetProperty("alias", out var alias) && alias.ValueKind == JsonValueKind.String).Select(static item => new DshIndicatorEntry(item.GetProperty("id").GetString()!, item.GetProperty("alias").GetString()!, "builtin")).ToArray();
            if (chart.TryGetProperty("pineIndicators", out var pineValue) && pineValue.ValueKind == JsonValueKind.Array) {
                var merged = new List<DshIndicatorEntry>(catalog);
                // Pine entries use their name in the alias slot and are tagged "pine", which keeps
                // them out of alias matching below.
                merged.AddRange(pineValue.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && item.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String).Select(static item => new DshIndicatorEntry(item.GetProperty("id").GetString()!, item.GetProperty("name").GetString()!, "pine")));
                catalog = merged.ToArray();
            }
            IEnumerable<string> activeFallback = catalogActive.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.String).Select(static item => item.GetString()!);
            IEnumerable<string> activePine = chart.TryGetProperty("activePineIndicators", out var activePineValue) && activePineValue.ValueKind == JsonValueKind.Array
                ? activePineValue.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.String).Select(static item => item.GetString()!)
                : Array.Empty<string>();
            // Active ids from the built-in and Pine lists are merged, so add and remove checks see
            // both kinds.
            string[] active = activeFallback.Concat(activePine).ToArray();
            if (operation.List) {
                return new DshChartPeriodResult(current, supportedPeriods, null, market, security, null, null, null, null, null, null, null, null, null, active, catalog);
            }
            // An exact, case-sensitive id match wins; otherwise a built-in alias is matched
            // case-insensitively. For example, "macd" finds a built-in aliased "MACD" when no
            // entry has the id "macd".
            DshIndicatorEntry? match = catalog.FirstOrDefault(item => string.Equals(item.Id, operation.Indicator, StringComparison.Ordinal))
                ?? catalog.FirstOrDefault(item => item.Kind == "builtin" && string.Equals(item.Alias, operation.Indicator, StringComparison.OrdinalIgnoreCase));
            if (match is null) {
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_indicator_not_found", null, null);
            }
            // Adding an indicator that is already active succeeds without routing; removing one
            // that is not active returns host_chart_indicator_not_active.
            if (operation.Add == active.Contains(match.Id)) {
                return operation.Add
                    ? new DshChartPeriodResult(current, supportedPeriods, null, market, security, null, null, null, null, null, null, null, null, null, null, null, match.Id)
                    : new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_indicator_not_active", null, null);
            }
            token.ThrowIfCancellationRequested();
            if (!isCurrent()) {
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
            }
            string action = operation.Add ? "indicator.add" : "indicator.remove";
            // The chart's current period is passed with the route call as the expected state of
            // the targeted chart.
            return (chartHost is not null ? chartHost.TryRouteActiveChartConfig(widgetType, action, match.Id, current, out _) : host.TryRouteWidgetConfig(widgetType, action, match.Id, null, out _, current))
                ? new DshChartPeriodResult(current, supportedPeriods, null, market, security, null, null, null, null, null, null, null, null, null, null, null, match.Id)
                : new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_failed", null, null);
        }
        // Only the presence of a string adjustType is checked; the requested adjust value is
        // passed through unvalidated and echoed in the success result.
        if (adjust is not null) {
            if (!chart.TryGetProperty("adjustType", out var adjustValue) || adjustValue.ValueKind != JsonValueKind.String) {
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_adjust_unsupported", null, null);
            }
            token.ThrowIfCancellationRequested();
            if (!isCurrent()) {
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
            }
            return (chartHost is not null ? chartHost.TryRouteActiveChartConfig(widgetType, "adjust", adjust, current, out _) : host.TryRouteWidgetConfig(widgetType, "adjust", adjust, null, out _, current)) ? new DshChartPeriodResult(current, supportedPeriods, null, market, security, null, null, null, null, null, null, null, null, adjust) : new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_failed", null, null);
        }
        if (drawing is not null) {
            // The chart must still show the expected market, security and period, expose a
            // drawings array and a visible range, and not be in the TREND period.
            if (expected is not (var expectedMarket, var expectedSecurity, var expectedPeriod) || expectedMarket != market || expectedSecurity != security || expectedPeriod != current || drawings is null || visibleRange is null || string.Equals(current, "TREND", StringComparison.OrdinalIgnoreCase)) {
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_changed", null, null);
            }
            token.ThrowIfCancellationRequested();
            if (!isCurrent()) {
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
            }
            string message;
            bool route = chartHost is not null ? chartHost.TryRouteActiveChartConfig(widgetType, "drawing.add", drawing, current, out message) : host.TryRouteWidgetConfig(widgetType, "drawing.add", drawing, null, out message, current);
            // The new id is parsed from the route message. For "…（id=abc）", the last "（id=" marker
            // is found and the text between it and the final full-width parenthesis gives "abc".
            int marker = route ? message.LastIndexOf("（id=", StringComparison.Ordinal) : -1;
            if (!route || marker < 0 || !message.EndsWith('）')) {
                return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_failed", null, null);
            }
            string id = message[(marker + "（id=".Length)..^1];
            return string.IsNullOrWhiteSpace(id) ? new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_failed", null, null) : new DshChartPeriodResult(current, supportedPeriods, null, market, security, null, null, null, null, id);
        }
        if (drawingId is not null) {
            // Removal needs a known market and security and a drawings array to check the id
            // against.
            if (string.IsNullOrWhiteSpace(market) || string.IsNullOrWhiteSpace(security) || drawings is null) { return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null); }
            JsonElement[] matches = drawings.Value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("id", out var found) && found.ValueKind == JsonValueKind.String && found.GetString() == drawingId).ToArray();
            if (matches.Length != 1) { return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_drawing_not_found", null, null); }
            // Only a drawing whose locked property is the JSON literal false can be removed; a
            // missing, true or non-boolean value counts as locked.
            if (!matches[0].TryGetProperty("locked", out var locked) || locked.ValueKind != JsonValueKind.False) { return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_drawing_locked", null, null); }
            token.ThrowIfCancellationRequested();
            if (!isCurrent()) { return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null); }
            return (chartHost is not null ? chartHost.TryRouteActiveChartConfig(widgetType, "drawing.remove", drawingId, current, out _) : host.TryRouteWidgetConfig(widgetType, "drawing.remove", drawingId, null, out _, current)) ? new DshChartPeriodResult(current, supportedPeriods, null, market, security) : new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_failed", null, null);
        }
        // In read mode every probed value is returned, including the cloned drawings and the
        // visible range.
        if (period is null) {
            return new DshChartPeriodResult(current, supportedPeriods, null, market, security, securityName, oldId, visibleRange, drawings);
        }
        string text = period.Trim();
        // Two shorthands are rewritten before parsing, and the match is case-sensitive: "1M"
        // becomes "1mo" and "1h" becomes "60m", while "1m" passes through unchanged.
        string canonical = text switch {
            "1M" => "1mo",
            "1h" => "60m",
            _ => text.Trim(),
        };
        if (!PeriodParser.TryParse(canonical, out Period parsed)) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_invalid_period", null, null);
        }
        // The parsed period is re-formatted into its canonical text, then matched
        // case-insensitively against the chart's supported list.
        string requested = PeriodParser.Format(parsed);
        if (!supportedPeriods.Contains(requested, StringComparer.OrdinalIgnoreCase)) {
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_invalid_period", null, null);
        }
        token.ThrowIfCancellationRequested(); // 【边界】路由写入前最后一次检查取消；写入后不再响应取消。
        if (!isCurrent()) { // 写入前再次确认未变化。
            return new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_unavailable", null, null);
        }
        // 透传请求中的活动图表身份，防探针与派发之间切图。
        return (chartHost is not null ? chartHost.TryRouteActiveChartConfig(widgetType, "period", requested, current, out _) : host.TryRouteWidgetConfig(widgetType, "period", requested, null, out _, current))
            ? new DshChartPeriodResult(requested, supportedPeriods, null, market, security)
            : new DshChartPeriodResult(null, Array.Empty<string>(), "host_chart_failed", null, null);
    }
}
