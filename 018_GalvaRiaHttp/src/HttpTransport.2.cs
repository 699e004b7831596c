/*
 * Sends one HTTP request and reports the outcome as an HttpRequestResult, while the caller's own
 * cancellation is rethrown. SendAsync validates the options, rewrites the URL through DnsManager
 * and builds the message with BuildRequestMessage. It then sends through either a leased DoH
 * client or the shared client from HttpClientFactory, under a linked token capped at the request
 * timeout. A 2xx response becomes a success result. Other statuses, timeouts, interrupted
 * transfers, HttpRequestException and other exceptions become failure results built by
 * CreateFailureResult, each with a matching HttpRequestErrorKind and an APMHttp error or timeout
 * record.
 */
using System.Diagnostics;
using System.Net.Http;
using GalvaRia.Logging;

namespace GalvaRia.Http;

internal static class HttpTransport
{
    internal static async Task<HttpRequestResult> SendAsync(HttpRequestOptions requestOptions, CancellationToken cancellationToken = default)
    {
        if (requestOptions == null)
        {
            // Invalid input is returned, not thrown, with AttemptCount 0 and blank URL and method
            // fields, because nothing was sent.
            return CreateInvalidRequestResult("Request options cannot be null.");
        }

        if (string.IsNullOrWhiteSpace(requestOptions.Url))
        {
            return CreateInvalidRequestResult("Request url cannot be empty.");
        }

        // Logging, metrics and the sent message use the rewritten URL; results keep both this URL
        // and the original.
        string requestUrl = DnsManager.Instance.GetSDKOverrideURL(requestOptions.Url);

        Stopwatch stopWatch = Stopwatch.StartNew();
        HttpRequestMessage? request = null;
        HttpCaptureSession? capture = null;
        // stage records how far the request got (prepare, dns, http), so timeout and interruption
        // logs can say where the budget ran out.
        string stage = "prepare";
        // Keep DNS and Socket/TLS/HTTP inside one wall-clock request budget. HttpClient.Timeout alone is
        // not a sufficient cap for OS DNS resolution, so cancel through the linked token and map only
        // the budget-owned cancellation to a timeout.
        using CancellationTokenSource requestBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // A caller token that is already cancelled is rethrown by the first catch before any
            // metrics or capture have started.
            cancellationToken.ThrowIfCancellationRequested();

            LogHelper.Quote.LogDebug($"HTTP {requestOptions.Method} {requestUrl}");
            APMHttp.AddHttpCount(requestUrl);
            request = BuildRequestMessage(requestOptions, requestUrl);
            capture = HttpCaptureDiagnostics.Begin(request, "HttpHelper", requestOptions.Url);

            // The budget starts only after the message is built, so its timeout covers DNS route
            // preparation, sending and reading the body.
            requestBudget.CancelAfter(requestOptions.Timeout);
            CancellationToken requestToken = requestBudget.Token;
            using HttpClientFactory.DohClientLease? dohLease = DohDnsIntegration.Enabled ? HttpClientFactory.AcquireDohClient(requestOptions.Timeout) : null;
            stage = "dns";
            // When DoH is enabled, a lease is taken and the route is prepared under the budget
            // token. If preparation returns false, the lease is released here and the request goes
            // through the shared client instead.
            bool useDoh = dohLease != null && await HttpClientFactory.PrepareDohRouteAsync(request, requestToken).ConfigureAwait(false);
            if (!useDoh)
            {
                dohLease?.Dispose();
            }

            stage = "http";
            using HttpResponseMessage response = await ((HttpMessageInvoker)(useDoh ? dohLease!.Client : HttpClientFactory.GetOrCreateClient(requestOptions.Timeout))).SendAsync(request, requestToken).ConfigureAwait(false);
            // The body is read fully under the same token, so a slow download also counts against
            // the timeout.
            byte[] responseBytes = await response.Content.ReadAsByteArrayAsync(requestToken).ConfigureAwait(false);

            // Headers and cookies are gathered before the status check, so a non-2xx result still
            // carries its body, headers and cookies.
            Dictionary<string, string> responseHeaders = BuildResponseHeaders(response);
            Dictionary<string, string> capturedCookies = ExtractCookiesFromResponse(response);
            string dnsSafeHost = new Uri(requestUrl).Host;
            APMHttp.AddHttpTimeCost(requestUrl, (int)stopWatch.ElapsedMilliseconds, dnsSafeHost, "", "", "");

            // IsSuccessStatusCode covers 200 through 299; other codes fall through to an
            // HttpStatus failure.
            if (response.IsSuccessStatusCode)
            {
                return new HttpRequestResult
                {
                    IsSuccess = true,
                    OriginalUrl = requestOptions.Url,
                    RequestUrl = requestUrl,
                    Method = requestOptions.Method.Method,
                    StatusCode = response.StatusCode,
                    Data = responseBytes,
                    Headers = responseHeaders,
                    Cookies = capturedCookies
                };
            }

            // Example: a 503 with an empty reason phrase gives the message "HTTP 503"; with the
            // reason phrase Service Unavailable, that phrase is used.
            string statusFailure = string.IsNullOrWhiteSpace(response.ReasonPhrase)
                ? $"HTTP {(int)response.StatusCode}"
                : response.ReasonPhrase;
            APMHttp.AddHttpErrorLog(requestUrl, ((int)response.StatusCode).ToString(), statusFailure, request, "", requestOptions.Timeout);

            return CreateFailureResult(requestOptions, requestUrl, response.StatusCode, responseBytes, responseHeaders, capturedCookies, new HttpRequestFailure
            {
                Kind = HttpRequestErrorKind.HttpStatus,
                Message = statusFailure,
                AttemptCount = 1
            });
        }
        catch (OperationCanceledException cancelled) when (cancellationToken.IsCancellationRequested)
        {
            // This filter is tested before the budget filter, so when both tokens are cancelled
            // the caller's cancellation wins.
            capture?.Fail(cancelled, "已取消");
            // Caller cancellation is intentionally rethrown instead of being reported as a timeout.
            throw;
        }
        catch (OperationCanceledException cancelled) when (requestBudget.IsCancellationRequested || cancelled.InnerException is TimeoutException)
        {
            // Reached when the linked budget fired or the cancellation wraps a TimeoutException;
            // stage chooses the capture label for a DNS timeout versus any other timeout.
            capture?.Fail(cancelled, stage == "dns" ? "DNS解析超时" : "超时");
            LogHelper.Quote.LogWarn($"[HTTP] event=request.timeout stage={stage} host={new Uri(requestUrl).DnsSafeHost} budgetMs={requestOptions.Timeout} elapsedMs={stopWatch.ElapsedMilliseconds}");
            APMHttp.AddHttpTimeout(requestUrl, cancelled.Message, request, "", requestOptions.Timeout);

            // Timeout results carry no status, body, headers or cookies; fresh case-insensitive
            // dictionaries keep lookups on the result working.
            return CreateFailureResult(requestOptions, requestUrl, null, Array.Empty<byte>(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new HttpRequestFailure
            {
                Kind = HttpRequestErrorKind.Timeout,
                Message = $"HTTP request timeout (stage={stage}, budgetMs={requestOptions.Timeout}): {requestUrl}",
                Exception = cancelled,
                AttemptCount = 1
            });
        }
        catch (OperationCanceledException cancelled)
        {
            // Any other cancellation, where neither the caller's token nor the budget fired, is
            // reported as an interrupted transport with code -1.
            capture?.Fail(cancelled, "传输中断");
            LogHelper.Quote.LogWarn($"[HTTP] event=request.interrupted stage={stage} host={request.RequestUri.DnsSafeHost} elapsedMs={stopWatch.ElapsedMilliseconds} reason=transport_canceled");
            APMHttp.AddHttpErrorLog(requestUrl, "-1", cancelled.Message, request, "", requestOptions.Timeout);

            return CreateFailureResult(requestOptions, requestUrl, null, Array.Empty<byte>(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new HttpRequestFailure
            {
                Kind = HttpRequestErrorKind.Transport,
                Message = $"HTTP transport interrupted (stage={stage}): {requestUrl}",
                Exception = cancelled,
                AttemptCount = 1
            });
        }
        catch (HttpRequestException httpEx)
        {
            capture?.Fail(httpEx);
            APMHttp.AddHttpErrorLog(requestUrl, "-1", httpEx.Message, request, "", requestOptions.Timeout);

            // Network-level failures from HttpClient map to Transport; the exception is kept so
            // EnsureSuccess can use it as the inner exception.
            return CreateFailureResult(requestOptions, requestUrl, null, Array.Empty<byte>(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new HttpRequestFailure
            {
                Kind = HttpRequestErrorKind.Transport,
                Message = httpEx.Message,
                Exception = httpEx,
                AttemptCount = 1
            });
        }
        catch (Exception ex)
        {
            capture?.Fail(ex);
            APMHttp.AddHttpErrorLog(requestUrl, "-1", ex.Message, request, "", requestOptions.Timeout);

            // Anything else becomes Unexpected, including a ContentType that
            // MediaTypeHeaderValue.Parse rejects while the message is built.
            return CreateFailureResult(requestOptions, requestUrl, null, Array.Empty<byte>(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), new HttpRequestFailure
            {
                Kind = HttpRequestErrorKind.Unexpected,
                Message = ex.Message,
                Exception = ex,
                AttemptCount = 1
            });
        }
        finally
        {
            // The request is disposed here because it is created inside the try; the response and
            // the budget source are disposed by their using declarations.
            request?.Dispose();
            stopWatch.Stop();
        }
    }

    private static HttpRequestMessage BuildRequestMessage(HttpRequestOptions requestOptions, string requestUrl)
    {
        var request = new HttpRequestMessage(requestOptions.Method, requestUrl);
        // Content and its Content-Type are set only for a non-empty body, so a request with an
        // empty array sends no content.
        if (requestOptions.Body != null && requestOptions.Body.Length > 0)
        {
            request.Content = new ByteArrayContent(requestOptions.Body);
            request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(requestOptions.ContentType);
        }

        if (!string.IsNullOrEmpty(requestOptions.Cookie))
        {
            request.Headers.Add("Cookie", requestOptions.Cookie);
        }

        if (requestOptions.Headers != null)
        {
            foreach (var header in requestOptions.Headers)
            {
                // Custom headers are added without format checks; a header that cannot be added is
                // ignored because the return value is discarded.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        return request;
    }

    private static Dictionary<string, string> BuildResponseHeaders(HttpResponseMessage response)
    {
        var responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in response.Headers)
        {
            responseHeaders[header.Key] = string.Join(",", header.Value);
        }

        // Content headers are merged after response headers, so a name present in both keeps the
        // content value; multiple values are joined with commas.
        foreach (var header in response.Content.Headers)
        {
            responseHeaders[header.Key] = string.Join(",", header.Value);
        }

        return responseHeaders;
    }

    private static Dictionary<string, string> ExtractCookiesFromResponse(HttpResponseMessage response)
    {
        var cookies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (response.Headers.TryGetValues("Set-Cookie", out var values))
        {
            foreach (var value in values)
            {
                // Only the first name=value pair of each Set-Cookie is kept and attributes are
                // dropped. Example: "sid=ab=c; Path=/" gives sid = "ab=c"; a value without '=' is
                // skipped, and a repeated name keeps its last value.
                var cookie = value.Split(';')[0].Trim();
                var parts = cookie.Split('=', 2);
                if (parts.Length == 2)
                {
                    cookies[parts[0].Trim()] = parts[1].Trim();
                }
            }
        }

        return cookies;
    }

    private static HttpRequestResult CreateInvalidRequestResult(string message)
    {
        return new HttpRequestResult
        {
            IsSuccess = false,
            Failure = new HttpRequestFailure
            {
                Kind = HttpRequestErrorKind.InvalidRequest,
                Message = message,
                AttemptCount = 0
            }
        };
    }

    private static HttpRequestResult CreateFailureResult(HttpRequestOptions requestOptions, string requestUrl, System.Net.HttpStatusCode? statusCode, byte[] data, Dictionary<string, string> headers, Dictionary<string, string> cookies, HttpRequestFailure failure)
    {
        // Shared builder for every failure after validation, so these results carry the original
        // URL, the rewritten URL and the method name.
        return new HttpRequestResult
        {
            IsSuccess = false,
            OriginalUrl = requestOptions.Url,
            RequestUrl = requestUrl,
            Method = requestOptions.Method.Method,
            StatusCode = statusCode,
            Data = data,
            Headers = headers,
            Cookies = cookies,
            Failure = failure
        };
    }
}
