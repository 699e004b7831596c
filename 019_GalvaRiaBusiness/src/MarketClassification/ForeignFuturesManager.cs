/*
 * Downloads the foreign futures list once, maps each entry to a quote Security through the code
 * database, and keeps the result in a static cache. GetForeignFuturesAsync is the only entry
 * point; the private helpers turn each raw market and code pair into a Security. Failures return
 * null and leave the cache empty, so a later call tries the download again.
 */
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Text.Json.Serialization;

namespace GalvaRia.Business.MarketClassification;

/// <summary>
/// 国外期货管理器，负责下载并缓存指定的国外期货品种
/// </summary>
internal static class ForeignFuturesManager {
    /// <summary>
    /// Serializes the download so that concurrent first callers issue a single request; the
    /// unlocked check before it serves the cached list without waiting.
    /// </summary>
    private static readonly SemaphoreSlim CacheGate = new(1, 1);
    private static List<Security> _foreignSecuritiesList = new();

    /// <summary>
    /// 获取国外期货品种列表
    /// </summary>
    /// <returns>返回国外期货品种列表</returns>
    public static async Task<List<Security>?> GetForeignFuturesAsync() {
        if (_foreignSecuritiesList.Count > 0)
            return _foreignSecuritiesList;

        await CacheGate.WaitAsync().ConfigureAwait(false);
        try {
            // Checked again inside the gate because another caller may have filled the cache while
            // this one waited.
            if (_foreignSecuritiesList.Count > 0)
                return _foreignSecuritiesList;

            var reqUrl = HttpEndpoints.Resolve(UrlType.ForeignFuturesUrl);
            string responseText = await HttpHelper.GetStringAsync(reqUrl).ConfigureAwait(false);
            var response = JsonHelper.DeserializeObjectByString<ForeignFuturesResponse>(responseText);

            // A null body, a null code or a non-zero code all land here, and the null return is
            // not cached.
            if (response?.Code != 0 || response.Data == null) {
                LogHelper.Quote.LogError("[ForeignFuturesManager] bad response code: " + (response?.Code?.ToString() ?? "null"));
                return null;
            }

            var securities = new List<Security>();
            foreach (var futuresItem in response.Data) {
                // Entries missing either field are skipped, and entries whose built Security fails
                // Security.IsGood are dropped.
                if (string.IsNullOrWhiteSpace(futuresItem.Market) || string.IsNullOrWhiteSpace(futuresItem.Code))
                    continue;

                var security = BuildQuoteSecurity(futuresItem.Market, futuresItem.Code);
                if (Security.IsGood(security))
                    securities.Add(security);
            }

            // Duplicates are removed before the list is published; an empty result leaves Count at
            // 0, so the list is downloaded again on the next call.
            _foreignSecuritiesList = [.. securities.Distinct()];
            LogHelper.Quote.LogInfo($"[ForeignFuturesManager] loaded foreign futures count: {_foreignSecuritiesList.Count}");
            return _foreignSecuritiesList;
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[ForeignFuturesManager] GetForeignFuturesAsync failed: {ex}");
            return null;
        } finally {
            CacheGate.Release();
        }
    }

    /// <summary>
    /// 构建行情证券，优先使用码表中解析出来的行情市场代码。
    /// </summary>
    private static Security BuildQuoteSecurity(string market, string code) {
        var configMarket = ResolveConfigMarket(market);
        var codeModel = CodeDBManager.GetCodeModel(code, configMarket);
        // When the lookup under the resolved market finds no usable model, the code alone is
        // tried; if that also fails, the raw market and code strings are used as given.
        if (!HasQuoteSecurityCode(codeModel))
            codeModel = CodeDBManager.GetCodeModelByCode(code);

        return HasQuoteSecurityCode(codeModel)
            ? new Security(codeModel.MarketCode, codeModel.Code)
            : new Security(market, code);
    }

    /// <summary>
    /// 按旧版市场 ID 规则解析市场；旧 ID 无匹配时再按新版市场代码兜底。
    /// </summary>
    private static Market ResolveConfigMarket(string market) {
        var legacyMarket = MarketEx.ParseFromOldID(market);
        return legacyMarket.IsBad ? Market.Parse(market) : legacyMarket;
    }

    /// <summary>
    /// 判断行情码信息是否包含用于构造 Security 的市场代码和证券代码。
    /// </summary>
    private static bool HasQuoteSecurityCode(CodeModel? codeModel)
        => codeModel is not null && !string.IsNullOrWhiteSpace(codeModel.MarketCode) && !string.IsNullOrWhiteSpace(codeModel.Code);

    #region Dto

    /// <summary>
    /// 国外期货接口响应。
    /// </summary>
    private sealed class ForeignFuturesResponse {
        /// <summary>
        /// Lets the response code arrive as either a JSON number or a numeric string.
        /// </summary>
        [JsonPropertyName("code")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? Code { get; set; } // 返回码

        [JsonPropertyName("data")]
        public List<ForeignFuturesItem>? Data { get; set; } // 国外期货列表
    }

    /// <summary>
    /// 国外期货接口品种项。
    /// </summary>
    private sealed class ForeignFuturesItem {
        [JsonPropertyName("market")]
        public string? Market { get; set; } // 市场代码

        [JsonPropertyName("code")]
        public string? Code { get; set; } // 代码
    }

    #endregion Dto
}
