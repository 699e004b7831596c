/*
 * Performs one HTTP attempt and turns failures inside the request, apart from caller cancellation,
 * into HttpRequestResult values rather than exceptions. SendAsync validates the options,
 * optionally rewrites the URL through DnsManager, builds the message, then leases a client from
 * HttpClientFactory: a DoH client when DohDnsIntegration is enabled and PrepareDohRouteAsync
 * accepts the request, otherwise the regular client. One linked token source enforces Timeout over
 * both DNS preparation and the send and read, while a stage variable records which phase was
 * running. Bodies are read fully or, with MaxResponseBytes set, through ReadBoundedAsync; metrics
 * and capture are skipped when SuppressSensitiveLogging is set.
 */
using GalvaRia.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Http
{
    /// <summary>
    /// HTTP 请求传输层。
    /// 这里只负责执行单次请求并返回结果, 不做重试与半开探针决策。
    /// </summary>
    internal static class HttpTransport
    {
        /// <summary>
        /// Thrown by ReadBoundedAsync when the body passes MaxResponseBytes; SendAsync maps it to a
        /// ResponseTooLarge failure.
        /// </summary>
        private sealed class ResponseTooLargeException : Exception
        {
        }

        /// <summary>
        /// 发起 HTTP 请求(含 DNS 重写逻辑)
        /// </summary>
        internal static async Task<HttpRequestResult> SendAsync(HttpRequestOptions requestOptions, CancellationToken cancellationToken = default)
        {
            // Validation failures return an InvalidRequest result with AttemptCount 0 and no URL,
            // method or status, before any logging or network work.
            if (requestOptions == null)
            {
                return CreateInvalidRequestResult("Request options cannot be null.");
            }

            if (string.IsNullOrWhiteSpace(requestOptions.Url))
            {
                return CreateInvalidRequestResult("Request url cannot be empty.");
            }

            // Matches only a non-null value of zero or less; null means no byte limit.
            if (requestOptions.MaxResponseBytes is <= 0)
            {
                return CreateInvalidRequestResult("Response byte limit must be positive.");
            }

            // requestUrl is what is sent, logged and stored as RequestUrl; requestOptions.Url is
            // kept as OriginalUrl and passed to capture diagnostics.
            var requestUrl = requestOptions.ApplyDnsOverride
                ? DnsManager.Instance.GetSDKOverrideURL(requestOptions.Url)
                : requestOptions.Url;
            var stopWatch = Stopwatch.StartNew();
            // Declared outside the try so the catch blocks and finally can use them;
            // responseStatus stays null until headers arrive, which separates failures before a
            // response from failures while reading the body.
            HttpRequestMessage? request = null;
            HttpStatusCode? responseStatus = null;
            HttpCaptureSession? capture = null;
            // stage moves from "prepare" to "dns" to "http" and is written into timeout and
            // interruption messages; e.g. a hang inside PrepareDohRouteAsync is reported with
            // stage=dns.
            var stage = "prepare";
            // Linked to the caller's token so either the caller or the timeout can cancel; the
            // exception filters below tell the two apart by checking which token is cancelled.
            using var requestBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                // Checked before any logging or metrics, so an already-cancelled call is rethrown
                // without being recorded.
                cancellationToken.ThrowIfCancellationRequested();
                var logUrl = requestOptions.SuppressSensitiveLogging ? GetAuthorityOnly(requestUrl) : requestUrl;
                if (!requestOptions.SuppressSensitiveLogging)
                    LogHelper.Quote.LogDebug($"HTTP {requestOptions.Method} {requestUrl}");
                if (!requestOptions.SuppressSensitiveLogging) APMHttp.AddHttpCount(logUrl);
                // Built inside the try, so an unparseable URL or Content-Type surfaces as an
                // Unexpected failure result rather than an exception.
                request = BuildRequestMessage(requestOptions, requestUrl);
                // Sensitive requests are marked for suppression instead of opening a capture
                // session, so capture stays null and every later capture?.Fail does nothing.
                if (requestOptions.SuppressSensitiveLogging)
                    HttpCaptureDiagnostics.Suppress(request);
                else
                    capture = HttpCaptureDiagnostics.Begin(request, "HttpHelper", requestOptions.Url);
                // 超时时间必须覆盖 DoH 目标主机解析和随后的 HTTP 传输; 否则半死 DoH
                // 服务器可能让调用方长期等待。
                requestBudget.CancelAfter(requestOptions.Timeout);
                // Every awaited call below uses this token, so one Timeout budget covers DNS
                // preparation, sending and body reading.
                var requestToken = requestBudget.Token;

                // The DoH lease is taken only when DoH integration is enabled; the using
                // declaration releases it on every exit path, including exceptions.
                using var dohLease = DohDnsIntegration.Enabled
                    ? HttpClientFactory.AcquireDohClient(requestOptions.Timeout, requestOptions.AllowAutoRedirect)
                    : null;
                stage = "dns";
                // PrepareDohRouteAsync decides per request whether the DoH route is used; when it
                // returns false the lease is released right away and the regular client is used
                // instead.
                var useDohClient = dohLease != null && await HttpClientFactory.PrepareDohRouteAsync(request, requestToken).ConfigureAwait(false);
                if (!useDohClient)
                {
                    dohLease?.Dispose();
                }
                stage = "http";
                // Exactly one lease supplies the client: the regular lease is acquired only when
                // DoH is not used, which is what makes the null-forgiving accesses hold.
                using var clientLease = useDohClient
                    ? null
                    : HttpClientFactory.AcquireClient(requestOptions.Timeout, requestOptions.AllowAutoRedirect);
                var client = useDohClient ? dohLease!.Client : clientLease!.Client;

                // Without a byte limit the client buffers the whole body before returning; with
                // one it returns after the headers so ReadBoundedAsync can stop once the limit is
                // passed.
                using var response = await client.SendAsync(
                    request,
                    requestOptions.MaxResponseBytes == null
                        ? HttpCompletionOption.ResponseContentRead
                        : HttpCompletionOption.ResponseHeadersRead,
                    requestToken).ConfigureAwait(false);
                // Recorded as soon as headers arrive so failures during the body read can still
                // report the status.
                responseStatus = response.StatusCode;
                // With a byte limit set, bodies of non-2xx responses are not read and come back
                // empty; without a limit they are read in full. E.g. MaxResponseBytes 1024 and a
                // 500 response gives Data of length 0.
                var responseBytes = requestOptions.MaxResponseBytes != null && !response.IsSuccessStatusCode
                    ? Array.Empty<byte>()
                    : requestOptions.MaxResponseBytes is { } maxResponseBytes
                        ? await ReadBoundedAsync(response.Content, maxResponseBytes, requestToken).ConfigureAwait(false)
                        : await response.Content.ReadAsByteArrayAsync(requestToken).ConfigureAwait(false);
                // Headers and cookies are collected for both success and HTTP status failures; the
                // exception paths below return empty maps.
                var headers = BuildResponseHeaders(response);
                var cookies = ExtractCookiesFromResponse(response);
                if (!requestOptions.SuppressSensitiveLogging)
                {
                    // The timing metric covers everything up to the end of the body read and is
                    // tagged with the host of the possibly rewritten URL.
                    var host = new Uri(requestUrl).Host;
                    APMHttp.AddHttpTimeCost(logUrl, (int)stopWatch.ElapsedMilliseconds, host, "", "", "");
                }

                // Only 2xx is success; other statuses, including redirects left unfollowed when
                // AllowAutoRedirect is false, become HttpStatus failures.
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
                        Headers = headers,
                        Cookies = cookies
                    };
                }

                // Falls back to text such as "HTTP 503" when the server sends no reason phrase.
                var reasonPhrase = string.IsNullOrWhiteSpace(response.ReasonPhrase)
                    ? $"HTTP {(int)response.StatusCode}"
                    : response.ReasonPhrase;

                if (!requestOptions.SuppressSensitiveLogging) APMHttp.AddHttpErrorLog(requestUrl, ((int)response.StatusCode).ToString(), reasonPhrase, request, "", requestOptions.Timeout);

                // An HTTP status failure keeps any body that was read plus headers and cookies,
                // unlike the exception paths below.
                var failureResult = CreateFailureResult(
                    requestOptions,
                    requestUrl,
                    response.StatusCode,
                    responseBytes,
                    headers,
                    cookies,
                    new HttpRequestFailure
                    {
                        Kind = HttpRequestErrorKind.HttpStatus,
                        Message = reasonPhrase,
                        AttemptCount = 1
                    });
                return failureResult;
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                // Caller cancellation is the only case rethrown; its filter is tested first, so
                // when the caller and the timeout both cancel, the call is treated as cancelled
                // rather than timed out.
                capture?.Fail(ex, "已取消");
                throw;
            }
            catch (Exception ex) when (
                (ex is OperationCanceledException && requestBudget.IsCancellationRequested) ||
                (ex is OperationCanceledException && ex.InnerException is TimeoutException))
            {
                // A timeout is either the budget firing or a cancellation wrapping
                // TimeoutException; stage tells whether DNS preparation or the HTTP exchange ran
                // out. The warning is written even for sensitive requests and carries only the
                // host.
                capture?.Fail(ex, stage == "dns" ? "DNS解析超时" : "超时");
                LogHelper.Quote.LogWarn(
                    $"[HTTP] event=request.timeout stage={stage} host={request?.RequestUri?.DnsSafeHost} " +
                    $"budgetMs={requestOptions.Timeout} elapsedMs={stopWatch.ElapsedMilliseconds}");
                if (!requestOptions.SuppressSensitiveLogging)
                {
                    APMHttp.AddHttpTimeout(requestUrl, ex.Message, request, "", requestOptions.Timeout);
                }
                // responseStatus is passed through, so a timeout during the body read still
                // carries the status code.
                return CreateFailureResult(
                    requestOptions,
                    requestUrl,
                    responseStatus,
                    Array.Empty<byte>(),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new HttpRequestFailure
                    {
                        Kind = HttpRequestErrorKind.Timeout, Message = $"HTTP request timeout (stage={stage}, budgetMs={requestOptions.Timeout}).",
                        Exception = ex, AttemptCount = 1
                    });
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation with neither the caller token nor the budget cancelled is
                // reported as a Transport interruption rather than a timeout.
                capture?.Fail(ex, "传输中断");
                LogHelper.Quote.LogWarn($"[HTTP] event=request.interrupted stage={stage} host={request?.RequestUri?.DnsSafeHost} elapsedMs={stopWatch.ElapsedMilliseconds} reason=transport_canceled");
                if (!requestOptions.SuppressSensitiveLogging)
                {
                    APMHttp.AddHttpErrorLog(requestUrl, "-1", ex.Message, request, "", requestOptions.Timeout);
                }
                return CreateFailureResult(
                    requestOptions,
                    requestUrl,
                    responseStatus,
                    Array.Empty<byte>(),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new HttpRequestFailure
                    {
                        Kind = HttpRequestErrorKind.Transport,
                        Message = $"HTTP transport interrupted (stage={stage}).",
                        Exception = ex,
                        AttemptCount = 1
                    });
            }
            catch (HttpRequestException ex)
            {
                // When no response arrived, the status carried by the HttpRequestException is used
                // if it has one.
                capture?.Fail(ex);
                if (!requestOptions.SuppressSensitiveLogging)
                {
                    APMHttp.AddHttpErrorLog(requestUrl, "-1", ex.Message, request, "", requestOptions.Timeout);
                }
                return CreateFailureResult(
                    requestOptions,
                    requestUrl,
                    responseStatus ?? ex.StatusCode,
                    Array.Empty<byte>(),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new HttpRequestFailure
                    {
                        Kind = HttpRequestErrorKind.Transport, Message = ex.Message,
                        Exception = ex, AttemptCount = 1
                    });
            }
            catch (ResponseTooLargeException ex)
            {
                // Oversized bodies are discarded together with headers and cookies, and no APM
                // error entry is written.
                capture?.Fail(ex);
                return CreateFailureResult(
                    requestOptions,
                    requestUrl,
                    responseStatus,
                    Array.Empty<byte>(),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new HttpRequestFailure
                    {
                        Kind = HttpRequestErrorKind.ResponseTooLarge,
                        Message = "HTTP response exceeds byte limit.",
                        Exception = ex,
                        AttemptCount = 1
                    });
            }
            catch (InvalidDataException ex) when (responseStatus is not null)
            {
                // Mapped to InvalidResponse only after a status was recorded, that is while
                // reading the body; earlier it falls through to the general handler as Unexpected.
                capture?.Fail(ex);
                return CreateFailureResult(
                    requestOptions,
                    requestUrl,
                    responseStatus,
                    Array.Empty<byte>(),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new HttpRequestFailure
                    {
                        Kind = HttpRequestErrorKind.InvalidResponse,
                        Message = "HTTP response could not be decoded.",
                        Exception = ex, AttemptCount = 1
                    });
            }
            catch (IOException ex)
            {
                // Raw I/O errors, for example from the response stream, are reported as Transport
                // failures with a fixed message.
                capture?.Fail(ex);
                if (!requestOptions.SuppressSensitiveLogging)
                {
                    APMHttp.AddHttpErrorLog(requestUrl, "-1", ex.Message, request, "", requestOptions.Timeout);
                }

                return CreateFailureResult(
                    requestOptions,
                    requestUrl,
                    responseStatus,
                    Array.Empty<byte>(),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new HttpRequestFailure
                    {
                        Kind = HttpRequestErrorKind.Transport,
                        Message = $"HTTP response could not be read.",
                        Exception = ex,
                        AttemptCount = 1
                    });
            }
            catch (Exception ex)
            {
                // The catch-all keeps SendAsync from throwing for any other error and reports it
                // as Unexpected with the original exception attached.
                capture?.Fail(ex);
                if (!requestOptions.SuppressSensitiveLogging)
                {
                    APMHttp.AddHttpErrorLog(requestUrl, "-1", ex.Message, request, "", requestOptions.Timeout);
                }

                return CreateFailureResult(
                    requestOptions,
                    requestUrl,
                    responseStatus,
                    Array.Empty<byte>(),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new HttpRequestFailure
                    {
                        Kind = HttpRequestErrorKind.Unexpected,
                        Message = ex.Message,
                        Exception = ex,
                        AttemptCount = 1
                    });
            }
            finally
            {
                // The request message is disposed on every path after the response's using scope
                // ends; the leases and the budget source are released by their own using
                // declarations.
                request?.Dispose();
                stopWatch.Stop();
            }
        }

        private static string GetAuthorityOnly(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                ? uri.GetLeftPart(UriPartial.Authority)
                : "(invalid-url)";
        }

        private static async Task<byte[]> ReadBoundedAsync(
            HttpContent content,
            int maxBytes,
            CancellationToken cancellationToken)
        {
            // A declared Content-Length above the limit fails before any body byte is read.
            if (content.Headers.ContentLength > maxBytes)
            {
                throw new ResponseTooLargeException();
            }

            using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            // Chunks are at most 8192 bytes and never larger than the limit itself.
            var chunk = new byte[Math.Min(8192, maxBytes)];
            while (true)
            {
                // Asks for one byte more than still fits, so overflow is seen without reading far
                // past the limit. E.g. maxBytes 10 with 10 bytes buffered requests 1 byte: if it
                // arrives, 11 > 10 throws; if the stream ends, the 10 bytes are returned, so a
                // body of exactly maxBytes is accepted.
                var requested = (int)Math.Min(chunk.Length, (long)maxBytes - buffer.Length + 1);
                var read = await stream.ReadAsync(chunk.AsMemory(0, requested), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    return buffer.ToArray();
                }

                if (buffer.Length + read > maxBytes)
                {
                    throw new ResponseTooLargeException();
                }

                buffer.Write(chunk, 0, read);
            }
        }

        /// <summary>
        /// 构建HTTP请求消息
        /// </summary>
        private static HttpRequestMessage BuildRequestMessage(HttpRequestOptions requestOptions, string requestUrl)
        {
            var request = new HttpRequestMessage(requestOptions.Method, requestUrl);
            // A null or empty body leaves Content unset, so ContentType is not applied in that
            // case.
            if (requestOptions.Body != null && requestOptions.Body.Length > 0)
            {
                request.Content = new ByteArrayContent(requestOptions.Body);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(requestOptions.ContentType);
            }

            if (!string.IsNullOrEmpty(requestOptions.Cookie))
            {
                request.Headers.Add("Cookie", requestOptions.Cookie);
            }

            if (requestOptions.Headers != null)
            {
                foreach (var (key, value) in requestOptions.Headers)
                {
                    // Headers the request collection rejects, such as content headers like
                    // Content-Type, are put on Content instead, creating an empty body when none
                    // exists; a rejection there is ignored.
                    if (!request.Headers.TryAddWithoutValidation(key, value))
                    {
                        request.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        request.Content.Headers.TryAddWithoutValidation(key, value);
                    }
                }
            }

            return request;
        }

        /// <summary>
        /// 构建响应头字典
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> BuildResponseHeaders(HttpResponseMessage response)
        {
            // Values of a multi-valued header are joined with commas; content headers are written
            // after response headers, so on a name clash the content header's value is kept.
            var headers = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in response.Headers)
            {
                headers[header.Key] = string.Join(",", header.Value);
            }

            foreach (var header in response.Content.Headers)
            {
                headers[header.Key] = string.Join(",", header.Value);
            }

            return headers;
        }

        /// <summary>
        /// 从响应中提取Cookie
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> ExtractCookiesFromResponse(HttpResponseMessage response)
        {
            // Keeps only the name=value part before the first semicolon of each Set-Cookie,
            // dropping attributes; entries without "=" are skipped and a later cookie with the
            // same name overwrites an earlier one. E.g. "sid=a=b; Path=/" gives sid mapped to
            // "a=b".
            var cookies = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (response.Headers.TryGetValues("Set-Cookie", out var cookieValues))
            {
                foreach (var cookie in cookieValues)
                {
                    var parts = cookie.Split(';')[0].Trim().Split('=', 2);
                    if (parts.Length == 2)
                    {
                        cookies[parts[0].Trim()] = parts[1].Trim();
                    }
                }
            }

            return cookies;
        }

        /// <summary>
        /// 创建无效请求结果
        /// </summary>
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

        /// <summary>
        /// 创建失败结果
        /// </summary>
        private static HttpRequestResult CreateFailureResult(
            HttpRequestOptions requestOptions,
            string requestUrl,
            HttpStatusCode? statusCode,
            byte[] data,
            System.Collections.Generic.Dictionary<string, string> headers,
            System.Collections.Generic.Dictionary<string, string> cookies,
            HttpRequestFailure failure)
        {
            // Unlike InvalidRequest results, these carry both URLs and the method, so
            // EnsureSuccess messages can name the target.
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
}
