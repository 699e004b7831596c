/*
 * Wraps a news search port as a read-only client capability. Request fields go straight into a
 * NewsSearchQuery. An ArgumentException from the port becomes an invalid_news_search failure, and
 * an "unavailable" status becomes a failure that still carries the result. Any other outcome
 * succeeds with context metadata whose scope id is a SHA-256 hash of the query echoed in the
 * result, so identical echoed queries share one scope.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities;

public sealed class SearchNewsCapabilityRequest
{
    [Required, StringLength(300, MinimumLength = 1), Description("事件、机构、政策或公司关键词；无需解析证券，不传整段对话")]
    public string Query { get; set; } = string.Empty;
    [DefaultValue(1), Range(1, 10)] public int Page { get; set; } = 1;
    [DefaultValue(10), Range(1, 20)] public int PageSize { get; set; } = 10;
    /// <summary>
    /// Both time bounds are nullable; an absent bound is passed to the port as null.
    /// </summary>
    [Description("来源标注的发布时间下界，ISO-8601；不能代表事件发生时间")] public DateTimeOffset? PublishedAfter { get; set; }
    [Description("来源标注的发布时间上界，ISO-8601；仅指定下界时上界取本次查询时间")] public DateTimeOffset? PublishedBefore { get; set; }
}

public sealed class SearchNewsCapability(INewsSearchPort news) : ClientCapabilityBase<SearchNewsCapabilityRequest>
{
    private readonly INewsSearchPort _news = news;
    /// <summary>
    /// The output schema is only text here; nothing in this class checks results against it.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new("news_search", "搜索资讯", "news", CapabilityRisk.ReadOnly, false,
        "按事件、机构、政策或公司关键词搜索新闻与公共网页，支持发布时间范围和分页。公共事件及相关资讯不足时可直接调用，无需证券代码。返回搜索源的标题、摘要、来源和原文链接；命中不等于事实已核验，未命中不等于事件未发生，不替代行情或官方原文核验。",
        Examples: ["搜索今天中央汇金增持的公开报道", "补查同花顺今日相关新闻"],
        OutputSchema: """
{
  "type": "object", "additionalProperties": false,
  "required": ["query", "status", "asOf", "source", "collection", "details", "warnings"],
  "properties": {
    "query": { "type": "object" }, "status": { "type": "string" },
    "asOf": { "type": "string" }, "source": { "type": "string" },
    "collection": { "type": "object", "properties": {
      "totalCount": { "type": ["integer", "null"] }, "returnedCount": { "type": "integer" },
      "truncated": { "type": "boolean" }, "continuation": { "type": "array", "items": { "type": "string" } },
      "page": { "type": ["integer", "null"] }, "pageSize": { "type": ["integer", "null"] },
      "nextPage": { "type": ["integer", "null"] }
    } },
    "details": { "type": "array", "items": { "type": "object", "properties": {
      "id": { "type": "string" }, "title": { "type": "string" }, "url": { "type": "string" },
      "source": { "type": "string" }, "publishTime": { "type": ["string", "null"] }, "summary": { "type": "string" }
    } } },
    "warnings": { "type": "array", "items": { "type": "string" } }
  }
}
""");
    public override async Task<CapabilityResult> ExecuteAsync(SearchNewsCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        NewsSearchResult result;
        // Arguments are passed by position, so their order must match the NewsSearchQuery
        // constructor.
        try { result = await _news.SearchAsync(new NewsSearchQuery(request.Query, request.Page, request.PageSize, request.PublishedAfter, request.PublishedBefore), cancellationToken).ConfigureAwait(false); }
        catch (ArgumentException) { return CapabilityResult.Fail("invalid_news_search", "请提供 1–300 字的关键词、1–10 页、每页 1–20 条和有效的发布时间范围。"); }
        if (result.Status == "unavailable") return CapabilityResult.Fail("news_search_unavailable", "资讯搜索暂不可用，请保留核验缺口或使用其他已授权搜索。", result);
        // Fields are joined with newlines and dates use the round-trip "O" format; a null date
        // formats as an empty string. Hashing result.Query rather than the request means any
        // values the port changed feed the scope id.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{result.Query.Query}\n{result.Query.PublishedAfter:O}\n{result.Query.PublishedBefore:O}\n{result.Query.Page}\n{result.Query.PageSize}")));
        // Coverage is "no_match" only when the status is "complete" and no details came back;
        // every other case, including a complete search with hits, is labeled "partial".
        return CapabilityResult.Ok("已完成资讯搜索", result, new CapabilityContextMetadata { ResultClass = "ephemeral_evidence", StateKind = "news.search", ScopeId = $"news-search:{hash}", ObservedAtMs = result.AsOf.ToUnixTimeMilliseconds(), Source = "origin_query", Freshness = "fresh", Coverage = result.Status == "complete" && result.Details.Count == 0 ? "no_match" : "partial", ReturnedCount = (ulong)result.Details.Count });
    }
}
