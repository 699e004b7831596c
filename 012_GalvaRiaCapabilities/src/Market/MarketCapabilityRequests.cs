/*
 * Request shapes for the market capabilities and the result records for security search. The
 * request classes are mutable property bags with defaults and hold no logic. Their Description,
 * DefaultValue, Range and Required attributes only annotate the properties; nothing in these
 * classes enforces them, so out-of-range values can reach a capability.
 * MarketExplainMoversCapability clamps its request's values itself, and
 * MarketListContractsCapability clamps its page values. Eight of the nine request classes carry
 * the same Universe description and default Universe to "main", so a caller that sets nothing
 * scans the main-contract pool.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// Consumed by MarketExplainMoversCapability, which clamps Count to 2..250, MaxContracts to 1..200,
/// Page to 1..10000 and PageSize to 1..50 whatever is set here.
/// </summary>
public sealed class MarketExplainMoversCapabilityRequest
{
    /// <summary>
    /// The description lists English keys with Chinese aliases; the string is passed through
    /// unchanged, so resolving the alias is left to the universe port.
    /// </summary>
    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")]
    public string Universe { get; set; } = "main";

    public string Period { get; set; } = "1d";

    /// <summary>
    /// Number of candle bars fetched per contract; no Range attribute here, but the capability
    /// raises anything below 2 to 2, since a series shorter than two bars is skipped.
    /// </summary>
    public int Count { get; set; } = 20;

    [Description("异动结果页码，从 1 开始，默认 1")]
    [DefaultValue(1)]
    [Range(1, 10000)]
    public int Page { get; set; } = 1;

    [Description("异动结果单页条数，默认 10，最大 50")]
    [DefaultValue(10)]
    [Range(1, 50)]
    public int PageSize { get; set; } = 10;

    /// <summary>
    /// Defaults to 80 but may be set up to 200 before the capability's clamp applies; one extra
    /// contract is requested beyond this to detect a larger pool.
    /// </summary>
    public int MaxContracts { get; set; } = 80;
}

public sealed class MarketFactorSelectCapabilityRequest
{
    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")]
    public string Universe { get; set; } = "main";

    /// <summary>
    /// Several periods share one comma-separated string, for example "1d,5m".
    /// </summary>
    [Description("逗号分隔周期，例如 1d,5m")]
    public string PeriodsCsv { get; set; } = "1d";

    /// <summary>
    /// Lower bound is 2 rather than 1, matching the two-bar minimum used elsewhere for computing
    /// metrics.
    /// </summary>
    [Description("每个周期读取的 K 线根数，默认 60，最大 500")]
    [DefaultValue(60)]
    [Range(2, 500)]
    public int Count { get; set; } = 60;

    [Description("匹配结果页码，从 1 开始，默认 1")]
    [DefaultValue(1)]
    [Range(1, 10000)]
    public int Page { get; set; } = 1;

    [Description("匹配结果单页条数，默认 20，最大 100")]
    [DefaultValue(20)]
    [Range(1, 100)]
    public int PageSize { get; set; } = 20;

    [Description("参与计算的候选合约数，默认 120，最大 300")]
    [DefaultValue(120)]
    [Range(1, 300)]
    public int MaxContracts { get; set; } = 120;

    /// <summary>
    /// Empty string is the default for this and the following string filters, rather than null.
    /// </summary>
    public string ConditionsJson { get; set; } = string.Empty;

    public string ScoreFormula { get; set; } = string.Empty;

    /// <summary>
    /// The default "desc" places the highest values first.
    /// </summary>
    public string SortDirection { get; set; } = "desc";

    public string FieldsCsv { get; set; } = string.Empty;
}

public sealed class MarketFindSimilarPatternsCapabilityRequest
{
    /// <summary>
    /// Keyword, Code and Market are nullable with no default, so an unset value stays null rather
    /// than empty.
    /// </summary>
    public string? Keyword { get; set; }

    public string? Code { get; set; }

    public string? Market { get; set; }

    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")]
    public string Universe { get; set; } = "main";

    public string Period { get; set; } = "1d";

    public int Count { get; set; } = 20;

    [Description("相似结果页码，从 1 开始，默认 1")]
    [DefaultValue(1)]
    [Range(1, 10000)]
    public int Page { get; set; } = 1;

    [Description("相似结果单页条数，默认 10，最大 50")]
    [DefaultValue(10)]
    [Range(1, 50)]
    public int PageSize { get; set; } = 10;

    /// <summary>
    /// Higher default (120) than the movers request (80), with no Range attribute to bound it.
    /// </summary>
    public int MaxContracts { get; set; } = 120;
}

public sealed class MarketListContractsCapabilityRequest
{
    /// <summary>
    /// Nullable filters; MarketListContractsCapability passes Keyword and Exchange straight to the
    /// universe port.
    /// </summary>
    public string? Keyword { get; set; }

    public string? Exchange { get; set; }

    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")]
    public string Universe { get; set; } = "main";

    [Description("合约目录页码，从 1 开始，默认 1")]
    [DefaultValue(1)]
    [Range(1, 10000)]
    public int Page { get; set; } = 1;

    /// <summary>
    /// Default equals the maximum, so an unset request returns the largest page allowed.
    /// </summary>
    [Description("合约目录单页条数，默认 100，最大 100")]
    [DefaultValue(100)]
    [Range(1, 100)]
    public int PageSize { get; set; } = 100;
}

/// <summary>
/// Shares ranking fields with MarketRankHistoryCapabilityRequest, and adds account, side and hedge
/// flag, with no attribute bounds on its numeric fields.
/// </summary>
public sealed class MarketRankHistoryBuyingPowerCapabilityRequest
{
    public string? AccountId { get; set; }

    public string? StartDate { get; set; }

    public string? EndDate { get; set; }

    /// <summary>
    /// The metric must be one of the listed names; valuation metrics are stated as unsupported.
    /// </summary>
    [Description("排行指标，可选：changePercent、amplitudePercent、volume、volumeMultiplier、openInterestChange、volatilityPercent；不支持 PE/PB 等基本面估值指标。")]
    public string Metric { get; set; } = "changePercent";

    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")]
    public string Universe { get; set; } = "main";

    [Description("desc/asc，跌幅用 asc")]
    public string Direction { get; set; } = "desc";

    [Description("value/absolute，涨跌幅绝对值用 absolute")]
    public string RankMode { get; set; } = "value";

    public string Period { get; set; } = "1d";

    public int Days { get; set; } = 10;

    public int TopN { get; set; } = 10;

    public int MaxContracts { get; set; } = 200;

    public string Side { get; set; } = "buy";

    /// <summary>
    /// Defaults pair with Side = "buy" so an unset request uses a speculative buy side.
    /// </summary>
    public string HedgeFlag { get; set; } = "speculation";
}

public sealed class MarketRankHistoryCapabilityRequest
{
    public string? StartDate { get; set; }

    public string? EndDate { get; set; }

    [Description("排行指标，可选：changePercent、amplitudePercent、volume、volumeMultiplier、openInterestChange、volatilityPercent；不支持 PE/PB 等基本面估值指标。")]
    public string Metric { get; set; } = "changePercent";

    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")]
    public string Universe { get; set; } = "main";

    [Description("desc/asc，默认 desc；跌幅用 asc")]
    public string Direction { get; set; } = "desc";

    [Description("value/absolute，默认 value；涨跌幅绝对值用 absolute")]
    public string RankMode { get; set; } = "value";

    public string Period { get; set; } = "1d";

    [Description("返回的历史交易日数，默认 10，最大 30")]
    [DefaultValue(10)]
    [Range(1, 30)]
    public int Days { get; set; } = 10;

    /// <summary>
    /// One page number applies to every day's ranking, so page 2 returns the second page of each
    /// day's ranking.
    /// </summary>
    [Description("每个交易日排行共用的页码，从 1 开始，默认 1")]
    [DefaultValue(1)]
    [Range(1, 10000)]
    public int Page { get; set; } = 1;

    [Description("每个交易日排行的单页条数，默认 10，最大 50")]
    [DefaultValue(10)]
    [Range(1, 50)]
    public int PageSize { get; set; } = 10;

    [Description("参与排行计算的候选合约数，默认 80，最大 200")]
    [DefaultValue(80)]
    [Range(1, 200)]
    public int MaxContracts { get; set; } = 80;
}

public sealed class MarketRankSecuritiesCapabilityRequest
{
    /// <summary>
    /// Strict comparison: with 1000, a contract with exactly 1000 volume is excluded; null turns
    /// the filter off.
    /// </summary>
    [Description("实时或最新 K 线成交量严格大于此值才参与排行，例如 1000；不填表示不过滤")]
    public double? MinVolume { get; set; }

    /// <summary>
    /// Accepts English keys or Chinese aliases; the description restricts it to the real-time
    /// changePercent ranking.
    /// </summary>
    [Description("可选涨跌停状态过滤：limitUp/涨停、limitDown/跌停、atLimit/触板、notAtLimit/未触板；只能与实时 changePercent 排行组合，不填表示不过滤")]
    public string? PriceLimitStatus { get; set; }

    [Description("排行指标，可选：changePercent、amplitudePercent、volume、volumeMultiplier、openInterestChange、volatilityPercent；不支持 PE/PB 等基本面估值指标。")]
    public string Metric { get; set; } = "changePercent";

    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")]
    public string Universe { get; set; } = "main";

    /// <summary>
    /// "both" yields a rising and a falling list that share Page and PageSize, and per the
    /// description is limited to changePercent with RankMode value.
    /// </summary>
    [Description("desc/asc/both，默认 desc；跌幅用 asc；市场整体概览用 both（仅支持 changePercent + value）")]
    public string Direction { get; set; } = "desc";

    [Description("value/absolute，默认 value；涨跌幅绝对值用 absolute")]
    public string RankMode { get; set; } = "value";

    public string Period { get; set; } = "1d";

    /// <summary>
    /// Default of 2 bars per contract.
    /// </summary>
    public int Count { get; set; } = 2;

    [Description("排行页码，从 1 开始；direction=both 时上涨榜和下跌榜共用该页码，默认 1")]
    [DefaultValue(1)]
    [Range(1, 10000)]
    public int Page { get; set; } = 1;

    [Description("排行单页条数，默认 10，最大 50；direction=both 时每侧各返回一页")]
    [DefaultValue(10)]
    [Range(1, 50)]
    public int PageSize { get; set; } = 10;

    /// <summary>
    /// The description states a maximum of 500, but no Range attribute is present; when a volume
    /// filter is set, this bounds the candidates before filtering.
    /// </summary>
    [Description("排行候选数，默认 500，最大 500；成交量过滤时用于过滤前的候选范围")]
    public int MaxContracts { get; set; } = 500;
}

public sealed class MarketScanCapabilityRequest
{
    /// <summary>
    /// A percentage over the historical window from first to last close, not today's change.
    /// </summary>
    [Description("历史窗口首尾收盘价涨幅下限（百分数），不是今日行情涨幅；今日筛选使用 market_rank_securities 的实时 changePercent")]
    public double? MinChangePercent { get; set; }

    [Description("历史窗口首尾收盘价涨幅上限（百分数），窗口由 period/count 决定")]
    public double? MaxChangePercent { get; set; }

    public double? MinAmplitudePercent { get; set; }

    public double? MinVolatilityPercent { get; set; }

    public double? MinVolumeMultiplier { get; set; }

    /// <summary>
    /// AboveMa and BelowMa are nullable integers; null leaves that condition unset.
    /// </summary>
    public int? AboveMa { get; set; }

    public int? BelowMa { get; set; }

    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")]
    public string Universe { get; set; } = "main";

    public string Period { get; set; } = "1d";

    [Description("每个候选读取的 K 线根数，默认 20，最大 250")]
    [DefaultValue(20)]
    [Range(2, 250)]
    public int Count { get; set; } = 20;

    [Description("参与扫描的候选合约数，默认 80，最大 200")]
    [DefaultValue(80)]
    [Range(1, 200)]
    public int MaxContracts { get; set; } = 80;
}

public sealed class SearchSecurityCapabilityRequest
{
    /// <summary>
    /// Null-forgiving initializer: the property starts null despite its non-nullable type, and
    /// Required only marks it for validation.
    /// </summary>
    [Required]
    [Description("搜索关键词，可以是品种名或合约代码前缀")]
    public string Keyword { get; set; } = null!;

    /// <summary>
    /// No Range attribute, so zero or negative values are not rejected here.
    /// </summary>
    [Description("最多返回条数，默认 10")]
    public int MaxCount { get; set; } = 10;
}

/// <summary>
/// JsonPropertyName fixes the serialized names in camelCase regardless of the C# property names.
/// </summary>
public sealed record SearchSecurityCapabilityResult(
    [property: JsonPropertyName("matches")] IReadOnlyList<SearchSecurityMatch> Matches);

/// <summary>
/// DisplayCode and TradeCode are optional positional parameters defaulting to null, so existing
/// five-argument constructions stay valid.
/// </summary>
public sealed record SearchSecurityMatch(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("market")] string Market,
    [property: JsonPropertyName("securityId")] string SecurityId,
    [property: JsonPropertyName("scopeId")] string ScopeId,
    [property: JsonPropertyName("displayCode")] string? DisplayCode = null,
    [property: JsonPropertyName("tradeCode")] string? TradeCode = null);
