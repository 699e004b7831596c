/*
 * Shows one of four market panels on a single widget, chosen once by the kind string given to the
 * constructor: capital-flow totals for the selected security, an index overview with the A50 quote
 * and combined Shanghai and Shenzhen turnover, a daily calendar card, or a list of market events
 * for a chosen date. BuildRows creates the panel's controls, and Refresh starts one cancellable
 * LoadAsync request tracked in _request. Live pushes are registered through _feeds, and each
 * callback is dropped once StopFeeds has bumped _feedVersion. Visibility changes on the widget or
 * any ancestor, attach and detach, a 30-second timer and security changes all drive the same
 * Refresh and StopFeeds pair.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.StockAnalysis;

/// <summary>
/// A widget whose content depends on the kind string. It takes the selected security through the
/// security property, and it reloads on a DIY panel refresh through RefreshPanel.
/// </summary>
internal sealed class MarketInfoWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelRefreshable
{
    /// <summary>
    /// Accepted values for the constructor's kind argument. Any other string makes BuildRows add
    /// nothing, and LoadAsync falls through to the capital-flow branch.
    /// </summary>
    internal const string Funds = "funds";
    internal const string RelatedIndices = "market-overview";
    internal const string Calendar = "calendar";
    internal const string MarketEvents = "market-events";
    /// <summary>
    /// A private copy of the builder's field list, requested both by snapshots and by pushes for
    /// the capital-flow panel.
    /// </summary>
    private static readonly QuoteField[] FundFields = [.. CapitalFlowBreakdownBuilder.Fields];
    private static readonly QuoteField[] MarketEventQuoteFields =
    [
        QuoteFields.latest,
        QuoteFields.rise_percentage
    ];
    /// <summary>
    /// Fixed instruments read by the index overview. The turnover total adds the Shanghai and
    /// Shenzhen amounts, and A50 also has its own live feed.
    /// </summary>
    private static readonly Security A50 = new(Markets.ForeignFutures, "CN0W");
    private static readonly Security Shanghai = new(Markets.ShanghaiIndex, "1A0001");
    private static readonly Security Shenzhen = new(Markets.ShenzhenIndex, "399001");
    private readonly string _kind;
    private readonly FxStackPanel _rows = new() { Spacing = 2, Margin = new(8, 4) };
    /// <summary>
    /// The tick re-runs Refresh every 30 seconds while the widget is visible. It runs from
    /// StartDataFeed until StopDataFeed, detach or Dispose.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The cancellation source of the load in flight, or null when none is running. The timer skips
    /// a tick while this is set, and IsCurrent compares against it by reference so a superseded
    /// load discards its result.
    /// </summary>
    private CancellationTokenSource? _request;
    private Security _security = Security.BadSecurity;
    private bool _disposed;
    /// <summary>
    /// Owns every push subscription of this widget. ActiveCount is used as "feeds already running",
    /// and StopAll drops them together.
    /// </summary>
    private readonly WidgetFeedScope _feeds;
    /// <summary>
    /// The widget itself and each visual ancestor found at attach time, kept so the same
    /// PropertyChanged handlers can be removed on detach or Dispose.
    /// </summary>
    private readonly List<Visual> _visibilitySources = [];
    /// <summary>
    /// Generation counter bumped by StopFeeds. Push callbacks capture it at subscribe time, and any
    /// update posted after a stop compares unequal and is ignored.
    /// </summary>
    private long _feedVersion;
    /// <summary>
    /// Capital-flow fields already delivered by push since the last Refresh. A later snapshot skips
    /// these keys so that every value comes from a single source.
    /// </summary>
    private readonly HashSet<QuoteField> _fundPushFields = [];
    /// <summary>
    /// The merged capital-flow values from snapshots and pushes. The whole dictionary is re-applied
    /// on every update and emptied by StopFeeds.
    /// </summary>
    private readonly Dictionary<QuoteField, object?> _fundValues = [];
    /// <summary>
    /// The server date at which BuildRows last ran. Refresh compares it with today to rebuild the
    /// calendar and event panels after midnight.
    /// </summary>
    private DateTime _displayDate;
    /// <summary>
    /// The securities currently subscribed for event quotes. A different set forces a
    /// resubscription.
    /// </summary>
    private HashSet<Security> _marketEventSecurities = [];
    /// <summary>
    /// The last merged latest price and rise for each event security. Cells created later read from
    /// here to show known values at once.
    /// </summary>
    private readonly Dictionary<Security, MarketEventQuote> _marketEventQuotes = [];
    /// <summary>
    /// Rise cells per security, for today's events only. The keys set which securities get live
    /// quotes.
    /// </summary>
    private readonly Dictionary<Security, List<MarketEventQuoteCell>> _marketEventCells = [];
    /// <summary>
    /// One entry per capital-flow row: its index into the amounts array, the value text, and a
    /// fixed colour key or null when the colour follows the sign.
    /// </summary>
    private readonly List<(int Index, FxTextBlock Value, string? ForegroundKey)> _fundCells = [];
    private readonly FxStackPanel _eventRows = new() { Spacing = 8 };
    /// <summary>
    /// The date whose events are shown. While _eventsFollowToday is true, it is reset to today on
    /// each BuildRows.
    /// </summary>
    private DateTime _eventsDate;
    private bool _eventsFollowToday = true;
    /// <summary>
    /// Set once a non-empty quote snapshot has filled today's event rows, so later refreshes with
    /// the same security set skip the snapshot request.
    /// </summary>
    private bool _marketEventSnapshotLoaded;
    /// <summary>
    /// The text fingerprint of the last rendered event list. An identical result from a poll leaves
    /// the rows untouched.
    /// </summary>
    private string? _marketEventsSignature;
    private readonly FxTextBlock _a50Value = Text("--", BrushKeys.TextSecondary);
    private readonly FxTextBlock _turnoverValue = Text("--", BrushKeys.TextSecondary);
    private readonly FxTextBlock _turnoverChange = Text("--", BrushKeys.TextSecondary);
    /// <summary>
    /// Cache for the previous trading day's turnover. It is loaded at most once per server day, and
    /// only when both exchanges agree on the trade date.
    /// </summary>
    private DateTime _previousTurnoverLoadedDate;
    private DateTime _previousTurnoverTradeDate;
    private double? _previousTurnover;
    /// <summary>
    /// Server date on which a complete calendar snapshot was shown. Refresh skips the calendar load
    /// while this equals _displayDate.
    /// </summary>
    private DateTime _calendarLoadedDate;
    private DailySignSnapshot? _dailySign;
    private readonly FxTextBlock _calendarOutlook = Text("--", BrushKeys.TextSecondary);
    private readonly FxTextBlock _calendarQuote = Text("--", BrushKeys.TextSecondary);
    private readonly FxTextBlock _calendarAuthor = Text(string.Empty, BrushKeys.TextSecondary);
    /// <summary>
    /// These text blocks live for the whole widget and are moved between parents on every rebuild
    /// instead of being recreated.
    /// </summary>
    private readonly FxTextBlock _calendarGood = Text("宜：--", BrushKeys.TextPrimary);
    private readonly FxTextBlock _calendarBad = Text("忌：--", BrushKeys.TextPrimary);

    public MarketInfoWidget(string kind)
    {
        _kind = kind;
        // Only the index overview switches from the fixed spacing and margin set above to themed
        // metric keys.
        if (kind == RelatedIndices)
        {
            _rows.SetSpacingMetric(ComponentMetricKeys.GapSm);
            _rows.SetMarginMetrics(
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginSm);
        }
        // Created before BuildRows because the event and fund panels depend on the feed scope
        // being available.
        _feeds = new(this);
        var scroll = new FxScrollViewer
        {
            Content = _rows,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        scroll.SetBackgroundKey(BrushKeys.Transparent);
        Content = scroll;
        this.SetBackgroundKey(BrushKeys.SurfaceSecondary);
        // Builds the controls right away. Data is not requested until the widget is attached and
        // visible.
        BuildRows();
        // Subscribes to the widget and to each ancestor, because hiding any of them changes
        // IsEffectivelyVisible. The _disposed check stops a disposed widget from attaching
        // handlers again.
        AttachedToVisualTree += (_, _) =>
        {
            if (_disposed) return;
            foreach (var visual in this.GetVisualAncestors().Prepend(this))
            {
                visual.PropertyChanged += OnVisibilityChanged;
                _visibilitySources.Add(visual);
            }
            StartDataFeed();
        };
        // Undoes the attach step and stops all work, so a detached widget holds no requests, feeds
        // or timer ticks.
        DetachedFromVisualTree += (_, _) =>
        {
            foreach (var visual in _visibilitySources) visual.PropertyChanged -= OnVisibilityChanged;
            _visibilitySources.Clear();
            _timer.Stop();
            CancelRequest();
            StopFeeds();
        };
        // The tick does nothing while hidden or while a load is still running. The event panel
        // polls only while following today, because a past date's list is treated as fixed.
        _timer.Tick += (_, _) =>
        {
            if (!IsEffectivelyVisible || _request is not null) return;
            if (_kind == MarketEvents && !_eventsFollowToday) return;
            Refresh();
        };
    }

    /// <summary>
    /// Setting a new security cancels the load and the feeds of the old one first. StopFeeds bumps
    /// the version, so pushes still queued for the old security are dropped. BuildRows runs before
    /// Refresh so that the fund panel's cells, or its "unsupported" message, match the new market.
    /// </summary>
    public Security security
    {
        get => _security;
        set
        {
            if (_security == value || _disposed) return;
            CancelRequest();
            StopFeeds();
            _security = value;
            BuildRows();
            Refresh();
        }
    }

    /// <summary>
    /// Resizing never restarts the feeds; the fund layout reacts to SizeChanged on its own.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Avalonia.Size oldSize, Avalonia.Size newSize) => false;

    /// <summary>
    /// Only an attached, visible, undisposed widget starts. The A50 push is started only here, and
    /// a load is triggered unless one is already running.
    /// </summary>
    public override void StartDataFeed()
    {
        if (_disposed || !this.IsAttachedToVisualTree() || !IsEffectivelyVisible) return;
        _timer.Start();
        if (_kind == RelatedIndices) StartA50Feed();
        if (_request is null) Refresh();
    }

    public override void StopDataFeed()
    {
        _timer.Stop();
        CancelRequest();
        StopFeeds();
    }

    // ---------- 刷新（日报：DIY 全局刷新时重抓自己）----------

    public void RefreshPanel()
    {
        _calendarLoadedDate = default;
        _previousTurnoverLoadedDate = default;
        Refresh();
    }

    // ---------- 构造 ----------

    private void BuildRows()
    {
        _rows.Children.Clear();
        _displayDate = DateTimeService.ServerTime.Date;
        if (_kind == Calendar) BuildCalendar();
        else if (_kind == Funds) BuildFunds();
        else if (_kind == MarketEvents) BuildEvents();
        else if (_kind == RelatedIndices) BuildIndexOverview();
    }

    /// <summary>
    /// Shared factory for the small, wrapping, vertically centred text used by every panel. The
    /// colour argument is a brush resource key, not a colour value.
    /// </summary>
    private static FxTextBlock Text(string text, string color)
    {
        var block = new FxTextBlock
        {
            Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        block.SetFontSizeKey(FontKeys.Smaller);
        block.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height20));
        block.SetForegroundKey(color);
        return block;
    }

    /// <summary>
    /// The order matters: a day rollover rebuilds the calendar or event panel even before the
    /// visibility checks, so stale dates are replaced before anything is loaded. After that, every
    /// gate returns without touching the current request.
    /// </summary>
    private void Refresh()
    {
        if (!_disposed && _kind is Calendar or MarketEvents && _displayDate != DateTimeService.ServerTime.Date) BuildRows();
        if (_disposed || !this.IsAttachedToVisualTree() || !IsEffectivelyVisible || Security.IsNullOrBad(_security)) return;
        if (_kind == Funds && !SupportsFunds(_security)) return;
        if (_kind == Calendar && _calendarLoadedDate == _displayDate) return;
        CancelRequest();
        // A new round starts with no push-owned fields, so this snapshot may fill every
        // capital-flow value again.
        _fundPushFields.Clear();
        // The capital-flow push is started lazily from here, because StartDataFeed only starts the
        // A50 feed.
        if (_kind == Funds && _feeds.ActiveCount == 0) StartFunds();
        var request = new CancellationTokenSource();
        _request = request;
        // Fire and forget: LoadAsync handles its own errors and clears _request in its finally
        // block.
        _ = LoadAsync(_security, request);
    }

    /// <summary>
    /// Loads data for one kind, then re-checks IsCurrent after each await so that a result for an
    /// old security or a cancelled request is discarded. The last else branch serves the
    /// capital-flow panel: non-China markets use a realtime reply, and China stocks use a financial
    /// snapshot.
    /// </summary>
    private async Task LoadAsync(Security selected, CancellationTokenSource request)
    {
        CancellationToken token = request.Token;
        try
        {
            IQuoteDataCore quote = ServiceLocator.GetService<IQuoteDataCore>();
            if (_kind == Calendar)
            {
                DailySignSnapshot snapshot = await ServiceLocator.GetService<IDailySignService>().GetTodayAsync(token);
                if (!IsCurrent(selected, request)) return;
                _dailySign = snapshot;
                ApplyCalendar(snapshot);
                // 占位/断网的结果仍展示，但不“封住”今天——随后联网会被再抓到。
                if (snapshot.Outlook.Length > 0 && snapshot.Good.Length > 0 && snapshot.Bad.Length > 0 && snapshot.Quote.Length > 0)
                    _calendarLoadedDate = _displayDate;
            }
            else if (_kind == RelatedIndices)
            {
                await LoadIndexOverviewAsync(quote, selected, request);
            }
            else if (_kind == MarketEvents)
            {
                var events = ServiceLocator.GetService<IMarketChangeService>();
                // The date is captured before the await, so the live-quote step below follows the
                // date that was actually requested.
                DateTime date = _eventsDate.Date;
                IReadOnlyList<MarketChangeItem> items = await events.GetAsync(date, token);
                if (!IsCurrent(selected, request)) return;
                ApplyMarketEvents(items);
                // Live quotes are added only for today's list, since _marketEventCells only holds
                // cells for today.
                if (date == DateTimeService.ServerTime.Date) await StartMarketEventQuotesAsync(quote, token);
            }
            else if (!selected.Market.IsChinaStock())
            {
                IRealTimeReplyData? key = await quote.RequestRealtimeV2(selected, FundFields).WaitAsync(token);
                if (!IsCurrent(selected, request)) return;
                if (key?.data is { } keySnap && keySnap.TryGetValue(selected, out var kf)) ApplySnapshot(kf);
            }
            else
            {
                var snapshot = (await quote.RequestFinancialSnapshotV2(selected, FundFields).WaitAsync(token))?.AsSecurityDic();
                Dictionary<QuoteField, object?>? fields = snapshot is not null && snapshot.TryGetValue(selected, out var rowFields) ? rowFields : null;
                if (!IsCurrent(selected, request)) return;
                if (fields is null) return;
                // 资金分类要么整体来自快照，要么整体来自推送；跨来源拼装会混淆特大单/大单口径。
                if (_kind == Funds && _fundPushFields.Count > 0) fields = fields.Where(pair => !_fundPushFields.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
                ApplySnapshot(fields);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[MarketInfoWidget] {_kind}读取失败: {ex}");
        }
        finally
        {
            // A newer Refresh may already have replaced _request, so the field is cleared only
            // when it still holds this request. The source itself is always disposed here.
            if (ReferenceEquals(_request, request)) _request = null;
            request.Dispose();
        }
    }

    /// <summary>
    /// Keeps the live-quote subscription in step with the securities that have cells. When the set
    /// changes, or nothing is subscribed, StopFeeds clears the old subscription and cached quotes
    /// first. The version is read after that, so only the new subscription's updates pass
    /// IsMarketEventFeedCurrent. When the set is unchanged and a snapshot has already been applied,
    /// nothing more is requested.
    /// </summary>
    private async Task StartMarketEventQuotesAsync(IQuoteDataCore quote, CancellationToken token)
    {
        var securities = new HashSet<Security>(_marketEventCells.Keys);
        bool subscriptionChanged = _feeds.ActiveCount == 0 || !securities.SetEquals(_marketEventSecurities);
        if (subscriptionChanged)
        {
            StopFeeds();
            if (securities.Count == 0) return;
            _marketEventSecurities = securities;
        }
        else if (_marketEventSnapshotLoaded)
        {
            return;
        }
        long version = _feedVersion;
        try
        {
            // The push is subscribed before the snapshot request, and the snapshot is applied with
            // fillMissing so it never overwrites a push value that arrived during the await.
            if (subscriptionChanged) SubscribeMarketEventQuotes(quote, securities, version);
            IRealTimeReplyData? snapshot = await quote.RequestRealtimeV2(securities, MarketEventQuoteFields).WaitAsync(token);
            if (!IsMarketEventFeedCurrent(version) || snapshot?.data is null) return;
            foreach (var (security, fields) in snapshot.data) ApplyMarketEventQuote(security, ReadMarketEventQuote(fields), fillMissing: true);
            // An empty reply leaves the flag false, so the next refresh asks for the snapshot
            // again.
            _marketEventSnapshotLoaded = snapshot.data.Count > 0;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("[MarketInfoWidget] 大盘异动当日行情补齐失败: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The core may split the subscription into several push jobs. Each is registered under a
    /// distinct key built from a running batch index so that none replaces another in _feeds.
    /// </summary>
    private void SubscribeMarketEventQuotes(IQuoteDataCore quote, IReadOnlySet<Security> securities, long version)
    {
        int batch = 0;
        foreach (IPushJob<IRealTimePushData> push in quote.SubscribeRealtimeV2(securities, MarketEventQuoteFields))
        {
            _feeds.TryRegisterPushJob($"market-events:quote:{batch++}", Security.BadSecurity, push, (_, data) =>
            {
                try
                {
                    // Rows are matched by the Security stored in full_code, and they are parsed
                    // before posting. Only the UI-thread delegate reads or changes widget state.
                    var updates = new List<(Security Security, MarketEventQuote Quote)>(data.data.Count);
                    foreach (Dictionary<QuoteField, object?> fields in data.data)
                    {
                        if (fields.TryGetValue(QuoteFields.full_code, out object? code) && code is Security security)
                            updates.Add((security, ReadMarketEventQuote(fields)));
                    }
                    if (updates.Count is 0) return;
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!IsMarketEventFeedCurrent(version)) return;
                        foreach ((Security security, MarketEventQuote update) in updates) ApplyMarketEventQuote(security, update);
                    });
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogWarn("[MarketInfoWidget] 大盘异动推送读取失败: " + ex.GetType().Name);
                }
            });
        }
    }

    /// <summary>
    /// Besides the generation check, updates stop once the server date has moved past _eventsDate,
    /// since the rows then belong to a past day.
    /// </summary>
    private bool IsMarketEventFeedCurrent(long version) =>
        !_disposed && _feedVersion == version && IsEffectivelyVisible && _eventsDate == DateTimeService.ServerTime.Date;

    /// <summary>
    /// A missing value, a null, a non-finite number or double.MinValue each become null, so the
    /// price and the rise are dropped independently.
    /// </summary>
    private static MarketEventQuote ReadMarketEventQuote(IReadOnlyDictionary<QuoteField, object?> fields)
    {
        double? Read(QuoteField field)
        {
            if (!fields.TryGetValue(field, out object? value) || value is null) return null;
            double number = value.ValueAsDouble();
            return double.IsFinite(number) && number is not double.MinValue ? number : null;
        }
        return new(Read(QuoteFields.latest), Read(QuoteFields.rise_percentage));
    }

    /// <summary>
    /// Merges an update into the cached quote. A push (fillMissing false) wins for every value it
    /// carries; a snapshot (fillMissing true) only fills gaps. Example: cached (10.0, null) with
    /// update (10.5, 2.1) becomes (10.5, 2.1) from a push and (10.0, 2.1) from a snapshot.
    /// Securities without cells are ignored, and an unchanged result skips the cell updates.
    /// </summary>
    private void ApplyMarketEventQuote(Security security, MarketEventQuote update, bool fillMissing = false)
    {
        if (!_marketEventCells.TryGetValue(security, out List<MarketEventQuoteCell>? cells)) return;
        _marketEventQuotes.TryGetValue(security, out MarketEventQuote current);
        MarketEventQuote next = fillMissing
            ? new MarketEventQuote(current.Latest ?? update.Latest, current.Rise ?? update.Rise)
            : new MarketEventQuote(update.Latest ?? current.Latest, update.Rise ?? current.Rise);
        if (next == current) return;
        _marketEventQuotes[security] = next;
        foreach (MarketEventQuoteCell cell in cells) UpdateMarketEventQuoteCell(security, cell, next);
    }

    /// <summary>
    /// Merges the new keys into the cumulative _fundValues and re-renders from the whole set,
    /// because the breakdown builder needs every field together.
    /// </summary>
    private void ApplySnapshot(Dictionary<QuoteField, object?> data)
    {
        foreach (var pair in data) _fundValues[pair.Key] = pair.Value;
        ApplyFunds(_fundValues);
    }

    /// <summary>
    /// Subscribes to capital flow for the current security. Non-China markets use a realtime push,
    /// and China stocks use the dedicated capital-flow push. Each callback copies the fields, then
    /// posts to the UI thread, where the update is dropped if the feed generation, the security or
    /// the visibility has changed since subscribing. Keys that arrive by push are recorded in
    /// _fundPushFields so later snapshots skip them.
    /// </summary>
    private void StartFunds()
    {
        try
        {
            Security selected = _security;
            long version = _feedVersion;
            IQuoteDataCore quote = ServiceLocator.GetService<IQuoteDataCore>();
            if (!selected.Market.IsChinaStock())
            {
                var push = quote.SubscribeRealtimeV2(selected, FundFields);
                _feeds.TryRegisterPushJob("sector:capital-flow", selected, push, (_, data) =>
                {
                    try
                    {
                        Dictionary<QuoteField, object?>? fields = data.FindDataBySecurity(selected);
                        if (fields is null || fields.Count is 0) return;
                        var values = new Dictionary<QuoteField, object?>(fields);
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (_disposed || _feedVersion != version || _security != selected || !IsEffectivelyVisible) return;
                            _fundPushFields.UnionWith(values.Keys);
                            ApplySnapshot(values);
                        });
                    }
                    catch (Exception ex) { LogHelper.Quote.LogError($"[MarketInfoWidget] 板块资金推送读取失败: {ex}"); }
                });
                return;
            }
            var fundPush = quote.SubscribeCapitalFlowV2(selected, FundFields);
            _feeds.TryRegisterPushJob("stock:capital-flow", selected, fundPush, (_, data) =>
            {
                try
                {
                    if (data.IsBad) return;
                    if (!data.AsSecurityDic().TryGetValue(selected, out Dictionary<QuoteField, object?>? fields)) return;
                    var values = new Dictionary<QuoteField, object?>(fields);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_disposed || _feedVersion != version || _security != selected || !IsEffectivelyVisible) return;
                        _fundPushFields.UnionWith(values.Keys);
                        ApplySnapshot(values);
                    });
                }
                catch (Exception ex) { LogHelper.Quote.LogError($"[MarketInfoWidget] 资金推送读取失败: {ex}"); }
            });
        }
        catch (Exception ex) { LogHelper.Quote.LogError($"[MarketInfoWidget] 资金推送启动失败: {ex}"); }
    }

    /// <summary>
    /// The version is bumped first, so any posted update still queued fails its version check. All
    /// cached push-derived state is then cleared so that a restart begins empty.
    /// </summary>
    private void StopFeeds()
    {
        _feedVersion++;
        _fundPushFields.Clear();
        _fundValues.Clear();
        _marketEventSecurities.Clear();
        _marketEventQuotes.Clear();
        _marketEventSnapshotLoaded = false;
        _feeds.StopAll();
    }

    /// <summary>
    /// Only IsVisible changes matter. Becoming visible reloads; becoming hidden cancels the load
    /// and drops the feeds, and the timer keeps running but ignores its ticks while hidden.
    /// </summary>
    private void OnVisibilityChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Visual.IsVisibleProperty) return;
        if (IsEffectivelyVisible) Refresh();
        else
        {
            CancelRequest();
            StopFeeds();
        }
    }

    /// <summary>
    /// A load result is applied only if the widget is alive, this request has not been cancelled or
    /// replaced, and the security has not changed.
    /// </summary>
    private bool IsCurrent(Security selected, CancellationTokenSource request) =>
        !_disposed && !request.IsCancellationRequested && ReferenceEquals(_request, request) && _security == selected;

    /// <summary>
    /// The field is cleared before cancelling, so IsCurrent already fails for that request and its
    /// finally block leaves a later request untouched.
    /// </summary>
    private void CancelRequest()
    {
        CancellationTokenSource? request = _request;
        _request = null;
        request?.Cancel();
    }

    /// <summary>
    /// Idempotent. _disposed is set first so that any continuation still running sees it and
    /// returns before touching state.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        CancelRequest();
        StopFeeds();
        _feeds.Dispose();
        foreach (var visual in _visibilitySources) visual.PropertyChanged -= OnVisibilityChanged;
        _visibilitySources.Clear();
        base.Dispose();
    }

    // ---------- 资金流向 ----------

    private static bool SupportsFunds(Security security) => security.Market.IsChinaStock() || security.Market == Markets.JalsavanIndex || security.Market == Markets.JalsavanTreeIndustry;

    /// <summary>
    /// A null or bad security still gets the three empty rows, showing "--". Only a known but
    /// unsupported market gets the notice. Index 0 is always drawn in the rise colour and index 1
    /// in the fall colour; index 2 has no fixed key and is coloured by its sign in ApplyFunds.
    /// </summary>
    private void BuildFunds()
    {
        _fundCells.Clear();
        if (!Security.IsNullOrBad(_security) && !SupportsFunds(_security))
        {
            _rows.Children.Add(Text("当前市场暂不支持资金流向", BrushKeys.TextSecondary));
            return;
        }
        _rows.Spacing = 0;
        var summary = new FxGrid { ColumnSpacing = 12 };
        string[] amountTitles = ["主力流入（万元）", "主力流出（万元）", "主力净流入（万元）"];
        for (int index = 0; index < amountTitles.Length; index++)
        {
            var row = new FxGrid { ColumnDefinitions = new("*,Auto"), MinHeight = 20 };
            row.Children.Add(Text(amountTitles[index], BrushKeys.TextPrimary));
            var value = Text("--", BrushKeys.TextSecondary);
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            _fundCells.Add((index, value, index switch { 0 => BrushKeys.DataRise, 1 => BrushKeys.DataFall, _ => null }));
            summary.Children.Add(row);
        }
        int columns = 0;
        // Chooses 1 to 3 columns from the width, at about 180 units each, and rebuilds the grid
        // only when that count changes. Example: width 400 gives 2 columns and (3+1)/2 = 2 rows,
        // so child 2 goes to row 1, column 0. Before the first layout, the width is 0, which
        // clamps to 1 column.
        void LayoutSummary()
        {
            int count = Math.Clamp((int)(summary.Bounds.Width / 180), 1, 3);
            if (count == columns) return;
            columns = count;
            summary.ColumnDefinitions = new(string.Join(",", Enumerable.Repeat("*", count)));
            summary.RowDefinitions = new(string.Join(",", Enumerable.Repeat("Auto", (3 + count - 1) / count)));
            for (int child = 0; child < summary.Children.Count; child++)
            {
                Grid.SetColumn(summary.Children[child], child % count);
                Grid.SetRow(summary.Children[child], child / count);
            }
        }
        summary.SizeChanged += (_, _) => LayoutSummary();
        LayoutSummary();
        _rows.Children.Add(summary);
    }

    /// <summary>
    /// Converts raw amounts into units of ten thousand with up to two decimals. Example: 1234567
    /// becomes "123.46". A missing amount shows "--" in the secondary colour.
    /// </summary>
    private void ApplyFunds(IReadOnlyDictionary<QuoteField, object?> fields)
    {
        CapitalFlowBreakdown breakdown = CapitalFlowBreakdownBuilder.Build(fields);
        double?[] amounts = [breakdown.MainInflow, breakdown.MainOutflow, breakdown.MainNetInflow];
        foreach (var item in _fundCells)
        {
            double? amount = amounts[item.Index];
            item.Value.Text = amount is { } number ? (number / 10000d).ToString("0.##", CultureInfo.InvariantCulture) : "--";
            item.Value.SetForegroundKey(amount is { } colored ? item.ForegroundKey ?? (colored > 0 ? BrushKeys.DataRise : colored < 0 ? BrushKeys.DataFall : BrushKeys.TextPrimary) : BrushKeys.TextSecondary);
        }
    }

    /// <summary>
    /// Reads a numeric field through FieldValue. Bad values, non-finite numbers and the two extreme
    /// sentinel values are returned as null, which makes the turnover total unavailable.
    /// </summary>
    private static double? Amount(Dictionary<QuoteField, object?> fields, QuoteField field)
    {
        if (!fields.TryGetValue(field, out object? value) || value is null) return null;
        FieldValue raw = new(value);
        double amount = raw.ValueAsDouble();
        return raw.IsBad || !double.IsFinite(amount) || amount is double.MinValue or -3.4028234663852886E+38 ? null : amount;
    }

    // ---------- 日报 ----------

    private void BuildCalendar()
    {
        DateTime today = DateTimeService.ServerTime.Date;
        var lunar = Text(LunarDate(today), BrushKeys.TextSecondary);
        lunar.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        lunar.Margin = new(0, 8, 0, 4);
        _rows.Children.Add(lunar);
        var month = Text(today.ToString("yyyy年M月", CultureInfo.InvariantCulture), BrushKeys.TextSecondary);
        month.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        _rows.Children.Add(month);
        var day = Text(today.Day.ToString(CultureInfo.InvariantCulture), BrushKeys.TextPrimary);
        day.SetFontSizeKey(FontKeys.Biggest);
        day.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height36));
        day.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        day.Margin = new(0, 6, 0, 6);
        _rows.Children.Add(day);
        _calendarOutlook.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        _rows.Children.Add(_calendarOutlook);
        _calendarQuote.Margin = new(0, 12, 0, 2);
        _calendarQuote.TextAlignment = TextAlignment.Center;
        _rows.Children.Add(_calendarQuote);
        _calendarAuthor.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        _rows.Children.Add(_calendarAuthor);
        var signs = new FxStackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        signs.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        signs.Margin = new(0, 8, 0, 8);
        if (_calendarGood.Parent is Panel oldGood) oldGood.Children.Remove(_calendarGood);
        if (_calendarBad.Parent is Panel oldBad) oldBad.Children.Remove(_calendarBad);
        signs.Children.Add(_calendarGood);
        signs.Children.Add(_calendarBad);
        _rows.Children.Add(signs);
        ApplyCalendar(_calendarLoadedDate == today ? _dailySign : null);
    }

    // 宜忌的颜色与涨跌色同源：红宜绿忌（A 股惯例）
    private void ApplyCalendar(DailySignSnapshot? daily)
    {
        // Only the two exact outlook strings get the rise or fall colour; any other text is shown
        // in the secondary colour.
        _calendarOutlook.Text = string.IsNullOrWhiteSpace(daily?.Outlook) ? "--" : daily.Outlook;
        _calendarOutlook.SetForegroundKey(daily?.Outlook == "看涨" ? BrushKeys.DataRise
            : daily?.Outlook == "看跌" ? BrushKeys.DataFall : BrushKeys.TextSecondary);
        // 名句 ——作者 拆成正文 + 落款
        string quote = string.IsNullOrWhiteSpace(daily?.Quote) ? "--" : daily.Quote;
        // Splits at the last dash pair. Example: "text——name" shows "text" as the quote and
        // "——name" as the right-aligned author. A dash at index 0, or none at all, keeps the whole
        // string as the quote and hides the author line.
        int dash = quote.LastIndexOf("——", StringComparison.Ordinal);
        _calendarQuote.Text = dash > 0 ? quote[..dash] : quote;
        _calendarAuthor.Text = dash > 0 ? quote[dash..] : string.Empty;
        _calendarAuthor.IsVisible = dash > 0;
        ApplyCalendarSign(_calendarGood, "宜", daily?.Good, BrushKeys.DataRise);
        ApplyCalendarSign(_calendarBad, "忌", daily?.Bad, BrushKeys.DataFall);
    }

    /// <summary>
    /// Rebuilds the line as two runs so that only the sign character takes the rise or fall colour.
    /// Text is cleared first so that only the inlines are shown.
    /// </summary>
    private static void ApplyCalendarSign(FxTextBlock target, string sign, string? content, string colorKey)
    {
        var signRun = new Run(sign);
        signRun.SetForegroundKey(colorKey);
        target.Text = null;
        target.Inlines = [signRun, new Run(" · " + (string.IsNullOrWhiteSpace(content) ? "--" : content))];
    }

    // 首行放农历；超出日历支持范围时回退为"农历：--"。
    private static string LunarDate(DateTime date)
    {
        var calendar = new ChineseLunisolarCalendar();
        if (date < calendar.MinSupportedDateTime || date > calendar.MaxSupportedDateTime) return "农历：--";
        int year = calendar.GetYear(date);
        int month = calendar.GetMonth(date);
        int leap = calendar.GetLeapMonth(year);
        bool isLeap = month == leap;
        if (leap != 0 && month >= leap) month--;
        int day = calendar.GetDayOfMonth(date);
        string[] months = ["正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊"];
        const string digits = "一二三四五六七八九十";
        string dayName = day == 10 ? "初十" : day == 20 ? "二十" : day == 30 ? "三十"
            : $"{(day < 10 ? "初" : day < 20 ? "十" : "廿")}{digits[(day - 1) % 10]}";
        const string heavenlyStems = "甲乙丙丁戊己庚辛壬癸";
        const string earthlyBranches = "子丑寅卯辰巳午未申酉戌亥";
        // GetSexagenaryYear returns 1 to 60, so cycle runs from 0 to 59; cycle 0 gives the first
        // stem and the first branch.
        int cycle = calendar.GetSexagenaryYear(date) - 1;
        return $"{heavenlyStems[cycle % 10]}{earthlyBranches[cycle % 12]}年 {(isLeap ? "闰" : "")}{months[month - 1]}月{dayName}";
    }

    // ---------- 相关指数 ----------

    private void BuildIndexOverview()
    {
        _a50Value.Text = "--"; _turnoverValue.Text = "--"; _turnoverChange.Text = "--";
        var a50 = ValueRow("富时A50期指连续：", _a50Value, FontKeys.Smaller, BrushKeys.TextPrimary);
        a50.MinHeight = 20;
        _rows.Children.Add(a50);
        if (_turnoverValue.Parent is Panel turnoverParent) turnoverParent.Children.Remove(_turnoverValue);
        if (_turnoverChange.Parent is Panel changeParent) changeParent.Children.Remove(_turnoverChange);
        var turnover = new FxWrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, MinHeight = 20 };
        var turnoverItems = new[] { Text("市场成交总额：", BrushKeys.TextPrimary), _turnoverValue, Text("较上一日：", BrushKeys.TextPrimary), _turnoverChange };
        foreach (var item in turnoverItems) { item.SetFontSizeKey(FontKeys.Smaller); item.TextWrapping = Avalonia.Media.TextWrapping.NoWrap; }
        for (int index = 0; index < turnoverItems.Length; index += 2)
        {
            var pair = new FxStackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, MinHeight = 20, Margin = index == 0 ? new(0, 0, 8, 0) : new(0) };
            pair.Children.Add(turnoverItems[index]); pair.Children.Add(turnoverItems[index + 1]);
            turnover.Children.Add(pair);
        }
        ToolTip.SetTip(turnover, "成交总额为沪深两市合计");
        _rows.Children.Add(turnover);
    }

    /// <summary>
    /// Builds a label-and-value grid and takes the value block away from any earlier parent, so the
    /// same long-lived block can be placed again after a rebuild.
    /// </summary>
    private static Control ValueRow(string title, FxTextBlock value, string? fontSizeKey = null, string? labelBrushKey = null)
    {
        if (value.Parent is Panel oldParent) oldParent.Children.Remove(value);
        var row = new FxGrid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 4, MinHeight = 22 };
        var label = Text(title, labelBrushKey ?? BrushKeys.TextSecondary);
        if (fontSizeKey is not null)
        {
            label.SetFontSizeKey(fontSizeKey);
            value.SetFontSizeKey(fontSizeKey);
        }
        row.Children.Add(label);
        value.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// One realtime request fetches all three instruments. The total is shown only when both
    /// exchanges report a usable amount. The previous day's total is fetched at most once per
    /// server day, and it is cached only when both exchanges return the same trade date; otherwise
    /// it stays null and is tried again on the next refresh.
    /// </summary>
    private async Task LoadIndexOverviewAsync(IQuoteDataCore quote, Security selected, CancellationTokenSource request)
    {
        IRealTimeReplyData? payload = await quote.RequestRealtimeV2([A50, Shanghai, Shenzhen], [
            QuoteFields.latest,
            QuoteFields.rise_percentage,
            QuoteFields.transaction_amount]).WaitAsync(request.Token);
        if (!IsCurrent(selected, request) || payload?.data is null) return;
        if (payload.data.TryGetValue(A50, out var a50)) ApplyA50(a50);
        double? shanghai = payload.data.TryGetValue(Shanghai, out var sh) ? Amount(sh, QuoteFields.transaction_amount) : null;
        double? shenzhen = payload.data.TryGetValue(Shenzhen, out var sz) ? Amount(sz, QuoteFields.transaction_amount) : null;
        double? total = shanghai is not null && shenzhen is not null ? shanghai.Value + shenzhen.Value : null;
        _turnoverValue.Text = total is { } amount ? FormatMarketTurnover(amount) : "--";
        _turnoverValue.SetForegroundKey(shanghai is not null && shenzhen is not null ? BrushKeys.Link : BrushKeys.TextSecondary);
        DateTime today = DateTimeService.ServerTime.Date;
        if (_previousTurnoverLoadedDate != today)
        {
            Task<(DateTime Date, double Amount)?>[] history =
            [
                ReadPreviousTurnoverAsync(quote, Shanghai, today),
                ReadPreviousTurnoverAsync(quote, Shenzhen, today)
            ];
            (DateTime Date, double Amount)?[] previous = await Task.WhenAll(history).WaitAsync(request.Token);
            if (!IsCurrent(selected, request)) return;
            _previousTurnover = null;
            if (previous[0] is ({ } shanghaiDate, var shanghaiPrevious) && previous[1] is ({ } shenzhenDate, var shenzhenPrevious) && shanghaiDate == shenzhenDate)
            {
                _previousTurnover = shanghaiPrevious + shenzhenPrevious;
                _previousTurnoverTradeDate = shanghaiDate;
                _previousTurnoverLoadedDate = today;
            }
        }
        // Example: a total of 9.5e11 against a previous 1.0e12 gives a change of -5e10, which
        // displays as "-500亿" in the fall colour.
        double? change = total is not null && _previousTurnover is not null ? total.Value - _previousTurnover.Value : null;
        _turnoverChange.Text = change is { } value ? FormatMarketTurnover(value, signed: true) : "--";
        _turnoverChange.SetForegroundKey(change is > 0 ? BrushKeys.DataRise : change is < 0 ? BrushKeys.DataFall : BrushKeys.TextSecondary);
        ToolTip.SetTip(_turnoverChange, _previousTurnover is not null ? $"沪深今日累计成交额减 {_previousTurnoverTradeDate:yyyy-MM-dd} 全天成交额" : "上一交易日成交额暂不可用");
    }

    /// <summary>
    /// Both texts and the colour come from the shared field converters; the colour follows the sign
    /// of the rise percentage.
    /// </summary>
    private void ApplyA50(Dictionary<QuoteField, object?> fields)
    {
        string latest = FieldTextConverter.Convert(A50, QuoteFields.latest, fields, FieldValueFormat.market_precise);
        string rise = FieldTextConverter.Convert(A50, QuoteFields.rise_percentage, fields, FieldValueFormat.percentage);
        _a50Value.Text = latest + " (" + rise + ")";
        _a50Value.SetForegroundKey(FieldColorKeyConverter.Convert(A50, QuoteFields.rise_percentage, fields, FieldValueColor.rise_fall_by_zero, rise));
    }

    /// <summary>
    /// Skips when any feed is already active, since the A50 push is the only feed this panel
    /// registers. Posted updates are dropped after a stop, on another panel kind, or while hidden.
    /// </summary>
    private void StartA50Feed()
    {
        if (_feeds.ActiveCount > 0) return;
        try
        {
            long version = _feedVersion;
            IPushJob<IRealTimePushData> push = ServiceLocator.GetService<IQuoteDataCore>().SubscribeRealtimeV2(A50,
            [
                QuoteFields.latest,
                QuoteFields.rise_percentage
            ]);
            _feeds.TryRegisterPushJob("market-overview:a50", A50, push, (_, data) =>
            {
                try
                {
                    Dictionary<QuoteField, object?>? fields = data.FindDataBySecurity(A50);
                    if (fields is null || fields.Count is 0) return;
                    var values = new Dictionary<QuoteField, object?>(fields);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_disposed || _feedVersion != version || _kind != RelatedIndices || !IsEffectivelyVisible) return;
                        ApplyA50(values);
                    });
                }
                catch (Exception ex) { LogHelper.Quote.LogError($"[MarketInfoWidget] A50推送读取失败: {ex}"); }
            });
        }
        catch (Exception ex) { LogHelper.Quote.LogError($"[MarketInfoWidget] A50订阅失败: {ex}"); }
    }

    /// <summary>
    /// Shows the amount in units of 1e8, rounded to an integer. Example: 1.2345e12 becomes
    /// "12345亿". A plus sign is added only in signed mode for positive values; negative numbers
    /// keep their own minus sign.
    /// </summary>
    private static string FormatMarketTurnover(double amount, bool signed = false)
    {
        string prefix = signed && amount > 0 ? "+" : string.Empty;
        return prefix + (amount / 1e8).ToString("0", CultureInfo.InvariantCulture) + "亿";
    }

    /// <summary>
    /// Requests the last two daily candles and reads each row's date from a DateTime, a parsable
    /// string, or epoch seconds within the accepted range. Rows with a bad field or a negative or
    /// non-finite amount are skipped. After de-duplicating by date and sorting newest first, the
    /// second row is returned only when the newest is today. A reply that has not yet reached today
    /// therefore yields null.
    /// </summary>
    private static async Task<(DateTime Date, double Amount)?> ReadPreviousTurnoverAsync(IQuoteDataCore quote, Security security, DateTime today)
    {
        ICandleReplyData? payload = await quote.RequestCandleV2(security, Periods.day, 2, "0", [
            QuoteFields.date_time,
            QuoteFields.transaction_amount], new());
        if (payload?.data is null) return null;
        var days = new List<(DateTime Date, double Amount)>();
        foreach (Dictionary<QuoteField, FieldValue> row in payload.data)
        {
            if (!row.TryGetValue(QuoteFields.date_time, out FieldValue timeValue) || timeValue.IsBad
                || !row.TryGetValue(QuoteFields.transaction_amount, out FieldValue amountValue) || amountValue.IsBad) continue;
            DateTime tradeDate;
            if (timeValue.value is DateTime date) tradeDate = date.Date;
            else if (TimeHelper.TryParseFlexibleDateTime(timeValue.ValueAsString(), out DateTime parsed)) tradeDate = parsed.Date;
            else
            {
                long epoch = timeValue.ValueAsInt64();
                if (epoch is < 946684800 or > 253402271999) continue;
                tradeDate = TimeHelper.FromLegacyUnixSeconds(timeValue.ValueAsInt64()).Date;
            }
            double amount = amountValue.ValueAsDouble();
            if (double.IsFinite(amount) && amount >= 0) days.Add((tradeDate, amount));
        }
        (DateTime Date, double Amount)[] ordered = [.. days.DistinctBy(day => day.Date).OrderByDescending(day => day.Date)];
        return ordered.Length >= 2 && ordered[0].Date == today ? ordered[1] : null;
    }

    // ---------- 事件 ----------

    private static FxGrid CreateMarketEventsGrid()
    {
        var grid = new FxGrid { ColumnDefinitions = new("42,*") };
        grid.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);
        return grid;
    }

    /// <summary>
    /// Builds the date picker header and the event list container. When following today, the shown
    /// date is reset to the current server date on each rebuild, which is how a day rollover moves
    /// the panel forward.
    /// </summary>
    private void BuildEvents()
    {
        var header = CreateMarketEventsGrid();
        header.Margin = new(0, 0, 0, 4);
        header.Children.Add(Text("日期", BrushKeys.TextSecondary));
        DateTime today = DateTimeService.ServerTime.Date;
        if (_eventsFollowToday) _eventsDate = today;
        var picker = new FxDateField
        {
            SelectedDate = _eventsDate,
            MaximumDate = today,
            DateFilter = date => date.Date <= DateTimeService.ServerTime.Date,
            MinWidth = 100,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        ToolTip.SetTip(picker, "选择日期查看大盘异动");
        // Picking a new date drops the quote feeds, clears the rows and cells, and shows a loading
        // line before reloading. Picking the same past date does nothing, and picking today again
        // simply refreshes.
        picker.DateInvoked += (_, date) =>
        {
            bool followToday = date.Date == DateTimeService.ServerTime.Date;
            if (date.Date != _eventsDate)
            {
                StopFeeds();
                _eventsDate = date.Date;
                _eventsFollowToday = followToday;
                _marketEventsSignature = null;
                _eventRows.Children.Clear();
                _marketEventCells.Clear();
                _eventRows.Children.Add(Text("正在加载", BrushKeys.TextSecondary));
            }
            else if (!followToday)
            {
                return;
            }
            Refresh();
        };
        Grid.SetColumn(picker, 1);
        header.Children.Add(picker);
        _rows.Children.Add(header);
        // The signature is reset together with the placeholder, so the next result always
        // re-renders, even if it matches the list shown before the rebuild.
        _eventRows.Children.Clear();
        _marketEventCells.Clear();
        _marketEventsSignature = null;
        _eventRows.Children.Add(Text("当前暂无数据", BrushKeys.TextSecondary));
        _rows.Children.Add(_eventRows);
    }

    /// <summary>
    /// Rebuilds the list only when the signature changes, so a 30-second poll with identical data
    /// keeps the existing rows and cell registrations. A sector that has neither an instrument nor
    /// a rise is shown as plain text; every stock becomes a clickable quote row.
    /// </summary>
    private void ApplyMarketEvents(IEnumerable<MarketChangeItem> items)
    {
        string signature = MarketEventsSignature(items);
        if (signature == _marketEventsSignature) return;
        _marketEventsSignature = signature;
        _eventRows.Children.Clear();
        _marketEventCells.Clear();
        foreach (MarketChangeItem item in items)
        {
            var row = CreateMarketEventsGrid();
            var time = Text(item.Time.ToString("HH:mm", CultureInfo.InvariantCulture), BrushKeys.TextSecondary); time.SetFontSizeKey(FontKeys.Smaller); time.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
            row.Children.Add(time);
            var content = new FxStackPanel { Spacing = 4 };
            var title = Text(item.Title, BrushKeys.TextSecondary); title.SetFontSizeKey(FontKeys.Smaller);
            content.Children.Add(title);
            if (item.Sector is { } sector)
            {
                Control sectorControl = sector.Instrument == null && sector.RisePercentage is null
                    ? Text(sector.Name, BrushKeys.TextSecondary)
                    : CreateMarketEventQuoteRow(sector.Name, sector.Instrument, sector.RisePercentage);
                content.Children.Add(sectorControl);
            }
            foreach (MarketChangeStock stock in item.Stocks)
            {
                Control stockRow = CreateMarketEventQuoteRow(stock.Name, stock.Instrument, stock.RisePercentage);
                if (stockRow is Panel clickable)
                {
                    // The transparent background makes the whole row hit-testable, not only its
                    // text. Only a left-button press opens the stock, and the event is marked
                    // handled.
                    clickable.Background = Brushes.Transparent;
                    clickable.Cursor = new Cursor(StandardCursorType.Hand);
                    clickable.PointerPressed += (_, event_) =>
                    {
                        if (!event_.GetCurrentPoint(clickable).Properties.IsLeftButtonPressed) return;
                        event_.Handled = true;
                        _ = OpenMarketChangeStockAsync(stock, clickable);
                    };
                }
                content.Children.Add(stockRow);
            }
            Grid.SetColumn(content, 1);
            row.Children.Add(content);
            _eventRows.Children.Add(row);
        }
        if (_eventRows.Children.Count == 0) _eventRows.Children.Add(Text("当前暂无数据", BrushKeys.TextSecondary));
    }

    /// <summary>
    /// Joins every displayed field of every item, in order, into one string, so any change in
    /// times, titles, sectors or stocks yields a different signature.
    /// </summary>
    private static string MarketEventsSignature(IEnumerable<MarketChangeItem> items)
    {
        var raw = new System.Text.StringBuilder();
        foreach (MarketChangeItem item in items)
        {
            raw.Append(item.Time.Ticks).Append('|').Append(item.Title).Append('|')
                .Append(item.Sector?.Name).Append('|').Append(item.Sector?.Instrument).Append('|').Append(item.Sector?.RisePercentage).Append('|');
            foreach (MarketChangeStock stock in item.Stocks) raw.Append(stock.Instrument).Append(':').Append(stock.Code).Append(':').Append(stock.Name).Append(':').Append(stock.RisePercentage).Append(',');
            raw.Append('\n');
        }
        return raw.ToString();
    }

    /// <summary>
    /// Only rows for today's date with a known instrument register their cell for live quotes, and
    /// they start from any cached quote. Other rows show the rise from the event itself. Without an
    /// instrument, the widget's own security is used as the formatting context.
    /// </summary>
    private Control CreateMarketEventQuoteRow(string name, Security? security, double? eventRise)
    {
        var rise = Text(string.Empty, BrushKeys.TextSecondary);
        var cell = new MarketEventQuoteCell(rise, eventRise);
        MarketEventQuote quote = default;
        if (security != null)
        {
            if (_eventsDate == DateTimeService.ServerTime.Date)
            {
                if (!_marketEventCells.TryGetValue(security, out List<MarketEventQuoteCell>? cells)) _marketEventCells.Add(security, cells = []);
                cells.Add(cell);
                _marketEventQuotes.TryGetValue(security, out quote);
            }
        }
        UpdateMarketEventQuoteCell(security ?? _security, cell, quote);
        return ValueRow(name, rise, FontKeys.Smaller);
    }

    /// <summary>
    /// A live rise takes precedence over the rise carried by the event, and a live price is placed
    /// before it when known. The foreground is reassigned only when the brush key changes.
    /// </summary>
    private void UpdateMarketEventQuoteCell(Security security, MarketEventQuoteCell cell, MarketEventQuote quote)
    {
        double? rise = quote.Rise ?? cell.EventRise;
        string riseText = rise is { } number ? FormatMarketChangeRise(number) : "--";
        string latest = quote.Latest is { } price
            ? FieldTextConverter.Convert(security, QuoteFields.latest, new() { [QuoteFields.latest] = price }, FieldValueFormat.market_precise)
            : string.Empty;
        cell.Text.Text = string.IsNullOrEmpty(latest) ? riseText : latest + "  " + riseText;
        string brush = rise is { } value ? MarketChangeRiseBrush(value) : BrushKeys.TextSecondary;
        if (cell.BrushKey == brush) return;
        cell.BrushKey = brush;
        cell.Text.SetForegroundKey(brush);
    }

    /// <summary>
    /// Formats through the shared converter, with the widget's current security as context.
    /// </summary>
    private string FormatMarketChangeRise(double rise) => FieldTextConverter.Convert(_security, QuoteFields.rise_percentage, new()
    {
        [QuoteFields.rise_percentage] = rise
    }, FieldValueFormat.percentage);

    private static string MarketChangeRiseBrush(double rise) =>
        rise > 0 ? BrushKeys.DataRise : rise < 0 ? BrushKeys.DataFall : BrushKeys.TextPrimary;

    /// <summary>
    /// Either value may be null; the default instance means nothing is known yet.
    /// </summary>
    private readonly record struct MarketEventQuote(double? Latest, double? Rise);

    /// <summary>
    /// BrushKey records the last colour key applied, so unchanged updates skip SetForegroundKey.
    /// </summary>
    private sealed record MarketEventQuoteCell(FxTextBlock Text, double? EventRise)
    {
        public string BrushKey { get; set; } = BrushKeys.TextSecondary;
    }

    /// <summary>
    /// Uses the event's instrument when there is one; otherwise it runs a fuzzy search on the code
    /// and takes the first good result whose code matches exactly. The selection is dispatched from
    /// the clicked row as user interaction, unless the widget has been disposed or the row detached
    /// meanwhile.
    /// </summary>
    private async Task OpenMarketChangeStockAsync(MarketChangeStock stock, Control source)
    {
        try
        {
            Security? instrument = stock.Instrument;
            if (instrument == null)
                instrument = (await ServiceLocator.GetService<IQuoteDataCore>()
                    .RequestFuzzySecurityV2([stock.Code]))
                ?.securities
                ?.FirstOrDefault(item => Security.IsGood(item) && item.Code.ToString() == stock.Code);
            if (_disposed || instrument is null || !source.IsAttachedToVisualTree()) return;
            ServiceLocator.GetService<ISecuritySelectionDispatcher>().Dispatch(
                source, instrument, SecuritySelectionScopeKind.Auto,
                SecuritySelectionSource.UserInteraction);
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError(
                $"[MarketInfoWidget] 大盘异动跳转失败 {stock.Code} {stock.Name}: {ex}");
        }
    }
}
