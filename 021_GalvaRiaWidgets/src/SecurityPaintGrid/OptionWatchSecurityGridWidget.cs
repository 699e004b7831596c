/*
 * Shows option unusual-activity events from the shared OptionWatchDataManager in a paged
 * SecurityPaintGrid. Push callbacks, filter changes, sort clicks and framework data requests all
 * lead to RebuildAllAsync. It filters and sorts the full list, fetches realtime quotes for the
 * visible slice into _optionQuoteCache, then publishes _allModels. RebuildWindow then cuts the
 * visible rows from that list and restores selection by event timestamp. A version counter drops
 * results from rebuilds that a newer one has overtaken. Interlocked flags let only one
 * filter-backfill loop and one quote refresh run at a time, and StartDataFeed/StopDataFeed add and
 * remove the push subscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.WatchAssist;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 期权异动关注清单 Grid 实现（走 SecurityPaintGrid 框架）。
/// 数据源：OptionWatchDataManager 阈值筛选后的列表。
/// 前向分页：OptionWatchDataManager.RequestDataForward(count)。
/// 合约列（最新价/涨跌幅等）：走 RequestRealtimeV2 拉取可见行，缓存在 _optionQuoteCache 中。
/// </summary>
public class OptionWatchSecurityGridWidget : SecurityPaintGridBaseWidget, IOptionWatchGridInterface
{
    /// <summary>
    /// Number of records asked for in each forward request while backfilling a sparse filter
    /// result.
    /// </summary>
    private const int FilterBackfillBatchCount = 5000;
    /// <summary>
    /// Caps one backfill run at 100 rounds, so at most 100 × 5000 = 500000 records are requested
    /// before it stops.
    /// </summary>
    private const int FilterBackfillMaxIterations = 100;

    /// <summary>
    /// Singleton taken in the constructor; it is the source of the threshold-filtered events, push
    /// batches and forward paging.
    /// </summary>
    private readonly OptionWatchDataManager _dataManager;
    private readonly IQuoteDataCore _quoteCore;
    /// <summary>
    /// Realtime quote fields per security, filled only with securities missing from it and read
    /// second, after the model's own value. It is cleared only after a successful background quote
    /// refresh, so entries otherwise persist across rebuilds.
    /// </summary>
    private readonly Dictionary<Security, Dictionary<QuoteField, object>> _optionQuoteCache;
    private readonly GalvaRiaEmptyStatePanel _emptyStateHost;

    /// <summary>
    /// The base content that was wrapped; null when the base Content was not a Control, in which
    /// case the empty-state panel is never placed in the visual tree.
    /// </summary>
    private Control? _gridHost;
    /// <summary>
    /// Non-null means subscribed; the same delegate instance is kept so RemoveSubscriber receives
    /// the reference that AddSubscriber got.
    /// </summary>
    private Action<IReadOnlyDictionary<long, OptionWatchAssistItemModel>>? _subscriber;
    /// <summary>
    /// Full filtered and sorted list; RebuildAllAsync replaces it only if its version is still the
    /// latest.
    /// </summary>
    private List<OptionWatchAssistItemModel> _allModels;
    /// <summary>
    /// Models currently on screen, indexed like grid rows, used to turn selected row indexes into
    /// event timestamps.
    /// </summary>
    private List<OptionWatchAssistItemModel> _visibleModels;
    /// <summary>
    /// Last known selection as event timestamps, kept because rows shift position between rebuilds
    /// while timestamps identify the same event.
    /// </summary>
    private List<long> _selectedEventTimestamps;
    /// <summary>
    /// Incremented at the start of every RebuildAllAsync; async work saves it and abandons its
    /// result when it has changed.
    /// </summary>
    private int _rebuildVersion;
    /// <summary>
    /// 0/1 flag set by compare-exchange so only one backfill loop runs.
    /// </summary>
    private int _filterBackfillRunning;
    /// <summary>
    /// Set when a backfill is requested while one runs; the finished run replays it once.
    /// </summary>
    private int _filterBackfillPending;
    /// <summary>
    /// 0/1 flag for the background quote refresh; requests arriving while one runs are dropped, not
    /// queued.
    /// </summary>
    private int _quoteRefreshRunning;
    /// <summary>
    /// Prevents a second forward page request while one is in flight.
    /// </summary>
    private bool _forwardLoading;

    /// <summary>
    /// Sorting on any of these is refused: OnColumnSorted resets the sort to timestamp descending
    /// and SortModels also ignores them.
    /// </summary>
    private static readonly HashSet<QuoteField> _forbidSortFields = new()
    {
        QuoteFields.latest,       // 合约价格
        QuoteFields.bid_price_1,  // 合约买价
        QuoteFields.ask_price_1,  // 合约卖价
        QuoteFields.position,     // 合约持仓
        QuoteFields.implied_volatility, // 隐含波动率字段不做排序
        QuoteFields.option_expire_day , // 剩余日
    };

    /// <summary>期权合约额外要跑 RequestRealtimeV2 的字段（action_feed 没有这些）。</summary>
    private static readonly List<QuoteField> _optionQuoteColumns = new()
    {
        QuoteFields.latest,
        QuoteFields.bid_price_1,
        QuoteFields.ask_price_1,
        QuoteFields.position,
        QuoteFields.implied_volatility,
        QuoteFields.prev_close,
        QuoteFields.pre_settlement,
        QuoteFields.open,
    };

    protected override bool SupportsActiveScrollSnapshotFromCachedOrder => false;

    /// <summary>筛选条件变化后重建列表（参数表示是否刷新行情字段）。</summary>
    public Func<bool, Task>? FilterDataHandler { get; set; }
    /// <summary>
    /// Extra predicate applied after the manager's threshold filter, both in full rebuilds and when
    /// checking pushed batches; a throwing predicate counts as no match.
    /// </summary>
    public Func<OptionWatchAssistItemModel, bool>? IsFeedFilterFunc { get; set; }
    /// <summary>
    /// Called with the field and order that will actually be used, after a refused field has been
    /// reset; the returned task is not awaited.
    /// </summary>
    public Func<QuoteField, SortOrder, Task>? ColumnFieldSortedHandler { get; set; }
    /// <summary>窗口不在顶部时收到新推送数据，通知外部显示「点击刷新」提示。</summary>
    public Action? NewDataArrivedHandler { get; set; }
    /// <summary>点击「刷新」按钮时调用（先重置再前向分页请求最新数据）。</summary>
    public Func<Task>? ResumeRefreshHandler { get; set; }

    /// <summary>
    /// Sets up state, makes timestamp descending the default sort, wires the handlers, and wraps
    /// the base content with the empty-state overlay.
    /// </summary>
    public OptionWatchSecurityGridWidget()
    {
        _dataManager = OptionWatchDataManager.GetInstance();
        _quoteCore   = ServiceLocator.GetService<IQuoteDataCore>();
        _optionQuoteCache = new();
        _emptyStateHost = new GalvaRiaEmptyStatePanel("暂无符合筛选条件的期权异动");
        _emptyStateHost.IsVisible = false;
        _allModels            = new();
        _visibleModels        = new();
        _selectedEventTimestamps = new();

        DisplayName = "期权异动";
        SetBoardType(board_type.option_watch_type);

        // 核心需求：进入窗口后必须按 timestamp 降序主排列（最新触发在最上方）。
        SetDefaultFields(QuoteFields.TimeStamp, SortOrder.Descending);
        // The bool passes through as refreshQuotes; true also starts a background quote refresh
        // and, after the rebuild, a filter backfill check.
        FilterDataHandler = refresh => RebuildAllAsync(refresh, "filter-data-handler");
        ResumeRefreshHandler = ResumeAndRebuildAsync;
        // Runs after the base constructor, so it wraps the content the base class already created.
        InitializeEmptyStateChrome();
    }

    /// <summary>
    /// 在基类 Content 外层包一层 Grid，用于显示空状态视图。
    /// </summary>
    private void InitializeEmptyStateChrome()
    {
        _emptyStateHost.BindBackgroundBrush("Brush.SurfaceSecondary");

        // If the base content is not a Control, nothing is wrapped and only the panel's own
        // visibility changes.
        var originalContent = Content as Control;
        if (originalContent is null)
        {
            return;
        }

        _gridHost = originalContent;
        var emptyStateOverlayHost = new FxGrid();
        // Content is cleared first because an Avalonia control can have only one parent, so it
        // must be detached before being added to the new grid.
        Content = null;
        emptyStateOverlayHost.Children.Add(originalContent);
        // Added after the grid content so it sits above it in the same cell.
        emptyStateOverlayHost.Children.Add(_emptyStateHost);
        Content = emptyStateOverlayHost;
    }

    /// <summary>
    /// 根据当前数据量切换空状态显示；如果变成空，会顺便清空网格残留的悬停状态。
    /// </summary>
    private void ApplyEmptyStatePresentation(bool showEmptyState)
    {
        // Visibility of controls must be set on the UI thread, so calls from other threads are
        // reposted there with the same flag.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyEmptyStatePresentation(showEmptyState));
            return;
        }

        if (showEmptyState)
        {
            // Hover state is dropped before the grid is hidden, so no stale highlight remains when
            // rows come back.
            DismissPointerHoverState();
        }

        _emptyStateHost.IsVisible = showEmptyState;
        if (_gridHost is not null)
        {
            _gridHost.IsVisible = !showEmptyState;
        }
    }

    #region 生命周期

    public override void StartDataFeed()
    {
        // EnsureSubscribed is idempotent, so repeated starts register the callback only once.
        EnsureSubscribed();
        base.StartDataFeed();
    }

    public override void StopDataFeed()
    {
        Unsubscribe();
        base.StopDataFeed();
    }

    /// <summary>
    /// The early return keeps a second start from registering a duplicate subscriber.
    /// </summary>
    private void EnsureSubscribed()
    {
        if (_subscriber != null) return;
        _subscriber = OnDataChanged;
        _dataManager.AddSubscriber(_subscriber);
    }

    private void Unsubscribe()
    {
        if (_subscriber == null) return;
        _dataManager.RemoveSubscriber(_subscriber);
        _subscriber = null;
    }

    /// <summary>
    /// 订阅回调：added 是本批新增/刷新条目 ts → model。
    /// 位于顶部时直接重建，否则通知外部有新数据。
    /// </summary>
    private void OnDataChanged(IReadOnlyDictionary<long, OptionWatchAssistItemModel> added)
    {
        // The callback may come from any thread; the filter check and reading OrderBegin happen on
        // the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            // A null or empty batch counts as matching, so it still causes a rebuild or a notice.
            if (!HasAddedItemMatchedCurrentFilter(added))
            {
                return;
            }

            // At the top a rebuild can show new rows without moving the user's view; when scrolled
            // down the user is only told that new data exists.
            if (_dataProvider.OrderBegin == 0)
            {
                _ = RebuildAllAsync(false, "push-top");
            }
            else
            {
                NewDataArrivedHandler?.Invoke();
            }
        });
    }

    /// <summary>
    /// 恢复刷新：
    ///   1. OrderBegin 复位到 0 并把滚动条滚回顶部
    ///   2. 前向分页请求 200 条
    ///   3. 重建
    /// </summary>
    private async Task ResumeAndRebuildAsync()
    {
        // Reset before the rebuild so its visible-slice quote request targets the top rows.
        _dataProvider.OrderBegin = 0;
        SetScrollbarValue(0);
        await _dataManager.RequestDataForward(200);
        await RebuildAllAsync(false, "resume-new-data");
    }

    #endregion

    #region 滚动

    /// <summary>
    /// Preview frames are served by slicing the already sorted _allModels, with the current
    /// selection captured first so it can be restored at the new offset.
    /// </summary>
    protected override bool TryHandleScrollPreviewFrame(int orderBegin)
    {
        RebuildWindow(CaptureSelectedEventTimestamps());
        return true;
    }

    /// <summary>
    /// 框架请求数据时回调；用于前向分页触发。
    /// </summary>
    protected override void RaiseComponentRequestSecurities(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
    {
        // Scrolling only reslices the loaded list; any other request source runs a full filter,
        // sort and quote rebuild.
        if (source == SecuritiesRequestSource.ScrollBarChanged)
        {
            // 滚动条变化：只移动已有窗口，接近底部时再前向分页。
            Dispatcher.UIThread.Post(() =>
            {
                // Null makes RebuildWindow capture the selection itself at this moment.
                RebuildWindow(null);
                TryForwardPaging();
                _ = RefreshVisibleQuotesAsync();
            });
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            _ = RebuildAllAsync(refreshQuotes: false, reason: $"request:{source}");
        });
    }

    /// <summary>
    /// Fetches quotes for rows that scrolled into view and redraws, unless all of them are already
    /// cached.
    /// </summary>
    private async Task RefreshVisibleQuotesAsync()
    {
        try
        {
            var visible = ResolveQuoteRequestSecurities(_allModels, visibleOnly: true);
            if (visible.All(_optionQuoteCache.ContainsKey)) return;
            // If a full rebuild starts during the fetch, this redraw is skipped and that rebuild
            // draws instead.
            int version = _rebuildVersion;
            await EnsureOptionQuotesAsync(visible);
            if (version != _rebuildVersion) return;
            RebuildWindow(null);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchSecurityGridWidget] 取可见行行情失败: {ex}");
        }
    }

    /// <summary>
    /// Pages forward when the window's end is within one page of the last loaded row. Example: 500
    /// loaded, RowCount 20, OrderBegin 465 gives end 485 ≥ 480 and pages; OrderBegin 450 gives end
    /// 470 and does not.
    /// </summary>
    private void TryForwardPaging()
    {
        if (_forwardLoading) return;
        if (!_dataManager.IsCanRequestForward) return;

        int total = _allModels.Count;
        int begin = _dataProvider.OrderBegin;
        int end = begin + System.Math.Max(1, _dataProvider.RowCount);
        if (end >= total - System.Math.Max(1, _dataProvider.RowCount))
        {
            _ = ForwardThenRebuildAsync();
        }
    }

    private async Task ForwardThenRebuildAsync()
    {
        // Checked again here because a posted call may run after another one has already started
        // loading.
        if (_forwardLoading) return;
        _forwardLoading = true;
        try
        {
            await _dataManager.RequestDataForward(200);
            await RebuildAllAsync(false, "forward-page");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchSecurityGridWidget] 前向分页失败: {ex}");
        }
        finally
        {
            _forwardLoading = false;
        }
    }

    #endregion

    #region 数据构建

    /// <summary>
    /// Full rebuild: filter, sort, fetch visible quotes, then publish the list, update total and
    /// scrollbar, toggle empty state and draw the window. Errors are logged and the previous list
    /// stays on screen.
    /// </summary>
    private async Task RebuildAllAsync(bool refreshQuotes = false, string reason = "direct")
    {
        // Taken before any await so a rebuild started later always has a higher number.
        int version = ++_rebuildVersion;
        int backfillTargetCount = 0;
        try
        {
            if (refreshQuotes)
            {
                // Fire-and-forget; if the refresh updates anything it clears the cache and posts
                // its own rebuild.
                QueueQuoteRefresh();
            }

            // 1) 全量过滤 + 排序
            var models = BuildFilteredModels();
            backfillTargetCount = CalculateFilterBackfillTargetCount();
            models = SortModels(models);
            // Captured before the await, since the framework may clear the grid's selection before
            // this rebuild resumes.
            var selectedEventTimestamps = CaptureSelectedEventTimestamps();

            // 2) 取当前可见行情
            var reqSecurities = ResolveQuoteRequestSecurities(models, visibleOnly: true);
            await EnsureOptionQuotesAsync(reqSecurities);

            // A newer rebuild started during the quote fetch, so this result is discarded.
            if (version != _rebuildVersion) return;

            _allModels = models;
            CachedFullSecurityList = _allModels.Select(m => m.Security).ToList();
            _dataProvider.TotalCount = _allModels.Count;
            SetScrollbarMaxValue(_allModels.Count);
            ApplyEmptyStatePresentation(_allModels.Count == 0);

            RebuildWindow(selectedEventTimestamps);
            if (refreshQuotes)
            {
                // Backfill is only considered on the refreshQuotes path and compares the
                // unwindowed filtered count with the target.
                QueueFilterBackfillIfNeeded(models.Count, backfillTargetCount, version);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchSecurityGridWidget] 重建失败: reason={reason}, version={version}, ex={ex}");
        }
    }

    #region 表头排序（带 timestamp 降序）

    /// <summary>
    /// A refused field is replaced by timestamp descending before external code is notified and the
    /// list rebuilt.
    /// </summary>
    protected override void OnColumnSorted(QuoteField field, SortOrder order)
    {
        if (field != null && _forbidSortFields.Contains(field))
        {
            _dataProvider.SortField = QuoteFields.TimeStamp;
            _dataProvider.SortOrderType = SortOrder.Descending;
        }

        // 通知外部当前排序字段与方向
        ColumnFieldSortedHandler?.Invoke(_dataProvider.SortField, _dataProvider.SortOrderType);

        // 重建列表
        Dispatcher.UIThread.Post(() =>
        {
            _ = RebuildAllAsync(false, "column-sort");
        });
    }
    /// <summary>
    /// 任何用户选中排序字段时都把 timestamp 当作降序的次级 key。
    /// </summary>
    private List<OptionWatchAssistItemModel> SortModels(List<OptionWatchAssistItemModel> models)
    {
        var field = this.SortField;
        // Anything other than explicit Ascending sorts descending.
        bool desc = _dataProvider.SortOrderType != SortOrder.Ascending;

        // SortField 为 null / zero / 禁止排序字段时都走 ts 降序。
        if (field == null || field.Equals(QuoteFields.zero) || _forbidSortFields.Contains(field))
        {
            // In this fallback the chosen order is ignored and the newest event is always first.
            return models.OrderByDescending(m => m.Timestamp).ToList();
        }

        // 用户选中 ts 排序时直接按 ts 排
        if (field.Equals(QuoteFields.TimeStamp))
        {
            return desc
                ? models.OrderByDescending(m => m.Timestamp).ToList()
                : models.OrderBy(m => m.Timestamp).ToList();
        }
        // Each sort value is read once per model, so the comparer does no cache lookups.
        var tagged = models.Select(m => (m, v: GetSortValue(m, field))).ToList();
        tagged.Sort((a, b) =>
        {
            bool aNull = a.v == null;
            bool bNull = b.v == null;
            // Missing values go last in both directions; two missing values compare equal.
            if (aNull || bNull)
            {
                if (aNull != bNull) return aNull ? 1 : -1;
                return 0;
            }

            int cmp = a.v!.CompareTo(b.v);
            // Only the value comparison is reversed for descending, so nulls stay at the end and
            // the timestamp tie-break stays newest first.
            if (desc) cmp = -cmp;
            if (cmp != 0) return cmp;
            // Equal values order newest event first, which gives a fixed order even though
            // List.Sort is not stable.
            return b.m.Timestamp.CompareTo(a.m.Timestamp);
        });
        return tagged.Select(x => x.m).ToList();
    }

    private int CalculateFilterBackfillTargetCount()
    {
        // Two pages of rows; with RowCount 0 this is 2, with RowCount 25 it is 50.
        return System.Math.Max(1, _dataProvider.RowCount) * 2;
    }

    private void QueueFilterBackfillIfNeeded(int filteredCount, int targetCount, int version)
    {
        // Nothing to do when enough rows matched, the manager cannot page forward, or it holds no
        // data at all.
        if (filteredCount >= targetCount || !_dataManager.IsCanRequestForward || _dataManager.AllOptionWatchDataCacheDic.Count == 0)
        {
            return;
        }

        // Another run is active, so mark a pending request and let that run replay it when it
        // ends.
        if (Interlocked.CompareExchange(ref _filterBackfillRunning, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _filterBackfillPending, 1);
            return;
        }

        _ = RunFilterBackfillAsync(version, targetCount);
    }

    /// <summary>
    /// Pages forward in large batches until the filtered count reaches the target, the version
    /// changes, paging stops, a batch comes back empty or the round cap is hit.
    /// </summary>
    private async Task RunFilterBackfillAsync(int version, int targetCount)
    {
        int iterations = 0;
        // Filtered counts are always computed on the UI thread, which is where the filter
        // predicate and sorted lists are otherwise read.
        int filteredCount = await GetFilteredModelCountOnUiAsync();
        try
        {
            while (version == _rebuildVersion &&
                   _dataManager.IsCanRequestForward &&
                   _dataManager.AllOptionWatchDataCacheDic.Count > 0 &&
                   filteredCount < targetCount &&
                   iterations < FilterBackfillMaxIterations)
            {
                var fetched = await _dataManager.RequestDataForward(FilterBackfillBatchCount);
                // An empty batch ends the loop even if the manager still reports that it can page
                // forward.
                if (fetched.Count == 0)
                {
                    break;
                }

                iterations++;
                filteredCount = await GetFilteredModelCountOnUiAsync();
            }

            // One rebuild after all rounds, not one per round; it passes false so it cannot queue
            // another backfill itself.
            if (iterations > 0 && version == _rebuildVersion)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _ = RebuildAllAsync(false, "filter-backfill");
                });
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchSecurityGridWidget] 筛选后台补拉失败: {ex}");
        }
        finally
        {
            Interlocked.Exchange(ref _filterBackfillRunning, 0);
            // A pending request is replayed with the then-current version and filter, not the
            // values of this run.
            if (Interlocked.Exchange(ref _filterBackfillPending, 0) == 1)
            {
                Dispatcher.UIThread.Post(QueueCurrentFilterBackfillIfNeeded);
            }
        }
    }

    private void QueueCurrentFilterBackfillIfNeeded()
    {
        var version = _rebuildVersion;
        var targetCount = CalculateFilterBackfillTargetCount();
        var filteredCount = BuildFilteredModels().Count;
        QueueFilterBackfillIfNeeded(filteredCount, targetCount, version);
    }

    /// <summary>
    /// Runs the filter directly when already on the UI thread and otherwise waits for the UI thread
    /// to compute it.
    /// </summary>
    private async Task<int> GetFilteredModelCountOnUiAsync()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            return BuildFilteredModels().Count;
        }

        return await Dispatcher.UIThread.InvokeAsync(() => BuildFilteredModels().Count);
    }

    private void QueueQuoteRefresh()
    {
        if (Interlocked.CompareExchange(ref _quoteRefreshRunning, 1, 0) != 0)
        {
            return;
        }

        _ = RefreshQuotesThenRebuildAsync();
    }

    private async Task RefreshQuotesThenRebuildAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // False means no fields changed, so the cache is kept and no rebuild is posted.
            var updated = await _dataManager.UpdateRealQuoteFieldsAsync();
            if (!updated)
            {
                return;
            }

            // The cache is cleared before the rebuild is posted, so that rebuild fetches fresh
            // quotes for the visible rows.
            await Dispatcher.UIThread.InvokeAsync(() => _optionQuoteCache.Clear());
            Dispatcher.UIThread.Post(() =>
            {
                _ = RebuildAllAsync(false, "quote-refresh");
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchSecurityGridWidget] 后台刷新行情字段失败: elapsedMs={stopwatch.ElapsedMilliseconds}, ex={ex}");
        }
        finally
        {
            Interlocked.Exchange(ref _quoteRefreshRunning, 0);
        }
    }

    /// <summary>
    /// 筛选条件：数据管理器的阈值筛选结果，再套用 IsFeedFilterFunc。
    /// </summary>
    private List<OptionWatchAssistItemModel> BuildFilteredModels()
    {
        // Threshold filtering is done by the manager; only the optional predicate is applied here.
        List<OptionWatchAssistItemModel> source = _dataManager.GetThresholdFilteredModels();

        var filter = IsFeedFilterFunc;
        if (filter != null)
        {
            source = source.Where(m => SafeFilter(filter, m)).ToList();
        }
        return source;
    }

    /// <summary>
    /// True when at least one added model passes the detection threshold and the current predicate;
    /// models below the threshold are skipped.
    /// </summary>
    private bool HasAddedItemMatchedCurrentFilter(IReadOnlyDictionary<long, OptionWatchAssistItemModel>? added)
    {
        if (added == null || added.Count == 0)
        {
            return true;
        }

        var filter = IsFeedFilterFunc;
        foreach (var model in added.Values)
        {
            if (!_dataManager.PassesDetectionThreshold(model))
            {
                continue;
            }

            if (filter == null || SafeFilter(filter, model))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the same lookup order as BuildFieldsDic: model field, then quote cache, then the
    /// model's QuoteFieldsDic; a value that is not IComparable counts as missing and sorts last.
    /// </summary>
    private IComparable? GetSortValue(OptionWatchAssistItemModel model, QuoteField field)
    {
        var v = model.GetFieldValue(field);
        if (v == null
            && _optionQuoteCache.TryGetValue(model.Security, out var qs)
            && qs != null
            && qs.TryGetValue(field, out var qv))
        {
            v = qv;
        }
        if (v == null && model.QuoteFieldsDic.TryGetValue(field, out var dv))
        {
            v = dv;
        }
        return v as IComparable;
    }

    /// <summary>
    /// Clamps OrderBegin so the window never runs past the end. Example: 100 rows, RowCount 20,
    /// OrderBegin 95 gives end 80, so begin 80 and 20 rows; with 10 rows, begin 0 and 10 rows.
    /// </summary>
    private void RebuildWindow(IReadOnlyList<long>? selectedEventTimestamps = null)
    {
        selectedEventTimestamps ??= CaptureSelectedEventTimestamps();

        var columns = _dataProvider.HeaderOrderedColumns;
        // Without header columns no cells can be built, so the window is left as it is.
        if (columns == null || columns.Count == 0)
        {
            return;
        }

        int total = _allModels.Count;
        // A RowCount of 0 shows the whole list.
        int rowCount = _dataProvider.RowCount > 0 ? _dataProvider.RowCount : total;
        int end = Math.Max(0, total - Math.Max(1, rowCount));
        int begin = Math.Clamp(_dataProvider.OrderBegin, 0, end);

        // The scrollbar is moved only when clamping changed the offset.
        if (_dataProvider.OrderBegin != begin)
        {
            _dataProvider.OrderBegin = begin;
            SetScrollbarValue(begin);
        }

        int take = Math.Min(rowCount, Math.Max(0, total - begin));
        var securities = new List<Security>(take);
        var rows = new List<ConcurrentDictionary<uint, CellDataModel>>(take);
        var visibleModels = new List<OptionWatchAssistItemModel>(take);

        for (int i = 0; i < take; i++)
        {
            var model = _allModels[begin + i];
            visibleModels.Add(model);
            securities.Add(model.Security);
            rows.Add(BuildRow(model, columns));
        }

        _visibleModels = visibleModels;
        SetDisplayedDataOrderAndAliases(securities);
        _dataProvider.RowDataByIndex = rows;
        _dataProvider.IsScrollPreviewMode = false;

        // Selection is restored without its own replot so the grid is redrawn once, below.
        RestoreSelectionByEventTimestamps(selectedEventTimestamps, needReplot: false);
        ReplotDataGrid();
    }

    /// <summary>
    /// 捕获当前选择中的事件指纹。
    /// 框架可能先取消 Avalonia 的行选择，再异步触发数据重建，因此不能等重建时再读 SelectedRowIndexes。
    /// </summary>
    private List<long> CaptureSelectedEventTimestamps()
    {
        // With no selected rows but selected securities still present, the stored timestamps are
        // kept; the selection may lie outside the window.
        if (_dataProvider.SelectedRowIndexes.Count <= 0)
        {
            if (_dataProvider.SelectedSecurities.Count <= 0)
            {
                _selectedEventTimestamps.Clear();
            }

            return _selectedEventTimestamps.ToList();
        }

        if (_visibleModels.Count <= 0)
        {
            return _selectedEventTimestamps.ToList();
        }

        var timestamps = new List<long>();
        foreach (var rowIndex in _dataProvider.SelectedRowIndexes.OrderBy(i => i))
        {
            // Indexes outside the current window are skipped.
            if (rowIndex < 0 || rowIndex >= _visibleModels.Count)
            {
                continue;
            }

            timestamps.Add(_visibleModels[rowIndex].Timestamp);
        }

        // The stored list is only replaced when something was found; an empty result is still
        // returned and clears the selection on restore.
        if (timestamps.Count > 0)
        {
            _selectedEventTimestamps = timestamps;
        }

        return timestamps;
    }

    /// <summary>
    /// Finds each timestamp in the full list, keeps its security as selected even when off-screen,
    /// and selects a row only when it falls inside the window. Timestamps no longer in the list are
    /// dropped.
    /// </summary>
    private void RestoreSelectionByEventTimestamps(
        IReadOnlyList<long>? selectedEventTimestamps,
        bool needReplot = true)
    {
        if (selectedEventTimestamps == null || selectedEventTimestamps.Count == 0)
        {
            _selectedEventTimestamps.Clear();
            SyncSelectionState(Array.Empty<int>(), Array.Empty<Security>(), needReplot);
            return;
        }

        int begin = _dataProvider.OrderBegin;
        var selectedRowIndexes = new List<int>();
        var selectedSecurities = new List<Security>();
        var retainedTimestamps = new List<long>();

        foreach (var timestamp in selectedEventTimestamps)
        {
            // Linear search per timestamp; if several events share a timestamp, the first one in
            // sort order wins.
            var matchedAllIndex = _allModels.FindIndex(model => model.Timestamp == timestamp);
            if (matchedAllIndex < 0)
            {
                continue;
            }

            var model = _allModels[matchedAllIndex];
            selectedSecurities.Add(model.Security);
            retainedTimestamps.Add(timestamp);

            var windowIndex = matchedAllIndex - begin;
            var rowCount = _dataProvider.RowCount > 0 ? _dataProvider.RowCount : _visibleModels.Count;
            if (windowIndex >= 0 && windowIndex < rowCount)
            {
                selectedRowIndexes.Add(windowIndex);
            }
        }

        _selectedEventTimestamps = retainedTimestamps;
        SyncSelectionState(selectedRowIndexes, selectedSecurities, needReplot);
    }

    /// <summary>
    /// One cell per column, keyed by field ID; columns without a definition are left out of the
    /// row.
    /// </summary>
    private ConcurrentDictionary<uint, CellDataModel> BuildRow(
        OptionWatchAssistItemModel model,
        List<QuoteField> columns)
    {
        var fieldsDic = BuildFieldsDic(model, columns);

        var row = new ConcurrentDictionary<uint, CellDataModel>();
        foreach (var field in columns)
        {
            if (!_dataProvider.ColumnDefinitions.TryGetValue(field, out var definition))
            {
                continue;
            }

            var cell = new CellDataModel(field, model.Security);
            var storedBrushKey = ResolveUnusualForegroundBrushKey(model, field, fieldsDic);
            UpdateCellData(model.Security, cell, field, fieldsDic, definition, storedBrushKey);
            row[field.FieldID] = cell;
        }
        return row;
    }

    /// <summary>
    /// Event highlight applies only to the name and unusual-type columns, and to rise percentage
    /// when it parses as nonzero under the current culture. Example: "0" gives no brush, "-1.5"
    /// gives the model's brush.
    /// </summary>
    private static string ResolveUnusualForegroundBrushKey(
        OptionWatchAssistItemModel model,
        QuoteField field,
        IReadOnlyDictionary<QuoteField, object?> fieldsDic)
    {
        var brushKey = model.BrushKey;
        if (string.IsNullOrEmpty(brushKey))
        {
            return string.Empty;
        }

        if (field.Equals(QuoteFields.security_name) || field.Equals(QuoteFields.unusual_type))
        {
            return brushKey;
        }

        if (field.Equals(QuoteFields.rise_percentage) &&
            fieldsDic.TryGetValue(field, out var risePercentage) &&
            double.TryParse(risePercentage?.ToString(), out var risePercentageValue) &&
            risePercentageValue != 0)
        {
            return brushKey;
        }

        return string.Empty;
    }

    /// <summary>
    /// Fields with no value from any source are left out, so cells for them get no entry.
    /// </summary>
    private Dictionary<QuoteField, object> BuildFieldsDic(OptionWatchAssistItemModel model, List<QuoteField> columns)
    {
        var fieldsDic = new Dictionary<QuoteField, object>();
        _optionQuoteCache.TryGetValue(model.Security, out var quoteFields);

        foreach (var field in columns)
        {
            object? value = model.GetFieldValue(field); // 1) 先从模型自身取
            if (value == null
                && quoteFields != null
                && quoteFields.TryGetValue(field, out var qv))
            {
                value = qv; // 2) 再从 RequestRealtimeV2 缓存
            }
            if (value == null && model.QuoteFieldsDic.TryGetValue(field, out var dv))
            {
                value = dv; // 3) 兜底
            }
            if (value != null)
            {
                fieldsDic[field] = value;
            }
        }

        return fieldsDic;
    }
    #endregion

    #region 行情

    /// <summary>
    /// Distinct because several events in the slice can belong to the same security; an offset past
    /// the list restarts at the first page.
    /// </summary>
    private List<Security> ResolveQuoteRequestSecurities(List<OptionWatchAssistItemModel> models, bool visibleOnly)
    {
        if (!visibleOnly)
        {
            return models.Select(m => m.Security).Distinct().ToList();
        }

        int begin = Math.Max(0, _dataProvider.OrderBegin);
        int rowCount = Math.Max(1, _dataProvider.RowCount);
        if (begin >= models.Count) begin = 0;
        return models.Skip(begin).Take(rowCount).Select(m => m.Security).Distinct().ToList();
    }

    /// <summary>
    /// Requests only securities not yet cached; a failure is logged and leaves the cache unchanged,
    /// so the rebuild continues with those values missing.
    /// </summary>
    private async Task EnsureOptionQuotesAsync(List<Security> securities)
    {
        var missing = securities.Where(s => !_optionQuoteCache.ContainsKey(s)).ToList();
        if (missing.Count == 0) return;

        try
        {
            var response = await _quoteCore.RequestRealtimeV2(missing, _optionQuoteColumns);
            var data = response.data;
            if (data.Count > 0)
            {
                foreach (var kv in data)
                {
                    _optionQuoteCache[kv.Key] = kv.Value;
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchSecurityGridWidget] 取合约行情失败: {ex}");
        }
    }
    #endregion

    #region 工具

    /// <summary>
    /// Any exception from the predicate counts as a non-match, so one bad model cannot break a
    /// rebuild or a push check.
    /// </summary>
    private static bool SafeFilter(
        Func<OptionWatchAssistItemModel, bool> filter,
        OptionWatchAssistItemModel model)
    {
        try { return filter(model); }
        catch { return false; }
    }
    #endregion

    #endregion

    #region 单元格数值格式化

    /// <summary>
    /// 开仓量与涨跌幅使用带正负号的万单位格式，时间戳使用时分秒格式。
    /// </summary>
    protected override void AdjustCellData(
        CellDataModel cellData,
        QuoteField field,
        ref string backGroundColorKey)
    {
        // Open volume and rise percentage use the signed wan format, and the timestamp uses the
        // date-time format; other fields keep the format already set on the cell.
        if (field.Equals(QuoteFields.open_vol)
            || field.Equals(QuoteFields.rise_percentage))
        {
            cellData.CellFormat = CellValueFormat.SignedWan;

        }else  if (field.Equals(QuoteFields.TimeStamp))
        {
            cellData.CellFormat = CellValueFormat.DateTime;

        }
    }

    #endregion
}
