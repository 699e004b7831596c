/*
 * Caches futures classification data: the variety-to-securities buckets and the commodity index
 * configuration are loaded together, and the industry-to-variety map is loaded separately. Each
 * public getter first awaits the matching Ensure method, which checks a flag, checks it again
 * under a shared gate, requests the data, and sets the flag only after its fields are assigned.
 * GetIndustrySecuritiesAsync joins both caches: the industry map yields upper-cased variety codes,
 * and each code selects a bucket built from the exchange and block futures lists. A thrown
 * industry load leaves its flag unset, so the next caller retries.
 */
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.FuturesWeb;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Text.Json.Nodes;

namespace GalvaRia.Business.MarketClassification;

/// <summary>
/// 期货分类与品种证券集合服务：统一维护分类数据缓存与查询。
/// </summary>
public sealed class FuturesIndustryClassService {
    private static readonly Lazy<FuturesIndustryClassService> _lazy = new(() => new FuturesIndustryClassService());
    /// <summary>
    /// Static and shared by both Ensure methods, so base-data and industry loading never run
    /// concurrently; SemaphoreSlim is not re-entrant, so code holding it must not call the other
    /// Ensure method.
    /// </summary>
    private static readonly SemaphoreSlim _initGate = new(1, 1);

    /// <summary>
    /// Each flag is set only at the end of a load that did not throw; while it is false, the fast
    /// path falls through to the gate.
    /// </summary>
    private bool _baseDataInitialized;
    private bool _industryInitialized;
    /// <summary>
    /// Industry names match case-sensitively, while variety and commodity index keys ignore case.
    /// </summary>
    private Dictionary<string, List<string>> _industryVarietyDic = new(StringComparer.Ordinal);
    private Dictionary<string, List<string>> _commodityIndexVarietyDic = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<Security>> _varietySecuritiesDic = new(StringComparer.OrdinalIgnoreCase);
    private List<Security> _allFuturesSecurities = [];

    private FuturesIndustryClassService() { }

    public static FuturesIndustryClassService Instance => _lazy.Value;

    /// <summary>
    /// 获取行业-品种映射字典。
    /// </summary>
    public async Task<IReadOnlyDictionary<string, List<string>>> GetIndustryVarietyDicAsync() {
        await EnsureIndustryInitializedAsync().ConfigureAwait(false);
        // Returns the cached map itself, typed as read-only; until a load succeeds, it is the
        // empty initial map.
        return _industryVarietyDic;
    }

    /// <summary>
    /// 获取商品指数证券集合。
    /// </summary>
    public async Task<List<Security>> GetCommodityIndexSecuritiesAsync() {
        await EnsureBaseDataInitializedAsync().ConfigureAwait(false);
        // Each configured index key becomes a Security in the commodity index market; the variety
        // lists stored under the keys are not used here.
        return [.. _commodityIndexVarietyDic.Keys.Select(code => new Security(Markets.CommodityIndex, new Code(code)))];
    }

    /// <summary>
    /// 获取行业板块证券集合（按行业下配置品种并集）。
    /// </summary>
    public async Task<List<Security>> GetIndustrySecuritiesAsync(string industryName) {
        await EnsureIndustryInitializedAsync().ConfigureAwait(false);
        await EnsureBaseDataInitializedAsync().ConfigureAwait(false);

        if (!_industryVarietyDic.TryGetValue(industryName, out var varietyCodes))
            return [];

        var securities = new List<Security>();
        // Trace: industry varieties [CU, AL] with buckets CU={a,b} and AL={b,c} yield [a,b,c],
        // keeping first-seen order and dropping the repeated b; a variety with no bucket adds
        // nothing.
        var seen = new HashSet<Security>();
        foreach (var varietyCode in varietyCodes) {
            if (_varietySecuritiesDic.TryGetValue(varietyCode, out var varietySecurities)) {
                foreach (var security in varietySecurities) {
                    if (seen.Add(security))
                        securities.Add(security);
                }
            }
        }
        return securities;
    }

    /// <summary>
    /// 获取指定品种主连代码对应的证券集合。
    /// </summary>
    public async Task<List<Security>> GetVarietySecuritiesAsync(string varietyCode) {
        await EnsureBaseDataInitializedAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(varietyCode))
            return [];

