/*
 * Fetches the foreign futures list from an HTTP endpoint once and keeps it in a static cache.
 * Callers share that cache, and a semaphore with a second check inside makes sure only one fetch
 * runs at a time. Each response item's market and code are mapped to a Security through
 * code-database lookups, falling back to the raw values when the lookups fail. Entries that pass
 * Security.IsGood are kept and de-duplicated. A failed or empty load leaves the cache empty, so
 * the next call fetches again.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Business.MarketClassification;

internal static class ForeignFuturesManager
{
    private static readonly SemaphoreSlim CacheGate = new(1, 1);
    private static List<Security> _foreignSecuritiesList = new();

    public static async Task<List<Security>> GetForeignFuturesAsync()
    {
        // An empty list means "not loaded yet", so a load that produced zero securities is retried
        // on every call.
        if (_foreignSecuritiesList.Count > 0)
        {
            return _foreignSecuritiesList;
        }

        await CacheGate.WaitAsync().ConfigureAwait(false);

        try
        {
            // Second check after acquiring the gate: a caller that waited while another caller
            // loaded the list returns that result instead of fetching again.
            if (_foreignSecuritiesList.Count > 0)
            {
                return _foreignSecuritiesList;
            }

            var response = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(UrlType.ForeignFuture),
                "application/x-www-form-urlencoded",
                4000).ConfigureAwait(false);

            var parsed = JsonHelper.DeserializeObjectByString<ForeignFuturesResponse>(response, null);
            // Code is nullable, so a response with no "code" field also fails here, because null
            // != 0.
            if (parsed is null || parsed.Code != 0 || parsed.Data is null)
            {
                LogHelper.Quote.LogError("[ForeignFuturesManager] bad response code: " + (parsed?.Code.ToString() ?? "null"));
                return _foreignSecuritiesList;
            }

            var result = new List<Security>();
            foreach (var item in parsed.Data)
            {
                if (string.IsNullOrWhiteSpace(item.Market) || string.IsNullOrWhiteSpace(item.Code))
                {
                    continue;
                }

                var security = BuildQuoteSecurity(item.Market, item.Code);
                if (Security.IsGood(security))
                {
                    result.Add(security);
                }
            }

            // The cache is swapped in one assignment, so fast-path readers see either the old list
            // or the new one.
            _foreignSecuritiesList = [.. result.Distinct()];
            LogHelper.Quote.LogInfo($"[ForeignFuturesManager] loaded foreign futures count: {_foreignSecuritiesList.Count}");

            return _foreignSecuritiesList;
        }
        catch (Exception Ex)
        {
             LogHelper.Quote.LogError($"[ForeignFuturesManager] GetForeignFuturesAsync failed: {Ex}");
            // Errors keep whatever the cache already held, which is empty on first load, so a
            // later call retries.
            return _foreignSecuritiesList;
        }
        finally
        {
            CacheGate.Release();
        }
    }

    private static Security BuildQuoteSecurity(string market, string code)
    {
        // First lookup uses the market parsed from the response; if that gives no usable codes, a
        // lookup by code alone is tried.
        var configMarket = ResolveConfigMarket(market);
        var codeModel = CodeDBManager.GetCodeModel(code, configMarket);

        if (!HasQuoteSecurityCode(codeModel))
        {
            codeModel = CodeDBManager.GetCodeModelByCode(code);
        }

        // Needs both MarketCode and Code from the lookup; otherwise the raw response values are
        // used unchanged.
        return HasQuoteSecurityCode(codeModel)
            ? new Security(codeModel!.MarketCode, codeModel.Code)
            : new Security(market, code);
    }

    private static Model.Market ResolveConfigMarket(string market)
    {
        var configMarket = MarketEx.ParseFromOldID(market);
        // Tries the old-ID parse first and uses the plain Market.Parse only when that result
        // IsBad.
        return configMarket.IsBad ? Model.Market.Parse(market) : configMarket;
    }

    private static bool HasQuoteSecurityCode(CodeModel? codeModel)
    {
        return codeModel is not null &&
               !string.IsNullOrWhiteSpace(codeModel.MarketCode) &&
               !string.IsNullOrWhiteSpace(codeModel.Code);
    }

    private sealed class ForeignFuturesResponse
    {
        /// <summary>
        /// AllowReadingFromString accepts both "code": 0 and "code": "0".
        /// </summary>
        [JsonPropertyName("code")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? Code { get; set; }

        [JsonPropertyName("data")]
        public List<ForeignFuturesItem>? Data { get; set; }
    }

    private sealed class ForeignFuturesItem
    {
        [JsonPropertyName("market")]
        public string? Market { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }
    }
}
