/*
 * Keeps a per-security cache of merged quote fields, a formatted row display and a mini trend
 * series for a scrollable list, and publishes only the visible window to the view through
 * WindowStateChanged. Viewport changes subscribe the visible securities at once, then request
 * snapshots for rows that are not loaded, folding overlapping viewport calls into one drain loop.
 * Realtime pushes are merged into each entry under its SyncRoot, collected in a dirty set and
 * emitted once per render-priority dispatcher post. Stop and Dispose bump a source version and
 * cancel a shared token so late results are dropped, while a static update version orders field
 * writes from requests and pushes. Trend snapshots are loaded separately, and only while a center
 * slot is a trend column.
 */
using Avalonia.Threading;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.MarketData;
using GalvaRia.Widgets.MiniTrend;
using System.Collections.Concurrent;
using System.Diagnostics;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.FutureSecurityList;

/// <summary>
/// 期货证券列表控件的核心逻辑处理类。
///
/// 负责证券列表的数据流管理，包括：
/// - 证券数据的订阅与取消订阅
/// - 实时报价数据的接收和缓存
/// - 可见窗口的管理和优化
/// - 证券行数据的构建和格式化
///
/// 继承自 <see cref="IDisposable"/> 接口，
/// 支持显式资源释放。
/// </summary>
internal sealed class FutureSecurityListViewModel : IDisposable
{
    /// <summary>
    /// Stop and Dispose increment this; async paths capture it before awaiting and drop their
    /// results when it has changed by the time they resume.
    /// </summary>
    private int _sourceVersion;         // 数据源版本号，用于取消过时请求
    private volatile bool _disposed;    // 是否已释放
    /// <summary>
    /// Index into _items of the first row shown; ClampFirstIndex keeps it in range together with
    /// _visibleRowCount.
    /// </summary>
    private int _firstIndex;
    private int _visibleRowCount;
    /// <summary>
    /// True while DrainViewportUpdatesAsync is looping, so a new UpdateViewport call only queues
    /// its values instead of starting a second loop.
    /// </summary>
    private bool _viewportUpdateRunning;
    /// <summary>
    /// The queued fields hold only the latest requested viewport; earlier queued values are
    /// overwritten, not kept.
    /// </summary>
    private bool _hasQueuedViewportUpdate;
    private int _queuedFirstIndex;
    private int _queuedLastIndex;
    private int _queuedVisibleRowCount;
    /// <summary>
    /// Counts viewport calls folded into the running drain loop; it is reset per iteration and used
    /// only in the perf log.
    /// </summary>
    private int _coalescedViewportUpdateCount;
    /// <summary>
    /// Read and written under the lock on _pendingDirty, so at most one flush is posted to the
    /// dispatcher until FlushPendingUpdates resets it.
    /// </summary>
    private bool _flushScheduled;
    /// <summary>
    /// Incremented once per row flash so two flashes of the same row carry different tokens.
    /// </summary>
    private long _nextFlashToken;
    private const double PerfLogThresholdMs = 8d;
    /// <summary>
    /// Static, so every instance draws from one counter through Interlocked; request results,
    /// pushes and market refreshes all take their versions from it, which lets a field write
    /// compare versions across all these sources.
    /// </summary>
    private static long _quoteUpdateVersion;
    /// <summary>
    /// Incremented under the lock on _loadingTrendSecurities; each trend load batch gets its own
    /// id.
    /// </summary>
    private int _trendSnapshotRequestId;
    /// <summary>
    /// A flash stays in the built row until this long after the push that set it.
    /// </summary>
    private static readonly TimeSpan FlashDuration = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// 实时订阅 feed 键的前缀。
    /// </summary>
    private const string RealtimeFeedKeyPrefix = "future-security-list:realtime";
    /// <summary>
    /// 实时订阅生命周期子系统，统一管理窗口级 feed 与重置，
    /// 再由数据核心按市场分流到市场级实时订阅。
    /// </summary>
    private readonly ViewportRealtimeSubscriptions _viewportSubscriptions;
    /// <summary>
    /// Ordered in display order; _itemMap holds the same entry objects for lookup by security from
    /// push and request paths.
    /// </summary>
    private readonly List<SecurityItemCache> _items = [];                // 缓存条目列表，包含证券和最新数据
    private readonly ConcurrentDictionary<Security, SecurityItemCache> _itemMap = new();  // 证券到缓存条目的映射
    /// <summary>
    /// Its token is captured by each request; Stop cancels and replaces it, so requests waiting on
    /// the old token end with OperationCanceledException.
    /// </summary>
    private CancellationTokenSource _sourceCancellation = new();  // 用于取消进行中的数据更新任务
    /// <summary>
    /// The lock on this set also guards _flushScheduled.
    /// </summary>
    private readonly HashSet<Security> _pendingDirty = [];         // 等待下一帧刷新的证券
    private readonly IQuoteDataCore _quoteDataCore;                       // 负责获取实时报价
    /// <summary>
    /// Maps a security to the trend request id currently loading it; the dictionary itself is the
    /// lock for it and for _trendSnapshotRequestId.
    /// </summary>
    private readonly Dictionary<Security, int> _loadingTrendSecurities = new();
    /// <summary>
    /// Sparkline sample count; starts at 48 and is changed only by SetTrendSparklineTargetWidth.
    /// </summary>
    private int _trendTargetPointCount = 48;
    /// <summary>
    /// Source version that already has a retry loop running, or -1 when none, so one source version
    /// starts at most one RetryMissingDataAsync loop at a time.
    /// </summary>
    private int _nameRetryVersion = -1;
    /// <summary>
    /// Configured slots decide which fields are requested and which center field texts are cached;
    /// _centerSlots only decides which cached entries are rendered.
    /// </summary>
    private IReadOnlyList<SecurityListFieldSlot> _configuredSlots = Array.Empty<SecurityListFieldSlot>();
    private IReadOnlyList<SecurityListFieldSlot> _centerSlots = Array.Empty<SecurityListFieldSlot>();
    private bool _isWatchListSource;

    /// <summary>
    /// 可见窗口状态变化时通知视图。
    /// </summary>
    public Action<SecurityListVisibleWindowState>? WindowStateChanged;

    /// <summary>
    /// 窗口作为自选列表使用时为 true，证券名称的配色随之切换并动态刷新。
    /// </summary>
    public bool IsWatchListSource
    {
        get => _isWatchListSource;
        set
        {
            // Skips the name colour pass when the flag is set to its current value.
            if (_isWatchListSource == value) return;
            _isWatchListSource = value;
            RefreshSecurityNameAppearance();
        }
    }

    public int SourceCount => _items.Count;

    /// <summary>
    /// 中间列对应的字段槽配置。
    /// </summary>
    public IReadOnlyList<SecurityListFieldSlot> CenterSlots
    {
        get => _centerSlots;
        set
        {
            // A null assignment is treated as an empty slot list.
            var next = value ?? Array.Empty<SecurityListFieldSlot>();
            // Slots are compared one by one in order with SameIdentity; an equal sequence changes
            // nothing and logs nothing.
            if (SameCenterSlots(_centerSlots, next))
                return;

            var perfStart = Stopwatch.GetTimestamp();
            var previousSlotCount = _centerSlots.Count;
            // Captured before the replace so a trend column appearing (false to true) can be
            // detected and its snapshots loaded.
            var previousShouldLoadTrend = ShouldLoadTrendSnapshot();
            // Copied to an array so later changes to the caller's collection do not affect the
            // stored slots.
            _centerSlots = next.ToArray();
            // Rebuilds center cells of loaded rows from their cached CenterFieldCache entries
            // only; no quote request is made here.
            var rebuiltCount = RebuildLoadedCenterFields();
            var currentShouldLoadTrend = ShouldLoadTrendSnapshot();
            // Only the transition to showing a trend column loads snapshots;
            // ScheduleTrendSnapshotLoad itself skips securities that already have a result or are
            // loading.
            if (!previousShouldLoadTrend && currentShouldLoadTrend)
                ScheduleTrendSnapshotLoad(GetVisibleLoadedSecurities());

            var elapsedMs = Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds;
            var slotCountChanged = previousSlotCount != _centerSlots.Count;
            // Logs when the slot count changed or the rebuild took at least PerfLogThresholdMs, so
            // small reorderings of the same count stay quiet unless slow.
            if (slotCountChanged || elapsedMs >= PerfLogThresholdMs)
            {
                LogHelper.Quote.LogDebug(
                    $"[FutureSecurityListPerf] ViewModel.CenterSlots elapsedMs={elapsedMs:F2}, previousSlots={previousSlotCount}, " +
                    $"currentSlots={_centerSlots.Count}, slotCountChanged={slotCountChanged}, rebuiltDisplays={rebuiltCount}, " +
                    $"visibleRows={_visibleRowCount}, sourceCount={_items.Count}, " +
                    $"trendBecameVisible={!previousShouldLoadTrend && currentShouldLoadTrend}");
            }
        }
    }

