/*
 * Turns a block, plus optional sort and paging arguments, into one page of sorted securities.
 * GetSortSecuritiesByBlockid picks a source by block kind: the recent list, foreign futures,
 * industry peers of a linked security, a whole market, a night-trading subset of a market, or a
 * generic block collection. Each source either lets the quote service sort and page, or, for
 * fields IsLocalSortField accepts, fetches the whole list unpaged and sorts it on the client.
 * Client sorting requests the realtime value of the sort field, pairs it with each security, puts
 * bad or missing values last and cuts the page from begin and count. In the client-side paths,
 * begin 0 with count 0 means the whole list.
 */
using GalvaRia.Business.WatchList;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Business.SecurityRequests
{
    public class BlockSecurityRequestManager
    {
        /// <summary>
        /// Reply built by this class: securities is the returned page and total the size of the
        /// full result.
        /// </summary>
        private sealed class SortedSecurityReply : ISortedCollectionData
        {
            public int total { get; set; }
            public List<Security> securities { get; set; } = new List<Security>();
        }

        /// <summary>
        /// The first matching test wins, so the order of the checks decides which source a block
        /// that fits several tests goes to. Any block no earlier test claims is requested as a
        /// generic sorted collection.
        /// </summary>
        public static async Task<ISortedCollectionData> GetSortSecuritiesByBlockid(Block block, SortArgs? sortArgs = null, Security? industryLinkSecurity = null)
        {
            ISortedCollectionData? sortedSecurities = null;
            if (block.Equals(Blocks.local_securities) || block.Equals(Blocks.my_favourite))
            {
                // For these two blocks nothing is requested and null is returned.
                return sortedSecurities;
            }
            if (block.Equals(Blocks.my_recent))
            {
                sortedSecurities = await GetSortRecentSecurities(sortArgs);
            }
            else if (block.Equals(Blocks.foreign_futures))
            {
                sortedSecurities = await GetSortForeignSecurities(sortArgs);
            }
            else if (block.isBlockStockId())
            {
                sortedSecurities = await GetSortBlockStockSecurities(block, sortArgs);
            }
            else if (block.Equals(Blocks.industry_type))
            {
                sortedSecurities = await GetSortIndustrySecurities(sortArgs, industryLinkSecurity);
            }
            else if (block.isMarketBlock())
            {
                sortedSecurities = await GetSortMarketSecurities(block, sortArgs);
            }
            else if (block.isNightBlock() && Blocks.NightBlockDic.TryGetValue(block, out Block market_block))
            {
                // This branch runs only when NightBlockDic maps the night block to a market block,
                // and the mapped market block is what is passed on; otherwise the block falls
                // through to the generic collection request.
                sortedSecurities = await GetSortNightBlockSecurities(market_block, sortArgs);
            }
            else
            {
                sortedSecurities = await GetSortBlockSecurities(block, sortArgs);
            }
            return sortedSecurities;
        }

        /// <summary>
        /// Three-way choice on the sort field: forbidden fields, zero included, keep the caller's
        /// order and only page it. Client-sortable fields are sorted here from realtime values.
        /// Every other field is sent with the list to the quote service to sort and page.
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
            else
            {
                return await ServiceLocator.GetService<IQuoteDataCore>().RequestSortedSecuritiesV2(securities, gridSortArgs);
            }
        }

        private static async Task<ISortedCollectionData> GetSortRecentSecurities(SortArgs? sortArgs = null)
        {
            // The recent list is returned as is, with total equal to its length, when no sort
            // arguments are given, the list is empty or the sort field is zero.
            List<Security> securities = RecentSecuritiesManager.GetSecurities();
            if (sortArgs != null && securities.Count > 0 && !sortArgs.sort_by.Equals(QuoteFields.zero))
            {
                if (IsLocalSortField(sortArgs.sort_by))
                {
                    return await HandleLocalSort(securities, sortArgs);
                }
                else
                {
                    return await ServiceLocator.GetService<IQuoteDataCore>().RequestSortedSecuritiesV2(securities, sortArgs);
                }
            }
            SortedSecurityReply reply = new SortedSecurityReply();
            reply.securities = securities;
            reply.total = securities.Count;
            return reply;
        }

        private static async Task<ISortedCollectionData> GetSortForeignSecurities(SortArgs? sortArgs = null)
        {
            SortedSecurityReply reply = new SortedSecurityReply();
            // ConfigureAwait(false) lets the rest of this method continue off the caller's
            // synchronisation context.
            var responseResult = await GalvaRia.Business.MarketClassification.ForeignFuturesManager.GetForeignFuturesAsync().ConfigureAwait(false);
            // This reply, holding the full unsorted list, is returned only when no sort applies; a
            // sort result replaces it otherwise.
            reply.securities = responseResult;
            reply.total = responseResult.Count;
            if (sortArgs != null && responseResult.Count > 0 && !sortArgs.sort_by.Equals(QuoteFields.zero))
            {
                if (IsLocalSortField(sortArgs.sort_by))
                {
                    return await HandleLocalSort(responseResult, sortArgs);
                }
                else
                {
                    return await ServiceLocator.GetService<IQuoteDataCore>().RequestSortedSecuritiesV2(responseResult, sortArgs);
                }
            }
            return reply;
        }


        private static async Task<ISortedCollectionData?> GetSortBlockStockSecurities(Block block, SortArgs? sortArgs = null)
        {
            // The list handed to both sort paths starts empty; without sort arguments, or with
            // sort field zero, the method returns null.
            List<Security> securities = new List<Security>();
            if (sortArgs != null && !sortArgs.sort_by.Equals(QuoteFields.zero))
            {
                if (IsLocalSortField(sortArgs.sort_by))
                {
                    return await HandleLocalSort(securities, sortArgs);
                }
                else
                {
                    return await ServiceLocator.GetService<IQuoteDataCore>().RequestSortedSecuritiesV2(securities, sortArgs);
                }
            }
            return null;
        }


        private static async Task<ISortedCollectionData?> GetSortIndustrySecurities(SortArgs? sortArgs = null, Security? industryLinkSecurity = null)
        {
            // A missing link security is replaced by Security.BadSecurity, so the
            // related-securities request is still made.
            if (industryLinkSecurity == null)
            {
                industryLinkSecurity = Security.BadSecurity;
            }
            var quoteData = ServiceLocator.GetService<IQuoteDataCore>();
            // Without a usable sort field, all related securities (begin 0, count 0) are requested
            // ordered by full_code descending.
            if (sortArgs == null || (sortArgs != null && sortArgs.sort_by.Equals(QuoteFields.zero)))
            {
                return await quoteData.RequestRelatedSecuritiesV2(industryLinkSecurity, 0, 0, QuoteFields.full_code, SortOrder.descending);
            }
            else if (IsLocalSortField(sortArgs.sort_by))
            {
                // For client-sortable fields the related list is fetched unpaged, then
                // HandleLocalSort orders it and applies the caller's begin and count.
                var reply = await quoteData.RequestRelatedSecuritiesV2(industryLinkSecurity, 0, 0, sortArgs.sort_by, sortArgs.order);
                return await HandleLocalSort(reply.securities, sortArgs);
            }
            else
            {
                // The quote service sorts and pages here; count is narrowed to short for this
                // call.
                return await quoteData.RequestRelatedSecuritiesV2(industryLinkSecurity, sortArgs.begin, (short)sortArgs.count, sortArgs.sort_by, sortArgs.order);
            }
        }

        private static async Task<ISortedCollectionData?> GetSortMarketSecurities(Block block, SortArgs? sortArgs = null)
        {
            if (sortArgs == null)
            {
                LogHelper.Quote.LogFatal("error: block为需要市场请求的block时，排序参数必须不能为null！！！！！！");
                return null;
            }
            Market? market = block.TryGetBlockMarket();
            if (market == null)
            {
                LogHelper.Quote.LogFatal("error: market不能为null！！！！！！");
                return null;
            }
            // A zero sort field is replaced by full_code ascending on the caller's SortArgs object
            // itself, so the caller sees the changed field and order afterwards.
            if (sortArgs.sort_by.Equals(QuoteFields.zero))
            {
                sortArgs.sort_by = QuoteFields.full_code;
                sortArgs.order = SortOrder.ascending;
            }
            var quoteData = ServiceLocator.GetService<IQuoteDataCore>();
            if (IsLocalSortField(sortArgs.sort_by))
            {
                // As in the industry path, the whole market list is fetched unpaged, then sorted
                // and paged locally.
                var reply = await quoteData.RequestMarketSecurityListV2(market, 0, 0, sortArgs.sort_by, sortArgs.order);
                return await HandleLocalSort(reply.securities, sortArgs);
            }
            else
            {
                return await quoteData.RequestMarketSecurityListV2(market, sortArgs.begin, (short)sortArgs.count, sortArgs.sort_by, sortArgs.order);
            }
        }


        private static async Task<ISortedCollectionData?> GetSortNightBlockSecurities(Block block, SortArgs? sortArgs = null)
        {
            // The market request gets a copy with begin and count 0 so the full list comes back;
            // paging waits until after filtering, since filtering changes the count. A null
            // sortArgs is passed through, and GetSortMarketSecurities then logs and returns null.
            SortArgs? array_Search_Args = sortArgs != null ? new SortArgs(0, 0, sortArgs.order, sortArgs.sort_by) : sortArgs;
            ISortedCollectionData reply = await GetSortMarketSecurities(block, array_Search_Args);
            if (sortArgs != null)
            {
                // 在获取板块证券的时候使用了市场MarketTypes.FBMN_CXQH，会有重复的数据，要去除重复数据，排序方式是按照MarketTypes的顺序
                await VarietyManager.InitVariety();
                Market? market = block.TryGetBlockMarket();
                // Keeps only securities whose variety code, derived from the code and the block's
                // market, has a loaded VarietyInfo marked IsNightTrading; InitVariety must finish
                // first so VarietyInfos is filled. Distinct then drops repeats while keeping
                // first-seen order, so the earlier sort order survives.
                reply.securities = reply.securities.Where(security => {
                    string varietyCode = new Code_F(security.Code.ToString(), market).GetVarietyCode();
                    return VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo? varietyInfo) && varietyInfo!.IsNightTrading;
                }).Distinct().ToList();
                // total is the filtered count before paging.
                reply.total = reply.securities.Count;
                // 排序查询再截取当前页的数据
                if (sortArgs.begin < reply.total && sortArgs.count != 0)
                {
                    // Example: 45 night securities, begin 40, count 20 gives GetRange(40, min(20,
                    // 5)), so 5 securities with total 45. When begin is at or past the total, or
                    // count is 0, the whole filtered list stays.
                    reply.securities = reply.securities.GetRange(sortArgs.begin, System.Math.Min(sortArgs.count, reply.total - sortArgs.begin));
                }
            }
            return reply;
        }


        private static async Task<ISortedCollectionData?> GetSortBlockSecurities(Block block, SortArgs? sortArgs = null)
        {
            if (sortArgs == null)
            {
                LogHelper.Quote.LogFatal("error: block为需要板块请求的block时，排序参数必须不能为null！！！！！！");
                return null;
            }
            // As in the market path, a zero field is rewritten on the caller's own SortArgs.
            if (sortArgs.sort_by.Equals(QuoteFields.zero))
            {
                sortArgs.sort_by = QuoteFields.full_code;
                sortArgs.order = SortOrder.ascending;
            }
            var quoteData = ServiceLocator.GetService<IQuoteDataCore>();
            if (IsLocalSortField(sortArgs.sort_by))
            {
                // A copy with begin and count 0 requests the whole collection in the chosen order;
                // the caller's original arguments then drive sorting and paging in
                // HandleLocalSort.
                SortArgs array_Search_Args = new SortArgs(0, 0, sortArgs.order, sortArgs.sort_by);
                var reply = await quoteData.RequestSortedCollectionV2(block.id, array_Search_Args);
                return await HandleLocalSort(reply.securities, sortArgs);
            }
            else
            {
                // The caller's arguments go straight through, so the service does both sorting and
                // paging.
                return await quoteData.RequestSortedCollectionV2(block.id, sortArgs);
            }
        }


        private static async Task<ISortedCollectionData> HandleLocalSort(List<Security> securities, SortArgs sortArgs)
        {
            // A null list is treated as empty, so the request and paging still run and an empty
            // page comes back.
            if (securities == null)
            {
                securities = new List<Security>();
            }
            var reply = new SortedSecurityReply();
            var field = sortArgs.sort_by;
            // Without a sort field the reply is empty with total 0.
            if (field == null)
            {
                return reply;
            }
            // Only the one sort field is requested; securities absent from the answer are still
            // sorted, as having no value.
            var returnValues = await ServiceLocator.GetService<IQuoteDataCore>().RequestRealtimeV2(securities, new List<QuoteField>() { field });
            var realtimeData = returnValues.data;

            // Sorting and paging run on a thread-pool task so the caller's thread is not held
            // during ordering.
            var sortedReply = await Task.Run(() =>
            {
                // For futures_price_diff these three securities are removed from the realtime
                // data, so BuildLocalSortData gives them empty value sets and they sort last in
                // either direction.
                if (sortArgs.sort_by.Equals(QuoteFields.futures_price_diff) && realtimeData.Count > 0)
                {
                    realtimeData.Remove(Security.FromString("USHI1B0016"));
                    realtimeData.Remove(Security.FromString("USHI1B0905"));
                    realtimeData.Remove(Security.FromString("USZI399300"));
                }

                // Example: with 120 securities, begin 0 and count 0 become SortArgs(0, 120). Only
                // the local parameter is replaced; the caller's SortArgs is unchanged.
                if(sortArgs.count == 0 && sortArgs.begin == 0)
                {
                    sortArgs = new SortArgs(sortArgs.begin, securities.Count, sortArgs.order, sortArgs.sort_by);
                }
                var qset = BuildLocalSortData(securities, realtimeData);
                return OrderBy(qset, sortArgs);
            });
            reply.securities = sortedReply.securities;
            reply.total = sortedReply.total;
            if (reply.securities == null)
            {
                reply.securities = new List<Security>();
            }
            return reply;
        }

        /// <summary>
        /// Lazily pairs each input security with its realtime values, in input order. A security
        /// with no entry, or any security when realtimeData is null, gets an empty dictionary, so
        /// it is still sorted and counted rather than dropped.
        /// </summary>
        private static IEnumerable<KeyValuePair<Security, Dictionary<QuoteField, object>>> BuildLocalSortData(IEnumerable<Security> securities, IReadOnlyDictionary<Security, Dictionary<QuoteField, object>>? realtimeData)
        {
            foreach (Security security in securities)
            {
                if (realtimeData != null && realtimeData.TryGetValue(security, out Dictionary<QuoteField, object>? values))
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
        /// Pages the list in its given order without sorting. Example: 50 securities, begin 40,
        /// count 20 give resultCount 10 and GetRange(40, 10). When begin is at or past the list
        /// length the page is empty and total stays 0.
        /// </summary>
        private static ISortedCollectionData HandleForbidenSort(List<Security> securities, SortArgs sortArgs)
        {
            var sortedSecurities = new SortedSecurityReply();
            // Same whole-list rule as in HandleLocalSort, applied to the local copy of the
            // arguments.
            if (sortArgs.count == 0 && sortArgs.begin == 0)
            {
                sortArgs = new SortArgs(sortArgs.begin, securities.Count, sortArgs.order, sortArgs.sort_by);
            }
            int resultCount = securities.Count - sortArgs.begin;
            if (resultCount > 0)
            {
                List<Security> paginated = securities.GetRange(sortArgs.begin, System.Math.Min(resultCount, System.Math.Min(sortArgs.count, securities.Count)));
                sortedSecurities.securities = paginated;
                // As in OrderBy, total is the full list count, not the page length.
                sortedSecurities.total = securities.Count;
            }
            if (sortedSecurities.securities == null)
            {
                sortedSecurities.securities = new List<Security>();
            }
            return sortedSecurities;
        }


        /// <summary>
        /// Fields that are never sorted; with any of them GetSortLocalSecurities only pages the
        /// list. zero is included because it stands for no sort field.
        /// </summary>
        static List<QuoteField> forbidSortField = new()
        {
            QuoteFields.zero,
            QuoteFields.ETF_ZJZ,
            QuoteFields.IsEarningCYB
        };

        /// <summary>
        /// Ten fields sorted here from realtime values rather than by the quote service. Every
        /// fetch path checks this before choosing between an unpaged request followed by
        /// HandleLocalSort and a server-side sort.
        /// </summary>
        public static bool IsLocalSortField(QuoteField sortField)
        {
            return sortField.Equals(QuoteFields.position_increase_daily)
                || sortField.Equals(QuoteFields.futures_price_diff)
                || sortField.Equals(QuoteFields.rise_amount)
                || sortField.Equals(QuoteFields.futures_rise_amount)
                || sortField.Equals(QuoteFields.rise_amount_byOpen)
                || sortField.Equals(QuoteFields.rise_amount_byPreClose)
                || sortField.Equals(QuoteFields.rise_percentage)
                || sortField.Equals(QuoteFields.futures_rise_percentage)
                || sortField.Equals(QuoteFields.rise_percentage_byOpen)
                || sortField.Equals(QuoteFields.rise_percentage_byPreClose);
        }

        /// <summary>
        /// The sort key sends bad values to the end of either order: a bad value becomes
        /// double.MinValue when descending and double.MaxValue when ascending. This matches what
        /// GetSortValue returns for a missing value, and good values are compared as they are.
        /// </summary>
        private static SortedSecurityReply OrderBy(IEnumerable<KeyValuePair<Security, Dictionary<QuoteField, object>>> data, SortArgs grid_sort_args)
        {
            Func<KeyValuePair<Security, Dictionary<QuoteField, object>>, object> sortKey = v =>
            {
                object value = GetSortValue(v.Value, grid_sort_args.sort_by, grid_sort_args.order);
                if (FieldValueExtension.IsBad(value) && grid_sort_args.order == SortOrder.descending)
                {
                    return double.MinValue;
                }
                if (!FieldValueExtension.IsBad(value))
                {
                    return value;
                }
                return double.MaxValue;
            };

            // LINQ OrderBy and OrderByDescending are stable, so rows with equal keys keep their
            // input order.
            var sorted = grid_sort_args.order == SortOrder.ascending
                ? data.OrderBy(sortKey)
                : data.OrderByDescending(sortKey);

            List<KeyValuePair<Security, Dictionary<QuoteField, object>>> alldata = sorted.ToList();
            // Example: 30 sorted rows, begin 25, count 10 give resultCount 5, so the page is
            // GetRange(25, min(5, min(10, 30))), 5 securities, while total stays 30. A begin at or
            // past the row count gives an empty page.
            int resultCount = alldata.Count - grid_sort_args.begin;
            List<Security> securities = new();

            if (resultCount > 0)
            {
                securities = alldata.Select(it => it.Key).ToList()
                    .GetRange(grid_sort_args.begin, System.Math.Min(resultCount, System.Math.Min(grid_sort_args.count, alldata.Count)));
            }

            return new SortedSecurityReply
            {
                securities = securities,
                total = alldata.Count
            };
        }

        /// <summary>
        /// When no compatible field holds a value, the result is double.MinValue in descending
        /// order and double.MaxValue otherwise, which puts the row last.
        /// </summary>
        private static object GetSortValue(Dictionary<QuoteField, object> values, QuoteField sortField, SortOrder order)
        {
            return TryGetSortValue(values, sortField, out object? value)
                ? value!
                : order == SortOrder.descending ? double.MinValue : double.MaxValue;
        }

        /// <summary>
        /// Tries the requested field and then its fallbacks, returning the first value found; a
        /// null dictionary counts as having no value.
        /// </summary>
        private static bool TryGetSortValue(Dictionary<QuoteField, object> values, QuoteField sortField, out object? value)
        {
            value = null;
            if (values == null)
            {
                return false;
            }

            foreach (QuoteField compatibleField in GetCompatibleSortFields(sortField))
            {
                if (values.TryGetValue(compatibleField, out value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The requested field always comes first, followed by the other members of its family: the
        /// four rise-percentage fields fall back to each other, as do the four rise-amount fields.
        /// Any other field, such as futures_price_diff, yields only itself. Example: sorting by
        /// rise_percentage on a row holding only rise_percentage_byPreClose uses that value, found
        /// second.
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
    }
}
