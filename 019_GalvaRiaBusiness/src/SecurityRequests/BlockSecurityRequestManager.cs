/*
 * Produces sorted, optionally paged security lists for the quote grid. GetSortSecuritiesByBlockid
 * picks a source by block kind: recent, foreign futures, industry peers, market, night-trading or
 * exchange block. Each source either passes the sort to IQuoteDataCore or, for fields
 * IsLocalSortField accepts, fetches the whole unpaged list, requests one realtime field per
 * security, and sorts and pages that list here. GetSortLocalSecurities makes the same choice for a
 * caller's own list and adds an order-keeping path for a few fields. A begin and count of 0 and 0
 * mean the whole list, and ValidateFullCollection turns a reply that reports items but carries
 * none into a bad reply.
 */
using GalvaRia.Business.MarketClassification;
using GalvaRia.Business.WatchList;
using GalvaRia.Interface;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Business.SecurityRequests;

public class BlockSecurityRequestManager
{
    /// <summary>
    /// Branch order matters: a block that matches an earlier test never reaches a later one, and a
    /// night block with no NightBlockDic entry falls through to the exchange-block path. Returns
    /// null for local and favourite blocks, and whenever the chosen source returns null.
    /// </summary>
    public static async Task<ISortedCollectionData> GetSortSecuritiesByBlockid(
        Block           block,
        SortArgs?       sortArgs               = null,
        Security?       industryLinkSecurity = null)
    {
        // Lists asked to sort by option_left_day are sorted by option_exercise_day instead. A new
        // SortArgs is built, so the caller's object keeps its original field.
        if (sortArgs?.sort_by == QuoteFields.option_left_day)
        {
            sortArgs = new SortArgs(sortArgs.begin, sortArgs.count, sortArgs.order, QuoteFields.option_exercise_day);
        }

        ISortedCollectionData? reply = null;

        // 对自选股和本地股票板块不作处理
        if (block.Equals(Blocks.local_securities) || block.Equals(Blocks.my_favourite)) { return reply; }

        if (block.Equals(Blocks.my_recent))
        {
            reply = await GetSortRecentSecurities(sortArgs);
        }
        else if (block.Equals(Blocks.foreign_futures))
        {
            reply = await GetSortForeignSecurities(sortArgs);
        }
        else if (block.isBlockStockId())
        {
            reply = await GetSortBlockStockSecurities(block, sortArgs);
        }
        else if (block.Equals(Blocks.industry_type))
        {
            reply = await GetSortIndustrySecurities(sortArgs, industryLinkSecurity);
        }

        // 请求由市场得来的板块品种
        else if (block.isMarketBlock())
        {
            reply = await GetSortMarketSecurities(block, sortArgs);
        }
        // 请求夜盘板块品种
        else if (block.isNightBlock() && Blocks.NightBlockDic.TryGetValue(block, out Block futureBlock))
        {
            // The night block is swapped for its mapped futures block, whose market supplies the
            // candidate list.
            reply = await GetSortNightBlockSecurities(futureBlock, sortArgs);
        }
        else
        {
            reply = await GetSortBlockSecurities(block, sortArgs);
        }
        // Only a full-list request (begin 0, count 0) is checked for a nonzero total with no
        // securities; paged replies pass through unchanged.
        return reply != null && sortArgs != null && sortArgs.begin == 0 && sortArgs.count == 0
            ? ValidateFullCollection(reply)
            : reply;
    }

    /// <summary>
    /// Local lists take one of three paths. Forbidden fields keep the given order and are only
    /// paged, local-sort fields are sorted here from realtime values, and all other fields are
    /// sorted by the quote service.
    /// </summary>
    public static async Task<ISortedCollectionData> GetSortLocalSecurities(List<Security> securities, SortArgs gridSortArgs)
    {
        if (forbidSortField.Contains(gridSortArgs.sort_by))
        {
            return HandleForbidenSort(securities, gridSortArgs);
        }

        if (IsLocalSortField(gridSortArgs.sort_by))
        {
            return await HandleLocalSort(securities, gridSortArgs);
        }

        return await ServiceLocator
            .GetService<IQuoteDataCore>()
            .RequestSortedSecuritiesV2(securities, gridSortArgs);
    }

