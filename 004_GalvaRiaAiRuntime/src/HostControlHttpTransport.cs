/*
 * Executes outbound HTTP requests described by a JSON payload and returns the status, a filtered
 * set of headers and the body, either base64-encoded or as raw bytes. TryRead validates the
 * payload into an Input record. The JSON, per-account GET and single-slot binary entry points all
 * pass into ExecuteCoreAsync, which applies the policy, a shared concurrency counter, a per-call
 * deadline, cookie attachment, manual redirect following and size limits. Before a response is
 * returned, it is checked so the attached cookie cannot come back in raw, escaped or base64 form,
 * and storage message pages can be cut down to known fields with their source values hashed.
 * Dispose shares a lock with request admission and cancels every in-flight call through a linked
 * token.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRia.Ai.Agent;

namespace GalvaRia.Ai.Runtime;

public sealed class HostControlHttpTransport : IHostControlHttpTransport, IHostControlHttp, IHostControlBinaryHttp, IDisposable
{
    /// <summary>
    /// Request header that acts only as a local switch for resource projection; it is listed in
    /// DiscardedHeaders, so it is never forwarded upstream.
    /// </summary>
    const string CloudResourceMetadataHeader = "x-galvaria-cloud-resource-metadata";
    /// <summary>
    /// The request body cap is 1 MiB (1,048,576 bytes) and the buffered response cap is 8 MiB
    /// (8,388,608 bytes).
    /// </summary>
    public const int MaxRequestBytes = 1_048_576, MaxResponseBytes = 8 * 1_048_576;
    /// <summary>
    /// Binary uploads may exceed the binary response cap by 64 KiB, which gives 50,065,536 bytes.
    /// </summary>
    public const int MaxBinaryRequestBytes = MaxBinaryResponseBytes + 65_536;
    public const int MaxBinaryResponseBytes = 50_000_000;
    public const int MaxEnvelopeBytes = 6_356_992;
    /// <summary>
    /// Caller headers that are never copied onto the outgoing request, matched case-insensitively:
    /// credentials, hop-by-hop and framing headers that the handler manages, and the two local
    /// control headers.
    /// </summary>
    static readonly HashSet<string> DiscardedHeaders = new(StringComparer.OrdinalIgnoreCase) {
        "cookie", "cookie2", "authorization", "proxy-authorization", "host", "connection", "proxy-connection",
        "transfer-encoding", "content-length", "accept-encoding", "expect", "upgrade", "te", "trailer",
        "x-galvaria-response-disposition", CloudResourceMetadataHeader };
    /// <summary>
    /// Only these response headers can reach the caller; all others are dropped.
    /// </summary>
    static readonly HashSet<string> ResponseHeaders = new(StringComparer.OrdinalIgnoreCase) {
        "content-type", "content-length", "content-disposition", "x-request-id" };
    readonly HttpClient _client;
    readonly Func<Uri, WebProxy?>? _resolveProxy;
    readonly HostControlHttpPolicy _policy;
    readonly Func<CancellationToken, Task<string>> _getCookie;
    readonly Action<Uri, string>? _onUnauthorizedCookie;
    readonly Action<string>? _diagnostics;
    readonly Func<Uri, string>? _describeOperation;
    /// <summary>
    /// Copied from options after the constructor checks that it lies in 1..32.
    /// </summary>
    readonly int _maxConcurrency;
    /// <summary>
    /// _active counts calls admitted to ExecuteCoreAsync, _binaryActive is 1 while a binary
    /// transfer holds its slot, and _disposed becomes 1 once Dispose runs; all three are accessed
    /// through Interlocked or Volatile.
    /// </summary>
    int _active, _binaryActive, _disposed;
    const int MinimumSecretLength = 12;
    /// <summary>
    /// Held while a request token is linked to _stop and while disposing, so no call can link to a
    /// source that has already been disposed.
    /// </summary>
    readonly Lock _lifetime = new();
    /// <summary>
    /// Cancelled by Dispose; the token of every in-flight request is linked to it.
    /// </summary>
    readonly CancellationTokenSource _stop = new();

    public HostControlHttpTransport(
        Func<CancellationToken, Task<string>> getCookie,
        HostControlHttpOptions? options = null,
        HttpMessageHandler? handler = null,
        Action<string>? diagnostics = null,
        Func<Uri, WebProxy?>? resolveProxy = null,
        Func<Uri, string>? describeOperation = null,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolveManaged = null,
        Action<Uri, string>? onUnauthorizedCookie = null)
    {
        options ??= new();
        // Throws before any field is assigned when the concurrency is outside 1..32.
        if (options.MaxConcurrency is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(options));
        _policy = new(options);
        _getCookie = getCookie;
        _onUnauthorizedCookie = onUnauthorizedCookie;
        _diagnostics = diagnostics;
        _describeOperation = describeOperation;
        // A caller-supplied handler takes over routing entirely, so per-request proxy selection is
        // turned off in that case.
        _resolveProxy = handler is null ? resolveProxy : null;
        _maxConcurrency = options.MaxConcurrency;
        // The shared client never uses a proxy; proxied hops get their own short-lived client in
        // ExecuteCoreAsync.
        _client = CreateClient(handler, null, resolveManaged, diagnostics);
    }

    static HttpClient CreateClient(HttpMessageHandler? handler, WebProxy? proxy, Func<string, CancellationToken, Task<IPAddress[]>>? resolveManaged = null, Action<string>? diagnostics = null)
    {
        // Redirects, cookies and decompression are turned off so that ExecuteCoreAsync sees every
        // redirect, controls the Cookie header and measures limits on wire bytes. Without a proxy,
        // connections go through the policy's ConnectAsync using system DNS and the optional
        // managed resolver. MaxResponseHeadersLength is counted in kilobytes, so response headers
        // are capped at 16 KB.
        HttpMessageHandler selected = handler ?? new SocketsHttpHandler {
            AllowAutoRedirect = false, UseCookies = false, UseProxy = proxy is not null,
            Proxy = proxy, AutomaticDecompression = DecompressionMethods.None,
            ConnectCallback = proxy is null ? (context, token) => HostControlHttpPolicy.ConnectAsync(context.DnsEndPoint, Dns.GetHostAddressesAsync, token, resolveManaged, diagnostics) : null,
            MaxResponseHeadersLength = 16, PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        // The client timeout is infinite because each call applies its own deadline through
        // CancelAfter on a linked token source.
        return new(selected) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Runs the full payload validation and throws away the parsed Input, reporting only the error
    /// code.
    /// </summary>
    internal static bool ValidatePayload(JsonElement payload, out HostControlErrorCode error) => TryRead(payload, out _, out error);

    /// <summary>
    /// Reads timeoutMs without any range check and falls back to 30,000 ms when it is absent.
    /// </summary>
    public static int TimeoutMs(JsonElement payload)
        => payload.TryGetProperty("timeoutMs", out var timeout) ? timeout.GetInt32() : 30_000;

    /// <summary>
    /// Parses a payload into Input. Any shape violation returns false with BadRequest; TooLarge is
    /// reported only for an oversized body.
    /// </summary>
    static bool TryRead(JsonElement payload, out Input input, out HostControlErrorCode error)
    {
        input = null!; error = HostControlErrorCode.BadRequest;
        if (payload.ValueKind != JsonValueKind.Object) return false;
        // Rejects repeated property names and any name outside the six known ones before any value
        // is read.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in payload.EnumerateObject())
            if (!names.Add(property.Name) || property.Name is not ("method" or "url" or "headers" or "body" or "timeoutMs" or "responseMode")) return false;
        if (!payload.TryGetProperty("method", out var method) || method.ValueKind != JsonValueKind.String || method.GetString() is not ("GET" or "POST" or "PUT" or "DELETE" or "PATCH")) return false;
        // The URL must be absolute and 1 to 8,192 characters long, with no control characters,
        // whitespace or backslashes.
        if (!payload.TryGetProperty("url", out var url) || url.ValueKind != JsonValueKind.String || url.GetString() is not { Length: > 0 and <= 8192 } text || text.Any(char.IsControl) || text.Any(char.IsWhiteSpace) || text.Contains('\\') || !Uri.TryCreate(text, UriKind.Absolute, out var uri)) return false;
        var timeout = 30_000;
        // An explicit timeoutMs must be an integer in 1..120,000.
        if (payload.TryGetProperty("timeoutMs", out var timeoutValue) && (timeoutValue.ValueKind != JsonValueKind.Number || !timeoutValue.TryGetInt32(out timeout) || timeout is < 1 or > 120_000)) return false;
        bool stream = false;
        if (payload.TryGetProperty("responseMode", out var responseMode))
        {
            if (responseMode.ValueKind != JsonValueKind.String || responseMode.GetString() is not ("buffered" or "stream")) return false;
            // Streaming mode is accepted here, but ExecuteCoreAsync answers it with Unsupported.
            stream = responseMode.GetString() == "stream";
        }
        // Keys are case-insensitive, so Content-Type and content-type count as duplicates, and
        // TryAdd below turns that into a rejection.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int aggregateHeaderBytes = 0;
        if (payload.TryGetProperty("headers", out var suppliedHeaders))
        {
            if (suppliedHeaders.ValueKind != JsonValueKind.Object) return false;
            int headerCount = 0;
            foreach (var header in suppliedHeaders.EnumerateObject())
            {
                // Allows at most 32 headers, each with a string value.
                if (++headerCount > 32 || header.Value.ValueKind != JsonValueKind.String) return false;
                string headerValue = header.Value.GetString()!;
                // Running total of the UTF-8 bytes of all names and values, capped at 16,384
                // across all headers.
                aggregateHeaderBytes += Encoding.UTF8.GetByteCount(header.Name) + Encoding.UTF8.GetByteCount(headerValue);
                // Names must be 1 to 128 HTTP token characters, and values may not contain control
                // characters.
                if (aggregateHeaderBytes > 16_384 || header.Name is not { Length: >= 1 and <= 128 } ||
                    !header.Name.All(c => char.IsAsciiLetterOrDigit(c) || "!#$%&'*+-.^_`|~".Contains(c)) ||
                    headerValue.Any(char.IsControl) || !headers.TryAdd(header.Name, headerValue))
                    return false;
            }
        }
        byte[]? body = null;
        if (payload.TryGetProperty("body", out var body64))
        {
            // The body must be an object with exactly two properties: encoding, set to "utf8" or
            // "base64", and string data.
            if (body64.ValueKind != JsonValueKind.Object || body64.EnumerateObject().Count() != 2 || !body64.TryGetProperty("encoding", out var encoding) || encoding.ValueKind != JsonValueKind.String || encoding.GetString() is not ("utf8" or "base64") || !body64.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.String) return false;
            string encoded = data.GetString()!;
            // The length is checked before decoding. 1,398,104 base64 characters is the encoded
            // size of 1,048,576 bytes (349,526 groups of 4).
            if ((encoding.GetString() == "utf8" && Encoding.UTF8.GetByteCount(encoded) > MaxRequestBytes) || (encoding.GetString() == "base64" && encoded.Length is > 1_398_104)) { error = HostControlErrorCode.TooLarge; return false; }
            try { body = encoding.GetString() == "utf8" ? Encoding.UTF8.GetBytes(encoded) : Convert.FromBase64String(encoded); }
            catch (FormatException) { return false; }
            // Still needed for base64: 1,398,104 characters can decode to as many as 1,048,578
            // bytes, two more than the cap.
            if (body.Length > MaxRequestBytes) { error = HostControlErrorCode.TooLarge; return false; }
        }
        input = new(method.GetString()!, uri, headers, body, timeout, stream);
        return true;
    }

    public async Task<HostControlDataResult> ExecuteAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        // Only the closed error code reaches diagnostics, never any payload content.
        var result = await ExecuteCoreAsync(payload, cancellationToken).ConfigureAwait(false);
        if (result.Error is { } error) _diagnostics?.Invoke(HostControlProtocol.Code(error));
        return result;
    }

    public async Task<HostControlDataResult> ExecuteAccountGetAsync(
        Uri url, IReadOnlyDictionary<string, string> headers, int timeoutMs,
        IHostControlCookie credentialSource, string accountKey, CancellationToken cancellationToken)
    {
        // Accepts only URLs for which the policy requires a cookie, since this path exists to send
        // the account credential.
        if (timeoutMs is < 1 or > 120_000 || !_policy.NeedsCookie(url))
            return new(null, HostControlErrorCode.BadRequest);
        var input = new Input("GET", url, headers, null, timeoutMs, false);
        // The delegate replaces the default cookie source. A failed or empty lookup yields "",
        // which ExecuteCoreAsync rejects as AuthUnavailable. Passing a delegate also makes every
        // redirect fail and makes the result a raw-byte payload.
        var result = await ExecuteCoreAsync(input, cancellationToken, false, async token =>
        {
            var cookie = await credentialSource.GetAsync(accountKey, token).ConfigureAwait(false);
            return cookie.Error is null ? cookie.Payload?.Cookie ?? "" : "";
        }).ConfigureAwait(false);
        if (result.Error is { } error) _diagnostics?.Invoke(HostControlProtocol.Code(error));
        return result;
    }

    public async Task<HostControlDataResult> ExecuteBinaryAsync(JsonElement payload, byte[]? body, CancellationToken cancellationToken)
    {
        // 文件字节不经过信封或 base64，只进入本次调用的局部缓冲。
        if (!TryRead(payload, out var input, out var error)) return new(null, error);
        // Binary transfers are limited to the storage host on port 8443: a POST to the upload path
        // with bytes, or a GET to the download path without them. The JSON body field and stream
        // mode are never allowed here.
        if (input.Body is not null ||
            input.Stream ||
            input.Url.Host != "agent.tradedesk.example" ||
            input.Url.Port != 8443 ||
            input.Method is not ("POST" or "GET") ||
            (input.Method == "POST" && (input.Url.AbsolutePath != "/dialog_storage/v1/files/upload" || body is null)) ||
            (input.Method == "GET" && (input.Url.AbsolutePath != "/dialog_storage/v1/files/download" || body is not null)))
            return new(null, HostControlErrorCode.BadRequest);
        // Example: a body of 50,065,537 bytes is refused with TooLarge.
        if (body?.Length > MaxBinaryRequestBytes) return new(null, HostControlErrorCode.TooLarge);
        // 同一时刻只允许一次二进制传输；失败或中止也会释放槽位。
        if (Interlocked.CompareExchange(ref _binaryActive, 1, 0) != 0) return new(null, HostControlErrorCode.Unavailable);
        try
        {
            // The bytes are attached to a new Input made by the with expression. The call also
            // counts against the shared concurrency limit.
            var result = await ExecuteCoreAsync(input with { Body = body }, cancellationToken, true).ConfigureAwait(false);
            if (result.Error is { } bounded) _diagnostics?.Invoke(HostControlProtocol.Code(bounded));
            return result;
        }
        finally { Volatile.Write(ref _binaryActive, 0); }
    }

    async Task<HostControlDataResult> ExecuteCoreAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        if (!TryRead(payload, out var input, out var error)) return new(null, error);
        return await ExecuteCoreAsync(input, cancellationToken, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Core pipeline shared by every entry point. Checks that fail before the counter is
    /// incremented return without touching _active; after admission, the finally block always
    /// decrements it. binary selects the larger response cap and a raw-byte result, while
    /// readAccountCookie replaces _getCookie and forbids redirects.
    /// </summary>
    async Task<HostControlDataResult> ExecuteCoreAsync(Input input, CancellationToken cancellationToken, bool binary, Func<CancellationToken, Task<string>>? readAccountCookie = null)
    {
        // Stage lines are written to diagnostics only when the describer returns a label for this
        // URL.
        var operation = _describeOperation?.Invoke(input.Url);
        void Stage(string detail)
        {
            if (operation is not null) _diagnostics?.Invoke("operation=" + operation + " " + detail);
        }
        Stage("stage=accepted");
        if (!_policy.Allows(input.Url))
            return new(null, HostControlErrorCode.BadRequest);
        if (input.Stream)
            return new(null, HostControlErrorCode.Unsupported);
        if (Volatile.Read(ref _disposed) != 0) return new(null, HostControlErrorCode.Unavailable);
        if (cancellationToken.IsCancellationRequested) return new(null, HostControlErrorCode.Cancelled);
        // Incrementing first and undoing on overflow makes the check and the reservation one
        // atomic step. Example: with MaxConcurrency 4 and four calls running, a fifth call sees 5,
        // decrements back to 4 and gets Unavailable.
        if (Interlocked.Increment(ref _active) > _maxConcurrency)
        {
            _ = Interlocked.Decrement(ref _active);
            Stage("stage=admission reason=concurrency_limit");
            return new(null, HostControlErrorCode.Unavailable);
        }
        // Records the last stage reached so the catch blocks can report where a cancellation or
        // failure happened.
        string stage = "account_cookie";
        try
        {
            CancellationTokenSource stop;
            // Rechecks disposal under the lock that Dispose also takes; without this a call could
            // link to _stop after it was disposed.
            using (_lifetime.EnterScope())
            {
                if (_disposed != 0) return new(null, HostControlErrorCode.Unavailable);
                stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
            }
            using var timeout = stop;
            // One deadline covers the cookie read, every redirect hop and the full body read.
            timeout.CancelAfter(input.TimeoutMs);
            var token = timeout.Token;
            string cookie = "";
            if (_policy.NeedsCookie(input.Url))
            {
                // WaitAsync lets the deadline abandon a cookie source that ignores its token.
                // Cancellation is rethrown so the outer handler can classify it; any other failure
                // becomes AuthUnavailable.
                try { cookie = await (readAccountCookie ?? _getCookie)(token).WaitAsync(token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { Stage("stage=account_cookie reason=read_failed"); return new(null, HostControlErrorCode.AuthUnavailable); }
                // Refuses cookies that are blank, longer than 16,384 characters or contain control
                // characters.
                if (string.IsNullOrWhiteSpace(cookie) || cookie.Length > 16_384 || cookie.Any(char.IsControl))
                { Stage("stage=account_cookie reason=missing_or_invalid"); return new(null, HostControlErrorCode.AuthUnavailable); }
            }
            var uri = input.Url;
            var method = input.Method;
            var body = input.Body;
            // Set to false after the first cross-host or cross-port redirect and never set back,
            // so later hops that return to the original host also go without the cookie.
            bool mayUseCookie = true;
            int redirects = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // A fresh request message is built for each hop because an HttpRequestMessage
                // cannot be sent twice.
                using var request = new HttpRequestMessage(new HttpMethod(method), uri);
                if (body is not null) request.Content = new ByteArrayContent(body);
                // Headers that the request collection rejects, such as Content-Type, are retried
                // as content headers. Content exists only when there is a body, so without a body
                // such headers are dropped.
                foreach (var header in input.Headers)
                    if (!DiscardedHeaders.Contains(header.Key) && !request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content is not null)
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                // Asks for an unencoded response so that size limits and credential scans work on
                // plain bytes.
                request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                // Decided for each hop: the cookie goes only to URLs the policy marks as needing
                // it, and only while no redirect has left the original host and port.
                bool authenticated = mayUseCookie && cookie.Length > 0 && _policy.NeedsCookie(uri);
                if (authenticated) request.Headers.TryAddWithoutValidation("Cookie", cookie);
                // 代理/回落的出口证据只能吐出闭枚举。绝不接真实 URI、Header/
                // cookie 或 cookie 解密值，也不把代理路径展开成代理内容。
                stage = "proxy_selection";
                var proxy = _resolveProxy?.Invoke(uri);
                // For a proxied route, a client is created for this hop and disposed when the hop
                // ends.
                using var proxiedClient = proxy is null ? null : CreateClient(null, proxy);
                stage = "send";
                Stage("stage=send route=" + (proxy is null ? "direct" : "system_proxy"));
                // ResponseHeadersRead lets the body be read piece by piece under the size limit
                // instead of being buffered whole by HttpClient.
                using var response = await (proxiedClient ?? _client).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                stage = "response";
                Stage($"stage=response status={(int)response.StatusCode}");
                // A 401 or 403 on an authenticated request ends the call as AuthUnavailable, and
                // only a 401 reports the cookie to the callback. On unauthenticated requests, 401
                // and 403 pass through as ordinary responses.
                if (authenticated && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        _onUnauthorizedCookie?.Invoke(uri, cookie);
                    return new(null, HostControlErrorCode.AuthUnavailable);
                }
                // A redirect status without a Location header is returned as an ordinary response.
                if ((int)response.StatusCode is >= 301 and <= 303 or 307 or 308)
                    if (response.Headers.Location is { } next)
                    {
                        // The redirect fails with BadRequest for account-cookie calls, after three
                        // hops have been followed, when the target cannot be resolved against the
                        // current URL, when the policy refuses it, or when the target URL contains
                        // the cookie.
                        if (readAccountCookie is not null || redirects >= 3 || !Uri.TryCreate(uri, next, out var target) || !_policy.Allows(target) || ContainsCredential(target.AbsoluteUri, cookie))
                            return new(null, HostControlErrorCode.BadRequest);
                        // Example: a redirect from port 8443 to port 443 on the same host still
                        // counts as leaving, so the cookie is dropped.
                        if (!uri.Host.Equals(target.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != target.Port) mayUseCookie = false;
                        // 303 把非 GET 方法（包括 DELETE）改成无正文的 GET；301/302
                        // 只改写 POST。307/308 保留方法与正文。
                        if (response.StatusCode == HttpStatusCode.RedirectMethod && method is not "GET" ||
                            (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Found && method is "POST"))
                        {
                            // Example: a POST answered by 302 becomes a GET without a body, while
                            // a PUT answered by 302 keeps its method and body.
                            method = "GET";
                            body = null;
                        }
                        uri = target;
                        // Counted after each hop is accepted, so the check above rejects the
                        // fourth redirect.
                        redirects++;
                        continue;
                    }
                int responseLimit = binary ? MaxBinaryResponseBytes : MaxResponseBytes;
                // Rejects early based on the declared length; the read loop below still enforces
                // the limit for chunked or mislabeled bodies.
                if (response.Content.Headers.ContentLength > responseLimit) return new(null, HostControlErrorCode.TooLarge);
                // Any content coding other than identity is refused, since no decompression is
                // configured.
                if (response.Content.Headers.ContentEncoding.Any(encoding => !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase)))
                {
                    Stage("stage=response reason=content_encoding");
                    LogCloudFailure(input, "content_encoding");
                    return new(null, HostControlErrorCode.Unavailable);
                }
                using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var output = new MemoryStream();
                var buffer = new byte[8192];
                int read;
                while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    // Stops as soon as the total would pass the limit. Example: with the
                    // 8,388,608-byte cap, 8,388,000 buffered bytes plus an 8,192-byte read gives
                    // 8,396,192, so the call fails with TooLarge.
                    if (output.Length + read > responseLimit) return new(null, HostControlErrorCode.TooLarge);
                    output.Write(buffer, 0, read);
                }
                // Projection runs only when the status is 2xx, the method is GET, the request
                // carried the metadata header set to exactly "1", and the final URL still matches
                // the original host, port and messages path.
                var bytes = output.ToArray();
                // 资源元数据投影只在精确 op header 启用、且未被重定向离开的 messages
                // 端点 GET 成功响应上进行；source 只以摘要形式暴露。
                bool projectResources = response.IsSuccessStatusCode &&
                    method == "GET" &&
                    input.Headers.GetValueOrDefault(CloudResourceMetadataHeader) == "1" &&
                    uri.Host == "agent.tradedesk.example" && uri.Port == 8443 &&
                    uri.AbsolutePath == "/dialog_storage/v1/messages" &&
                    input.Url.AbsolutePath == uri.AbsolutePath &&
                    input.Url.Host == uri.Host && input.Url.Port == uri.Port;
                if (projectResources)
                {
                    // The page is serialized again, so its size is checked again. A body that is
                    // not JSON makes JsonNode.Parse throw, and the general handler below reports
                    // that as Unavailable.
                    bytes = ProjectCloudResourcePage(bytes);
                    if (bytes.Length > responseLimit) return new(null, HostControlErrorCode.TooLarge);
                }
                // Scans the body decoded as UTF-8 text, as UTF-16 text and structurally as JSON;
                // an echoed credential in any of these forms blocks the whole response.
                if (ContainsCredential(Encoding.UTF8.GetString(bytes), cookie) ||
                    ContainsCredential(Encoding.Unicode.GetString(bytes), cookie) ||
                    JsonContainsCredential(bytes, cookie))
                {
                    Stage("stage=response reason=credential_echo");
                    // The logged reason separates three cases: a projected page (with the name of
                    // the offending field), a request that asked for projection but did not
                    // qualify, and a plain echo.
                    LogCloudFailure(input, projectResources ?
                        "resource_metadata_credential_echo field=" + CredentialField(bytes, cookie) :
                        (input.Headers.GetValueOrDefault(CloudResourceMetadataHeader) == "1" ? "resource_projection_not_applied" : "credential_echo"));
                    return new(null, HostControlErrorCode.Unavailable);
                }
                var headers = new Dictionary<string, string>(StringComparer.Ordinal);
                // Only allowlisted headers are kept. Content-length is dropped after projection
                // because the body size changed, and content-disposition is returned only when the
                // request set the response-disposition control header to "1". Multiple values are
                // joined with ", ", a value is dropped if it is over 8,192 characters, contains
                // control characters or contains the cookie, and keys are lowercased.
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                    if (ResponseHeaders.Contains(header.Key) && (!projectResources || !header.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase)) && (!header.Key.Equals("content-disposition", StringComparison.OrdinalIgnoreCase) ||
                        input.Headers.TryGetValue("x-galvaria-response-disposition", out var mode) && mode == "1"))
                    { string headerValue = string.Join(", ", header.Value); if (headerValue.Length <= 8192 && !headerValue.Any(char.IsControl) && !ContainsCredential(headerValue, cookie)) headers[header.Key.ToLowerInvariant()] = headerValue; }
                token.ThrowIfCancellationRequested();
                Stage("stage=complete");
                // Binary and account calls return raw bytes; JSON calls return the body
                // base64-encoded.
                return binary || readAccountCookie is not null
                    ? new(new HostControlHttpBinaryPayload((int)response.StatusCode, headers, bytes), null)
                    : new(new HostControlHttpPayload((int)response.StatusCode, headers, Convert.ToBase64String(bytes)), null);
            }
        }
        catch (OperationCanceledException)
        {
            // The linked token fires for caller cancellation, for disposal and for the deadline
            // alike. Only the caller token or disposal counts as Cancelled; anything else is the
            // CancelAfter deadline and becomes Timeout.
            bool cancelled = cancellationToken.IsCancellationRequested || Volatile.Read(ref _disposed) != 0;
            if (operation is not null)
                Stage("stage=" + stage + " reason=" + (cancelled ? "cancelled" : "timeout"));
            return new(null, cancelled ? HostControlErrorCode.Cancelled : HostControlErrorCode.Timeout);
        }
        catch (Exception exception)
        {
            // 严禁在这里吐出 exception.Message/InnerException —— 它会把 HTTPS_PROXY
            // 等环境变量值（含用户名密码）原样带进诊断通道；只封闭枚举错误种类
            string reasonKind = exception is HttpRequestException hre ? hre.HttpRequestError.ToString()
                : exception is IOException ? "io_error" : "unexpected";
            // The reason is the HttpRequestError enum name, io_error or unexpected.
            if (operation is not null)
                Stage("stage=" + stage + " reason=" + reasonKind);
            // Storage paths are logged even when no operation describer is set.
            LogCloudFailure(input, reasonKind);
            return new(null, HostControlErrorCode.Unavailable);
        }
        finally { _ = Interlocked.Decrement(ref _active); }
    }

    // 仅在上层精确声明投影的端点上调用。
    static byte[] ProjectCloudResourcePage(byte[] bytes)
    {
        // Replaces a string source with a fixed prefix followed by the 64-character lowercase hex
        // SHA-256 of its UTF-8 bytes. A missing, non-string or null source is left untouched.
        static void ReplaceSourceWithDigest(JsonObject value)
        {
            if (value["source"] is not JsonValue sourceValue ||
                !sourceValue.TryGetValue<string>(out var source) ||
                source is null)
                return;
            value["source"] = "galvaria-resource-source:" + Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }
        // A page without status_code 0 and an array at data.items is returned unchanged, byte for
        // byte.
        if (JsonNode.Parse(bytes) is not JsonObject envelope ||
            envelope["status_code"]?.GetValue<int>() != 0 ||
            envelope["data"] is not JsonObject data ||
            data["items"] is not JsonArray items)
            return bytes;
        // Each level is cut down to a fixed set of properties; entries in items, files and blocks
        // that are not objects are left as they are.
        KeepKnown(envelope, "status_code", "status_msg", "data");
        KeepKnown(data, "items", "has_more", "next_cursor");
        foreach (var node in items)
        {
            if (node is not JsonObject item) continue;
            KeepKnown(item, "msg_id", "conversation_id", "external_msg_id", "parent_msg_id", "role",
                "operation", "status", "block_count", "blocks", "created_at", "updated_at", "deleted_at", "metadata");
            if (item["metadata"] is JsonObject metadata)
            {
                KeepKnown(metadata, "jalsavan_lumi_asset", "jalsavan_lumi_file_layout");
                if (metadata["jalsavan_lumi_asset"] is JsonObject asset)
                {
                    // Only the asset source and the per-file source values are hashed; the other
                    // kept fields pass through unchanged.
                    KeepKnown(asset, "version", "kind", "source", "name", "publisher", "sha256", "bytes", "object_key", "attachment_id", "document_sha256");
                    ReplaceSourceWithDigest(asset);
                }
                if (metadata["jalsavan_lumi_file_layout"] is JsonObject layout)
                {
                    KeepKnown(layout, "version", "bundle", "files");
                    if (layout["files"] is JsonArray files)
                        foreach (var child in files)
                            if (child is JsonObject file)
                            {
                                KeepKnown(file, "source", "sha256", "path");
                                ReplaceSourceWithDigest(file);
                            }
                }
            }
            if (item["blocks"] is JsonArray blocks)
                foreach (var block in blocks)
                    if (block is JsonObject blockObject)
                    {
                        KeepKnown(blockObject, "block_order", "role", "block_type", "schema_version", "visibility", "payload");
                        // Block payloads keep only object_key.
                        if (blockObject["payload"] is JsonObject payload) KeepKnown(payload, "object_key");
                    }
        }
        // Serialized with default options, so the formatting of the returned bytes can differ from
        // the upstream body.
        return JsonSerializer.SerializeToUtf8Bytes(envelope);
    }

    /// <summary>
    /// Reports which field of a JSON body holds the echoed credential, using only names from a
    /// closed list or "other", so no upstream text reaches diagnostics.
    /// </summary>
    static string CredentialField(byte[] bytes, string cookie)
    {
        static string? Find(JsonElement value, string field, string cookie)
        {
            if (value.ValueKind == JsonValueKind.String)
                return ContainsCredential(value.GetString() ?? "", cookie) ? field : null;
            if (value.ValueKind == JsonValueKind.Array)
                return value.EnumerateArray().Select(child => Find(child, field, cookie))
                    .FirstOrDefault(item => item is not null);
            if (value.ValueKind != JsonValueKind.Object) return null;
            foreach (var property in value.EnumerateObject())
            {
                // Each nested value is reported under its nearest enclosing property name, and
                // names outside the list become "other". Example: a match inside
                // items[0].metadata.x reports "other", while a match inside items[0].name reports
                // "name".
                string child = property.Name switch
                {
                    "msg_id" or "parent_msg_id" or "conversation_id" or "external_msg_id" or "next_cursor" or
                    "attachment_id" or "object_key" or "document_sha256" or "source" or "name" or "sha256" or
                    "path" or "bundle" or "status_msg" or "publisher" => property.Name,
                    _ => "other",
                };
                if (Find(property.Value, child, cookie) is { } hit) return hit;
            }
            return null;
        }
        // A match on a top-level string and a JSON body with no match both report "body"; bodies
        // that cannot be parsed report non_json.
        try { using var document = JsonDocument.Parse(bytes); return Find(document.RootElement, "body", cookie) ?? "body"; }
        catch (JsonException) { return "non_json"; }
    }

    /// <summary>
    /// Labels storage failures by the original request path, not by a redirect target; other paths
    /// log nothing.
    /// </summary>
    void LogCloudFailure(Input input, string reason)
    {
        string? operation = input.Url.AbsolutePath switch
        {
            "/dialog_storage/v1/files/download" => "download",
            "/dialog_storage/v1/files/upload" => "upload",
            "/dialog_storage/v1/messages" => "messages",
            _ => null,
        };
        if (operation is not null)
            _diagnostics?.Invoke("cloud_asset_operation=" + operation + " reason=" + reason);
    }
    // 文本含有完整 cookie 值，或 cookie 中长度不少于 12 的单项值，或它们的
    // URL 转义、JSON 转义、base64 形式时，视为凭据已回显。
    static bool ContainsCredential(string text, string cookie)
    {
        // An empty cookie means no credential was sent, so nothing counts as an echo.
        if (cookie.Length == 0) return false;
        // The candidates are the whole cookie plus, for each ';'-separated part, the value after
        // its first '=' when that value is at least 12 characters long. Example: for
        // "sid=abcdefghijkl; lang=en" the candidates are the full string and "abcdefghijkl"; "en"
        // is too short.
        foreach (string candidate in new[] { cookie }.Concat(cookie.Split(';', StringSplitOptions.TrimEntries)
            .Where(part => part.Contains('=')).Select(part => part[(part.IndexOf('=') + 1)..])
            .Where(value => value.Length >= MinimumSecretLength)))
        {
            if (candidate.Length == 0) continue;
            // The URL-escaped form is matched case-insensitively because percent-escape hex digits
            // may appear in either case.
            if (!text.Contains(candidate, StringComparison.Ordinal) &&
                !text.Contains(Uri.EscapeDataString(candidate), StringComparison.OrdinalIgnoreCase))
            {
                // The JSON string literal without its surrounding quotes is the escaped form as it
                // would appear inside a JSON document.
                string escaped = JsonSerializer.Serialize(candidate);
                if (!text.Contains(escaped[1..^1], StringComparison.Ordinal) &&
                    !text.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(candidate)), StringComparison.Ordinal))
                    continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Walks a JSON body for the credential in any string value or property name. It also flags any
    /// property named cookie, set-cookie, authorization or proxy-authorization (in any case) that
    /// has a non-empty string value, even when no cookie was sent. A body that cannot be parsed
    /// returns false, leaving detection to the text scans.
    /// </summary>
    static bool JsonContainsCredential(byte[] bytes, string cookie)
    {
        static bool Find(JsonElement value, string cookie)
        {
            if (value.ValueKind == JsonValueKind.String)
                return ContainsCredential(value.GetString() ?? "", cookie);
            if (value.ValueKind == JsonValueKind.Array)
                return value.EnumerateArray().Any(child => Find(child, cookie));
            if (value.ValueKind != JsonValueKind.Object) return false;
            return value.EnumerateObject().Any(property =>
                ContainsCredential(property.Name, cookie) ||
                property.Name.ToLowerInvariant() is "cookie" or "set-cookie" or "authorization" or "proxy-authorization"
                    && property.Value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(property.Value.GetString())
                || Find(property.Value, cookie));
        }
        try
        {
            using var document = JsonDocument.Parse(bytes);
            return Find(document.RootElement, cookie);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Removes every property whose name is not in allowed, compared ordinally; keys are copied to
    /// an array first so removal does not disturb the enumeration.
    /// </summary>
    internal static void KeepKnown(JsonObject value, params string[] allowed)
    {
        foreach (var key in value.Select(property => property.Key).Where(key => !allowed.Contains(key, StringComparer.Ordinal)).ToArray())
            value.Remove(key);
    }
    /// <summary>
    /// Validated request handed from the entry points to ExecuteCoreAsync; Body is null when no
    /// body was supplied.
    /// </summary>
    sealed record Input(string Method, Uri Url, IReadOnlyDictionary<string, string> Headers, byte[]? Body, int TimeoutMs, bool Stream);
    /// <summary>
    /// Safe to call more than once under the lifetime lock. _disposed is set before _stop is
    /// cancelled, so in-flight calls see the flag in their cancellation handler and report
    /// Cancelled rather than Timeout, and later calls get Unavailable.
    /// </summary>
    public void Dispose()
    {
        using var _ = _lifetime.EnterScope();
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        _stop.Dispose();
        _client.Dispose();
    }
}
