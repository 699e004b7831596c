/*
 * Fetches one page of news for a security and turns it into a NewsPageResult, from one of two
 * sources chosen at construction. With an info type, QueryAsync hands off to the quote core's info
 * list, which pages backwards using the oldest publish time stored in the continuation. Without
 * one, it resolves a request code, builds a market-specific URL, fetches JSON over HTTP and parses
 * it through ParseResponse and its small JSON readers. Errors other than cancellation are logged
 * and returned as failure results, while cancellation always propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Widgets.News;

/// <summary>
/// 新闻页面服务实现。
/// 负责将合约代码映射到资讯接口，并将 JSON 结果转换为当前控件的模型。
/// </summary>
internal sealed class NewsService : INewsService
{
    private readonly IQuoteDataCore _quoteDataCore;
    /// <summary>
    /// When set, every query goes down the info-list path and the HTTP endpoints are never called.
    /// </summary>
    private readonly InfoType? _infoType;

    /// <summary>
    /// With an info type the list comes from the quote server's info list of that category;
    /// without one it comes from the news HTTP endpoints.
    /// </summary>
    public NewsService(IQuoteDataCore quoteDataCore, InfoType? infoType = null)
    {
        _quoteDataCore = quoteDataCore;
        _infoType = infoType;
    }

    public async Task<NewsPageResult> QueryAsync(
        Security security,
        int page,
        int pageSize,
        CancellationToken cancellationToken,
        NewsContinuation continuation = null)
    {
        // An unselected or bad security fails at once, before any request is made.
        if (Security.IsNullOrBad(security))
        {
            return NewsPageResult.Failure("当前未选择合约。");
        }

        // The info-list path has its own try/catch and error message, so it is taken before this
        // method's handler.
        if (_infoType is { } infoType)
        {
            return await QueryInfoListAsync(security, infoType, pageSize, cancellationToken, continuation);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Option markets may need an extra quote request here, which is why cancellation is
            // checked just before it.
            var requestCode = await ResolveRequestCodeAsync(security, cancellationToken);
            if (string.IsNullOrWhiteSpace(requestCode))
            {
                return NewsPageResult.Failure("资讯代码解析失败。");
            }

            // These two flags pick both the endpoint in BuildRequestUrl and the JSON field names
            // in ParseResponse, so both calls must get the same values.
            var isForeignMarket = security.Market.IsForeignExchange();
            var isCmeMarket = security.Market.IsCMERealtimeMarket();
            var marketId = MarketEx.GetOldIdOrNewMarket(security.Market);

            var requestUrl = BuildRequestUrl(requestCode, marketId, page, pageSize, isForeignMarket, isCmeMarket);
            // The request is not given the token; WaitAsync below only stops waiting for it, and
            // the request keeps running.
            var requestTask = HttpHelper.GetStringAsync(requestUrl, "application/x-www-form-urlencoded", 4000);
            string? response;
            try
            {
                response = await requestTask.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The abandoned request may still fault later, so a continuation observes and logs
                // that fault instead of leaving it unobserved.
                ObserveCanceledRequest(requestTask, security, page, requestUrl);
                throw;
            }

            if (string.IsNullOrWhiteSpace(response))
            {
                LogHelper.Quote.LogWarn($"[NewsService] Empty response, security={security}, page={page}, url={requestUrl}");
                return NewsPageResult.Failure("资讯服务暂时不可用。");
            }

            return ParseResponse(response, pageSize, isForeignMarket, isCmeMarket);
        }
        catch (OperationCanceledException)
        {
            // Rethrown here so the general handler below does not turn a cancellation into a
            // failure result.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[NewsService] QueryAsync failed, security={security}, page={page}, error={ex}");
            return NewsPageResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Reads one page of the info list, newest first. The continuation keeps, per info type, the
    /// time of the oldest row already shown; the next page asks for rows before it.
    /// </summary>
    private async Task<NewsPageResult> QueryInfoListAsync(
        Security security,
        InfoType infoType,
        int pageSize,
        CancellationToken cancellationToken,
        NewsContinuation? continuation)
    {
        // The offset is keyed by info type, so one continuation can carry separate positions for
        // several types.
        var offsetKey = infoType.ToString();
        // Stays DateTime.MinValue on the first page, or when the stored offset is missing or
        // unparseable; that value is what gets sent as the start.
        var start = DateTime.MinValue;
        // Round-trip parsing matches the "o" format written into the continuation below.
        if (continuation?.Offsets.TryGetValue(offsetKey, out var offset) == true
            && DateTime.TryParse(offset, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
        {
            start = parsed;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // As with the HTTP path, WaitAsync stops the wait on cancellation but does not stop
            // the request itself.
            var reply = await _quoteDataCore.RequestSecurityInfoListV2(security, infoType, start).WaitAsync(cancellationToken);
            // A null reply or null data is a failure, but an empty data list is a success with no
            // items.
            if (reply?.data == null)
            {
                return NewsPageResult.Failure("资讯服务暂时不可用。");
            }

            var items = new List<NewsItem>();
            foreach (var row in reply.data)
            {
                // Rows with a blank title are dropped, so a page can hold fewer rows than the
                // server sent.
                if (string.IsNullOrWhiteSpace(row.title))
                {
                    continue;
                }

                // When the row's time is unset, its ctime is used as the publish time.
                var time = row.time == default ? row.ctime : row.time;
                items.Add(new NewsItem(row.id ?? string.Empty, row.title.Trim(), row.url ?? string.Empty, row.extra_name ?? string.Empty, time));
            }

            // Newest first, so the last item is the oldest one on this page and becomes the next
            // offset.
            items.Sort((left, right) => right.PublishTime.CompareTo(left.PublishTime));
            // For example, 25 usable rows with pageSize 20 keep the 20 newest and drop the 5
            // oldest.
            if (items.Count > pageSize)
            {
                items.RemoveRange(pageSize, items.Count - pageSize);
            }

            // After trimming the count cannot exceed pageSize, so this is true only for a full
            // page.
            var hasMore = items.Count >= pageSize;
            // An empty page keeps the old continuation unchanged; otherwise the offsets are
            // copied, leaving the caller's dictionary as it was, and only this type's entry is
            // replaced.
            var next = items.Count == 0
                ? continuation
                : new NewsContinuation(new Dictionary<string, string>(continuation?.Offsets ?? new Dictionary<string, string>())
                {
                    [offsetKey] = items[^1].PublishTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                });
            return NewsPageResult.Success(items, hasMore, next);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[NewsService] Info list query failed, security={security}, infoType={infoType}, error={ex}");
            return NewsPageResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Only cloud-transformed option markets ask the quote core for original_code; a missing or
    /// blank value falls back to the security's own code. The token is checked before the request
    /// but not passed into it.
    /// </summary>
    private async Task<string?> ResolveRequestCodeAsync(Security security, CancellationToken cancellationToken)
    {
        if (!security.Market.IsCloudTransformedOptionMarket())
        {
            return security.Code.ToString();
        }

        cancellationToken.ThrowIfCancellationRequested();
        var quoteResult = await _quoteDataCore.RequestRealtimeV2(security, [QuoteFields.original_code]);
        if (quoteResult.data.TryGetValue(security, out var quoteValues)
            && quoteValues.TryGetValue(QuoteFields.original_code, out var originalCode)
            && !string.IsNullOrWhiteSpace(originalCode?.ToString()))
        {
            return originalCode.ToString();
        }

        return security.Code.ToString();
    }

    /// <summary>
    /// OnlyOnFaulted means a request that succeeds after the wait was abandoned logs nothing;
    /// CancellationToken.None keeps the continuation itself from being canceled.
    /// </summary>
    private static void ObserveCanceledRequest(
        Task<string?> requestTask,
        Security security,
        int page,
        string requestUrl)
    {
        _ = requestTask.ContinueWith(
            faultedTask =>
            {
                LogHelper.Quote.LogInfo($"[NewsService] Observed canceled request failure, security={security}, page={page}, url={requestUrl}, error={faultedTask.Exception}");
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Foreign CME uses the market id and code with no paging; other foreign markets use the code
    /// and page; domestic markets use the code, page, page size and market id. The CME flag only
    /// matters when the foreign flag is true.
    /// </summary>
    private static string BuildRequestUrl(string code, string marketId, int page, int pageSize, bool isForeignMarket, bool isCmeMarket)
    {
        return isForeignMarket
            ? (isCmeMarket
                ? GalvaRia.Http.HttpEndpoints.Resolve(GalvaRia.Http.UrlType.CMENewsUrl, marketId, code)
                : GalvaRia.Http.HttpEndpoints.Resolve(GalvaRia.Http.UrlType.ForeignFuturesNewsUrl, code, page))
            : GalvaRia.Http.HttpEndpoints.Resolve(GalvaRia.Http.UrlType.FuturesNewsUrl, code, page, pageSize, marketId);
    }

    /// <summary>
    /// ReadString returns the raw text for numbers, so both "code": 0 and "code": "0" are accepted.
    /// A missing data node or item array counts as an empty success with no more pages.
    /// </summary>
    internal static NewsPageResult ParseResponse(string response, int pageSize, bool isForeignMarket, bool isCmeMarket)
    {
        using var document = JsonHelper.ParseDocument(response);
        var root = document.RootElement;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return NewsPageResult.Failure("资讯返回为空。");
        }

        if (!string.Equals(ReadString(root, "code"), "0", StringComparison.Ordinal))
        {
            return NewsPageResult.Failure("资讯返回状态异常。");
        }

        if (!TryGetProperty(root, "data", out var dataNode))
        {
            return NewsPageResult.Success([], canLoadMore: false);
        }

        var pageItemsPropertyName = isForeignMarket
            ? "pageItems"        // 外盘接口使用 camelCase 格式
            : "page_items";      // 境内接口使用 snake_case
            
        if (!TryGetProperty(dataNode, pageItemsPropertyName, out var pageItems) ||
            pageItems.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return NewsPageResult.Success([], canLoadMore: false);
        }

        // The array length is only an initial capacity; skipped entries leave the list shorter.
        var items = new List<NewsItem>(pageItems.GetArrayLength());
        foreach (var item in pageItems.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }

            var title = NormalizeTitle(ReadString(item, "title"));
            var detailUrl = isForeignMarket ?
                ReadString(item, "pcUrl") :
                ReadString(item, "pc_url");
            var sequence = ReadString(item, "seq");
            var source = ReadString(item, "source");
            var publishTimestampSeconds = isForeignMarket ?
                ReadInt64(item, "ctime") :
                ReadInt64(item, "create_time");
            // An item without a title or a detail URL is skipped, since it cannot be shown or
            // opened.
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(detailUrl))
            {
                continue;
            }

            // On CME the timestamp is read as milliseconds, and on every other market as seconds.
            var publishTime = isCmeMarket
                ? TimeHelper.FromLegacyUnixMilliseconds(publishTimestampSeconds)
                : TimeHelper.FromLegacyUnixSeconds(publishTimestampSeconds);
            items.Add(new NewsItem(sequence, title, detailUrl, source, publishTime));
        }

        // CME 实时资讯接口不支持分页翻页，强制 hasMore = false
        var hasMore = isCmeMarket
            ? false
            : ResolveCanLoadMore(dataNode, items.Count, pageSize);
        return NewsPageResult.Success(items, hasMore);
    }

    /// <summary>
    /// Server page counters win when both are positive: current_page 2 of pages 3 gives true, and 3
    /// of 3 gives false. If either is missing or zero, a full page is used as the guess, so 20
    /// items with pageSize 20 gives true.
    /// </summary>
    private static bool ResolveCanLoadMore(
        System.Text.Json.JsonElement dataNode,
        int itemCount,
        int pageSize)
    {
        var currentPage = ReadInt32(dataNode, "current_page");
        var totalPages = ReadInt32(dataNode, "pages");
        if (currentPage > 0 && totalPages > 0)
        {
            return currentPage < totalPages;
        }

        return itemCount >= pageSize;
    }

    /// <summary>
    /// JsonElement.TryGetProperty throws on non-object elements, so the kind is checked first, and
    /// any non-object simply counts as having no property.
    /// </summary>
    private static bool TryGetProperty(System.Text.Json.JsonElement element, string propertyName, out System.Text.Json.JsonElement property)
    {
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object &&
            element.TryGetProperty(propertyName, out property))
        {
            return true;
        }

        property = default;
        return false;
    }

    /// <summary>
    /// A number comes back as its raw JSON text and a boolean as "True" or "False"; null, arrays,
    /// objects and missing properties all become an empty string.
    /// </summary>
    private static string ReadString(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property))
        {
            return string.Empty;
        }

        return property.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => property.GetString() ?? string.Empty,
            System.Text.Json.JsonValueKind.Number => property.GetRawText(),
            System.Text.Json.JsonValueKind.True => bool.TrueString,
            System.Text.Json.JsonValueKind.False => bool.FalseString,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Tags are stripped after inline normalization, so "&lt;b&gt;Gold&lt;/b&gt; rises" becomes
    /// "Gold rises".
    /// </summary>
    private static string NormalizeTitle(string rawTitle)
    {
        if (string.IsNullOrWhiteSpace(rawTitle))
        {
            return string.Empty;
        }

        var normalizedTitle = TextHelper.NormalizeInlineText(rawTitle);
        return HtmlTagRegex.Replace(normalizedTitle, string.Empty).Trim();
    }

    /// <summary>
    /// Whole JSON numbers are read directly, and quoted digits such as "\"1700000000\"" are parsed
    /// after trimming the quotes. Anything else, including 1.5 or an overflowing value, gives 0.
    /// </summary>
    private static long ReadInt64(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property))
        {
            return 0;
        }

        if (property.ValueKind == System.Text.Json.JsonValueKind.Number &&
            property.TryGetInt64(out var number))
        {
            return number;
        }

        return long.TryParse(property.GetRawText().Trim('"'), out var parsedNumber) ? parsedNumber : 0;
    }

    /// <summary>
    /// Values outside the int range become 0; they are not clamped to the nearest limit.
    /// </summary>
    private static int ReadInt32(System.Text.Json.JsonElement element, string propertyName)
    {
        var value = ReadInt64(element, propertyName);
        return value is <= int.MaxValue and >= int.MinValue ? (int)value : 0;
    }

    /// <summary>
    /// The lazy match removes each tag on its own instead of everything from the first '&lt;' to
    /// the last '&gt;'.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HtmlTagRegex =
        new("<.*?>", System.Text.RegularExpressions.RegexOptions.Compiled);
}