    #region private method

    /// <summary>
    /// Fields for which a local list keeps its own order: sorting is skipped and only paging
    /// applies.
    /// </summary>
    private static List<QuoteField> forbidSortField = new List<QuoteField>() { QuoteFields.zero, QuoteFields.ETF_ZJZ, QuoteFields.IsEarningCYB };

    // 获取历史或最近浏览的股票
    private static async Task<ISortedCollectionData> GetSortRecentSecurities(SortArgs? sortArgs = null)
    {
        var securities = RecentSecuritiesManager.GetSecurities();
        // An empty list, a missing sort or a zero sort field returns the list in stored order with
        // no paging.
        if (sortArgs != null && securities.Count > 0 && !sortArgs.sort_by.Equals(QuoteFields.zero))
        {
            if (IsLocalSortField(sortArgs.sort_by))
            {
                return await HandleLocalSort(securities, sortArgs);
            }

            return await ServiceLocator
                .GetService<IQuoteDataCore>()
                .RequestSortedSecuritiesV2(securities, sortArgs);
        }
        else
        {
            return new SortedSecurityReply { securities = securities, total = securities.Count };
        }
    }

    // 获取外盘期货
    private static async Task<ISortedCollectionData> GetSortForeignSecurities(SortArgs? sortArgs = null)
    {
        var reply = new SortedSecurityReply();

        var securities = await ForeignFuturesManager.GetForeignFuturesAsync().ConfigureAwait(false);

        // A null list from the foreign futures source is reported as a bad reply rather than an
        // empty one.
        if(securities == null) { return new SortedSecurityReply { IsBad = true }; }
        reply.securities = securities;
        reply.total = securities.Count;

        if (sortArgs != null && securities.Count > 0 && !sortArgs.sort_by.Equals(QuoteFields.zero))
        {
            if (IsLocalSortField(sortArgs.sort_by))
            {
                return await HandleLocalSort(securities, sortArgs);
            }

            return await ServiceLocator
                .GetService<IQuoteDataCore>()
                .RequestSortedSecuritiesV2(securities, sortArgs);
        }
        else
        {
            return reply;
        }
    }

    // 获取本地数据库板块
    private static async Task<ISortedCollectionData?> GetSortBlockStockSecurities(Block block, SortArgs? sortArgs = null)
    {
        var securities = new List<Security>();

        // Returns null when no sort is given or the sort field is zero.
        if (sortArgs != null && !sortArgs.sort_by.Equals(QuoteFields.zero))
        {
            if (IsLocalSortField(sortArgs.sort_by))
            {
                return await HandleLocalSort(securities, sortArgs);
            }

            return await ServiceLocator
                .GetService<IQuoteDataCore>()
                .RequestSortedSecuritiesV2(securities, sortArgs);
        }
        return null;
    }

    // 获取行业分类
    private static async Task<ISortedCollectionData> GetSortIndustrySecurities(SortArgs? sortArgs = null, Security? industryLinkSecurity = null)
    {
        // A missing link security is replaced by BadSecurity, so the related-list request always
        // gets an argument.
        if(industryLinkSecurity == null) { industryLinkSecurity = Security.BadSecurity;  }

        var quote = ServiceLocator.GetService<IQuoteDataCore>();
        if (sortArgs == null || (sortArgs != null && sortArgs.sort_by.Equals(QuoteFields.zero)))
        {
            // With no sort, the whole related list (begin 0, count 0) comes back ordered by
            // full_code descending.
            return await quote.RequestRelatedSecuritiesV2(industryLinkSecurity, 0, 0, QuoteFields.full_code, SortOrder.Descending);
        }
        else if (IsLocalSortField(sortArgs.sort_by))
        {
            // Local sorting needs every related security, so the list is fetched unpaged.
            // HandleLocalSort then applies the caller's begin and count.
            var reply = await quote.RequestRelatedSecuritiesV2(industryLinkSecurity, 0, 0, sortArgs.sort_by, sortArgs.order);
            return await HandleLocalSort(reply, sortArgs);
        }
        else
        {
            return await quote.RequestRelatedSecuritiesV2(industryLinkSecurity, sortArgs.begin, sortArgs.count, sortArgs.sort_by, sortArgs.order);
        }
    }

