/*
 * Loads futures reference data once per process and caches it on a single lazily created instance.
 * The cached data is the contract list of five exchange markets and two blocks, the same contracts
 * grouped by variety code, a commodity index variety map, and an industry-to-variety map. Each
 * public getter first awaits one or both Ensure methods. These share one semaphore and use a flag
 * check before and after taking it, so at most one load runs at a time and a finished load is not
 * repeated. GetIndustrySecuritiesAsync needs both loads: it resolves an industry name to ordered
 * variety codes, then to their contracts.
 */
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.FuturesWeb;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.Business.SecurityRequests;
using System.Text.Json.Nodes;

namespace GalvaRia.Business.MarketClassification;

/// <summary>
/// 期货分类次级数据服务
/// 负责按需拉取期货基础品种集合与行业分类映射
/// </summary>
public sealed class FuturesIndustryClassService
{
    //1.定义字段区
    private static readonly Lazy<FuturesIndustryClassService> _lazy = new Lazy<FuturesIndustryClassService>(() => new FuturesIndustryClassService());
    /// <summary>
    /// Shared by both Ensure methods, so a base-data load and an industry load never run together;
    /// a caller of one can wait behind a load of the other.
    /// </summary>
    private static readonly SemaphoreSlim _initGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Both flags are read without the gate as a fast path and set only after every field of their
    /// load has been assigned.
    /// </summary>
    private bool _baseDataInitialized;
    private bool _industryInitialized;
    /// <summary>
    /// Ordinal comparer, so industry names must match the config's tab names exactly, including
    /// case.
    /// </summary>
    private Dictionary<string, List<string>> _industryVarietyDic = new Dictionary<string, List<string>>(StringComparer.Ordinal);
    private Dictionary<string, List<string>> _commodityIndexVarietyDic = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are upper-cased variety codes taken from contract codes, and lookups ignore case, so a
    /// lower-case variety code from a caller still matches.
    /// </summary>
    private Dictionary<string, List<Security>> _varietySecuritiesDic = new Dictionary<string, List<Security>>(StringComparer.OrdinalIgnoreCase);
    private List<Security> _allFuturesSecurities = new List<Security>();
    //2.定义属性区
    public static FuturesIndustryClassService Instance => _lazy.Value;
    //3.定义构造函数
    private FuturesIndustryClassService()
    {
    }
    /// <summary>
    /// 获取期货行业-品种映射表
    /// </summary>
    public async Task<IReadOnlyDictionary<string, List<string>>> GetIndustryVarietyDicAsync()
    {
        // A response with a non-zero code still marks the map as initialized, so an empty result
        // stays until the process restarts; a request that throws is tried again on the next call.
        await EnsureIndustryInitializedAsync().ConfigureAwait(false);
        return _industryVarietyDic;
    }

    /// <summary>
    /// 获取商品指数品种列表
    /// </summary>
    public async Task<List<Security>> GetCommodityIndexSecuritiesAsync()
    {
        await EnsureBaseDataInitializedAsync().ConfigureAwait(false);
        // Only the keys of the commodity index map are used; each key becomes a security in the
        // CommodityIndex market, and the variety lists stored as values are ignored here.
        return _commodityIndexVarietyDic.Keys
            .Select(code => new Security(GalvaRia.ServiceBase.MarketData.Markets.CommodityIndex, new GalvaRia.Model.Code(code)))
            .ToList();
    }

    /// <summary>
    /// 根据行业名称获取该行业下的证券列表
    /// </summary>
    /// <param name="industryName">行业名称</param>
    public async Task<List<Security>> GetIndustrySecuritiesAsync(string industryName)
    {
        // Industry config is awaited first, then base data; each call takes the gate separately,
        // so the two loads run one after the other.
        await EnsureIndustryInitializedAsync().ConfigureAwait(false);
        await EnsureBaseDataInitializedAsync().ConfigureAwait(false);
        // Lookup is exact and case-sensitive; an unknown industry yields an empty list. A null
        // name makes Dictionary.TryGetValue throw ArgumentNullException.
        if (!_industryVarietyDic.TryGetValue(industryName, out List<string>? varietyCodes))
        {
            return new List<Security>();
        }
        List<Security> securities = new List<Security>();
        // Guards against the same contract reaching the result twice, for example when a variety
        // code is repeated in one industry. Which contracts count as equal is decided by
        // Security's equality.
        HashSet<Security> uniqueSet = new HashSet<Security>();
        // Output order follows the industry's configured variety order, then each variety's
        // contract order from the cached list; varieties with no contracts are skipped.
        foreach (string varietyCode in varietyCodes)
        {
            if (_varietySecuritiesDic.TryGetValue(varietyCode, out List<Security>? varietySecurities))
            {
                foreach (Security securityItem in varietySecurities)
                {
                    if (uniqueSet.Add(securityItem))
                    {
                        securities.Add(securityItem);
                    }
                }
            }
        }
        return securities;
    }

