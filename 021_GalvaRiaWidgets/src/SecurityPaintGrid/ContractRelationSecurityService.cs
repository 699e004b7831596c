/*
 * Finds contracts related to a focus security in two ways: domestic ones of the same futures kind
 * from the market's security list, or the legs of a custom arbitrage contract, and overseas ones
 * from an HTTP endpoint whose JSON answer is parsed into securities. Both loads return empty lists
 * for bad input, and a completed domestic lookup or a successful overseas request records an empty
 * result in a static map keyed by relation type and security. While that entry is unexpired, the
 * same query returns empty at once, and a non-empty result clears the entry. Expired entries are
 * pruned only once the map grows past 256 keys. Overseas request cancellations and failures are
 * logged and rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 合约关系面板的公共查询服务，统一维护国内相关合约与外盘合约的数据来源。
/// </summary>
internal sealed class ContractRelationSecurityService(IQuoteDataCore quoteCore)
{
    /// <summary>
    /// Static, so shared by every service instance; each value is the UTC time until which the
    /// keyed query short-circuits to empty.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _emptyResultThrottleUntilUtc = new(StringComparer.Ordinal);
    private static readonly TimeSpan _emptyResultThrottleWindow = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The map is scanned for expired entries only above this many keys.
    /// </summary>
    private const int EmptyResultThrottleCleanupThreshold = 256;

    /// <summary>
    /// 加载当前焦点合约的国内关系列表；空结果会在短时间内被抑制重复查询。
    /// </summary>
    public async Task<List<Security>> LoadRelatedContractsAsync(Security security, CancellationToken cancellationToken)
    {
        if (Security.IsNullOrBad(security))
            return [];
        // Checked before any other rule; only the full market lookup below records empty results,
        // the early returns and the custom-arbitrage path do not.
        if (TryShortCircuitEmptyResult("related", "相关合约", security))
            return [];

        // Option, arbitrage and commodity index markets have no domestic relation list.
        if (security.Market.IsOptionOrArbitrageMarket() || security.Market == Markets.CommodityIndex)
            return [];

        // For a custom arbitrage contract the related list is the distinct securities parsed from
        // its detail text.
        if (security.Market.IsDiyArbitrageMarket())
        {
            var info = await DiyArbitrageContractManager.GetDiyArbitrageContract(security);
            if (info == null || string.IsNullOrWhiteSpace(info.Detail))
                return [];
            return new DiyArbitrageParseInfo(info.Detail).GetDistinctSecurities();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Fetches the focus market's security list sorted by full code ascending.
        var quoteData = await quoteCore.RequestMarketSecurityListV2(security.Market, 0, 0, QuoteFields.full_code, SortOrder.Ascending);
        var securities = quoteData?.securities ?? [];
        // The focus security must appear in its own market's list, otherwise the result is empty.
        if (!securities.Contains(security))
            return [];

        var sourceKind = await FuturesKindTypeClass.GetSecurityTypeStrAsync(security);
        if (string.IsNullOrWhiteSpace(sourceKind))
            return [];

        // Kinds are resolved one security at a time, checking cancellation before each.
        var securityKinds = new Dictionary<Security, string>(securities.Count);
        foreach (Security item in securities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            securityKinds[item] = await FuturesKindTypeClass.GetSecurityTypeStrAsync(item);
        }

        var relatedContracts = FilterRelatedDomesticContracts(security, sourceKind, securityKinds);
        // An empty result starts or renews the throttle; a non-empty one removes it.
        RememberEmptyResult("related", security, relatedContracts.Count == 0);
        return relatedContracts;
    }

    /// <summary>
    /// 加载当前焦点合约对应的外盘关系列表。
    /// </summary>
    public async Task<List<Security>> LoadOverseasContractsAsync(Security security, CancellationToken cancellationToken)
    {
        if (Security.IsNullOrBad(security))
            return [];
        if (TryShortCircuitEmptyResult("overseas", "外盘合约", security))
            return [];

        // An empty variety code ends the lookup with an empty list and no request.
        var varietyCode = FuturesKindTypeClass.GetHomeSecurityTypeStrWithoutLX(security.Code.ToString());
        if (string.IsNullOrWhiteSpace(varietyCode))
            return [];

        var requestUrl = GalvaRia.Http.HttpEndpoints.Resolve(
            GalvaRia.Http.UrlType.OutDiscRelatedSecurity,
            MarketEx.GetOldIdOrNewMarket(security.Market),
            varietyCode);
        var stopwatch = Stopwatch.StartNew();
        LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约开始请求 source={security} market={security.Market} variety={varietyCode} url={requestUrl}");

        try
        {
            // WaitAsync ends the await with OperationCanceledException when the token fires, even
            // if the HTTP call is still running.
            var response = await GalvaRia.Http.HttpHelper
                .GetStringAsync(requestUrl, "application/x-www-form-urlencoded", 4000)
                .WaitAsync(cancellationToken);
            var relatedContracts = ParseOverseasContractsResponse(response);
            LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约请求完成 source={security} market={security.Market} variety={varietyCode} count={relatedContracts.Count} responseLength={response?.Length ?? 0} elapsedMs={stopwatch.ElapsedMilliseconds} url={requestUrl}");
            if (relatedContracts.Count == 0)
            {
                LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约请求返回空结果 source={security} market={security.Market} variety={varietyCode} elapsedMs={stopwatch.ElapsedMilliseconds} responsePreview={CreateResponsePreview(response)}");
            }
            // Reached only after a successful request, so exceptions never start the throttle.
            RememberEmptyResult("overseas", security, relatedContracts.Count == 0);
            return relatedContracts;
        }
        catch (OperationCanceledException)
        {
            LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约请求取消 source={security} market={security.Market} variety={varietyCode} elapsedMs={stopwatch.ElapsedMilliseconds} url={requestUrl}");
            // Rethrown so the caller can tell cancellation apart from failure.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ContractRelationSecurityService] 外盘合约请求失败 source={security} market={security.Market} variety={varietyCode} elapsedMs={stopwatch.ElapsedMilliseconds} url={requestUrl} error={ex}");
            throw;
        }
    }

    internal static List<Security> FilterRelatedDomesticContracts(
        Security sourceSecurity,
        string sourceKind,
        IReadOnlyDictionary<Security, string> securityKinds)
    {
        var result = new List<Security>();
        // Missing inputs give an empty list rather than an exception.
        if (Security.IsNullOrBad(sourceSecurity) || string.IsNullOrWhiteSpace(sourceKind) || securityKinds == null || securityKinds.Count == 0)
            return result;

        var seen = new HashSet<Security>();
        foreach ((Security currentSecurity, string currentKind) in securityKinds)
        {
            // The source is excluded by code text, so the same code under another market key is
            // dropped too.
            if (Security.IsNullOrBad(currentSecurity) || currentSecurity.Code.ToString() == sourceSecurity.Code.ToString() || string.IsNullOrWhiteSpace(currentKind))
                continue;

            var isSameKind = sourceKind == currentKind;
            // Only for index futures, kinds differing by an "LX" suffix pair up: source kind "AB"
            // matches "AB" and "ABLX", and source "ABLX" matches "AB".
            var isIndexFuturePair = sourceSecurity.Market.IsIndexFuture() &&
                ((sourceKind + "LX") == currentKind || sourceKind == (currentKind + "LX"));
            if (!isSameKind && !isIndexFuturePair)
                continue;

            if (seen.Add(currentSecurity))
                result.Add(currentSecurity);
        }

        return result;
    }

    internal static List<Security> ParseOverseasContractsResponse(string response)
    {
        var result = new List<Security>();
        if (string.IsNullOrWhiteSpace(response))
        {
            LogHelper.Quote.LogInfo("[ContractRelationSecurityService] 外盘合约响应为空字符串");
            return result;
        }

        var root = JsonHelper.ParseObject(response);
        if (root == null)
        {
            LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约响应不是有效 JSON 对象 responsePreview={CreateResponsePreview(response)}");
            return result;
        }

        var code = root["code"]?.ToString() ?? string.Empty;
        // Expects code "0" and a data array whose groups hold "related_contract" arrays of objects
        // with "market" and "contract" text.
        if (code != "0" || root["data"] is not JsonArray data)
        {
            LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约响应结构异常 code={code} hasDataArray={root["data"] is JsonArray} responsePreview={CreateResponsePreview(response)}");
            return result;
        }

        var seen = new HashSet<Security>();
        var mappedPairs = new List<string>();
        foreach (var item in data)
        {
            // Groups without a related_contract array are skipped.
            if (item?["related_contract"] is not JsonArray relatedContracts)
                continue;

            foreach (var contract in relatedContracts)
            {
                var marketText = contract?["market"]?.ToString() ?? string.Empty;
                var codeText = contract?["contract"]?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(marketText) || string.IsNullOrWhiteSpace(codeText))
                    continue;

                var security = TryCreateOverseasSecurity(marketText, codeText);
                // Duplicates across groups are dropped; the first occurrence keeps its place in
                // the result.
                if (Security.IsNullOrBad(security) || !seen.Add(security))
                    continue;

                result.Add(security);
                mappedPairs.Add($"{marketText}:{codeText}->{security}");
            }
        }

        if (mappedPairs.Count > 0)
        {
            LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约解析完成 count={result.Count} mappings={string.Join(",", mappedPairs)}");
        }
        else
        {
            LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约解析后无有效映射 groups={data.Count} responsePreview={CreateResponsePreview(response)}");
        }

        return result;
    }

    private static Security? TryCreateOverseasSecurity(string marketText, string codeText)
    {
        // marketText is non-empty here; a leading digit or '-' marks an old numeric market id,
        // anything else is parsed as a market name.
        Market market = char.IsDigit(marketText[0]) || marketText[0] == '-'
            ? MarketEx.ParseFromOldID(marketText)
            : Market.Parse(marketText);
        if (Market.IsNullOrBad(market))
        {
            LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 跳过无法解析的外盘合约 market={marketText} contract={codeText}");
            return null;
        }

        // A code known under the given market is accepted as is.
        if (CodeDBManager.GetCodeModel(codeText, market) != null)
            return new Security(market, codeText);

        // Otherwise the code is looked up without a market and the stored market replaces the
        // given one; if that lookup fails, the given market is kept and the security is still
        // created.
        var codeModel = CodeDBManager.GetCodeModelByCode(codeText);
        if (codeModel != null && !string.IsNullOrWhiteSpace(codeModel.MarketCode))
        {
            var normalizedMarket = Market.Parse(codeModel.MarketCode);
            if (!Market.IsNullOrBad(normalizedMarket) && normalizedMarket != market)
            {
                LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] 外盘合约市场纠正 code={codeText} rawMarket={market} normalizedMarket={normalizedMarket}");
                market = normalizedMarket;
            }
        }

        return new Security(market, codeText);
    }

    private static string CreateResponsePreview(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
            return "<empty>";

        // Line breaks become spaces; a 300-character response becomes its first 240 characters
        // plus "...".
        var preview = response.Replace("\r", " ").Replace("\n", " ").Trim();
        return preview.Length <= 240
            ? preview
            : preview[..240] + "...";
    }

    private static bool TryShortCircuitEmptyResult(string relationType, string relationName, Security security)
    {
        var key = CreateEmptyResultThrottleKey(relationType, security);
        if (!_emptyResultThrottleUntilUtc.TryGetValue(key, out var throttleUntilUtc))
            return false;

        var utcNow = DateTime.UtcNow;
        // An expired entry is removed here and the query proceeds.
        if (throttleUntilUtc <= utcNow)
        {
            _emptyResultThrottleUntilUtc.TryRemove(key, out _);
            return false;
        }

        LogHelper.Quote.LogInfo($"[ContractRelationSecurityService] {relationName}命中空结果抑制 source={security} remainingMs={(int)(throttleUntilUtc - utcNow).TotalMilliseconds}");
        return true;
    }

    private static void RememberEmptyResult(string relationType, Security security, bool isEmptyResult)
    {
        var key = CreateEmptyResultThrottleKey(relationType, security);
        if (!isEmptyResult)
        {
            _emptyResultThrottleUntilUtc.TryRemove(key, out _);
            return;
        }

        var utcNow = DateTime.UtcNow;
        // Overwrites any earlier time, so each new empty result restarts the five-second window.
        _emptyResultThrottleUntilUtc[key] = utcNow.Add(_emptyResultThrottleWindow);
        TrimExpiredEmptyResultEntries(utcNow);
    }

    private static string CreateEmptyResultThrottleKey(string relationType, Security security)
    {
        // Key is the relation type, "|" and the security's string form, so related and overseas
        // throttles stay apart.
        return relationType + "|" + security;
    }

    private static void TrimExpiredEmptyResultEntries(DateTime utcNow)
    {
        // Below the threshold nothing is pruned; above it only expired entries go, so the map can
        // stay above 256.
        if (_emptyResultThrottleUntilUtc.Count <= EmptyResultThrottleCleanupThreshold)
            return;

        foreach ((string key, DateTime throttleUntilUtc) in _emptyResultThrottleUntilUtc)
        {
            if (throttleUntilUtc <= utcNow)
                _emptyResultThrottleUntilUtc.TryRemove(key, out _);
        }
    }
}
