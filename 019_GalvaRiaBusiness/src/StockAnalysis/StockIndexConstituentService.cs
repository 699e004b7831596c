/*
 * Fetches the member securities of a Shanghai or Shenzhen index over HTTP and turns the response
 * into a read-only list. GetConstituentsAsync validates the index, resolves the endpoint using the
 * escaped index code, and passes the response body to ParseConstituents. The parser accepts only a
 * "0" code with a non-empty string payload. Any malformed, unknown-market or duplicate entry fails
 * the whole list rather than being skipped.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.StockAnalysis;

public sealed class StockIndexConstituentService : IStockIndexConstituentService
{
    public async Task<IReadOnlyList<Security>> GetConstituentsAsync(
        Security index,
        CancellationToken cancellationToken = default)
    {
        if (Security.IsNullOrBad(index))
        {
            throw new ArgumentException("指数不能为空", nameof(index));
        }
        // Indexes from any other market return an empty list without a request being made.
        if (index.Market != Markets.ShanghaiIndex && index.Market != Markets.ShenzhenIndex)
        {
            return Array.Empty<Security>();
        }
        var request = HttpEndpoints.Resolve(
            UrlType.StockIndexConstituentsUrl,
            Uri.EscapeDataString(index.Code.ToString()));
        var result = await HttpHelper.GetAsync(
            request,
            "application/x-www-form-urlencoded",
            10000,
            null,
            null,
            cancellationToken,
            1048576,
            true,
            false)
            .ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException("指数成分读取失败，请重试");
        }
        // A cancellation that arrives after a successful response still throws here instead of
        // parsing.
        cancellationToken.ThrowIfCancellationRequested();
        return ParseConstituents(result.GetString());
    }

    internal static IReadOnlyList<Security> ParseConstituents(string? json)
    {
        var root = JsonHelper.ParseObject(json);
        var code = root?["code"]?.ToString();
        // The code is compared as text, so it passes whether it arrives as the number 0 or the
        // string "0". The data field must be a JSON string, not an object or array.
        if (code != "0" || root?["data"] is not JsonValue dataValue ||
            !dataValue.TryGetValue<string>(out var data) ||
            string.IsNullOrWhiteSpace(data))
        {
            throw new FormatException("数据源未返回可用的指数成分名单");
        }
        var securities = new List<Security>();
        var seen = new HashSet<Security>();
        // Entries are separated by '|', and each holds a six-digit code and a numeric market id
        // joined by '_'. For example, "600000_1|" splits into "600000_1" and a trailing "". Only
        // that final empty entry is skipped; an empty entry anywhere else fails the field check
        // below.
        var parts = data.Split('|');
        for (var i = 0; i < parts.Length; i++)
        {
            var entry = parts[i];
            if (entry.Length == 0 && i == parts.Length - 1)
            {
                continue;
            }
            var fields = entry.Split('_');
            // NumberStyles.None accepts digits only, so a sign or surrounding spaces in the market
            // id throw.
            if (fields.Length != 2 ||
                fields[0].Length != 6 ||
                !fields[0].All(char.IsAsciiDigit) ||
                !short.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var oldMarket))
            {
                throw new FormatException("指数成分代码或市场无效，请重试");
            }
            var market = MarketEx.ParseFromOldID(oldMarket);
            // The id must map to a known China stock market; anything else aborts the parse.
            if (Market.IsNullOrBad(market) || !market.IsChinaStock())
            {
                throw new FormatException("指数成分市场不可识别，请重试");
            }
            var security = new Security(market, fields[0]);
            // A repeated security aborts parsing instead of being dropped silently.
            if (!seen.Add(security))
            {
                throw new FormatException("指数成分名单重复，请重试");
            }
            securities.Add(security);
        }
        return securities.AsReadOnly();
    }
}
