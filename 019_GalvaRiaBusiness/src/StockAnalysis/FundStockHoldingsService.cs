/*
 * Fetches the stock holdings of a Shanghai or Shenzhen exchange fund over HTTP and turns the JSON
 * reply into a snapshot: an optional update date plus an ordered list of securities with no
 * repeats. GetAsync checks the fund's market, builds the URL from the market's old ID and the fund
 * code, and hands the reply text to Parse. Parse throws on any record it cannot map to a known
 * market and a well-formed code rather than skipping it.
 */
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Business.StockAnalysis;

/// <summary>Fetches exchange disclosures and resolves new codes through exchange IDs at the boundary.</summary>
public sealed class FundStockHoldingsService : IFundStockHoldingsService
{
    public async Task<FundStockHoldingsSnapshot> GetAsync(
        Security fund, CancellationToken cancellationToken = default)
    {
        // Only the two exchange fund markets pass; a null or bad security, or any other market,
        // throws ArgumentException before any request is made.
        if (Security.IsNullOrBad(fund) || !fund.Market.IsOneOf(
            Markets.ShanghaiFund, Markets.ShenzhenFund))
        {
            throw new ArgumentException("仅支持沪深场内基金", nameof(fund));
        }
        HttpRequestResult res = await HttpHelper.GetAsync(
            HttpEndpoints.Resolve(UrlType.FundStockHoldingsUrl,
                Uri.EscapeDataString(MarketEx.GetOldIdOrNewMarket(fund.Market)),
                Uri.EscapeDataString(fund.Code.ToString())),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Cancellation is checked again after the reply arrives, so a cancelled call throws
        // instead of parsing a late response.
        cancellationToken.ThrowIfCancellationRequested();
        if (!res.IsSuccess) throw new InvalidOperationException("基金持仓股读取失败，请重试");
        return Parse(res.GetString());
    }

    internal static FundStockHoldingsSnapshot Parse(string json)
    {
        var root = JsonHelper.ParseObject(json);
        // A reply is usable only when status_code is the string "0" and data.list is an array.
        // Status "-1002" is the one failure that becomes an empty snapshot with no date; every
        // other shape throws FormatException.
        if (root?["status_code"]?.ToString() != "0" || root["data"] is not
            System.Text.Json.Nodes.JsonObject data ||
            data["list"] is not System.Text.Json.Nodes.JsonArray list)
        {
            if (root?["status_code"]?.ToString() == "-1002")
                return new FundStockHoldingsSnapshot(null, Array.Empty<Security>());
            throw new FormatException("来源暂无可用的基金持仓股名单，请重试");
        }
        // A list of 5,000 or more entries is treated as possibly incomplete and refused, while
        // 4,999 still passes.
        if (list.Count >= 5_000)
            throw new FormatException("基金持仓股达到读取上限，名单可能不完整");
        DateOnly? updated = DateOnly.TryParseExact(data["update_time"]?.ToString(),
            "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date)
            ? date : null;
        List<Security> holdings = new();
        HashSet<Security> seen = new();
        foreach (System.Text.Json.Nodes.JsonNode? node in list)
        {
            if (node is not System.Text.Json.Nodes.JsonObject item)
                throw new FormatException("基金持仓股记录无效");
            string code = item["code"]?.ToString() ?? string.Empty;
            // NumberStyles.None accepts plain digits only, so a sign, a space or a decimal point
            // in market throws. The number then goes through the old-ID mapping and must land on a
            // stock, bond or exchange fund market.
            if (!short.TryParse(item["market"]?.ToString(), NumberStyles.None,
                CultureInfo.InvariantCulture, out short hostMarket))
                throw new FormatException("基金持仓股代码或市场无效");
            Market market = MarketEx.ParseFromOldID(hostMarket);
            if (Market.IsNullOrBad(market) ||
                (!market.IsEquityStockMarket() && !market.IsOneofBonds() &&
                 !market.IsOneOf(Markets.ShanghaiFund, Markets.ShenzhenFund)))
            {
                throw new FormatException("基金持仓股市场不可识别");
            }
            // A code must be 1 to 32 ASCII letters, digits, '-', '.' or '_'. On China stock
            // markets it must also be exactly six digits, so "60051" or "60051A" throws there.
            if (code.Length == 0 || code.Length > 32 ||
                !code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ||
                (market.IsChinaStock() && (code.Length != 6 || !code.All(char.IsAsciiDigit))))
            {
                throw new FormatException("基金持仓股代码无效");
            }
            Security security = new(market, code);
            // A second record with the same market and code throws instead of being dropped, so
            // the list keeps first-seen order with no repeats.
            if (!seen.Add(security))
                throw new FormatException("基金持仓股名单重复");
            holdings.Add(security);
        }
        return new FundStockHoldingsSnapshot(updated, holdings.AsReadOnly());
    }
}
