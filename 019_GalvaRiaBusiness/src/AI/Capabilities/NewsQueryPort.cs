/*
 * Related news goes through one of two paths chosen by market: equity stocks request the whole
 * info list from the quote data core and page it locally, while other markets call an HTTP news
 * endpoint that pages on the server. Both paths return items plus a can-load-more flag, which
 * GetRelatedAsync wraps into a Complete envelope; any non-cancellation exception from either path,
 * including the empty-reply errors they throw, becomes an Unavailable envelope.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvaRia.Http;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Related news of one security, from the same sources the news widget reads: stocks take the
/// quote server's stock info list, every other contract the futures news endpoints (domestic,
/// foreign or CME). A source failure gives an unavailable envelope with the reason as warning.
/// </summary>
public sealed class NewsQueryPort(IQuoteDataCore quoteDataCore) : INewsQueryPort
{
    private const string Source = "news";
    private static readonly Regex HtmlTagRegex = new("<.*?>", RegexOptions.Compiled);
    private readonly IQuoteDataCore _quoteDataCore = quoteDataCore;

    public async Task<QuoteDataEnvelope<RelatedNewsSummary, RelatedNewsItemSnapshot>> GetRelatedAsync(
        Security security,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        // Page and size below 1 are raised to 1, so page 0 asks for the first page and is echoed
        // as page 1.
        page = Math.Max(1, page);
        pageSize = Math.Max(1, pageSize);
        try
        {
            var (items, canLoadMore) = security.Market.IsEquityStockMarket()
                ? await QueryInfoListAsync(security, page, pageSize, cancellationToken).ConfigureAwait(false)
                : await QueryNewsEndpointAsync(security, page, pageSize, cancellationToken).ConfigureAwait(false);
            // The summary count is the number of items on this page, not a total.
            return new QuoteDataEnvelope<RelatedNewsSummary, RelatedNewsItemSnapshot>(
                Context(security),
                DateTimeOffset.Now,
                QuoteDataStatuses.Complete,
                Source,
                new RelatedNewsSummary(items.Count, canLoadMore, page, pageSize),
                items,
                Array.Empty<string>(),
                Array.Empty<string>());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(NewsQueryPort)}] related news unavailable, security={security}, page={page}, error={ex}");
            return new QuoteDataEnvelope<RelatedNewsSummary, RelatedNewsItemSnapshot>(
                Context(security),
                DateTimeOffset.Now,
                QuoteDataStatuses.Unavailable,
                Source,
                new RelatedNewsSummary(0, false, page, pageSize),
                Array.Empty<RelatedNewsItemSnapshot>(),
                ["items"],
                ["资讯服务暂时不可用。"]);
        }
    }

    /// <summary>
    /// The info list comes back whole, newest first after sorting, so the page is cut from it.
    /// </summary>
    private async Task<(IReadOnlyList<RelatedNewsItemSnapshot> Items, bool CanLoadMore)> QueryInfoListAsync(
        Security security,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        // WaitAsync lets cancellation end the wait; the request itself is not cancelled by it.
        var reply = await _quoteDataCore.RequestSecurityInfoListV2(security, InfoType.stock_info)
            .WaitAsync(cancellationToken).ConfigureAwait(false);
        if (reply?.data == null)
            throw new InvalidOperationException("info list reply is empty");

        // Rows without a title are dropped before paging; a row with no time takes its ctime
        // instead.
        var rows = reply.data
            .Where(row => !string.IsNullOrWhiteSpace(row.title))
            .Select(row => new RelatedNewsItemSnapshot(
                row.id ?? string.Empty,
                row.title.Trim(),
                row.url ?? string.Empty,
                row.extra_name ?? string.Empty,
                row.time == default ? row.ctime : row.time))
            .OrderByDescending(item => item.PublishTime)
            .ToList();
        // Computed in long so a large page times page size does not overflow: page 3 with size 20
        // skips 40 rows; from 65 rows it returns 20 and reports more, from 60 rows it returns 20
        // and reports none.
        var skip = (long)(page - 1) * pageSize;
        // Skip is clamped to int.MaxValue, which for a far page simply yields no items.
        var items = rows.Skip((int)Math.Min(skip, int.MaxValue)).Take(pageSize).ToArray();
        return (items, rows.Count > skip + items.Length);
    }

    private static async Task<(IReadOnlyList<RelatedNewsItemSnapshot> Items, bool CanLoadMore)> QueryNewsEndpointAsync(
        Security security,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        var code = security.Code.ToString() ?? string.Empty;
        var isForeign = security.Market.IsForeignExchange();
        var isCme = security.Market.IsCMERealtimeMarket();
        // The foreign non-CME endpoint gets code and page but no page size; the domestic one also
        // gets the size and the market id.
        var marketId = MarketEx.GetOldIdOrNewMarket(security.Market);
        // The CME endpoint takes no paging, so it always answers one page with nothing more.
        var url = isForeign
            ? (isCme
                ? HttpEndpoints.Resolve(UrlType.CMENewsUrl, marketId, code)
                : HttpEndpoints.Resolve(UrlType.ForeignFuturesNewsUrl, code, page))
            : HttpEndpoints.Resolve(UrlType.FuturesNewsUrl, code, page, pageSize, marketId);
        var response = await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", 4000, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(response))
            throw new InvalidOperationException("news reply is empty");

        using var document = JsonHelper.ParseDocument(response);
        var root = document.RootElement;
        // ReadString returns a number's raw text, so both "code": 0 and "code": "0" pass this
        // check.
        if (root.ValueKind != JsonValueKind.Object || ReadString(root, "code") != "0")
            throw new InvalidOperationException("news reply status is not 0");
        // A well-formed reply without a data object or item array is not an error; it gives an
        // empty page with nothing more.
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty(isForeign ? "pageItems" : "page_items", out var pageItems)
            || pageItems.ValueKind != JsonValueKind.Array)
            return (Array.Empty<RelatedNewsItemSnapshot>(), false);

        var items = new List<RelatedNewsItemSnapshot>();
        foreach (var item in pageItems.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            // Tags are removed by a lazy match, so "<b>Gold</b> up" becomes "Gold up".
            var title = HtmlTagRegex.Replace(TextHelper.NormalizeInlineText(ReadString(item, "title")), string.Empty).Trim();
            // Foreign replies name their fields in camelCase (pageItems, pcUrl, ctime) and
            // domestic ones in snake_case.
            var detailUrl = ReadString(item, isForeign ? "pcUrl" : "pc_url");
            // Items without a title or a detail link are dropped.
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(detailUrl))
                continue;
            var stamp = ReadInt64(item, isForeign ? "ctime" : "create_time");
            // CME stamps are read as milliseconds and every other source's as seconds; a missing
            // stamp reads as 0.
            var publishTime = isCme ? TimeHelper.FromLegacyUnixMilliseconds(stamp) : TimeHelper.FromLegacyUnixSeconds(stamp);
            items.Add(new RelatedNewsItemSnapshot(ReadString(item, "seq"), title, detailUrl, ReadString(item, "source"), publishTime));
        }

        if (isCme)
            return (items, false);
        // Paging fields count only when both are positive; otherwise a full page means more may
        // follow.
        var currentPage = ReadInt64(data, "current_page");
        var totalPages = ReadInt64(data, "pages");
        // current_page 2 of pages 5 gives true and 5 of 5 gives false; if either is missing or
        // zero, a page of pageSize items or more is taken to mean more may follow.
        var canLoadMore = currentPage > 0 && totalPages > 0 ? currentPage < totalPages : items.Count >= pageSize;
        return (items, canLoadMore);
    }

    private static QuoteSecurityContext Context(Security security) =>
        new(security.Code.ToString()!, security.Market.ToString(), null!);

    /// <summary>
    /// Numbers come back as raw text and any other kind, including null, as empty, so a missing
    /// field and a null field look the same.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return string.Empty;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty,
        };
    }

    private static long ReadInt64(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
            return number;
        // Accepts a quoted integer as well: "1700000000" in quotes gives 1700000000; a fraction,
        // text or empty value gives 0.
        return long.TryParse(value.GetRawText().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }
}
