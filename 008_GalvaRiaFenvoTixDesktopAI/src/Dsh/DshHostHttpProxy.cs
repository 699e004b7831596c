/*
 * Forwards a caller's HTTP GET or POST through an injected transport and returns an anonymous
 * object: ok with the response text, or ok=false with an error code and status. The request is
 * described by a JSON object with a url, optional headers and body, and flags. RequestAsync
 * validates the request, then follows redirects itself for up to eleven hops. It passes the user's
 * cookie only to https hosts under the listed suffixes and reads that cookie at most once per
 * request. Identity is rechecked before and after each await, and losing it throws instead of
 * returning an error.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GalvaRia.Http;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshHostHttpProxy
{
    /// <summary>
    /// One budget for the whole request, including the cookie read and every redirect hop, rather
    /// than a limit per hop.
    /// </summary>
    internal const int TimeoutMilliseconds = 15_000;
    /// <summary>
    /// 512 KiB, compared with the raw response bytes before the text is returned.
    /// </summary>
    internal const int MaxResponseBytes = 524_288;
    /// <summary>
    /// Used here only to size the placeholder id in the frame estimate in Success.
    /// </summary>
    internal const int MaxRequestIdLength = 256;
    /// <summary>
    /// A host equal to one of these suffixes or a subdomain of one receives the cookie, and only
    /// over https; see IsFirstPartyHost.
    /// </summary>
    private static readonly string[] CookieDomainSuffixes = ["quotes-portal.example", "quotes-portal-alt.example", "portal-hub.example", "market-data.example"];
    /// <summary>
    /// Maps each allowed path to the query names it may carry. An empty array means the path
    /// accepts no query pairs at all.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> CatalogDataHubQueries =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["/api/a-share/calendar/trading-days"] = [],
            ["/api/a-share/prices/snapshot"] = ["thscodes", "limit", "offset"],
            ["/api/a-share/prices/historical"] = ["thscode", "interval", "start", "end", "adjust", "offset"],
            ["/api/a-share/special-data/limit-up-pool"] = ["date_ms", "page", "size", "sort_field", "sort_dir"],
            ["/api/a-share/special-data/limit-down-pool"] = ["date_ms", "page", "size", "sort_field", "sort_dir"],
            ["/api/a-share/special-data/limit-break-pool"] = ["date_ms", "page", "size", "sort_field", "sort_dir"],
            ["/api/a-share/special-data/limit-up-ladder"] = [],
            ["/api/a-share/special-data/anomaly-analysis-list"] = ["tag_codes"],
            ["/api/a-share/special-data/dragon-tiger-list"] = ["board_type", "date"],
            ["/api/a-share-index/catalog/jalsavan-index-list"] = ["tag"],
            ["/api/a-share-index/constituents/jalsavan-stock-list"] = ["thscode"],
            ["/api/a-share-index/prices/snapshot"] = ["thscodes"],
            ["/api/a-share-index/prices/historical"] = ["thscode", "interval", "start", "end"],
            ["/api/meta/tickers/search"] = ["q", "exchange", "asset_type", "limit"],
            ["/api/meta/tickers/list"] = ["asset_type", "limit", "offset"],
            ["/api/futures/basis/main-continuous-latest"] = ["thscode", "thscodes"],
            ["/api/futures/contracts/main-continuous-list"] = ["exchange"],
            ["/api/futures/prices/daily"] = ["thscode", "start", "end"],
            ["/api/fund/market/historical"] = ["thscode", "interval", "start", "end"],
            ["/api/fund/portfolio/asset-allocation"] = ["thscode", "fund_type"],
            ["/api/fund/portfolio/industry-allocation"] = ["thscode"]
        };
    /// <summary>
    /// Caller headers with these names are dropped silently rather than rejected. Listing Cookie
    /// means the only cookie sent is the one from getCookie.
    /// </summary>
    private static readonly HashSet<string> RestrictedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cookie",
        "Host",
        "Content-Length",
        "Transfer-Encoding",
        "Connection",
        "Proxy-Connection",
        "Keep-Alive",
        "TE",
        "Trailer",
        "Upgrade",
        "Proxy-Authorization",
        "Proxy-Authenticate"
    };
    /// <summary>
    /// The loop runs redirect = 0..10 inclusive, so at most eleven requests are sent.
    /// </summary>
    private const int MaxRedirects = 10;
    private const int MaxUrlLength = 8_192;
    private const int MaxHeaders = 64;
    private const int MaxHeaderNameLength = 128;
    private const int MaxHeaderValueLength = 8_192;
    private const int MaxCookieLength = 32_768;
    private readonly string userId;
    /// <summary>
    /// Its result is used only after ReadCookieAsync confirms it belongs to userId.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> getCookie;
    private readonly Func<bool> isIdentityCurrent;
    private readonly IDshHostHttpTransport transport;

    public DshHostHttpProxy(
        string userId,
        Func<CancellationToken, Task<string>> getCookie,
        Func<bool> isIdentityCurrent,
        IDshHostHttpTransport transport)
    {
        this.userId = userId;
        this.getCookie = getCookie;
        this.isIdentityCurrent = isIdentityCurrent;
        this.transport = transport;
    }

    internal Task<object> GetAsync(JsonElement parameters, CancellationToken token)
    {
        return RequestAsync(HttpMethod.Get, parameters, token);
    }

    internal Task<object> PostAsync(JsonElement parameters, CancellationToken token)
    {
        return RequestAsync(HttpMethod.Post, parameters, token);
    }

    private async Task<object> RequestAsync(
        HttpMethod requestedMethod,
        JsonElement parameters,
        CancellationToken token)
    {
        var timer = Stopwatch.StartNew();
        var host = "unknown";
        int? status = null;
        string? error = null;
        // Fires on either caller cancellation or the 15-second deadline. The catch clauses tell
        // the two apart by checking the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMilliseconds(TimeoutMilliseconds));
        try
        {
            // A stale identity throws UnauthorizedAccessException, which is rethrown below rather
            // than turned into an error object.
            CheckIdentity(token);
            if (parameters.ValueKind != JsonValueKind.Object ||
                !parameters.TryGetProperty("url", out var rawUrl) ||
                rawUrl.ValueKind != JsonValueKind.String)
            {
                error = "host_http_invalid_request";
                return Error(error, null);
            }

            var rawUrlText = rawUrl.GetString() ?? string.Empty;
            if (rawUrlText.Length > MaxUrlLength ||
                rawUrlText.Length == 0 ||
                !Uri.TryCreate(rawUrlText, UriKind.Absolute, out var currentUri) ||
                !IsHttpUrl(currentUri))
            {
                error = "host_http_invalid_url";
                return Error(error, null);
            }

            host = currentUri.Host;
            // Only a JSON true counts, so "true" as a string or 1 leaves the flag false.
            var omitCredentials =
                parameters.TryGetProperty("omitCredentials", out var rawOmitCredentials) &&
                rawOmitCredentials.ValueKind == JsonValueKind.True;
            var catalogDataHub =
                parameters.TryGetProperty("catalogDataHub", out var rawCatalogDataHub) &&
                rawCatalogDataHub.ValueKind == JsonValueKind.True;
            // Catalog mode requires omitCredentials, GET and a URL that passes
            // IsCatalogDataHubUrl; anything else is reported as an invalid URL.
            if (catalogDataHub &&
                (!omitCredentials ||
                 requestedMethod != HttpMethod.Get ||
                 !IsCatalogDataHubUrl(currentUri)))
            {
                error = "host_http_invalid_url";
                return Error(error, null);
            }
            if (!TryReadHeaders(
                    parameters,
                    requestedMethod == HttpMethod.Post,
                    out var headers,
                    out var contentType))
            {
                error = "host_http_invalid_request";
                return Error(error, null);
            }
            // Cleared only after validation, so a malformed header still rejects a catalog
            // request.
            if (catalogDataHub)
            {
                headers.Clear();
            }
            var body = requestedMethod == HttpMethod.Post ? ReadBody(parameters) : null;
            var method = requestedMethod;
            string? currentCookie = null;
            var cookieWasRead = false;
            for (var redirect = 0; redirect <= MaxRedirects; redirect++)
            {
                CheckIdentity(deadline.Token);
                // Reset on each hop, so a redirect to plain http or an unlisted host goes without
                // the cookie. The cached value stays for a later first-party hop.
                string? retainedCookie = null;
                // Catalog mode still sends the cookie even though it requires omitCredentials.
                if ((!omitCredentials || catalogDataHub) &&
                    currentUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                    IsFirstPartyHost(currentUri.Host))
                {
                    if (!cookieWasRead)
                    {
                        cookieWasRead = true;
                        // Read once per request and reused across hops. An unavailable cookie
                        // fails the whole request rather than sending it without credentials.
                        var (available, cookie) = await ReadCookieAsync(deadline.Token).ConfigureAwait(false);
                        CheckIdentity(deadline.Token);
                        if (!available)
                        {
                            error = "host_http_cookie_unavailable";
                            return Error(error, status);
                        }
                        currentCookie = cookie;
                    }

                    retainedCookie = currentCookie;
                }

                // Cleared so that a throw during this hop is not logged with the previous hop's
                // status.
                status = null;
                // The seventh argument is true only for the first hop.
                var result = await transport.SendAsync(
                    method,
                    currentUri,
                    body,
                    contentType,
                    headers,
                    retainedCookie,
                    redirect == 0,
                    deadline.Token).ConfigureAwait(false);
                CheckIdentity(deadline.Token);
                status = result.StatusCode.HasValue ? (int)result.StatusCode.Value : null;
                if (result.IsSuccess)
                {
                    if (result.Data.Length > MaxResponseBytes)
                    {
                        error = "host_http_response_too_large";
                        return Error(error, status);
                    }

                    // error is passed by ref so a frame-size rejection inside Success still
                    // reaches the log in finally.
                    return Success(result.GetString(), status, ref error);
                }

                if (IsRedirectStatus(result.StatusCode))
                {
                    // Requests with omitCredentials follow no redirect at all. Otherwise a
                    // redirect on hop index 10 ends the loop.
                    if (omitCredentials || redirect == MaxRedirects)
                    {
                        error = "host_http_redirect_limit_exceeded";
                        return Error(error, status);
                    }
                    // Location is resolved against the current URI, so relative targets work. The
                    // result must still be http(s) with a host and no user info.
                    if (!result.Headers.TryGetValue("Location", out var location) ||
                        !Uri.TryCreate(currentUri, location, out var redirectUri) ||
                        !IsHttpUrl(redirectUri))
                    {
                        error = "host_http_invalid_response";
                        return Error(error, status);
                    }

                    // A 303 always becomes a bodiless GET, and so does a POST answered by 301 or
                    // 302. A 307 or 308 keeps the method and body. Headers and content type carry
                    // over unchanged.
                    if (result.StatusCode == HttpStatusCode.RedirectMethod ||
                        (method == HttpMethod.Post &&
                         result.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found))
                    {
                        method = HttpMethod.Get;
                        body = null;
                    }
                    currentUri = redirectUri;
                    host = currentUri.Host;
                    continue;
                }

                error = MapError(result.ErrorKind, result.StatusCode);
                return Error(error, status);
            }

            error = "host_http_redirect_limit_exceeded";
            return Error(error, status);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Caller cancellation propagates unchanged.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Only the deadline or a transport-side cancellation lands here. Identity is checked
            // first so a lost login throws instead of being reported as a timeout.
            CheckIdentity(token);
            error = "host_http_timeout";
            return Error(error, status);
        }
        catch (UnauthorizedAccessException)
        {
            // Identity failures from CheckIdentity propagate.
            throw;
        }
        catch (Exception)
        {
            CheckIdentity(token);
            error = "host_http_network_error";
            return Error(error, status);
        }
        finally
        {
            // Runs on throws as well. host is the last hop's host, or "unknown" if the URL never
            // parsed.
            timer.Stop();
            GalvaRia.Logging.LogHelper.Quote.LogInfo(
                $"[Dsh] HTTP proxy method={requestedMethod.Method} host={host} status={(status.HasValue ? status.Value.ToString() : "none")} elapsedMs={timer.ElapsedMilliseconds} error={error ?? "none"}");
        }
    }

    /// <summary>
    /// Returns (false, null) when the cookie cannot be used, and throws only for identity loss or
    /// for cancellation of the token passed in.
    /// </summary>
    private async Task<(bool Available, string? Value)> ReadCookieAsync(CancellationToken token)
    {
        using var boundedSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A stalled cookie source costs at most two seconds and yields "unavailable" rather than a
        // timeout.
        boundedSource.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            // WaitAsync abandons the wait even if the delegate ignores its token.
            var cookie = await getCookie(boundedSource.Token)
                .WaitAsync(boundedSource.Token)
                .ConfigureAwait(false);
            CheckIdentity(token);
            // A cookie is rejected if it exceeds 32,768 chars, contains CR or LF, or is not for
            // this user.
            var available = cookie.Length <= MaxCookieLength &&
                            !cookie.Contains('\r') &&
                            !cookie.Contains('\n') &&
                            DshHostSession.IsCookieForUser(cookie, userId);
            return (available, available ? cookie : null);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the two-second bound fired.
            return (false, null);
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // The outer deadline or the caller cancelled, so RequestAsync decides between a
            // timeout and propagating the cancellation.
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch (Exception)
        {
            CheckIdentity(token);
            return (false, null);
        }
    }

    /// <summary>
    /// Cancellation is checked before identity. A blank userId, the literal "0", or a false
    /// isIdentityCurrent all throw UnauthorizedAccessException.
    /// </summary>
    private void CheckIdentity(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(userId) || userId == "0" || !isIdentityCurrent())
        {
            throw new UnauthorizedAccessException("Dsh host login lifetime is no longer valid.");
        }
    }

    /// <summary>
    /// Requires https on the default port, the one exact host, no fragment and a path from the
    /// table; the query is then checked pair by pair.
    /// </summary>
    private static bool IsCatalogDataHubUrl(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps ||
            !uri.IsDefaultPort ||
            uri.Host != "datahub.quotes-portal.example" ||
            uri.Fragment.Length != 0 ||
            !CatalogDataHubQueries.TryGetValue(uri.AbsolutePath, out var allowedNames))
        {
            return false;
        }

        var isTickerList = uri.AbsolutePath == "/api/meta/tickers/list";
        // An empty query passes for every listed path except the ticker list, which needs all
        // three of its names.
        if (uri.Query.Length == 0)
        {
            return !isTickerList;
        }
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        // Query keeps its leading '?', which is stripped here.
        foreach (var pair in uri.Query[1..].Split('&'))
        {
            var separator = pair.IndexOf('=');
            // Each pair needs exactly one '=', a non-empty allowed name and no repeat of an
            // earlier name. Names are compared undecoded.
            if (separator <= 0 ||
                pair.IndexOf('=', separator + 1) >= 0 ||
                Array.IndexOf(allowedNames, pair[..separator]) < 0 ||
                !seenNames.Add(pair[..separator]))
            {
                return false;
            }
            // Values are checked after decoding, so an escaped %2F becomes '/' and is rejected.
            var value = Uri.UnescapeDataString(pair[(separator + 1)..]);
            if (value.Length is 0 or > 2048 ||
                value.Any(character => char.IsControl(character) ||
                                       character is '/' or '\\' or '&' or '=' or '#'))
            {
                return false;
            }
            // For the ticker list, "asset_type=fund-etf&limit=1000&offset=2000" passes, while
            // limit=500 or offset=500 fails.
            if (isTickerList && !(
                    pair[..separator] switch
                    {
                        "asset_type" => value == "fund-etf",
                        "limit" => value == "1000",
                        "offset" => value is "0" or "1000" or "2000" or "3000",
                        _ => false
                    }))
            {
                return false;
            }
        }
        // With the ticker list, seenNames.Count must equal 3, so a missing offset fails even when
        // the other two are valid.
        return !isTickerList || seenNames.Count == allowedNames.Length;
    }

    /// <summary>
    /// Plain http is accepted here, but cookies are only ever sent over https.
    /// </summary>
    private static bool IsHttpUrl(Uri uri)
    {
        return uri.IsAbsoluteUri &&
               !string.IsNullOrWhiteSpace(uri.Host) &&
               uri.UserInfo.Length == 0 &&
               (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trailing dots are trimmed before comparing. For a suffix S, "a.S" matches and "aS" does not,
    /// because the subdomain test requires the dot.
    /// </summary>
    internal static bool IsFirstPartyHost(string host)
    {
        host = host.TrimEnd('.');
        foreach (var domain in CookieDomainSuffixes)
        {
            if (host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any invalid header rejects the whole request. Allowed ones are filtered and collected into a
    /// case-insensitive map in which a later duplicate overwrites an earlier one.
    /// </summary>
    private static bool TryReadHeaders(
        JsonElement parameters,
        bool isPost,
        out Dictionary<string, string> headers,
        out string? contentType)
    {
        headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Used as the POST content type when the caller supplies none.
        contentType = "application/x-www-form-urlencoded";
        if (!parameters.TryGetProperty("headers", out var rawHeaders))
        {
            return true;
        }
        if (rawHeaders.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Two passes are needed so that a header named in a Connection value is dropped even if it
        // appears before Connection in the object.
        var requestedHeaders = new List<KeyValuePair<string, string>>();
        var connectionListed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        foreach (var property in rawHeaders.EnumerateObject())
        {
            count++;
            // The 65th header fails the request, as does a non-token name or a non-string value.
            if (count > MaxHeaders || !IsHeaderName(property.Name) ||
                property.Value.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            var value = property.Value.GetString() ?? string.Empty;
            if (value.Length > MaxHeaderValueLength ||
                value.Any(character => character is '\r' or '\n' ||
                                       (char.IsControl(character) && character != '\t')))
            {
                return false;
            }
            requestedHeaders.Add(new KeyValuePair<string, string>(property.Name, value));
            if (property.Name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
            {
                // Only well-formed names from the comma list are recorded; malformed entries are
                // ignored.
                foreach (var listedName in value.Split(','))
                {
                    if (IsHeaderName(listedName.Trim()))
                    {
                        connectionListed.Add(listedName.Trim());
                    }
                }
            }
        }

        foreach (var requested in requestedHeaders)
        {
            if (RestrictedHeaders.Contains(requested.Key) || connectionListed.Contains(requested.Key))
            {
                continue;
            }
            // For POST the value must parse as a media type and travels only as contentType. For
            // GET it is kept both there and as an ordinary header.
            if (requested.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                if (isPost && !MediaTypeHeaderValue.TryParse(requested.Value, out _))
                {
                    return false;
                }
                contentType = requested.Value;
                if (!isPost)
                {
                    headers[requested.Key] = requested.Value;
                }
                continue;
            }
            headers[requested.Key] = requested.Value;
        }

        return true;
    }

    /// <summary>
    /// Length must be 1 to 128, and each character must be an ASCII letter, digit or one of the
    /// HTTP token symbols.
    /// </summary>
    private static bool IsHeaderName(string name)
    {
        if (name.Length is 0 or > MaxHeaderNameLength)
        {
            return false;
        }
        foreach (var character in name)
        {
            if (!char.IsAsciiLetterOrDigit(character) &&
                character is not ('!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+' or '-' or '.' or '^' or '_' or '`' or '|' or '~'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A JSON string is sent as its unquoted UTF-8 text, so "a=1" yields a=1. Any other value is
    /// sent as raw JSON, so {"a":1} is sent as written.
    /// </summary>
    private static byte[]? ReadBody(JsonElement parameters)
    {
        if (!parameters.TryGetProperty("body", out var body) || body.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return body.ValueKind == JsonValueKind.String
            ? Encoding.UTF8.GetBytes(body.GetString() ?? string.Empty)
            : Encoding.UTF8.GetBytes(body.GetRawText());
    }

    /// <summary>
    /// Covers 301, 302, 303, 307 and 308.
    /// </summary>
    private static bool IsRedirectStatus(HttpStatusCode? status)
    {
        return status is HttpStatusCode.Moved or
            HttpStatusCode.Redirect or
            HttpStatusCode.RedirectMethod or
            HttpStatusCode.TemporaryRedirect or
            HttpStatusCode.PermanentRedirect;
    }

    /// <summary>
    /// With no error kind and a status outside 2xx, for example 404, the result is a status error.
    /// A null kind with a 2xx or missing status falls through to network error.
    /// </summary>
    private static string MapError(HttpRequestErrorKind? kind, HttpStatusCode? statusCode)
    {
        if (kind == null && statusCode is { } code && ((int)code < 200 || (int)code >= 300))
        {
            return "host_http_status_error";
        }

        return kind switch
        {
            HttpRequestErrorKind.Timeout => "host_http_timeout",
            HttpRequestErrorKind.Transport => "host_http_network_error",
            HttpRequestErrorKind.HttpStatus => "host_http_status_error",
            HttpRequestErrorKind.ResponseTooLarge => "host_http_response_too_large",
            HttpRequestErrorKind.InvalidResponse => "host_http_invalid_response",
            HttpRequestErrorKind.InvalidRequest => "host_http_invalid_request",
            _ => "host_http_network_error"
        };
    }

    /// <summary>
    /// Only the too-large code adds maxBytes, and a frame-size failure further adds frameTooLarge.
    /// </summary>
    private static object Error(
        string code,
        int? responseStatus,
        bool frameLimited = false)
    {
        if (code == "host_http_response_too_large")
        {
            if (!frameLimited)
            {
                return new
                {
                    ok = false,
                    error = code,
                    status = responseStatus,
                    maxBytes = MaxResponseBytes
                };
            }
            return new
            {
                ok = false,
                error = code,
                status = responseStatus,
                maxBytes = MaxResponseBytes,
                frameTooLarge = true
            };
        }
        return new { ok = false, error = code, status = responseStatus };
    }

    private static object Success(string? responseText, int? responseStatus, ref string? error)
    {
        var response = new { ok = true, text = responseText };
        // Estimates the serialized reply frame with a worst-case id. The serializer escapes each
        // '\0', so the id counts for more bytes than its 256 chars. A frame over 1 MiB is refused.
        var frame = new { type = "response", id = new string('\0', MaxRequestIdLength), result = response };
        if (JsonSerializer.SerializeToUtf8Bytes(frame).Length > 1_048_576)
        {
            error = "host_http_response_too_large";
            return Error(error, responseStatus, frameLimited: true);
        }
        return response;
    }
}
