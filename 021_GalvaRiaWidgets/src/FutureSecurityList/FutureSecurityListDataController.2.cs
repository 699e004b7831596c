/*
 * Connects a futures list view model to several kinds of security source: built-in lists fetched
 * per source, remote watch lists behind IWatchListService, and read-only external lists or blocks.
 * Each load replaces _allSecurities, the unfiltered cache. ApplyFilterInternal then projects the
 * cache through the active filter categories into the view model, merging into or replacing the
 * displayed rows, and rebuilds the set of two-character main market codes. Row indexes passed in
 * from the UI address the displayed, filtered list, while move and remove logic works on positions
 * in the full cache. A version counter, bumped by each load or snapshot, lets awaited loads and
 * moves detect that a newer one has started and drop their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Business.WatchList;
using GalvaRia.Interface.WatchList;
using GalvaRia.Interface.Quote;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.FutureSecurityList;

// 期货列表数据控制器，负责连接数据层与 ViewModel 层
internal sealed class FutureSecurityListDataController : IDisposable
{
    /// <summary>
    /// Number of securities requested per page when paging through an external block;
    /// LoadExternalBlockSecuritiesAsync keeps requesting pages until the reported total is reached.
    /// </summary>
    private const int ExternalBlockPageSize = 500;

    private readonly IQuoteDataCore _quoteDataCore;
    private readonly IWatchListService _watchListService;
    /// <summary>
    /// Two-character market codes taken from the currently displayed, filtered securities, rebuilt
    /// on every replace or merge and matched with ordinal, case-sensitive comparison.
    /// </summary>
    private readonly HashSet<string> _filteredMainMarkets = new(StringComparer.Ordinal);
    
    // 所有数据缓存
    private List<Security> _allSecurities = new();
    
    // 当前筛选状态
    private HashSet<FuturesFilterCategory> _activeFilters = new();
    /// <summary>
    /// Source last passed to LoadAsync; external loads leave it unchanged, so it still names the
    /// previous managed source while _isExternalReadOnlySource is true.
    /// </summary>
    private WatchListSource _currentSource = WatchListSource.AllMain;
    /// <summary>
    /// True while an external list or block is shown; remove, add, reorder and external mutations
    /// are refused, and RefreshExternalFilter only works in this mode.
    /// </summary>
    private bool _isExternalReadOnlySource;
    /// <summary>
    /// Incremented by every load, external set, snapshot and clear; async operations capture it
    /// before awaiting and discard their result if it changed meanwhile.
    /// </summary>
    private int _loadVersion;
    
    public FutureSecurityListViewModel ViewModel { get; }
    public WatchListSource CurrentSource => _currentSource;
    public bool IsExternalReadOnlySource => _isExternalReadOnlySource;
    /// <summary>
    /// True only for a non-blank two-character code found among the displayed securities' main
    /// markets, so inputs of any other length fail before the set lookup.
    /// </summary>
    public bool ContainsMainMarket(string? market)
        => !string.IsNullOrWhiteSpace(market)
           && market.Length == 2
           && _filteredMainMarkets.Contains(market);

    // 可见行数：初始给一个默认值，UI 测量完成后通过公开属性更新
    public int VisibleRowCount { get; set; } = 20;

    /// <summary>
    /// Reordering requires the current source to map to a remote watch list type, external mode to
    /// be off, and the service to allow mutating that type.
    /// </summary>
    public bool CanReorderCurrentSource
        => TryGetRemoteWatchListType(_currentSource, out var watchListType)
           && !_isExternalReadOnlySource
           && _watchListService.CanMutate(watchListType);

    /// <summary>
    /// Pinning to top or bottom is also allowed for the custom arbitrage list, which is moved
    /// through its own manager rather than the watch list service.
    /// </summary>
    private bool CanPinCurrentSource
        => _currentSource == WatchListSource.CustomArbitrage || CanReorderCurrentSource;
    
    public FutureSecurityListDataController(IQuoteDataCore quoteDataCore, IWatchListService watchListService)
    {
        _quoteDataCore = quoteDataCore;
        _watchListService = watchListService;
        
        // 初始化 ViewModel
        ViewModel = new FutureSecurityListViewModel(quoteDataCore);
    }
    
    /// <summary>
    /// 按数据源加载自选股列表
    /// </summary>
    public async Task<WatchListQueryResult> LoadAsync(WatchListSource source, HashSet<FuturesFilterCategory> activeFilters)
    {
        // Taking a new version here invalidates any load, move or external block load still
        // awaiting, so only the newest call applies its result.
        var capturedVersion = ++_loadVersion;
        _isExternalReadOnlySource = false;
        _currentSource = source;
        // Marks whether the view model shows a remote watch list, judged by whether the source
        // maps to a watch list type.
        ViewModel.IsWatchListSource = TryGetRemoteWatchListType(source, out _);
        // Filters are copied so later changes to the caller's set do not affect this controller.
        _activeFilters = new HashSet<FuturesFilterCategory>(activeFilters);
        
        // 获取证券列表
        var result = await FetchSecuritiesAsync(source);
        // A newer load started while fetching; return Stale without touching the cache or the
        // display.
        if (capturedVersion != _loadVersion)
        {
            return WatchListQueryResult.Stale();
        }

        if (!result.IsSuccess)
        {
            // On failure the cache and display are emptied and quote subscriptions dropped, so
            // rows from the previous source do not remain.
            _allSecurities.Clear();
            ViewModel.UnsubscribeAll();
            ReplaceFilteredSecurities(Array.Empty<Security>());
            return result;
        }

        var securities = result.Securities.ToList();
        // An empty success is shown the same way as a failure, but the success result is still
        // returned to the caller.
        if (securities.Count == 0)
        {
            _allSecurities.Clear();
            ViewModel.UnsubscribeAll();
            ReplaceFilteredSecurities(Array.Empty<Security>());
            return result;
        }
        
        _allSecurities = securities;
        
        // 应用筛选并设置到 ViewModel
        ApplyFilterInternal(_activeFilters);
        return result;
    }
    
    /// <summary>
    /// 应用筛选条件
    /// </summary>
    public void ApplyFilter(HashSet<FuturesFilterCategory> activeFilters)
    {
        _activeFilters = new HashSet<FuturesFilterCategory>(activeFilters);
        
        // With nothing cached the display is left as is; the stored filters are still used by
        // later snapshots and mutations.
        if (_allSecurities.Count == 0)
        {
            return;
        }
        
        ApplyFilterInternal(_activeFilters);
    }

    /// <summary>
    /// index is a row in the displayed, filtered list. Remote watch lists remove through the
    /// service and take its returned list as the new cache; other sources remove the security from
    /// the local cache only.
    /// </summary>
    public async Task<bool> RemoveAtAsync(int index)
    {
        if (_isExternalReadOnlySource)
        {
            return false;
        }

        if (!TryGetSecurityAt(index, out var security) || security == null)
        {
            return false;
        }

        bool changed;
        if (TryGetRemoteWatchListType(_currentSource, out var watchListType))
        {
            var mutationResult = await _watchListService.RemoveAsync(security);
            changed = ApplyMutationResult(mutationResult);
        }
        else
        {
            // Removes every cache entry equal to the security under ==, so duplicates go together;
            // changed is false when none matched.
            changed = _allSecurities.RemoveAll(item => item == security) > 0;
        }

        if (!changed)
        {
            return false;
        }

        // Re-projects the updated cache through the filters so the displayed rows reflect the
        // removal.
        ApplyFilterInternal(_activeFilters);
        return true;
    }

    public async Task<bool> AddToWatchListAsync(int index)
    {
        if (_isExternalReadOnlySource)
        {
            return false;
        }

        // The target watch list is derived from the security itself, not from the current source,
        // so adding works even while another list is shown.
        if (!TryGetSecurityAt(index, out var security)
            || security == null
            || !WatchListActionHelper.TryGetEffectiveWatchListType(security, out var watchListType))
        {
            return false;
        }

        var result = await _watchListService.AddAsync(security, watchListType, true);
        if (!result.IsSuccess)
        {
            return false;
        }

        // The cache is only replaced if the mutated list is the one currently shown; the return
        // value reports whether the service changed anything.
        ApplyMutationResult(result, watchListType);
        return result.HasChanges;
    }

    public async Task<bool> RemoveFromWatchListAsync(int index)
    {
        if (_isExternalReadOnlySource)
        {
            return false;
        }

        if (!TryGetSecurityAt(index, out var security)
            || security == null
            || !WatchListActionHelper.TryGetEffectiveWatchListType(security, out var watchListType))
        {
            return false;
        }

        // Removal is by security only; the derived type is used just to decide whether the shown
        // list must be refreshed.
        var result = await _watchListService.RemoveAsync(security);
        if (!result.IsSuccess)
        {
            return false;
        }

        ApplyMutationResult(result, watchListType);
        return result.HasChanges;
    }

    public Task<bool> MoveToTopAsync(int index)
        => MoveItemAsync(index, moveToTop: true);

    public Task<bool> MoveToBottomAsync(int index)
        => MoveItemAsync(index, moveToTop: false);

    public bool CanMoveToTop(int index)
        => CanMoveItem(index, moveToTop: true);

    public bool CanMoveToBottom(int index)
        => CanMoveItem(index, moveToTop: false);

    public async Task<bool> MoveToIndexAsync(int sourceIndex, int targetIndex)
    {
        // Fewer than two cached securities leave nothing to reorder.
        if (!CanReorderCurrentSource || _allSecurities.Count <= 1)
        {
            return false;
        }

        if (!TryGetSecurityAt(sourceIndex, out var security)
            || security == null
            || !TryGetRemoteWatchListType(_currentSource, out var watchListType))
        {
            return false;
        }

        // Snapshot of the displayed order, used both for the optimistic preview and to restore the
        // rows if the service call fails.
        var originalOrder = new List<Security>(ViewModel.SourceCount);
        for (int i = 0; i < ViewModel.SourceCount; i++)
        {
            if (ViewModel.TryGetSecurityAt(i, out var item) && item != null)
            {
                originalOrder.Add(item);
            }
        }

        var optimisticOrder = new List<Security>(originalOrder);
        var movingSecurity = optimisticOrder[sourceIndex];
        optimisticOrder.RemoveAt(sourceIndex);
        // targetIndex is an insertion point in the original rows; after the moving item is
        // removed, points past it shift down by one. Example: five rows, moving row 1 to target 4
        // removes it, leaving four rows, and inserts at 3, just before the original row 4.
        var optimisticTargetIndex = Math.Clamp(targetIndex > sourceIndex ? targetIndex - 1 : targetIndex, 0, optimisticOrder.Count);
        optimisticOrder.Insert(optimisticTargetIndex, movingSecurity);
        ViewModel.ReorderSecurities(optimisticOrder);

        // The service receives the unadjusted target, mapped from the displayed rows to the full
        // list; only the local preview applies the shift.
        var clampedTargetIndex = Math.Clamp(targetIndex, 0, originalOrder.Count);
        // Maps the displayed insertion point to the full cache: the cache index of the displayed
        // security at that point, or one past the last displayed security when inserting at the
        // end. Example: displayed A,B,C over cache X,A,Y,B,C with target 2 gives C's cache index
        // 4.
        var remoteTargetIndex = clampedTargetIndex < originalOrder.Count
            ? _allSecurities.FindIndex(item => item == originalOrder[clampedTargetIndex])
            : _allSecurities.FindIndex(item => item == originalOrder[^1]) + 1;
        // If the security is not found in the cache, the raw displayed index is sent instead.
        if (remoteTargetIndex < 0)
        {
            remoteTargetIndex = targetIndex;
        }

        // Captured without incrementing, so only a load started during the await makes this move
        // drop its result, leaving the display to that load.
        var capturedVersion = _loadVersion;
        var result = await _watchListService.MoveToIndexAsync(security, watchListType, remoteTargetIndex);
        if (capturedVersion != _loadVersion)
        {
            return false;
        }

        if (!result.IsSuccess)
        {
            // Restores the snapshot taken before the optimistic preview.
            ViewModel.ReorderSecurities(originalOrder);
            return false;
        }

        var remoteOrder = result.Securities.ToList();
        var filteredRemoteOrder = remoteOrder.Where(s => WatchListActionHelper.MatchesFilter(s, _activeFilters)).ToList();
        // If the filtered remote order holds exactly the displayed securities, rows are only
        // reordered; otherwise the filtered list replaces the display.
        var canReorderVisibleSubset = filteredRemoteOrder.Count == ViewModel.SourceCount
                                       && filteredRemoteOrder.All(ViewModel.Contains);
        _allSecurities = remoteOrder;
        if (canReorderVisibleSubset)
        {
            ViewModel.ReorderSecurities(filteredRemoteOrder);
        }
        else
        {
            ReplaceFilteredSecurities(filteredRemoteOrder);
        }

        return result.HasChanges;
    }
    
    /// <summary>
    /// 按当前可见行数从缓存刷新显示窗口
    /// </summary>
    public void RefreshLayoutFromCache()
    {
        ViewModel.RefreshWindowFromCache(VisibleRowCount);
    }

    public bool TryGetSecurityAt(int index, out Security? security)
    {
        return ViewModel.TryGetSecurityAt(index, out security);
    }

    /// <summary>
    /// Linear scan of the displayed rows comparing with ==; index stays -1 for a null or bad
    /// security or one that is not displayed.
    /// </summary>
    public bool TryGetSecurityIndex(Security security, out int index)
    {
        index = -1;
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        for (int i = 0; i < ViewModel.SourceCount; i++)
        {
            if (!ViewModel.TryGetSecurityAt(i, out var current) || current == null)
            {
                continue;
            }

            if (current == security)
            {
                index = i;
                return true;
            }
        }

        return false;
    }
    
    public Task UpdateVisibleRange(int firstIndex, int lastIndex, int visibleRowCount)
    {
        return ViewModel.UpdateViewport(firstIndex, lastIndex, visibleRowCount);
    }
    
    /// <summary>
    /// 停止当前数据源的行情订阅
    /// </summary>
    public void Stop()
    {
        ViewModel.UnsubscribeAll();
    }
    
    public void Dispose()
    {
        ViewModel.Dispose();
    }

    /// <summary>
    /// Applies a watch list change made outside this controller. It is ignored in external mode, on
    /// failure, or when the change targets another list than the current source; unlike
    /// MoveToIndexAsync, a changed set of rows is merged rather than replaced. Returns true once
    /// applied, even without changes.
    /// </summary>
    public bool ApplyExternalWatchListMutation(WatchListMutationResult result, WatchListType watchListType)
    {
        if (_isExternalReadOnlySource)
        {
            return false;
        }

        if (!result.IsSuccess)
        {
            return false;
        }

        if (!WatchListActionHelper.TryGetSourceWatchListType(_currentSource, out var currentWatchListType)
            || currentWatchListType != watchListType)
        {
            return false;
        }

        var remoteOrder = result.Securities.ToList();
        var filteredRemoteOrder = remoteOrder.Where(s => WatchListActionHelper.MatchesFilter(s, _activeFilters)).ToList();
        var canReorderVisibleSubset = filteredRemoteOrder.Count == ViewModel.SourceCount
                                       && filteredRemoteOrder.All(ViewModel.Contains);
        _allSecurities = remoteOrder;
        if (canReorderVisibleSubset)
        {
            ViewModel.ReorderSecurities(filteredRemoteOrder);
        }
        else
        {
            MergeFilteredSecurities(filteredRemoteOrder);
        }

        return true;
    }

    private void ApplyFilterInternal(HashSet<FuturesFilterCategory> activeFilters)
    {
        // Filtering keeps the cache order, testing each security against the given categories.
        var filtered = _allSecurities.Where(s => WatchListActionHelper.MatchesFilter(s, activeFilters)).ToList();
        ReplaceFilteredSecurities(filtered);
    }

    public WatchListQueryResult SetExternalSecurities(IReadOnlyList<Security>? securities, HashSet<FuturesFilterCategory> activeFilters)
    {
        // Bumping the version makes any in-flight load or move discard its result before the list
        // is swapped.
        _loadVersion++;
        _isExternalReadOnlySource = true;
        ViewModel.IsWatchListSource = false;
        _activeFilters = new HashSet<FuturesFilterCategory>(activeFilters);
        // Null input becomes an empty list, and bad securities are dropped before caching.
        _allSecurities = securities?.Where(Security.IsGood).ToList() ?? new List<Security>();
        // Subscriptions are dropped before the new rows are set.
        ViewModel.UnsubscribeAll();
        ApplyFilterInternal(_activeFilters);
        return WatchListQueryResult.Success(_allSecurities);
    }

    public async Task<WatchListQueryResult> LoadExternalBlockSourceAsync(Block block, HashSet<FuturesFilterCategory> activeFilters)
    {
        // As in LoadAsync, a newer call during paging makes this one return Stale.
        var capturedVersion = ++_loadVersion;
        _isExternalReadOnlySource = true;
        ViewModel.IsWatchListSource = false;
        _activeFilters = new HashSet<FuturesFilterCategory>(activeFilters);

        try
        {
            var securities = await LoadExternalBlockSecuritiesAsync(block);
            if (capturedVersion != _loadVersion)
            {
                return WatchListQueryResult.Stale();
            }

            _allSecurities = securities.Where(Security.IsGood).ToList();
            ViewModel.UnsubscribeAll();
            ApplyFilterInternal(_activeFilters);
            return WatchListQueryResult.Success(_allSecurities);
        }
        catch (Exception ex)
        {
            // A failure after a newer load started must not clear that load's rows, so it returns
            // Stale instead.
            if (capturedVersion != _loadVersion)
            {
                return WatchListQueryResult.Stale();
            }

            LogHelper.Quote.LogError($"[FutureSecurityListDataController] LoadExternalBlockSourceAsync failed. block={block.id}/{block.name}, filters={string.Join(",", _activeFilters)}, ex={ex}");
            // Logs the block and filters, then empties cache, subscriptions and display and
            // reports LoadFailed.
            _allSecurities.Clear();
            ViewModel.UnsubscribeAll();
            ViewModel.SetSecurities(Array.Empty<Security>());
            return WatchListQueryResult.Failure(WatchListQueryStatus.LoadFailed, "列表加载失败");
        }
    }

    public WatchListQueryResult RefreshExternalFilter(HashSet<FuturesFilterCategory> activeFilters)
    {
        // Only meaningful for external lists; managed sources get Stale and keep their filters.
        if (!_isExternalReadOnlySource)
        {
            return WatchListQueryResult.Stale();
        }

        _activeFilters = new HashSet<FuturesFilterCategory>(activeFilters);
        ApplyFilterInternal(_activeFilters);
        // Returns the whole unfiltered cache, not just the displayed rows.
        return WatchListQueryResult.Success(_allSecurities);
    }

    /// <summary>
    /// Replaces the cache with a snapshot for the current managed source; refused in external mode
    /// or if source is not the one shown. The version bump makes pending loads and moves drop their
    /// now outdated results.
    /// </summary>
    public bool ApplyManagedSourceSnapshot(WatchListSource source, IReadOnlyList<Security>? securities)
    {
        if (_isExternalReadOnlySource || _currentSource != source)
        {
            return false;
        }

        _loadVersion++;
        _allSecurities = securities?.Where(Security.IsGood).ToList() ?? new List<Security>();
        ApplyFilterInternal(_activeFilters);
        return true;
    }

    public void ClearExternalSecurities()
    {
        _loadVersion++;
        // Leaves external mode but keeps _currentSource, so reorder permissions again follow the
        // last managed source, while the display stays empty until the next load.
        _isExternalReadOnlySource = false;
        ViewModel.IsWatchListSource = false;
        _allSecurities.Clear();
        ViewModel.UnsubscribeAll();
        ReplaceFilteredSecurities(Array.Empty<Security>());
    }

    private void ReplaceFilteredSecurities(IReadOnlyList<Security> securities)
    {
        // When the view model reports that the new list matches the displayed sequence, rows are
        // merged to keep the existing display; an empty list always goes through SetSecurities.
        if (securities.Count > 0 && ViewModel.MatchesDisplayedSequence(securities))
        {
            MergeFilteredSecurities(securities);
            return;
        }

        // The main market set is rebuilt before the view model is updated, in both paths.
        RebuildFilteredMainMarkets(securities);
        ViewModel.SetSecurities(securities);
    }

    private void MergeFilteredSecurities(IReadOnlyList<Security> securities)
    {
        RebuildFilteredMainMarkets(securities);
        ViewModel.MergeSecurities(securities);
    }

    private void RebuildFilteredMainMarkets(IReadOnlyList<Security> securities)
    {
        _filteredMainMarkets.Clear();
        for (int i = 0; i < securities.Count; i++)
        {
            if (TryGetMainMarketName(securities[i], out var mainMarket))
            {
                _filteredMainMarkets.Add(mainMarket);
            }
        }
    }

    private static bool TryGetMainMarketName(Security? security, out string mainMarket)
    {
        mainMarket = null!;
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        // Takes the two characters after the first one of the market text; example: a text of
        // ABCDE yields BC. Texts shorter than three characters yield nothing.
        var marketText = security.Market.ToString();
        if (string.IsNullOrWhiteSpace(marketText) || marketText.Length < 3)
        {
            return false;
        }

        mainMarket = marketText.Substring(1, 2);
        return true;
    }
    
    /// <summary>
    /// Remote watch lists move through the service; the custom arbitrage list moves in its manager
    /// and then in the local cache; any other source moves only the local cache. The filters are
    /// then reapplied to refresh the display.
    /// </summary>
    private async Task<bool> MoveItemAsync(int index, bool moveToTop)
    {
        if (!CanMoveItem(index, moveToTop))
        {
            return false;
        }

        if (!TryGetSecurityAt(index, out var security) || security == null)
        {
            return false;
        }

        bool changed;
        if (TryGetRemoteWatchListType(_currentSource, out var watchListType))
        {
            var mutationResult = moveToTop
                ? await _watchListService.MoveToTopAsync(security, watchListType)
                : await _watchListService.MoveToBottomAsync(security, watchListType);
            changed = ApplyMutationResult(mutationResult, watchListType);
        }
        else if (_currentSource == WatchListSource.CustomArbitrage)
        {
            // Re-checks the position in the cache before calling the arbitrage manager, so a
            // security already at the target is not sent.
            var originIndex = _allSecurities.FindIndex(item => item == security);
            var targetIndex = moveToTop ? 0 : _allSecurities.Count - 1;
            if (originIndex < 0 || originIndex == targetIndex)
            {
                return false;
            }

            if (moveToTop)
            {
                await DiyArbitrageContractManager.MoveToTopAsync(security);
            }
            else
            {
                await DiyArbitrageContractManager.MoveToBottomAsync(security);
            }

            changed = MoveLocalItem(security, moveToTop);
        }
        else
        {
            changed = MoveLocalItem(security, moveToTop);
        }

        if (!changed)
        {
            return false;
        }

        ApplyFilterInternal(_activeFilters);
        return true;
    }

    /// <summary>
    /// Top and bottom refer to the full cache, not the displayed rows. Example: with cache A,B,C
    /// and only A and C displayed, moving C to the bottom is refused because C already sits at
    /// cache index 2.
    /// </summary>
    private bool CanMoveItem(int index, bool moveToTop)
    {
        if (!CanPinCurrentSource || _allSecurities.Count <= 1)
        {
            return false;
        }

        if (!TryGetSecurityAt(index, out var security) || security == null)
        {
            return false;
        }

        var originIndex = _allSecurities.FindIndex(item => item == security);
        if (originIndex < 0)
        {
            return false;
        }

        var targetIndex = moveToTop ? 0 : _allSecurities.Count - 1;
        return originIndex != targetIndex;
    }

    private bool MoveLocalItem(Security security, bool moveToTop)
    {
        var originIndex = _allSecurities.FindIndex(item => item == security);
        if (originIndex < 0)
        {
            return false;
        }

        var targetIndex = moveToTop ? 0 : _allSecurities.Count - 1;
        if (originIndex == targetIndex)
        {
            return false;
        }

        // After removal the list is one shorter, so the bottom target equals Count and Insert
        // appends. Example: four items, moving index 1 to the bottom gives target 3; three items
        // remain and inserting at 3 puts it last.
        _allSecurities.RemoveAt(originIndex);
        if (targetIndex > _allSecurities.Count)
        {
            targetIndex = _allSecurities.Count;
        }

        _allSecurities.Insert(targetIndex, security);
        return true;
    }

    private bool ApplyMutationResult(WatchListMutationResult result, WatchListType? watchListType = null)
    {
        if (!result.IsSuccess)
        {
            return false;
        }

        // When a type is given and differs from the current source's type, the change belongs to
        // another list: the cache is left alone and only HasChanges is reported.
        if (watchListType.HasValue
            && (!WatchListActionHelper.TryGetSourceWatchListType(_currentSource, out var currentWatchListType)
                || currentWatchListType != watchListType.Value))
        {
            return result.HasChanges;
        }

        // Without a type, the cache is replaced whenever the current source maps to any watch
        // list; sources that map to none are left untouched here.
        if (WatchListActionHelper.TryGetSourceWatchListType(_currentSource, out _))
        {
            _allSecurities = result.Securities.ToList();
            var filtered = _allSecurities
                .Where(security => WatchListActionHelper.MatchesFilter(security, _activeFilters))
                .ToList();
            // Merges rather than replaces, so displayed rows shared with the new list are kept.
            MergeFilteredSecurities(filtered);
        }

        return result.HasChanges;
    }

    private async Task<WatchListQueryResult> FetchSecuritiesAsync(WatchListSource source)
    {
        try
        {
            // Each source maps to its own loader; built-in lists are wrapped as successes, while
            // watch list sources return the service result directly, which may be a failure.
            return source switch
            {
                WatchListSource.AllMain => WatchListQueryResult.Success(await MainContractClass.Getinstance().GetCacheMainContractSecutiry()),
                WatchListSource.CzceNight => WatchListQueryResult.Success(await LoadBlockSecuritiesAsync(Blocks.zheng_shang_night.id)),
                WatchListSource.RecentlyViewed => WatchListQueryResult.Success(RecentSecuritiesManager.GetSecurities()),
                WatchListSource.FuturesWatchList => await _watchListService.QueryAsync(isFuture: true),
                WatchListSource.CustomArbitrage => WatchListQueryResult.Success(await DiyArbitrageContractManager.RequestDiyArbitrageList()),
                WatchListSource.JalsavanWatchList => await _watchListService.QueryAsync(isFuture: false),
                _ => WatchListQueryResult.Success(await LoadBlockSecuritiesAsync(-1))
            };
        }
        catch
        {
            // Any exception from a loader becomes a LoadFailed result instead of propagating.
            return WatchListQueryResult.Failure(WatchListQueryStatus.LoadFailed, "列表加载失败");
        }
    }
    
    private async Task<List<Security>> LoadBlockSecuritiesAsync(int blockId)
    {
        SortArgs sortArgs = new SortArgs(0, 0, SortOrder.Ascending, QuoteFields.full_code);
        var data = await _quoteDataCore.RequestSortedCollectionV2(blockId, sortArgs);
        // A null response or an empty securities list yields a new empty list, so callers do not
        // receive null.
        return (data?.securities?.Count > 0) ? data.securities : new List<Security>();
    }

    private async Task<List<Security>> LoadExternalBlockSecuritiesAsync(Block block)
    {
        var securities = new List<Security>();
        var begin = 0;
        var total = -1;

        // Pages until the reported total is reached or an empty page arrives. begin advances by
        // the raw page size, including bad securities that were filtered out, so skipped entries
        // are not requested again. Example: a total of 1200 gives pages starting at 0, 500 and
        // 1000.
        do
        {
            SortArgs sortArgs = new SortArgs(begin, ExternalBlockPageSize, SortOrder.Ascending, QuoteFields.full_code);
            var data = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(block, sortArgs, null);
            if (data?.securities == null || data.securities.Count == 0)
            {
                break;
            }

            securities.AddRange(data.securities.Where(Security.IsGood));
            total = data.total;
            begin += data.securities.Count;
        }
        while (total > begin);

        return securities;
    }

    /// <summary>
    /// Same mapping as WatchListActionHelper.TryGetSourceWatchListType; true means the source is a
    /// remote watch list.
    /// </summary>
    private static bool TryGetRemoteWatchListType(WatchListSource source, out WatchListType watchListType)
    {
        return WatchListActionHelper.TryGetSourceWatchListType(source, out watchListType);
    }
}