    // 获取市场请求的板块
    private static async Task<ISortedCollectionData?> GetSortMarketSecurities(Block block, SortArgs? sortArgs = null)
    {
        // A market block cannot be requested without sort arguments, so a null is logged and
        // returned; a block with no market is handled the same way.
        if (sortArgs == null)
        {
            LogHelper.Quote.LogFatal("error: block为需要市场请求的block时，排序参数必须不能为null！！！！！！");
            return null;
        }

        var market = block.TryGetBlockMarket();
        if (market == null)
        {
            LogHelper.Quote.LogFatal("error: market不能为null！！！！！！");
            return null;
        }

        // A zero sort field becomes full_code ascending. This changes the caller's SortArgs
        // object, not a copy.
        if (sortArgs.sort_by.Equals(QuoteFields.zero))
        {
            sortArgs.sort_by = QuoteFields.full_code;
            sortArgs.order = SortOrder.Ascending;
        }

        var quote = ServiceLocator.GetService<IQuoteDataCore>();

        if (IsLocalSortField(sortArgs.sort_by))
        {
            var reply = await quote.RequestMarketSecurityListV2(market, 0, 0, sortArgs.sort_by, sortArgs.order);
            return await HandleLocalSort(reply, sortArgs);
        }
        else
        {
            return await quote.RequestMarketSecurityListV2(market, sortArgs.begin, sortArgs.count, sortArgs.sort_by, sortArgs.order);
        }
    }

    /// <summary>
    /// Returns null for null sort arguments or a null market reply, and returns a bad reply
    /// unchanged.
    /// </summary>
    private static async Task<ISortedCollectionData?> GetSortNightBlockSecurities(Block block, SortArgs? sortArgs = null)
    {
        if (sortArgs == null)
            return null;

        // The full market list is fetched with begin and count 0, in the requested order, because
        // filtering happens here and paging must follow it.
        SortArgs sortArgsAll = new SortArgs(0, 0, sortArgs.order, sortArgs.sort_by);
        var reply = await GetSortMarketSecurities(block, sortArgsAll).ConfigureAwait(false);
        if (reply == null)
            return null;

        // A reply with a positive total but no securities becomes bad here and is returned before
        // any filtering.
        reply = ValidateFullCollection(reply);
        if (reply.IsBad)
            return reply;

        // VarietyInfos is read only after InitVariety is awaited. A security is kept only if its
        // variety code, derived from its code and the block's market, is found and marked
        // IsNightTrading.
        await VarietyManager.InitVariety().ConfigureAwait(false);
        var market = block.TryGetBlockMarket();
        var securities = reply.securities
            .Where(security => VarietyManager.VarietyInfos.TryGetValue(new Code_F(security.Code.ToString(), market).GetVarietyCode(), out var varInfo) && varInfo.IsNightTrading)
            .Distinct()
            .ToList();
        // total is the filtered count, not the market count, so it matches the pages cut below.
        reply.total = securities.Count;

        // 手动分页
        if (sortArgs.count > 0)
        {
            // Paging clamps begin into the list. For example, 30 kept securities with begin 25 and
            // count 10 give items 25 to 29, and begin 40 clamps to 30 and gives an empty page. A
            // count of 0 keeps the whole filtered list.
            var startIndex = Math.Clamp(sortArgs.begin, 0, securities.Count);
            securities = securities
                .GetRange(startIndex, Math.Min(sortArgs.count, securities.Count - startIndex));
        }

        reply.securities = securities;
        return reply;
    }

