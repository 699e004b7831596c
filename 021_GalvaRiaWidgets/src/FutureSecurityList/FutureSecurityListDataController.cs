/*
 * Keeps a full, unfiltered list of securities for a futures list and pushes the subset that passes
 * the active filter categories into a view model that it owns. Rows come from managed watch lists
 * through a watch-list service, from block and main-contract requests, from recently viewed or
 * custom arbitrage entries, or from externally injected lists and paged block loads. Every load or
 * snapshot entry point increments a shared version counter, and any continuation that resumes
 * after an await compares its captured version and returns Stale on mismatch. Filtering always
 * runs in memory over the full list. Display updates go through ReplaceFilteredSecurities or
 * MergeFilteredSecurities, and both rebuild the set of main-market codes first. Edits go to the
 * remote service for watch-list sources and install the full list it returns, or they change the
 * local list, and then they filter again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.WatchList;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Business.SecurityRequests;

namespace GalvaRia.Widgets.FutureSecurityList
{
    /// <summary>
    /// 列表数据控制器：管理数据加载和过滤应用
    /// </summary>
    internal sealed class FutureSecurityListDataController : IDisposable
    {
        /// <summary>
        /// Page size for LoadExternalBlockSourceAsync. The first page of a sorted load passes a
        /// count of 0 instead.
        /// </summary>
        private const int ExternalBlockPageSize = 500;
        private readonly IQuoteDataCore _quoteDataCore;
        private readonly IWatchListService _watchListService;
        /// <summary>
        /// Source chosen by the last LoadAsync or RestoreStockWatchListSnapshot. External loads
        /// leave it unchanged, so it still names the earlier managed source while
        /// _isExternalReadOnlySource is true.
        /// </summary>
        private WatchListSource _currentSource;
        /// <summary>
        /// Source whose rows last came in as a managed list. It is null after a failed load clears
        /// the rows and after ClearExternalSecurities. LoadAsync requires it to equal the requested
        /// source before a failed reload may keep the old rows.
        /// </summary>
        private WatchListSource? _loadedManagedSource;
        /// <summary>
        /// Set by SetExternalSecurities and LoadExternalBlockSourceAsync, and cleared by LoadAsync
        /// and ClearExternalSecurities. While it is set, RemoveAtAsync, CanReorderCurrentSource and
        /// ApplyExternalWatchListMutation refuse to act.
        /// </summary>
        private bool _isExternalReadOnlySource;
        /// <summary>
        /// Block last requested through LoadExternalBlockSourceAsync. A later call compares its
        /// block with == to decide whether the displayed rows belong to the same block.
        /// </summary>
        private Block _externalBlockSource;
        /// <summary>
        /// True once the external rows are complete, either after SetExternalSecurities or after a
        /// block load has read its last page. RefreshExternalFilter and keeping rows on failure
        /// both depend on it.
        /// </summary>
        private bool _hasExternalSnapshot;
        /// <summary>
        /// 加载代际号。每次 LoadAsync / ApplyFilter / SetExternalSecurities /
        /// LoadExternalBlockSourceAsync 进入时加 1；任何 &lt;see cref="ViewModel.SetSecurities"/&gt;
        /// 落地点之后的延续必须对比调用方在进入时捕获的代际号，只要不一致就落弃，
        /// 防止旧快照覆盖用户最新的选择。
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Two-character market codes taken from the rows currently displayed, not from the full
        /// list. It is rebuilt on every display update and uses ordinal comparison.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _filteredMainMarkets
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Created in the constructor. Stop and Dispose on this controller forward to it.
        /// </summary>
        public FutureSecurityListViewModel ViewModel { get; }

        /// <summary>
        /// 期货列表当前源。
        /// </summary>
        public WatchListSource CurrentSource => _currentSource;

        public bool IsExternalReadOnlySource => _isExternalReadOnlySource;

        /// <summary>
        /// Only exact two-character codes can match, because the set holds only two-character
        /// substrings. For example, a displayed security whose Market text is "XAB" adds "AB", so
        /// "AB" matches and "XAB" fails the length test.
        /// </summary>
        public bool ContainsMainMarket(string market)
        {
            return !string.IsNullOrWhiteSpace(market)
                   && market.Length == 2
                   && _filteredMainMarkets.Contains(market);
        }

        /// <summary>可见行数，由调用方在布局变化时设置</summary>
        public int VisibleRowCount { get; set; } = 20;

        /// <summary>
        /// 当前源是否支持位置编辑。只有同源且有远端源类型的列表支持编号移动和保存。
        /// </summary>
        public bool CanReorderCurrentSource
        {
            get
            {
                // All three conditions must hold: the source maps to a remote watch-list type, no
                // external list is shown, and the service allows mutation of that type.
                return TryGetRemoteWatchListType(_currentSource, out var watchListType)
                       && !_isExternalReadOnlySource
                       && _watchListService.CanMutate(watchListType);
            }
        }

        /// <summary>
        /// CustomArbitrage can be moved to top or bottom with local edits even though it has no
        /// remote type. CanMoveItem uses this property, while MoveToIndexAsync uses the stricter
        /// CanReorderCurrentSource.
        /// </summary>
        private bool CanPinCurrentSource => _currentSource == WatchListSource.CustomArbitrage
                                           || CanReorderCurrentSource;

        /// <summary>全量数据（未经过滤，用于 ApplyFilter 增量过滤）</summary>
        private System.Collections.Generic.List<Model.Security> _allSecurities = new System.Collections.Generic.List<Model.Security>();

        /// <summary>当前激活的过滤条件集合</summary>
        private System.Collections.Generic.HashSet<FuturesFilterCategory> _activeFilters = new System.Collections.Generic.HashSet<FuturesFilterCategory>();

        /// <summary>
        /// The view model is built with the same quote core that LoadBlockSecuritiesAsync uses for
        /// its requests.
        /// </summary>
        public FutureSecurityListDataController(IQuoteDataCore quoteDataCore, IWatchListService watchListService)
        {
            _quoteDataCore = quoteDataCore;
            _watchListService = watchListService;
            ViewModel = new FutureSecurityListViewModel(quoteDataCore);
        }

        /// <summary>
        /// 切换配置并加载对应数据
        /// </summary>
        public async Task<WatchListQueryResult> LoadAsync(
            WatchListSource source,
            System.Collections.Generic.HashSet<FuturesFilterCategory> activeFilters,
            bool preserveCurrentSourceOnFailure = false,
            bool retryAfterQuoteRecovery = false)
        {
            bool isStockWatchList = source == WatchListSource.JalsavanWatchList;
            // Computed before the state below is overwritten, because it needs the previous source
            // and read-only flag. A failed load keeps the old rows only when this source is the
            // one already loaded and shown as a managed list. For JalsavanWatchList this holds even
            // without preserveCurrentSourceOnFailure.
            var keepCurrentSource = (preserveCurrentSourceOnFailure || isStockWatchList)
                                    && !_isExternalReadOnlySource
                                    && _currentSource == source
                                    && _loadedManagedSource == source;
            // Incrementing here makes any earlier LoadAsync or block load still awaiting return
            // Stale when it resumes.
            var capturedVersion = ++_loadVersion;
            // External state is reset before the fetch, so even a failed LoadAsync leaves external
            // read-only mode.
            _isExternalReadOnlySource = false;
            _externalBlockSource = null;
            _hasExternalSnapshot = false;
            _currentSource = source;
            // Decides whether the view model treats the rows as a watch list, based only on
            // whether the source maps to a remote type.
            ViewModel.IsWatchListSource = TryGetRemoteWatchListType(source, out _);
            // The filter set is copied, so later changes to the caller's set do not affect stored
            // state.
            _activeFilters = new System.Collections.Generic.HashSet<FuturesFilterCategory>(activeFilters);

            // FetchSecuritiesAsync catches exceptions and turns them into a failure result, so
            // this await reports errors only through the result status.
            WatchListQueryResult result = await FetchSecuritiesAsync(source);
            // Only JalsavanWatchList retries, and only once. The retry happens after a one-second
            // pause, and only for NotLoggedIn or ResponseFailed. The version is checked on both
            // sides of the delay, so a newer load started during the pause wins.
            if (isStockWatchList && retryAfterQuoteRecovery && IsTransientWatchListFailure(result))
            {
                // Checked before the pause so that a superseded load does not wait a second for
                // nothing.
                if (capturedVersion != _loadVersion)
                    return WatchListQueryResult.Stale();
                await Task.Delay(TimeSpan.FromSeconds(1));
                if (capturedVersion != _loadVersion)
                    return WatchListQueryResult.Stale();
                // The second result replaces the first, whatever it is. No further retry follows.
                result = await FetchSecuritiesAsync(source);
            }
            // Every path below writes to the view model, so a newer load must win here.
            if (capturedVersion != _loadVersion)
                return WatchListQueryResult.Stale();

            if (!result.IsSuccess)
            {
                // Rows are cleared when nothing may be kept. For JalsavanWatchList they are also
                // cleared on a non-transient failure, even if they could be kept. A transient
                // JalsavanWatchList failure re-filters the retained rows. Other kept sources are left
                // exactly as displayed.
                if (!keepCurrentSource || (isStockWatchList && !IsTransientWatchListFailure(result)))
                {
                    // Forgetting the loaded source means the next failed reload of this source
                    // cannot keep rows either.
                    _loadedManagedSource = null;
                    _allSecurities.Clear();
                    ViewModel.UnsubscribeAll();
                    ReplaceFilteredSecurities(Array.Empty<Security>());
                }
                else if (isStockWatchList)
                {
                    // The current filters may have changed in this call, so the kept rows are
                    // filtered again with them rather than left as shown.
                    ApplyFilterInternal(_activeFilters);
                }
                // The failure result is returned, so the caller sees the status and message.
                return result;
            }

            // A successful load marks the source as loaded even when it returns no rows.
            _loadedManagedSource = source;
            // ToList gives the controller its own list, so later local moves and removals do not
            // change the result returned to the caller.
            var securities = result.Securities.ToList();
            // Subscriptions are dropped explicitly only here and on failure. The non-empty path
            // leaves subscription handling to the view model's set or merge.
            if (securities.Count == 0)
            {
                // 无数据时清空列表
                _allSecurities.Clear();
                ViewModel.UnsubscribeAll();
                ReplaceFilteredSecurities(Array.Empty<Security>());
                return result;
            }

            // Replaces the full list before filtering, so ApplyFilter works on these rows from now
            // on.
            _allSecurities = securities;
            ApplyFilterInternal(_activeFilters);
            return result;
        }

        /// <summary>
        /// Only MissingCredential and InvalidResponse count as transient. The result drives both
        /// the single retry in LoadAsync and whether a failed JalsavanWatchList load keeps its
        /// rows.
        /// </summary>
        private static bool IsTransientWatchListFailure(WatchListQueryResult result)
        {
            return result.Status == WatchListQueryStatus.MissingCredential
                   || result.Status == WatchListQueryStatus.InvalidResponse;
        }

        /// <summary>
        /// 应用过滤条件（使用内存全量数据，无需重新请求）
        /// </summary>
        public void ApplyFilter(System.Collections.Generic.HashSet<FuturesFilterCategory> activeFilters)
        {
            // The filters are stored even when there is no data, so the next load or snapshot uses
            // them.
            _activeFilters = new System.Collections.Generic.HashSet<FuturesFilterCategory>(activeFilters);
            // With an empty full list the display is left alone instead of being set to empty
            // again.
            if (_allSecurities.Count == 0)
                return;
            ApplyFilterInternal(_activeFilters);
        }

        /// <summary>
        /// The index refers to the displayed, filtered rows in the view model, not to
        /// _allSecurities.
        /// </summary>
        public async Task<bool> RemoveAtAsync(int index)
        {
            if (_isExternalReadOnlySource)
                return false;

            if (!TryGetSecurityAt(index, out var security) || security == null)
                return false;

            bool mutationApplied;
            // For remote sources the service returns the full list, and ApplyMutationResult
            // installs it.
            if (TryGetRemoteWatchListType(_currentSource, out _))
            {
                var result = await _watchListService.RemoveAsync(security);
                mutationApplied = ApplyMutationResult(result);
            }
            else
            {
                // Local removal matches with ==, so every equal entry is removed, not just the one
                // that was clicked.
                mutationApplied = _allSecurities.RemoveAll(item => item == security) > 0;
            }

            if (!mutationApplied)
                return false;

            // Filters the new full list and updates the display, which goes through
            // ReplaceFilteredSecurities for both branches.
            ApplyFilterInternal(_activeFilters);
            return true;
        }

        /// <summary>
        /// The watch-list type comes from the security itself, not from the current source, so a
        /// row can be added while any list is shown. The local list changes only when that type
        /// matches the current source.
        /// </summary>
        public async Task<bool> AddToWatchListAsync(int index)
        {
            if (!TryGetSecurityAt(index, out var security)
                || security == null
                || !WatchListActionHelper.TryGetEffectiveWatchListType(security, out var watchListType))
            {
                return false;
            }

            var result = await _watchListService.AddAsync(security, watchListType, true);
            if (!result.IsSuccess)
                return false;

            ApplyMutationResult(result, watchListType);
            // A successful call with no changes returns false, so the caller can tell a real
            // addition from a no-op.
            return result.HasChanges;
        }

        /// <summary>
        /// Unlike RemoveAtAsync, this removes the security from its own watch-list type, whatever
        /// source is shown.
        /// </summary>
        public async Task<bool> RemoveFromWatchListAsync(int index)
        {
            if (!TryGetSecurityAt(index, out var security)
                || security == null
                || !WatchListActionHelper.TryGetEffectiveWatchListType(security, out var watchListType))
            {
                return false;
            }

            var result = await _watchListService.RemoveAsync(security);
            if (!result.IsSuccess)
                return false;

            ApplyMutationResult(result, watchListType);
            return result.HasChanges;
        }

        public Task<bool> MoveToTopAsync(int index)
        {
            return MoveItemAsync(index, moveToTop: true);
        }

        public Task<bool> MoveToBottomAsync(int index)
        {
            return MoveItemAsync(index, moveToTop: false);
        }

        /// <summary>
        /// Cheap check with no service call, meant for enabling commands. MoveToTopAsync checks it
        /// again before acting.
        /// </summary>
        public bool CanMoveToTop(int index)
        {
            return CanMoveItem(index, moveToTop: true);
        }

        public bool CanMoveToBottom(int index)
        {
            return CanMoveItem(index, moveToTop: false);
        }

        /// <summary>
        /// sourceIndex and targetIndex are displayed rows, and targetIndex is the gap before
        /// removal. For rows [A,B,C,D], source 0 and target 3, A is removed, giving [B,C,D]. It is
        /// inserted at 2, giving [B,C,A,D]. The service gets the full-list index of D.
        /// </summary>
        public async Task<bool> MoveToIndexAsync(int sourceIndex, int targetIndex)
        {
            // Reordering needs remote mutation rights and at least two rows in the full list.
            if (!CanReorderCurrentSource || _allSecurities.Count <= 1)
                return false;

            if (!TryGetSecurityAt(sourceIndex, out var security)
                || security == null
                || !TryGetRemoteWatchListType(_currentSource, out var watchListType))
            {
                return false;
            }

            // Snapshot of the displayed order, used to restore the view if the service rejects the
            // move.
            var originalOrder = new System.Collections.Generic.List<Security>(ViewModel.SourceCount);
            for (var i = 0; i < ViewModel.SourceCount; i++)
            {
                if (ViewModel.TryGetSecurityAt(i, out var item) && item != null)
                    originalOrder.Add(item);
            }

            var optimistic = new System.Collections.Generic.List<Security>(originalOrder);
            var moved = optimistic[sourceIndex];
            optimistic.RemoveAt(sourceIndex);
            // Removing the moved row shifts later slots down by one, so targets after the source
            // are reduced by one. The result is clamped to the shortened list.
            var insertionIndex = System.Math.Clamp(
                targetIndex > sourceIndex ? targetIndex - 1 : targetIndex,
                0,
                optimistic.Count);
            optimistic.Insert(insertionIndex, moved);
            // The view shows the new order at once, before the service confirms it.
            ViewModel.ReorderSecurities(optimistic);

            // The service receives the unadjusted target, mapped from the displayed rows to the full
            // list, not insertionIndex.
            var clampedTarget = System.Math.Clamp(targetIndex, 0, originalOrder.Count);
            // A target past the last displayed row maps to one past the last displayed row's
            // position in the full list, so hidden rows after it stay after it.
            var remoteTargetIndex = clampedTarget < originalOrder.Count
                ? _allSecurities.FindIndex(item => item == originalOrder[clampedTarget])
                : _allSecurities.FindIndex(item => item == originalOrder[^1]) + 1;
            // If the displayed row is missing from the full list, the raw display target is sent
            // as is.
            if (remoteTargetIndex < 0)
                remoteTargetIndex = targetIndex;
            // The version is captured without incrementing it, so a load started during the await
            // discards this result. No rollback is done then, because that load replaces the
            // display.
            var capturedVersion = _loadVersion;
            var result = await _watchListService.MoveToIndexAsync(security, watchListType, remoteTargetIndex);
            if (capturedVersion != _loadVersion)
                return false;
            if (!result.IsSuccess)
            {
                // On failure the view goes back to the order captured before the optimistic move.
                ViewModel.ReorderSecurities(originalOrder);
                return false;
            }

            // The service's full order becomes the backing list, including rows hidden by filters.
            var requestedOrder = result.Securities.ToList();
            var visibleOrder = requestedOrder
                .Where(s => WatchListActionHelper.MatchesFilter(s, _activeFilters))
                .ToList();
            // Stable means the filtered server rows are the same set as the displayed rows. Then
            // only their order changes. Otherwise the display is replaced.
            var isVisibleOrderStable = visibleOrder.Count == ViewModel.SourceCount
                                       && visibleOrder.All(s => ViewModel.Contains(s));
            _allSecurities = requestedOrder;
            if (isVisibleOrderStable)
            {
                ViewModel.ReorderSecurities(visibleOrder);
            }
            else
            {
                ReplaceFilteredSecurities(visibleOrder);
            }
            // Success with no changes still keeps the server order but reports false.
            return result.HasChanges;
        }

        /// <summary>
        /// 按可见行数从缓存刷新当前可见行。
        /// </summary>
        public void RefreshLayoutFromCache()
        {
            // Uses the VisibleRowCount last set by the caller, which defaults to 20.
            ViewModel.RefreshWindowFromCache(VisibleRowCount);
        }

        public bool TryGetSecurityAt(int index, out Security security)
        {
            return ViewModel.TryGetSecurityAt(index, out security);
        }

        /// <summary>
        /// Linear scan over the displayed rows. It returns the first match with == and leaves index
        /// at -1 when the security is null or bad, or when no row matches.
        /// </summary>
        public bool TryGetSecurityIndex(Security security, out int index)
        {
            index = -1;
            if (Security.IsNullOrBad(security))
                return false;

            for (var i = 0; i < ViewModel.SourceCount; i++)
            {
                if (ViewModel.TryGetSecurityAt(i, out var item)
                    && item != null
                    && item == security)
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

        public void Stop()
        {
            _loadVersion++; // 取消任何在飞行中的 LoadAsync / 块加载结果
            ViewModel.Stop();
        }

        /// <summary>
        /// Incrementing the version makes loads in flight return Stale when they resume, instead of
        /// writing to the disposed view model.
        /// </summary>
        public void Dispose()
        {
            _loadVersion++;
            ViewModel.Dispose();
        }

        /// <summary>
        /// Applies a watch-list mutation result given by the caller. It does so only when the
        /// result succeeded, no external list is shown, and the given type matches the current
        /// source's type.
        /// </summary>
        public bool ApplyExternalWatchListMutation(Interface.WatchList.WatchListMutationResult result, Interface.WatchList.WatchListType watchListType)
        {
            if (_isExternalReadOnlySource)
                return false;

            if (!result.IsSuccess)
                return false;

            if (!WatchListActionHelper.TryGetSourceWatchListType(_currentSource, out var currentType)
                || currentType != watchListType)
            {
                return false;
            }

            var securities = result.Securities.ToList();
            var filteredSecurities = securities
                .Where(s => WatchListActionHelper.MatchesFilter(s, _activeFilters))
                .ToList();
            // Same stability test as in MoveToIndexAsync: equal count and every filtered row
            // already displayed.
            var isVisibleOrderStable = filteredSecurities.Count == ViewModel.SourceCount
                                       && filteredSecurities.All(s => ViewModel.Contains(s));
            _allSecurities = securities;
            // Marks the source as loaded, so a later failed reload of it may keep these rows.
            _loadedManagedSource = _currentSource;

            if (isVisibleOrderStable)
            {
                ViewModel.ReorderSecurities(filteredSecurities);
            }
            else
            {
                // Unlike MoveToIndexAsync, a changed row set is merged rather than replaced, so
                // rows that stay keep their view-model state.
                MergeFilteredSecurities(filteredSecurities);
            }
            return true;
        }

        /// <summary>
        /// Filters the full list in its stored order. ReplaceFilteredSecurities may still merge
        /// when the view model reports that the sequence matches what is displayed.
        /// </summary>
        private void ApplyFilterInternal(System.Collections.Generic.HashSet<FuturesFilterCategory> activeFilters)
        {
            var filtered = _allSecurities
                .Where(security => WatchListActionHelper.MatchesFilter(security, activeFilters))
                .ToList();
            ReplaceFilteredSecurities(filtered);
        }
        /// <summary>
        /// 直接注入外部证券列表（如多图相似合约），绕过 WatchListSource 请求，并保留当前过滤条件。
        /// </summary>
        public WatchListQueryResult SetExternalSecurities(
            System.Collections.Generic.IReadOnlyList<Security> securities,
            System.Collections.Generic.HashSet<FuturesFilterCategory> activeFilters)
        {
            // Invalidates loads in flight. This call is synchronous, so it does not need to keep
            // the new version.
            _ = ++_loadVersion;
            _isExternalReadOnlySource = true;
            _externalBlockSource = null;
            // An injected list is complete at once, so RefreshExternalFilter can refilter it
            // straight away.
            _hasExternalSnapshot = true;
            ViewModel.IsWatchListSource = false;
            _activeFilters = new System.Collections.Generic.HashSet<FuturesFilterCategory>(activeFilters);
            // A null argument gives an empty list, and bad securities are dropped before
            // filtering.
            _allSecurities = securities?.Where(Security.IsGood).ToList() ?? new System.Collections.Generic.List<Security>();
            // Subscriptions are dropped before the new rows are shown.
            ViewModel.UnsubscribeAll();
            ApplyFilterInternal(_activeFilters);
            // Reports success even when every security was dropped or filtered out.
            return WatchListQueryResult.Success(_allSecurities);
        }

        /// <summary>
        /// Loads a block page by page into an external read-only list. When a callback is given and
        /// nothing is displayed, it can show the first page early and merge the full list in
        /// afterwards. Any error is returned as an InvalidResponse failure.
        /// </summary>
        public async Task<WatchListQueryResult> LoadExternalBlockSourceAsync(
            Block block,
            System.Collections.Generic.HashSet<FuturesFilterCategory> activeFilters,
            Action onFirstPage,
            (QuoteField Field, SortOrder Order)? sort,
            bool preserveCurrentSourceOnFailure = false,
            Action<GalvaRia.Interface.Quote.QuoteRequestRouteCapture> trackRoutes = null)
        {
            // Counts as the same block only when external mode was already active with this block.
            // A managed list shown before always counts as a different block.
            var sameBlock = _isExternalReadOnlySource && _externalBlockSource == block;
            // Rows are kept on failure only for a same-block reload of a complete snapshot, and
            // only when the caller asks.
            var keepCurrentSource = preserveCurrentSourceOnFailure
                                    && sameBlock
                                    && _hasExternalSnapshot;
            var capturedVersion = ++_loadVersion;
            _isExternalReadOnlySource = true;
            _externalBlockSource = block;
            // A reload that may not keep rows marks the snapshot as incomplete until the last page
            // arrives.
            if (!keepCurrentSource)
                _hasExternalSnapshot = false;
            ViewModel.IsWatchListSource = false;
            _activeFilters = new System.Collections.Generic.HashSet<FuturesFilterCategory>(activeFilters);
            // Switching blocks clears the display at once. A same-block reload keeps the old rows
            // visible while the pages arrive.
            if (!sameBlock)
            {
                _allSecurities.Clear();
                ReplaceFilteredSecurities(Array.Empty<Security>());
            }

            try
            {
                var started = Stopwatch.GetTimestamp();
                var securities = new System.Collections.Generic.List<Security>();
                var firstPagePublished = false;
                var begin = 0;
                var total = -1;
                do
                {
                    // Only the first page of a sorted load uses a count of 0. Every other page
                    // asks for ExternalBlockPageSize rows from the running offset.
                    var requestCount = sort.HasValue && begin == 0 ? 0 : ExternalBlockPageSize;
                    var pageSortArgs = new SortArgs(begin,
                                                    requestCount,
                                                    sort?.Order ?? SortOrder.None,
                                                    sort?.Field ?? QuoteFields.full_code);
                    ISortedCollectionData response;
                    // A route capture scope is opened only when trackRoutes is given. The callback
                    // receives it before the request, and the scope is disposed right after.
                    using (var routes = trackRoutes != null
                               ? GalvaRia.Interface.Quote.QuoteRequestRouteCapture.Begin()
                               : null)
                    {
                        if (routes != null)
                            trackRoutes(routes);
                        response = await BlockSecurityRequestManager
                            .GetSortSecuritiesByBlockid(block, pageSortArgs);
                    }
                    // Checked after every page, so a newer load stops this loop before it writes
                    // to shared state.
                    if (capturedVersion != _loadVersion)
                        return WatchListQueryResult.Stale();
                    // Throwing sends a bad response to the catch block, which returns a failure.
                    if (response == null || response.IsBad)
                        throw new InvalidOperationException("Block security request failed.");
                    var pageSecurities = response.securities;
                    // An empty page ends the loop only when begin has reached the larger of the
                    // previous total and this response's total. Otherwise it is treated as
                    // incomplete and thrown to the catch block.
                    if (pageSecurities == null || pageSecurities.Count <= 0)
                    {
                        // 空页且已达到 total 视为加载完结
                        if (begin >= Math.Max(total, response.total))
                            break;
                        throw new InvalidOperationException("Incomplete block security response.");
                    }
                    var firstPage = begin == 0;
                    // Bad securities are dropped, but begin below still moves on by the raw page
                    // count so that the offsets stay aligned.
                    securities.AddRange(pageSecurities.Where(Security.IsGood));
                    // The latest response's total bounds the loop. For total 1200 and pages of
                    // 500, begin goes to 500, 1000 and 1200, and the loop ends.
                    total = response.total;
                    begin += pageSecurities.Count;
                    // The early publish happens only when more pages remain. If the first page
                    // already covers the total, nothing is published early and the loop ends.
                    if (firstPage && begin < total)
                    {
                        // 只把首页发布到 UI，避免全量分配和渲染
                        if (securities.Count > 0 && ViewModel.SourceCount == 0 && onFirstPage != null)
                        {
                            _allSecurities = new System.Collections.Generic.List<Security>(securities);
                            ApplyFilterInternal(_activeFilters);
                            firstPagePublished = true;
                            GalvaRia.Logging.LogHelper.Quote.LogInfo($"[FutureSecurityListPerf] ExternalBlock first page: block={block.id}, count={securities.Count}, elapsedMs={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0}");
                            // The callback may start another load, so the version is checked again
                            // before the next page is requested.
                            onFirstPage();
                            if (capturedVersion != _loadVersion)
                                return WatchListQueryResult.Stale();
                        }
                    }
                } while (begin < total);

                // The complete list is installed even when no early page was shown.
                _allSecurities = securities;
                _hasExternalSnapshot = true;
                // After an early first page, the full list is merged so that the rows already
                // shown keep their view-model state.
                if (firstPagePublished)
                {
                    MergeFilteredSecurities(securities.Where(security => WatchListActionHelper.MatchesFilter(security, _activeFilters)).ToList());
                    GalvaRia.Logging.LogHelper.Quote.LogInfo($"[FutureSecurityListPerf] ExternalBlock load finished: block={block.id}, count={securities.Count}, elapsedMs={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0}");
                }
                else
                {
                    ApplyFilterInternal(_activeFilters);
                }
                return WatchListQueryResult.Success(_allSecurities);
            }
            catch (Exception ex)
            {
                // A superseded load fails quietly, without logging or touching the display.
                if (capturedVersion != _loadVersion)
                    return WatchListQueryResult.Stale();
                GalvaRia.Logging.LogHelper.Quote.LogError(
                    $"[FutureSecurityListDataController] LoadExternalBlockSourceAsync failed. block={block.id}/{block.name}, filters={string.Join(",", _activeFilters)}, ex={ex}");
                // Without permission to keep rows, a failure leaves an empty list.
                // _hasExternalSnapshot was already cleared on entry in that case.
                if (!keepCurrentSource)
                {
                    _allSecurities.Clear();
                    ReplaceFilteredSecurities(Array.Empty<Security>());
                }
                // Every error, including a bad or incomplete response, maps to InvalidResponse.
                return WatchListQueryResult.Failure(WatchListQueryStatus.InvalidResponse, "列表加载失败");
            }
        }

        /// <summary>
        /// Refilters an external list without fetching it again. It returns Stale when no external
        /// list is active or its snapshot is incomplete.
        /// </summary>
        public WatchListQueryResult RefreshExternalFilter(System.Collections.Generic.HashSet<FuturesFilterCategory> activeFilters)
        {
            if (!_isExternalReadOnlySource)
                return WatchListQueryResult.Stale();

            // The filters are stored before the snapshot check, so a block load still in progress
            // uses them when it filters its first or final rows.
            _activeFilters = new System.Collections.Generic.HashSet<FuturesFilterCategory>(activeFilters);
            if (!_hasExternalSnapshot)
                return WatchListQueryResult.Stale();
            ApplyFilterInternal(_activeFilters);
            return WatchListQueryResult.Success(_allSecurities);
        }

        /// <summary>
        /// 应用托管书签源后台刷新得到的新切片，但保留当前列表视口状态。
        /// 如果用户已经离开该源，返回 false 让调用方丢弃这份过期数据。
        /// </summary>
        public bool ApplyManagedSourceSnapshot(WatchListSource source,
                                               System.Collections.Generic.IReadOnlyList<Security> securities)
        {
            // Rejected when an external list is shown or the user has switched to another source,
            // so old background data never replaces other rows.
            if (_isExternalReadOnlySource || _currentSource != source)
                return false;

            // Invalidates an in-flight LoadAsync for the same source, so its older result cannot
            // overwrite this snapshot.
            _ = ++_loadVersion;
            _loadedManagedSource = source;
            _allSecurities = securities?.Where(Security.IsGood).ToList()
                             ?? new System.Collections.Generic.List<Security>();
            // Uses the filters already stored, because the snapshot carries none of its own.
            ApplyFilterInternal(_activeFilters);
            return true;
        }

        /// <summary>
        /// 将股票管理 ViewModel 的已确认快照移交给期货列表的新控制器。
        /// </summary>
        public void RestoreStockWatchListSnapshot(
            System.Collections.Generic.IReadOnlyList<Security> securities,
            System.Collections.Generic.HashSet<FuturesFilterCategory> activeFilters,
            FutureSecurityListViewModel source,
            int firstIndex)
        {
            // Invalidates any pending load before the handed-over rows are installed.
            _ = ++_loadVersion;
            _currentSource = WatchListSource.JalsavanWatchList;
            _loadedManagedSource = _currentSource;
            _activeFilters = new System.Collections.Generic.HashSet<FuturesFilterCategory>(activeFilters);
            _allSecurities = securities.ToList();
            // The handed-over rows are treated as the managed JalsavanWatchList.
            ViewModel.IsWatchListSource = true;
            ApplyFilterInternal(_activeFilters);
            // 从源 ViewModel 预填可见行的行情字段。
            ViewModel.CarryVisibleQuoteFieldsFrom(source, firstIndex);
        }

        /// <summary>
        /// Leaves external mode and empties everything, so no source counts as loaded and a later
        /// failed reload cannot keep rows.
        /// </summary>
        public void ClearExternalSecurities()
        {
            ++_loadVersion;
            _isExternalReadOnlySource = false;
            _externalBlockSource = null;
            _hasExternalSnapshot = false;
            // Clearing the loaded source means a failed LoadAsync right after this keeps nothing.
            _loadedManagedSource = null;
            ViewModel.IsWatchListSource = false;
            _allSecurities.Clear();
            ViewModel.UnsubscribeAll();
            ReplaceFilteredSecurities(Array.Empty<Security>());
        }

        /// <summary>
        /// A non-empty list that matches the displayed sequence is merged rather than set, so
        /// existing rows keep their state. An empty list always goes to SetSecurities.
        /// </summary>
        private void ReplaceFilteredSecurities(System.Collections.Generic.IReadOnlyList<Security> securities)
        {
            if (securities.Count > 0 && ViewModel.MatchesDisplayedSequence(securities))
            {
                MergeFilteredSecurities(securities);
                return;
            }

            // The market set is rebuilt before the view model is updated, so ContainsMainMarket
            // reflects the new rows.
            RebuildFilteredMainMarkets(securities);
            ViewModel.SetSecurities(securities);
        }

        private void MergeFilteredSecurities(System.Collections.Generic.IReadOnlyList<Security> securities)
        {
            RebuildFilteredMainMarkets(securities);
            ViewModel.MergeSecurities(securities);
        }

        /// <summary>
        /// Built only from the filtered rows being displayed, so hidden rows do not add codes.
        /// </summary>
        private void RebuildFilteredMainMarkets(System.Collections.Generic.IReadOnlyList<Security> securities)
        {
            _filteredMainMarkets.Clear();
            for (var i = 0; i < securities.Count; i++)
            {
                if (TryGetMainMarketName(securities[i], out var mainMarket))
                    _filteredMainMarkets.Add(mainMarket);
            }
        }

        /// <summary>
        /// Takes the two characters after the first character of Market's text, so "XAB" gives
        /// "AB". Null or bad securities and texts shorter than three characters are skipped.
        /// </summary>
        private static bool TryGetMainMarketName(Security security, out string mainMarket)
        {
            mainMarket = null;
            if (Security.IsNullOrBad(security))
                return false;

            var market = security.Market.ToString();
            if (string.IsNullOrWhiteSpace(market) || market.Length < 3)
                return false;

            mainMarket = market.Substring(1, 2);
            return true;
        }

        /// <summary>
        /// CanMoveItem already limits this to CustomArbitrage or to sources that can be reordered,
        /// so the remote and CustomArbitrage branches are the ones taken.
        /// </summary>
        private async Task<bool> MoveItemAsync(int index, bool moveToTop)
        {
            if (!CanMoveItem(index, moveToTop))
                return false;

            if (!TryGetSecurityAt(index, out var security) || security == null)
                return false;

            bool mutationApplied;
            if (TryGetRemoteWatchListType(_currentSource, out var watchListType))
            {
                var result = moveToTop
                    ? await _watchListService.MoveToTopAsync(security, watchListType)
                    : await _watchListService.MoveToBottomAsync(security, watchListType);
                mutationApplied = ApplyMutationResult(result, watchListType);
            }
            else if (_currentSource == WatchListSource.CustomArbitrage)
            {
                // Checked against the full list before the manager call, so a security that is
                // missing or already in place returns false without any request.
                var currentIndex = _allSecurities.FindIndex(item => item == security);
                var targetIndex = moveToTop ? 0 : _allSecurities.Count - 1;
                if (currentIndex < 0 || currentIndex == targetIndex)
                    return false;

                if (moveToTop)
                    await DiyArbitrageContractManager.MoveToTopAsync(security);
                else
                    await DiyArbitrageContractManager.MoveToBottomAsync(security);

                // The local list is moved only after the manager call completes.
                mutationApplied = MoveLocalItem(security, moveToTop);
            }
            else
            {
                mutationApplied = MoveLocalItem(security, moveToTop);
            }

            if (!mutationApplied)
                return false;

            ApplyFilterInternal(_activeFilters);
            return true;
        }

        /// <summary>
        /// The position is judged in _allSecurities, not in the display. A row shown first under a
        /// filter may not be first in the full list, so move-to-top can still be enabled for it.
        /// </summary>
        private bool CanMoveItem(int index, bool moveToTop)
        {
            if (!CanPinCurrentSource || _allSecurities.Count <= 1)
                return false;

            if (!TryGetSecurityAt(index, out var security) || security == null)
                return false;

            // With the security missing from the full list, both moves are disabled.
            var currentIndex = _allSecurities.FindIndex(item => item == security);
            if (currentIndex < 0)
                return false;

            var targetIndex = moveToTop ? 0 : _allSecurities.Count - 1;
            return currentIndex != targetIndex;
        }

        /// <summary>
        /// For [A,B,C], moving C to top removes index 2 and inserts at 0, giving [C,A,B]. Moving A
        /// to bottom removes index 0 and inserts at 2, giving [B,C,A]. Returns false when the
        /// security is absent or already in place.
        /// </summary>
        private bool MoveLocalItem(Security security, bool moveToTop)
        {
            var currentIndex = _allSecurities.FindIndex(item => item == security);
            if (currentIndex < 0)
                return false;

            var targetIndex = moveToTop ? 0 : _allSecurities.Count - 1;
            if (currentIndex == targetIndex)
                return false;

            _allSecurities.RemoveAt(currentIndex);
            if (targetIndex > _allSecurities.Count)
                targetIndex = _allSecurities.Count;

            _allSecurities.Insert(targetIndex, security);
            return true;
        }

        /// <summary>
        /// Returns HasChanges for any successful result, even when the local list is not updated
        /// because an external list is shown or the type differs. Callers then filter again in any
        /// case.
        /// </summary>
        private bool ApplyMutationResult(WatchListMutationResult result,
                                         WatchListType? watchListType = null)
        {
            if (!result.IsSuccess)
                return false;

            // Remote changes are still reported while an external list is shown, but the external
            // rows are left alone.
            if (_isExternalReadOnlySource)
                return result.HasChanges;

            // When a type is given, the list is updated only if it is the current source's type.
            // RemoveAtAsync passes none and relies on the current source check below.
            if (watchListType.HasValue
                && (!WatchListActionHelper.TryGetSourceWatchListType(_currentSource, out var currentType)
                    || currentType != watchListType.Value))
            {
                return result.HasChanges;
            }

            // Keep the full merged watch-list backing store. Removing only visible rows here
            // would make filtered views diverge from the real watch-list membership.
            if (WatchListActionHelper.TryGetSourceWatchListType(_currentSource, out _))
            {
                // The full list from the service replaces local state, and the filtered subset is
                // merged into the display.
                _allSecurities = result.Securities.ToList();
                var filtered = _allSecurities
                    .Where(security => WatchListActionHelper.MatchesFilter(security, _activeFilters))
                    .ToList();
                MergeFilteredSecurities(filtered);
            }

            return result.HasChanges;
        }

        /// <summary>
        /// Maps each source to a request. Sources with no case of their own fall back to block -1.
        /// </summary>
        private async Task<WatchListQueryResult> FetchSecuritiesAsync(WatchListSource source)
        {
            try
            {
                switch (source)
                {
                    case WatchListSource.AllMain:
                        return WatchListQueryResult.Success(await MainContractClass.Getinstance().GetCacheMainContractSecutiry());
                    case WatchListSource.CzceNight:
                        return WatchListQueryResult.Success(await LoadBlockSecuritiesAsync(Blocks.zheng_shang_night.id));
                    case WatchListSource.RecentlyViewed:
                        return WatchListQueryResult.Success(RecentSecuritiesManager.GetSecurities());
                    case WatchListSource.CustomArbitrage:
                        return WatchListQueryResult.Success(await DiyArbitrageContractManager.RequestDiyArbitrageList());
                    case WatchListSource.JalsavanWatchList:
                        return await _watchListService.QueryAsync();
                    default:
                        // Unlisted sources request block -1 through LoadBlockSecuritiesAsync.
                        return WatchListQueryResult.Success(await LoadBlockSecuritiesAsync(-1));
                }
            }
            catch
            {
                // Every exception becomes ResponseFailed, which LoadAsync treats as transient for
                // the JalsavanWatchList retry.
                return WatchListQueryResult.Failure(WatchListQueryStatus.InvalidResponse, "列表加载失败");
            }
        }

        /// <summary>
        /// Makes one unsorted request with count 0, ordered by full code. It returns the response's
        /// list itself, or a new empty list when the response or its list is null or empty.
        /// </summary>
        private async Task<System.Collections.Generic.List<Security>> LoadBlockSecuritiesAsync(int blockId)
        {
            var sortArgs = new SortArgs(begin: 0, count: 0, order: SortOrder.None, sort_by: QuoteFields.full_code);
            var sorted = await _quoteDataCore.RequestSortedCollectionV2(blockId, sortArgs);
            return (sorted != null && sorted.securities?.Count > 0)
                ? sorted.securities
                : new System.Collections.Generic.List<Security>();
        }

        /// <summary>
        /// Thin wrapper, so every check in this class that a source can be reordered uses the same
        /// mapping.
        /// </summary>
        private static bool TryGetRemoteWatchListType(
            WatchListSource source,
            out WatchListType watchListType)
        {
            return WatchListActionHelper.TryGetSourceWatchListType(source, out watchListType);
        }
    }
}