    /// <summary>
    /// 列表业务模型传入的语义配置。视图层不会读取它做行构建或报价请求。
    /// </summary>
    public IReadOnlyList<SecurityListFieldSlot> ConfiguredSlots
    {
        get => _configuredSlots;
        set
        {
            var next = value ?? Array.Empty<SecurityListFieldSlot>();
            // Uses the same ordered identity comparison as CenterSlots.
            if (SameCenterSlots(_configuredSlots, next))
                return;

            _configuredSlots = next.ToArray();
            // Re-requests the visible loaded securities and rebuilds the subscription, because the
            // requested field set now differs.
            ScheduleFullRefresh();
        }
    }

    /// <summary>
    /// 根据迷你走势的绘制宽度调整采样点数，返回是否有行被重建。
    /// </summary>
    public bool SetTrendSparklineTargetWidth(double plotWidth)
    {
        // Nothing changes unless a trend column is shown and the width is a finite positive
        // number; NaN, infinity, zero and negative widths return false.
        if (!ShouldLoadTrendSnapshot() || !double.IsFinite(plotWidth) || plotWidth <= 0d)
            return false;

        // MiniTrendSampling maps the plot width to a point count; an unchanged count leaves every
        // row as it is.
        var targetPointCount = MiniTrendSampling.ResolveTargetPointCount(plotWidth);
        if (_trendTargetPointCount == targetPointCount)
            return false;

        _trendTargetPointCount = targetPointCount;
        // True when at least one loaded row got a new trend array.
        return RebuildLoadedTrendValues() > 0;
    }

    /// <summary>
    /// 底层缓存条目。
    /// </summary>
    /// <remarks>
    /// 该类仍是控件级 ViewModel 的内部实现，不作为 Model 层公共业务模型。
    /// </remarks>
    private sealed class SecurityItemCache
    {
        private readonly MiniTrendSeries _trendSeries;

        internal SecurityItemCache(Security security)
        {
            Security = security;
            _trendSeries = new MiniTrendSeries(security);
            // Until data arrives the row shows a placeholder built from the security code.
            Display = SecurityRowDisplay.Placeholder(security.Code.ToString());
        }

        public Security Security { get; }
        public object SyncRoot { get; } = new();

        public long FlashToken { get; set; }
        public bool IsLoaded { get; set; }
        /// <summary>
        /// Set once a trend snapshot has been applied; until then realtime quotes do not extend the
        /// trend, and InvalidateTrendSnapshots clears it so a new snapshot is requested.
        /// </summary>
        public bool HasTrendSnapshotResult { get; set; }
        /// <summary>
        /// Raised by RefreshMarketSnapshots; request results whose version is below it are
        /// rejected, so replies started before a market refresh cannot write old data back.
        /// </summary>
        public long MarketVersion { get; set; }

        public SecurityRowDisplay Display { get; set; } = SecurityRowDisplay.Empty;