    // 获取交易所所引用的板块
    private static async Task<ISortedCollectionData?> GetSortBlockSecurities(Block block, SortArgs? sortArgs = null)
    {
        // Null sort arguments are logged and yield null.
        if (sortArgs == null)
        {
            LogHelper.Quote.LogFatal("error: block为需要板块请求的block时，排序参数必须不能为null！！！！！！");
            return null;
        }

        // Uses the same default as the market path: a zero field becomes full_code ascending on
        // the caller's object.
        if (sortArgs.sort_by.Equals(QuoteFields.zero))
        {
            sortArgs.sort_by = QuoteFields.full_code;
            sortArgs.order = SortOrder.Ascending;
        }

        var quote = ServiceLocator.GetService<IQuoteDataCore>();

        if (IsLocalSortField(sortArgs.sort_by))
        {
            // A separate unpaged SortArgs fetches the whole block so the local sort sees every
            // member. The original sortArgs still carries the page for HandleLocalSort.
            SortArgs sortArgsAll = new SortArgs(0, 0, sortArgs.order, sortArgs.sort_by);
            var reply = await quote.RequestSortedCollectionV2(block.id, sortArgsAll);
            return await HandleLocalSort(reply, sortArgs);
        }
        else
        {
            return await quote.RequestSortedCollectionV2(block.id, sortArgs);
        }
    }

    /// <summary>
    /// Validates a server reply, then re-sorts its securities locally. A bad or empty reply is
    /// returned as it came, without a realtime request.
    /// </summary>
    private static Task<ISortedCollectionData> HandleLocalSort(ISortedCollectionData reply, SortArgs sortArgs)
    {
        reply = ValidateFullCollection(reply);
        if (!reply.IsBad && reply.securities is { Count: > 0 })
        {
            return HandleLocalSort(reply.securities, sortArgs);
        }

        return Task.FromResult(reply);
    }

    /// <summary>
    /// A reply not flagged bad whose total is above 0 but whose securities are null or empty
    /// becomes a new bad reply that keeps the total. For example, total 50 with no list gives IsBad
    /// true and total 50. Every other reply is returned as is.
    /// </summary>
    private static ISortedCollectionData ValidateFullCollection(ISortedCollectionData reply)
    {
        if (!reply.IsBad && reply.total > 0 && reply.securities is not { Count: > 0 })
        {
            return new SortedSecurityReply
            {
                IsBad = true,
                total = reply.total
            };
        }

        return reply;
    }

    /// <summary>
    /// Requests only the sort field's realtime value for each security, sorts on a pool thread,
    /// then pages. A null list counts as empty, and a null sort field returns an empty reply with
    /// total 0.
    /// </summary>
    private static async Task<ISortedCollectionData> HandleLocalSort(List<Security> securities, SortArgs sortArgs)
    {
        securities ??= new List<Security>();
        var reply = new SortedSecurityReply();

        QuoteField? sortField = sortArgs.sort_by;
        if (sortField == null)
        {
            return reply;
        }

        var realReply = await ServiceLocator
            .GetService<IQuoteDataCore>()
            .RequestRealtimeV2(securities, [sortField]);

        var realtimeData = realReply.data;
        var sortedData = await Task.Run(() =>
        {
            // For futures_price_diff, three fixed securities lose their realtime entries.
            // BuildLocalSortData then gives them empty values, so they take the missing-value
            // sentinel and sort to the end.
            if (sortArgs.sort_by.Equals(QuoteFields.futures_price_diff) && realtimeData.Count > 0)
            {
                realtimeData.Remove(Security.FromString("USHI1B0016"));
                realtimeData.Remove(Security.FromString("USHI1B0905"));
                realtimeData.Remove(Security.FromString("USZI399300"));
            }

            // Begin 0 with count 0 asks for everything, so count becomes the list size. The new
            // SortArgs is local, so the caller's object is unchanged.
            if (sortArgs.count == 0 && sortArgs.begin == 0)
            {
                sortArgs = new SortArgs(sortArgs.begin, securities.Count, sortArgs.order, sortArgs.sort_by);
            }

            return OrderBy(BuildLocalSortData(securities, realtimeData), sortArgs);
        });

        reply.securities = sortedData.securities;
        reply.total = sortedData.total;
        // The result always carries a list, never null.
        reply.securities ??= new List<Security>();

        return reply;
    }

