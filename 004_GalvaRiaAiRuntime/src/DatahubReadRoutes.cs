/*
 * Validates a JSON tool-argument object against a fixed table of read-only data routes, turns it
 * into an HTTPS URL, and publishes a JSON Schema built from the same table. BuildSchema folds the
 * Routes table into InputSchema when the type initializes. BuildUrl checks, in order, the argument
 * shape, each route's allowed and required names, value types, per-parameter formats and enums,
 * and time windows. Every failed check throws ArgumentException through Require, so a URL comes
 * back only when all checks pass. The query string holds only validated values, sorted by name and
 * escaped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;

namespace GalvaRia.Ai.Runtime;

/// <summary>MCP-A-01 核心只读工具的封闭路由与参数校验。</summary>
public static class DatahubReadRoutes
{
    /// <summary>
    /// Required and Allowed are space-separated parameter-name lists read through Split; Note is
    /// free text that only appears in the schema description.
    /// </summary>
    private sealed record Route(string Required, string Allowed, string Note);
    /// <summary>
    /// Single table behind Paths, InputSchema and BuildUrl; keys compare ordinally, so a path must
    /// match exactly, including case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Route> Routes = new Dictionary<string, Route>(StringComparer.Ordinal)
    {
        ["/api/a-share/capital-flow/snapshot"] = new("thscode", "thscode", "单只 A 股"),
        ["/api/a-share/capital-flow/historical"] = new("thscode interval start end", "thscode interval start end", "interval=1m/1d；1m 最多7天，1d 最多1年"),
        ["/api/a-share/financials/balance-sheets"] = Statement(),
        ["/api/a-share/financials/cash-flow-statements"] = Statement(),
        ["/api/a-share/financials/income-statements"] = Statement(),
        ["/api/a-share/financials/indicators"] = new("thscode report", "thscode report", "report=yyyy-1..4"),
        ["/api/a-share/valuations/snapshot"] = new("thscodes", "thscodes", "1..100只 A 股"),
        ["/api/a-share/prices/snapshot"] = new("", "thscodes limit offset", "thscodes最多100只，或limit=1..100/offset=0..10000分页；两模式互斥"),
        ["/api/a-share/prices/historical"] = new("thscode interval start end", "thscode interval start end adjust", "interval=1d，最多10年；adjust=none/forward/backward"),
        ["/api/fund/profile/detail"] = Fund(),
        ["/api/fund/performance/nav"] = new("thscode", "thscode range nav_type", "range=week/month/tmonth/hyear/year/twoyear/tyear/fyear；nav_type=unit/adj/unit,adj"),
        ["/api/fund/performance/returns"] = Fund(),
        ["/api/fund/performance/drawdowns"] = Fund(),
        ["/api/futures/varieties/list"] = Empty(),
        ["/api/futures/contracts/detail"] = Contract(),
        ["/api/futures/prices/daily"] = Daily(),
        ["/api/futures/prices/intraday"] = Intraday(),
        ["/api/options/varieties/list"] = Empty(),
        ["/api/options/contracts/detail"] = Contract(),
        ["/api/options/prices/daily"] = Daily(),
        ["/api/options/prices/intraday"] = Intraday(),
        ["/api/meta/tickers/search"] = new("q", "q exchange asset_type limit", "q=1..80字符；limit=1..50；exchange与asset_type固定枚举，可逗号分隔asset_type")
    };

    /// <summary>
    /// Static initializers run in textual order, so Routes must stay above this property and above
    /// InputSchema, which read it.
    /// </summary>
    public static IReadOnlyList<string> Paths { get; } = Array.AsReadOnly(Routes.Keys.ToArray());

    /// <summary>
    /// Shared shapes for routes with identical rules; each call builds a new but equal Route.
    /// </summary>
    private static Route Statement() =>
        new("thscode period", "thscode period limit start end",
            "period=annual/quarterly；limit=1..20与成对start/end互斥，最多10年");

    private static Route Fund() => new("thscode", "thscode", "完整基金代码，六位数字.SH/.SZ/.OF");
    private static Route Empty() => new("", "", "不接受业务参数");
    private static Route Contract() =>
        new("thscode", "thscode", "完整合约代码与交易所后缀");
    private static Route Daily() =>
        new("thscode", "thscode start end", "start/end为成对正毫秒戳；原生预算最多10年，省略查询最近100根");
    private static Route Intraday() =>
        new("thscode", "thscode session", "session=pre_market/intraday/post_market");

    // 机器契约来自同一路由表，避免客户端可见枚举与执行期不一致。
    public static string InputSchema { get; } = BuildSchema();

    /// <summary>
    /// Builds a schema whose query properties are the union of every route's allowed names, so
    /// per-route limits live only in the description text and are enforced by BuildUrl.
    /// </summary>
    private static string BuildSchema()
    {
        var properties = new JsonObject();
        // Distinct keeps one entry for a name shared by several routes; start, end, limit and
        // offset are typed integer to match the Int64 check in BuildUrl.
        foreach (var name in Routes.Values.SelectMany(route => Split(route.Allowed)).Distinct()) {
            properties[name] = new JsonObject
            {
                ["type"] = name is "start" or "end" or "limit" or "offset" ? "integer" : "string"
            };
        }
        // The null-forgiving index is valid because some route allows start, and another allows
        // thscode, so both properties exist.
        properties["start"]!["description"] = "Unix毫秒整数，非日期字符串；必须与end成对，end不得早于start";
        properties["thscode"]!["description"] = "完整标的身份，必须来自标的检索，不能省略市场后缀";
        // Only path is required at the top level; the relaxed encoder keeps the non-ASCII notes
        // readable instead of escaping them.
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray("path"),
            ["properties"] = new JsonObject
            {
                ["path"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(Paths.Select(path => (JsonNode)JsonValue.Create(path)!).ToArray())
                },
                ["query"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = properties,
                    ["additionalProperties"] = false,
                    ["description"] = "逐路由原生强校验；必填/允许参数及约束：\n" +
                        string.Join("\n", Routes.Select(pair =>
                        $"{pair.Key}：必填[{pair.Value.Required}]，允许[{pair.Value.Allowed}]；{pair.Value.Note}"))
                }
            }
        }.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// RemoveEmptyEntries makes an empty Required or Allowed string yield no names, so such routes
    /// need no query.
    /// </summary>
    private static string[] Split(string value) =>
        value.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Every validation failure ends here, aborting BuildUrl before any URL is built.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new ArgumentException(message);
    }
    /// <summary>
    /// The 100 ms timeout bounds regex work on inputs up to 2048 characters; a timeout throws
    /// rather than returning false.
    /// </summary>
    private static bool Match(string value, string pattern) =>
        Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>仅由路由枚举与参数值构造固定 HTTPS URL，绝不接受模型提供完整 URL。</summary>
    public static string BuildUrl(JsonElement args)
    {
        Require(args.ValueKind == JsonValueKind.Object, "入参必须是对象。");
        var seenTopLevel = new HashSet<string>(StringComparer.Ordinal);
        // A top-level name fails if it repeats or is anything other than path or query, so extra
        // keys such as a full URL are refused.
        foreach (var extra in args.EnumerateObject()) Require(seenTopLevel.Add(extra.Name) && extra.Name is "path" or "query", "不接受重复字段、URL、Host、Cookie或请求头。");
        Require(args.TryGetProperty("path", out var pathValue) && pathValue.ValueKind == JsonValueKind.String, "缺少path。");
        var path = pathValue.GetString()!;
        Require(Routes.ContainsKey(path), "path不在核心只读路由枚举中。");
        var route = Routes[path];
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // An absent query leaves values empty, which passes only for routes with no required
        // names.
        if (args.TryGetProperty("query", out var query))
        {
            Require(query.ValueKind == JsonValueKind.Object, "query必须是对象。");
            foreach (var p in query.EnumerateObject())
            {
                // TryAdd rejects a name repeated inside query; names outside the route's Allowed
                // list fail even if another route accepts them.
                Require(Split(route.Allowed).Contains(p.Name, StringComparer.Ordinal) && values.TryAdd(p.Name, p.Value), "query包含越权或重复参数。");
                // TryGetInt64 refuses fractions and values beyond Int64, so 1.5 or 1e30 fail;
                // strings must be 1..2048 characters with no control characters.
                if (p.Name is "start" or "end" or "limit" or "offset") Require(p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt64(out _), "数值参数必须是整数。");
                else Require(p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 and <= 2048 } text && !text.Any(char.IsControl), "字符串参数无效。");
            }
        }
        // Runs after the query loop, so a missing required name is reported even when query was
        // omitted.
        foreach (var required in Split(route.Required)) Require(values.ContainsKey(required), "缺少必填参数：" + required);
        if (values.ContainsKey("thscode"))
        {
            // The pattern depends on the path prefix; the last pattern is reached only by the
            // options routes, since no other remaining route allows thscode.
            var domain = path.StartsWith("/api/a-share/", StringComparison.Ordinal) ? @"^[0-9]{6}\.(SH|SZ|BJ)$" :
                path.StartsWith("/api/fund/", StringComparison.Ordinal) ? @"^[0-9]{6}\.(SH|SZ|OF)$" :
                path.StartsWith("/api/futures/", StringComparison.Ordinal) ? @"^[A-Za-z]{1,8}[0-9]{3,4}\.(CFE|SHF|DCE|CZC|INE|GFE)$" :
                @"^[A-Za-z0-9][A-Za-z0-9-]{0,39}\.(CFE|SHF|DCE|CZC|INE|GFE|SH|SZ)$";
            Require(Match(Text("thscode"), domain), "thscode身份格式无效。");
        }
        if (values.ContainsKey("thscodes"))
        {
            var codes = Text("thscodes").Split(',');
            // Splitting on commas keeps empty pieces, so a trailing or doubled comma fails the
            // pattern, as does a 101st code.
            Require(codes.Length is >= 1 and <= 100 && codes.All(code => Match(code, @"^[0-9]{6}\.(SH|SZ|BJ)$")), "thscodes必须包含1..100个完整A股代码。");
            Require(!values.ContainsKey("limit") && !values.ContainsKey("offset"), "批量与分页模式互斥。");
        }
        Enum("period", "annual", "quarterly");
        // Capital-flow historical accepts 1m or 1d; prices historical, the only other route
        // allowing interval, accepts only 1d.
        Enum("interval", path.Contains("capital-flow", StringComparison.Ordinal) ? ["1m", "1d"] : ["1d"]);
        Enum("adjust", "none", "forward", "backward");
        Enum("session", "pre_market", "intraday", "post_market");
        Enum("range", "week", "month", "tmonth", "hyear", "year", "twoyear", "tyear", "fyear");
        Enum("nav_type", "unit", "adj", "unit,adj");
        Enum("exchange", "SH", "SZ", "BJ", "CFFEX", "SHFE", "INE", "DCE", "CZCE", "GFEX", "SSE", "SZSE");
        if (values.ContainsKey("asset_type"))
            Require(Text("asset_type").Split(',')
                .All(value => new[] { "a-share", "a-share-index", "fund-otc", "fund-etf", "fund-lof", "fund-reits", "forex", "futures", "options" }.Contains(value, StringComparer.Ordinal)),
                "asset_type枚举无效。");
        // q may not be blank or exceed 80 characters and may not carry characters with meaning in
        // a URL, such as / ? # & = %.
        if (values.ContainsKey("q")) Require(Text("q").Length <= 80 && !Text("q").Any(c => c is '/' or ':' or '\\' or '?' or '#' or '&' or '=' or '%' || char.IsControl(c)) && !string.IsNullOrWhiteSpace(Text("q")), "q关键词无效。");
        if (values.ContainsKey("report")) Require(Match(Text("report"), @"^[12][0-9]{3}-[1-4]$"), "report必须为yyyy-1..4。");
        // Upper bound by path: 20 for financials, 50 for the search route, 100 otherwise; for
        // example limit=30 passes prices snapshot but fails income statements.
        if (values.TryGetValue("limit", out var limitValue))
            Require(limitValue.GetInt64() >= 1 && limitValue.GetInt64() <= (path.Contains("financials", StringComparison.Ordinal) ? 20 : path.EndsWith("search", StringComparison.Ordinal) ? 50 : 100), "limit超出范围。");
        if (values.TryGetValue("offset", out var offsetValue))
        {
            var offset = offsetValue.GetInt64();
            Require(offset is >= 0 and <= 10000, "offset超出范围。");
        }
        // Both present or both absent; a lone start or end fails here before any arithmetic.
        Require(values.ContainsKey("start") == values.ContainsKey("end"), "start/end必须成对。");
        if (values.TryGetValue("start", out var startValue))
        {
            // Applies to every route, but only the statement routes allow both limit and start, so
            // they are the ones affected.
            Require(!values.ContainsKey("limit"), "limit与时间区间互斥。");
            var start = startValue.GetInt64(); var end = values["end"].GetInt64();
            // Futures and options routes need a start of at least 1 ms; others accept 0.
            var minimumStart = path.StartsWith("/api/futures/", StringComparison.Ordinal) ||
                               path.StartsWith("/api/options/", StringComparison.Ordinal) ? 1L : 0L;
            Require(start >= minimumStart && end >= start &&
                end <= 253_402_214_399_999, "时间区间无效。");
            // Both ends move to a +08:00 offset so year arithmetic uses that calendar.
            var startAt = DateTimeOffset.FromUnixTimeMilliseconds(start).ToOffset(TimeSpan.FromHours(8));
            var endAt = DateTimeOffset.FromUnixTimeMilliseconds(end).ToOffset(TimeSpan.FromHours(8));
            var capitalFlow = path.Contains("capital-flow", StringComparison.Ordinal);
            // 1m capital flow allows at most 604,800,000 ms (seven days); otherwise the limit is
            // one year for capital flow and ten years elsewhere. The year cap keeps AddYears
            // inside DateTimeOffset's range, and && skips AddYears when the cap fails.
            // Text("interval") is evaluated only for capital-flow paths, where interval is
            // required.
            Require(capitalFlow && Text("interval") == "1m"
                    ? end - start <= 604_800_000
                    : startAt.Year <= 9999 - (capitalFlow ? 1 : 10) && endAt <= startAt.AddYears(capitalFlow ? 1 : 10),
                "时间窗口超出原生预算。");
        }
        // Ordinal sorting gives the same URL for any input key order; integers use invariant
        // formatting, and keys and values are both percent-escaped.
        var queryText = string.Join("&", values.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(
                pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString()! : pair.Value.GetInt64().ToString(System.Globalization.CultureInfo.InvariantCulture))));
        // Only the fixed host plus a table path is used; the query suffix is omitted when no
        // values were given.
        return "https://datahub.10jqka.com.cn" + path + (queryText.Length == 0 ? "" : "?" + queryText);
        // Local helpers read values; Text assumes the name is present and holds a string, which
        // callers ensure via ContainsKey and the earlier type checks.
        string Text(string name) => values[name].GetString()!;
        void Enum(string name, params string[] allowed)
        {
            // Absent parameters pass; a present one must equal an allowed value exactly, so case
            // differs fail.
            if (values.ContainsKey(name)) Require(allowed.Contains(Text(name), StringComparer.Ordinal), "参数枚举无效：" + name);
        }
    }
}
