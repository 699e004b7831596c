/*
 * Serves a loopback-only HTTP control API on an OS-chosen port and hands each accepted request to
 * a HostControlSession. AcceptAsync limits how many requests run at once, and HandleAsync checks
 * the host, the peer address, the bearer token and the launch identity before routing by path. The
 * routes are a bootstrap JSON document, a server-sent event stream, a JSON call and a
 * length-prefixed binary HTTP relay. The call and binary handlers register each request id with
 * the session, send pulses while the session works, and complete the id in finally. Disposal
 * cancels _stop, which every request token is linked to, then disposes the listener once.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using GalvaRia.Ai.Runtime;
using GalvaRia.Business.AI;
using Microsoft.AspNetCore.Http;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class HostControlEndpoint : IAsyncDisposable
{
    /// <summary>
    /// At most 16 requests are handled at once across all routes; AcceptAsync answers 503 to any
    /// extra one.
    /// </summary>
    internal const int MaxInboundConnections = 16;
    internal HostControlEndpoint(HostControlSession session, TimeSpan? sseWriteTimeout = null,
        HostControlLaunchIdentity? launch = null,
        HostControlControlledCsvBootstrap? controlledCsvBootstrap = null)
    {
        Session = session;
        _launch = launch;
        _controlledCsvBootstrap = controlledCsvBootstrap;
        // A null timeout falls back to 10 s; zero or negative values throw before any token or
        // listener exists.
        _sseWriteTimeout = sseWriteTimeout ?? TimeSpan.FromSeconds(10);
        if (_sseWriteTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(sseWriteTimeout));
        // 32 random bytes become 64 uppercase hex characters. Authorized compares these bytes
        // case-sensitively, so a lowercase copy of the token fails.
        Token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        _tokenBytes = Encoding.ASCII.GetBytes(Token);
        try
        {
            // Port 0 lets the OS pick a free port, and Url is then built from the port actually
            // bound.
            _listener = LoopbackHttpServer.Start(
                0,
                AcceptAsync);
            Url = new($"http://127.0.0.1:{_listener.Port}/host-control/v1");
        }
        catch
        {
            // If the listener fails to start, no instance reaches the caller and DisposeAsync can
            // never run, so _stop is released here.
            _stop.Dispose();
            throw;
        }
    }

    internal HostControlSession Session { get; }
    internal Uri Url { get; }
    internal string Token { get; }
    /// <summary>
    /// Read under _sync, the same lock AcceptAsync uses to check and change the count.
    /// </summary>
    internal int ActiveCount { get { lock (_sync) return _activeCount; } }
    internal int SseWriteTimeoutCount => Volatile.Read(ref _sseWriteTimeoutCount);

    /// <summary>
    /// Keeps the bearer token out of logs and debugger displays that call ToString.
    /// </summary>
    public override string ToString() => "Host control endpoint (token redacted)";

    /// <summary>
    /// Open event streams; EventsAsync allows at most 4.
    /// </summary>
    private int _sseConnections;
    /// <summary>
    /// Set to 1 while a binary relay runs, so only one runs at a time; reset in BinaryHttpAsync's
    /// outer finally.
    /// </summary>
    private int _binaryHttpActive;

    private async Task AcceptAsync(HttpContext context)
    {
        lock (_sync)
        {
            // The stop check and the slot increment share one lock, so a request admitted here is
            // always counted before disposal or another request sees the count.
            if (_stop.IsCancellationRequested || _activeCount >= MaxInboundConnections)
            {
                Close(context, 503);
                return;
            }
            _activeCount++;
        }
        try { await HandleAsync(context).ConfigureAwait(false); }
        finally { lock (_sync) _activeCount--; }
    }

    private async Task HandleAsync(HttpContext context)
    {
        try
        {
            var request = context.Request;
            var remote = context.Connection.RemoteIpAddress;
            if (request.Host.Host != "127.0.0.1"
                || request.QueryString.HasValue
                || remote is null
                || !System.Net.IPAddress.IsLoopback(remote)
                || request.Headers.ContainsKey("Origin")) { Close(context, 403); return; }
            if (!Authorized(request))
            {
                context.Response.Headers["WWW-Authenticate"] = "Bearer";
                Close(context, 401);
                return;
            }
            // When a launch identity was supplied, requests are refused once the session no longer
            // reports it as current.
            if (_launch is not null && !Session.IsCurrentLaunch(_launch))
            {
                Close(context, 403);
                return;
            }
            var path = request.Path.Value;
            // This route exists only when a bootstrap object was passed in; otherwise the request
            // falls through to 404.
            if (path == "/host-control/v1/controlled-csv/bootstrap" && request.Method == HttpMethods.Get && _controlledCsvBootstrap is not null)
            {
                context.Response.Headers["Cache-Control"] = "no-store";
                await WriteJsonAsync(context.Response, 200, _controlledCsvBootstrap, _stop.Token).ConfigureAwait(false);
            }
            else if (path == "/host-control/v1/events" && request.Method == HttpMethods.Get) await EventsAsync(context).ConfigureAwait(false);
            else if (path == "/host-control/v1/call" && request.Method == HttpMethods.Post) await CallAsync(context).ConfigureAwait(false);
            else if (path == "/host-control/v1/http-binary" && request.Method == HttpMethods.Post
                && Session.SupportsBinaryHttp)
                await BinaryHttpAsync(context).ConfigureAwait(false);
            else Close(context, 404);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { context.Abort(); }
    }

    private async Task BinaryHttpAsync(HttpContext context)
    {
        // A second concurrent binary request gets 503 instead of waiting.
        if (Interlocked.CompareExchange(ref _binaryHttpActive, 1, 0) != 0)
        {
            Close(context, 503);
            return;
        }
        try
        {
        // The whole relay is bounded by endpoint stop, client abort and a 120 s limit.
        using var call = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, context.RequestAborted);
        call.CancelAfter(TimeSpan.FromSeconds(120));
        var request = context.Request;
        // The ceiling is the 65,536-byte envelope limit plus the 4-byte prefix plus the
        // 50,065,536-byte body limit. Without a Content-Length the check is skipped, and the read
        // loop enforces the body limit.
        if (request.ContentLength is > 65_536 + 4 + 50_065_536)
        {
            Close(context, 413);
            return;
        }
        // The same 4-byte buffer is reused later for the response's length prefix.
        var lengthBytes = new byte[4];
        await request.Body.ReadExactlyAsync(lengthBytes, call.Token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(lengthBytes);
        // The big-endian prefix must be 1 to 65,536. For example, bytes 00 00 01 00 give 256, so
        // the next 256 bytes are read as the envelope.
        if (length is < 1 or > 65_536)
        {
            Close(context, 400);
            return;
        }
        var envelopeBytes = new byte[length];
        await request.Body.ReadExactlyAsync(envelopeBytes, call.Token).ConfigureAwait(false);
        if (!HostControlProtocol.TryParseRequest(envelopeBytes, out var envelope,
            out var error) || envelope.Type != "http.request"
            || !envelope.Payload.TryGetProperty("body", out _))
        {
            await WriteErrorAsync(context, 400, error).ConfigureAwait(false);
            return;
        }
        // An envelope built for another process or account epoch gets 409 StaleEpoch before
        // anything is registered.
        if (envelope.ProcessId != Session.ProcessId || envelope.AccountEpoch != Session.AccountEpoch)
        {
            await WriteErrorAsync(context, 409, HostControlErrorCode.StaleEpoch).ConfigureAwait(false);
            return;
        }
        // If the session refuses the request id, the answer is 400 and nothing needs completing.
        // After a successful registration the inner finally always calls CompleteRequest.
        if (!Session.TryRegisterRequest(envelope.RequestId, out var requestCancellation))
        {
            await WriteErrorAsync(context, 400, HostControlErrorCode.BadRequest).ConfigureAwait(false);
            return;
        }
        try
        {
        // Cancelling the request through the session, or the call token firing, both stop the body
        // read and the handler.
        using var binaryCancellation = CancellationTokenSource.CreateLinkedTokenSource(call.Token,
            requestCancellation);
        using var requestBody = new MemoryStream();
        var buffer = new byte[81_920];
        int count;
        while ((count = await request.Body.ReadAsync(buffer, binaryCancellation.Token).ConfigureAwait(false)) > 0)
        {
            // The limit is checked before each chunk is appended, so the buffered body never
            // exceeds 50,065,536 bytes.
            if (requestBody.Length + count > 50_065_536)
            {
                Close(context, 413);
                return;
            }
            requestBody.Write(buffer, 0, count);
        }
        var method = envelope.Payload.GetProperty("method").GetString();
        // A GET with an empty body is passed on as null. Any other method gets a byte array, even
        // an empty one.
        var body = method == "GET" && requestBody.Length is 0 ? null : requestBody.ToArray();
        using var probeCancellation = new CancellationTokenSource();
        // The probe starts before the handler. It writes the 200 status and pulses, and cancels
        // binaryCancellation if the client connection fails.
        var probe = ProbeBinaryConnectionAsync(context.Response, binaryCancellation, probeCancellation.Token);
        HostControlResponse? response;
        // The handler's exception is held until the probe has been stopped and awaited, then
        // rethrown with its original stack trace. This way no probe write overlaps the response
        // writes below.
        object? exception = null;
        try { response = await Session.HandleBinaryHttpAsync(envelope, body, binaryCancellation.Token).ConfigureAwait(false); }
        catch (Exception failure) { exception = failure; response = null; }
        probeCancellation.Cancel();
        await probe.ConfigureAwait(false);
        if (exception is Exception handlerException)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(handlerException).Throw();
        // A lost connection or the 120 s limit surfaces here as OperationCanceledException, which
        // HandleAsync turns into an abort.
        binaryCancellation.Token.ThrowIfCancellationRequested();
        // The launch is checked again after the handler. Headers are already sent, so a status can
        // no longer be set and the connection is aborted.
        if (_launch is not null && !Session.IsCurrentLaunch(_launch))
        {
            context.Abort();
            return;
        }
        var responseBody = Array.Empty<byte>();
        // The raw body is taken out of the payload. The envelope carries only status and headers,
        // and the bytes follow it unencoded.
        if (response!.Payload is HostControlHttpBinaryPayload binary)
        {
            responseBody = binary.Body;
            response = response with { Payload = new { binary.Status, binary.Headers } };
        }
        var envelopeOut = JsonSerializer.SerializeToUtf8Bytes(response, HostControlProtocol.JsonOptions);
        // The response has usually started by now because of the probe pulses, and in that case
        // Close aborts the connection instead of sending 500.
        if (envelopeOut.Length > 65_536)
        {
            Close(context, 500);
            return;
        }
        // The envelope is at most 65,536 bytes, so the prefix's first byte is always zero and
        // never the pulse byte 0x20.
        BinaryPrimitives.WriteInt32BigEndian(lengthBytes, envelopeOut.Length);
        await context.Response.Body.WriteAsync(lengthBytes, binaryCancellation.Token).ConfigureAwait(false);
        await context.Response.Body.WriteAsync(envelopeOut, binaryCancellation.Token).ConfigureAwait(false);
        await context.Response.Body.WriteAsync(responseBody, binaryCancellation.Token).ConfigureAwait(false);
        }
        finally { Session.CompleteRequest(envelope.RequestId, requestCancellation); }
        }
        finally { Volatile.Write(ref _binaryHttpActive, 0); }
    }

    /// <summary>
    /// Unlike ProbeConnectionAsync, this writes a pulse before its first delay, then repeats every
    /// 250 ms until stop is cancelled.
    /// </summary>
    private static async Task ProbeBinaryConnectionAsync(HttpResponse response,
        CancellationTokenSource call, CancellationToken stop)
    {
        response.StatusCode = 200;
        response.ContentType = "application/octet-stream";
        response.Headers["Cache-Control"] = "no-store";
        byte[] pulse = [(byte)' '];
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await response.Body.WriteAsync(pulse, stop).ConfigureAwait(false);
                await response.Body.FlushAsync(stop).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromMilliseconds(250), stop).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or InvalidOperationException) { call.Cancel(); }
    }

    private bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        // Everything after "Bearer " is taken as the token, with no trimming, so extra spaces make
        // the lengths differ.
        var actual = Encoding.ASCII.GetBytes(header[7..]);
        // The length check runs first. The byte comparison then takes the same time wherever the
        // first mismatch is.
        return actual.Length == Token.Length
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, _tokenBytes);
    }

    private async Task CallAsync(HttpContext context)
    {
        using var call = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, context.RequestAborted);
        // A call may take at most 15 s in total, including reading the body.
        call.CancelAfter(TimeSpan.FromSeconds(15));
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var request = context.Request;
        if (request.ContentLength is > HostControlProtocol.MaxEnvelopeBytes)
        {
            Close(context, 413);
            return;
        }

        // The buffer is one byte larger than the limit, so a body that goes over it is seen as
        // count passing MaxEnvelopeBytes.
        var bytes = new byte[HostControlProtocol.MaxEnvelopeBytes + 1];
        var count = 0;
        try
        {
            while (true)
            {
                var read = await request.Body.ReadAsync(bytes.AsMemory(count), call.Token).ConfigureAwait(false);
                // Reading stops at end of body, or once more than 5 s have passed since the call
                // began; in the second case whatever arrived is parsed.
                if (read == 0 || stopwatch.Elapsed > TimeSpan.FromSeconds(5)) break;
                count += read;
                if (count > HostControlProtocol.MaxEnvelopeBytes)
                {
                    Close(context, 413);
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (stopwatch.Elapsed > TimeSpan.FromSeconds(5))
        {
            await WriteErrorAsync(context, 400, HostControlErrorCode.Timeout).ConfigureAwait(false);
            return;
        }

        if (!HostControlProtocol.TryParseRequest(bytes.AsSpan(0, count),
            out var envelope, out var error))
        {
            await WriteErrorAsync(context, 400, error).ConfigureAwait(false);
            return;
        }
        if (envelope.ProcessId != Session.ProcessId || envelope.AccountEpoch != Session.AccountEpoch)
        {
            await WriteErrorAsync(context, 409, HostControlErrorCode.StaleEpoch).ConfigureAwait(false);
            return;
        }
        if (!Session.TryRegisterRequest(envelope.RequestId, out var requestCancellation))
        {
            await WriteErrorAsync(context, 400, HostControlErrorCode.BadRequest).ConfigureAwait(false);
            return;
        }
        try
        {
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(call.Token, requestCancellation);
        // The probe receives the call's token source so that a failed pulse write cancels the
        // whole call, not just the operation.
        var probe = ProbeConnectionAsync(context.Response, call, operationCancellation.Token);
        HostControlResponse response;
        // The finally both stops the probe and cancels the operation's token, then waits for the
        // probe so its writes finish before the JSON body is written.
        try { response = await Session.HandleAsync(envelope, operationCancellation.Token).ConfigureAwait(false); }
        finally
        {
            operationCancellation.Cancel();
            await probe.ConfigureAwait(false);
        }
        // If the client left, the 15 s limit passed, or the endpoint is stopping, nothing more is
        // written.
        call.Token.ThrowIfCancellationRequested();
        // When a pulse has already been sent, headers went out as 200 and streaming mode skips
        // them. The leading spaces are JSON whitespace and the error shows only in the body. When
        // no pulse was sent, the mapped status and Content-Length apply.
        await WriteJsonAsync(context.Response, Status(response.Error?.Code ?? ""), response, call.Token,
            context.Response.HasStarted).ConfigureAwait(false);
        }
        finally { Session.CompleteRequest(envelope.RequestId, requestCancellation); }
    }

    /// <summary>
    /// The status and content type are set up front, but a pulse goes out only after 250 ms, so a
    /// handler that finishes sooner leaves the response unstarted.
    /// </summary>
    private static async Task ProbeConnectionAsync(HttpResponse response, CancellationTokenSource call,
        CancellationToken stop)
    {
        response.StatusCode = 200;
        response.ContentType = "application/json; charset=utf-8";
        byte[] pulse = [(byte)' '];
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250), stop).ConfigureAwait(false);
                await response.Body.WriteAsync(pulse, stop).ConfigureAwait(false);
                await response.Body.FlushAsync(stop).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            call.Cancel();
        }
    }

    private async Task EventsAsync(HttpContext context)
    {
        // The counter is incremented before the check and undone on rejection, so a fifth
        // concurrent stream gets 503 Unavailable.
        if (Interlocked.Increment(ref _sseConnections) > 4)
        {
            Interlocked.Decrement(ref _sseConnections);
            await WriteErrorAsync(context, 503, HostControlErrorCode.Unavailable).ConfigureAwait(false);
            return;
        }
        try { await ServeEventsAsync(context).ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref _sseConnections); }
    }

    private async Task ServeEventsAsync(HttpContext context)
    {
        long? last = null;
        // A Last-Event-ID header must be a non-negative integer, or the request gets 400; without
        // the header last stays null.
        if (context.Request.Headers.TryGetValue("Last-Event-ID", out var raw))
        {
            if (!long.TryParse(raw.ToString(), out var seq) || seq < 0)
            {
                Close(context, 400);
                return;
            }
            last = seq;
        }
        var response = context.Response;
        response.StatusCode = 200;
        response.ContentType = "text/event-stream; charset=utf-8";
        response.Headers["Cache-Control"] = "no-store";
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, context.RequestAborted);
        try
        {
            await WriteEventsAsync(Session, response.Body, last, connection.Token,
                _sseWriteTimeout).ConfigureAwait(false);
        }
        catch (HostControlCapacityException)
        {
            // The session reported no capacity for another subscriber, so the stream is refused
            // with 503.
            await WriteErrorAsync(context, 503, HostControlErrorCode.Unavailable).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Each stalled write is counted in SseWriteTimeoutCount, and the connection is dropped
            // without a response.
            Interlocked.Increment(ref _sseWriteTimeoutCount);
            connection.Cancel();
            context.Abort();
        }
        catch
        {
            // Other failures also drop the connection, then rethrow. HandleAsync absorbs the I/O
            // and cancellation kinds.
            connection.Cancel();
            context.Abort();
            throw;
        }
    }

    internal static async Task WriteEventsAsync(
        HostControlSession session,
        Stream output,
        long? lastEventId,
        CancellationToken connectionToken,
        TimeSpan? writeTimeout = null)
    {
        // Subscribing with the last seen id lets the session resume the stream after it; null
        // starts without one.
        using var stream = session.Subscribe(lastEventId);
        // The ": connected" comment frame is sent first; SSE clients ignore lines that begin with
        // a colon.
        await WriteSseFrameAsync(output, ConnectedFrame, connectionToken, writeTimeout).ConfigureAwait(false);
        while (!connectionToken.IsCancellationRequested)
        {
            // Queued events are drained without waiting, and each is flushed as its own frame.
            if (stream.Reader.TryRead(out var item))
            {
                await WriteSseFrameAsync(output, FormatEventFrame(item), connectionToken,
                    writeTimeout).ConfigureAwait(false);
                continue;
            }

            using var heartbeat = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
            // An idle stream waits up to 15 s and then sends a ": ping" comment frame, so a quiet
            // connection gets a ping about every 15 s.
            heartbeat.CancelAfter(TimeSpan.FromSeconds(15));
            bool readable;
            try
            {
                readable = await stream.Reader.WaitToReadAsync(heartbeat.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!connectionToken.IsCancellationRequested)
            {
                await WriteSseFrameAsync(output, PingFrame, connectionToken,
                    writeTimeout).ConfigureAwait(false);
                continue;
            }
            // False means the session completed the stream, which ends the loop normally.
            if (!readable) break;
        }
    }

    internal const string ConnectedFrame = ": connected\n\n";
    internal const string PingFrame = ": ping\n\n";

    internal static string FormatEventFrame(HostControlEvent item)
    {
        var payload = JsonSerializer.Serialize(item, HostControlProtocol.JsonOptions);
        // An event with Seq 7 becomes "id: 7\ndata: {json}\n\n". The id is what a reconnecting
        // client returns in Last-Event-ID.
        return $"id: {item.Seq}\ndata: {payload}\n\n";
    }

    private static async Task WriteSseFrameAsync(Stream output, string frame,
        CancellationToken connectionToken, TimeSpan? writeTimeout)
    {
        var bytes = Encoding.UTF8.GetBytes(frame);
        // The write and the flush each get their own timeout, so a frame may take up to twice the
        // limit.
        await BoundSseWriteAsync(output.WriteAsync(bytes, connectionToken).AsTask(), connectionToken,
            writeTimeout).ConfigureAwait(false);
        await BoundSseWriteAsync(output.FlushAsync(connectionToken), connectionToken,
            writeTimeout).ConfigureAwait(false);
    }

    private static async Task BoundSseWriteAsync(Task write, CancellationToken connectionToken,
        TimeSpan? timeout)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
        var timer = Task.Delay(timeout ?? TimeSpan.FromSeconds(10), deadline.Token);
        try
        {
            // The write is raced against a timer; a timer cancelled through the connection token
            // also wins the race, and the check below handles it.
            if (await Task.WhenAny(write, timer).ConfigureAwait(false) == write)
            {
                await write.ConfigureAwait(false);
                return;
            }
            // The abandoned write keeps running. This continuation observes any later fault so it
            // does not go unobserved.
            _ = write.ContinueWith(task => task.Exception, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // Connection cancellation is reported as OperationCanceledException. Only a real stall
            // becomes a TimeoutException.
            connectionToken.ThrowIfCancellationRequested();
            throw new TimeoutException("Host control SSE write timed out.");
        }
        finally { deadline.Cancel(); }
    }

    /// <summary>
    /// Error responses carry empty ids, revision 0 and no payload, and the code string is passed
    /// twice into the error record.
    /// </summary>
    private static Task WriteErrorAsync(HttpContext context, int status, HostControlErrorCode code)
        => WriteJsonAsync(context.Response, status, new HostControlResponse(
            "galvaria.host-control.v1", string.Empty, 0, string.Empty, false, null, null,
            new(HostControlProtocol.Code(code), HostControlProtocol.Code(code), null)));

    /// <summary>
    /// Maps session error codes to HTTP statuses. The nonstandard 499 is used for "cancelled", and
    /// any unlisted code becomes 400.
    /// </summary>
    private static int Status(string code) => code switch
    {
        "stale_epoch" or "stale_revision" or "conflict" => 409,
        "denied" => 403,
        "not_found" => 404,
        "unsupported" => 501,
        "too_large" => 413,
        "timeout" => 408,
        "cancelled" => 499,
        "unavailable" => 503,
        "auth_unavailable" => 401,
        _ => 400,
    };

    private static async Task WriteJsonAsync(HttpResponse response, int status, object body,
        CancellationToken cancellationToken = default, bool streaming = false)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, HostControlProtocol.JsonOptions);
        // A streaming response has already sent its headers, so only the body bytes are written.
        if (!streaming)
        {
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength = bytes.Length;
        }
        await response.Body.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    private static void Close(HttpContext context, int status)
    {
        // After headers are sent a status can no longer be set, so the connection is aborted
        // instead.
        if (context.Response.HasStarted)
        {
            context.Abort();
            return;
        }
        context.Response.StatusCode = status;
        context.Response.ContentLength = 0;
    }

    private readonly LoopbackHttpServer _listener;
    /// <summary>
    /// Guards _activeCount and _disposeTask.
    /// </summary>
    private readonly System.Threading.Lock _sync = new();
    private int _activeCount;
    private readonly byte[] _tokenBytes;
    private readonly TimeSpan _sseWriteTimeout;
    /// <summary>
    /// Cancelled first during disposal and linked into every request's token, so all handlers see
    /// the stop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private int _sseWriteTimeoutCount;
    private Task? _disposeTask;
    private readonly HostControlLaunchIdentity? _launch;
    private readonly HostControlControlledCsvBootstrap? _controlledCsvBootstrap;

    public ValueTask DisposeAsync()
    {
        // The lock ensures DisposeCoreAsync starts only once; repeated or concurrent calls get the
        // same task.
        lock (_sync) return new(_disposeTask ??= DisposeCoreAsync());
    }

    /// <summary>
    /// Await the already-started close. <see cref="DisposeAsync"/> cannot join
    /// an operation started only when its first task is awaited.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        // Cancelling before the listener is disposed turns away new requests with 503 and cancels
        // those in flight.
        _stop.Cancel();
        try { await _listener.DisposeAsync().ConfigureAwait(false); }
        finally { _stop.Dispose(); }
    }
}
