/*
 * Keeps the latest quote fields for one security, turns them into board snapshots and posts each
 * snapshot to the UI thread through SnapshotChanged. StartAsync requests the initial fields and
 * today's trading-session info in parallel, then publishes a first snapshot and subscribes to
 * realtime pushes. Each push is merged into the cached field map before a rebuild. Server-time
 * ticks re-check the session state and republish with order-book changes suppressed once the
 * market turns Closed. A single lock guards the cache and session flags, and a start token
 * discards results of a start whose security is no longer current.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvaRia.Business.Layout;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using Avalonia.Threading;

namespace GalvaRia.Widgets.BidAsk;

/// <summary>
/// 负责盘口快照缓存、归一化和 UI 线程推送。
/// </summary>
internal sealed class FuturesBidAskBoardController : IDisposable
{
    /// <summary>
    /// 快照主动广播事件。
    /// </summary>
    public event Action<BidAskBoardSnapshot>? SnapshotChanged;

    private readonly IQuoteDataCore _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
    private readonly BidAskSnapshotBuilder _snapshotBuilder = new();
    private readonly object _snapshotSync = new();
    private readonly WidgetFeedScope _feedScope;
    /// <summary>
    /// Starts as BadSecurity, so StartAsync and BuildSnapshotFromCache yield the empty board until
    /// a real security is assigned.
    /// </summary>
    private Security _security = Security.BadSecurity;
    private readonly SecurityFeedStartGuard _startGuard = new();
    private const string RealtimeFeedKey = "bid-ask:realtime";
    /// <summary>
    /// Kept within 1 to 5 by the setter and passed to the snapshot builder on every build.
    /// </summary>
    private int _visibleLevels = 5;
    /// <summary>
    /// Cached field map; every update replaces it with a new dictionary instead of modifying it in
    /// place.
    /// </summary>
    private Dictionary<QuoteField, object>? _lastFieldMap;
    /// <summary>
    /// Lets SubscribeServerTime and UnsubscribeServerTime run repeatedly without attaching or
    /// detaching the handler twice.
    /// </summary>
    private bool _isServerTimeSubscribed;
    /// <summary>
    /// False until the server session is registered; while false the state resolves to Unknown and
    /// order-book changes are never suppressed.
    /// </summary>
    private bool _hasVerifiedMarketSession;
    /// <summary>
    /// State from the latest build or tick, which OnServerTimeChanged compares against to detect a
    /// transition.
    /// </summary>
    private MarketSessionState _marketSessionState = MarketSessionState.Unknown;

    public FuturesBidAskBoardController()
    {
        _feedScope = new WidgetFeedScope(this);
    }

    /// <summary>
    /// 订阅证券。
    /// </summary>
    public Security Security
    {
        get => _security;
        set
        {
            lock(_snapshotSync)
            {
                // A new security drops the cached fields and the session verification but leaves
                // feeds running; StartAsync must be called to load data for it.
                if(value == _security)
                {
                    return;
                }

                _security = value;
                ClearCachesUnsafe();
            }
        }
    }

    /// <summary>
    /// 订阅授权档位数量。
    /// </summary>
    public int VisibleLevels
    {
        get => _visibleLevels;
        set
        {
            // For example, 8 becomes 5 and 0 becomes 1; an unchanged value skips the republish.
            var newVisibleLevels = Math.Clamp(value, 1, 5);
            if(_visibleLevels == newVisibleLevels)
            {
                return;
            }

            _visibleLevels = newVisibleLevels;
            // Republishes from the cached fields at once, without a new request.
            this.PublishFromCache();
        }
    }

    /// <summary>
    /// 启动初始化快照和实时推送订阅。
    /// </summary>
    public async Task StartAsync()
    {
        if(Security.IsNullOrBad(_security))
        {
            Stop();
            this.Publish(BidAskBoardSnapshot.Empty);
            return;
        }

        var security = _security;
        // When the guard declines, return with nothing published; the token identifies this
        // attempt in every later currency check.
        if(!_startGuard.TryBeginStart(security, out var requestToken))
        {
            return;
        }

        // Earlier push jobs are stopped first, so they cannot merge into the cache while it is
        // being rebuilt.
        _feedScope.StopAll();

        try
        {
            // Both requests run concurrently. RefreshMarketSessionAsync catches its own errors, so
            // only a realtime failure reaches the catch below; the later awaits just read finished
            // results.
            var realtimeTask = _quoteDataCore.RequestRealtimeV2(
                security,
                BidAskSnapshotBuilder.RequestFields);
            var marketSessionTask = this.RefreshMarketSessionAsync(security);
            await Task.WhenAll(realtimeTask, marketSessionTask);
            var realtimeReplyData = await realtimeTask;
            var marketSessionVerified = await marketSessionTask;

            // If this attempt is no longer current, for example because Security changed during
            // the await, its results are dropped.
            if(!_startGuard.IsRequestStillCurrent(requestToken, security, _security))
            {
                return;
            }

            Dictionary<QuoteField, object>? fieldMap = null;
            // A reply without this security leaves fieldMap null, and the builder receives null.
            _ = realtimeReplyData.data.TryGetValue(security, out fieldMap);

            BidAskBoardSnapshot initialSnapshot;
            lock(_snapshotSync)
            {
                _hasVerifiedMarketSession = marketSessionVerified;
                // The copy keeps the cache separate from the reply's dictionary.
                _lastFieldMap = CloneFields(fieldMap);
                // Built inside the lock because BuildSnapshotUnsafe writes _marketSessionState.
                initialSnapshot = this.BuildSnapshotUnsafe(_lastFieldMap, isPush: false, serverTime: DateTimeService.ServerTime);
            }

            this.Publish(initialSnapshot);

            var pushJob = _quoteDataCore.SubscribeRealtimeV2(
                security,
                BidAskSnapshotBuilder.RequestFields);

            // Checked again after subscribing; a stale job is stopped here because it is never
            // registered with the feed scope.
            if(!_startGuard.IsRequestStillCurrent(requestToken, security, _security))
            {
                pushJob.Stop();
                return;
            }

            // The start is marked successful and server-time ticks are followed only once the push
            // job is registered.
            _feedScope.TryRegisterPushJob(RealtimeFeedKey, security, pushJob, this.OnRealtimePushed);
            _startGuard.MarkStartSucceeded(requestToken, security, _security);
            this.SubscribeServerTime();
        }
        catch(Exception ex)
        {
            // Failures of a superseded start are silent; a current failure is logged and the board
            // is cleared to empty.
            if(!_startGuard.IsRequestStillCurrent(requestToken, security, _security))
            {
                return;
            }

            LogHelper.Quote.LogError($"[FuturesBidAskBoardController] 初始化盘口失败: {ex}");
            this.Publish(BidAskBoardSnapshot.Empty);
        }
        finally
        {
            // Runs on every path, including the early returns, so the guard always learns that
            // this attempt ended.
            _startGuard.EndStart(requestToken);
        }
    }

    /// <summary>
    /// 停止订阅并清理缓存。
    /// </summary>
    public void Stop()
    {
        _startGuard.Reset();
        _feedScope.StopAll();
        this.UnsubscribeServerTime();
        lock(_snapshotSync)
        {
            // Cached fields and Security are kept, so BuildSnapshotFromCache still works after
            // Stop; only the session verification is reset.
            _hasVerifiedMarketSession = false;
            _marketSessionState = MarketSessionState.Unknown;
        }
    }

    /// <summary>
    /// 释放控制器资源。
    /// </summary>
    public void Dispose()
    {
        // Stop first, so feeds and the server-time handler are detached before the feed scope is
        // disposed.
        this.Stop();
        _feedScope.Dispose();
    }

    /// <summary>
    /// 从当前缓存构建快照。
    /// </summary>
    public BidAskBoardSnapshot BuildSnapshotFromCache()
    {
        if(Security.IsNullOrBad(_security))
        {
            return BidAskBoardSnapshot.Empty;
        }

        lock(_snapshotSync)
        {
            return this.BuildSnapshotUnsafe(_lastFieldMap, isPush: false, serverTime: DateTimeService.ServerTime);
        }
    }

    /// <summary>
    /// 处理实时推送并发布新快照。
    /// </summary>
    private void OnRealtimePushed(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
    {
        if(Security.IsNullOrBad(_security))
        {
            return;
        }

        try
        {
            // Missing or empty push data leaves the cache and the board unchanged.
            var fieldMap = pushData.FindDataBySecurity(_security);
            if(fieldMap == null || fieldMap.Count == 0)
            {
                return;
            }

            BidAskBoardSnapshot snapshot;
            lock(_snapshotSync)
            {
                // Decided from the pushed fields alone, before they are merged with the cached
                // ones.
                var isPush = BidAskSnapshotBuilder.ContainsOrderBookChange(fieldMap);
                _lastFieldMap = MergeFields(_lastFieldMap, fieldMap);
                snapshot = this.BuildSnapshotUnsafe(_lastFieldMap, isPush, serverTime: DateTimeService.ServerTime);
            }

            this.Publish(snapshot);
        }
        catch(Exception ex)
        {
            // The error is logged and not rethrown, so the last published board stays in place.
            LogHelper.Quote.LogError($"[FuturesBidAskBoardController] 实时盘口推送处理失败: {ex}");
        }
    }

    /// <summary>
    /// 主动发布当前缓存快照。
    /// </summary>
    private void PublishFromCache()
    {
        this.Publish(this.BuildSnapshotFromCache());
    }

    /// <summary>
    /// 在只读交易时段查询提交后将服务端时段注册到本地交易时间管理器。
    /// </summary>
    private async Task<bool> RefreshMarketSessionAsync(Security security)
    {
        try
        {
            // A blank answer returns false, which keeps the session state Unknown.
            var todayTimeString = await _quoteDataCore.RequestTodayTimeInfoV2(security);
            if(string.IsNullOrWhiteSpace(todayTimeString))
            {
                return false;
            }

            // Stores today's session text, reads session 0 back and registers it with the
            // trade-time manager; only a successful registration counts as verified.
            TimeZoneMarketInfoService.instance.SaveData(security, todayTimeString);
            var tradingSession = TimeZoneMarketInfoService.instance.GetSession(security, 0);
            var timeConvertArg = TradeTimeConvertArgFactory.GetTimeConvertArg(security, false, security);
            var registered = SecurityTradeTimeManager.TrySetTradeTime(security, tradingSession, timeConvertArg, out _, 0);
            if(!registered)
            {
                LogHelper.Quote.LogError($"[FuturesBidAskBoardController] 注册服务端交易时段失败，security={security}");
            }

            return registered;
        }
        catch(Exception ex)
        {
            LogHelper.Quote.LogError($"[FuturesBidAskBoardController] 获取服务端交易时段失败，security={security}, error={ex}");
            return false;
        }
    }

    /// <summary>
    /// 构建当前缓存快照，调用方需持有快照同步锁。
    /// </summary>
    private BidAskBoardSnapshot BuildSnapshotUnsafe(
        Dictionary<QuoteField, object>? fields,
        bool isPush,
        DateTime serverTime)
    {
        // Every build re-resolves the state and stores it, so time ticks compare against the state
        // of the latest snapshot.
        _marketSessionState = ResolveMarketSessionState(serverTime);
        return _snapshotBuilder.Build(
            _security,
            fields,
            _visibleLevels,
            isPush,
            suppressOrderBookChanges: _marketSessionState == MarketSessionState.Closed);
    }

    /// <summary>
    /// 订阅服务器时间用于跨越收盘时间边界重建收盘盘口缓存。
    /// </summary>
    private void SubscribeServerTime()
    {
        // Guarded by the flag so repeated successful starts attach the static DataTimeChange
        // handler only once.
        lock(_snapshotSync)
        {
            if(_isServerTimeSubscribed)
            {
                return;
            }

            DateTimeService.DataTimeChange += OnServerTimeChanged;
            _isServerTimeSubscribed = true;
        }
    }

    /// <summary>
    /// 取消服务器时间订阅。
    /// </summary>
    private void UnsubscribeServerTime()
    {
        lock(_snapshotSync)
        {
            if(!_isServerTimeSubscribed)
            {
                return;
            }

            DateTimeService.DataTimeChange -= OnServerTimeChanged;
            _isServerTimeSubscribed = false;
        }
    }

    /// <summary>
    /// 处理服务器时间变化，只在交易状态改变时重建快照。
    /// </summary>
    private void OnServerTimeChanged(DateTime serverTime)
    {
        BidAskBoardSnapshot? snapshot = null;
        lock(_snapshotSync)
        {
            // Ticks arriving after UnsubscribeServerTime cleared the flag, or while no security is
            // set, are ignored.
            if(!_isServerTimeSubscribed || Security.IsNullOrBad(_security))
            {
                return;
            }

            var marketSessionState = ResolveMarketSessionState(serverTime);
            // Only a transition publishes, and only a transition into Closed. Other transitions
            // just record the new state, and the next push or build uses it.
            if(marketSessionState == _marketSessionState)
            {
                return;
            }

            _marketSessionState = marketSessionState;
            if(marketSessionState == MarketSessionState.Closed)
            {
                snapshot = _snapshotBuilder.Build(
                    _security,
                    _lastFieldMap,
                    _visibleLevels,
                    isPush: false,
                    suppressOrderBookChanges: true);
            }
        }

        if(snapshot != null)
        {
            this.Publish(snapshot);
        }
    }

    /// <summary>
    /// 解析已验证服务端交易规则后的市场时段状态。
    /// </summary>
    private MarketSessionState ResolveMarketSessionState(DateTime serverTime)
    {
        // Until RefreshMarketSessionAsync succeeds, the state stays Unknown regardless of the
        // time.
        if(!_hasVerifiedMarketSession)
        {
            return MarketSessionState.Unknown;
        }

        return MarketSessionStateResolver.Resolve(_security, serverTime);
    }

    /// <summary>
    /// 将快照切换到 UI 线程发布。
    /// </summary>
    private void Publish(BidAskBoardSnapshot snapshot)
    {
        // Post queues the handler without waiting. The lambda captures this exact snapshot, and
        // subscribers always run on the UI thread at Render priority.
        Dispatcher.UIThread.Post(()=>
        {
            SnapshotChanged?.Invoke(snapshot);
        },DispatcherPriority.Render);
    }

    /// <summary>
    /// 清理快照缓存容器，调用方需持有快照同步锁。
    /// </summary>
    private void ClearCachesUnsafe()
    {
        // Also resets session verification, because the registered session belonged to the
        // previous security.
        _lastFieldMap = null;
        _snapshotBuilder.ClearCache();
        _hasVerifiedMarketSession = false;
        _marketSessionState = MarketSessionState.Unknown;
    }

    /// <summary>
    /// 复制原始字段映射，隔离推送数据生命周期。
    /// </summary>
    private static Dictionary<QuoteField, object>? CloneFields(Dictionary<QuoteField, object>? fields)
    {
        // The copy is shallow: keys are copied and the values are shared with the source.
        return fields == null ? null : new Dictionary<QuoteField, object>(fields);
    }

    /// <summary>
    /// 合并历史字段和实时推送字段。
    /// </summary>
    private static Dictionary<QuoteField, object> MergeFields(
        Dictionary<QuoteField, object>? cachedFields,
        Dictionary<QuoteField, object> pushedFields)
    {
        var mergedFields = cachedFields == null
            ? new Dictionary<QuoteField, object>(pushedFields.Count)
            : new Dictionary<QuoteField, object>(cachedFields);

        // Pushed values overwrite cached ones and absent fields keep earlier values; cached
        // {A=1,B=2} plus pushed {B=3} gives {A=1,B=3}.
        foreach(var (field,value) in pushedFields)
        {
            mergedFields[field] = value;
        }

        return mergedFields;
    }
}
