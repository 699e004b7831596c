/*
 * Builds the three read-only capability descriptors for the option chain, option payoff and
 * related news. Each descriptor pairs an id, a display name, a model-facing description and
 * example prompts with a JSON output schema. Create picks the schema by matching the id string, so
 * the descriptor ids and the schema constants must stay in step.
 */
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities;

internal static class OptionAndNewsDescriptors
{
    /// <summary>
    /// The chain schema forbids extra top-level properties and requires every listed field,
    /// including query. Unlike the news schema, its collection page and pageSize may be null.
    /// </summary>
    private const string ChainOutputSchema = """
{
  "type": "object",
  "additionalProperties": false,
  "required": ["security", "asOf", "status", "source", "query", "summary", "collection", "details", "missingFields", "warnings"],
  "properties": {
    "security": { "type": "object" },
    "asOf": { "type": "string" },
    "status": { "type": "string" },
    "source": { "type": "string" },
    "query": { "type": "object" },
    "summary": { "type": "object", "properties": {
      "totalCount": { "type": "integer" },
      "scannedCount": { "type": "integer" },
      "matchedCount": { "type": "integer" },
      "unevaluableCount": { "type": "integer" },
      "returnedCount": { "type": "integer" },
      "zeroVolumeCount": { "type": "integer" },
      "missingVolumeCount": { "type": "integer" },
      "detailSelection": { "type": "string" }
    } },
    "collection": { "type": "object", "properties": {
      "totalCount": { "type": ["integer", "null"] },
      "returnedCount": { "type": "integer" },
      "truncated": { "type": "boolean" },
      "continuation": { "type": "array", "items": { "type": "string" } },
      "page": { "type": ["integer", "null"] },
      "pageSize": { "type": ["integer", "null"] },
      "nextPage": { "type": ["integer", "null"] }
    } },
    "details": { "type": "array" },
    "missingFields": { "type": "array" },
    "warnings": { "type": "array" }
  }
}
""";

    /// <summary>
    /// The payoff schema is loose: it lists no required fields and does not forbid extra
    /// properties.
    /// </summary>
    private const string PayoffOutputSchema = """{ "type": "object", "properties": { "security": { "type": "object" }, "asOf": { "type": "string" }, "summary": { "type": "object" }, "details": { "type": "array" } } }""";

    /// <summary>
    /// The news schema requires the same fields as the chain schema except query, and its
    /// collection page and pageSize must be integers.
    /// </summary>
    private const string NewsOutputSchema = """
{
  "type": "object",
  "additionalProperties": false,
  "required": ["security", "asOf", "status", "source", "summary", "collection", "details", "missingFields", "warnings"],
  "properties": {
    "security": { "type": "object" },
    "asOf": { "type": "string" },
    "status": { "type": "string" },
    "source": { "type": "string" },
    "summary": { "type": "object" },
    "collection": { "type": "object", "properties": {
      "totalCount": { "type": ["integer", "null"] },
      "returnedCount": { "type": "integer" },
      "truncated": { "type": "boolean" },
      "continuation": { "type": "array", "items": { "type": "string" } },
      "page": { "type": "integer" },
      "pageSize": { "type": "integer" },
      "nextPage": { "type": ["integer", "null"] }
    } },
    "details": { "type": "array" },
    "missingFields": { "type": "array" },
    "warnings": { "type": "array" }
  }
}
""";

    /// <summary>
    /// Every descriptor shares the "quote" category and read-only risk. Schema choice goes by exact
    /// id: "option_get_chain" gets the chain schema and "option_calculate_payoff" gets the payoff
    /// schema. Any other id, including "news_get_related", falls back to the news schema, so a
    /// newly added id receives the news schema unless this condition is extended.
    /// </summary>
    private static CapabilityDescriptor Create(string id, string name, string description, params string[] examples) =>
        new(id, name, "quote", CapabilityRisk.ReadOnly, false, description, examples,
            id == "option_get_chain" ? ChainOutputSchema : id == "option_calculate_payoff" ? PayoffOutputSchema : NewsOutputSchema);

    /// <summary>
    /// The description tells the model that impliedVolatilityPercent is already a percentage. It
    /// says summary mode returns bounded representatives per expiry and per call or put side, and
    /// that query mode with filters and sort pages through collection.nextPage. Market-wide ranking
    /// is directed to option_rank.
    /// </summary>
    public static CapabilityDescriptor OptionChain { get; } = Create(
        "option_get_chain",
        "期权链",
        "获取一个已明确标的的期权 T 型报价、行权价、到期日和 Greeks；impliedVolatilityPercent 已是百分数值，回答直接加 %，不要再次乘 100。默认 detailMode=summary，按每个到期日和看涨/看跌方向返回有界代表项；需要完整、低成交量或自定义条件明细时使用 detailMode=query、filters、sort，并按 collection.nextPage 续读。成交量为 0 与字段缺失严格区分。不需要也不支持全市场排行，后者使用 option_rank。",
        "给我看燃油期权的 T 型报价",
        "查沪铜期权中成交量不超过 10 的合约，按成交量从低到高分页返回");
    public static CapabilityDescriptor OptionPayoff { get; } = Create(
        "option_calculate_payoff",
        "期权收益图",
        "针对一个明确期权和给定标的价格，按客户端单腿公式计算到期收益点；用于收益结构试算，不是全市场筛选、Greeks 查询或交易建议。",
        "计算这个期权的收益图");
    public static CapabilityDescriptor RelatedNews { get; } = Create(
        "news_get_related",
        "相关资讯",
        "获取一个明确合约或品种的结构化相关资讯条目、时间和链接；只返回可核验的条目，不抓取 WebView 正文，也不替代行情、公告原文或基本面结论。",
        "看一下燃油2609的相关资讯");
}
