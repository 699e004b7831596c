/*
 * Keeps one cache object per security in a scrollable list and hands the view only the rows in the
 * current window, through WindowStateChanged. When the viewport changes, the request is queued and
 * the latest one wins. The rows that are shown are fetched with RequestRealtimeV2 and then
 * subscribed for push updates. Trend sparkline history is loaded in the background. Push records
 * are merged into each row cache under its SyncRoot and marked dirty, and one dispatcher post per
 * burst repaints the window. Trend points are kept in a time-sorted series per security and
 * compressed onto the trading-session minute timeline at a width-dependent point count.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Login.Contracts;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.Logging;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Threading;
using GalvaRia.Widgets.Chart;

namespace GalvaRia.Widgets.FutureSecurityList;

internal sealed class FutureSecurityListViewModel : IDisposable
{
    /// <summary>
    /// Row caches in display order. Every viewport index, firstIndex included, is a position in
    /// this list.
    /// </summary>
    private readonly List<SecurityItemCache> _items = new();
    /// <summary>
    /// The same cache objects, keyed by security, so push records and trend results can find their
    /// row. Writes take a lock on this dictionary, and OnPushed takes the same lock for its
    /// lookups.
    /// </summary>
    private readonly Dictionary<Security, SecurityItemCache> _itemMap = new();
    /// <summary>
    /// Securities touched by push data since the last flush. The same lock also guards
    /// _flushScheduled.
    /// </summary>
    private readonly HashSet<Security> _pendingDirty = new();
    /// <summary>
    /// Securities whose trend snapshot request is still running. ScheduleTrendSnapshotLoad checks
    /// this set so it never starts a second request for the same security.
    /// </summary>
    private readonly HashSet<Security> _loadingTrendSecurities = new();
    /// <summary>
    /// Index of the first visible row. It is kept within ClampFirstIndex bounds so the window never
    /// runs past the end of _items.
    /// </summary>
    private int _firstIndex;
    private int _visibleRowCount;
    /// <summary>
    /// The viewport coalescing state. UpdateViewport overwrites the queued values, so only the most
    /// recent request is processed, and the count records how many requests were overwritten for
    /// the perf log.
    /// </summary>
    private bool _viewportUpdateRunning;
    private bool _hasQueuedViewportUpdate;
    private int _queuedFirstIndex;
    private int _queuedLastIndex;
    private int _queuedVisibleRowCount;
    private int _coalescedViewportUpdateCount;
    /// <summary>
    /// True while a FlushPendingUpdates post is waiting on the UI thread. It is read and written
    /// only under the _pendingDirty lock.
    /// </summary>
    private bool _flushScheduled;
    /// <summary>
    /// Source of FlashToken values, incremented atomically so each new row flash gets a distinct
    /// and increasing token.
    /// </summary>
    private long _nextFlashToken;
    /// <summary>
    /// UpdateViewport and CenterSlots write a debug line when they take at least this many
    /// milliseconds, even if nothing else makes them log.
    /// </summary>
    private const double PerfLogThresholdMs = 8d;
    /// <summary>
    /// Configured slots decide which fields are requested and cached in CenterFieldCache. Center
    /// slots decide which of them appear in each row, and whether trend data is loaded at all.
    /// </summary>
    private IReadOnlyList<SecurityListFieldSlot> _configuredSlots = Array.Empty<SecurityListFieldSlot>();
    private IReadOnlyList<SecurityListFieldSlot> _centerSlots = Array.Empty<SecurityListFieldSlot>();

    /// <summary>
    /// The securities and fields of the active subscription. DoSubscription compares against them
    /// to skip an identical resubscribe, and UnsubscribeAll clears them.
    /// </summary>
    private readonly List<Security> _subscribedSecurities = new();
    private readonly List<QuoteField> _subscribedFields = new();
    /// <summary>
    /// Owns the registered push jobs. UnsubscribeAll stops them and Dispose releases the scope.
    /// </summary>
    private readonly WidgetFeedScope _feedScope;

    /// <summary>
    /// Starts with the base field set. UpdateReqFields replaces it before every request and
    /// resubscribe, because the needed fields depend on the markets in the batch.
    /// </summary>
    private List<QuoteField> _reqFields = CreateBaseRequestFields();
    private readonly IQuoteDataCore _quoteDataCore;

    /// <summary>
    /// Invoked synchronously by EmitWindowState with a freshly built visible window. It can run
    /// from UI-thread dispatcher callbacks as well as from direct calls.
    /// </summary>
    public Action<SecurityListVisibleWindowState>? WindowStateChanged;

    private static List<QuoteField> CreateBaseRequestFields()
    {
        // Core fields needed for the name, code, price and colour columns. The rise/fall resolver
        // appends the fields that its current mode needs.
        var fields = new List<QuoteField>
        {
            QuoteFields.security_name,
            QuoteFields.full_code,
            QuoteFields.date_time,
            QuoteFields.latest,
            QuoteFields.prev_close,
            QuoteFields.stop_brand
        };

        RiseFallReferenceResolver.AppendRiseFallModeDisplayFields(fields.Add);
        return fields;
    }

    public bool IsWatchListSource { get; set; }

    public int SourceCount => _items.Count;

    /// <summary>
    /// Changing the center slots only rebuilds the center columns of loaded rows from
    /// CenterFieldCache, with no network request. A trend slot that newly appears triggers trend
    /// loads for the visible loaded rows.
    /// </summary>
    public IReadOnlyList<SecurityListFieldSlot> CenterSlots
    {
        get => _centerSlots;
        set
        {
            // A null value is treated as no slots. Slots whose identities match in the same order
            // count as unchanged, and then the setter does nothing.
            var nextSlots = value ?? Array.Empty<SecurityListFieldSlot>();
            if (SameCenterSlots(_centerSlots, nextSlots))
                return;

            var perfStart = Stopwatch.GetTimestamp();
            var previousSlotCount = _centerSlots.Count;
            var hadTrendSlot = ShouldLoadTrendSnapshot();
            // The slots are copied into a new array, so later changes to the caller's collection
            // do not affect the rows.
            _centerSlots = nextSlots.ToArray<SecurityListFieldSlot>();
            var rebuilt = RebuildLoadedCenterFields();
            var hasTrendSlot = ShouldLoadTrendSnapshot();
            if (!hadTrendSlot && hasTrendSlot)
                ScheduleTrendSnapshotLoad(GetVisibleLoadedSecurities());

            var elapsedMs = Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds;
            var slotCountChanged = previousSlotCount != _centerSlots.Count;
            if (slotCountChanged || elapsedMs >= PerfLogThresholdMs)
            {
                LogHelper.Quote.LogDebug(
                    $"[FutureSecurityListPerf] ViewModel.CenterSlots elapsedMs={elapsedMs:F2}, previousSlots={previousSlotCount}, " +
                    $"currentSlots={_centerSlots.Count}, slotCountChanged={slotCountChanged}, rebuiltDisplays={rebuilt}, " +
                    $"visibleRows={_visibleRowCount}, sourceCount={_items.Count}, trendBecameVisible={!hadTrendSlot && hasTrendSlot}");
            }
        }
    }

    /// <summary>
    /// The configured slots decide the requested fields, so changing them refreshes the visible
    /// loaded rows: new fields are requested, the subscription is redone, and the window is
    /// emitted.
    /// </summary>
    public IReadOnlyList<SecurityListFieldSlot> ConfiguredSlots
    {
        get => _configuredSlots;
        set
        {
            var nextSlots = value ?? Array.Empty<SecurityListFieldSlot>();
            if (SameCenterSlots(_configuredSlots, nextSlots))
                return;

            _configuredSlots = nextSlots.ToArray<SecurityListFieldSlot>();
            ScheduleFullRefresh();
        }
    }

    public FutureSecurityListViewModel(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
        _feedScope = new WidgetFeedScope(this);
    }

    /// <summary>
    /// Discards every cache, loaded data and trend history included, so each row is requested again
    /// on the next viewport update. The window starts again at the top.
    /// </summary>
    public void SetSecurities(IEnumerable<Security>? securities)
    {
        _items.Clear();
        lock (_itemMap)
            _itemMap.Clear();
        // Clearing the in-flight set lets a later call start trend requests again for securities
        // that come back.
        lock (_loadingTrendSecurities)
        {
            _loadingTrendSecurities.Clear();
        }

        if (securities is not null)
        {
            foreach (var s in securities)
            {
                var cache = new SecurityItemCache(s);
                _items.Add(cache);
                lock (_itemMap)
                    _itemMap[s] = cache;
            }
        }

        _firstIndex = 0;
        EmitWindowState();
    }

    // 다중탭 전환 시 기존 cache를 유지하며 순서만 교체한다.
    // 새로 추가된 종목은 placeholder로 등록되고, 제거된 종목은 cache에서 삭제한다.
    public void MergeSecurities(IReadOnlyList<Security> newOrder)
    {
        var newList = newOrder != null ? new List<Security>(newOrder) : new List<Security>();
        var newSet = new HashSet<Security>(newList);

        // 제거된 종목 정리
        var removed = _itemMap.Keys.Where(s => !newSet.Contains(s)).ToList();
        lock (_itemMap)
        {
            foreach (var s in removed)
                _itemMap.Remove(s);
        }

        // 제거된 종목은 trend 로딩 추적에서도 제거해 stale lock 방지
        if (removed.Count > 0)
        {
            lock (_loadingTrendSecurities)
            {
                foreach (var s in removed)
                    _loadingTrendSecurities.Remove(s);
            }
        }

        // 순서대로 cache 배열 재구성 (새 종목은 placeholder 생성)
        _items.Clear();
        // Rows follow newOrder exactly. A cache found in _itemMap is reused as is, so its IsLoaded
        // flag and display survive the reorder.
        foreach (var security in newList)
        {
            if (!_itemMap.TryGetValue(security, out var cache))
            {
                cache = new SecurityItemCache(security);
                lock (_itemMap)
                    _itemMap[security] = cache;
            }
            _items.Add(cache);
        }

        _firstIndex = ClampFirstIndex(_firstIndex);
        EmitWindowState();
    }

    /// <summary>
    /// Repaints from cached data only. When the list has rows but the row count is zero, nothing is
    /// emitted. An empty list still emits, and BuildVisibleWindow gives Empty.
    /// </summary>
    public void RefreshWindowFromCache(int visibleRowCount)
    {
        var normalizedRows = Math.Max(0, visibleRowCount);
        _visibleRowCount = normalizedRows;

        // Do not emit before a pending viewport subscription resolves; the
        // subsequent loaded snapshot is enough to repaint.
        if (_items.Count > 0 && _visibleRowCount <= 0)
            return;

        EmitWindowState();
    }

    /// <summary>
    /// Records the newest viewport and returns at once if a drain is running. Example: call A
    /// starts draining; B and C arrive during its await; C overwrites B, the count becomes 2, and
    /// the loop processes only C. B's and C's tasks complete without waiting for that work. The
    /// fields are plain and unlocked, so this holds only when all callers run on the same thread.
    /// </summary>
    public async Task UpdateViewport(int firstIndex, int lastIndex, int visibleRowCount)
    {
        _queuedFirstIndex = firstIndex;
        _queuedLastIndex = lastIndex;
        _queuedVisibleRowCount = visibleRowCount;
        _hasQueuedViewportUpdate = true;

        if (_viewportUpdateRunning)
        {
            _coalescedViewportUpdateCount++;
            return;
        }

        await DrainViewportUpdatesAsync();
    }

    /// <summary>
    /// The queued values are copied and cleared before the await, so a request that arrives during
    /// UpdateViewportCore is picked up by the next loop pass.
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

                await UpdateViewportCore(firstIndex, lastIndex, visibleRowCount, coalescedCount);
            }
        }
        finally
        {
            // Reset in finally so an exception cannot leave the flag set. A stuck flag would make
            // every later UpdateViewport return as coalesced without doing anything.
            _viewportUpdateRunning = false;
        }
    }

    /// <summary>
    /// The flow is: clamp the window, collect the visible securities, emit what the cache already
    /// holds, fetch the rows that lack data, and then subscribe and load trends for this window.
    /// The subscribe and trend steps are skipped if a newer viewport was queued during the fetch,
    /// because the next loop pass handles the newer window.
    /// </summary>
    private async Task UpdateViewportCore(int firstIndex, int lastIndex, int visibleRowCount, int coalescedCount)
    {
        var perfStart = Stopwatch.GetTimestamp();
        _firstIndex = ClampFirstIndex(firstIndex);
        _visibleRowCount = Math.Max(0, visibleRowCount);

        var clampedFirst = Math.Max(_firstIndex, 0);
        // With an empty list, clampedLast is -1, so the loop does nothing. DoSubscription then
        // gets an empty list and unsubscribes everything.
        var clampedLast = Math.Min(lastIndex, _items.Count - 1);

        var toLoad = new List<Security>();
        var visible = new List<Security>();

        for (var i = clampedFirst; i <= clampedLast && i < _items.Count; i++)
        {
            var cache = _items[i];
            visible.Add(cache.Security);

            // A loaded row is fetched again when a configured field is missing from its
            // CenterFieldCache, for example after a new slot was configured.
            if (!cache.IsLoaded || NeedsVisibleFieldRefresh(cache))
                toLoad.Add(cache.Security);
        }

        // 캐시된 데이터 먼저 표시
        EmitWindowState();

        var pendingViewportUpdateAfterRequest = false;
        if (toLoad.Count > 0)
        {
            await RequestDataAsync(toLoad);
            // Checked after the await because UpdateViewport may have queued a newer window while
            // the request was running.
            pendingViewportUpdateAfterRequest = _hasQueuedViewportUpdate;
        }

        if (!pendingViewportUpdateAfterRequest)
        {
            DoSubscription(visible);
            if (ShouldLoadTrendSnapshot())
                ScheduleTrendSnapshotLoad(visible);

            // 새로 로드된 데이터 반영
            if (toLoad.Count > 0)
                EmitWindowState();
        }

        var elapsedMs = Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds;
        if (toLoad.Count > 0 || coalescedCount > 0 || elapsedMs >= PerfLogThresholdMs)
        {
            LogHelper.Quote.LogDebug(
                $"[FutureSecurityListPerf] ViewModel.UpdateViewport elapsedMs={elapsedMs:F2}, first={_firstIndex}, last={lastIndex}, " +
                $"visibleRows={_visibleRowCount}, visible={visible.Count}, toLoad={toLoad.Count}, coalesced={coalescedCount}, " +
                $"queuedAfterAwait={_hasQueuedViewportUpdate}, sourceCount={_items.Count}");
        }
    }

    /// <summary>
    /// Returns true as soon as one configured non-trend, non-zero slot has no CenterFieldCache
    /// entry. Keys are compared case-insensitively. After a non-push apply, every such slot holds
    /// at least a "--" entry, so this returns false.
    /// </summary>
    private bool NeedsVisibleFieldRefresh(SecurityItemCache cache)
    {
        foreach (var slot in _configuredSlots)
        {
            if (slot.IsTrend || slot.QuoteField == QuoteFields.zero)
                continue;

            if (!cache.CenterFieldCache.ContainsKey(slot.Key))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded. Only rows that are both visible and loaded
    /// are refetched, and nothing happens when there are none.
    /// </summary>
    public void ScheduleFullRefresh()
    {
        var visible = GetVisibleLoadedSecurities();
        if (visible.Count > 0)
            _ = FullRefreshAsync(visible);
    }

    // 차트 창에서 RiseFallMode 설정이 변경되면 이미 로드된 행의
    // RisePercentage가 stale 하게 남는 문제를 해결하기 위해 호출된다.
    public void RefreshRiseFallModeDisplay()
    {
        // Every loaded row counts, not only the visible ones, so the request field list covers
        // every market in the list.
        var loaded = _items
            .Where(item => item.IsLoaded)
            .Select(item => item.Security)
            .ToList();
        if (loaded.Count == 0)
            return;

        UpdateReqFields(loaded);

        foreach (var cache in _items)
        {
            if (!cache.IsLoaded || cache.RealtimeFields.Count == 0)
                continue;
            // Re-applies the row's own accumulated fields as a non-push update. The rise
            // percentage text and colour are recomputed under the new mode without a network
            // request, and no flash is triggered.
            ApplyDataToCache(cache, cache.RealtimeFields, isPush: false);
        }

        // The new mode may need different fields. DoSubscription sees the changed _reqFields and
        // resubscribes.
        DoSubscription(GetVisibleLoadedSecurities());

        EmitWindowState();
    }

    /// <summary>
    /// Fetches before resubscribing, so the subscription uses the field list that UpdateReqFields
    /// built for this refresh.
    /// </summary>
    private async Task FullRefreshAsync(List<Security> loaded)
    {
        await RequestDataAsync(loaded);
        DoSubscription(GetVisibleLoadedSecurities());
        EmitWindowState();
    }

    // 새로 추가된 행이 viewport를 넘어서지 않도록 firstIndex를 보정
    public int ClampFirstIndex(int desired)
    {
        // Example: 100 rows with 20 visible gives a maximum first index of 80. A request for 95
        // becomes 80, and -3 becomes 0. With 5 rows and 20 visible, the maximum is 0.
        var maxFirst = Math.Max(0, _items.Count - _visibleRowCount);
        return Math.Max(0, Math.Min(desired, maxFirst));
    }

    /// <summary>
    /// The index is a position in the whole list, not in the visible window.
    /// </summary>
    public bool TryGetSecurityAt(int index, out Security? security)
    {
        if (index >= 0 && index < _items.Count)
        {
            security = _items[index].Security;
            return true;
        }
        security = null;
        return false;
    }

    public bool Contains(Security security) => _itemMap.ContainsKey(security);

    /// <summary>
    /// Compares position by position with Security's != operator, so the same securities in a
    /// different order do not match. A null list never matches.
    /// </summary>
    public bool MatchesDisplayedSequence(IReadOnlyList<Security> securities)
    {
        if (securities == null || securities.Count != _items.Count)
            return false;

        for (var i = 0; i < securities.Count; i++)
        {
            if (_items[i].Security != securities[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only securities that already have a cache are placed, and unknown ones are dropped.
    /// Securities left out of newOrder keep their cache in _itemMap, so Contains still reports
    /// them.
    /// </summary>
    public void ReorderSecurities(IEnumerable<Security> newOrder)
    {
        var ordered = newOrder.ToList();
        _items.Clear();
        foreach (var s in ordered)
        {
            if (_itemMap.TryGetValue(s, out var cache))
                _items.Add(cache);
        }
        EmitWindowState();
    }

    public void UnsubscribeAll()
    {
        _feedScope.StopAll();
        // Clearing the subscription record makes the next DoSubscription subscribe again instead
        // of treating the old set as current.
        _subscribedSecurities.Clear();
        _subscribedFields.Clear();
    }

    public void Dispose()
    {
        UnsubscribeAll();
        _feedScope.Dispose();
    }

    /// <summary>
    /// Clears both trend flags on rows that had a result, so ScheduleTrendSnapshotLoad fetches them
    /// again. BuildTrendValues also stops adding push points until new history arrives. The stored
    /// series stays until ReplaceTrendHistory overwrites it.
    /// </summary>
    public void PrepareTrendSnapshotsForDataFeedRestart()
    {
        if (!ShouldLoadTrendSnapshot())
            return;

        foreach (var cache in _items)
        {
            if (!cache.IsLoaded || !cache.HasTrendSnapshotResult)
                continue;

            lock (cache.SyncRoot)
            {
                cache.HasTrendSnapshotLoaded = false;
                cache.HasTrendSnapshotResult = false;
            }
        }

        // Requests that started before the restart must not block new ones, so the in-flight set
        // is emptied.
        lock (_loadingTrendSecurities)
        {
            _loadingTrendSecurities.Clear();
        }
    }

    /// <summary>
    /// Example: 100 rows, 20 visible rows and a stored firstIndex of 95 give first 80 and 20 rows.
    /// With 10 rows in total, the window is rows 0 to 9. Each row is copied under its cache lock.
    /// </summary>
    public SecurityListVisibleWindowState BuildVisibleWindow()
    {
        var sourceCount = _items.Count;
        if (sourceCount == 0 || _visibleRowCount <= 0)
            return SecurityListVisibleWindowState.Empty;

        var firstIndex = ClampFirstIndex(_firstIndex);
        var count = Math.Min(_visibleRowCount, sourceCount - firstIndex);
        var rows = new SecurityRowState[count];

        for (var i = 0; i < count; i++)
            rows[i] = BuildRowState(_items[firstIndex + i]);

        return new SecurityListVisibleWindowState(firstIndex, sourceCount, rows);
    }

    // --- Data request & subscription ---

    private async Task RequestDataAsync(List<Security> securities)
    {
        if (securities.Count == 0) return;

        // The field list depends on the markets in this batch. It is copied because a later call
        // can replace _reqFields while this request awaits.
        UpdateReqFields(securities);
        var fields = new List<QuoteField>(_reqFields);

        var reply = await _quoteDataCore.RequestRealtimeV2(securities, fields);

        foreach (var s in securities)
        {
            // A security may have been removed from _itemMap during the await, and its reply is
            // then ignored.
            if (!_itemMap.TryGetValue(s, out var cache))
                continue;

            if (reply.data.TryGetValue(s, out var fieldDic))
                ApplyDataToCache(cache, fieldDic, isPush: false);
            else if (!cache.IsLoaded)
                cache.SetPlaceholder(_centerSlots);
            // Marked loaded even without data, so the row is not fetched again on every scroll. It
            // is fetched again only when NeedsVisibleFieldRefresh finds a missing field.
            cache.IsLoaded = true;
        }

        if (ShouldLoadTrendSnapshot())
            ScheduleTrendSnapshotLoad(securities);
    }

    /// <summary>
    /// Replaces the whole subscription. An empty list means unsubscribe everything. An active
    /// subscription with the same securities, in the same order and with an identical field
    /// sequence, is left alone.
    /// </summary>
    private void DoSubscription(List<Security> securities)
    {
        if (securities.Count == 0)
        {
            UnsubscribeAll();
            return;
        }

        if (_feedScope.ActiveCount > 0 &&
            SameSecurityList(_subscribedSecurities, securities) &&
            _subscribedFields.SequenceEqual(_reqFields))
        {
            return;
        }

        UnsubscribeAll();

        var jobs = _quoteDataCore.SubscribeRealtimeV2(securities, _reqFields);
        var index = 0;
        // Jobs are matched to securities only by position. If there are more jobs than securities,
        // the extra jobs are labelled with Security.BadSecurity in their feed key and
        // registration.
        foreach (var job in jobs)
        {
            var diagnosticSecurity = ResolveDiagnosticSecurity(securities, index);
            _feedScope.TryRegisterPushJob(BuildRealtimeFeedKey(diagnosticSecurity, index), diagnosticSecurity, job, OnPushed);
            index++;
        }

        _subscribedSecurities.AddRange(securities);
        _subscribedFields.AddRange(_reqFields);
    }

    private const string RealtimeFeedKeyPrefix = "future-security-list:realtime";

    /// <summary>
    /// Produces the prefix, the job index and the security's string form, joined by colons.
    /// </summary>
    private static string BuildRealtimeFeedKey(Security security, int index) => $"{RealtimeFeedKeyPrefix}:{index}:{security}";

    private static Security ResolveDiagnosticSecurity(IReadOnlyList<Security> securities, int index)
    {
        if (index < 0 || index >= securities.Count)
            return Security.BadSecurity;

        return securities[index];
    }

    /// <summary>
    /// Each record in the push is matched to its row by the Security stored in its full_code field.
    /// Records without one, or for securities not in _itemMap, are skipped. The map lock covers
    /// only the lookup, and the cache update takes the row's own lock.
    /// </summary>
    private void OnPushed(IPushJob<IRealTimePushData> job, IRealTimePushData pushData)
    {
        if (pushData is null) return;

        foreach (var fields in pushData.data)
        {
            if (!fields.TryGetValue(QuoteFields.full_code, out var codeObj)) continue;
            if (codeObj is not Security security) continue;
            SecurityItemCache? cache;
            lock (_itemMap)
            {
                if (!_itemMap.TryGetValue(security, out cache)) continue;
            }

            ApplyDataToCache(cache, fields, isPush: true);
            lock (_pendingDirty)
                _pendingDirty.Add(security);
        }

        // 모든 push 핸들러의 UI 업데이트를 하나의 디스패치로 합침
        lock (_pendingDirty)
        {
            // At most one flush is waiting at a time. Many push callbacks before the UI thread
            // runs share that single repaint. A push in which no record matched still posts a
            // flush, and that flush then finds nothing dirty.
            if (!_flushScheduled)
            {
                _flushScheduled = true;
                Dispatcher.UIThread.Post(FlushPendingUpdates, DispatcherPriority.Render);
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread. The flag is cleared under the lock before emitting, so pushes that
    /// arrive after this point post a new flush rather than being lost.
    /// </summary>
    private void FlushPendingUpdates()
    {
        var hasDirty = false;
        lock (_pendingDirty)
        {
            _flushScheduled = false;
            hasDirty = _pendingDirty.Count > 0;
            _pendingDirty.Clear();
        }

        // Emits the whole visible window even if every dirty row is off screen.
        if (hasDirty)
            EmitWindowState();
    }

    // --- Internal helpers ---

    private void EmitWindowState()
    {
        WindowStateChanged?.Invoke(BuildVisibleWindow());
    }

    /// <summary>
    /// The flash is shown only while its expiry time is in the future and a brush key is set;
    /// otherwise it is cleared. The flash ends at the first emit after 500 ms, because no timer in
    /// this class clears it.
    /// </summary>
    private SecurityRowState BuildRowState(SecurityItemCache cache)
    {
        lock (cache.SyncRoot)
        {
            var display = cache.Display;
            if (cache.FlashExpiresAtUtc > DateTime.UtcNow &&
                !string.IsNullOrEmpty(cache.FlashBrushKey))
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

    private void ApplyDataToCache(SecurityItemCache cache, Dictionary<QuoteField, object> dic, bool isPush)
    {
        lock (cache.SyncRoot)
        {
            ApplyDataToCacheCore(cache, dic, isPush);
        }
    }

    /// <summary>
    /// Merges the fields into the row's accumulated fields. Each column is then rebuilt from the
    /// merged set, so a push that carries only latest still has prev_close and the other earlier
    /// fields for colouring. The row display is replaced as a whole.
    /// </summary>
    private void ApplyDataToCacheCore(SecurityItemCache cache, Dictionary<QuoteField, object> dic, bool isPush)
    {
        var display = cache.Display;
        // The display before this update, which TryScheduleRowFlash compares against to decide
        // whether the price changed.
        var previousDisplay = display;

        MergeRealtimeFields(cache, dic);
        var mergedFields = cache.RealtimeFields;
        var security = cache.Security;

        var name = display.Name;
        if (mergedFields.ContainsKey(QuoteFields.security_name))
            name = FieldTextConverter.Convert(security, QuoteFields.security_name, mergedFields);

        var code = ResolveDisplayCode(security, mergedFields, display.Code);
        // Name and code colour keys are computed on snapshot applies, and on the first push if
        // they are still empty. Later pushes reuse the stored keys.
        if (!isPush || string.IsNullOrEmpty(display.NameKey))
        {
            display = display with
            {
                NameKey = FieldColorKeyConverter.Convert(security, QuoteFields.security_name, mergedFields, FieldValueColor.Code, name, IsWatchListSource),
                CodeKey = FieldColorKeyConverter.Convert(security, QuoteFields.full_code, mergedFields, FieldValueColor.CodeOrDateTime, code)
            };
            cache.Display = display;
        }

        var latest = display.Latest;
        var latestKey = display.LatestKey;
        // Stays NaN when no latest price has arrived. The trend series methods reject NaN, so no
        // trend point is written in that case.
        var latestValue = double.NaN;
        if (mergedFields.ContainsKey(QuoteFields.latest))
        {
            latest = FieldTextConverter.Convert(security, QuoteFields.latest, mergedFields, FieldValueFormat.Price);
            latestKey = FieldColorKeyConverter.Convert(security, QuoteFields.latest, mergedFields, FieldValueColor.RiseFall, latest);
            latestValue = mergedFields[QuoteFields.latest].ValueAsDouble();
        }

        var risePercentage = display.RisePercentage;
        var risePctKey = display.RisePctKey;
        // Any of the four rise percentage source fields causes a recompute. The text and colour
        // are always produced through the rise_percentage field, whichever source field arrived.
        if (mergedFields.ContainsKey(QuoteFields.rise_percentage) ||
            mergedFields.ContainsKey(QuoteFields.rise_percentage_byPreClose) ||
            mergedFields.ContainsKey(QuoteFields.rise_percentage_byOpen) ||
            mergedFields.ContainsKey(QuoteFields.futures_rise_percentage))
        {
            risePercentage = FieldTextConverter.Convert(security, QuoteFields.rise_percentage, mergedFields, FieldValueFormat.TwoDecimals);
            risePctKey = FieldColorKeyConverter.Convert(security, QuoteFields.rise_percentage, mergedFields, FieldValueColor.RiskPercent, risePercentage);
        }

        UpdateConfiguredCenterFieldCache(cache, mergedFields, isPush);
        var centerFields = BuildCenterFields(cache);

        var isMainContract = cache.Security.Market.IsFutureOrSpot() && MainContractClass.Getinstance().IsMainContract(cache.Security);

        // Uses the resolver's reference price when TrendChartWidget accepts it. Otherwise the row
        // keeps its previous PreSettle, so a push without reference fields does not move the
        // sparkline baseline.
        var preSettle = ResolveTrendReferencePrice(
            cache.Security,
            mergedFields,
            display.PreSettle);
        var trend = BuildTrendValues(cache, mergedFields, latestValue, preSettle, _trendTargetPointCount);

        var fields = new SecurityRowDisplay(
            name,
            display.NameKey,
            code,
            display.CodeKey,
            isMainContract,
            latest,
            latestKey,
            risePercentage,
            risePctKey,
            centerFields,
            trend,
            preSettle,
            ComputeTrendProgress(cache),
            IsLoaded: true);
        display = fields;
        cache.Display = display;
        TryScheduleRowFlash(cache, dic, isPush, previousDisplay, fields);
    }

    /// <summary>
    /// Only the rise and fall brushes produce a flash. Any other colour key, such as an
    /// unchanged-price colour, maps to empty, and no flash is scheduled.
    /// </summary>
    private static string ResolveFlashBrushKey(string latestBrushKey)
    {
        return latestBrushKey switch
        {
            "Brush.DataRise" or "Brush.DataFall" => latestBrushKey,
            _ => string.Empty
        };
    }

    /// <summary>
    /// A flash needs four things: a push, a row that was already loaded (so the first fill does not
    /// flash), a latest field in the push itself rather than only in the merged fields, and a
    /// change in either the price text or its colour key.
    /// </summary>
    private void TryScheduleRowFlash(
        SecurityItemCache cache,
        Dictionary<QuoteField, object> pushedFields,
        bool isPush,
        SecurityRowDisplay previousDisplay,
        SecurityRowDisplay nextDisplay)
    {
        if (!isPush || !previousDisplay.IsLoaded || !pushedFields.ContainsKey(QuoteFields.latest))
            return;

        if (string.Equals(previousDisplay.Latest, nextDisplay.Latest, StringComparison.Ordinal) &&
            string.Equals(previousDisplay.LatestKey, nextDisplay.LatestKey, StringComparison.Ordinal))
            return;

        var flashBrushKey = ResolveFlashBrushKey(nextDisplay.LatestKey);
        if (string.IsNullOrEmpty(flashBrushKey))
            return;

        cache.FlashBrushKey = flashBrushKey;
        cache.FlashToken = Interlocked.Increment(ref _nextFlashToken);
        cache.FlashExpiresAtUtc = DateTime.UtcNow.Add(FlashDuration);
    }

    /// <summary>
    /// The code is recomputed only when full_code is present. Otherwise the current text is kept.
    /// Option, DIY arbitrage and arbitrage markets use their own display-code lookups and fall back
    /// to the raw code when a lookup returns empty.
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
                code = FieldTextConverter.Convert(security, QuoteFields.full_code, security.Code.ToString(), FieldValueFormat.Text, fields);
            }
        }

        // Runs last, so a non-empty original_code wins over every result above for arbitrage and
        // option securities, even when full_code was absent.
        if (fields.ContainsKey(QuoteFields.original_code) &&
            (security.Market.IsArbitrageMarket() || security.Market.IsOption()))
        {
            var originalCode = fields[QuoteFields.original_code].ValueAsString();
            if (!string.IsNullOrEmpty(originalCode))
                code = originalCode;
        }

        return code;
    }

    private void UpdateReqFields(List<Security> securities)
    {
        var nextFields = new List<QuoteField>();

        // Skips the zero field and duplicates and keeps first-seen order. Order matters because
        // DoSubscription compares field lists with SequenceEqual.
        void Add(QuoteField f)
        {
            if (f != QuoteFields.zero && !nextFields.Contains(f))
                nextFields.Add(f);
        }

        Add(QuoteFields.security_name);
        Add(QuoteFields.full_code);
        Add(QuoteFields.date_time);
        Add(QuoteFields.latest);
        Add(QuoteFields.prev_close);
        RiseFallReferenceResolver.AppendRiseFallModeDisplayFields(Add);
        Add(QuoteFields.stop_brand);

        // 선물/현물/옵션/DIY 아비트라지
        if (securities.Any(s => s.Market.IsFutureOrSpot() || s.Market.IsOption() || s.Market.IsDiyArbitrageMarket()))
        {
            Add(QuoteFields.pre_settlement);
            Add(QuoteFields.open);
        }

        // 제한가: 옵션/선물/A주
        if (securities.Any(static s => s.Market.IsOption() || s.Market.IsChinaFutures() || s.Market.IsChinaStock()))
        {
            Add(QuoteFields.upperlim);
            Add(QuoteFields.lowerlim);
        }

        // 옵션/아비트라지: 원본 코드
        if (securities.Any(static s => s.Market.IsOptionOrArbitrageMarket()))
            Add(QuoteFields.original_code);

        // Trend slots and zero-field slots need no quote field. Every other slot requests its own
        // field, plus the display field the rise/fall resolver maps it to for each security in the
        // batch.
        foreach (var slot in _configuredSlots)
        {
            if (slot.IsTrend || slot.QuoteField == QuoteFields.zero)
                continue;

            Add(slot.QuoteField);
            foreach (var security in securities)
                Add(RiseFallReferenceResolver.ResolveDisplayField(security, slot.QuoteField));
        }

        _reqFields = nextFields;
    }

    /// <summary>
    /// Depends on the displayed center slots, not the configured ones, so trend history is fetched
    /// only while a trend column is on screen.
    /// </summary>
    private bool ShouldLoadTrendSnapshot()
    {
        return _centerSlots.Any(static slot => slot.IsTrend);
    }

    /// <summary>
    /// The fields passed in are the merged fields, so a missing value means it has never been
    /// received. A snapshot apply stores a "--" entry for such a slot if it has none. A push leaves
    /// the entry missing, and NeedsVisibleFieldRefresh later requests it.
    /// </summary>
    private void UpdateConfiguredCenterFieldCache(SecurityItemCache cache, Dictionary<QuoteField, object> fields, bool isPush)
    {
        foreach (var slot in _configuredSlots)
        {
            if (slot.IsTrend || slot.QuoteField == QuoteFields.zero)
                continue;

            var valueField = RiseFallReferenceResolver.ResolveDisplayField(cache.Security, slot.QuoteField);
            if (!fields.ContainsKey(valueField))
            {
                if (!isPush && !cache.CenterFieldCache.ContainsKey(slot.Key))
                    cache.CenterFieldCache[slot.Key] = new SecurityListCenterFieldDisplay(slot.Key, "--", "Brush.TextSecondary", false);

                continue;
            }

            var text = FieldTextConverter.Convert(cache.Security, valueField, fields, slot.DisplayFormat);
            var key = FieldColorKeyConverter.Convert(cache.Security, valueField, fields, FieldValueColor.Default, text);
            cache.CenterFieldCache[slot.Key] = new SecurityListCenterFieldDisplay(slot.Key, text, key, IsTrend: false);
        }
    }

    /// <summary>
    /// Overwrites value by value and never removes a key, so a field once received stays until the
    /// cache is discarded. The reference check skips copying a dictionary onto itself when the
    /// row's own fields are re-applied.
    /// </summary>
    private static void MergeRealtimeFields(SecurityItemCache cache, Dictionary<QuoteField, object> fields)
    {
        if (ReferenceEquals(cache.RealtimeFields, fields))
            return;

        foreach (var (key, value) in fields)
            cache.RealtimeFields[key] = value;
    }

    /// <summary>
    /// Builds one entry per center slot, in slot order. A trend slot gets empty text coloured like
    /// the latest price, and a slot with no cached value shows "--".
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
                displays.Add(new SecurityListCenterFieldDisplay(slot.Key, string.Empty, cache.Display.LatestKey, IsTrend: true));
            }
            else if (cache.CenterFieldCache.TryGetValue(slot.Key, out var field))
            {
                displays.Add(field);
            }
            else
            {
                displays.Add(new SecurityListCenterFieldDisplay(slot.Key, "--", "Brush.TextSecondary", false));
            }
        }

        return new SecurityListCenterFieldDisplayList(displays);
    }

    /// <summary>
    /// Updates only the center columns of loaded rows. It returns the number of rows rebuilt, for
    /// the CenterSlots perf log.
    /// </summary>
    private int RebuildLoadedCenterFields()
    {
        var rebuilt = 0;
        foreach (var cache in _items)
        {
            if (!cache.IsLoaded)
                continue;

            cache.Display = cache.Display with { CenterFields = BuildCenterFields(cache) };
            rebuilt++;
        }

        return rebuilt;
    }

    /// <summary>
    /// Recompresses each loaded row at the current target point count. A row with no trend flags
    /// and no series gets an empty array.
    /// </summary>
    private int RebuildLoadedTrendValues()
    {
        var rebuilt = 0;
        foreach (var cache in _items)
        {
            if (!cache.IsLoaded)
                continue;

            lock (cache.SyncRoot)
            {
                var trendValues = cache.HasTrendSnapshotResult || cache.HasTrendSnapshotLoaded || cache.HasTrendSeries
                    ? cache.GetCompressedTrendValues(cache.Display.PreSettle, _trendTargetPointCount)
                    : Array.Empty<double>();
                // Reference comparison. GetCompressedTrendValues returns its cached array instance
                // when nothing changed, so the same instance means the row needs no update.
                if (trendValues == cache.Display.TrendValues)
                    continue;

                cache.Display = cache.Display with
                {
                    TrendValues = trendValues,
                    TrendProgress = ComputeTrendProgress(cache)
                };
                rebuilt++;
            }
        }

        return rebuilt;
    }

    /// <summary>
    /// Uses the same window math as BuildVisibleWindow but leaves out unloaded rows. Refreshes and
    /// subscriptions therefore never include placeholder-free new rows.
    /// </summary>
    private List<Security> GetVisibleLoadedSecurities()
    {
        var sourceCount = _items.Count;
        if (sourceCount == 0 || _visibleRowCount <= 0)
            return new List<Security>();

        var firstIndex = ClampFirstIndex(_firstIndex);
        var count = Math.Min(_visibleRowCount, sourceCount - firstIndex);
        var result = new List<Security>(count);
        for (var i = 0; i < count; i++)
        {
            var cache = _items[firstIndex + i];
            if (cache.IsLoaded)
                result.Add(cache.Security);
        }
        return result;
    }

    /// <summary>
    /// Order-sensitive. Slots are compared with SameIdentity, so a list with the same slots in a
    /// different order counts as changed.
    /// </summary>
    private static bool SameCenterSlots(IReadOnlyList<SecurityListFieldSlot> left, IReadOnlyList<SecurityListFieldSlot> right)
    {
        if (left.Count != right.Count)
            return false;

        for (var i = 0; i < left.Count; i++)
        {
            if (!left[i].SameIdentity(right[i]))
                return false;
        }

        return true;
    }

    private static bool SameSecurityList(IReadOnlyList<Security> left, IReadOnlyList<Security> right)
    {
        if (left.Count != right.Count)
            return false;

        for (var i = 0; i < left.Count; i++)
        {
            if (!Equals(left[i], right[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Duplicates are removed. Unknown securities, and those that already have a trend result, are
    /// skipped. HashSet.Add returns false for a security already in flight, so only new ones are
    /// requested. The load is fire-and-forget.
    /// </summary>
    private void ScheduleTrendSnapshotLoad(IEnumerable<Security> securities)
    {
        var toLoad = new List<Security>();
        lock (_loadingTrendSecurities)
        {
            foreach (var security in securities.Distinct())
            {
                if (!_itemMap.TryGetValue(security, out var cache) || cache.HasTrendSnapshotResult)
                    continue;

                if (_loadingTrendSecurities.Add(security))
                    toLoad.Add(security);
            }
        }

        if (toLoad.Count == 0)
            return;

        _ = LoadTrendSnapshotsAsync(toLoad);
    }

    /// <summary>
    /// The network requests run off the UI thread. The results are applied on the UI thread at
    /// background priority, and each row is updated under its SyncRoot. In-flight markers are
    /// removed in finally, even when the request throws.
    /// </summary>
    private async Task LoadTrendSnapshotsAsync(List<Security> securities)
    {
        try
        {
            var trendSnapshots = await RequestTrendSnapshotsAsync(securities);
            if (trendSnapshots.Count == 0)
                return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var (security, trendValues) in trendSnapshots)
                {
                    if (!_itemMap.TryGetValue(security, out var cache))
                        continue;

                    lock (cache.SyncRoot)
                    {
                        cache.ReplaceTrendHistory(trendValues);
                        // A failed or empty request yields an empty array, which still sets
                        // HasTrendSnapshotResult and clears the stored series. The row is
                        // therefore not requested again until
                        // PrepareTrendSnapshotsForDataFeedRestart resets the flag.
                        // HasTrendSnapshotLoaded stays false when the series is empty.
                        cache.HasTrendSnapshotLoaded = cache.HasTrendSeries;
                        cache.HasTrendSnapshotResult = true;
                        var trend = cache.GetCompressedTrendValues(
                            cache.Display.PreSettle,
                            _trendTargetPointCount);
                        cache.Display = cache.Display with
                        {
                            TrendValues = trend,
                            TrendProgress = ComputeTrendProgress(cache)
                        };
                    }
                }

                EmitWindowState();
            }, DispatcherPriority.Background);
        }
        finally
        {
            lock (_loadingTrendSecurities)
            {
                foreach (var security in securities)
                    _loadingTrendSecurities.Remove(security);
            }
        }
    }

    /// <summary>
    /// A chart point for a single security. IsValid rejects the default time and the NaN, infinity
    /// and double.MinValue values.
    /// </summary>
    internal readonly record struct TrendSnapshotPoint(DateTime Time, double Value)
    {
        public bool IsValid =>
            Time != DateTime.MinValue &&
            !double.IsNaN(Value) &&
            !double.IsInfinity(Value) &&
            Value != double.MinValue;
    }

    /// <summary>
    /// Reuses the trend chart's conversion and keeps only prices that TrendChartWidget accepts as
    /// valid.
    /// </summary>
    internal static TrendSnapshotPoint[] ConvertTrendReplyToSnapshotPoints(
        Security security,
        ITrendReplyData trendReply)
    {
        var trendItems = TrendChartWidget.ConvertReplyToTrendItems(security, trendReply, out _);
        var result = new List<TrendSnapshotPoint>(trendItems.Count);
        foreach (var item in trendItems)
        {
            if (!TrendChartWidget.IsValidTrendReferencePrice(item.Price))
                continue;

            result.Add(new TrendSnapshotPoint(item.Time, item.Price));
        }
        return result.ToArray();
    }

    private async Task<Dictionary<Security, TrendSnapshotPoint[]>> RequestTrendSnapshotsAsync(
        IEnumerable<Security> securities)
    {
        var distinctSecurities = securities.Distinct().ToList();
        if (distinctSecurities.Count == 0)
            return new Dictionary<Security, TrendSnapshotPoint[]>();

        // Runs one request per distinct security in parallel. The time-axis preparation and the
        // realtime-field request start before the trend request, so all three overlap.
        var tasks = distinctSecurities.Select(async security =>
        {
            try
            {
                var timeAxisTask = EnsureTimeAxisAsync(security);
                var realtimeTask = RequestTrendRealtimeFieldsAsync(security);
                var reply = await _quoteDataCore.RequestTrendV2(
                    207,
                    security,
                    "0",
                    TrendChartWidget.BuildTrendRequestFields(security));
                await timeAxisTask;
                var realtimeFields = await realtimeTask;
                if (reply is not null && realtimeFields is not null)
                    reply.data_ex = realtimeFields.ConvertToFieldValueDic();

                if (reply?.data is null || reply.data.Count == 0)
                    return (Security: security, Trend: Array.Empty<TrendSnapshotPoint>());

                var trend = ConvertTrendReplyToSnapshotPoints(security, reply);
                return (Security: security, Trend: trend);
            }
            catch
            {
                return (Security: security, Trend: Array.Empty<TrendSnapshotPoint>());
            }
        });

        var results = await Task.WhenAll(tasks);
        // The input was made distinct, so ToDictionary never meets a duplicate key.
        return results.ToDictionary(item => item.Item1, item => item.Item2);
    }

    /// <summary>
    /// Returns null both when the request throws and when the reply has no entry for the security.
    /// </summary>
    private async Task<Dictionary<QuoteField, object>?> RequestTrendRealtimeFieldsAsync(Security security)
    {
        try
        {
            var reply = await _quoteDataCore.RequestRealtimeV2(
                security,
                TrendChartWidget.BuildRealtimeRequestFields(security));
            return reply?.data is not null &&
                   reply.data.TryGetValue(security, out var fields)
                ? fields
                : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task EnsureTimeAxisAsync(Security security)
    {
        try
        {
            await ChartTimeAxisPreparationService.EnsureTimeAxisReadyAsync(
                _quoteDataCore,
                security,
                CancellationToken.None);
        }
        catch
        {
            // 시간축이 아직 준비되지 않아도 기존 시계열 우선 정책으로 진행한다.
        }
    }

    /// <summary>
    /// Returns the resolver's display reference price when TrendChartWidget accepts it, and the
    /// caller's fallback otherwise.
    /// </summary>
    private static double ResolveTrendReferencePrice(
        Security security,
        Dictionary<QuoteField, object> fields,
        double fallbackReferencePrice)
    {
        var referencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(security, fields);
        return TrendChartWidget.IsValidTrendReferencePrice(referencePrice) ? referencePrice : fallbackReferencePrice;
    }

    /// <summary>
    /// Produces sparkline values over the session timeline. Points are filtered and sorted. Each
    /// sample takes the last point at or before its timeline minute, and the final sample is forced
    /// to the newest value. Example: a 240-minute timeline, a target of 48 points and data up to
    /// timeline index 119 give 24 samples. Sample i reads timeline index round(i*119/23).
    /// </summary>
    internal static double[] BuildTrendSparklineValues(
        Security security,
        IReadOnlyList<TrendSnapshotPoint> trendPoints,
        double referenceValue,
        int targetPointCount)
    {
        var sampleCount = ClampTrendSampleCount(targetPointCount);
        var ordered = trendPoints
            .Where(point => point.IsValid)
            .OrderBy(point => point.Time)
            .ToList();
        if (ordered.Count == 0)
            return Array.Empty<double>();

        // One requested sample or one valid point gives just the newest value.
        if (sampleCount == 1 || ordered.Count == 1)
            return new[] { ordered[^1].Value };

        // Without a usable session timeline, the raw values are sampled evenly by position instead
        // of by time.
        if (!TryBuildSparklineTimeline(security, ordered, out var timeline))
            return SampleTrendValues(ordered.Select(point => point.Value).ToArray(), sampleCount);

        // When the first real point is more than one second after the session start, the reference
        // price is placed at the session start so the line begins from the reference level.
        if (TrendChartWidget.IsValidTrendReferencePrice(referenceValue) &&
            ordered[0].Time > timeline[0].AddSeconds(1))
        {
            ordered.Insert(0, new TrendSnapshotPoint(timeline[0], referenceValue));
        }

        var elapsedTimelineCount = ResolveElapsedTimelineCount(timeline, ordered[^1].Time);
        var elapsedSampleCount = ResolveElapsedSampleCount(sampleCount, elapsedTimelineCount, timeline.Count);
        if (elapsedSampleCount == 1)
            return new[] { ordered[^1].Value };

        var result = new double[elapsedSampleCount];
        var pointIndex = 0;
        // Samples that come before the first point repeat the first value.
        var lastValue = ordered[0].Value;
        for (var sampleIndex = 0; sampleIndex < result.Length; sampleIndex++)
        {
            var timelineIndex = ResolveNthSampleIndex(sampleIndex, result.Length, elapsedTimelineCount);
            var sampleTime = timeline[timelineIndex];
            while (pointIndex < ordered.Count && ordered[pointIndex].Time <= sampleTime)
            {
                lastValue = ordered[pointIndex].Value;
                pointIndex++;
            }

            result[sampleIndex] = lastValue;
        }

        result[^1] = ordered[^1].Value;
        return result;
    }

    /// <summary>
    /// Lists every minute from each trade span's start to its stop, inclusive, in start order, and
    /// skips reversed spans. More than 2880 entries abandons the timeline. Points before the first
    /// minute or after the last one are added so they get a position. Points in a gap between spans
    /// are not added and are carried forward into the next timeline minute.
    /// </summary>
    private static bool TryBuildSparklineTimeline(
        Security security,
        IReadOnlyList<TrendSnapshotPoint> orderedPoints,
        out List<DateTime> timeline)
    {
        timeline = new List<DateTime>();
        var tradeSpans = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(security, 0);
        if (tradeSpans.Count == 0)
            return false;

        foreach (var span in tradeSpans.OrderBy(span => span.start))
        {
            if (span.stop < span.start)
                continue;

            for (var time = span.start; time <= span.stop; time = time.AddMinutes(1))
            {
                timeline.Add(time);
                if (timeline.Count > MaxSparklineTimelinePointCount)
                {
                    timeline.Clear();
                    return false;
                }
            }
        }

        if (timeline.Count == 0)
            return false;

        var tradingStart = timeline[0];
        var tradingEnd = timeline[^1];
        foreach (var point in orderedPoints)
        {
            // Keep off-session real points around the regular trading timeline.
            if (point.Time < tradingStart || point.Time > tradingEnd)
                timeline.Add(point.Time);
        }

        timeline = timeline
            .Distinct()
            .OrderBy(time => time)
            .ToList();
        // A timeline needs at least two distinct times to spread samples across.
        return timeline.Count > 1;
    }

    /// <summary>
    /// Drops NaN and infinite values. Inputs with no more values than the sample count are returned
    /// unchanged. Otherwise the first and last values are kept and the rest are spaced evenly.
    /// Example: 10 values and 4 samples read indices 0, 3, 6 and 9.
    /// </summary>
    private static double[] SampleTrendValues(IReadOnlyList<double> trendValues, int targetPointCount)
    {
        var values = trendValues.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).ToArray();
        if (values.Length == 0)
            return Array.Empty<double>();

        var sampleCount = ClampTrendSampleCount(targetPointCount);
        if (values.Length <= sampleCount)
            return values;

        if (sampleCount == 1)
            return new[] { values[^1] };

        var result = new double[sampleCount];
        result[0] = values[0];
        result[^1] = values[^1];
        for (var sampleIndex = 1; sampleIndex < result.Length - 1; sampleIndex++)
        {
            result[sampleIndex] = values[ResolveNthSampleIndex(sampleIndex, result.Length, values.Length)];
        }

        return result;
    }

    /// <summary>
    /// Counts the timeline entries up to and including the last one at or before lastDataTime, with
    /// a minimum of one. Example: minutes 09:00 to 09:04 with data up to 09:02:30 give 3.
    /// </summary>
    private static int ResolveElapsedTimelineCount(IReadOnlyList<DateTime> timeline, DateTime lastDataTime)
    {
        var elapsedTimelineCount = timeline.Count - 1;
        while (elapsedTimelineCount > 0 && timeline[elapsedTimelineCount] > lastDataTime)
            elapsedTimelineCount--;

        return Math.Clamp(elapsedTimelineCount + 1, 1, timeline.Count);
    }

    /// <summary>
    /// Scales the sample count by the fraction of the timeline that has elapsed. The result is at
    /// least 2 and at most the target or the elapsed count, whichever is smaller. It returns 1
    /// whenever any input is 1 or less. Example: 48, 120 and 240 give ceil(24) = 24.
    /// </summary>
    private static int ResolveElapsedSampleCount(int targetPointCount, int elapsedTimelineCount, int fullTimelineCount)
    {
        if (targetPointCount <= 1 || fullTimelineCount <= 1 || elapsedTimelineCount <= 1)
            return 1;

        var proportionalCount = (int)Math.Ceiling(targetPointCount * (elapsedTimelineCount / (double)fullTimelineCount));
        return Math.Clamp(proportionalCount, 2, Math.Min(targetPointCount, elapsedTimelineCount));
    }

    private const int DefaultTrendTargetPointCount = 48;
    private const int MinTrendTargetPointCount = 16;
    private const int MaxTrendTargetPointCount = 128;
    private const double TrendPixelsPerPoint = 1.0;
    private const int TrendPointBucketSize = 4;
    private const int MaxSparklineTimelinePointCount = 2880;

    // TrendSparkline 의 plot 가용 폭에 맞춰 trend 샘플 수를 가변적으로 잡는다.
    // 목표점 수가 바뀌면 RebuildLoadedTrendValues 가 시계열 캐시의
    // 원본 점에서 새 목표점 수로 다시 압축한다.
    private int _trendTargetPointCount = DefaultTrendTargetPointCount;

    /// <summary>
    /// Ignored when no trend column is shown or the width is not a positive finite number. Returns
    /// true only if at least one loaded row's sparkline values actually changed.
    /// </summary>
    public bool SetTrendSparklineTargetWidth(double plotWidth)
    {
        if (!ShouldLoadTrendSnapshot() || !double.IsFinite(plotWidth) || plotWidth <= 0)
            return false;

        var desired = ResolveTrendTargetPointCount(plotWidth);
        if (_trendTargetPointCount == desired)
            return false;

        _trendTargetPointCount = desired;
        return RebuildLoadedTrendValues() > 0;
    }

    /// <summary>
    /// Rounds the pixel width up to a multiple of 4 and clamps it to 16 to 128, so small width
    /// changes do not force a recompression. Example: 101.3 becomes 102, then 26 buckets, then 104.
    /// A width of 10 becomes 12, which is clamped to 16, and a width of 1000 is clamped to 128.
    /// </summary>
    internal static int ResolveTrendTargetPointCount(double plotWidth)
    {
        if (!double.IsFinite(plotWidth) || plotWidth <= 0)
            return DefaultTrendTargetPointCount;

        var width = (int)Math.Ceiling((int)Math.Ceiling(plotWidth / TrendPixelsPerPoint) / (double)TrendPointBucketSize) * TrendPointBucketSize;
        return NormalizeTrendTargetPointCount(width);
    }

    private static int NormalizeTrendTargetPointCount(int targetPointCount)
    {
        return Math.Clamp(targetPointCount, MinTrendTargetPointCount, MaxTrendTargetPointCount);
    }

    /// <summary>
    /// Allows targets down to 1, unlike NormalizeTrendTargetPointCount. GetCompressedTrendValues
    /// normalizes to at least 16 before calling BuildTrendSparklineValues.
    /// </summary>
    private static int ClampTrendSampleCount(int targetPointCount)
    {
        return Math.Clamp(targetPointCount, 1, MaxTrendTargetPointCount);
    }

    /// <summary>
    /// Maps sample ordinals evenly onto source indices. The first and last samples are pinned to
    /// the ends, and the middle ones are rounded away from zero and clamped to the valid range.
    /// </summary>
    private static int ResolveNthSampleIndex(int sampleOrdinal, int sampleCount, int sourceCount)
    {
        if (sampleOrdinal <= 0)
            return 0;
        if (sampleOrdinal >= sampleCount - 1)
            return sourceCount - 1;

        var step = (sourceCount - 1d) / (sampleCount - 1d);
        return Math.Clamp(
            (int)Math.Round(sampleOrdinal * step, MidpointRounding.AwayFromZero),
            0,
            sourceCount - 1);
    }

    /// <summary>
    /// Two NaN references count as equal, so a row with no reference still hits the cache.
    /// Otherwise the values match within 0.0001.
    /// </summary>
    private static bool SameReferenceValue(double left, double right)
    {
        if (double.IsNaN(left) && double.IsNaN(right))
            return true;

        return Math.Abs(left - right) <= 0.0001;
    }

    /// <summary>
    /// Live prices are added only after a snapshot has been requested, so the sparkline never shows
    /// a push-only partial history. The date_time comes from the fields passed in, which
    /// ApplyDataToCacheCore passes as the merged fields. A valid time writes the price at that
    /// minute, and without one the newest point's value is updated instead.
    /// </summary>
    private static double[] BuildTrendValues(
        SecurityItemCache cache,
        Dictionary<QuoteField, object> dic,
        double latestValue,
        double referenceValue,
        int targetPointCount)
    {
        if (cache.HasTrendSnapshotResult || cache.HasTrendSnapshotLoaded)
        {
            if (TryGetRealtimeTrendTime(cache.Security, dic, out var realtimeTime))
            {
                cache.UpsertTrendPoint(realtimeTime, latestValue);
                cache.HasTrendSnapshotLoaded = true;
            }
            else
            {
                cache.UpdateLastTrendPoint(latestValue);
            }
            return cache.GetCompressedTrendValues(referenceValue, targetPointCount);
        }

        return Array.Empty<double>();
    }

    /// <summary>
    /// The fraction of session minutes elapsed up to the newest trend point, walking the spans in
    /// the order they are returned. Example: 09:00 to 11:30 and 13:00 to 15:00 total 270 minutes,
    /// and a last point at 14:00 gives 210/270 ≈ 0.78. The result is 0 with no points, and 1 with
    /// no spans or zero total length.
    /// </summary>
    private static double ComputeTrendProgress(SecurityItemCache cache)
    {
        if (!cache.TryGetLastTrendTime(out var lastTime))
            return 0;

        var tradeSpans = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(cache.Security, 0);
        if (tradeSpans.Count == 0)
            return 1d;

        double totalMinutes = 0;
        foreach (var span in tradeSpans)
            totalMinutes += Math.Max(0, (span.stop - span.start).TotalMinutes);

        if (totalMinutes <= 0)
            return 1d;

        double elapsedMinutes = 0;
        foreach (var span in tradeSpans)
        {
            if (lastTime <= span.start)
            {
                break;
            }

            if (lastTime < span.stop)
            {
                elapsedMinutes += (lastTime - span.start).TotalMinutes;
                break;
            }

            elapsedMinutes += (span.stop - span.start).TotalMinutes;
        }

        return Math.Clamp(elapsedMinutes / totalMinutes, 0d, 1d);
    }

    /// <summary>
    /// Accepts a DateTime value directly or a positive legacy Unix-seconds integer. Zero or
    /// negative numbers, a missing field and a null value all return false.
    /// </summary>
    private static bool TryGetRealtimeTrendTime(
        Security security,
        Dictionary<QuoteField, object> dic,
        out DateTime trendTime)
    {
        trendTime = DateTime.MinValue;
        if (!dic.TryGetValue(QuoteFields.date_time, out var dateTimeValue) || dateTimeValue is null)
            return false;

        DateTime rawTime;
        if (dateTimeValue is DateTime dateTime)
        {
            rawTime = dateTime;
        }
        else
        {
            var value = dateTimeValue.ValueAsInt64New();
            if (value <= 0)
                return false;

            // QuoteFields.date_time의 legacy unix timestamp를 DateTime으로 변환한다.
            rawTime = TimeHelper.FromLegacyUnixSeconds(value);
        }

        trendTime = NormalizeRealtimeTrendTime(security, rawTime);
        return trendTime != DateTime.MinValue;
    }

    /// <summary>
    /// Truncates to the start of the minute and keeps the original Kind. Example: 10:15:42 becomes
    /// 10:15:00, or 10:16:00 when IsNewTime holds for the security.
    /// </summary>
    private static DateTime NormalizeRealtimeTrendTime(Security security, DateTime rawTime)
    {
        var normalized = new DateTime(
            rawTime.Year,
            rawTime.Month,
            rawTime.Day,
            rawTime.Hour,
            rawTime.Minute,
            0,
            rawTime.Kind);

        // futures의 신규 분봉 가격은 닫힌 바를 표시하는 기존 차트 타임라인처럼
        // 다음 타임라인 분부터 소속시킨다.
        if (GalvaRia.Business.TradeDayAndTimeManager.TimeZoneMarketInfoService.instance.IsNewTime(security))
            normalized = normalized.AddMinutes(1);

        return normalized;
    }

    /// <summary>
    /// How long a price-change flash stays active after a qualifying push.
    /// </summary>
    private static readonly TimeSpan FlashDuration = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Per-security row state. SyncRoot is taken by the view model around display, flash and trend
    /// flags. The private series lock guards the trend points and the compressed-value cache. The
    /// series version is incremented on every real change, which invalidates that cache.
    /// </summary>
    private sealed class SecurityItemCache
    {
        private readonly object _trendSeriesLock = new();
        private readonly SortedDictionary<DateTime, double> _trendSeries = new();
        private int _trendSeriesVersion;
        private int _cachedTrendSeriesVersion = -1;
        private int _cachedTrendTargetPointCount;
        private double _cachedTrendReferenceValue = double.NaN;
        private double[] _cachedTrendValues = Array.Empty<double>();
        public Security Security { get; }
        public object SyncRoot { get; } = new();
        public SecurityRowDisplay Display { get; set; } = SecurityRowDisplay.Empty;
        public string FlashBrushKey { get; set; } = string.Empty;
        public long FlashToken { get; set; }
        public DateTime FlashExpiresAtUtc { get; set; } = DateTime.MinValue;
        public Dictionary<string, SecurityListCenterFieldDisplay> CenterFieldCache { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<QuoteField, object> RealtimeFields { get; } = new();
        public bool IsLoaded { get; set; }
        public bool HasTrendSnapshotLoaded { get; set; }
        public bool HasTrendSnapshotResult { get; set; }
        public bool HasTrendSeries
        {
            get
            {
                lock (_trendSeriesLock)
                {
                    return _trendSeries.Count > 0;
                }
            }
        }

        public SecurityItemCache(Security security) => Security = security;

        /// <summary>
        /// Sorting happens outside the lock. OrderBy is stable, so when two points share a time,
        /// the later one in the input wins. The version is incremented even if the new history
        /// matches the old.
        /// </summary>
        public void ReplaceTrendHistory(IEnumerable<TrendSnapshotPoint> trendValues)
        {
            var ordered = trendValues
                .OrderBy(item => item.Time)
                .ToArray();

            lock (_trendSeriesLock)
            {
                _trendSeries.Clear();
                foreach (var item in ordered)
                    _trendSeries[item.Time] = item.Value;
                _trendSeriesVersion++;
            }
        }

        /// <summary>
        /// Invalid inputs are ignored. A value within 0.0001 of the stored one at the same minute
        /// leaves the version unchanged, so the compressed cache stays valid.
        /// </summary>
        public void UpsertTrendPoint(DateTime time, double value)
        {
            if (time == DateTime.MinValue || double.IsNaN(value) || double.IsInfinity(value) || value == double.MinValue)
                return;

            lock (_trendSeriesLock)
            {
                if (_trendSeries.TryGetValue(time, out var existing) &&
                    Math.Abs(existing - value) <= 0.0001)
                {
                    return;
                }

                _trendSeries[time] = value;
                _trendSeriesVersion++;
            }
        }

        /// <summary>
        /// Changes only the value at the newest time and never adds a point. It does nothing on an
        /// empty series or when the change is within 0.0001.
        /// </summary>
        public void UpdateLastTrendPoint(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value == double.MinValue)
                return;

            lock (_trendSeriesLock)
            {
                if (_trendSeries.Count == 0)
                    return;

                var lastTime = _trendSeries.Last().Key;
                if (Math.Abs(_trendSeries[lastTime] - value) <= 0.0001)
                    return;

                _trendSeries[lastTime] = value;
                _trendSeriesVersion++;
            }
        }

        /// <summary>
        /// Returns the cached array when the series version, the normalized target and the
        /// reference all match. Otherwise it compresses a copy of the series outside the lock, so
        /// other series updates are not blocked during compression. The result is cached only if
        /// the version did not move during compression; if it did, the result is returned uncached
        /// and the next call recomputes.
        /// </summary>
        public double[] GetCompressedTrendValues(double referenceValue, int targetPointCount)
        {
            targetPointCount = NormalizeTrendTargetPointCount(targetPointCount);
            TrendSnapshotPoint[] trendValues;
            int trendValuesVersion;
            lock (_trendSeriesLock)
            {
                if (_cachedTrendSeriesVersion == _trendSeriesVersion &&
                    _cachedTrendTargetPointCount == targetPointCount &&
                    SameReferenceValue(_cachedTrendReferenceValue, referenceValue))
                {
                    return _cachedTrendValues;
                }

                trendValuesVersion = _trendSeriesVersion;
                trendValues = _trendSeries
                    .Select(item => new TrendSnapshotPoint(item.Key, item.Value))
                    .ToArray();
            }

            var result = BuildTrendSparklineValues(Security, trendValues, referenceValue, targetPointCount);
            lock (_trendSeriesLock)
            {
                if (trendValuesVersion == _trendSeriesVersion)
                {
                    _cachedTrendSeriesVersion = trendValuesVersion;
                    _cachedTrendTargetPointCount = targetPointCount;
                    _cachedTrendReferenceValue = referenceValue;
                    _cachedTrendValues = result;
                    return _cachedTrendValues;
                }
            }

            return result;
        }

        public bool TryGetLastTrendTime(out DateTime lastTime)
        {
            lock (_trendSeriesLock)
            {
                if (_trendSeries.Count == 0)
                {
                    lastTime = default;
                    return false;
                }

                lastTime = _trendSeries.Last().Key;
                return true;
            }
        }

        /// <summary>
        /// Shows only the raw code, with placeholder center columns for the given slots. It sets
        /// IsLoaded itself, so the row is treated as fetched.
        /// </summary>
        public void SetPlaceholder(IReadOnlyList<SecurityListFieldSlot> slots)
        {
            var placeholder = SecurityRowDisplay.Placeholder(Security.Code.ToString());
            placeholder.CenterFields = SecurityListCenterFieldDisplayList.Placeholder(slots);
            Display = placeholder;
            IsLoaded = true;
        }
    }
}
