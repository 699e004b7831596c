/*
 * Loads the list of securities a grid should show whenever it raises a RequestSecurities event,
 * and writes that list back to the grid. The work is chosen by grid state: extra realtime data is
 * sorted in memory, the local-securities block is read from local data, multi-market blocks fetch
 * their market lists, and any other block is fetched by block. For stable sort fields, the full
 * sorted list from the market and block paths is cached and then sliced to the grid's begin/count
 * window, so paging or scrolling needs no new request. A shared `_requestVersion` counter is
 * bumped on every request and on removal. Any load whose captured version is stale returns without
 * touching the grid.
 */
using Avalonia.Controls;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Interface;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI.WidgetComponent.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.Component
{
    /// <summary>
    /// 请求合约列表功能组件
    /// </summary>
    internal class RequestSecuritiesFunction : PaintGridFunctionBase
    {
        //request the securities from the server
        public override PaintGridComponentType ComponentType => PaintGridComponentType.RequestSecurities;

        // 用于处理并发请求的同步机制
        private int _requestVersion = 0;

        // 本地市场排序结果缓存：
        // 本地市场列表 + 排序字段 + 排序方向都没变时，复用已排好序的全量列表；
        // 这样切换行数或滚动只需要重新切片，不需要重新请求。
        private List<Security> _cachedMarketSecurities = null;
        /// <summary>
        /// Cache key for `_cachedMarketSecurities`: a copy of the market list, plus the sort field
        /// id and order it was sorted by. A null or missing sort field is stored as id 0.
        /// </summary>
        private List<Market> _cachedMarketKey = null;
        private uint _cachedSortFieldId = 0;
        private SortOrder _cachedSortOrder = SortOrder.ASCENDING;

        // 板块缓存：单板块 + stable sort 分支命中后只需切片，
        // 跳过 BlockSecurityRequestManager.GetSortSecuritiesByBlockid 的重新请求。
        // key = block.id + sort_by.FieldID + sortOrder。
        private List<Security> _cachedBlockSecurities = null;
        /// <summary>
        /// Cache key for `_cachedBlockSecurities`. `int.MinValue` is the value `RemoveComponent`
        /// resets to. A hit also requires a non-null, non-empty cached list.
        /// </summary>
        private int _cachedBlockId = int.MinValue;
        private uint _cachedBlockSortFieldId = 0;
        private SortOrder _cachedBlockSortOrder = SortOrder.ASCENDING;

        // 期权到期天数是组件本地字段，不需要上送远端。
        // 请求前在执行层统一改写成 option_exercise_day 字段。
        private const uint OptionExpireLeftDaysId = 900001;

        // 本地字段格式化类型
        private static readonly Dictionary<QuoteField, CodeFieldFormat> _codeFieldDic = new()
        {
            { new QuoteField(900000, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeString },
            { new QuoteField(900001, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900002, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900007, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeDataTimeyyyyMMdd },
            { new QuoteField(900003, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeDataTimeyyyyMMddmm },
            { new QuoteField(900005, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeString },
            { new QuoteField(900006, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900010, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeString },
            { new QuoteField(900014, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900111, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeDouble },
            { new QuoteField(900027, "", FieldDataType.LOCAL, 1), CodeFieldFormat.CodeDouble }
        };

        /// <summary>
        /// Subscribes only to `RequestSecurities`, so `OnNotifyCustomizedEvent` ignores every other
        /// event type.
        /// </summary>
        public RequestSecuritiesFunction() : base(new PaintGridEventType[]
        {
            PaintGridEventType.RequestSecurities
        }, true)
        { }

        public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
        {
            switch (type)
            {
                case PaintGridEventType.RequestSecurities:
                    {
                        // Any args that are not a `RequestSecuritiesArgs` with `IsScrollRequest`
                        // set, including null, count as a non-scroll request.
                        bool isScrollRequest = (e as RequestSecuritiesArgs) is { IsScrollRequest: true };
                        // Fire-and-forget: the task is not awaited here, and
                        // `RequestSecuritiesByMarketAsync` catches and logs its own exceptions.
                        _ = RequestSecuritiesByMarketAsync(isScrollRequest);
                    }
                    break;
                default:
                    break;
            }
        }

        public override void RemoveComponent()
        {
            // Bumping the version makes every in-flight load's captured version stale, so none of
            // them will write to the grid once they finish.
            Interlocked.Increment(ref _requestVersion); // 取消未完成的请求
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
        /// 判断 Grid 是否满足请求条件：组件 attach 并且表体可见。
        /// </summary>
        private bool CanRequestSecurities(out ISecurityGrid securityGrid, out IPaintGridOuterDataProvider dataProvider)
        {
            // The grid and provider are captured once, so that `IsCurrentRequest` can later detect
            // a swap by comparing references against these exact instances.
            securityGrid = SecurityGrid;
            dataProvider = DataProvider;
            if (securityGrid == null || dataProvider == null || !IsSecurityGridVisible)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 请求期间检查是否仍然匹配当前 grid 状态；含并发取消与切换/可见性检查。
        /// </summary>
        private bool IsCurrentRequest(int requestVersion, ISecurityGrid securityGrid, IPaintGridOuterDataProvider dataProvider)
        {
            // All four checks must hold. For example, a load that captured version 5 fails as soon
            // as another request or `RemoveComponent` moves the counter to 6, even if the grid is
            // unchanged.
            return requestVersion == Volatile.Read(ref _requestVersion)
                && securityGrid == SecurityGrid
                && dataProvider == DataProvider
                && IsSecurityGridVisible;
        }

        /// <summary>
        /// 本地字段的排序：
        /// 1. 按字段格式把值解析成可比较的排序键；
        /// 2. 按排序键进行大小比较；
        /// 3. 无值或占位值始终排在数据列表末尾。
        /// </summary>
        private static List<Security> SortByLocalField(Dictionary<Security, Dictionary<QuoteField, object>> source, SortArgs sortArgs, CodeFieldFormat format)
        {
            // Securities whose value can't be turned into a key are collected apart and appended
            // after the sorted ones in source order, whatever the direction. For example, values
            // 3, "--" and 1 give 1, 3, "--" ascending and 3, 1, "--" descending.
            List<(Security security, IComparable sortKey)> sortedItems = new List<(Security security, IComparable sortKey)>();
            List<Security> missingValueSecurities = new List<Security>();
            foreach (KeyValuePair<Security, Dictionary<QuoteField, object>> kv in source)
            {
                if (!TryGetLocalSortKey(kv.Value, sortArgs.sort_by, format, out IComparable sortKey))
                {
                    missingValueSecurities.Add(kv.Key);
                    continue;
                }
                sortedItems.Add((kv.Key, sortKey));
            }
            var ordered = sortArgs.order == SortOrder.ASCENDING
                ? sortedItems.OrderBy(q => q.sortKey)
                : sortedItems.OrderByDescending(q => q.sortKey);
            return ordered.Select(q => q.security).Concat(missingValueSecurities).ToList();
        }

        /// <summary>
        /// 将行情字段值转换为可比较的排序键；空值或 "--" 都按缺失处理。
        /// 日期/时间按字段原始格式解析后比较，避免退化为字符串字典序。
        /// </summary>
        private static bool TryGetLocalSortKey(Dictionary<QuoteField, object> source, QuoteField sortField, CodeFieldFormat format, out IComparable sortKey)
        {
            // Placeholder only, because an out parameter must be assigned. Callers ignore it
            // whenever the method returns false.
            sortKey = string.Empty;
            if (!source.TryGetValue(sortField, out object value) || value == null)
            {
                return false;
            }

            string rawValue = value.ValueAsString();
            // Blank strings and the "--" placeholder both count as missing, so `SortByLocalField`
            // puts them at the end.
            if (string.IsNullOrWhiteSpace(rawValue) || rawValue == "--")
            {
                return false;
            }

            switch (format)
            {
                case CodeFieldFormat.CodeString:
                    sortKey = rawValue;
                    return true;

                case CodeFieldFormat.CodeDouble:
                    // The current culture is tried first and wins whenever it parses. Only on
                    // failure is the invariant culture tried. With `NumberStyles.Any`, group
                    // separators and currency symbols are accepted. A value neither culture can
                    // parse is treated as missing.
                    if (double.TryParse(rawValue, NumberStyles.Any, CultureInfo.CurrentCulture, out double currentCultureNum)
                        || double.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out currentCultureNum))
                    {
                        sortKey = currentCultureNum;
                        return true;
                    }
                    return false;

                case CodeFieldFormat.CodeDataTimeyyyyMMdd:
                    // Only an exact eight-digit yyyyMMdd string parses. Anything else makes the
                    // security count as missing, not sorted as text.
                    if (DateTime.TryParseExact(rawValue, "yyyyMMdd", CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date))
                    {
                        sortKey = date;
                        return true;
                    }
                    return false;

                case CodeFieldFormat.CodeDataTimeyyyyMMddmm:
                    // Despite the format's name, the parsed layout is a full date and time with
                    // seconds, separated by dashes, a space and colons.
                    if (DateTime.TryParseExact(rawValue, "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime dateTime))
                    {
                        sortKey = dateTime;
                        return true;
                    }
                    return false;

                // Formats without a case fall back to ordinal-free string comparison of the raw
                // text through `IComparable` on string.
                default:
                    sortKey = rawValue;
                    return true;
            }
        }

        /// <summary>
        /// 对全量列表按显示行数切片：begin 为起始下标（小于 0 时按 0 处理），count 为行数。
        /// 统一 local / block 两条路径的切片逻辑。
        /// </summary>
        private static List<Security> SliceSecurities(List<Security> securities, int begin, int count)
        {
            // For example, with 50 items: begin 40 and count 20 gives `GetRange(40, 10)`, begin -5
            // is treated as 0, and begin 60 returns an empty list. A null or empty source, or a
            // count of zero or less, also yields a new empty list rather than null.
            if (securities == null || securities.Count == 0 || count <= 0)
            {
                return new List<Security>();
            }
            begin = Math.Max(0, begin);
            if (begin >= securities.Count)
            {
                return new List<Security>();
            }
            return securities.GetRange(begin, Math.Min(securities.Count - begin, count));
        }

        /// <summary>
        /// 当前 grid 含额外实时数据 ExtraRealtimeData 且按本地字段排序时：直接据此本地重排。
        /// </summary>
        private static bool TrySortExtraRealtimeData(Dictionary<Security, Dictionary<QuoteField, object>> source, SortArgs sortArgs, [NotNullWhen(true)] out List<Security>? sortedSecurities)
        {
            sortedSecurities = null;
            // False when the sort field is not local or has no entry in `_codeFieldDic`.
            // `LoadDisplayedSecuritiesAsync` then falls back to `RequestSecuritiesHelper`.
            if (!sortArgs.sort_by.IsBelongsToLocal() || !_codeFieldDic.TryGetValue(sortArgs.sort_by, out CodeFieldFormat format))
            {
                return false;
            }
            sortedSecurities = SortByLocalField(source, sortArgs, format);
            return true;
        }

        /// <summary>
        /// 是否为可被缓存安全复用的"稳定排序"字段：
        ///  - null / FieldID == 0 / full_code / original_code / zero
        /// 其它字段不写入缓存。
        /// </summary>
        private static bool IsStableSortField(QuoteField? sortField)
        {
            // Only these five cases return true. Any other sort field makes both loaders skip
            // reading and writing their caches and always go back to the source.
            if (sortField == null) return true;
            if (sortField.FieldID == 0) return true;
            if (sortField.Equals(QuoteFields.full_code)) return true;
            if (sortField.Equals(QuoteFields.original_code)) return true;
            if (sortField.Equals(QuoteFields.zero)) return true;
            return false;
        }

        /// <summary>
        /// 将本地特殊排序键转换为服务端可接受的行情字段。
        /// </summary>
        private static QuoteField ResolveRequestSortField(QuoteField sortField)
        {
            // Called before `SortArgs` is built in `RequestSecuritiesByMarketAsync`, so every
            // loader and cache key sees the `option_exercise_day` field id rather than 900001.
            if (sortField.FieldID == OptionExpireLeftDaysId)
            {
                return QuoteFields.option_exercise_day;
            }
            return sortField;
        }

        /// <summary>
        /// multi_markets 路径：按 LocalMarkets 请求全量列表再切片。
        /// 先尝试复用本地市场排序缓存，命中后直接切片；请求失败时同样尝试回退到缓存。
        /// </summary>
        private async Task<List<Security>> LoadMultiMarketSecuritiesAsync(ISecurityGrid securityGrid, SortArgs gridSortArgs)
        {
            bool stableSort = IsStableSortField(gridSortArgs.sort_by);
            int requestVersion = Volatile.Read(ref _requestVersion);
            var marketKey = securityGrid.LocalMarkets!;
            uint currentSortId = gridSortArgs.sort_by?.FieldID ?? 0;
            SortOrder currentOrder = gridSortArgs.order;
            // A cache hit needs a stable sort, a non-empty cache, and the same field id and order.
            // It also needs the same markets in the same order, since `SequenceEqual` is
            // order-sensitive.
            if (stableSort
                && _cachedMarketSecurities != null
                && _cachedMarketSecurities.Count > 0
                && _cachedSortFieldId == currentSortId
                && _cachedSortOrder == currentOrder
                && _cachedMarketKey?.SequenceEqual(marketKey) == true)
            {
                securityGrid.CachedFullSecurityList = _cachedMarketSecurities;
                RequestSecuritiesFunction.SetScrollbarMaxValue(securityGrid, _cachedMarketSecurities.Count);
                return SliceSecurities(_cachedMarketSecurities, gridSortArgs.begin, gridSortArgs.count);
            }
            IDataResponseV2? response;
            try
            {
                // The request starts at offset 0 with -1 as its size argument rather than the grid
                // window, and the result is sliced locally below. A null sort field is sent as
                // `QuoteFields.zero`.
                response = await ServiceLocator.GetService<IQuoteDataCore>()
                    .RequestMarketsSecurityListV2Async(marketKey, 0, -1, gridSortArgs.sort_by ?? QuoteFields.zero, currentOrder);
            }
            catch (Exception)
            {
                // On a failed request, a matching cache is served instead. Otherwise the exception
                // goes up to the catch in `RequestSecuritiesByMarketAsync`, which clears the grid
                // if the request is still current.
                if (stableSort
                    && _cachedMarketSecurities != null
                    && _cachedMarketSecurities.Count > 0
                    && _cachedSortFieldId == currentSortId
                    && _cachedSortOrder == currentOrder
                    && _cachedMarketKey?.SequenceEqual(marketKey) == true)
                {
                    securityGrid.CachedFullSecurityList = _cachedMarketSecurities;
                    RequestSecuritiesFunction.SetScrollbarMaxValue(securityGrid, _cachedMarketSecurities.Count);
                    return SliceSecurities(_cachedMarketSecurities, gridSortArgs.begin, gridSortArgs.count);
                }
                throw;
            }
            // A newer request or removal has superseded this one; leave the grid untouched.
            if (requestVersion != Volatile.Read(ref _requestVersion))
            {
                // This empty list is never shown, because the caller's `IsCurrentRequest` check
                // fails on the same counter.
                return new List<Security>();
            }
            // A null response or a null dictionary gives an empty list. That still sets the
            // scrollbar to 0 below, but leaves the previous `CachedFullSecurityList` in place.
            List<Security> securities = response?.AsSecurityDic()?.Keys.ToList() ?? new List<Security>();
            if (stableSort && securities.Count > 0)
            {
                _cachedMarketSecurities = securities;
                // `ToList` stores a separate copy of the markets, so the key compares against the
                // list as it was at request time.
                _cachedMarketKey = marketKey.ToList();
                _cachedSortFieldId = currentSortId;
                _cachedSortOrder = currentOrder;
            }
            if (securities.Count > 0)
            {
                securityGrid.CachedFullSecurityList = securities;
            }
            RequestSecuritiesFunction.SetScrollbarMaxValue(securityGrid, securities.Count);
            return SliceSecurities(securities, gridSortArgs.begin, gridSortArgs.count);
        }

        /// <summary>
        /// 单板块排序分支：缓存命中优先，未命中时走异步加载 + 写缓存。
        /// - stableSort 命中（block.id / sortField / order 都匹配）：直接切片，跳过
        ///   GetSortSecuritiesByBlockid 重新请求
        /// - stableSort 未命中：发起全量请求，写入缓存，再切片
        /// - 非 stableSort：首页请求拉全量并切片，其余按本次排序窗口请求
        /// </summary>
        private async Task<List<Security>> LoadAndCacheBlockSecuritiesAsync(
            ISecurityGrid securityGrid,
            IPaintGridOuterDataProvider dataProvider,
            SortArgs gridSortArgs,
            Security? industryLinkSecurity)
        {
            bool stableSort = IsStableSortField(gridSortArgs.sort_by);
            int requestVersion = Volatile.Read(ref _requestVersion);
            int currentBlockId = securityGrid.GridBlock.id;
            uint currentSortId = gridSortArgs.sort_by?.FieldID ?? 0;
            SortOrder currentOrder = gridSortArgs.order;

            // 1. 缓存命中：同一 block 已经排好序过一次，切换行数/分页不必重拉。
            if (stableSort
                && _cachedBlockSecurities != null
                && _cachedBlockSecurities.Count > 0
                && _cachedBlockId == currentBlockId
                && _cachedBlockSortFieldId == currentSortId
                && _cachedBlockSortOrder == currentOrder)
            {
                securityGrid.CachedFullSecurityList = _cachedBlockSecurities;
                RequestSecuritiesFunction.SetScrollbarMaxValue(securityGrid, _cachedBlockSecurities.Count);
                return SliceSecurities(_cachedBlockSecurities, gridSortArgs.begin, gridSortArgs.count);
            }

            // stableSort 路径拿全量；非 stableSort 且本次只拉首页时，同样拉全量数据，
            // 写入 CachedFullSecurityList 后再切片显示。
            bool shouldFetchFullForPreview = !stableSort && gridSortArgs.begin == 0;
            // Stable sorts and first-page non-stable sorts fetch with begin 0 and count 0 instead
            // of the grid window. For example, a stable sort with begin 40 and count 20 fetches
            // with (0, 0) and then slices items 40 to 59. A non-stable sort with begin 40 passes
            // the grid window through unchanged.
            SortArgs fetchArgs = (stableSort || shouldFetchFullForPreview)
                ? new SortArgs(0, 0, currentOrder, gridSortArgs.sort_by ?? QuoteFields.zero)
                : gridSortArgs;

            ISortedCollectionData sortedCollectionData;
            try
            {
                sortedCollectionData = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(
                    securityGrid.GridBlock,
                    fetchArgs,
                    industryLinkSecurity);
            }
            catch (Exception)
            {
                // 网络异常兜底：stableSort 命中旧缓存（若存在）；否则向上抛出由外层处理。
                if (stableSort
                    && _cachedBlockSecurities != null
                    && _cachedBlockSecurities.Count > 0
                    && _cachedBlockId == currentBlockId
                    && _cachedBlockSortFieldId == currentSortId
                    && _cachedBlockSortOrder == currentOrder)
                {
                    securityGrid.CachedFullSecurityList = _cachedBlockSecurities;
                    RequestSecuritiesFunction.SetScrollbarMaxValue(securityGrid, _cachedBlockSecurities.Count);
                    return SliceSecurities(_cachedBlockSecurities, gridSortArgs.begin, gridSortArgs.count);
                }
                throw;
            }

            // A newer request or removal has superseded this one; leave the grid untouched.
            if (requestVersion != Volatile.Read(ref _requestVersion))
            {
                return new List<Security>();
            }

            // A null result is logged, the scrollbar is reset to 0, and an empty list is returned
            // without touching `CachedFullSecurityList`.
            if (sortedCollectionData == null)
            {
                LogHelper.Quote.LogWarn(
                    $"RequestSecuritiesFunction.LoadAndCacheBlockSecuritiesAsync: empty sorted collection, blockId={currentBlockId}, blockName={securityGrid.GridBlock.name}, sortField={currentSortId}, begin={gridSortArgs.begin}, count={gridSortArgs.count}");
                RequestSecuritiesFunction.SetScrollbarMaxValue(securityGrid, 0);
                return new List<Security>();
            }

            // total 必须用服务端返回的总数，否则滚动条只显示前几条对应的最大范围。
            List<Security> securities = sortedCollectionData.securities ?? new List<Security>();
            // For example, a server total of 500 with 20 returned securities gives 500. Taking the
            // larger value also keeps the total from falling below the list length.
            int total = Math.Max(sortedCollectionData.total, securities.Count);

            // stableSort 才写缓存：只有这种情况下同 block 重新切片结果不变。
            if (stableSort && securities.Count > 0)
            {
                _cachedBlockSecurities = securities;
                _cachedBlockId = currentBlockId;
                _cachedBlockSortFieldId = currentSortId;
                _cachedBlockSortOrder = currentOrder;
                securityGrid.CachedFullSecurityList = securities;
            }
            else if (shouldFetchFullForPreview && securities.Count > 0)
            {
                securityGrid.CachedFullSecurityList = securities;
            }
            RequestSecuritiesFunction.SetScrollbarMaxValue(securityGrid, Math.Max(0, total));
            if (stableSort)
            {
                return SliceSecurities(securities, gridSortArgs.begin, gridSortArgs.count);
            }
            if (shouldFetchFullForPreview)
            {
                return SliceSecurities(securities, gridSortArgs.begin, gridSortArgs.count);
            }
            // 非 stableSort：个股/最近页在默认字段下按返回内容切片，其余直接返回本次排序窗口。
            if (securities.Count > 0)
            {
                // Only for a non-stable windowed fetch with results: block-stock blocks and the
                // recent block are sliced when the provider's raw sort field is the default zero
                // field. Every other case returns the fetched window as is.
                if (BlockExtension.isBlockStockId(securityGrid.GridBlock) || securityGrid.GridBlock == Blocks.my_recent)
                {
                    if (dataProvider.SortField.FieldID == QuoteFields.zero.FieldID)
                    {
                        return SliceSecurities(securities, gridSortArgs.begin, gridSortArgs.count);
                    }
                }
            }
            return securities;
        }

        /// <summary>
        /// 按 grid 当前状态分发加载路径，输出尚未写回 grid 的 display 列表。
        /// 加载路径：
        /// 1. extraRealtimeData 本地排序，或从本地数据加载
        /// 2. local_securities block 从本地数据加载
        /// 3. multi_markets block 按 LocalMarkets 全量加载
        /// 4. 其余 block 按 block 加载并缓存
        /// </summary>
        private async Task<List<Security>> LoadDisplayedSecuritiesAsync(
            ISecurityGrid securityGrid,
            IPaintGridOuterDataProvider dataProvider,
            SortArgs gridSortArgs)
        {
            // Extra realtime data takes precedence over every block check, including multi-market
            // blocks.
            if (securityGrid.ExtraRealtimeData != null)
            {
                if (TrySortExtraRealtimeData(securityGrid.ExtraRealtimeData.data, gridSortArgs, out List<Security>? sortedSecurities))
                {
                    return SliceSecurities(sortedSecurities, gridSortArgs.begin, gridSortArgs.count);
                }
                return await RequestSecuritiesHelper.SetDisplaySecuritiesFromLocalAsync(securityGrid, dataProvider, gridSortArgs);
            }
            if (securityGrid.GridBlock == Blocks.local_securities)
            {
                return await RequestSecuritiesHelper.SetDisplaySecuritiesFromLocalAsync(securityGrid, dataProvider, gridSortArgs);
            }
            // A multi-market block with no local markets falls through to the generic block path.
            if (securityGrid.GridBlock.IsMultiMarketsBlock()
                && securityGrid.LocalMarkets != null
                && securityGrid.LocalMarkets.Any())
            {
                return await LoadMultiMarketSecuritiesAsync(securityGrid, gridSortArgs);
            }

            // 其余 block：按 block 请求，grid 若关联了合约则一并传入。
            ISecuritySettable? securitySettable = securityGrid as ISecuritySettable;
            Security? security = securitySettable?.security;
            return await LoadAndCacheBlockSecuritiesAsync(securityGrid, dataProvider, gridSortArgs, security);
        }

        /// <summary>
        /// 收到 RequestSecurities 事件后被激活。
        /// 当前总工序：
        /// 1. 判定前置条件（可见、存在）并递增请求版本；
        /// 2. 按 grid 状态加载出 display 列表；
        /// 3. 请求版本仍最新时 grid.SetDisplayedSecurities(displayedSecurities)。
        /// 因并发/切视图/页面卸载而过期的请求不再写 grid。
        /// </summary>
        private async Task RequestSecuritiesByMarketAsync(bool isScrollRequest)
        {
            // `CanRequestSecurities` already guarantees non-null outputs when it returns true. The
            // extra null checks only satisfy nullable analysis.
            if (!CanRequestSecurities(out ISecurityGrid? securityGrid, out IPaintGridOuterDataProvider? dataProvider) || securityGrid == null || dataProvider == null)
            {
                return;
            }
            // Incrementing and capturing in one atomic step gives this request its own version and
            // invalidates all earlier ones.
            int requestVersion = Interlocked.Increment(ref _requestVersion);
            try
            {
                SortArgs gridSortArgs = new SortArgs(dataProvider.OrderBegin, dataProvider.RowCount, dataProvider.SortOrderType, ResolveRequestSortField(dataProvider.SortField));
                List<Security> displayedSecurities = await LoadDisplayedSecuritiesAsync(securityGrid, dataProvider, gridSortArgs);
                // The result is dropped if a newer request started, the component was removed, the
                // grid or provider was replaced, or the grid became hidden.
                if (!IsCurrentRequest(requestVersion, securityGrid, dataProvider))
                {
                    return;
                }
                securityGrid.SetDisplayedSecurities(displayedSecurities, isScrollRequest);
            }
            catch (Exception ex)
            {
                // Only a still-current request clears the grid, so a stale failure can't blank a
                // newer request's rows. The exception is logged in both cases.
                if (IsCurrentRequest(requestVersion, securityGrid, dataProvider))
                {
                    SetEmptyDisplayedSecurities(securityGrid);
                }
                APMException.AddQuoteExceptionAndLocal(ex, "RequestSecuritiesFunction.RequestSecuritiesByMarketAsync", "");
            }
        }

        /// <summary>
        /// 请求失败时清空当前展示，避免上一页的数据残留。
        /// </summary>
        private static void SetEmptyDisplayedSecurities(ISecurityGrid securityGrid)
        {
            SetScrollbarMaxValue(securityGrid, 0);
            // Assigns the property directly instead of calling `SetDisplayedSecurities`, so no
            // scroll-request flag is passed.
            securityGrid.DisplayedSecurities = new List<Security>();
        }

        /// <summary>
        /// 把总量写入滚动条上限。只有实现 ISecurityGridScrollBar 的 grid 才需要这一步。
        /// </summary>
        private static void SetScrollbarMaxValue(ISecurityGrid securityGrid, int total)
        {
            // Grids that don't implement `ISecurityGridScrollBar` are skipped silently, so every
            // caller can invoke this unconditionally.
            if (securityGrid is ISecurityGridScrollBar scrollGrid)
            {
                scrollGrid.SetScrollbarMaxValue(total, false);
            }
        }
    }
}
