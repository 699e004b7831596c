using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Keyword news search. The query is checked against the limits the search capability states;
/// the keyword search endpoint is known only by address, with no request or reply format, so a
/// valid query is answered unavailable rather than with guessed results.
/// </summary>
public sealed class NewsSearchPort : INewsSearchPort
{
    private const string Source = "news_search";

    public Task<NewsSearchResult> SearchAsync(
        NewsSearchQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        cancellationToken.ThrowIfCancellationRequested();
        var text = query.Query?.Trim() ?? string.Empty;
        // The capability turns an ArgumentException into invalid_news_search, restating these
        // limits: 1..300 characters, pages 1..10, 1..20 per page, and a lower bound not after the
        // upper one.
        if (text.Length is 0 or > 300)
            throw new ArgumentException("query must be 1..300 characters", nameof(query));
        if (query.Page is < 1 or > 10 || query.PageSize is < 1 or > 20)
            throw new ArgumentException("page or pageSize out of range", nameof(query));
        var now = DateTimeOffset.Now;
        // Only a lower bound given: the upper bound is the time of this query.
        var before = query.PublishedBefore ?? (query.PublishedAfter.HasValue ? now : null);
        if (query.PublishedAfter is { } after && before is { } upper && after > upper)
            throw new ArgumentException("publishedAfter is after publishedBefore", nameof(query));

        var normalized = query with { Query = text, PublishedBefore = before };
        return Task.FromResult(new NewsSearchResult(
            normalized,
            QuoteDataStatuses.Unavailable,
            now,
            Source,
            new CapabilityCollectionInfo(null, 0, false, Array.Empty<string>(), normalized.Page, normalized.PageSize),
            Array.Empty<NewsSearchItem>(),
            ["资讯搜索数据源暂不可用"]));
    }
}