        // The key match ignores case, and the result is a fresh copy, so callers cannot alter the
        // cached bucket.
        return _varietySecuritiesDic.TryGetValue(varietyCode, out var securities) ? [.. securities] : [];
    }

    /// <summary>
    /// 惰性初始化基础缓存（品种-证券、商品指数配置）。
    /// </summary>
    private async Task EnsureBaseDataInitializedAsync() {
        if (_baseDataInitialized)
            return;

        await _initGate.WaitAsync().ConfigureAwait(false);
        try {
            if (_baseDataInitialized)
                return;

            // There is no catch here, so if a request throws, the exception reaches the caller,
            // the flag stays false and the next call reloads everything.
            _allFuturesSecurities = await RequestAllFuturesSecuritiesAsync().ConfigureAwait(false);
            _varietySecuritiesDic = BuildVarietySecuritiesDictionary(_allFuturesSecurities);
            _commodityIndexVarietyDic = await RequestCommodityIndexVarietyDicAsync().ConfigureAwait(false);
            _baseDataInitialized = true;
        } finally {
            _initGate.Release();
        }
    }

    /// <summary>
    /// 惰性初始化行业分类缓存。
    /// </summary>
    private async Task EnsureIndustryInitializedAsync() {
        if (_industryInitialized)
            return;

        await _initGate.WaitAsync().ConfigureAwait(false);
        try {
            if (_industryInitialized)
                return;

            _industryVarietyDic = await RequestIndustryVarietyDicAsync().ConfigureAwait(false);
            _industryInitialized = true;
        } catch (Exception) {
            // Left uninitialized so the next caller requests the config again.
        } finally {
            _initGate.Release();
        }
    }

    /// <summary>
    /// 请求全市场期货证券集合，对交易所期货与板块期货列表去重后返回。
    /// </summary>
    private static async Task<List<Security>> RequestAllFuturesSecuritiesAsync() {
        // The five exchange lists are fetched one after another, then the index futures and global
        // futures blocks; a null response or a null list adds nothing.
        var quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
        var securities = new List<Security>();

        await AddMarketSecuritiesAsync(quoteCore, securities, Markets.ShangHaiFutures).ConfigureAwait(false);
        await AddMarketSecuritiesAsync(quoteCore, securities, Markets.DaLianFutures).ConfigureAwait(false);
        await AddMarketSecuritiesAsync(quoteCore, securities, Markets.DaLianAvgFutures).ConfigureAwait(false);
        await AddMarketSecuritiesAsync(quoteCore, securities, Markets.ZhengZhouFutures).ConfigureAwait(false);
        await AddMarketSecuritiesAsync(quoteCore, securities, Markets.GuangZhouFutures).ConfigureAwait(false);

        await AddBlockSecuritiesAsync(securities, Blocks.index_futures).ConfigureAwait(false);
        await AddBlockSecuritiesAsync(securities, Blocks.country_futures).ConfigureAwait(false);

        // A contract present in both an exchange list and a block appears once, at its first
        // position.
        return [.. securities.Distinct()];
    }

    /// <summary>
    /// 请求交易所期货证券集合并追加到全量列表。
    /// </summary>
    private static async Task AddMarketSecuritiesAsync(IQuoteDataCore quoteCore, List<Security> securities, Market market) {
        var response = await quoteCore.RequestMarketSecurityListV2(market, 0, 0, QuoteFields.security_name, SortOrder.Ascending).ConfigureAwait(false);
        if (response?.securities is not null)
            securities.AddRange(response.securities);
    }

    /// <summary>
    /// 请求期货指数 / 全球期货板块证券集合并追加到全量列表。
    /// </summary>
    private static async Task AddBlockSecuritiesAsync(List<Security> securities, Block block) {
        var response = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(block, new SortArgs(0, 0, SortOrder.Ascending, QuoteFields.security_name)).ConfigureAwait(false);
        if (response?.securities is not null)
            securities.AddRange(response.securities);
    }

    /// <summary>
    /// 按期货品种类别将证券集合分桶，主连合约归入对应品种。
    /// </summary>
    private static Dictionary<string, List<Security>> BuildVarietySecuritiesDictionary(List<Security> securities) {
        var dict = new Dictionary<string, List<Security>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in securities) {
            // The category is upper-cased, and securities whose code yields a blank category are
            // left out of every bucket, so they never appear in industry or variety results.
            var kind = FuturesKindTypeClass.GetMainContractTypeStr(item.Code.ToString()).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(kind))
                continue;

            if (!dict.TryGetValue(kind, out var bucket)) {
                bucket = [];
                dict[kind] = bucket;
            }
            bucket.Add(item);
        }
        return dict;
    }

    /// <summary>
    /// 请求商品指数发行配置。
    /// </summary>
    private static async Task<Dictionary<string, List<string>>> RequestCommodityIndexVarietyDicAsync() {
        try {
            var responseText = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.UrlCommodityIndexVariety)).ConfigureAwait(false);
            var root = JsonHelper.ParseObject(responseText);
            // Comparing the ToString form with "0" accepts the code whether the JSON holds it as a
            // number or as a string.
            if (root?["code"]?.ToString() != "0") {
                LogHelper.Quote.LogError($"[FuturesIndustryClassService] request commodity index error, code={root?["code"]?.ToString() ?? "null"}, msg={root?["msg"]?.ToString() ?? string.Empty}");
                return new(StringComparer.OrdinalIgnoreCase);
            }

            var dataNode = root!["data"];
            // A JSON object is serialized back to text for the deserializer; any other node uses
            // its ToString form.
            string dataJson = dataNode is JsonObject obj ? obj.ToJsonString() : dataNode?.ToString() ?? string.Empty;
            return JsonHelper.DeserializeObjectByString<Dictionary<string, List<string>>>(dataJson) ?? new(StringComparer.OrdinalIgnoreCase);
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[FuturesIndustryClassService] RequestCommodityIndexVarietyDicAsync failed: {ex}");
            // Every failure yields an empty map, which EnsureBaseDataInitializedAsync then caches
            // as loaded.
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// 请求期货行业分类配置。
    /// </summary>
    private static async Task<Dictionary<string, List<string>>> RequestIndustryVarietyDicAsync() {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        try {
            var responseText = await FuturesWebDataHelper.GetFuturesDataAsStringAsync(
                HttpEndpoints.Resolve(UrlType.IndustryUrl),
                FuturesDataType.INDUSTRY
            ).ConfigureAwait(false);
            var root = JsonHelper.ParseObject(responseText);
            var tabList = root?["data"]?["tab_list"]?.AsArray();
            if (root?["code"]?.ToString() != "0" || tabList is null) {
                LogHelper.Quote.LogError($"[FuturesIndustryClassService] request industry config error, code={root?["code"]?.ToString() ?? "null"}, msg={root?["msg"]?.ToString() ?? string.Empty}");
                // A non-zero code or a missing tab_list returns normally, so the caller caches
                // this empty map and does not retry; only thrown exceptions cause a reload.
                return result;
            }

            // Only tabs grouped by variety along the plate dimension count as industries; tabs
            // without a name or without a contract_map variety array are skipped.
            foreach (var item in tabList) {
                if (item is null)
                    continue;
                if (item["group_option"]?.ToString() != "variety")
                    continue;
                if (item["group_dimension"]?.ToString() != "plate")
                    continue;

                var industryName = item["tab_name"]?.ToString() ?? string.Empty;
                var varieties = item["contract_map"]?["variety"]?.AsArray();
                if (string.IsNullOrWhiteSpace(industryName) || varieties is null)
                    continue;

                var pairs = new List<IndustryVarietyItem>();
                foreach (var variety in varieties) {
                    var contract = variety?["contract"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(contract))
                        continue;
                    // A missing or non-numeric sorts value becomes 0, which places that variety
                    // among the first.
                    _ = int.TryParse(variety?["sorts"]?.ToString(), out var sorts);
                    pairs.Add(new IndustryVarietyItem(contract.ToUpperInvariant(), sorts));
                }
                // OrderBy is stable, so equal sort values keep source order: sorts 2, 0, 0 for A,
                // B, C give [B, C, A]. A repeated tab name replaces the earlier entry.
                result[industryName] = [.. pairs.OrderBy(item => item.Sorts).Select(item => item.Code)];
            }
        } catch (Exception ex) {
            // Passed on after logging, so the caller does not cache a partial map.
            LogHelper.Quote.LogError($"[FuturesIndustryClassService] RequestIndustryVarietyDicAsync failed: {ex}");
            throw;
        }
        return result;
    }

    /// <summary>
    /// 行业品种条目（品种代码与排序值）。
    /// </summary>
    private sealed record IndustryVarietyItem(string Code, int Sorts);
}