    /// <summary>
    /// 根据品种编码获取该品种下合约证券列表
    /// </summary>
    /// <param name="varietyCode">品种编码</param>
    public async Task<List<Security>> GetVarietySecuritiesAsync(string varietyCode)
    {
        await EnsureBaseDataInitializedAsync().ConfigureAwait(false);
        // Base data is loaded even for a blank code, so the first call always pays the load cost.
        if (string.IsNullOrWhiteSpace(varietyCode))
        {
            return new List<Security>();
        }
        if (_varietySecuritiesDic.TryGetValue(varietyCode, out List<Security>? securities))
        {
            // Returns a copy, so a caller that changes the list cannot alter the cached grouping.
            return new List<Security>(securities);
        }
        return new List<Security>();
    }

    private async Task EnsureBaseDataInitializedAsync()
    {
        //1.检查基础数据是否已初始化
        if (_baseDataInitialized)
        {
            return;
        }
        //2.串行化请求基础数据
        await _initGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_baseDataInitialized)
            {
                return;
            }
            // If the market or block requests throw, the exception propagates and the flag stays
            // false, so the next call reloads everything. The fields may already hold partly
            // replaced data in that case.
            _allFuturesSecurities = await RequestAllFuturesSecuritiesAsync().ConfigureAwait(false);
            _varietySecuritiesDic = BuildVarietySecuritiesDictionary(_allFuturesSecurities);
            // This request catches its own errors and returns an empty map, so a failed commodity
            // index request is cached as empty until restart.
            _commodityIndexVarietyDic = await RequestCommodityIndexVarietyDicAsync().ConfigureAwait(false);
            _baseDataInitialized = true;
        }
        finally
        {
            _initGate.Release();
        }
    }

    private async Task EnsureIndustryInitializedAsync()
    {
        //1.检查行业配置是否已初始化
        if (_industryInitialized)
        {
            return;
        }
        //2.串行化请求行业配置
        await _initGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_industryInitialized)
            {
                return;
            }
            try
            {
                // The flag is set only when the request returns. An exception leaves the old map
                // in place and the flag false.
                _industryVarietyDic = await RequestIndustryVarietyDicAsync().ConfigureAwait(false);
                _industryInitialized = true;
            }
            catch (Exception)
            {
                // Left uninitialized so the next caller requests the config again.
            }
        }
        finally
        {
            _initGate.Release();
        }
    }

    /// <summary>
    /// 期货五家交易所 + index_futures / country_futures 证券列表
    /// </summary>
    private static async Task<List<Security>> RequestAllFuturesSecuritiesAsync()
    {
        IQuoteDataCore quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
        List<Security> securities = new List<Security>();
        await AddMarketSecuritiesAsync(quoteCore, securities, GalvaRia.ServiceBase.MarketData.Markets.ShangHaiFutures).ConfigureAwait(false);
        await AddMarketSecuritiesAsync(quoteCore, securities, GalvaRia.ServiceBase.MarketData.Markets.DaLianFutures).ConfigureAwait(false);
        await AddMarketSecuritiesAsync(quoteCore, securities, GalvaRia.ServiceBase.MarketData.Markets.DaLianAvgFutures).ConfigureAwait(false);
        await AddMarketSecuritiesAsync(quoteCore, securities, GalvaRia.ServiceBase.MarketData.Markets.ZhengZhouFutures).ConfigureAwait(false);
        await AddMarketSecuritiesAsync(quoteCore, securities, GalvaRia.ServiceBase.MarketData.Markets.GuangZhouFutures).ConfigureAwait(false);
        await AddBlockSecuritiesAsync(securities, GalvaRia.ServiceBase.MarketData.Blocks.index_futures).ConfigureAwait(false);
        await AddBlockSecuritiesAsync(securities, GalvaRia.ServiceBase.MarketData.Blocks.country_futures).ConfigureAwait(false);
        // Contracts returned both by a market and by a block are merged into one entry according
        // to Security's equality. Order of first appearance is kept.
        return securities.Distinct().ToList();
    }

    private static async Task AddMarketSecuritiesAsync(
        IQuoteDataCore quoteCore,
        List<Security> securities,
        GalvaRia.Model.Market market)
    {
        // Results are sorted by security name ascending. A null response or a null securities list
        // adds nothing, and no error is logged.
        ISortedCollectionData response = await quoteCore.RequestMarketSecurityListV2(
            market,
            0,
            0,
            QuoteFields.security_name,
            SortOrder.asc).ConfigureAwait(false);
        if (response?.securities != null)
        {
            securities.AddRange(response.securities);
        }
    }

    private static async Task AddBlockSecuritiesAsync(List<Security> securities, GalvaRia.Model.Block block)
    {
        // Uses the same name-ascending sort as the market requests; a null response or null list
        // is skipped in the same way.
        ISortedCollectionData response = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(block, new SortArgs(0, 0, SortOrder.asc, QuoteFields.security_name)).ConfigureAwait(false);
        if (response?.securities != null)
        {
            securities.AddRange(response.securities);
        }
    }

    private static Dictionary<string, List<Security>> BuildVarietySecuritiesDictionary(
        List<Security> securities)
    {
        Dictionary<string, List<Security>> dic = new Dictionary<string, List<Security>>(StringComparer.OrdinalIgnoreCase);
        foreach (Security securityItem in securities)
        {
            string mainCode = FuturesKindTypeClass.GetMainContractTypeStr(securityItem.Code.ToString()).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(mainCode))
            {
                continue;
            }
            if (!dic.TryGetValue(mainCode, out List<Security>? list))
            {
                list = new List<Security>();
                dic[mainCode] = list;
            }
            list.Add(securityItem);
        }
        return dic;
    }

    private static async Task<Dictionary<string, List<string>>> RequestCommodityIndexVarietyDicAsync()
    {
        try
        {
            string responseString = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(UrlType.Url180))
                .ConfigureAwait(false);
            JsonObject responseJson = JsonHelper.ParseObject(responseString);
            // Only the string "0" counts as success; a missing code or missing JSON falls through
            // to the error log and an empty map.
            if (responseJson?["code"]?.ToString() != "0")
            {
                LogHelper.Quote.LogError($"[FuturesIndustryClassService] request commodity index error, code={responseJson?["code"]?.ToString() ?? "null"}, msg={responseJson?["msg"]?.ToString() ?? string.Empty}");
                return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            }
            JsonNode? dataNode = responseJson?["data"];
            // An object node is serialized back to JSON text. Any other node uses its ToString,
            // and a missing node gives an empty string for the deserializer.
            string dataJson = dataNode is JsonObject dataObject ? dataObject.ToJsonString() : dataNode?.ToString() ?? string.Empty;
            Dictionary<string, List<string>>? varietyDic = JsonHelper.DeserializeObjectByString<Dictionary<string, List<string>>>(dataJson);
            // A null deserialization result becomes an empty case-insensitive map. A non-null
            // result keeps whatever comparer the deserializer gives it.
            return varietyDic ?? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FuturesIndustryClassService] RequestCommodityIndexVarietyDicAsync failed: {ex}");
            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static async Task<Dictionary<string, List<string>>> RequestIndustryVarietyDicAsync()
    {
        Dictionary<string, List<string>> result = new Dictionary<string, List<string>>(
            StringComparer.Ordinal
        );
        try
        {
            string responseString = await FuturesWebDataHelper.GetFuturesDataAsStringAsync(
                HttpEndpoints.Resolve(UrlType.Url179),
                FuturesDataType.StandardJson
            ).ConfigureAwait(false);
            JsonObject responseJson = JsonHelper.ParseObject(responseString);
            // A missing data or tab_list yields null here. A tab_list that is present but not an
            // array makes AsArray throw, which reaches the catch below.
            JsonArray? tabList = responseJson?["data"]?["tab_list"]?.AsArray();
            // This path returns an empty map without throwing, so the caller marks the industry
            // config loaded and keeps the empty map.
            if (responseJson?["code"]?.ToString() != "0" || tabList == null)
            {
                LogHelper.Quote.LogError($"[FuturesIndustryClassService] request industry config error, code={responseJson?["code"]?.ToString() ?? "null"}, msg={responseJson?["msg"]?.ToString() ?? string.Empty}");
                return result;
            }
            foreach (JsonNode? tabNode in tabList)
            {
                if (tabNode == null)
                {
                    continue;
                }
                // Only tabs grouped by variety along the plate dimension become industries; every
                // other tab is skipped.
                if (tabNode["group_option"]?.ToString() != "variety")
                {
                    continue;
                }
                if (tabNode["group_dimension"]?.ToString() != "plate")
                {
                    continue;
                }
                string industryName = tabNode["tab_name"]?.ToString() ?? string.Empty;
                JsonArray? varietyArray = tabNode["contract_map"]?["variety"]?.AsArray();
                if (string.IsNullOrWhiteSpace(industryName) || varietyArray == null)
                {
                    continue;
                }
                List<IndustryVarietyItem> temp = new List<IndustryVarietyItem>();
                foreach (JsonNode? varietyNode in varietyArray)
                {
                    string varietyCode = varietyNode?["contract"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(varietyCode))
                    {
                        continue;
                    }
                    // A missing or non-numeric sorts value leaves sorts at 0, which places that
                    // variety first.
                    _ = int.TryParse(varietyNode?["sorts"]?.ToString(), out int sorts);
                    temp.Add(new IndustryVarietyItem(varietyCode.ToUpperInvariant(), sorts));
                }
                // OrderBy is stable, so equal sort values keep config order: A(sorts 2), B(none),
                // C(1) becomes B, C, A. A repeated tab name overwrites the earlier entry.
                result[industryName] = temp.OrderBy(item => item.Sorts).Select(item => item.Code).ToList();
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and passed on, so the caller does not cache a partial map.
            LogHelper.Quote.LogError($"[FuturesIndustryClassService] RequestIndustryVarietyDicAsync failed: {ex}");
            throw;
        }
        return result;
    }

    /// <summary>
    /// Pairs an upper-cased variety code with its sort key only for ordering inside
    /// RequestIndustryVarietyDicAsync.
    /// </summary>
    private sealed record IndustryVarietyItem(string Code, int Sorts);
}