    /// <summary>
    /// Yields every input security once, in input order. A security without realtime data is paired
    /// with an empty dictionary, so it still appears and takes the missing-value sentinel.
    /// </summary>
    private static IEnumerable<KeyValuePair<Security, Dictionary<QuoteField, object>>> BuildLocalSortData(
        IEnumerable<Security> securities,
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>>? realtimeData)
    {
        foreach (var security in securities)
        {
            if (realtimeData != null && realtimeData.TryGetValue(security, out var values))
            {
                yield return new KeyValuePair<Security, Dictionary<QuoteField, object>>(security, values);
            }
            else
            {
                yield return new KeyValuePair<Security, Dictionary<QuoteField, object>>(security, new Dictionary<QuoteField, object>());
            }
        }
    }

    /// <summary>
    /// Keeps the input order and only pages. total is the size of the whole list, not of the page.
    /// </summary>
    private static ISortedCollectionData HandleForbidenSort(List<Security> securities, SortArgs sortArgs)
    {
        var reply = new SortedSecurityReply();

        // Begin 0 and count 0 mean the whole list. For example, 10 securities with begin 8 and
        // count 5 give count 2, a page of items 8 and 9, and total 10. An empty input gives an
        // empty page with total 0.
        if (sortArgs.count == 0 && sortArgs.begin == 0)
        {
            sortArgs = new SortArgs(sortArgs.begin, securities.Count, sortArgs.order, sortArgs.sort_by);
        }

        var count = securities.Count - sortArgs.begin;
        if (count > 0)
        {
            reply.securities = securities.GetRange(sortArgs.begin, Math.Min(count, Math.Min(sortArgs.count, securities.Count)));
            reply.total = securities.Count;
        }
        reply.securities ??= new List<Security>();

        return reply;
    }

    /// <summary>
    /// IsBad can be set only at construction, and securities starts as an empty list.
    /// </summary>
    private sealed class SortedSecurityReply : ISortedCollectionData
    {
        public bool IsBad { get; init; }
        public int total { get; set; }
        public List<Security> securities { get; set; } = [];
    }
    /// <summary>
    /// These fields are sorted here from realtime values instead of by the quote service. They
    /// cover rise amounts, rise percentages, daily position increase and futures price difference.
    /// </summary>
    public static bool IsLocalSortField(QuoteField sortField)
    {
        return
            sortField.Equals(QuoteFields.position_increase_daily) ||
            sortField.Equals(QuoteFields.futures_price_diff) ||
            sortField.Equals(QuoteFields.rise_amount) ||
            sortField.Equals(QuoteFields.futures_rise_amount) ||
            sortField.Equals(QuoteFields.rise_amount_byOpen) ||
            sortField.Equals(QuoteFields.rise_amount_byPreClose) ||
            sortField.Equals(QuoteFields.rise_percentage) ||
            sortField.Equals(QuoteFields.futures_rise_percentage) ||
            sortField.Equals(QuoteFields.rise_percentage_byOpen) ||
            sortField.Equals(QuoteFields.rise_percentage_byPreClose);
    }

    /// <summary>
    /// Sorts by each security's value for sort_by, then takes count items from begin; total is the
    /// full sorted count, not the page size. For example, 10 items with begin 4 and count 10 leave
    /// 6, giving a page of items 4 to 9 and total 10.
    /// </summary>
    private static SortedSecurityReply OrderBy(IEnumerable<KeyValuePair<Security, Dictionary<QuoteField, object>>> data, SortArgs grid_sort_args)
    {
        // Missing and bad values become double.MinValue when descending and double.MaxValue when
        // ascending, so in both directions they fall to the end.
        var orderedData = (grid_sort_args.order == SortOrder.Ascending
            ? data.OrderBy(v => OrderByPriority(GetSortValue(v.Value, grid_sort_args.sort_by, grid_sort_args.order), grid_sort_args.order))
            : data.OrderByDescending(v => OrderByPriority(GetSortValue(v.Value, grid_sort_args.sort_by, grid_sort_args.order), grid_sort_args.order))).ToList();

        var total = orderedData.Count - grid_sort_args.begin;
        var securitiesBeforeSort = new List<Security>();
        // A begin at or past the end leaves the page empty, while total still reports every item.
        if (total > 0)
        {
            securitiesBeforeSort = orderedData.Select(it => it.Key).ToList().GetRange(grid_sort_args.begin, Math.Min(total, Math.Min(grid_sort_args.count, orderedData.Count)));
        }

        return new SortedSecurityReply { securities = securitiesBeforeSort, total = orderedData.Count };

        // Replaces a value that IsBad() flags with the end-of-list sentinel for this direction;
        // other values pass through unchanged.
        static object OrderByPriority(object? value, SortOrder order)
        {
            if (value.IsBad() && order == SortOrder.Descending)
                return double.MinValue;
            return value.IsBad() ? double.MaxValue : value;
        }
    }

