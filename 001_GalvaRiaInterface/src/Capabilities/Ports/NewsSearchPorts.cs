using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 新闻搜索查询参数。
/// </summary>
/// <param name="Query">检索词。</param>
/// <param name="Page">从 1 开始的页码。</param>
/// <param name="PageSize">每页条数。</param>
/// <param name="PublishedAfter">可选发布时间下界。</param>
/// <param name="PublishedBefore">可选发布时间上界。</param>
public sealed record NewsSearchQuery(
    [property: JsonPropertyName("query")] string Query,
    [property: JsonPropertyName("page")] int Page = 1,
    [property: JsonPropertyName("pageSize")] int PageSize = 10,
    [property: JsonPropertyName("publishedAfter")] DateTimeOffset? PublishedAfter = null,
    [property: JsonPropertyName("publishedBefore")] DateTimeOffset? PublishedBefore = null);

/// <summary>
/// 新闻搜索返回条目。
/// </summary>
public sealed record NewsSearchItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("publishTime")] DateTimeOffset? PublishTime,
    [property: JsonPropertyName("summary")] string Summary);
