/*
 * Fetches one ranking of sector indexes per trading day from the block-rotation endpoint and
 * reshapes it into lookups keyed by sector name. TypeFor turns a display kind into the request
 * type. ReadAsync sends that type, the metric field and the direction with a forced cookie, then
 * hands the body to Parse, which builds a Snapshot. Any malformed day, block, identity or market
 * id makes Parse throw FormatException. A missing or unparsable metric only leaves that day out of
 * the sector's values.
 */
using System.Text.Json.Nodes;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Globalization;

namespace GalvaRia.Product.Pages;

internal static class HushenjingRotationSource
{
    /// <summary>
    /// Unknown kinds yield null rather than throwing, so callers must check before passing the
    /// result to ReadAsync.
    /// </summary>
    internal static string? TypeFor(string kind) => kind switch
    {
        "同花顺指数" => "all_level_2",
        "行业指数" => "industry_level_2",
        "概念指数" => "con_all",
        "地域指数" => "zone_all",
        _ => null
    };

    internal static async Task<Snapshot> ReadAsync(
        string type,
        string field,
        bool ascending,
        CancellationToken cancellationToken)
    {
        // Type and field are escaped before substitution; the direction travels only as the sign
        // of the last argument, -10 when ascending and 10 otherwise.
        string url = HttpEndpoints.Resolve(
            UrlType.BlockRotationRanksUrl,
            Uri.EscapeDataString(type),
            Uri.EscapeDataString(field),
            ascending ? -10 : 10);
        // WaitAsync lets cancellation end the wait for the cookie, but the cookie task itself is
        // not given the token.
        string cookie = await CookieManager.ForceGetCookie()
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        HttpRequestResult result = await HttpHelper.GetAsync(
                url,
                "application/x-www-form-urlencoded",
                timeout: 10000,
                cookie: cookie,
                cancellationToken: cancellationToken,
                maxResponseBytes: 4 * 1024 * 1024)
            .ConfigureAwait(false);
        if (!result.IsSuccess) throw new InvalidOperationException("板块轮动服务暂不可用");
        // Checked again so a reply that arrives just as the token fires is not parsed and
        // returned.
        cancellationToken.ThrowIfCancellationRequested();
        return Parse(result.GetString(), field);
    }

    internal static Snapshot Parse(string json, string field)
    {
        JsonObject? root = JsonHelper.ParseObject(json)
            ?? throw new FormatException("板块轮动响应不是对象");
        // Any status other than "0", including a missing one, counts as a failed query.
        if (root["status_code"]?.ToString() != "0")
            throw new InvalidOperationException("板块轮动指标查询失败");
        if (root["data"]?["data_list"] is not JsonArray days)
            throw new FormatException("板块轮动响应缺少交易日排行");
        // Every day is checked up front so no result is built from a reply with a non-object
        // entry.
        if (days.Any(day => day is not JsonObject))
            throw new FormatException("板块轮动交易日格式不完整");

        Dictionary<string, IReadOnlyList<string>> dailyRanks = new(StringComparer.Ordinal);
        Dictionary<string, Security> sectors = new(StringComparer.Ordinal);
        Dictionary<string, Dictionary<string, double>> values = new(StringComparer.Ordinal);
        Dictionary<string, Dictionary<string, string>> ratioCounts = new(StringComparer.Ordinal);
        foreach (JsonObject day in days.OfType<JsonObject>())
        {
            if (!DateTime.TryParseExact(
                    day["date"]?.ToString(),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime date)
                || day["block_list"] is not JsonArray blocks)
                throw new FormatException("板块轮动交易日或排行格式不完整");
            if (blocks.Any(block => block is not JsonObject))
                throw new FormatException("板块轮动排行格式不完整");
            List<string> ranked = [];
            // A yyyy-MM-dd date becomes the yyyyMMdd key, and a repeated date replaces that day's
            // ranking and values.
            string key = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            foreach (JsonObject block in blocks.OfType<JsonObject>())
            {
                string? code = block["code"]?.ToString();
                string? marketId = block["market"]?.ToString();
                string? name = block["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(code)
                    || string.IsNullOrWhiteSpace(marketId)
                    || string.IsNullOrWhiteSpace(name))
                    throw new FormatException("板块轮动证券信息不完整");
                Security sector = new(MarketEx.ParseFromOldID(marketId), code);
                if (Security.IsNullOrBad(sector)) throw new FormatException("板块轮动市场编号无效");
                sectors[name] = sector;
                ranked.Add(name);
                // Every listed sector gets a values entry even when no day yields a number, so
                // Values can hold empty inner maps.
                if (!values.TryGetValue(name, out Dictionary<string, double>? sectorValues))
                    values[name] = sectorValues = new(StringComparer.Ordinal);
                JsonObject? info = block["info"] as JsonObject;
                // NaN, infinities and unparsable text are dropped for that day instead of failing
                // the parse; a numRatio triple such as "12:3:5" fails here, so those days appear
                // only in RatioCounts.
                if (double.TryParse(info?[field]?.ToString(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double current)
                    && double.IsFinite(current))
                    sectorValues[key] = current;
                if (field == "numRatio")
                {
                    if (!ratioCounts.TryGetValue(name, out Dictionary<string, string>? sectorCounts))
                        ratioCounts[name] = sectorCounts = new(StringComparer.Ordinal);
                    string? raw = info?[field]?.ToString();
                    string[] counts = raw?.Split(':') ?? [];
                    // NumberStyles.None rejects signs, spaces and decimals, so "12:3:5" is kept as
                    // raw text while "12:-3:5" or a two-part value is not.
                    if (raw is not null && counts.Length == 3 && counts.All(part =>
                            long.TryParse(
                                part,
                                NumberStyles.None,
                                CultureInfo.InvariantCulture,
                                out _)))
                        sectorCounts[key] = raw;
                }
            }
            // Distinct keeps the first position of a name listed twice in one day, so rank order
            // follows the reply.
            dailyRanks[key] = ranked.Distinct(StringComparer.Ordinal).ToArray();
        }
        // The outer maps are copied, but each inner map is the same instance built above, only
        // viewed through a read-only interface.
        return new(
            dailyRanks,
            sectors,
            values.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyDictionary<string, double>)pair.Value,
                StringComparer.Ordinal),
            ratioCounts.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyDictionary<string, string>)pair.Value,
                StringComparer.Ordinal));
    }

    /// <summary>
    /// RatioCounts stays empty unless the field was numRatio; a name listed under two codes keeps
    /// the last one in Sectors.
    /// </summary>
    internal sealed record Snapshot(
        IReadOnlyDictionary<string, IReadOnlyList<string>> DailyRanks,
        Dictionary<string, Security> Sectors,
        Dictionary<string, IReadOnlyDictionary<string, double>> Values,
        Dictionary<string, IReadOnlyDictionary<string, string>> RatioCounts);
}