    /// <summary>
    /// Returns the first value found among the field and its substitutes, or else the end-of-list
    /// sentinel for the direction.
    /// </summary>
    private static object GetSortValue(Dictionary<QuoteField, object>? values, QuoteField sortField, SortOrder order)
    {
        if (TryGetSortValue(values, sortField, out var value))
        {
            return value;
        }

        return order == SortOrder.Descending ? double.MinValue : double.MaxValue;
    }

    /// <summary>
    /// Tries the requested field first, then its substitutes in GetCompatibleSortFields order, and
    /// stops at the first key present. A null dictionary finds nothing.
    /// </summary>
    private static bool TryGetSortValue(Dictionary<QuoteField, object>? values, QuoteField sortField, out object value)
    {
        value = null!;
        if (values == null)
            return false;

        foreach (var field in GetCompatibleSortFields(sortField))
        {
            if (values.TryGetValue(field, out value!))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Percentage fields substitute only for other percentage fields, and amount fields only for
    /// amount fields. For example, a security sorted by futures_rise_percentage without that value
    /// falls back to rise_percentage_byPreClose, then rise_percentage_byOpen, then rise_percentage.
    /// Any other field yields only itself.
    /// </summary>
    private static IEnumerable<QuoteField> GetCompatibleSortFields(QuoteField sortField)
    {
        yield return sortField;

        if (sortField.Equals(QuoteFields.futures_rise_percentage))
        {
            yield return QuoteFields.rise_percentage_byPreClose;
            yield return QuoteFields.rise_percentage_byOpen;
            yield return QuoteFields.rise_percentage;
        }
        else if (sortField.Equals(QuoteFields.rise_percentage_byPreClose))
        {
            yield return QuoteFields.futures_rise_percentage;
            yield return QuoteFields.rise_percentage_byOpen;
            yield return QuoteFields.rise_percentage;
        }
        else if (sortField.Equals(QuoteFields.rise_percentage_byOpen))
        {
            yield return QuoteFields.futures_rise_percentage;
            yield return QuoteFields.rise_percentage_byPreClose;
            yield return QuoteFields.rise_percentage;
        }
        else if (sortField.Equals(QuoteFields.rise_percentage))
        {
            yield return QuoteFields.rise_percentage_byPreClose;
            yield return QuoteFields.futures_rise_percentage;
            yield return QuoteFields.rise_percentage_byOpen;
        }
        else if (sortField.Equals(QuoteFields.futures_rise_amount))
        {
            yield return QuoteFields.rise_amount_byPreClose;
            yield return QuoteFields.rise_amount_byOpen;
            yield return QuoteFields.rise_amount;
        }
        else if (sortField.Equals(QuoteFields.rise_amount_byPreClose))
        {
            yield return QuoteFields.futures_rise_amount;
            yield return QuoteFields.rise_amount_byOpen;
            yield return QuoteFields.rise_amount;
        }
        else if (sortField.Equals(QuoteFields.rise_amount_byOpen))
        {
            yield return QuoteFields.futures_rise_amount;
            yield return QuoteFields.rise_amount_byPreClose;
            yield return QuoteFields.rise_amount;
        }
        else if (sortField.Equals(QuoteFields.rise_amount))
        {
            yield return QuoteFields.rise_amount_byPreClose;
            yield return QuoteFields.futures_rise_amount;
            yield return QuoteFields.rise_amount_byOpen;
        }
    }
    #endregion
}
