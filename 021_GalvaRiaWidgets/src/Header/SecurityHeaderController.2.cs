/*
 * Loads and streams quote fields for one security and turns them into header snapshots for the UI.
 * StartAsync stops the old feed, requests the fields once and publishes a first snapshot. It then
 * subscribes to realtime pushes, whose fields OnRealtimePushed merges into the cached
 * _lastFieldMap before publishing again. A start guard stamp is checked after each await and each
 * subscription, so a start that was overtaken by a security change or a Stop drops its results.
 * Every snapshot reaches SnapshotChanged through a UI-thread post, and a warning is logged when
 * the latest price is neutral-coloured while a rise field is coloured.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.Header;

/// <summary>
/// 负责标题区域的行情初始化、订阅与推送刷新。
/// </summary>
internal sealed class SecurityHeaderController : IDisposable
{
    /// <summary>
    /// Key under which the single realtime push job is registered in the feed scope.
    /// </summary>
    private const string RealtimeFeedKey = "security-header:realtime";
    /// <summary>
    /// Shared base field list; BuildRequestFields copies it and appends one average-price field, so
    /// this array itself is never changed.
    /// </summary>
    private static readonly QuoteField[] CommonRequestFields =
    {
        QuoteFields.full_code,           // 合约全代码
        QuoteFields.security_name,       // 证券简称
        QuoteFields.latest,              // 最新价
        QuoteFields.stop_brand,          // 是否停牌

        QuoteFields.prev_close,          // 昨收

        QuoteFields.pre_settlement,      // 前结
        QuoteFields.open,                // 今开
        QuoteFields.upperlim,            // 涨停价
        QuoteFields.lowerlim,            // 跌停价
        QuoteFields.high,                // 最高
        QuoteFields.position_increase_daily, // 日增仓

        QuoteFields.pre_posistion,       // 昨持仓
        QuoteFields.position,            // 持仓量
        QuoteFields.amplitude,           // 振幅

        QuoteFields.volume_ratio,        // 量比
        QuoteFields.low,                 // 最低

        QuoteFields.latest_transaction_volume,

        QuoteFields.transaction_volume,  // 总成交量
        QuoteFields.transaction_amount,  // 总成交额
        QuoteFields.out_volume,          // 外盘
        QuoteFields.rise_amount,
        QuoteFields.rise_percentage,

        QuoteFields.rise_amount_byPreClose,
        QuoteFields.rise_percentage_byPreClose,
       
        QuoteFields.rise_amount_byOpen,
        QuoteFields.rise_percentage_byOpen,

        // 期货专用涨跌
        QuoteFields.futures_rise_amount,
        QuoteFields.futures_rise_percentage
    };
    /// <summary>
    /// Owns the registered push jobs; StopAll stops and clears them between starts and on Stop.
    /// </summary>
    private readonly WidgetFeedScope _feedScope;
    /// <summary>
    /// Latest known value per field for the current security: a copy of the initial response, then
    /// overwritten key by key by pushes; null until data arrives or after a security change.
    /// </summary>
    private Dictionary<QuoteField, object?>? _lastFieldMap;
    /// <summary>
    /// Last mismatch warning that was logged, so an identical mismatch is reported only once in a
    /// row.
    /// </summary>
    private string? _lastLatestColorMismatchSignature;

    /// <summary>
    /// 标题快照发生变化时触发。
    /// </summary>
    public event Action<SecurityHeaderSnapshot>? SnapshotChanged;

    private readonly IQuoteDataCore _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
    private readonly SecurityHeaderSnapshotBuilder _snapshotBuilder = new();
    private Security _security = Security.BadSecurity;
    private readonly SecurityFeedStartGuard _startGuard = new();

    /// <summary>
    /// 初始化控制器实例。
    /// </summary>
    public SecurityHeaderController()
    {
        _feedScope = new WidgetFeedScope(this);
    }

    /// <summary>
    /// 获取或设置当前标题绑定的证券。
    /// </summary>
    public Security Security
    {
        get => _security;
        set
        {
            // Assigning an equal security keeps the cache and the logged mismatch signature.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // Clearing the cache means RefreshFromCache now builds from null fields instead of
            // showing the old security's values; the setter itself touches no subscription, and a
            // new feed begins only through StartAsync.
            _lastFieldMap = null;
            _lastLatestColorMismatchSignature = null;
        }
    }

    /// <summary>
    /// 启动标题区域的初始化加载与实时订阅。
    /// </summary>
    /// <returns>异步任务。</returns>
    public async Task StartAsync()
    {
        // With no usable security, any running feed is stopped and an empty snapshot clears the
        // header.
        if (Security.IsNullOrBad(_security))
        {
            Stop();
            Publish(SecurityHeaderSnapshot.Empty);
            return;
        }

        // Captures the security this start is for; _security may change while the request is
        // awaited, and the two are compared later.
        var security = _security;
        // 获取启动戳，后续回填前据此校验本次请求是否仍为最新。
        if (!_startGuard.TryBeginStart(security, out var requestStamp))
        {
            // The guard refused to begin, so nothing is requested, stopped or published, and
            // EndStart is not called because no start began.
            return;
        }

        var requestFields = BuildRequestFields(security);

        // 启动前统一停止并清理旧订阅
        _feedScope.StopAll();

        try
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so the fields
            // below are updated on the same context StartAsync was called from.
            var requestedData = await _quoteDataCore.RequestRealtimeV2(security, requestFields).ConfigureAwait(true);

            // 标的已经变化或本次请求已被新启动取消，不能让旧响应污染当前标题快照。
            if (!_startGuard.IsRequestStillCurrent(requestStamp, security, _security))
            {
                return;
            }

            // A response without an entry for this security leaves fieldMap null, which
            // CloneFields keeps as null, and the snapshot is built without fields.
            requestedData.data.TryGetValue(security, out var fieldMap);
            _lastFieldMap = CloneFields(fieldMap);
            // The first snapshot is published before subscribing, so the header shows requested
            // values even if the subscription step later fails.
            Publish(BuildSnapshot(security, _lastFieldMap));

            // The same field list is used for the subscription, so pushes carry the fields the
            // initial snapshot was built from.
            var pushJob = _quoteDataCore.SubscribeRealtimeV2(security, requestFields);

            // 订阅创建返回后，标的可能已经变化；这里不能把新订阅登记到旧 WidgetFeedScope。
            if (!_startGuard.IsRequestStillCurrent(requestStamp, security, _security))
            {
                // The freshly created job belongs to a stale start; stopping it here prevents an
                // unregistered subscription from staying alive.
                pushJob.Stop();
                return;
            }

            // Once registered, pushes arrive in OnRealtimePushed and the job is stopped by the
            // next StopAll.
            _feedScope.TryRegisterPushJob<IRealTimePushData>(RealtimeFeedKey, security, pushJob, OnRealtimePushed);
            _startGuard.MarkStartSucceeded(requestStamp, security, _security);
        }
        catch (Exception ex)
        {
            // 标的已变化或本次请求已取消时，旧异常不应覆盖当前标题快照。
            if (!_startGuard.IsRequestStillCurrent(requestStamp, security, _security))
            {
                return;
            }

            LogHelper.Quote.LogError($"[SecurityHeaderController] 行情标题初始化失败: {ex}");
            Publish(SecurityHeaderSnapshot.Empty);
        }
        finally
        {
            // Runs for every exit after TryBeginStart succeeded, including the early returns
            // inside try and the exception path.
            _startGuard.EndStart(requestStamp);
        }
    }

    /// <summary>
    /// 停止实时推送订阅。
    /// </summary>
    public void Stop()
    {
        // 重置启动守卫，让所有挂起的 StartAsync 在重新检查时放弃回填。
        _startGuard.Reset();
        // 统一停止全部订阅
        _feedScope.StopAll();
        // _lastFieldMap is kept, so RefreshFromCache still shows the last values after a stop.
        _lastLatestColorMismatchSignature = null;
    }

    /// <summary>
    /// 使用当前快照字典重建标题快照，无需发起行情请求。
    /// </summary>
    public void RefreshFromCache()
    {
        Publish(BuildSnapshot(_security, _lastFieldMap));
    }

    public void Dispose()
    {
        // Stop runs first so the guard is reset and jobs are stopped before the scope is disposed.
        Stop();
        _feedScope.Dispose();
    }


    /// <summary>
    /// 处理实时推送数据，过滤出当前证券的行情字段。
    /// </summary>
    /// <param name="pushJob">推送任务对象。</param>
    /// <param name="pushData">推送数据对象。</param>
    private void OnRealtimePushed(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
    {
        // Pushes are matched against the current _security, not the security the job was created
        // for, so data for any other security finds no fields and is dropped.
        if (Security.IsNullOrBad(_security))
        {
            return;
        }

        try
        {
            var fieldMap = pushData.FindDataBySecurity(_security);
            // An empty push is ignored, so the header is not rebuilt when nothing changed.
            if (fieldMap is null || fieldMap.Count == 0)
            {
                return;
            }

            MergeLastFieldMap(fieldMap);
            Publish(BuildSnapshot(_security, _lastFieldMap));
        }
        catch (Exception ex)
        {
            // Push failures are logged and swallowed, which keeps the subscription running and
            // leaves the last published snapshot on screen.
            LogHelper.Quote.LogError($"[SecurityHeaderController] 行情标题推送处理失败: {ex}");
        }
    }

    /// <summary>
    /// 将快照切换到 UI 线程后发布。
    /// </summary>
    /// <param name="snapshot">标题快照。</param>
    private void Publish(SecurityHeaderSnapshot snapshot)
    {
        // Snapshots can come from push callbacks on other threads; posting at Render priority
        // makes every SnapshotChanged handler run on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            SnapshotChanged?.Invoke(snapshot);
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// 合并最近一次行情字段缓存，保证后续基于缓存菜单能看到最新字段。
    /// </summary>
    /// <param name="pushFields">推送字段映射。</param>
    private void MergeLastFieldMap(Dictionary<QuoteField, object?> pushFields)
    {
        // The first push after a cleared cache becomes the cache as a copy, so the push dictionary
        // itself is never stored.
        if (_lastFieldMap is null)
        {
            _lastFieldMap = new Dictionary<QuoteField, object?>(pushFields);
            return;
        }

        foreach (var kv in pushFields)
        {
            // Fields absent from a push keep their old values: cache {latest: 10, open: 9} merged
            // with push {latest: 10.5} gives {latest: 10.5, open: 9}.
            _lastFieldMap[kv.Key] = kv.Value;
        }
    }

    /// <summary>
    /// 基于当前字段缓存构建标题快照。
    /// </summary>
    /// <param name="security">当前证券。</param>
    /// <param name="fields">当前行情字段缓存。</param>
    /// <returns>当前标题快照。</returns>
    private SecurityHeaderSnapshot BuildSnapshot(Security security, Dictionary<QuoteField, object?>? fields)
    {
        var snapshot = _snapshotBuilder.Build(security, fields);
        // Every built snapshot, whether from a request, a push or the cache, passes through the
        // mismatch check.
        TryLogLatestColorMismatch(snapshot, fields);
        return snapshot;
    }


    /// <summary>
    /// 克隆字段映射，防止初始化请求返回的对象被后续推送修改。
    /// </summary>
    /// <param name="fields">原始字段映射。</param>
    /// <returns>克隆结果。</returns>
    private static Dictionary<QuoteField, object?>? CloneFields(Dictionary<QuoteField, object?>? fields)
    {
        // A shallow copy: the dictionary is new, but the values are the same objects, and later
        // merges write only into the copy.
        return fields is null ? null : new Dictionary<QuoteField, object?>(fields);
    }

    private static List<QuoteField> BuildRequestFields(Security security)
    {
        var fields = new List<QuoteField>(CommonRequestFields);
        // Futures that use the WPF field set get index_futures_average; all other securities get
        // average_price, so the list always has exactly one average field.
        fields.Add(SecurityHeaderSnapshotBuilder.ShouldUseWpfFuturesFieldSet(security)
            ? QuoteFields.index_futures_average
            : QuoteFields.average_price);
        return fields;
    }

    private void TryLogLatestColorMismatch(SecurityHeaderSnapshot snapshot, Dictionary<QuoteField, object?>? fields)
    {
        // Without fields, a valid security or a real latest-price text there is nothing to
        // compare, and the signature is cleared so a later mismatch logs again.
        if (fields is null || Security.IsNullOrBad(snapshot.Security) || IsPlaceholderText(snapshot.LatestText))
        {
            _lastLatestColorMismatchSignature = null;
            return;
        }

        // A mismatch means the latest price has a neutral brush while the rise amount or the rise
        // percentage has a rise or fall brush; anything else clears the signature.
        if (!IsNeutralBrushKey(snapshot.LatestBrushKey) ||
            (!IsDirectionalBrushKey(snapshot.RiseAmountBrushKey) && !IsDirectionalBrushKey(snapshot.RisePercentageBrushKey)))
        {
            _lastLatestColorMismatchSignature = null;
            return;
        }

        const string separator = "|";
        var signatureParts = new[]
        {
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
            DescribeField(fields, QuoteFields.open)
        };
        // The signature joins display texts, brush keys and the raw reference prices, so a new
        // warning is logged only when one of these changes.
        var signature = string.Join(separator, signatureParts);

        if (string.Equals(_lastLatestColorMismatchSignature, signature, StringComparison.Ordinal))
        {
            return;
        }

        _lastLatestColorMismatchSignature = signature;
        var strategy = RiseFallReferenceResolver.GetDisplayStrategy(snapshot.Security);
        var referencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(snapshot.Security, fields);

        LogHelper.Quote.LogWarn(
            $"[SecurityHeaderController] latest color mismatch, security={snapshot.Security}, strategy={strategy}, " +
            $"latestText={snapshot.LatestText}, latestBrush={snapshot.LatestBrushKey}, latestRaw={DescribeField(fields, QuoteFields.latest)}, " +
            $"riseAmount={snapshot.RiseAmountText}/{snapshot.RiseAmountBrushKey}, risePct={snapshot.RisePercentageText}/{snapshot.RisePercentageBrushKey}, " +
            $"prevClose={DescribeField(fields, QuoteFields.prev_close)}, preSettlement={DescribeField(fields, QuoteFields.pre_settlement)}, " +
            $"open={DescribeField(fields, QuoteFields.open)}, referencePrice={(double.IsNaN(referencePrice) ? "NaN" : referencePrice.ToString())}, " +
            $"riseAmountByPreClose={DescribeField(fields, QuoteFields.rise_amount_byPreClose)}, " +
            $"risePctByPreClose={DescribeField(fields, QuoteFields.rise_percentage_byPreClose)}, " +
            $"riseAmountByOpen={DescribeField(fields, QuoteFields.rise_amount_byOpen)}, " +
            $"risePctByOpen={DescribeField(fields, QuoteFields.rise_percentage_byOpen)}, " +
            $"futuresRiseAmount={DescribeField(fields, QuoteFields.futures_rise_amount)}, " +
            $"futuresRisePct={DescribeField(fields, QuoteFields.futures_rise_percentage)}");
    }

    private static bool IsPlaceholderText(string? text)
    {
        // Null, whitespace and "--" all count as no latest price.
        return string.IsNullOrWhiteSpace(text) || string.Equals(text, "--", StringComparison.Ordinal);
    }

    private static bool IsNeutralBrushKey(string? brushKey)
    {
        return string.Equals(brushKey, "Brush.TextSecondary", StringComparison.Ordinal) ||
               string.Equals(brushKey, "Brush.DataUnchanged", StringComparison.Ordinal);
    }

    private static bool IsDirectionalBrushKey(string? brushKey)
    {
        return string.Equals(brushKey, "Brush.DataRise", StringComparison.Ordinal) ||
               string.Equals(brushKey, "Brush.DataFall", StringComparison.Ordinal);
    }

    private static string DescribeField(Dictionary<QuoteField, object?> fields, QuoteField field)
    {
        if (!fields.TryGetValue(field, out var value) || value is null)
        {
            // Absent keys and null values both read as "<missing>"; "<null>" appears only when a
            // value's ToString returns null.
            return "<missing>";
        }

        return value.ToString() ?? "<null>";
    }
}