        // Flash 是展示动画状态，因此独立于 Display 保存。
        public string FlashBrushKey { get; set; } = string.Empty;
        public DateTime FlashExpiresAtUtc { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Keyed by slot key, case-insensitive, and filled only for configured non-trend slots.
        /// </summary>
        public Dictionary<string, SecurityListCenterFieldDisplay> CenterFieldCache { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>主源字段快照，保持请求后的原始字段形态。</summary>
        public Dictionary<QuoteField, object> RealtimeFields { get; } = [];

        /// <summary>
        /// <see cref="RealtimeFields"/> 中各字段的合并版本。
        /// </summary>
        public Dictionary<QuoteField, long> RealtimeFieldVersions { get; } = [];

        public bool HasTrendSeries => _trendSeries.HasPoints;

        public MiniTrendPoint[] CopyTrendPoints() => _trendSeries.GetPoints();

        public void ReplaceTrendHistory(IEnumerable<MiniTrendPoint> trendValues) =>
            _trendSeries.ReplaceHistory(trendValues);
        public void UpsertTrendPoint(DateTime time, double value) =>
            _trendSeries.Upsert(time, value);
        public void UpdateLastTrendPoint(double value) => _trendSeries.UpdateLast(value);
        public double[] GetCompressedTrendValues(double referenceValue, int targetPointCount)
            => _trendSeries.GetSparklineValues(referenceValue, targetPointCount);
        public bool TryGetLastTrendTime(out DateTime lastTime)
            => _trendSeries.TryGetLastTime(out lastTime);
    }

    public FutureSecurityListViewModel(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
        // The push callback is dropped once _disposed is set, so late pushes after Dispose never
        // touch the caches.
        _viewportSubscriptions = new ViewportRealtimeSubscriptions(
            new WidgetFeedScope(this),
            RealtimeFeedKeyPrefix,
            (job, data) => { if (!_disposed) OnPushed(job, data); });
    }

    /// <summary>
    /// 设置证券列表数据源
    /// </summary>
    public void SetSecurities(IEnumerable<Security>? securities)
    {
        // Stop cancels in-flight requests and unsubscribes; unlike MergeSecurities, every entry is
        // then built fresh, so no cached quotes survive.
        Stop();
        _items.Clear();
        _itemMap.Clear();
        if (securities != null)
        {
            foreach (var sec in securities)
            {
                var cache = new SecurityItemCache(sec);
                _items.Add(cache);
                _itemMap[sec] = cache;
            }
        }
        // The list scrolls back to the top, while the visible row count is kept.
        _firstIndex = 0;
        EmitWindowState();
    }

    /// <summary>
    /// Copies merged fields and trend points from another instance into entries of this one for the
    /// same securities, across a range covering both the old and the new window. Example: source
    /// first index 10 with 20 rows and new first index 15 give start 10 and count 5 + 20 = 25, so
    /// source items 10 to 34 are checked.
    /// </summary>
    internal void CarryVisibleQuoteFieldsFrom(FutureSecurityListViewModel source, int? firstIndex = null)
    {
        _visibleRowCount = source._visibleRowCount;
        _firstIndex = ClampFirstIndex(firstIndex ?? source._firstIndex);
        var overlapStart = Math.Min(source._firstIndex, _firstIndex);
        var overlapCount = Math.Abs(source._firstIndex - _firstIndex) + source._visibleRowCount;
        foreach (var previous in source._items.Skip(overlapStart).Take(overlapCount))
        {
            // Securities the new list does not contain are skipped.
            if (!_itemMap.TryGetValue(previous.Security, out var next))
                continue;

            (QuoteField Field, object Value, long Version)[] copiedRealtimeFields;
            long previousVersion;
            MiniTrendPoint[]? copiedTrendValues;
            bool copiedSnapshotResult;
            // Data is copied under the source entry's lock and written under the target's lock
            // afterwards, so the two locks are never held at once.
            lock (previous.SyncRoot)
            {
                // An entry without fields has nothing to carry, trend points included.
                if (previous.RealtimeFields.Count == 0) continue;
                copiedRealtimeFields = previous.RealtimeFields
                    .Select(pair => (pair.Key, pair.Value, previous.RealtimeFieldVersions[pair.Key]))
                    .ToArray();
                copiedSnapshotResult = previous.HasTrendSnapshotResult;
                copiedTrendValues = copiedSnapshotResult || previous.HasTrendSeries ? previous.CopyTrendPoints() : null;
                previousVersion = previous.MarketVersion;
            }

            lock (next.SyncRoot)
            {
                bool hasNewRealtimeValue = false;
                foreach (var (field, value, version) in copiedRealtimeFields)
                {
                    // A copied value older than the target's market version predates a market
                    // refresh there, and one not newer than the target's own field version would
                    // overwrite newer data; both are skipped.
                    if (version < next.MarketVersion) continue;
                    if (next.RealtimeFieldVersions.TryGetValue(field, out var nextVersion) && version <= nextVersion)
                        continue;
                    next.RealtimeFields[field] = value;
                    next.RealtimeFieldVersions[field] = version;
                    hasNewRealtimeValue = true;
                }
                // Trend points carry over only when the source's market version is not older than
                // the target's.
                var hasNewTrendValue = copiedTrendValues != null && previousVersion >= next.MarketVersion;
                if (!hasNewRealtimeValue && !hasNewTrendValue) continue;

                if (copiedTrendValues != null && hasNewTrendValue)
                {
                    next.ReplaceTrendHistory(copiedTrendValues);
                    next.HasTrendSnapshotResult = copiedSnapshotResult;
                    // Without a snapshot result BuildTrendValues keeps the existing array, so the
                    // sparkline is compressed here from the copied points instead.
                    if (!copiedSnapshotResult)
                        next.Display = next.Display with { TrendValues = next.GetCompressedTrendValues(next.Display.PreSettle, _trendTargetPointCount) };
                }

                var previousLoaded = next.IsLoaded;
                // Passing the entry's own field map makes MergeRealtimeFields return at once, so
                // this only re-renders the display; isPush false means no flash, and updateTrend
                // false only recompresses the trend.
                ApplyDataToCacheCore(next, next.RealtimeFields, isPush: false,
                    updateVersion: 0, metadata: null, updateTrend: false);
                // IsLoaded is recomputed from placeholder text, and the OR keeps a row that was
                // loaded before from turning back to unloaded.
                next.IsLoaded |= previousLoaded;
            }
        }
        EmitWindowState();
    }

    /// <summary>
    /// 合并新证券列表，增量 subscribe 新增证券、unsubscribe 已删除证券，
    /// 已有证券的缓存数据（报价、涨跌变色键等）完整保留，不重建缓存。
    /// </summary>
    public void MergeSecurities(IReadOnlyList<Security> newOrder)
    {
        // A null list is treated as empty. A security listed twice puts the same entry into _items
        // twice, while the set is used only for removals.
        var newList = newOrder != null ? new List<Security>(newOrder) : [];
        var newSet = new HashSet<Security>(newList);

        // 删除出局的证券
        var removed = _itemMap.Keys.Where(s => !newSet.Contains(s)).ToList();
        foreach (var sec in removed)
            _itemMap.TryRemove(sec, out _);
        // Removing loading marks makes any pending trend result for these securities fail the
        // request id check and be dropped.
        if (removed.Count > 0)
        {
            lock (_loadingTrendSecurities)
            {
                foreach (var security in removed)
                    _loadingTrendSecurities.Remove(security);
            }
        }

        // 清空后重新按新顺序添加，保留已有缓存和报价
        _items.Clear();
        // Existing entries are reused as they are, so their fields, display and trend survive a
        // reorder; only securities new to the map get a fresh entry.
        foreach (var sec in newList)
        {
            if (!_itemMap.TryGetValue(sec, out var cache))
            {
                cache = new SecurityItemCache(sec);
                _itemMap[sec] = cache;
            }
            _items.Add(cache);
        }

        // The first index is clamped again because the item count may have shrunk.
        _firstIndex = ClampFirstIndex(_firstIndex);
        EmitWindowState();
    }

    /// <summary>
    /// 使用缓存重建当前窗口行。用于中心列布局、排序或证券集合变化，避免再次发起报价请求。
    /// </summary>
    public void RefreshWindowFromCache(int visibleRowCount)
    {
        // Negative counts become zero; a non-empty list with zero rows emits nothing, while an
        // empty list still emits so the view can clear.
        _visibleRowCount = Math.Max(0, visibleRowCount);
        if (_items.Count > 0 && _visibleRowCount <= 0)
            return;
        EmitWindowState();
    }

    /// <summary>
    /// 在「窗口是否自选列表」变化后（见 <see cref="IsWatchListSource"/>）用现有缓存重新计算
    /// 名称色，只发射一次窗口状态。不重发请求、不动报价/走势缓存，仅重算名称色。
    /// </summary>
    public void RefreshSecurityNameAppearance()
    {
        if (_disposed)
            return;

        bool hasChanges = false;
        foreach (var cache in _items)
            lock (cache.SyncRoot)
            {
                // The name colour depends only on the security and IsWatchListSource, so it can be
                // recomputed without quote data.
                var nameKey = FieldColorKeyConverter.ResolveSecurityNameBrushKey(cache.Security, IsWatchListSource);
                if (cache.Display.NameKey == nameKey)
                    continue;
                cache.Display = cache.Display with { NameKey = nameKey };
                hasChanges = true;
            }

        // The window is emitted once, and only when some row's name key changed.
        if (hasChanges)
            EmitWindowState();
    }

    /// <summary>
    /// 视口变化时只保留当前需要订阅和请求的证券窗口，新窗口首屏优先返回。
    /// </summary>
    public async Task UpdateViewport(int firstIndex, int lastIndex, int visibleRowCount)
    {
        // Does the cheap work synchronously, namely window state and subscription of the visible
        // range, then queues the data load so rapid scrolling runs at most one load loop.
        if (_disposed)
            return;

        _visibleRowCount = Math.Max(0, visibleRowCount);
        _firstIndex = ClampFirstIndex(firstIndex);
        EmitWindowState();

        // Takes securities from the clamped first index through lastIndex; for example first 5 and
        // last 14 give 10 securities, and a lastIndex before first gives none.
        var visible = _items
            .Skip(_firstIndex)
            .Take(Math.Max(0, lastIndex - _firstIndex + 1))
            .Select(item => item.Security)
            .ToList();
        DoSubscription(visible);

        // The raw indices are queued; UpdateViewportCore clamps them again when it runs.
        _queuedFirstIndex = firstIndex;
        _queuedLastIndex = lastIndex;
        _queuedVisibleRowCount = visibleRowCount;
        _hasQueuedViewportUpdate = true;
        // When a drain loop is running it will pick up the queued values, so this call returns at
        // once and is only counted.
        if (_viewportUpdateRunning)
        {
            _coalescedViewportUpdateCount++;
            return;
        }

        await DrainViewportUpdatesAsync();
    }

    /// <summary>
    /// Runs until no viewport is queued; each pass takes the queued values and clears the flag
    /// before awaiting, so a call arriving during the await sets it again and causes one more pass.
    /// </summary>
    private async Task DrainViewportUpdatesAsync()
    {
        _viewportUpdateRunning = true;
        try
        {
            while (_hasQueuedViewportUpdate)
            {
                var firstIndex = _queuedFirstIndex;
                var lastIndex = _queuedLastIndex;
                var visibleRowCount = _queuedVisibleRowCount;
                var coalescedCount = _coalescedViewportUpdateCount;
                _hasQueuedViewportUpdate = false;
                _coalescedViewportUpdateCount = 0;
                try
                {
                    await UpdateViewportCore(firstIndex, lastIndex, visibleRowCount, coalescedCount);
                }
                catch (OperationCanceledException)
                {
                    // 被新视口操作取消属于预期节流路径，无需吞掉其它异常。
                }
            }
        }
        finally
        {
            _viewportUpdateRunning = false;
        }
    }

    private async Task UpdateViewportCore(int firstIndex, int lastIndex, int visibleRowCount, int coalescedCount)
    {
        var perfStart = Stopwatch.GetTimestamp();
        // Start is clamped against the visible row count and end against the last item, so an
        // empty list gives end -1 and the loop does nothing.
        int first = Math.Max(ClampFirstIndex(firstIndex), 0);
        int last = Math.Min(lastIndex, _items.Count - 1);

        var toLoad = new List<Security>();
        var visible = new List<Security>();
        for (int i = first; i <= last && i < _items.Count; i++)
        {
            var cache = _items[i];
            visible.Add(cache.Security);
            // Loaded rows are still re-requested when a configured field has no cached cell, for
            // example after a new column was configured.
            if (!cache.IsLoaded || NeedsVisibleFieldRefresh(cache))
                toLoad.Add(cache.Security);
        }

        // 先发布本次视口已经确定的展示窗口；
        // 这样数据刷新失败或返回较慢时，用户也能看见本次视口实际带到哪些行。
        EmitWindowState();
        // If a newer viewport was queued during the request, trend loading and the final emit are
        // skipped, because the next pass emits its own window.
        var viewportChangedDuringRequest = false;
        if (toLoad.Count > 0)
        {
            await RequestDataAsync(toLoad);
            // RequestDataAsync 有两个取消点（RequestRealtimeV2 与 WaitAsync(token)）：
            // 在最终一次 EmitWindowState 前检测是否已有更新视口排队。
            viewportChangedDuringRequest = _hasQueuedViewportUpdate;
        }
        if (!viewportChangedDuringRequest)
        {
            // Trend loading covers every visible row, not just the reloaded ones; rows that
            // already have a result or are loading are filtered later.
            if (ShouldLoadTrendSnapshot())
                ScheduleTrendSnapshotLoad(visible);
            if (toLoad.Count > 0)
                EmitWindowState();
        }

        var elapsedMs = Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds;
        // Logs whenever something was requested, calls were folded, or the pass was slow.
        if (toLoad.Count > 0 || coalescedCount > 0 || elapsedMs >= PerfLogThresholdMs)
        {
            LogHelper.Quote.LogDebug(
                $"[FutureSecurityListPerf] ViewModel.UpdateViewport elapsedMs={elapsedMs:F2}, first={_firstIndex}, last={lastIndex}, " +
                $"visibleRows={_visibleRowCount}, visible={visible.Count}, toLoad={toLoad.Count}, coalesced={coalescedCount}, " +
                $"queuedAfterAwait={_hasQueuedViewportUpdate}, sourceCount={_items.Count}");
        }
    }

    /// <summary>
    /// True when any configured non-trend slot with a real field has no cached cell under its slot
    /// key; trend slots and zero fields never force a reload.
    /// </summary>
    private bool NeedsVisibleFieldRefresh(SecurityItemCache cache)
    {
        foreach (var slot in _configuredSlots)
        {
            if (!slot.IsTrend
                && slot.QuoteField != QuoteFields.zero
                && !cache.CenterFieldCache.ContainsKey(slot.Key))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 报价字段配置（<see cref="ConfiguredSlots"/> 设置方）调用，整列刷新，
    /// 与 <see cref="UpdateViewport"/> 不共用版本号。
    /// </summary>
    public void ScheduleFullRefresh()
    {
        // Runs only while rows are visible and re-requests the visible loaded securities; the task
        // is not awaited, and its failures are caught and logged inside RefreshSnapshotsAsync.
        if (_visibleRowCount > 0)
            RefreshSnapshotsAsync(GetVisibleLoadedSecurities(), rebuildSubscription: true);
    }

    public void RefreshRiseFallModeDisplay()
    {
        // The list is used only to return early when nothing is loaded; the rebuild below walks
        // every item.
        var loaded = _items.Where(item => item.IsLoaded).Select(item => item.Security).ToList();
        if (loaded.Count == 0)
            return;

        // 涨跌模式变化后，用已缓存的实时字段整行重建，再按新字段集合更新订阅。
        foreach (var item in _items)
        {
            // Each loaded row, visible or not, is rebuilt from its own cached fields: merging is
            // skipped and version 0 bypasses the market version check.
            if (item.IsLoaded && item.RealtimeFields.Count != 0)
                ApplyDataToCache(item, item.RealtimeFields, false);
        }

        // Resubscribes the visible rows, since BuildRequestFields adds the fields of the current
        // rise/fall mode.
        DoSubscription(GetVisibleSecurities());
        EmitWindowState();
    }

    /// <summary>
    /// 重新请求指定证券的报价并刷新窗口。
    /// </summary>
    private async Task RefreshSnapshotsAsync(List<Security> securities, bool rebuildSubscription)
    {
        // Captured before awaiting so a Stop during the request prevents emitting a window built
        // for an old source.
        var version = _sourceVersion;
        try
        {
            if (rebuildSubscription)
                DoSubscription(GetVisibleSecurities());

            await RequestDataAsync(securities);
            if (_disposed || version != _sourceVersion)
                return;

            EmitWindowState();
        }
        catch (OperationCanceledException)
        {
            // 请求被取消时不发射过期窗口状态。
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the method returns without emitting.
            LogHelper.Quote.LogWarn($"[FutureSecurityList] Refresh failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// 在视口行数固定的场景下对滚动位置做边界约束，保证最后一屏仍保持完整显示。
    /// </summary>
    public int ClampFirstIndex(int desired)
    {
        // Keeps the last screen full: with 100 items and 20 rows the largest first index is 80, so
        // 95 becomes 80; negative values become 0, and a list shorter than the row count always
        // starts at 0.
        int maxFirst = Math.Max(0, _items.Count - _visibleRowCount);
        return Math.Max(0, Math.Min(desired, maxFirst));
    }

    /// <summary>
    /// 获取指定位置证券，用于键盘处理焦点。
    /// </summary>
    public bool TryGetSecurityAt(int index, out Security security)
    {
        // Out-of-range indices return false and leave security as null.
        if (index >= 0 && index < _items.Count)
        {
            security = _items[index].Security;
            return true;
        }
        security = null!;
        return false;
    }

    public bool Contains(Security security) => _itemMap.ContainsKey(security);

    public bool MatchesDisplayedSequence(IReadOnlyList<Security> securities)
    {
        if (securities is null || securities.Count != _items.Count)
            return false;
        for (int i = 0; i < securities.Count; i++)
        {
            // Compares element by element in order with the Security type's != operator; a
            // different length returns false at once.
            if (_items[i].Security != securities[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// 按已计算好的行顺序仅重排展示，不创建 ViewModel 或触发单证券报价请求。
    /// </summary>
    public void ReorderSecurities(IEnumerable<Security> newOrder)
    {
        // Securities missing from the map are dropped from the display; entries not named in
        // newOrder leave _items but stay in _itemMap, so pushes still update them. The first index
        // is not clamped here.
        var ordered = newOrder.ToList();
        _items.Clear();
        foreach (var sec in ordered)
        {
            if (_itemMap.TryGetValue(sec, out var cache))
                _items.Add(cache);
        }
        EmitWindowState();
    }

    public void UnsubscribeAll()
    {
        _viewportSubscriptions.Stop();
    }

    public void Stop()
    {
        if (_disposed)
            return;
        // Bumping the version and swapping the token makes every awaiting request discard or
        // cancel its result; clearing the queued viewport and loading marks leaves no work to
        // resume.
        Interlocked.Increment(ref _sourceVersion);
        _sourceCancellation.Cancel();
        _sourceCancellation.Dispose();
        _sourceCancellation = new CancellationTokenSource();
        _hasQueuedViewportUpdate = false;
        lock (_loadingTrendSecurities)
            _loadingTrendSecurities.Clear();
        UnsubscribeAll();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before cancelling so callbacks already running see the disposed state; the token
        // source is not replaced afterwards.
        _disposed = true;
        Interlocked.Increment(ref _sourceVersion);
        _sourceCancellation.Cancel();
        _sourceCancellation.Dispose();
        _viewportSubscriptions.Dispose();
    }

    /// <summary>
    /// Invalidates trend snapshots of every market, so visible rows will request new ones when
    /// trend loading is next scheduled.
    /// </summary>
    public void PrepareTrendSnapshotsForDataFeedRestart()
    {
        // 默认主源变化时，已缓存的 trend 快照可能来自旧源；标记后重新请求。
        InvalidateTrendSnapshots();
    }

    /// <summary>
    /// With a null market every item is invalidated. Clearing the result flag allows a new request,
    /// the shared snapshot cache is invalidated for the same securities, and removing loading marks
    /// makes results still in flight for them get dropped.
    /// </summary>
    private void InvalidateTrendSnapshots(string? market = null)
    {
        var invalidatedSecurities = new List<Security>();
        foreach (var item in _items)
        {
            if (market != null && !MatchesMarket(item.Security, market))
                continue;
            lock (item.SyncRoot)
                item.HasTrendSnapshotResult = false;
            invalidatedSecurities.Add(item.Security);
        }
        MiniTrendSnapshotCache.Invalidate(invalidatedSecurities);
        lock (_loadingTrendSecurities)
        {
            foreach (var item in invalidatedSecurities)
                _loadingTrendSecurities.Remove(item);
        }
    }

    /// <summary>
    /// 数据源变化后清理指定市场的缓存并刷新当前订阅。
    /// <para>
    /// 增一个版本号可让切换前的旧请求回调失效，
    /// 再重新请求可见证券的报价。
    /// </para>
    /// </summary>
    internal void RefreshMarketSnapshots(string market)
    {
        // 只影响所选市场；同时清掉旧源的走势快照，避免它回写旧缓存。
        InvalidateTrendSnapshots(market);
        // The new version is taken from the shared counter, so any request that took its version
        // before this point is now older than MarketVersion and will be rejected for these
        // entries.
        var requestVersion = Interlocked.Increment(ref _quoteUpdateVersion);
        foreach (var item in _items)
        {
            if (!MatchesMarket(item.Security, market)) continue;
            lock (item.SyncRoot)
            {
                item.MarketVersion = requestVersion;
                // Clearing both maps removes values from the old source, and a cleared version map
                // lets the next reply of any version be written.
                item.RealtimeFields.Clear();
                item.RealtimeFieldVersions.Clear();
            }
        }
        var visibleSecurities = GetVisibleSecurities()
            .Where(security => MatchesMarket(security, market)).ToList();
        // Entries of this market that are not visible are cleared but not requested here.
        if (visibleSecurities.Count == 0)
            return;

        if (ShouldLoadTrendSnapshot())
            ScheduleTrendSnapshotLoad(visibleSecurities);

        // 只重取可见证券，不重建订阅。
        _ = RefreshSnapshotsAsync(visibleSecurities, rebuildSubscription: false);
    }

    /// <summary>
    /// A market matches either through the main-market name check or by a case-insensitive
    /// comparison with the market's string form.
    /// </summary>
    private static bool MatchesMarket(Security security, string market) =>
        security.Market.IsMatchMainMarketName(market) ||
        string.Equals(security.Market.ToString(), market, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 为 View 生成不可变窗口快照。
    /// </summary>
    public SecurityListVisibleWindowState BuildVisibleWindow()
    {
        // Returns the empty state when there are no items or no rows. Example: 25 items, 20 rows
        // and first index 10 clamp to 5 and build 20 rows; 10 items with 20 rows build 10 rows
        // from 0.
        int total = _items.Count;
        if (total == 0 || _visibleRowCount <= 0)
            return SecurityListVisibleWindowState.Empty;

        int firstIndex = ClampFirstIndex(_firstIndex);
        int count = Math.Min(_visibleRowCount, total - firstIndex);
        var rows = new SecurityRowState[count];
        for (int i = 0; i < count; i++)
            rows[i] = BuildRowState(_items[firstIndex + i]);

        return new SecurityListVisibleWindowState(firstIndex, total, rows);
    }

    /// <summary>
    /// 申请行情
    /// </summary>
    private async Task RequestDataAsync(List<Security> securities)
    {
        if (_disposed || securities.Count == 0)
            return;

        var version = _sourceVersion;
        var token = _sourceCancellation.Token;
        var requestFields = BuildRequestFields(securities);
        var requestVersion = Interlocked.Increment(ref _quoteUpdateVersion);

        // WaitAsync only stops waiting when the token is cancelled; the reply then raises
        // OperationCanceledException to the caller.
        var result = await _quoteDataCore.RequestRealtimeV2(securities, requestFields).WaitAsync(token);
        if (_disposed || version != _sourceVersion)
            return;

        // 将请求结果刷新到缓存中
        foreach (var sec in securities)
        {
            // Securities absent from the reply or with an empty field map keep their current
            // cache.
            if (_itemMap.TryGetValue(sec, out var cache)
                && result.data.TryGetValue(sec, out var dic) && dic.Count > 0)
            {
                ApplyDataToCache(cache, dic, isPush: false, requestVersion, result as IRealTimeFieldMetadata);
            }
        }

        // Starts at most one retry loop per source version, and only when some requested row is
        // still unloaded or shows a placeholder name or latest price; the loop is not awaited.
        if (_nameRetryVersion != _sourceVersion
            && securities.Any(sec => _itemMap.TryGetValue(sec, out var cache)
                                      && (!cache.IsLoaded
                                          || FieldTextConverter.IsPlaceholderText(cache.Display.Name)
                                          || FieldTextConverter.IsPlaceholderText(cache.Display.Latest))))
        {
            _ = RetryMissingDataAsync(_sourceVersion, token);
        }

        // Trend loading follows each successful request, so retried rows can also get their
        // snapshots.
        if (ShouldLoadTrendSnapshot())
            ScheduleTrendSnapshotLoad(securities);
    }

    // 最多重试5次 = 10秒
    private async Task RetryMissingDataAsync(int version, CancellationToken token)
    {
        // Set before the first await so the nested RequestDataAsync calls inside the loop do not
        // start another loop.
        _nameRetryVersion = version;
        try
        {
            const int maxAttempts = 5;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (_disposed || version != _sourceVersion)
                    return;

                // Waits 2 seconds before each of up to 5 attempts, so a row can stay a placeholder
                // for about 10 seconds before retries end.
                await Task.Delay(TimeSpan.FromSeconds(2), token);

                // Only visible rows that are still unloaded or show placeholders are retried; when
                // none remain, the loop ends early.
                var retryList = _items
                    .Skip(_firstIndex)
                    .Take(_visibleRowCount)
                    .Where(cache => !cache.IsLoaded
                                    || FieldTextConverter.IsPlaceholderText(cache.Display.Name)
                                    || FieldTextConverter.IsPlaceholderText(cache.Display.Latest))
                    .Select(cache => cache.Security)
                    .ToList();

                if (retryList.Count == 0)
                    return;

                await RequestDataAsync(retryList);
                if (_disposed)
                    return;

                EmitWindowState();
            }
            // 达到最大尝试次数后，接受占位符状态并返回
        }
        catch (OperationCanceledException)
        {
            // 数据源切换或停止时取消当前重试。
            return;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[FutureSecurityList] Retry visible quotes failed: {ex.GetType().Name}");
            return;
        }
        finally
        {
            // Only resets the marker if it still holds this loop's version, so a loop started
            // later for a newer source keeps its marker.
            if (_nameRetryVersion == version)
                _nameRetryVersion = -1;
        }
    }

    internal bool HasPendingRealtimeMarket(string market)
    {
        return _viewportSubscriptions.HasPendingMarket(market);
    }

    internal void RecoverRealtimeMarket(string market)
    {
        _viewportSubscriptions.RecoverMarket(market);
    }

    /// <summary>
    /// 订阅
    /// </summary>
    private void DoSubscription(List<Security> securities)
    {
        if (_disposed)
            return;

        var withField = BuildRequestFields(securities);
        var version = _sourceVersion;
        var firstIndex = _firstIndex;
        var visibleRows = _visibleRowCount;
        var configuredSlots = _configuredSlots;
        _viewportSubscriptions.Update(securities,
            withField,
            () => _quoteDataCore.SubscribeRealtimeGroupsV2(securities, withField),
            () => !_disposed
                  && version == _sourceVersion
                  && firstIndex == _firstIndex
                  && visibleRows == _visibleRowCount
                  && ReferenceEquals(configuredSlots, _configuredSlots)
                  // 证券集合必须与当前窗口一致，防止晚到回调被误判为当前结果。
                  && securities.ToHashSet().SetEquals(
                      _items.Skip(firstIndex).Take(securities.Count).Select(item => item.Security)));
    }

    /// <summary>
    /// Each pushed field map must carry full_code as a Security that is in the map; others are
    /// ignored. Data is merged into the entry right away, while the view update is deferred to one
    /// dispatcher flush.
    /// </summary>
    private void OnPushed(IPushJob<IRealTimePushData>? job, IRealTimePushData? pushData)
    {
        if (pushData == null)
            return;

        foreach (var dict in pushData.data)
        {
            if (!dict.TryGetValue(QuoteFields.full_code, out var raw))
                continue;

            if (raw is not Security sec || !_itemMap.TryGetValue(sec, out var cache))
                continue;

            // Without a request version the push takes a fresh one from the shared counter, so it
            // outranks any request result started earlier.
            ApplyDataToCache(cache, dict, isPush: true, metadata: pushData as IRealTimeFieldMetadata);

            lock (_pendingDirty)
            {
                _pendingDirty.Add(sec);
            }
        }

        lock (_pendingDirty)
        {
            // Only the first push of a batch posts a flush; later pushes just add to the dirty set
            // until the flush runs on the UI thread.
            if (!_flushScheduled)
            {
                _flushScheduled = true;
                Dispatcher.UIThread.Post(FlushPendingUpdates, DispatcherPriority.Render);
            }
        }
    }

    /// <summary>
    /// 把一帧内到达的推送批一次性推进状态，帧数由帧合成节奏决定，而非推送到达速率。
    /// 这样报价变多时，排状态的成本按帧摊销，不会随推送量倍增。
    /// 列表只发布可见窗口，非可见证券的推送不触发差异和布局计算。
    /// </summary>
    private void FlushPendingUpdates()
    {
        // The flag is reset under the lock before emitting, so pushes arriving during the emit
        // schedule a new flush. Only whether the set was non-empty matters; the emitted state is
        // always the current visible window.
        bool hasChanges = false;
        lock (_pendingDirty)
        {
            _flushScheduled = false;
            hasChanges = _pendingDirty.Count > 0;
            _pendingDirty.Clear();
        }

        if (hasChanges)
            EmitWindowState();
    }

    private void EmitWindowState()
    {
        if (_disposed)
            return;

        // Builds a new snapshot for every emit and invokes the handler synchronously.
        WindowStateChanged?.Invoke(BuildVisibleWindow());
    }

    private SecurityRowState BuildRowState(SecurityItemCache cache)
    {
        lock (cache.SyncRoot)
        {
            var display = cache.Display;
            // Flash state is added only while it has not expired; expiry is checked at build time,
            // so the flash disappears on the first emit after 500 ms.
            if (cache.FlashExpiresAtUtc > DateTime.UtcNow && !string.IsNullOrEmpty(cache.FlashBrushKey))
            {
                display = display with
                {
                    FlashBrushKey = cache.FlashBrushKey,
                    FlashToken = cache.FlashToken
                };
            }
            else
            {
                display = display.ClearFlash();
            }

            return new SecurityRowState(cache.Security, display);
        }
    }

    /// <summary>
    /// A request result whose version is below MarketVersion is discarded whole; version 0 skips
    /// this check, and pushes take a new version from the shared counter.
    /// </summary>
    private void ApplyDataToCache(SecurityItemCache cache, Dictionary<QuoteField, object> dic, bool isPush,
        long requestVersion = 0, IRealTimeFieldMetadata? metadata = null)
    {
        lock (cache.SyncRoot)
        {
            if (!isPush && requestVersion != 0 && requestVersion < cache.MarketVersion)
                return;

            var updateVersion = isPush
                ? Interlocked.Increment(ref _quoteUpdateVersion)
                : requestVersion;
            ApplyDataToCacheCore(cache, dic, isPush, updateVersion, metadata);
        }
    }

    /// <summary>
    /// Callers hold cache.SyncRoot. Merges the new fields, then rebuilds the whole display from all
    /// merged fields, keeping the previous name, latest and rise texts when their fields are
    /// absent.
    /// </summary>
    private void ApplyDataToCacheCore(SecurityItemCache cache, Dictionary<QuoteField, object> dic, bool isPush,
        long updateVersion, IRealTimeFieldMetadata? metadata, bool updateTrend = true)
    {
        var previous = cache.Display;
        MergeRealtimeFields(cache, dic, updateVersion, metadata);
        var fields = cache.RealtimeFields;
        var sec = cache.Security;

        var name = previous.Name;
        // The name is reformatted only when a security_name value exists among the merged fields.
        if (fields.ContainsKey(QuoteFields.security_name))
            name = FieldTextConverter.Convert(sec, QuoteFields.security_name, fields, FieldValueFormat.text);
        var code = ResolveDisplayCode(sec, fields, previous.Code);

        var nameKey = FieldColorKeyConverter.ResolveSecurityNameBrushKey(sec, IsWatchListSource);
        var codeKey = FieldColorKeyConverter.Convert(sec, QuoteFields.full_code, fields, FieldValueColor.plain, code);

        var latest = previous.Latest;
        var latestKey = previous.LatestKey;
        var latestValue = double.NaN;
        // latestValue stays NaN when no latest field has been merged yet; it is the value written
        // to the trend series.
        if (fields.TryGetValue(QuoteFields.latest, out var v))
        {
            latest = FieldTextConverter.Convert(sec, QuoteFields.latest, fields, FieldValueFormat.market_precise);
            latestKey = FieldColorKeyConverter.Convert(sec, QuoteFields.latest, fields, FieldValueColor.rise_fall_by_preclose, latest);
            latestValue = v.ValueAsDouble();
        }

        var rise = previous.RisePercentage;
        var risePctKey = previous.RisePctKey;
        // Any of the four rise percentage fields triggers a new text, which is always formatted
        // and coloured through the rise_percentage field.
        if (fields.ContainsKey(QuoteFields.rise_percentage)
            || fields.ContainsKey(QuoteFields.rise_percentage_byPreClose)
            || fields.ContainsKey(QuoteFields.rise_percentage_byOpen)
            || fields.ContainsKey(QuoteFields.futures_rise_percentage))
        {
            rise = FieldTextConverter.Convert(sec, QuoteFields.rise_percentage, fields, FieldValueFormat.percentage);
            risePctKey = FieldColorKeyConverter.Convert(sec, QuoteFields.rise_percentage, fields, FieldValueColor.rise_fall_by_zero, rise);
        }

        UpdateConfiguredCenterFieldCache(cache, fields, isPush);
        // Built before the new display is stored, so the trend cell's colour key comes from the
        // previous display's LatestKey.
        var centerFields = BuildCenterFields(cache);

        // The main contract flag is looked up only for future or spot markets.
        var isMainContract = sec.Market.IsFutureOrSpot() && MainContractClass.Getinstance().IsMainContract(sec);
        // The previous reference price, kept in the display's PreSettle slot, is used when the
        // current one is not a valid trend reference.
        var trendReferencePrice = ResolveTrendReferencePrice(sec, fields, previous.PreSettle);
        var trendValues = BuildTrendValues(
            cache,
            fields,
            latestValue,
            trendReferencePrice,
            _trendTargetPointCount,
            updateTrend);

        // A row counts as loaded only when both name and latest price are real values, not
        // placeholder text.
        cache.IsLoaded = !FieldTextConverter.IsPlaceholderText(name)
                         && !FieldTextConverter.IsPlaceholderText(latest);

        // The stored display never carries flash data; flash lives on the entry and is merged in
        // by BuildRowState.
        var next = new SecurityRowDisplay(
            name, nameKey, code, codeKey, isMainContract,
            latest, latestKey, rise, risePctKey,
            centerFields, trendValues, trendReferencePrice, ComputeTrendProgress(cache),
            cache.IsLoaded, string.Empty, 0);
        cache.Display = next;

        // Runs after the new display is stored so the flash can compare the previous and new
        // latest texts.
        TryScheduleRowFlash(cache, dic, isPush, previous, next);
    }

    private static string ResolveFlashBrushKey(string latestBrushKey)
    {
        // 只有涨跌色键才触发行闪烁，其它色键不闪烁。
        if (latestBrushKey == "Brush.DataRise" || latestBrushKey == "Brush.DataFall")
            return latestBrushKey;
        return string.Empty;
    }

    /// <summary>
    /// Flashes only pushed updates of rows that were already loaded and that contain a latest price
    /// whose text or colour changed to the rise or fall key. Example: latest goes from 3501 to 3502
    /// with key Brush.DataRise, so the row flashes that colour for 500 ms under a new token.
    /// </summary>
    private void TryScheduleRowFlash(SecurityItemCache cache, Dictionary<QuoteField, object> pushedFields, bool isPush,
        SecurityRowDisplay previousDisplay,
        SecurityRowDisplay nextDisplay)
    {
        if (!isPush || !previousDisplay.IsLoaded || !pushedFields.ContainsKey(QuoteFields.latest))
            return;

        if (string.Equals(previousDisplay.Latest, nextDisplay.Latest, StringComparison.Ordinal)
            && string.Equals(previousDisplay.LatestKey, nextDisplay.LatestKey, StringComparison.Ordinal))
            return;

        var flashBrushKey = ResolveFlashBrushKey(nextDisplay.LatestKey);
        if (string.IsNullOrEmpty(flashBrushKey))
            return;

        cache.FlashBrushKey = flashBrushKey;
        cache.FlashToken = Interlocked.Increment(ref _nextFlashToken);
        cache.FlashExpiresAtUtc = DateTime.UtcNow.Add(FlashDuration);
    }

    /// <summary>
    /// The code is recomputed only when full_code is among the fields, otherwise the current code
    /// stays. Branches are tried in order and the first match wins; options and both arbitrage
    /// kinds fall back to the raw code when their lookup returns nothing.
    /// </summary>
    private static string ResolveDisplayCode(Security security, Dictionary<QuoteField, object> fields, string currentCode)
    {
        var code = currentCode;
        if (fields.ContainsKey(QuoteFields.full_code))
        {
            if (security.Market.IsOption())
            {
                code = CodeDBManager.GetOptionDisplayCode(security);
                if (string.IsNullOrEmpty(code))
                    code = security.Code.ToString();
            }
            else if (security.Market.IsDiyArbitrageMarket())
            {
                code = DiyArbitrageContractManager.TryGetInFixShowTip(security);
                if (string.IsNullOrEmpty(code))
                    code = security.Code.ToString();
            }
            else if (security.Market.IsArbitrageMarket())
            {
                code = CodeDBManager.GetArbitrageDisplayCode(security);
                if (string.IsNullOrEmpty(code))
                    code = security.Code.ToString();
            }
            else
            {
                code = FieldTextConverter.Convert(security, QuoteFields.full_code, security.Code.ToString(), FieldValueFormat.text, fields);
            }
        }

        // For arbitrage and option markets a non-empty original_code overrides every code resolved
        // above.
        if (fields.TryGetValue(QuoteFields.original_code, out var originalCodeVal)
            && (security.Market.IsArbitrageMarket() || security.Market.IsOption()))
        {
            var originalCode = originalCodeVal.ValueAsString();
            if (!string.IsNullOrEmpty(originalCode))
                code = originalCode;
        }

        return code;
    }

    /// <summary>
    /// Collects the base fields, the rise/fall mode fields, market-dependent extras added when any
    /// security in the batch matches, and each configured non-trend slot plus the field it resolves
    /// to per security. Duplicates and the zero field are skipped, and insertion order is kept.
    /// </summary>
    private List<QuoteField> BuildRequestFields(List<Security> securities)
    {
        var next = new List<QuoteField>();
        void Add(QuoteField f)
        {
            if (f != QuoteFields.zero && !next.Contains(f))
                next.Add(f);
        }

        Add(QuoteFields.security_name);
        Add(QuoteFields.full_code);
        Add(QuoteFields.date_time);
        Add(QuoteFields.latest);
        Add(QuoteFields.prev_close);
        RiseFallReferenceResolver.AppendRiseFallModeDisplayFields(Add);
        Add(QuoteFields.stop_brand);

        if (securities.Any(s => s.Market.IsFutureOrSpot() || s.Market.IsOption() || s.Market.IsDiyArbitrageMarket()))
        {
            Add(QuoteFields.pre_settlement);
            Add(QuoteFields.open);
        }
        if (securities.Any(s => s.Market.IsOption() || s.Market.IsChinaFutures() || s.Market.IsChinaStock()))
        {
            Add(QuoteFields.upperlim);
            Add(QuoteFields.lowerlim);
        }
        if (securities.Any(s => s.Market.IsOptionOrArbitrageMarket()))
            Add(QuoteFields.original_code);

        foreach (var slot in _configuredSlots)
        {
            if (slot.IsTrend || slot.QuoteField == QuoteFields.zero)
                continue;

            Add(slot.QuoteField);
            foreach (var security in securities)
                Add(RiseFallReferenceResolver.ResolveDisplayField(security, slot.QuoteField));
        }

        return next;
    }

    /// <summary>
    /// 中间列包含走势列时，才需要为可见证券申请走势快照。
    /// </summary>
    private bool ShouldLoadTrendSnapshot()
    {
        // Depends on the rendered center slots, not on the configured slots.
        return _centerSlots.Any(slot => slot.IsTrend);
    }

    /// <summary>
    /// 按配置槽刷新中心字段缓存；非推送请求缺少字段时以占位文本补齐。
    /// </summary>
    private void UpdateConfiguredCenterFieldCache(SecurityItemCache cache, Dictionary<QuoteField, object> dic, bool isPush)
    {
        foreach (var slot in _configuredSlots)
        {
            if (slot.IsTrend || slot.QuoteField == QuoteFields.zero)
                continue;

            // The slot's field is resolved per security for the current rise/fall mode, so the
            // same slot can read different fields for different securities.
            var field = RiseFallReferenceResolver.ResolveDisplayField(cache.Security, slot.QuoteField);
            if (!dic.ContainsKey(field))
            {
                if (!isPush && !cache.CenterFieldCache.ContainsKey(slot.Key))
                    cache.CenterFieldCache[slot.Key] = new SecurityListCenterFieldDisplay(slot.Key, "--", "Brush.TextSecondary");
                continue;
            }

            var text = FieldTextConverter.Convert(cache.Security, field, dic, slot.DisplayFormat);
            // Rise amounts, rise percentages and the one-minute futures rise are coloured by their
            // sign against zero; all other fields use the plain colour.
            var brushKey = RiseFallReferenceResolver.IsRiseAmountField(field)
                           || RiseFallReferenceResolver.IsRisePercentageField(field)
                           || field == QuoteFields.futures_rise_one_minutes
                ? FieldColorKeyConverter.Convert(cache.Security, field, dic, FieldValueColor.rise_fall_by_zero, text)
                : FieldColorKeyConverter.Convert(cache.Security, field, dic, FieldValueColor.plain, text);
            cache.CenterFieldCache[slot.Key] = new SecurityListCenterFieldDisplay(slot.Key, text, brushKey);
        }
    }

    /// <summary>
    /// Skipped when the map is the entry's own, which is how re-renders run. Per field, context
    /// fields are ignored and a stored newer version wins, while an equal version is overwritten.
    /// Example: stored version 12 is replaced by a push with 15 but kept against a request with 10.
    /// </summary>
    private static void MergeRealtimeFields(SecurityItemCache cache, Dictionary<QuoteField, object> fields,
        long updateVersion, IRealTimeFieldMetadata? metadata)
    {
        if (ReferenceEquals(cache.RealtimeFields, fields))
            return;

        foreach (var (field, value) in fields)
        {
            var contextKey = (cache.Security, field);
            if (metadata?.ContextFields?.Contains(contextKey) == true)
                continue;
            if (cache.RealtimeFieldVersions.GetValueOrDefault(field) > updateVersion)
                continue;

            // 投递延迟补齐会显式清除旧字段；普通无效占位值不覆盖已有稳定取值。
            var explicitlyCleared = metadata?.ExplicitFieldClears?.Contains(contextKey) == true;
            // Raw values are wrapped in FieldValue so IsBad can be checked on any type.
            var fieldValue = value is FieldValue fieldValueValue ? fieldValueValue : new FieldValue(value);
            // An explicit clear is written even when the value is null; otherwise null, DBNull,
            // bad values and placeholder names leave the stored value as it is.
            if (explicitlyCleared
                || (value != null && value != DBNull.Value && !fieldValue.IsBad
                    && (field != QuoteFields.security_name
                        || !FieldTextConverter.IsPlaceholderText(value.ValueAsString()))))
            {
                cache.RealtimeFields[field] = value;
                cache.RealtimeFieldVersions[field] = updateVersion;
           }
        }
    }

    /// <summary>
    /// 构建控件可渲染的中心字段展示。服务端列名对 View 来说只是配置键，
    /// 实际展开交给这些处理好的中心字段展示。
    /// </summary>
    private SecurityListCenterFieldDisplayList BuildCenterFields(SecurityItemCache cache)
    {
        if (_centerSlots.Count == 0)
            return SecurityListCenterFieldDisplayList.Empty;

        var displays = new List<SecurityListCenterFieldDisplay>(_centerSlots.Count);
        foreach (var slot in _centerSlots)
        {
            if (slot.IsTrend)
            {
                displays.Add(new SecurityListCenterFieldDisplay(slot.Key, string.Empty, cache.Display.LatestKey, true));
            }
            else if (cache.CenterFieldCache.TryGetValue(slot.Key, out var display))
            {
                displays.Add(display);
            }
            else
            {
                displays.Add(new SecurityListCenterFieldDisplay(slot.Key, "--", "Brush.TextSecondary"));
            }
        }

        return new SecurityListCenterFieldDisplayList(displays);
    }

    /// <summary>
    /// 槽配置变化只会影响中间列。复用已保存的报价，
    /// 不为控件大小变化额外发起 HTTP 请求。
    /// </summary>
    private int RebuildLoadedCenterFields()
    {
        int count = 0;
        foreach (var cache in _items)
        {
            if (!cache.IsLoaded)
                continue;
            cache.Display = cache.Display with { CenterFields = BuildCenterFields(cache) };
            count++;
        }
        return count;
    }

    /// <summary>
    /// 可见行数变化只影响迷你折线采样密度。Tick 已由控件缓存，不为此额外发起 HTTP 请求。
    /// </summary>
    private int RebuildLoadedTrendValues()
    {
        int count = 0;
        foreach (var cache in _items)
        {
            if (!cache.IsLoaded)
                continue;

            lock (cache.SyncRoot)
            {
                var trendValues = cache.HasTrendSnapshotResult || cache.HasTrendSeries
                    ? cache.GetCompressedTrendValues(cache.Display.PreSettle, _trendTargetPointCount)
                    : [];
                if (trendValues == cache.Display.TrendValues)
                    continue;

                cache.Display = cache.Display with
                {
                    TrendValues = trendValues,
                    TrendProgress = ComputeTrendProgress(cache)
                };
                count++;
            }
        }
        return count;
    }

    private List<Security> GetVisibleSecurities()
    {
        // Takes up to the visible row count from the clamped first index, loaded or not.
        int first = ClampFirstIndex(_firstIndex);
        return _items.Skip(first).Take(_visibleRowCount).Select(item => item.Security).ToList();
    }

    /// <summary>
    /// 窗口内的证券中已有了最新数据的（用于报价字段配置变化之后只刷新仍有缓存的行，
    /// 避免发起大量超出可见行数的证券请求）。
    /// </summary>
    private List<Security> GetVisibleLoadedSecurities()
    {
        int total = _items.Count;
        if (total == 0 || _visibleRowCount <= 0)
            return [];

        int first = ClampFirstIndex(_firstIndex);
        int count = Math.Min(_visibleRowCount, total - first);
        var result = new List<Security>(count);
        for (int i = 0; i < count; i++)
        {
            var cache = _items[first + i];
            if (cache.IsLoaded)
                result.Add(cache.Security);
        }
        return result;
    }

    private static bool SameCenterSlots(
        IReadOnlyList<SecurityListFieldSlot> left,
        IReadOnlyList<SecurityListFieldSlot> right)
    {
        if (left.Count != right.Count)
            return false;
        for (int i = 0; i < left.Count; i++)
        {
            // Order matters: the same slots in another order compare as different.
            if (!left[i].SameIdentity(right[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Under the lock, takes a new request id and marks each distinct, known security that has no
    /// snapshot yet; TryAdd fails for a security already loading, so it is not requested twice. The
    /// load runs unawaited with the current source version.
    /// </summary>
    private void ScheduleTrendSnapshotLoad(IEnumerable<Security> securities)
    {
        var requestSecurities = new List<Security>();
        int requestId;
        lock (_loadingTrendSecurities)
        {
            requestId = ++_trendSnapshotRequestId;
            foreach (var security in securities.Distinct())
            {
                if (!_itemMap.TryGetValue(security, out var cache))
                    continue;
                if (cache.HasTrendSnapshotResult || !_loadingTrendSecurities.TryAdd(security, requestId))
                    continue;
                requestSecurities.Add(security);
            }
        }

        if (requestSecurities.Count == 0)
            return;

        _ = LoadTrendSnapshotsAsync(requestSecurities, requestId, _sourceVersion);
    }

    /// <summary>
    /// Results are applied on the UI thread at background priority and dropped when disposed or the
    /// source changed; each security also needs its loading mark to still hold this request id, so
    /// invalidated or removed securities are skipped.
    /// </summary>
    private async Task LoadTrendSnapshotsAsync(List<Security> securities, int requestId, int sourceVersion)
    {
        try
        {
            var trendSnapshots = await RequestTrendSnapshotsAsync(securities);
            if (trendSnapshots.Count == 0)
                return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_disposed || sourceVersion != _sourceVersion)
                    return;

                foreach (var (security, points) in trendSnapshots)
                {
                    lock (_loadingTrendSecurities)
                    {
                        // 请求编号不匹配说明已有更新的请求，丢弃本次结果。
                        if (!_loadingTrendSecurities.TryGetValue(security, out var currentRequestId)
                            || currentRequestId != requestId)
                        {
                            continue;
                        }
                    }

                    if (!_itemMap.TryGetValue(security, out var cache))
                        continue;

                    lock (cache.SyncRoot)
                    {
                        if (points != null)
                        {
                            // The snapshot replaces the whole history, and later realtime quotes
                            // extend it in BuildTrendValues.
                            cache.ReplaceTrendHistory(points);
                            // 快照完成即标记结果，后续实时报价在此基础上更新走势。
                            cache.HasTrendSnapshotResult = true;
                            var trendValues = cache.GetCompressedTrendValues(
                                cache.Display.PreSettle, _trendTargetPointCount);
                            cache.Display = cache.Display with
                            {
                                TrendValues = trendValues,
                                TrendProgress = ComputeTrendProgress(cache)
                            };
                        }
                    }
                }

                EmitWindowState();
            }, DispatcherPriority.Background);
        }
        finally
        {
            // Runs even when the load failed or returned nothing, and removes only marks still
            // owned by this request id, so marks placed by a newer request stay.
            lock (_loadingTrendSecurities)
            {
                foreach (var security in securities)
                {
                    if (_loadingTrendSecurities.GetValueOrDefault(security) == requestId)
                        _loadingTrendSecurities.Remove(security);
                }
            }
        }
    }

    /// <summary>
    /// Requests all distinct securities in parallel. A failure for one security is logged and
    /// yields null, and null results and replies without data are left out of the returned map.
    /// </summary>
    private async Task<Dictionary<Security, MiniTrendPoint[]>> RequestTrendSnapshotsAsync(IEnumerable<Security> securities)
    {
        var requestSecurities = securities.Distinct().ToList();
        if (requestSecurities.Count == 0)
            return new Dictionary<Security, MiniTrendPoint[]>();

        var trendSnapshots = await Task.WhenAll(requestSecurities.Select(async security =>
        {
            try
            {
                // 后台先准备时间轴；失败不影响快照请求。
                var timeAxisTask = EnsureTimeAxisAsync(security);
                var snapshot = await MiniTrendSnapshotCache.GetAsync(_quoteDataCore, security);
                await timeAxisTask;
                var reply = snapshot.Trend;
                MiniTrendPoint[]? points = reply?.data == null ? null
                    : MiniTrendSampling.ConvertReply(security, reply);
                return (security, points);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[FutureSecurityList] Mini trend snapshot failed: {ex.GetType().Name}");
                return (security, (MiniTrendPoint[]?)null);
            }
        }));

        return trendSnapshots
            .Where(item => item.Item2 != null)
            .ToDictionary(item => item.security, item => item.Item2!);
    }

    /// <summary>
    /// Swallows every exception and is never cancelled, so a missing time axis cannot fail the
    /// snapshot request.
    /// </summary>
    private async Task EnsureTimeAxisAsync(Security security)
    {
        try
        {
            await Chart.ChartTimeAxisPreparationService.EnsureTimeAxisReadyAsync(
                _quoteDataCore, security, CancellationToken.None);
        }
        catch
        {
            // 时间轴只是展示增强；无法获得时列表继续使用可用的报价。
        }
    }

    /// <summary>
    /// 趋势参考线优先使用当前涨跌模式的参考价，保证迷你折线与主走势图一致。
    /// </summary>
    private static double ResolveTrendReferencePrice(
        Security security,
        Dictionary<QuoteField, object> fields,
        double fallbackReferencePrice)
    {
        // The reference price of the current rise/fall mode is used when valid for a trend chart,
        // otherwise the fallback.
        var marketReferencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(security, fields);
        return TrendChartWidget.IsValidTrendReferencePrice(marketReferencePrice)
            ? marketReferencePrice
            : fallbackReferencePrice;
    }

    /// <summary>
    /// Before a snapshot arrives the current array is returned unchanged; with updateTrend false
    /// the series is only recompressed; otherwise the latest value is written to the series before
    /// compressing.
    /// </summary>
    private static double[] BuildTrendValues(
        SecurityItemCache cache,
        Dictionary<QuoteField, object> dic,
        double latestValue,
        double referenceValue,
        int targetPointCount,
        bool updateTrend)
    {
        if (!cache.HasTrendSnapshotResult)
            return cache.Display.TrendValues;

        if (!updateTrend)
            return cache.GetCompressedTrendValues(referenceValue, targetPointCount);

        // 行情字段 date_time（QuoteFields.date_time）是当前价所属时刻，
        // 只有它与时间轴吻合时才能覆盖样本序列中的同一点；若无法解析或时间轴未加载，
        // 必须回退到末点更新，否则整个序列会停在快照上。
        if (TryGetRealtimeTrendTime(cache.Security, dic, out var trendTime))
            cache.UpsertTrendPoint(trendTime, latestValue);
        else
            cache.UpdateLastTrendPoint(latestValue);

        return cache.GetCompressedTrendValues(referenceValue, targetPointCount);
    }

    private static double ComputeTrendProgress(SecurityItemCache cache)
    {
        // A series without points gives progress 0.
        if (!cache.TryGetLastTrendTime(out var lastTime))
            return 0.0;

        return MiniTrendSampling.ComputeProgress(cache.Security, lastTime);
    }

    private static bool TryGetRealtimeTrendTime(Security security, Dictionary<QuoteField, object> dic, out DateTime trendTime)
    {
        trendTime = DateTime.MinValue;
        // Fails when date_time is absent or cannot be parsed for this security, which sends
        // BuildTrendValues to the last-point update.
        return dic.TryGetValue(QuoteFields.date_time, out var raw)
            && MiniTrendSampling.TryParseQuoteTime(security, raw, out trendTime);
    }
}
