/*
 * Loads the page of securities a paint grid should show, either by slicing a full list kept in
 * memory or by asking the quote service or block request manager for data. OnNotifyCustomizedEvent
 * moves each request onto the UI thread, and RequestSecuritiesByMarketAsync bumps a shared request
 * version and then calls LoadDisplayedSecuritiesAsync. That method picks the source: local
 * snapshot, local field sort, local securities, multiple markets, or a block. Full lists for
 * stable sort fields are cached per market set or per block, and are also handed to the grid as
 * CachedFullSecurityList so later scroll pages can be sliced locally. Every await is followed by a
 * version check, so stale results are thrown away.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using Avalonia.Threading;
using GalvaRia.Logging;
using SortOrder = GalvaRia.Model.SortOrder;

namespace GalvaRia.Widgets.Component;

/// <summary>
/// Grid component that answers RequestGridDataSecurities events; the constructor subscribes to that
/// single event type with reverse notification turned on.
/// </summary>
class RequestSecuritiesFunction : PaintGridFunctionBase
{
    //字段格式词典，根据req返回类型强转
    static readonly FrozenDictionary<QuoteField, CodeFieldFormat> _codeFieldDic =
        new Dictionary<QuoteField, CodeFieldFormat>() {
            { new QuoteField(900000u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeString },
            { new QuoteField(900001u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900002u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900007u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeDataTimeyyyyMMdd },
            { new QuoteField(900003u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeDataTimeyyyyMMddmm },
            { new QuoteField(900005u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeString },
            { new QuoteField(900006u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900010u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeString },
            { new QuoteField(900014u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900111u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900027u, "", FieldDataType.Text, 1), CodeFieldFormat.CodeDouble }
        }.ToFrozenDictionary();

    // 900001 是显示层的字段 ID，上送前映射回规范字段。
    const uint OptionExpireLeftDaysId = 900001u;

    /// <summary>
    /// Incremented by each new request and by RemoveComponent; a load whose captured value no
    /// longer matches is treated as superseded.
    /// </summary>
    int _requestVersion;
    /// <summary>
    /// Full multi-market list for a stable sort field, valid only while the market list, sort field
    /// ID and order below still match.
    /// </summary>
    List<Security>? _cachedMarketSecurities;
    List<Market>? _cachedMarketKey;
    /// <summary>
    /// Zero stands for "no sort field", matching how the loaders derive currentSortId from a null
    /// sort_by.
    /// </summary>
    uint _cachedSortFieldId;
    SortOrder _cachedSortOrder;
    /// <summary>
    /// Full block list cached under block ID, sort field ID and order; it is filled only for stable
    /// sort fields and non-empty results.
    /// </summary>
    List<Security>? _cachedBlockSecurities;
    /// <summary>
    /// Starts at int.MinValue and is reset to it in RemoveComponent.
    /// </summary>
    int _cachedBlockId = int.MinValue;
    uint _cachedBlockSortFieldId;
    SortOrder _cachedBlockSortOrder;

    public override PaintGridComponentType ComponentType => PaintGridComponentType.RequestSecurities;

    public RequestSecuritiesFunction() : base(new[] { PaintGridEventType.RequestGridDataSecurities }, isNeedReverseNotify: true)
    {

    }
    /// <summary>
    /// The handler may run off the UI thread, while the grid and the data provider are read and
    /// updated on it.
    /// </summary>
    public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
    {
        //此处事件暂时都是异步处理，由pagegrid调用，不用再开异步
        //已经异步了，换成UI线程
        if (type == PaintGridEventType.RequestGridDataSecurities)
        {
            // A missing or differently typed args object is treated as a non-scroll request.
            var range = e as RequestSecuritiesArgs;
            var isScrollRequest = range?.IsScrollRequest == true;
            // Already on the UI thread: the load starts at once and runs on without being awaited.
            if (Dispatcher.UIThread.CheckAccess())
            {
                RequestSecuritiesByMarketAsync(isScrollRequest);
                return;
            }

            // Grid, source version and request version are captured before posting, so the queued
            // work can detect a grid swap, a data source change or a newer request made while it
            // waited.
            var securityGrid = SecurityGrid;
            var sourceVersion = securityGrid.SecuritiesSourceVersion;
            var requestVersion = Volatile.Read(ref _requestVersion);
            Dispatcher.UIThread.Post(() =>
            {
                // The posted request runs only if none of the three captured values changed;
                // otherwise it is dropped silently.
                if (ReferenceEquals(securityGrid, SecurityGrid) &&
                    sourceVersion == securityGrid.SecuritiesSourceVersion &&
                    requestVersion == Volatile.Read(ref _requestVersion))
                {
                    RequestSecuritiesByMarketAsync(isScrollRequest);
                }
            });
        }
    }

    /// <summary>
    /// Invalidates in-flight loads and drops every cached full list. The cached sort IDs and orders
    /// are kept, but the cache checks need a non-empty list, so they can't produce a hit.
    /// </summary>
    public override void RemoveComponent()
    {
        // 组件移除后递增版本号，使飞行中的旧请求自动失效丢弃
        Interlocked.Increment(ref _requestVersion);

        // 清除全量列表缓存
        _cachedMarketSecurities = null;
        _cachedMarketKey = null;
        _cachedBlockSecurities = null;
        _cachedBlockId = int.MinValue;

        if (SecurityGrid != null)
        {
            SecurityGrid.CachedFullSecurityList = null;
        }
    }

    /// <summary>
    /// Both out values are assigned even when the method returns false; callers must use them only
    /// on true.
    /// </summary>
    private bool CanRequestSecurities(out ISecurityGrid securityGrid, out IPaintGridOuterDataProvider dataProvider)
    {
        securityGrid = SecurityGrid;
        dataProvider = DataProvider;
        return securityGrid != null && dataProvider != null && IsSecurityGridVisible;
    }

    /// <summary>
    /// A load is current only while all of these hold: no newer version, the same source version,
    /// the same grid and provider instances, and a visible grid.
    /// </summary>
    private bool IsCurrentRequest(int requestVersion, long sourceVersion, ISecurityGrid securityGrid, IPaintGridOuterDataProvider dataProvider)
    {
        return requestVersion == Volatile.Read(ref _requestVersion)
               && sourceVersion == securityGrid.SecuritiesSourceVersion
               && ReferenceEquals(securityGrid, SecurityGrid)
               && ReferenceEquals(dataProvider, DataProvider)
               && IsSecurityGridVisible;
    }

    /// <summary>
    /// Entries with a parsable key are sorted by that key; entries without one are appended after
    /// them in dictionary order. For example, with keys 3, "--" and 1 in ascending order, the
    /// result is 1, 3, then the "--" security.
    /// </summary>
    private static List<Security> SortByLocalField(
        Dictionary<Security, Dictionary<QuoteField, object>> source,
        SortArgs sortArgs,
        CodeFieldFormat format)
    {
        var orderedItems = new List<(Security Security, IComparable SortKey)>();
        var missingItems = new List<Security>();

        foreach (var pair in source)
        {
            if (TryGetLocalSortKey(pair.Value, sortArgs.sort_by!, format, out var sortKey))
            {
                orderedItems.Add((pair.Key, sortKey));
                continue;
            }

            missingItems.Add(pair.Key);
        }

        // LINQ OrderBy is stable, so securities with equal keys keep their order from the
        // dictionary enumeration.
        var sorted = sortArgs.order == SortOrder.Ascending
            ? orderedItems.OrderBy(item => item.SortKey)
            : orderedItems.OrderByDescending(item => item.SortKey);

        return sorted.Select(item => item.Security).Concat(missingItems).ToList();
    }

    /// <summary>
    /// Turns one raw field value into a comparable key. It returns false, leaving an empty string
    /// in sortKey, when the field is absent, null, blank or "--", or when parsing fails.
    /// </summary>
    private static bool TryGetLocalSortKey(
        Dictionary<QuoteField, object> source,
        QuoteField sortField,
        CodeFieldFormat format,
        out IComparable sortKey)
    {
        // Out parameters must be assigned on every path, including the false returns.
        sortKey = string.Empty;
        if (!source.TryGetValue(sortField, out var rawValue) || rawValue == null)
        {
            return false;
        }

        var text = rawValue.ValueAsString();
        if (string.IsNullOrWhiteSpace(text) || text == "--")
        {
            return false;
        }

        // A single call always uses one format, so all keys in one sort share a type and
        // IComparable comparisons don't mix types.
        switch (format)
        {
            case CodeFieldFormat.CodeString:
                sortKey = text;
                return true;
            case CodeFieldFormat.CodeDouble:
                // The current culture is tried first, then invariant, so "1.5" still parses under
                // a culture that uses comma decimals.
                if (double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var dv) ||
                    double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out dv))
                {
                    sortKey = dv;
                    return true;
                }
                return false;
            // Only digit-only dates such as 20230320 match this format; any other text counts as
            // missing.
            case CodeFieldFormat.CodeDataTimeyyyyMMdd:
                if (DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.CurrentCulture, DateTimeStyles.None, out var dateV))
                {
                    sortKey = dateV;
                    return true;
                }
                return false;
            case CodeFieldFormat.CodeDataTimeyyyyMMddmm:
                // Needs the full "yyyy-MM-dd HH:mm:ss" shape, for example "2023-03-20 00:00:00"; a
                // bare date fails and the entry is put last.
                if (DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.None,
                        out var dateTimeV))
                {
                    sortKey = dateTimeV;
                    return true;
                }
                return false;
            // Any other format, such as CodeEnum, sorts by its raw text.
            default:
                sortKey = text;
                return true;
        }
    }

    /// <summary>
    /// Returns a new list holding at most count items starting at begin. For example, 10 items with
    /// begin 8 and count 5 give items 8 and 9; a negative begin is treated as 0, and begin 12 gives
    /// an empty list.
    /// </summary>
    private static List<Security> SliceSecurities(List<Security>? securities, int begin, int count)
    {
        if (securities == null || securities.Count == 0 || count <= 0)
            return new List<Security>();

        begin = Math.Max(0, begin);
        if (begin >= securities.Count)
            return new List<Security>();

        var actual = Math.Min(securities.Count - begin, count);
        return securities.GetRange(begin, actual);
    }

    /// <summary>
    /// Sorts locally only when the sort field belongs to the local set and has an entry in
    /// _codeFieldDic; otherwise returns false and the caller moves on to other sources.
    /// </summary>
    static bool TrySortExtraRealtimeData(Dictionary<Security, Dictionary<QuoteField, object>> source, SortArgs sortArgs,
        [NotNullWhen(true)] out List<Security>? sortedSecurities)
    {
        sortedSecurities = null;
        if (!sortArgs.sort_by!.IsBelongsToLocal() || !_codeFieldDic.TryGetValue(sortArgs.sort_by!, out var format))
        {
            return false;
        }

        sortedSecurities = SortByLocalField(source, sortArgs, format);
        return true;
    }

    /// <summary>
    /// These fields count as stable: the full sorted list can be cached and sliced page by page.
    /// Any other field forces a fresh request.
    /// </summary>
    private static bool IsStableSortField(GalvaRia.Model.QuoteField? sortField)
    {
        return sortField == null || sortField.FieldID == 0 || sortField.Equals(QuoteFields.full_code)
               || sortField.Equals(QuoteFields.original_code) || sortField.Equals(QuoteFields.zero);
    }

    /// <summary>
    /// Only the one display-layer ID is swapped; every other field is sent unchanged.
    /// </summary>
    private static QuoteField ResolveRequestSortField(QuoteField sortField)
    {
        if (sortField.FieldID != OptionExpireLeftDaysId)
        {
            return sortField;
        }

        return QuoteFields.option_exercise_day;
    }

    /// <summary>
    /// Gets the whole list for all of the grid's markets, then returns the requested page, the
    /// total count, and true for UsedFullList.
    /// </summary>
    private async Task<(List<Security> Securities, int Total, bool UsedFullList)> LoadMultiMarketSecuritiesAsync(
        ISecurityGrid securityGrid,
        SortArgs gridSortArgs,
        Func<bool> isCurrent)
    {
        var stableSort = IsStableSortField(gridSortArgs.sort_by);
        var currentMarkets = securityGrid.LocalMarkets;
        var currentSortId = gridSortArgs.sort_by?.FieldID ?? 0;
        var currentOrder = gridSortArgs.order;

        // A cache hit needs a stable sort, a non-empty cached list, the same sort field ID and
        // order, and the same markets in the same sequence.
        var cacheHit = stableSort
                       && _cachedMarketSecurities is { Count: > 0 }
                       && _cachedSortFieldId == currentSortId
                       && _cachedSortOrder == currentOrder
                       && _cachedMarketKey?.SequenceEqual(currentMarkets) == true;

        if (cacheHit)
        {
            // 缓存命中：跳过后端请求，从全量 list 本地切片
            securityGrid.CachedFullSecurityList = _cachedMarketSecurities!;
            SetScrollbarMaxValue(securityGrid, _cachedMarketSecurities!.Count);
            return (
                SliceSecurities(_cachedMarketSecurities!, gridSortArgs.begin, gridSortArgs.count),
                _cachedMarketSecurities!.Count,
                true);
        }

        List<Security> securities;
        try
        {
            var quoteService = ServiceLocator.GetService<IQuoteDataCore>();
            // Asks for the range 0, -1 instead of the page window, so that paging is done locally
            // by SliceSecurities.
            IDataResponseV2 response = await quoteService.RequestMarketsSecurityListV2Async(
                currentMarkets!,
                0,
                -1,
                gridSortArgs.sort_by ?? QuoteFields.zero,
                currentOrder);

            // If the request became stale during the await, this throws
            // OperationCanceledException, which the catch filter below excludes, so it reaches the
            // caller unchanged.
            EnsureCurrentRequest(isCurrent);
            if (response is null || response.IsBad)
            {
                throw new InvalidOperationException("Invalid market securities response.");
            }

            // Only the dictionary keys are kept, so the list order is whatever order AsSecurityDic
            // enumerates them in.
            securities = response.AsSecurityDic().Keys.ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException && isCurrent())
        {
            var cacheHit2 = stableSort && _cachedMarketSecurities != null
                                       && _cachedMarketSecurities.Count > 0
                                       && _cachedSortFieldId == currentSortId
                                       && _cachedSortOrder == currentOrder
                                       && _cachedMarketKey?.SequenceEqual(currentMarkets) == true;
            if (!cacheHit2)
                throw;

            securityGrid.CachedFullSecurityList = _cachedMarketSecurities;
            SetScrollbarMaxValue(securityGrid, _cachedMarketSecurities!.Count);
            return (
                SliceSecurities(_cachedMarketSecurities!, gridSortArgs.begin, gridSortArgs.count),
                _cachedMarketSecurities!.Count,
                true);
        }

        if (stableSort && securities.Count > 0)
        {
            // Empty results are never cached, so an empty response is fetched again on the next
            // request.
            _cachedMarketSecurities = securities;
            // ToList stores a separate copy, so later changes to the grid's LocalMarkets
            // collection can't alter this cache key.
            _cachedMarketKey = currentMarkets.ToList();
            _cachedSortFieldId = currentSortId;
            _cachedSortOrder = currentOrder;
        }

        // Every fetched list is handed to the grid, but only stable sorts are kept in this
        // component's cache.
        securityGrid.CachedFullSecurityList = securities;
        SetScrollbarMaxValue(securityGrid, securities.Count);
        return (
            SliceSecurities(securities, gridSortArgs.begin, gridSortArgs.count),
            securities.Count,
            true);
    }

    /// <summary>
    /// Loads a block's securities. It returns the full list sliced to the page, or only the page
    /// the backend sent, in which case UsedFullList is false.
    /// </summary>
    private async Task<(List<Security> Securities, int Total, bool UsedFullList)> LoadAndCacheBlockSecuritiesAsync(
        ISecurityGrid securityGrid,
        IPaintGridOuterDataProvider dataProvider,
        SortArgs gridSortArgs,
        Security? industryLinkSecurity,
        Func<bool> isCurrent,
        bool isScrollRequest)
    {
        var stableSort = IsStableSortField(gridSortArgs.sort_by);
        // Night blocks and non-stable first pages fetch the full list; other non-stable pages ask
        // the backend for just the window.
        var isNightBlock = securityGrid.GridBlock.isNightBlock();
        var currentBlockId = securityGrid.GridBlock.id;
        var currentSortId = gridSortArgs.sort_by?.FieldID ?? 0;
        var currentOrder = gridSortArgs.order;

        // 夜盘滚动请求：本地缓存优先，空时走后端
        if (isNightBlock && isScrollRequest)
        {
            var localCache = securityGrid.CachedFullSecurityList;
            if (localCache is { Count: > 0 })
            {
                var sliced = SliceSecurities(localCache, gridSortArgs.begin, gridSortArgs.count);
                return (sliced, localCache.Count, true);
            }
        }

        // 块版本命中：同块 + 同排序 时直接本地切片，跳过后端请求
        if (stableSort
            && _cachedBlockSecurities is { Count: > 0 }
            && _cachedBlockId == currentBlockId
            && _cachedBlockSortFieldId == currentSortId
            && _cachedBlockSortOrder == currentOrder)
        {
            securityGrid.CachedFullSecurityList = _cachedBlockSecurities;
            SetScrollbarMaxValue(securityGrid, _cachedBlockSecurities.Count);
            var sliced = SliceSecurities(_cachedBlockSecurities, gridSortArgs.begin, gridSortArgs.count);
            return (sliced, _cachedBlockSecurities.Count, true);
        }

        // For example, a non-stable sort at begin 0 fetches the whole block so that later scrolls
        // can slice it, while the same sort at begin 40 requests only that window.
        var shouldFetchFullForPreview = isNightBlock || (!stableSort && gridSortArgs.begin == 0);
        // A begin and count of 0 and 0 are sent for full-list fetches; the page is then cut out
        // locally below.
        var effectiveSortArgs = stableSort || shouldFetchFullForPreview
            ? new SortArgs(0, 0, currentOrder, gridSortArgs.sort_by ?? QuoteFields.zero)
            : gridSortArgs;

        ISortedCollectionData sortedResult;
        try
        {
            sortedResult = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(
                securityGrid.GridBlock,
                effectiveSortArgs,
                industryLinkSecurity);

            EnsureCurrentRequest(isCurrent);

            // Failure details are logged before throwing, so the catch below can still fall back
            // to the block cache.
            if (sortedResult is null || sortedResult.IsBad)
            {
                LogHelper.Quote.LogWarn($"RequestSecuritiesFunction.LoadAndCacheBlockSecuritiesAsync: invalid sorted collection, blockId={currentBlockId}, blockName={securityGrid.GridBlock.name}, sortField={currentSortId}, begin={gridSortArgs.begin}, count={gridSortArgs.count}");
                throw new InvalidOperationException("Invalid block securities response.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException && isCurrent())
        {
            var cacheHit2 = stableSort
                            && _cachedBlockSecurities is { Count: > 0 }
                            && _cachedBlockId == currentBlockId
                            && _cachedBlockSortFieldId == currentSortId
                            && _cachedBlockSortOrder == currentOrder;
            if (!cacheHit2)
                throw;

            securityGrid.CachedFullSecurityList = _cachedBlockSecurities;
            SetScrollbarMaxValue(securityGrid, _cachedBlockSecurities!.Count);
            var sliced = SliceSecurities(_cachedBlockSecurities, gridSortArgs.begin, gridSortArgs.count);
            return (sliced, _cachedBlockSecurities.Count, true);
        }

        // A null securities list counts as empty; total is never smaller than the number of
        // securities actually returned.
        var securities = sortedResult.securities ?? new List<Security>();
        var total = Math.Max(sortedResult.total, securities.Count);

        // 稳定排序：存块版本本地，后续切页零网络
        if (stableSort && securities.Count > 0)
        {
            _cachedBlockSecurities = securities;
            _cachedBlockId = currentBlockId;
            _cachedBlockSortFieldId = currentSortId;
            _cachedBlockSortOrder = currentOrder;
            securityGrid.CachedFullSecurityList = securities;
        }
        else if (stableSort || shouldFetchFullForPreview)
        {
            securityGrid.CachedFullSecurityList = securities;
        }

        // For a windowed request that returned a zero total, the scrollbar keeps its previous
        // maximum.
        if (total > 0 || stableSort || shouldFetchFullForPreview)
        {
            SetScrollbarMaxValue(securityGrid, Math.Max(0, total));
        }

        if (stableSort)
        {
            return (SliceSecurities(securities, gridSortArgs.begin, gridSortArgs.count), total, stableSort || shouldFetchFullForPreview);
        }

        if (shouldFetchFullForPreview)
        {
            return (SliceSecurities(securities, gridSortArgs.begin, gridSortArgs.count), total, stableSort || shouldFetchFullForPreview);
        }

        // Stock-ID blocks and the recent list with no sort field are sliced locally even though
        // UsedFullList is reported as false here.
        if (securities.Count > 0)
        {
            if (securityGrid.GridBlock.isBlockStockId() || securityGrid.GridBlock == Blocks.my_recent)
            {
                if (dataProvider.SortField.FieldID == QuoteFields.zero.FieldID)
                {
                    return (SliceSecurities(securities, gridSortArgs.begin, gridSortArgs.count), total, stableSort || shouldFetchFullForPreview);
                }
            }
        }

        // Window result: the backend already cut the page, so the list is returned as it came.
        return (securities, total, false);
    }

    /// <summary>
    /// Picks a data source in a fixed order: local snapshot config, a local field sort of
    /// ExtraRealtimeData, local securities with an optional backend sort, multiple markets, and
    /// finally the block request. The first source that applies returns.
    /// </summary>
    private async Task<(List<Security> Securities, int Total, bool UsedFullList)> LoadDisplayedSecuritiesAsync(
        ISecurityGrid securityGrid,
        IPaintGridOuterDataProvider dataProvider,
        SortArgs gridSortArgs,
        Func<bool> isCurrent,
        bool isScrollRequest)
    {
        // Snapshot mode never calls the backend and always reports the full count from the list it
        // slices.
        if (securityGrid as IPaintGridBusinessConfig is { CurrentSecurityGridConfig.UseLocalQuoteSnapshot: true })
        {
            // 本地快照：本地排序切片，不请求后端。
            var localSearch = securityGrid.CachedFullSecurityList ?? securityGrid.LocalSecurities;
            // A sorted snapshot list is built only once; it stays in use until something else
            // clears CachedFullSecurityList.
            if (securityGrid.CachedFullSecurityList == null)
            {
                var extraRealtimeData = securityGrid.ExtraRealtimeData;
                // With the zero sort field, or with no extra data, LocalSecurities are sliced in
                // their own order and nothing is cached.
                if (extraRealtimeData is not null && gridSortArgs.sort_by != QuoteFields.zero)
                {
                    //full/original_code、security_name 按字符串排序，其它按数值
                    CodeFieldFormat f = gridSortArgs.sort_by == QuoteFields.full_code
                                        || gridSortArgs.sort_by == QuoteFields.original_code
                                        || gridSortArgs.sort_by == QuoteFields.security_name
                        ? CodeFieldFormat.CodeString
                        : CodeFieldFormat.CodeDouble;
                    localSearch = SortByLocalField(extraRealtimeData.data, gridSortArgs, f);
                    securityGrid.CachedFullSecurityList = localSearch;
                }
            }
            return (SliceSecurities(localSearch, gridSortArgs.begin, gridSortArgs.count), localSearch.Count, true);
        }

        if (securityGrid.ExtraRealtimeData != null && TrySortExtraRealtimeData(securityGrid.ExtraRealtimeData.data, gridSortArgs, out var sortedSecurities))
        {
            // The sorted list is cached only when it holds as many securities as LocalSecurities,
            // since entries missing from the extra data would otherwise disappear from later
            // pages.
            if (sortedSecurities.Count == securityGrid.LocalSecurities.Count)
            {
                securityGrid.CachedFullSecurityList = sortedSecurities;
            }
            return (SliceSecurities(sortedSecurities, gridSortArgs.begin, gridSortArgs.count), sortedSecurities.Count, true);
        }

        // Local-securities blocks, and grids with extra data whose sort field can't be sorted
        // locally, page through LocalSecurities.
        if (securityGrid.ExtraRealtimeData is not null || securityGrid.GridBlock == Blocks.local_securities)
        {
            List<Security> sourceLocal = securityGrid.LocalSecurities;
            if (sourceLocal.Count > 0)
            {
                // 其他排序走后端
                var needBackendSort = securityGrid is ISecurityGridViewInterface { ColumnSortable: true }
                                      && dataProvider.SortField.FieldID != 0
                                      && !dataProvider.LocalSortFields.Contains(dataProvider.SortField);
                if (needBackendSort)
                {
                    // Scroll requests reuse the already sorted full list when the grid still holds
                    // one.
                    if (isScrollRequest)
                    {
                        var localCache = securityGrid.CachedFullSecurityList;
                        if (localCache is { Count: > 0 })
                        {
                            var sliced = SliceSecurities(localCache, gridSortArgs.begin, gridSortArgs.count);
                            return (sliced, localCache.Count, true);
                        }
                    }

                    // order 优先用前端 header click state（避免后端默认 descending 与 header ascending 不一致）
                    var localSortArgs = new SortArgs(0, 0, gridSortArgs.order, gridSortArgs.sort_by);
                    ISortedCollectionData? responseLocal = await BlockSecurityRequestManager.GetSortLocalSecurities(sourceLocal, localSortArgs!);
                    EnsureCurrentRequest(isCurrent);
                    if (responseLocal is null || responseLocal.IsBad || responseLocal.securities == null)
                    {
                        throw new InvalidOperationException("Missing local securities response.");
                    }

                    // An empty sorted result counts as a failure, even though the input list had
                    // entries.
                    if (responseLocal.securities.Count == 0)
                    {
                        throw new InvalidOperationException("Missing sorted local securities.");
                    }

                    securityGrid.CachedFullSecurityList = responseLocal.securities;
                    return (SliceSecurities(responseLocal.securities, gridSortArgs.begin, gridSortArgs.count), responseLocal.securities.Count, true);
                }
            }
            // Used when no backend sort applies: the local list is sliced in its current order.
            return (SliceSecurities(sourceLocal, gridSortArgs.begin, gridSortArgs.count), sourceLocal.Count, true);
        }

        // A multi-market block with an empty or null market list falls through to the block path.
        if (securityGrid.GridBlock.IsMultiMarketsBlock() && securityGrid.LocalMarkets != null && securityGrid.LocalMarkets.Count != 0)
        {
            return await LoadMultiMarketSecuritiesAsync(securityGrid, gridSortArgs, isCurrent);
        }

        // Only grids implementing ISecuritySettable pass a security to the block request; the
        // others pass null.
        var industryLinkSecurity = (securityGrid as ISecuritySettable)?.security;

        // 稳定排序：load全量 + 缓存 + 切页
        return await LoadAndCacheBlockSecuritiesAsync(securityGrid,
            dataProvider, gridSortArgs, industryLinkSecurity, isCurrent, isScrollRequest);
    }

    /// <summary>
    /// Turns a stale request into OperationCanceledException, the exception every catch filter here
    /// lets pass through.
    /// </summary>
    private static void EnsureCurrentRequest(Func<bool> isCurrent)
    {
        if (!isCurrent())
        {
            throw new OperationCanceledException("Securities request superseded.");
        }
    }

    /// <summary>
    /// Runs one full request cycle on the UI thread: checks, new version, Pending state, load,
    /// staleness check, then result state and displayed rows.
    /// </summary>
    private async Task RequestSecuritiesByMarketAsync(bool isScrollRequest)
    {
        if (!CanRequestSecurities(out var securityGrid, out var dataProvider))
        {
            return;
        }

        // A local-securities block with entries reports HasData before the RowCount check, so its
        // state is set even when no rows are visible.
        if (securityGrid.GridBlock == Blocks.local_securities && securityGrid.LocalSecurities.Count > 0)
        {
            securityGrid.ReportSecuritiesResult(SecurityListResultState.HasData);
        }

        if (dataProvider.RowCount <= 0)
        {
            return;
        }

        // Incrementing here makes every earlier in-flight load fail its IsCurrent check.
        var requestVersion = Interlocked.Increment(ref _requestVersion);
        var sourceVersion = securityGrid.SecuritiesSourceVersion;

        // The local function captures this request's versions, grid and provider; the loaders call
        // it after each await.
        bool IsCurrent() => IsCurrentRequest(requestVersion, sourceVersion, securityGrid, dataProvider);

        try
        {
            securityGrid.ReportSecuritiesResult(SecurityListResultState.Pending);

            // The sort field is resolved here, so the cache keys and the backend both see the
            // request-side field ID.
            var gridSortArgs = new SortArgs(
                dataProvider.OrderBegin,
                (short)dataProvider.RowCount,
                dataProvider.SortOrderType,
                ResolveRequestSortField(dataProvider.SortField));

            List<Security> securities;
            int total;
            bool usedFullList;
            // The tracking scope covers only the load; it is disposed before the results are
            // applied.
            using (securityGrid.TrackSecuritiesRequestRoutes())
            {
                (securities, total, usedFullList) = await LoadDisplayedSecuritiesAsync(
                    securityGrid,
                    dataProvider,
                    gridSortArgs,
                    IsCurrent,
                    isScrollRequest);
            }

            // Results arriving after a newer request or a visibility change are dropped without
            // touching the grid.
            if (!IsCurrent())
            {
                return;
            }

            // Windowed block results with a zero total leave the scrollbar and result state
            // unchanged; the rows are still set.
            if (total > 0 || usedFullList)
            {
                SetScrollbarMaxValue(securityGrid, total);
                securityGrid.ReportSecuritiesResult(total == 0
                    ? SecurityListResultState.Empty
                    : SecurityListResultState.HasData);
            }

            securityGrid.SetDisplayedSecurities(securities, isScrollRequest);
        }
        catch (OperationCanceledException)
        {
            // SecuritiesSourceVersion changed (new request superseded); reset footer to Idle.
            if (IsCurrent())
            {
                securityGrid.ReportSecuritiesResult(SecurityListResultState.Empty);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged whether or not the request is current; the Failed state is
            // shown only for a current request.
            if (IsCurrent())
            {
                securityGrid.ReportSecuritiesResult(SecurityListResultState.Failed);
            }
            APMException.AddQuoteExceptionAndLocal(ex, "RequestSecuritiesFunction.RequestSecuritiesByMarketAsync", "");
        }
    }

    /// <summary>
    /// Grids that don't implement ISecurityGridScrollBar are skipped. The second argument is always
    /// passed as false.
    /// </summary>
    private static void SetScrollbarMaxValue(ISecurityGrid securityGrid, int total)
    {
        if (securityGrid is ISecurityGridScrollBar gridScrollbar)
        {
            gridScrollbar.SetScrollbarMaxValue(total, false);
        }
    }
}
