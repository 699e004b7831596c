/*
 * Offers read-only market dataset queries over IMarketDatasetPort: fund performance, futures and
 * option contracts, price data and instrument code search. It also checks their parameters against
 * a table keyed by route. Each capability maps its request's dataset name through Map to a route
 * key. CollectParameters then writes request fields into a values dictionary, using the key names
 * that MarketDatasetRules allows for that route. MarketDatasetRules.Validate checks a route and
 * values pair and returns null when it is acceptable, or else a Chinese message naming the first
 * rule broken.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace GalvaRia.Capabilities.MarketDataset;

public sealed class FundQueryPerformanceCapabilityRequest
{
    [Required, Description("profile=基金概况；nav=净值序列；returns=阶段收益；drawdowns=回撤")] public string Dataset { get; set; } = string.Empty;
    [Required, Description("完整基金代码：六位数字加 .SH/.SZ/.OF 后缀，例如 510300.SH、000001.OF")] public string Symbol { get; set; } = string.Empty;
    [Description("nav 可选：week/month/tmonth/hyear/year/twoyear/tyear/fyear")] public string? Range { get; set; }
    [Description("nav 可选：unit=单位净值；adj=复权净值；unit,adj=两者")] public string? NavType { get; set; }
}

/// <summary>场内与场外基金只读概况、净值和业绩数据。</summary>
public sealed class FundQueryPerformanceCapability(IMarketDatasetPort port) : MarketDatasetCapabilityBase<FundQueryPerformanceCapabilityRequest>(port)
{
    public override CapabilityDescriptor Descriptor { get; } = CreateDescriptor("fund_query_performance", "基金概况与业绩", "fund", "只读读取场内外基金的概况、单位/复权净值序列、阶段收益与回撤。需要当前客户端登录态；未登录或权限不足时明确失败。", ["510300.SH 近一年净值走势", "000001.OF 的阶段收益和最大回撤"]);
    /// <summary>
    /// Keys are the request's Dataset strings, looked up ordinally, so "NAV" does not match. Each
    /// value is a route key in MarketDatasetRules.Rules.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal) { ["profile"]="fund.profile", ["nav"]="fund.nav", ["returns"]="fund.returns", ["drawdowns"]="fund.drawdowns" };
    protected override IReadOnlyDictionary<string, string> Datasets => Map;
    protected override string GetDataset(FundQueryPerformanceCapabilityRequest request) => request.Dataset;
    /// <summary>
    /// Range and NavType are collected whatever the dataset. The rules allow range and nav_type
    /// only on fund.nav, so if they are present with profile, returns or drawdowns, validation
    /// rejects them.
    /// </summary>
    protected override void CollectParameters(FundQueryPerformanceCapabilityRequest request, string route, IDictionary<string, object?> values) { AddText(values, "symbol", request.Symbol); AddText(values, "range", request.Range); AddText(values, "nav_type", request.NavType); }
}

public sealed class DerivativeContractsCapabilityRequest
{
    [Required, Description("varieties=品种目录（不接受其他参数）；contract=单个合约要素（需 symbol）")] public string Dataset { get; set; } = string.Empty;
    [Description("contract 必填：带交易所后缀的完整合约代码，例如 CU2612.SHF、IF2612.CFE")] public string? Symbol { get; set; }
}

/// <summary>国内期货期权品种与合约要素。</summary>
public sealed class FuturesQueryContractsCapability(IMarketDatasetPort port) : MarketDatasetCapabilityBase<DerivativeContractsCapabilityRequest>(port)
{
    public override CapabilityDescriptor Descriptor { get; } = CreateDescriptor("futures_query_contracts", "期货品种与合约要素", "futures", "只读读取国内期货品种目录或单个期货合约的交易要素（交易单位、报价单位、交割月份等以上游字段为准）。需要当前客户端登录态；未登录或权限不足时明确失败。", ["列出国内期货品种", "CU2612.SHF 的合约要素"]);
    /// <summary>
    /// One request type serves both datasets. The varieties routes allow no parameters at all, so a
    /// symbol sent with varieties is refused.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal) { ["varieties"]="futures.varieties", ["contract"]="futures.contract" };
    protected override IReadOnlyDictionary<string, string> Datasets => Map;
    protected override string GetDataset(DerivativeContractsCapabilityRequest request) => request.Dataset;
    protected override void CollectParameters(DerivativeContractsCapabilityRequest request, string route, IDictionary<string, object?> values) => AddText(values, "symbol", request.Symbol);
}

/// <summary>
/// The option counterpart of the futures capability, with the same request and parameter collection
/// but routed to option.* keys. Those keys are checked with SymbolPattern's looser fallback, which
/// also takes .SH and .SZ suffixes.
/// </summary>
public sealed class OptionQueryContractsCapability(IMarketDatasetPort port) : MarketDatasetCapabilityBase<DerivativeContractsCapabilityRequest>(port)
{
    public override CapabilityDescriptor Descriptor { get; } = CreateDescriptor("option_query_contracts", "期权品种与合约要素", "option", "只读读取国内期权品种目录或单个期权合约的交易要素（行权价、到期日等以上游字段为准）。需要当前客户端登录态；未登录或权限不足时明确失败。", ["列出国内期权品种", "查询一个沪深 300 股指期权合约的要素"]);
    private static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal) { ["varieties"]="option.varieties", ["contract"]="option.contract" };
    protected override IReadOnlyDictionary<string, string> Datasets => Map;
    protected override string GetDataset(DerivativeContractsCapabilityRequest request) => request.Dataset;
    protected override void CollectParameters(DerivativeContractsCapabilityRequest request, string route, IDictionary<string, object?> values) => AddText(values, "symbol", request.Symbol);
}

public sealed class MarketQueryPriceDataCapabilityRequest
{
    [Required, Description("equity_snapshot=A 股价格快照（symbols 或 limit/offset 分页）；equity_history=A 股日线（需 symbol、startMs、endMs）；futures_daily/option_daily=日线（需 symbol）；futures_intraday/option_intraday=分时（需 symbol）")] public string Dataset { get; set; } = string.Empty;
    [Description("日线区间起点 Unix 毫秒整数，与 endMs 成对，最多 10 年；equity_history 必填，衍生品省略时返回最近 100 根")] public long? StartMs { get; set; }
    [Description("日线区间终点 Unix 毫秒整数")] public long? EndMs { get; set; }
    [MaxLength(100), Description("equity_snapshot 可选：1..100 个完整 A 股代码，与 limit/offset 互斥")] public string[]? Symbols { get; set; }
    [Range(1,100), Description("equity_snapshot 可选：分页大小 1..100")] public long? Limit { get; set; }
    [Range(0,10000), Description("equity_snapshot 可选：分页偏移 0..10000")] public long? Offset { get; set; }
    [Description("带交易所后缀的完整代码，例如 600519.SH、CU2612.SHF")] public string? Symbol { get; set; }
    [Description("equity_history 可选：none/forward/backward")] public string? Adjust { get; set; }
    [Description("分时可选：pre_market/intraday/post_market")] public string? Session { get; set; }
}

/// <summary>价格快照、日线与分时只读数据。</summary>
public sealed class MarketQueryPriceDataCapability(IMarketDatasetPort port) : MarketDatasetCapabilityBase<MarketQueryPriceDataCapabilityRequest>(port)
{
    public override CapabilityDescriptor Descriptor { get; } = CreateDescriptor("market_query_price_data", "价格快照、日线与分时数据集", "market", "只读读取 A 股价格快照与日线、期货与期权日线和分时数据集。需要当前客户端登录态；未登录或权限不足时明确失败。", ["600519.SH 近三年前复权日线", "CU2612.SHF 今日分时"]);
    private static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal) { ["equity_snapshot"]="equity.price.snapshot", ["equity_history"]="equity.price.history", ["futures_daily"]="futures.price.daily", ["futures_intraday"]="futures.price.intraday", ["option_daily"]="option.price.daily", ["option_intraday"]="option.price.intraday" };
    protected override IReadOnlyDictionary<string, string> Datasets => Map;
    protected override string GetDataset(MarketQueryPriceDataCapabilityRequest request) => request.Dataset;
    protected override void CollectParameters(MarketQueryPriceDataCapabilityRequest request, string route, IDictionary<string, object?> values)
    {
        // Fields that do not fit the chosen route still land in values when set. For example, a
        // Limit with futures_daily is refused, because futures.price.daily allows only symbol,
        // start and end.
        AddText(values, "symbol", request.Symbol); AddList(values, "symbols", request.Symbols); AddNumber(values, "limit", request.Limit); AddNumber(values, "offset", request.Offset);
        AddNumber(values, "start", request.StartMs); AddNumber(values, "end", request.EndMs); AddText(values, "adjust", request.Adjust); AddText(values, "session", request.Session);
        // equity.price.history requires interval, but the request has no such field, so it is
        // fixed here. Validate accepts only 1d for this route.
        if (route == "equity.price.history") values["interval"] = "1d";
    }
}

public sealed class MarketSearchInstrumentCodesCapabilityRequest
{
    [Required, StringLength(80, MinimumLength = 1), Description("名称、拼音或代码关键词，1..80 字符")] public string Query { get; set; } = string.Empty;
    [Description("可选：SH/SZ/BJ/CFFEX/SHFE/INE/DCE/CZCE/GFEX/SSE/SZSE")] public string? Exchange { get; set; }
    [Description("可选：a-share/a-share-index/fund-otc/fund-etf/fund-lof/fund-reits/forex/futures/options，可多选")] public string[]? AssetTypes { get; set; }
    [Range(1,50), Description("可选：返回条数 1..50")] public long? Limit { get; set; }
}

/// <summary>标的代码检索。</summary>
public sealed class MarketSearchInstrumentCodesCapability(IMarketDatasetPort port) : MarketDatasetCapabilityBase<MarketSearchInstrumentCodesCapabilityRequest>(port)
{
    public override CapabilityDescriptor Descriptor { get; } = CreateDescriptor("market_search_instrument_codes", "标的代码检索", "market", "只读按关键词检索 A 股、指数、基金、期货、期权等标的的完整代码（含交易所后缀），供本组数据集工具的 symbol 参数使用。需要当前客户端登录态。", ["查找沪铜相关合约代码", "搜索沪深 300 ETF 的代码"]);
    private const string Dataset = "instruments";
    private static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal) { ["instruments"]="instrument.search" };
    protected override IReadOnlyDictionary<string, string> Datasets => Map;
    /// <summary>
    /// The request carries no dataset choice, so every call uses the single instruments entry,
    /// which maps to instrument.search.
    /// </summary>
    protected override string GetDataset(MarketSearchInstrumentCodesCapabilityRequest request) => Dataset;
    protected override void CollectParameters(MarketSearchInstrumentCodesCapabilityRequest request, string route, IDictionary<string, object?> values) { AddText(values, "query", request.Query); AddText(values, "exchange", request.Exchange); AddList(values, "asset_type", request.AssetTypes); AddNumber(values, "limit", request.Limit); }
}

internal static class MarketDatasetRules
{
    /// <summary>
    /// Lists exactly the keys of Rules, which is the set of routes Validate's first check accepts.
    /// </summary>
    internal static IEnumerable<string> Routes => Rules.Keys;
    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. The order is: route, allowed
    /// keys and value types, required keys, symbol and symbols format, enumerations, asset_type,
    /// query, report, limit and offset ranges, and finally the start/end window.
    /// </summary>
    internal static string? Validate(string route, IReadOnlyDictionary<string, object?> values)
    {
        if (!Rules.TryGetValue(route, out var r)) return "数据集不在只读路由枚举中。";
        var allowed = Split(r.Allowed);
        // start, end, limit and offset must be boxed long values, so a boxed int fails. Any other
        // key needs a string of 1..2048 characters without control characters. A null value fails
        // either branch.
        foreach (var (k, v) in values) { if (!allowed.Contains(k, StringComparer.Ordinal)) return $"参数 {k} 不适用于该数据集。"; if ((k is "start" or "end" or "limit" or "offset" && v is not long) || (k is not ("start" or "end" or "limit" or "offset") && (v is not string s || s.Length is 0 or > 2048 || s.Any(char.IsControl)))) return $"参数 {k} 无效。"; }
        // An empty Required string splits to no names, so routes such as futures.varieties need
        // nothing. Only the first missing name is reported.
        if (Split(r.Required).FirstOrDefault(n => !values.ContainsKey(n)) is { } missing) return $"缺少必填参数：{missing}。";
        if (values.ContainsKey("symbol") && !Match(Str("symbol"), SymbolPattern(route))) return "symbol 格式无效，需为带交易所后缀的完整代码。";
        if (values.ContainsKey("symbols"))
        {
            // symbols must already be one comma-joined string. "600519.SH,000001.SZ" yields two
            // codes, while a trailing comma yields an empty code that fails EquityPattern.
            var codes = Str("symbols").Split(',');
            if (codes.Length is 0 or > 100 || !codes.All(code => Match(code, EquityPattern))) return "symbols 必须是 1..100 个带后缀的完整 A 股代码。";
            if (values.ContainsKey("limit") || values.ContainsKey("offset")) return "symbols 与 limit/offset 分页模式互斥。";
        }
        // Only capital-flow history gets the 1m interval and the 7-day or 1-year windows.
        // equity.price.history falls under the 10-year rule below.
        var isEquityHistory = route == "equity.capital-flow.history";
        // Each Enum call yields a message only when its key is present with a value outside the
        // list, and ?? keeps the first such message. Matching is ordinal, so "Forward" fails.
        if ((Enum("period", "annual", "quarterly") ?? (isEquityHistory ? Enum("interval", "1m", "1d") : Enum("interval", "1d")) ?? Enum("adjust", "none", "forward", "backward") ?? Enum("session", "pre_market", "intraday", "post_market") ?? Enum("range", "week", "month", "tmonth", "hyear", "year", "twoyear", "tyear", "fyear") ?? Enum("nav_type", "unit", "adj", "unit,adj") ?? Enum("exchange", "SH", "SZ", "BJ", "CFFEX", "SHFE", "INE", "DCE", "CZCE", "GFEX", "SSE", "SZSE")) is { } invalidEnum) return invalidEnum;
        if (values.ContainsKey("asset_type") && !Str("asset_type").Split(',').All(item => AssetTypes.Contains(item, StringComparer.Ordinal))) return $"asset_type 取值无效，可选：{string.Join("/", AssetTypes)}。";
        // Blank text, text over 80 characters, and URL or query separators are all refused.
        if (values.ContainsKey("query") && (Str("query") is var q && (q.Length > 80 || string.IsNullOrWhiteSpace(q) || q.Any(c => c is '?' or '#' or '%' or '/' or ':' or '\\' or '&' or '=')))) return "query 需为 1..80 字符的关键词，不得包含 URL 或查询分隔符。";
        if (values.ContainsKey("report") && !Match(Str("report"), "^[12][0-9]{3}-[1-4]$")) return "report 必须为 yyyy-1..4。";
        // The limit ceiling is 20 for the three financial statement routes, 50 for
        // instrument.search and 100 elsewhere.
        if (values.ContainsKey("limit")) { var max = route is "equity.financials.balance-sheet" or "equity.financials.cash-flow" or "equity.financials.income" ? 20L : route == "instrument.search" ? 50L : 100L; if (Long("limit") < 1 || Long("limit") > max) return $"limit 超出范围 1..{max}。"; }
        if (values.ContainsKey("offset") && (Long("offset") < 0 || Long("offset") > 10000)) return "offset 超出范围 0..10000。";
        if (values.ContainsKey("start") != values.ContainsKey("end")) return "start/end 必须成对提供。";
        if (values.ContainsKey("start"))
        {
            if (values.ContainsKey("limit")) return "limit 与时间区间互斥。";
            // Futures and option routes need start of at least 1, and other routes at least 0. end
            // may not precede start or exceed MaxTimestampMs.
            var start = Long("start"); var end = Long("end"); var okBounds = start >= (route.StartsWith("futures.", StringComparison.Ordinal) || route.StartsWith("option.", StringComparison.Ordinal) ? 1 : 0) && end >= start && end <= MaxTimestampMs;
            if (!okBounds) return "时间区间无效：start/end 为 Unix 毫秒，end 不得早于 start。";
            // Calendar arithmetic below runs on UTC+8 dates.
            var first = DateTimeOffset.FromUnixTimeMilliseconds(start).ToOffset(TimeSpan.FromHours(8));
            var last = DateTimeOffset.FromUnixTimeMilliseconds(end).ToOffset(TimeSpan.FromHours(8));
            // For 1m capital flow, the span may be at most 604,800,000 ms, which is seven days.
            // Otherwise, the year guard keeps AddYears within year 9999, and last may be at most
            // one or ten calendar years after first. For example, a start of 2020-02-29 with ten
            // years allows an end up to the same time on 2030-02-28, because AddYears clamps the
            // day.
            var ok = isEquityHistory && Str("interval") == "1m" ? end - start <= 604_800_000 : first.Year <= 9999 - (isEquityHistory ? 1 : 10) && last <= first.AddYears(isEquityHistory ? 1 : 10);
            if (!ok) return isEquityHistory ? "时间窗口超出预算：1m 最多 7 天，1d 最多 1 年。" : "时间窗口超出预算：最多 10 年。";
        }
        // Str and Long cast without checks. This holds because the type loop has already checked
        // every key, and the pairing and required rules ensure the keys read later are present.
        return null; string? Enum(string name, params string[] options) => values.ContainsKey(name) && !options.Contains(Str(name), StringComparer.Ordinal) ? $"参数 {name} 取值无效，可选：{string.Join("/", options)}。" : null;
        string Str(string name) => (string)values[name]!; long Long(string name) => (long)values[name]!;
    }

    /// <summary>
    /// Chooses the symbol regex by route prefix. Equity takes six digits with .SH, .SZ or .BJ, and
    /// fund uses .SH, .SZ or .OF instead. Futures need 1..8 letters then 3..4 digits, as in
    /// CU2612.SHF. Any other prefix gets a looser code of 1..40 characters.
    /// </summary>
    private static string SymbolPattern(string route) => route.StartsWith("equity.", StringComparison.Ordinal) ? EquityPattern : route.StartsWith("fund.", StringComparison.Ordinal) ? "^[0-9]{6}\\.(SH|SZ|OF)$" : route.StartsWith("futures.", StringComparison.Ordinal) ? "^[A-Za-z]{1,8}[0-9]{3,4}\\.(CFE|SHF|DCE|CZC|INE|GFE)$" : "^[A-Za-z0-9][A-Za-z0-9-]{0,39}\\.(CFE|SHF|DCE|CZC|INE|GFE|SH|SZ)$";
    /// <summary>
    /// Regex.IsMatch throws RegexMatchTimeoutException, rather than returning false, when matching
    /// exceeds 100 ms.
    /// </summary>
    private static string[] Split(string value) => value.Split(' ', StringSplitOptions.RemoveEmptyEntries); private static bool Match(string value, string pattern) => Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private const long MaxTimestampMs = 253_402_214_399_999; private const long DayMs = 86_400_000;
    private const string EquityPattern = "^[0-9]{6}\\.(SH|SZ|BJ)$"; private static readonly string[] AssetTypes = ["a-share", "a-share-index", "fund-otc", "fund-etf", "fund-lof", "fund-reits", "forex", "futures", "options"];
    /// <summary>
    /// Required and Allowed are space-separated parameter keys. Statement builds the shared rule
    /// for the three financial statement routes: symbol and period are required, plus either limit
    /// or a start/end pair, since Validate makes those exclusive.
    /// </summary>
    private sealed record Rule(string Required, string Allowed); private static Rule Statement() => new("symbol period", "symbol period limit start end");
    private static readonly IReadOnlyDictionary<string, Rule> Rules = new Dictionary<string, Rule>(StringComparer.Ordinal)
    {["equity.capital-flow.snapshot"]=new("symbol","symbol"), ["equity.capital-flow.history"]=new("symbol interval start end","symbol interval start end"),
     ["equity.financials.balance-sheet"]=Statement(), ["equity.financials.cash-flow"]=Statement(), ["equity.financials.income"]=Statement(),
     ["equity.financials.indicators"]=new("symbol report","symbol report"), ["equity.valuation.snapshot"]=new("symbols","symbols"), ["equity.price.snapshot"]=new("","symbols limit offset"), ["equity.price.history"]=new("symbol interval start end","symbol interval start end adjust"),
     ["fund.profile"]=new("symbol","symbol"), ["fund.nav"]=new("symbol","symbol range nav_type"), ["fund.returns"]=new("symbol","symbol"), ["fund.drawdowns"]=new("symbol","symbol"), ["futures.varieties"]=new("",""), ["futures.contract"]=new("symbol","symbol"),
     ["futures.price.daily"]=new("symbol","symbol start end"), ["futures.price.intraday"]=new("symbol","symbol session"), ["option.varieties"]=new("",""), ["option.contract"]=new("symbol","symbol"), ["option.price.daily"]=new("symbol","symbol start end"), ["option.price.intraday"]=new("symbol","symbol session"),
     ["instrument.search"]=new("query","query exchange asset_type limit")};
}
