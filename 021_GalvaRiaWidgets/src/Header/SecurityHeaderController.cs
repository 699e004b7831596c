/*
 * Loads quote data for one security and turns it into header snapshots that the view binds to.
 * StartAsync assembles a request field list from the market type, the section options and the
 * presentation. It fetches an initial field dictionary, publishes it, then subscribes to pushes
 * that are merged into the same cached dictionary. Option arguments, supplement values and trade
 * fields are loaded on the side, and when each lands it republishes from the cache. Two version
 * counters keep stale work out: the start guard filters request and push callbacks, and
 * _displayVersion drops posted snapshots queued before a security, presentation or stop change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.Header;

/// <summary>
/// 编排切屏行情请求、推送订阅和基础快照发布。</summary>
internal sealed class SecurityHeaderController : IDisposable
{
    // The quote protocol has no known field id for the largest order's price and volume (013's
    // QuoteFields has none; BIGBUYMONEY* are amounts), so these stay null and the large-order
    // hint shows nothing.
    private static readonly QuoteField? LargestOrderPriceField = null;
    private static readonly QuoteField? LargestOrderVolumeField = null;

    /// <summary>
    /// Key under which the realtime push job is registered in _feedScope; StopAll releases it
    /// before each new start and on Stop.
    /// </summary>
    private const string RealtimeFeedKey = "security-header:realtime";
    /// <summary>
    /// Base request list for securities that are neither quote-only, index nor equity stock;
    /// BuildRequestFields spreads it into a fresh list and appends one average-price field.
    /// </summary>
    private static readonly QuoteField[] CommonRequestFields =
    [
        QuoteFields.full_code,
        QuoteFields.security_name,
        QuoteFields.latest,
        QuoteFields.stop_brand,
        QuoteFields.prev_close,
        QuoteFields.pre_settlement,
        QuoteFields.open,
        QuoteFields.upperlim,
        QuoteFields.lowerlim,
        QuoteFields.high,
        QuoteFields.position_increase_daily,
        QuoteFields.pre_posistion,
        QuoteFields.position,
        QuoteFields.amplitude,
        QuoteFields.volume_ratio,
        QuoteFields.low,
        QuoteFields.latest_transaction_volume,
        QuoteFields.transaction_volume,
        QuoteFields.transaction_amount,
        QuoteFields.out_volume,
        QuoteFields.rise_amount,
        QuoteFields.rise_percentage,
        QuoteFields.rise_amount_byPreClose,
        QuoteFields.rise_percentage_byPreClose,
        QuoteFields.rise_amount_byOpen,
        QuoteFields.rise_percentage_byOpen,
        QuoteFields.futures_rise_amount,
        QuoteFields.futures_rise_percentage
    ];

    /// <summary>
    /// Resolved from the service locator when the controller is constructed, so the quote service
    /// must already be registered by then.
    /// </summary>
    private readonly IQuoteDataCore _quoteDataCore
        = ServiceLocator.GetService<IQuoteDataCore>();
    /// <summary>
    /// Produces the base snapshot; BuildSnapshot then layers detail items, the Summary commission
    /// block and the large-order hint on top with `with` copies.
    /// </summary>
    private readonly SecurityHeaderSnapshotBuilder _snapshotBuilder = new();
    /// <summary>
    /// Never null after construction; an empty options object stands in when the caller passes
    /// none.
    /// </summary>
    private readonly SecurityHeaderSectionOptions _sections;
    /// <summary>
    /// When set, BuildRequestFields returns only the five price and change fields, whatever the
    /// market.
    /// </summary>
    private readonly bool _quoteOnly;
    /// <summary>
    /// Starts as the bad security, so StartAsync publishes the empty snapshot until a real security
    /// is assigned.
    /// </summary>
    private Security _security = Security.BadSecurity;
    /// <summary>
    /// Hands out a version per start. Every async continuation and push callback asks it, together
    /// with the current _security, whether its result still applies.
    /// </summary>
    private readonly SecurityFeedStartGuard _startGuard = new();
    private readonly WidgetFeedScope _feedScope;
    /// <summary>
    /// Merged view of the initial response plus every push since. It is null until data arrives and
    /// is cleared on a security change, but not on Stop.
    /// </summary>
    private Dictionary<QuoteField, object>? _lastFieldMap;
    /// <summary>
    /// Signature of the last logged colour mismatch, so an unchanged inconsistent state is logged
    /// once rather than on every push.
    /// </summary>
    private string? _lastLatestColorMismatchSignature;
    /// <summary>
    /// Bumped on security change, Stop and presentation change. Publish captures it and the posted
    /// delegate drops the snapshot if it has moved since.
    /// </summary>
    private int _displayVersion;
    /// <summary>
    /// Push-triggered option argument refreshes happen at most once per interval; the interval is
    /// measured from when a request starts.
    /// </summary>
    private static readonly TimeSpan OptionRequestInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Both flags are recomputed by SetPresentation from the presentation's field sources and gate
    /// the option refresh and trade-field sync.
    /// </summary>
    private bool _hasOptionFields;
    private bool _hasTradeFields;
    private DateTime _nextOptionRequestUtc;
    /// <summary>
    /// Identity token of the option request in flight. A non-null value blocks a new request, and
    /// only the request that owns the token may clear it.
    /// </summary>
    private object? _optionInFlight;
    /// <summary>
    /// Values returned by the option argument request, read only by presentation entries whose
    /// source is Option.
    /// </summary>
    private Dictionary<QuoteField, object>? _optionValues;
    /// <summary>
    /// Created lazily by SyncTradeFields the first time the presentation needs trade-derived
    /// values.
    /// </summary>
    private SecurityHeaderTradeFields? _tradeFields;
    /// <summary>
    /// Cancellation source of the supplement load in flight; while non-null,
    /// RequestSupplementFields starts nothing new.
    /// </summary>
    private CancellationTokenSource? _supplementRequest;
    /// <summary>
    /// Supplement results keyed by the presentation field Key; read by Supplement entries and by
    /// FormatRatio as a fallback operand.
    /// </summary>
    private IReadOnlyDictionary<string, object>? _supplementValues;
    /// <summary>
    /// Earliest time the next supplement load may start; the default value allows one immediately.
    /// </summary>
    private DateTimeOffset _nextSupplementRequest;
    /// <summary>
    /// When non-null, its fields replace _sections.Fields as the source of detail items; it changes
    /// only through SetPresentation.
    /// </summary>
    public QuoteHeaderPresentation? Presentation { get; private set; }

    /// <summary>
    /// 创建行情标题控制器。
    /// sections 为空时使用默认的基本标题区块。</summary>
    /// <param name="sections">标题区块配置。</param>
    /// <param name="quoteOnly">是否只加载报价数据。</param>
    public SecurityHeaderController(
        SecurityHeaderSectionOptions? sections = null, bool quoteOnly = false)
    {
        _sections = sections ?? new SecurityHeaderSectionOptions();
        _quoteOnly = quoteOnly;
        // The feed scope is owned by this controller and disposed with it.
        _feedScope = new WidgetFeedScope(this);
    }

    /// <summary>
    /// 获取或设置当前行情品种。
    /// 切换品种会更新版本，后续请求和推送回调通过版本号判断是否过期。</summary>
    public Security Security
    {
        get => _security;
        set
        {
            // Assigning the same security is a no-op, so cached values and in-flight loads survive
            // redundant assignments.
            if (value == _security) return;
            _security = value;
            // Snapshots already posted for the old security are dropped. Old push callbacks are
            // filtered separately, because the guard compares them against the new _security.
            _displayVersion++;
            ResetOptionFields();
            ResetSupplementFields();
            _tradeFields?.Reset();
            // With the cache cleared, a RefreshFromCache before the next StartAsync builds from
            // null fields instead of showing the previous security's numbers.
            _lastFieldMap = null;
            _lastLatestColorMismatchSignature = null;
        }
    }

    /// <summary>
    /// 行为快照有效变化后触发；参数为可直接绑定视图模型的新快照。</summary>
    public event Action<SecurityHeaderSnapshot>? SnapshotChanged;

    /// <summary>
    /// 发起请求并订阅推送，完成后发布首轮标题快照。
    /// 若启动中已切换品种或停止订阅结果不再属于当前品种，则不发布旧结果。</summary>
    public async Task StartAsync()
    {
        // A missing or bad security stops every feed and publishes the empty snapshot. Stop bumps
        // _displayVersion before Publish captures it, so the empty snapshot is still delivered.
        if (Security.IsNullOrBad(_security))
        {
            Stop();
            Publish(SecurityHeaderSnapshot.Empty);
            return;
        }

        // If the guard refuses to begin, nothing is requested or published. The version it returns
        // tags every callback started below.
        if (!_startGuard.TryBeginStart(Security, out var requestVersion)) return;
        var requestSecurity = _security;
        // BuildRequestFields returns a new list each call, so the additions below never alter the
        // static base list.
        var fieldList = BuildRequestFields(requestSecurity);
        // Section fields are appended without duplicates; a null Fields array counts as empty.
        foreach (var section in _sections.Fields ?? [])
            if (!fieldList.Contains(section.Field)) fieldList.Add(section.Field);
        // The Summary layout needs the commission ratio and difference. China stocks with Level 2
        // permission also fetch total buy and sell counts, from which BuildSnapshot computes its
        // own ratio.
        if (_sections.Presentation == "Summary")
        {
            if (!fieldList.Contains(QuoteFields.commission_ratio))
                fieldList.Add(QuoteFields.commission_ratio);
            fieldList.Add(QuoteFields.commission_difference);
            if (requestSecurity.Market.IsChinaStock()
                && EquityQuoteCapabilities.HasLevel2(requestSecurity.Market,
                    CurrentUser.UserPermission))
                fieldList.AddRange([
                    QuoteFields.all_buy_count,
                    QuoteFields.all_sell_count
                ]);
        }
        // Large-order fields are requested only when the hint is enabled, a price field id exists
        // and the market is a China stock.
        if (_sections.ShowLargeOrderHint && LargestOrderPriceField is not null && requestSecurity.Market.IsChinaStock())
            fieldList.AddRange([
                LargestOrderPriceField!,
                LargestOrderVolumeField!,
                QuoteFields.bid_price_1,
                QuoteFields.ask_price_1
            ]);
        // Adds push-sourced presentation fields along with their alternative, required-price and
        // reference fields, skipping any already present.
        foreach (var entry in GetPresentationFields(QuoteHeaderFieldSource.Push))
            if (!fieldList.Contains(entry)) fieldList.Add(entry);
        // The option field list is captured before the await, so it reflects the presentation at
        // the moment this start began.
        var optionFields = GetPresentationFields(QuoteHeaderFieldSource.Option).ToArray();
        // Existing subscriptions are dropped before requesting, so the previous security's pushes
        // stop feeding this controller.
        _feedScope.StopAll();

        try
        {
            var response = await _quoteDataCore.RequestRealtimeV2(requestSecurity, fieldList);
            // After the await, the security may have changed or Stop may have run; in either case
            // the response is discarded without publishing.
            if (!_startGuard.IsRequestStillCurrent(requestVersion, requestSecurity, _security)) return;
            // A response lacking this security leaves fields null, and the snapshot is then built
            // from null.
            response.data.TryGetValue(requestSecurity, out var fields);
            // A copy is cached so that merging pushes never mutates the dictionary owned by the
            // response.
            _lastFieldMap = CloneFields(fields);
            // Trade fields are updated with the fresh latest price before the first snapshot is
            // built, so trade items show current values.
            SyncTradeFields();
            Publish(BuildSnapshot(requestSecurity, _lastFieldMap));

            var realtimeJob = _quoteDataCore.SubscribeRealtimeV2(requestSecurity, fieldList);
            // The check is repeated before registration. A subscription that is no longer current
            // is stopped here, so it never reaches the scope.
            if (!_startGuard.IsRequestStillCurrent(requestVersion, requestSecurity, _security))
            {
                realtimeJob.Stop();
                return;
            }
            // The callback captures this start's version and security, which is how
            // OnRealtimePushed later recognises stale pushes.
            _feedScope.TryRegisterPushJob<IRealTimePushData>(
                RealtimeFeedKey,
                requestSecurity,
                realtimeJob,
                (_, push) => OnRealtimePushed(requestVersion, requestSecurity, push));
            _startGuard.MarkStartSucceeded(requestVersion, requestSecurity, _security);
            // Option and supplement loads start only after the subscription is in place; both run
            // without being awaited and republish from the cache when they finish.
            RequestOptionFields(requestVersion, requestSecurity, optionFields);
            RequestSupplementFields(requestVersion, requestSecurity);
        }
        catch (Exception ex)
        {
            // Failures from a superseded start are ignored silently. A current failure is logged
            // and replaced by a placeholder built from an empty dictionary, so every value shows
            // its placeholder text.
            if (!_startGuard.IsRequestStillCurrent(requestVersion, requestSecurity, _security)) return;
            LogHelper.Quote.LogError($"[SecurityHeaderController] 行情标题初始化失败: {ex}");
            Publish(BuildPlaceholder());
        }
        finally
        {
            // Runs on every exit path, including the early returns for stale results, so the guard
            // never stays in its starting state.
            _startGuard.EndStart(requestVersion);
        }
    }

    /// <summary>
    /// 停止当前品种的推送订阅并取消启动期版本。
    /// 调用方负责在编辑器或视图消失时触发，避免后台继续占用推送资源。</summary>
    public void Stop()
    {
        // Resets the guard first, so any request or push still in flight fails its currency check
        // from now on.
        _startGuard.Reset();
        _displayVersion++;
        ResetOptionFields();
        ResetSupplementFields();
        _tradeFields?.Reset();
        // The cached field map is kept, so RefreshFromCache after Stop still renders the last
        // known values.
        _feedScope.StopAll();
        _lastLatestColorMismatchSignature = null;
    }

    /// <summary>
    /// 使用已缓存的行情字典重新生成并发布快照。
    /// 样式切换等场景可借此直接响应设计器选项，无需再次发送请求。</summary>
    public void RefreshFromCache() => Publish(BuildSnapshot(_security, _lastFieldMap));

    /// <summary>
    /// 释放控制器持有的本地资源。
    /// 释放前会停止行情推送，确保回调不会访问已释放对象。</summary>
    public void Dispose()
    {
        // Push jobs are stopped before the scope and trade fields are disposed, so no callback
        // runs against disposed parts.
        Stop();
        _feedScope.Dispose();
        _tradeFields?.Dispose();
    }

    /// <summary>
    /// 处理一次实时推送，并检查品种版本以过滤过期回调。
    /// 推送在行情线程触发，字段合并后回到 UI 线程发布新快照。</summary>
    /// <param name="version">开始订阅时的品种版本。</param>
    /// <param name="security">开始订阅时的品种。</param>
    /// <param name="pushData">汇总推送数据。</param>
    private void OnRealtimePushed(int version, Security security, IRealTimePushData pushData)
    {
        // Pushes arrive off the UI thread. The method reposts itself, so the cache and version
        // state are only touched on the UI thread, at the same priority as Publish.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(
                () => OnRealtimePushed(version, security, pushData), DispatcherPriority.Render);
            return;
        }

        // Drops pushes that belong to an earlier start, a different security or a stopped
        // controller.
        if (!_startGuard.IsRequestStillCurrent(version, security, _security)) return;
        try
        {
            var pushFields = pushData.FindDataBySecurity(_security);
            // Empty pushes or pushes without this security change nothing and publish nothing.
            if (pushFields == null || pushFields.Count == 0) return;
            MergeLastFieldMap(pushFields);
            SyncTradeFields();
            // Option arguments are refreshed on pushes only when the presentation has option
            // fields and the interval has passed. The field list is read from the presentation as
            // it is now.
            if (_hasOptionFields && DateTime.UtcNow >= _nextOptionRequestUtc)
                RequestOptionFields(
                    version, security,
                    GetPresentationFields(QuoteHeaderFieldSource.Option).ToArray());
            // Supplement loads use their own schedule: they stay idle until RefreshAfter, or one
            // minute after a failure.
            RequestSupplementFields(version, security);

            Publish(BuildSnapshot(_security, _lastFieldMap));
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed here rather than rethrown to the dispatcher.
            LogHelper.Quote.LogError($"[SecurityHeaderController] 行情标题推送处理失败: {ex}");
        }
    }

    /// <summary>
    /// 调度到 UI 线程后发布快照，所有监听方都在 UI 上消费。</summary>
    private void Publish(SecurityHeaderSnapshot snapshot)
    {
        // Publish posts even when called on the UI thread, so listeners always receive snapshots
        // asynchronously. Example: a post at version 4 followed by a security change to version 5
        // is discarded when it runs.
        var version = _displayVersion;
        Dispatcher.UIThread.Post(() =>
        {
            if (version == _displayVersion)
            {
                SnapshotChanged?.Invoke(snapshot);
            }
        }, DispatcherPriority.Render);
    }
    /// <summary>
    /// 把推送返回的字典合并到当前行情字段缓存。
    /// 增量推送只包含变动字段，这里确保控制器使用最新合并视图。</summary>
    private void MergeLastFieldMap(Dictionary<QuoteField, object> pushFields)
    {
        // A push that arrives before any cached map becomes the cache as a copy.
        if (_lastFieldMap is null)
        {
            _lastFieldMap = new Dictionary<QuoteField, object>(pushFields);
            return;
        }

        foreach (var kvp in pushFields)
        {
            // Keys in the push overwrite cached values. Keys absent from the push keep their
            // previous value, and nothing is ever removed.
            _lastFieldMap[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Builds synchronously from the cache without posting, for callers that need a snapshot
    /// immediately.
    /// </summary>
    internal SecurityHeaderSnapshot BuildCachedSnapshot()
        => BuildSnapshot(_security, _lastFieldMap);

    internal SecurityHeaderSnapshot BuildPlaceholder()
        => BuildSnapshot(_security, new Dictionary<QuoteField, object>());

    /// <summary>返回有限的非负委托数量字段。</summary>
    private static bool TryGetOrderVolume(
        Dictionary<QuoteField, object> fields, QuoteField field, out double volume)
    {
        // A missing field reads as NaN and so fails; negative and infinite counts also fail.
        volume = fields.TryGetValue(field, out var raw)
            ? new FieldValue(raw).ValueAsDouble() : double.NaN;
        return double.IsFinite(volume) && volume >= 0;
    }

    private SecurityHeaderSnapshot BuildSnapshot(
        Security security, Dictionary<QuoteField, object>? fields)
    {
        // Returns NaN when fields are null or the field is absent, which the callers' IsFinite and
        // > 0 tests then reject.
        double Price(QuoteField field)
        {
            return fields is not null
                && fields.TryGetValue(field, out var value)
                ? new FieldValue(value).ValueAsDouble()
                : double.NaN;
        }

        var snapshot = _snapshotBuilder.Build(
            security, fields);
        // A presentation takes precedence over section field options. Section items are built
        // against an empty dictionary when no data has arrived.
        if (Presentation is { } presentationModel)
            snapshot = snapshot with
            {
                DetailItems = BuildPresentationItems(security, fields, presentationModel)
            };
        else if (_sections.Fields is { } detailFields)
        {
            var details = new List<SecurityHeaderDetailItem>(detailFields.Length);
            foreach (var fieldOption in detailFields)
                details.Add(fieldOption.Build(
                    security, fields ?? new Dictionary<QuoteField, object>()));
            snapshot = snapshot with { DetailItems = details };
        }
        // The commission block is computed only when data exists; otherwise the builder's values
        // stand.
        if (_sections.Presentation == "Summary" && fields is not null)
        {
            // Equity markets use the equity Level 2 capability and other markets the futures Level
            // 2 permission; with no user permission it is false.
            var hasLevel2 = CurrentUser.UserPermission is { } permission
                && (security.Market.IsEquityStockMarket()
                    ? EquityQuoteCapabilities.HasLevel2(security.Market, permission)
                    : permission.HasFuturesLevel2Permission(security.Market));
            var ratioField = QuoteFields.commission_ratio;
            var volumeDifferenceField = QuoteFields.commission_difference;
            var previewFields = fields;
            // With Level 2 counts the ratio is recomputed locally. Example: 300 buy and 100 sell
            // give (200 / 400) × 100 = 50 and a difference of 200. Otherwise the pushed commission
            // fields are used as they are.
            if (hasLevel2
                && security.Market.IsChinaStock()
                && TryGetOrderVolume(fields, QuoteFields.all_buy_count, out var buyCount)
                && TryGetOrderVolume(fields, QuoteFields.all_sell_count, out var sellCount)
                && buyCount + sellCount > 0)
            {
                previewFields = new Dictionary<QuoteField, object>(2)
                {
                    [ratioField] = (buyCount - sellCount) / (buyCount + sellCount) * 100d,
                    [volumeDifferenceField] = buyCount - sellCount
                };
            }
            var commissionText = FieldTextConverter.Convert(
                security, ratioField, previewFields,
                FieldValueFormat.percentage);
            // Non-negative counts bound the formula to ±100, so a larger magnitude from any source
            // is shown as "--".
            if (previewFields.TryGetValue(ratioField, out var ratioRaw))
            {
                if (Math.Abs(new FieldValue(ratioRaw).ValueAsDouble()) > 100)
                    commissionText = "--";
            }
            var volumeDifferenceText = FieldTextConverter.Convert(
                security, volumeDifferenceField, previewFields,
                FieldValueFormat.number);
            // A "--" ratio keeps the primary brush, while a numeric one is coloured by its sign
            // relative to zero.
            snapshot = snapshot with
            {
                CommissionText = commissionText,
                CommissionBrushKey = commissionText != "--"
                    ? FieldColorKeyConverter.Convert(
                        security, ratioField, previewFields,
                        FieldValueColor.rise_fall_by_zero, commissionText)
                    : "Brush.TextPrimary",
                CommissionDifferenceText = volumeDifferenceText,
                CommissionDifferenceBrushKey = FieldColorKeyConverter.Convert(
                    security, volumeDifferenceField, previewFields,
                    FieldValueColor.rise_fall_by_zero, volumeDifferenceText),
                HasLevel2 = hasLevel2
            };
        }

        // The mismatch check runs on the snapshot before the large-order hint is added.
        TryLogLatestColorMismatch(snapshot, fields);
        if (_sections.ShowLargeOrderHint && LargestOrderPriceField is not null && fields is not null
            && security.Market.IsChinaStock())
        {
            // The hint appears only for a finite positive price. Without Level 2 the volume is
            // masked as "***", and an unknown volume shows "--".
            var price = Price(LargestOrderPriceField!);
            if (double.IsFinite(price) && price > 0)
            {
                var priceText = FieldTextConverter.Convert(
                    security, LargestOrderPriceField!, fields,
                    FieldValueFormat.market_precise);
                var volume = Price(LargestOrderVolumeField!);
                // 量字段暂时未知时至少保留“价格有 --手”层级，避免正文顺序闪烁。
                var volumeText = !snapshot.HasLevel2
                    ? "***"
                    : double.IsFinite(volume) && volume >= 0
                    ? FieldTextConverter.Convert(
                        security, LargestOrderVolumeField!, fields,
                        FieldValueFormat.number)
                    : "--";
                var ask = Price(QuoteFields.ask_price_1);
                var bid = Price(QuoteFields.bid_price_1);
                // The side is labelled only when the quote is two-sided with ask above bid.
                // Example: bid 10.00, ask 10.01 and price 10.01 gives "大卖单"; price 10.00 gives
                // "大买单".
                var side = ask > bid && bid > 0
                    ? (price >= ask ? "大卖单" : price <= bid ? "大买单" : "大单提示")
                    : "大单提示";
                snapshot = snapshot with
                {
                    LargeOrderText = priceText + "元有 " + volumeText + "手",
                    LargeOrderSide = side,
                    LargeOrderPriceText = priceText + "元有",
                    LargeOrderVolumeText = volumeText + "手",
                    LargeOrderBrushKey = FieldColorKeyConverter.Convert(
                        security, LargestOrderPriceField!, fields,
                        FieldValueColor.plain, priceText)
                };
            }
        }
        return snapshot;
    }
    /// <summary>
    /// Shallow copy: the dictionary is new, but the value objects are shared.
    /// </summary>
    private static Dictionary<QuoteField, object>? CloneFields(
        Dictionary<QuoteField, object>? fields)
        => fields is null ? null : new Dictionary<QuoteField, object>(fields);

    /// <summary>
    /// Field sets are chosen in priority order: quote-only, then index, then equity stock, then the
    /// common set for other markets.
    /// </summary>
    private List<QuoteField> BuildRequestFields(Security security)
    {
        if (_quoteOnly)
            return
            [
                QuoteFields.latest,
                QuoteFields.stop_brand,
                QuoteFields.prev_close,
                QuoteFields.rise_amount,
                QuoteFields.rise_percentage
            ];
        if (security.Market.IsIndexMarket())
            return
            [
                QuoteFields.full_code,
                QuoteFields.security_name,
                QuoteFields.latest,
                QuoteFields.stop_brand,
                QuoteFields.prev_close,
                QuoteFields.open,
                QuoteFields.high,
                QuoteFields.low,
                QuoteFields.rise_amount,
                QuoteFields.rise_percentage,
                QuoteFields.amplitude,
                QuoteFields.transaction_volume,
                QuoteFields.transaction_amount
            ];
        if (security.Market.IsEquityStockMarket())
        {
            var result = new List<QuoteField>(
            [
                QuoteFields.full_code,
                QuoteFields.security_name,
                QuoteFields.latest,
                QuoteFields.stop_brand,
                QuoteFields.prev_close,
                QuoteFields.open,
                QuoteFields.high,
                QuoteFields.low,
                QuoteFields.rise_amount,
                QuoteFields.rise_percentage,
                QuoteFields.average_price,
                QuoteFields.transaction_volume,
                QuoteFields.transaction_amount,
                QuoteFields.latest_transaction_volume,
                QuoteFields.turnover_rate,
                QuoteFields.amplitude,
                QuoteFields.volume_ratio,
                QuoteFields.market_capitalization,
                security.Market.IsChinaStock()
                    ? QuoteFields.price_to_earning_ratio_new
                    : QuoteFields.price_earnings_ttm,
                QuoteFields.upperlim,
                QuoteFields.lowerlim
            ]);
            // 只有海外股票标题请求市净率和 JLR 字段。
            if (SecurityHeaderSnapshotBuilder.IsOverseasStock(security))
            {
                result.Add(QuoteFields.price_to_book_ratio);
                result.Add(QuoteFields.JLR);
            }
            return result;
        }
        // The futures-style field set swaps the plain average price for the index-futures average.
        return [.. CommonRequestFields,
            SecurityHeaderSnapshotBuilder.ShouldUseWpfFuturesFieldSet(security)
                ? QuoteFields.index_futures_average : QuoteFields.average_price];
    }

    /// <summary>
    /// Logs when the latest price is drawn in a neutral brush while the rise amount or percentage
    /// is drawn as rise or fall. Any snapshot outside that state clears the signature, so a later
    /// recurrence is logged again.
    /// </summary>
    private void TryLogLatestColorMismatch(
        SecurityHeaderSnapshot snapshot, Dictionary<QuoteField, object>? fields)
    {
        if (fields is null
            || Security.IsNullOrBad(snapshot.Security)
            || IsPlaceholderText(snapshot.LatestText)
            || !IsNeutralBrushKey(snapshot.LatestBrushKey)
            || (!IsDirectionalBrushKey(snapshot.RiseAmountBrushKey)
                && !IsDirectionalBrushKey(snapshot.RisePercentageBrushKey)))
        {
            _lastLatestColorMismatchSignature = null;
            return;
        }

        // The signature combines the displayed texts and brushes with the raw reference fields, so
        // a new log is written only when one of them changes.
        var signature = string.Join(
            "|",
            snapshot.Security.Code.ToString(),
            snapshot.LatestText,
            snapshot.LatestBrushKey,
            snapshot.RiseAmountText,
            snapshot.RiseAmountBrushKey,
            snapshot.RisePercentageText,
            snapshot.RisePercentageBrushKey,
            DescribeField(fields, QuoteFields.latest),
            DescribeField(fields, QuoteFields.prev_close),
            DescribeField(fields, QuoteFields.pre_settlement),
            DescribeField(fields, QuoteFields.open));
        if (string.Equals(_lastLatestColorMismatchSignature, signature, StringComparison.Ordinal))
            return;
        _lastLatestColorMismatchSignature = signature;

        // The resolver's strategy and reference price are included only to explain the mismatch in
        // the log.
        var strategy = RiseFallReferenceResolver.GetDisplayStrategy(snapshot.Security);
        var referencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(snapshot.Security, fields);
        LogHelper.Quote.LogWarn(
            $"[SecurityHeaderController] latest color mismatch, security={snapshot.Security}, strategy={strategy}, "
            + $"latestText={snapshot.LatestText}, latestBrush={snapshot.LatestBrushKey}, latestRaw={DescribeField(fields, QuoteFields.latest)}, "
            + $"riseAmount={snapshot.RiseAmountText}/{snapshot.RiseAmountBrushKey}, risePct={snapshot.RisePercentageText}/{snapshot.RisePercentageBrushKey}, "
            + $"prevClose={DescribeField(fields, QuoteFields.prev_close)}, preSettlement={DescribeField(fields, QuoteFields.pre_settlement)}, "
            + $"open={DescribeField(fields, QuoteFields.open)}, referencePrice={(double.IsNaN(referencePrice) ? "NaN" : referencePrice.ToString())}, "
            + $"riseAmountByPreClose={DescribeField(fields, QuoteFields.rise_amount_byPreClose)}, "
            + $"risePctByPreClose={DescribeField(fields, QuoteFields.rise_percentage_byPreClose)}, "
            + $"riseAmountByOpen={DescribeField(fields, QuoteFields.rise_amount_byOpen)}, "
            + $"risePctByOpen={DescribeField(fields, QuoteFields.rise_percentage_byOpen)}, "
            + $"futuresRiseAmount={DescribeField(fields, QuoteFields.futures_rise_amount)}, "
            + $"futuresRisePct={DescribeField(fields, QuoteFields.futures_rise_percentage)}");
    }

    private static bool IsPlaceholderText(string? text)
        => string.IsNullOrWhiteSpace(text) || string.Equals(text, "--", StringComparison.Ordinal);

    private static bool IsNeutralBrushKey(string brushKey)
        => string.Equals(brushKey, "Brush.TextSecondary", StringComparison.Ordinal)
            || string.Equals(brushKey, "Brush.DataUnchanged", StringComparison.Ordinal);

    private static bool IsDirectionalBrushKey(string brushKey)
        => string.Equals(brushKey, "Brush.DataRise", StringComparison.Ordinal)
            || string.Equals(brushKey, "Brush.DataFall", StringComparison.Ordinal);

    /// <summary>
    /// A missing key and a null value both read as "&lt;missing&gt;"; "&lt;null&gt;" appears only
    /// when ToString returns null.
    /// </summary>
    private static string DescribeField(Dictionary<QuoteField, object> fields, QuoteField field)
        => fields.TryGetValue(field, out var value) && value is not null
            ? value.ToString() ?? "<null>"
            : "<missing>";

    /// <summary>
    /// Returns false without changes when the fixed columns, the loader delegate and the field
    /// sequence all match. Otherwise it swaps in the new presentation and returns true when the
    /// supplement keys or loader changed, or when the push or option fields it requests changed.
    /// With no valid security it updates state but returns false.
    /// </summary>
    public bool SetPresentation(QuoteHeaderPresentation? presentation)
    {
        if (Presentation?.FixedColumns == presentation?.FixedColumns
            && Presentation?.LoadSupplement == presentation?.LoadSupplement
            && (ReferenceEquals(Presentation?.Fields, presentation?.Fields)
                || (Presentation is not null && presentation is not null
                    && Presentation.Fields.SequenceEqual(presentation.Fields))))
            return false;
        var requestSecurity = _security;
        // Both sets are materialised before Presentation is replaced, because
        // GetPresentationFields reads Presentation lazily at enumeration time.
        var removedOptionFields = GetPresentationFields(QuoteHeaderFieldSource.Option)
            .ToHashSet();
        var removedPushFields = GetPresentationFields(QuoteHeaderFieldSource.Push)
            .ToHashSet();
        // The supplement changes when the loader delegate differs or the key set differs; key
        // order and duplicates are ignored.
        var supplementChanged = Presentation?.LoadSupplement
                != presentation?.LoadSupplement
                || SupplementKeys(Presentation).ToHashSet(StringComparer.Ordinal)
                    .SetEquals(SupplementKeys(presentation)) is false;
        // Cancelling before the swap keeps a load started for the old presentation from writing
        // its values afterwards.
        if (supplementChanged) ResetSupplementFields();
        Presentation = presentation;
        // Snapshots queued under the old presentation are dropped, since their detail items no
        // longer match.
        _displayVersion++;
        _hasOptionFields = presentation?.Fields.Any(field =>
            field.Source == QuoteHeaderFieldSource.Option) == true;
        _hasTradeFields = presentation?.Fields.Any(field =>
            field.Source is QuoteHeaderFieldSource.CurrentUserRatio
                or QuoteHeaderFieldSource.MaximumBuyQuantity
                or QuoteHeaderFieldSource.MaximumSellQuantity) == true;
        if (Security.IsNullOrBad(_security)) return false;
        var currentFields = BuildRequestFields(_security);
        // Only push fields beyond the base request count. The old extras are compared with the new
        // extras, so moving a field into or out of the base set does not count as a change.
        removedPushFields.ExceptWith(currentFields);
        return supplementChanged || !removedPushFields.SetEquals(
                GetPresentationFields(QuoteHeaderFieldSource.Push)
                    .Except(currentFields))
            || !removedOptionFields.SetEquals(
                GetPresentationFields(QuoteHeaderFieldSource.Option));
    }

    /// <summary>
    /// Ratio entries lacking a field or reference field take that operand from supplement values,
    /// so their keys count as supplement keys.
    /// </summary>
    private static IEnumerable<string> SupplementKeys(
        QuoteHeaderPresentation? presentation)
        => presentation?.Fields
            .Where(field => field.Source == QuoteHeaderFieldSource.Supplement
                || (field.Source == QuoteHeaderFieldSource.Ratio
                    && (field.Field is null || field.ReferenceField is null)))
            .Select(field => field.Key)
        ?? [];

    /// <summary>
    /// Lazy iterator over the current presentation. Push also covers notional, reference-difference
    /// and ratio entries, plus every entry's required-price and reference fields whatever its
    /// source. Duplicates can occur, so callers deduplicate.
    /// </summary>
    private IEnumerable<QuoteField> GetPresentationFields(
        QuoteHeaderFieldSource source)
    {
        if (Presentation is null) yield break;
        foreach (var entry in Presentation.Fields)
        {
            var field = entry.Field;
            if (field is { IsBad: false }
                && (entry.Source == source
                    || (source == QuoteHeaderFieldSource.Push
                        && entry.Source is QuoteHeaderFieldSource.NotionalValue
                            or QuoteHeaderFieldSource.ReferenceDifferenceAmount
                            or QuoteHeaderFieldSource.Ratio)))
            {
                yield return field;
                if (entry.AlternativeField is { IsBad: false } alternative)
                    yield return alternative;
            }
            if (source == QuoteHeaderFieldSource.Push
                && entry.RequiredPrice is { IsBad: false } requiredPrice)
                yield return requiredPrice;
            if (source == QuoteHeaderFieldSource.Push
                && entry.ReferenceField is { IsBad: false } referenceField)
                yield return referenceField;
        }
    }
    private void ResetSupplementFields()
    {
        // Cancels and disposes the source. The load's finally sees the field no longer pointing at
        // its request and leaves disposal to this method.
        _supplementRequest?.Cancel();
        _supplementRequest?.Dispose();
        _supplementRequest = null;
        _supplementValues = null;
        _nextSupplementRequest = default;
    }

    private void RequestSupplementFields(int version, Security security)
    {
        if (Presentation is not { LoadSupplement: { } load } presentationModel
            || _supplementRequest is not null
            || DateTimeOffset.UtcNow < _nextSupplementRequest) return;
        // Old values are cleared when a load starts, so supplement items render "--" until it
        // completes.
        _supplementValues = null;
        var request = new CancellationTokenSource();
        _supplementRequest = request;
        // Not awaited; LoadSupplementFieldsAsync handles its own errors and clears the in-flight
        // marker.
        _ = LoadSupplementFieldsAsync(
            request, version, security, presentationModel.Fields, load);
        return;
    }

    private async Task LoadSupplementFieldsAsync(
        CancellationTokenSource request,
        int version,
        Security security,
        IReadOnlyList<QuoteHeaderField> fields,
        QuoteHeaderSupplementLoader load)
    {
        var token = request.Token;
        try
        {
            var supplement = await load(security, fields, token);
            // Results are discarded if the load was cancelled or the start it belongs to is no
            // longer current.
            if (token.IsCancellationRequested
                || !_startGuard.IsRequestStillCurrent(version, security, _security)) return;
            _supplementValues = supplement.Values;
            // The loader decides when the next refresh may happen; pushes before that time start
            // no new load.
            _nextSupplementRequest = supplement.RefreshAfter;
            RefreshFromCache();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested
                && _startGuard.IsRequestStillCurrent(version, security, _security))
            {
                // After a current failure, retries are held off for one minute. Cancellation that
                // this controller requested is swallowed without logging.
                _nextSupplementRequest = DateTimeOffset.UtcNow.AddMinutes(1);
                LogHelper.Quote.LogWarn(
                    "[SecurityHeaderController] 补充报价查询失败: " + ex.GetType().Name);
            }
        }
        finally
        {
            // Clears the marker only if it still belongs to this request; a reset has already
            // replaced it and disposed the source.
            if (ReferenceEquals(_supplementRequest, request))
            {
                _supplementRequest = null;
                request.Dispose();
            }
        }
    }

    private void ResetOptionFields()
    {
        // Dropping the token lets a new request start immediately. The old request still
        // completes, but its finally sees a different token and leaves it alone.
        _optionInFlight = null;
        _optionValues = null;
        _nextOptionRequestUtc = default;
    }

    private void RequestOptionFields(int version, Security security, QuoteField[] fields)
    {
        // Nothing is requested without option fields or while another request is running.
        if (fields.Length == 0 || _optionInFlight != null) return;
        var request = new object();
        _optionInFlight = request;
        // The interval counts from the request's start. Example: a request started at 10:00:00
        // allows the next push-triggered one at or after 10:00:15.
        _nextOptionRequestUtc = DateTime.UtcNow + OptionRequestInterval;
        _ = LoadOptionFieldsAsync(request, version, security, fields);
        return;
    }

    private async Task LoadOptionFieldsAsync(
        object request, int version, Security security, QuoteField[] fields)
    {
        try
        {
            var response = await _quoteDataCore.RequestOptionArg([security], fields);
            if (_startGuard.IsRequestStillCurrent(version, security, _security))
            {
                // The result is written straight into _optionValues. A response without this
                // security sets it to null, and Option items then show "--".
                response.data.TryGetValue(
                    security, out _optionValues);
                RefreshFromCache();
            }
        }
        catch (Exception ex)
        {
            if (_startGuard.IsRequestStillCurrent(version, security, _security))
                LogHelper.Quote.LogWarn(
                    "[SecurityHeaderController] 期权参数请求失败: " + ex.GetType().Name);
        }
        finally
        {
            if (_optionInFlight == request) _optionInFlight = null;
        }
    }

    public void SyncTradeFields()
    {
        // Trade values are tracked only when the presentation uses them and data exists for a
        // valid security; otherwise any existing tracker is reset.
        if (_hasTradeFields && !Security.IsNullOrBad(_security) && _lastFieldMap != null)
        {
            _tradeFields ??= new SecurityHeaderTradeFields(RefreshFromCache);
            // The latest price is passed as NaN when the cache lacks it; the tracker calls
            // RefreshFromCache when its values change.
            _tradeFields.Update(_security, GetNumber(_lastFieldMap, QuoteFields.latest));
            return;
        }
        _tradeFields?.Reset();
    }

    private IReadOnlyList<SecurityHeaderDetailItem> BuildPresentationItems(
        Security security, Dictionary<QuoteField, object>? fields,
        QuoteHeaderPresentation presentation)
    {
        // One item per presentation field, in order. Each starts as "--" with the primary brush
        // and keeps that whenever a branch lacks data.
        var items = new SecurityHeaderDetailItem[presentation.Fields.Count];
        for (var index = 0; index < items.Length; index++)
        {
            var entry = presentation.Fields[index];
            var text = "--";
            var brush = "Brush.TextPrimary";
            if (entry.Source is QuoteHeaderFieldSource.CurrentUserRatio
                or QuoteHeaderFieldSource.MaximumBuyQuantity
                or QuoteHeaderFieldSource.MaximumSellQuantity)
                text = _tradeFields?.GetText(entry.Source, security) ?? "--";
            else if (entry.Source == QuoteHeaderFieldSource.Supplement)
            {
                // A supplement value is shown only when its key is present and any required price
                // is positive; a missing price reads as NaN, which fails > 0.
                if ((_supplementValues?.TryGetValue(
                        entry.Key, out var supplementValue) ?? false)
                    && (entry.RequiredPrice is null
                        || (fields is not null
                            && GetNumber(fields, entry.RequiredPrice) > 0)))
                    text = supplementValue?.ToString() ?? "--";
            }
            else if (entry.Source == QuoteHeaderFieldSource.Ratio
                && fields is not null)
                text = FormatRatio(security, entry, fields);
            else if (entry.Field is { IsBad: false } field)
            {
                // Option entries read the option response; every other field-based entry reads the
                // merged quote fields.
                var sourceFields = entry.Source == QuoteHeaderFieldSource.Option
                    ? _optionValues : fields;
                if (sourceFields is not null
                    && (entry.RequiredPrice is null
                        || GetNumber(sourceFields, entry.RequiredPrice) > 0))
                {
                    // Notional value is volume × latest, formatted with the volume field's
                    // settings. Example: 1200 × 8.5 = 10200. A zero price or any NaN leaves "--".
                    if (entry.Source == QuoteHeaderFieldSource.NotionalValue)
                    {
                        var volume = GetNumber(sourceFields, field);
                        var latest = GetNumber(sourceFields, QuoteFields.latest);
                        if (volume >= 0 && latest > 0)
                            text = FieldTextConverter.Convert(
                                security, field,
                                volume * latest, entry.Format, null);
                    }
                    else
                    {
                        // The difference is taken from Field minus RequiredPrice, formatted as a
                        // rise amount. Example: 10.5 − 10.0 = 0.5 with the rise brush; zero keeps
                        // the primary brush.
                        if (entry.Source == QuoteHeaderFieldSource.ReferenceDifferenceAmount
                            && entry.RequiredPrice is { } reference)
                        {
                            var latest = GetNumber(sourceFields, field);
                            var basePrice = GetNumber(sourceFields, reference);
                            if (double.IsFinite(latest) && latest > 0
                                && double.IsFinite(basePrice) && basePrice > 0)
                            {
                                var amount = latest - basePrice;
                                text = FieldTextConverter.Convert(
                                    security, QuoteFields.rise_amount, amount, entry.Format, null);
                                if (amount != 0)
                                    brush = amount > 0
                                        ? "Brush.DataRise" : "Brush.DataFall";
                            }
                        }
                        else
                        {
                            // If the main field yields a placeholder, the alternative field is
                            // tried. Because field is reassigned, colouring then uses the
                            // alternative as well.
                            text = FieldTextConverter.Convert(
                                    security, field, sourceFields, entry.Format);
                            if (FieldTextConverter.IsPlaceholderText(text)
                                && entry.AlternativeField is { } alternative)
                                text = FieldTextConverter.Convert(
                                    security, field = alternative,
                                    sourceFields, entry.Format);
                            if (FieldTextConverter.IsPlaceholderText(text))
                                text = "--";
                            else if (entry.Color != FieldValueColor.plain)
                                brush = FieldColorKeyConverter.Convert(
                                    security, field, sourceFields, entry.Color, text);
                        }
                    }
                }
            }
            items[index] = new SecurityHeaderDetailItem(
                entry.Label, text, brush, entry.FullRow);
        }
        return items;
    }

    /// <summary>
    /// The numerator comes from Field and the denominator from ReferenceField; a missing side uses
    /// the supplement value under the entry's key.
    /// </summary>
    private string FormatRatio(
        Security security, QuoteHeaderField entry, Dictionary<QuoteField, object> fields)
    {
        var supplement = _supplementValues?.TryGetValue(entry.Key, out var value) == true
            ? new FieldValue(value).ValueAsDouble() : double.NaN;
        var value1 = entry.Field is { } firstField
            ? GetNumber(fields, firstField) : supplement;
        var value2 = entry.ReferenceField is { } referenceField
            ? GetNumber(fields, referenceField) : supplement;
        var ratioField = entry.Field ?? entry.ReferenceField;
        // The numerator must be finite and non-negative, the denominator finite and positive.
        // Example: 150 / 300 = 0.5, formatted with Field's settings, or ReferenceField's when
        // Field is absent.
        if (ratioField is null || !double.IsFinite(value1) || value1 < 0
            || !double.IsFinite(value2) || value2 <= 0) return "--";
        var ratio = value1 / value2;
        // The quotient is checked again because very large finite operands can still divide to
        // infinity.
        return double.IsFinite(ratio)
            ? FieldTextConverter.Convert(security, ratioField, ratio, entry.Format, null) : "--";
    }

    /// <summary>
    /// Missing fields read as NaN, so comparisons such as &gt; 0 or &gt;= 0 fail and the caller
    /// shows its placeholder.
    /// </summary>
    internal static double GetNumber(Dictionary<QuoteField, object> fields, QuoteField field)
        => fields.TryGetValue(field, out var raw) ? new FieldValue(raw).ValueAsDouble() : double.NaN;
}
