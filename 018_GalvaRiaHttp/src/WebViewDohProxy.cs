/*
 * Runs a loopback HTTP/1.1 proxy for WebView. It checks an optional Basic Proxy-Authorization
 * credential and accepts either a CONNECT authority or an absolute http/ws URI. It then dials the
 * target and relays bytes in both directions. The accept loop hands each client to HandleAsync,
 * which waits for a semaphore slot, reads the headers one byte at a time, picks a route, and pumps
 * data until one side ends, the idle watcher fires or the proxy is disposed. A route is one of
 * three: a public-destination policy, DoH-resolved addresses tried one by one, or the user's
 * normal proxy with system DNS. The lifetime token, the connection table and the slot semaphore
 * are shared by all handlers; Dispose cancels the lifetime, and FinishAsync waits for the accept
 * loop and the remaining handlers before disposing it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Http.Proxy;
using GalvaRia.Logging;
using Jalsavan.DomainResolver;

namespace GalvaRia.Http;

/// <summary>
/// A loopback-only HTTP/1.1 proxy for WebView. CONNECT tunnels are relayed as opaque streams.
/// <para/>
/// The proxy is a listener with a bounded, disposable connection supervisor. For CONNECT, the
/// proxy deliberately does not impose a total transfer timeout or a TLS idle timeout: a browser
/// may keep a tunnel idle for hours and stream video over it afterwards. Per-connect attempts,
/// header deadlines, queue admission, and disposal keep the lifetime defined.
/// </summary>
public sealed partial class WebViewDohProxy : IDisposable
{
    /// <summary>
    /// Authentication is on only when the OS reports macOS version 26 or later. Elsewhere the
    /// public-destination factory passes no token, so _authorization stays null and no credential
    /// check runs.
    /// </summary>
    public static bool IsWebViewAuthenticationEnabled =>
        OperatingSystem.IsMacOSVersionAtLeast(26);
    /// <summary>
    /// 32 random bytes from the cryptographic generator become a 64-character lowercase hex string.
    /// </summary>
    public static string CreateAccessToken() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    /// <summary>
    /// Together with the queue limit this caps tracked connections at 256 + 256 = 512 by default.
    /// The accept loop closes any further client at once.
    /// </summary>
    public const int DefaultMaxActiveConnections = 256;
    /// <summary>
    /// The constructor uses this constant for both the queue limit and the listener backlog,
    /// whatever maxActiveConnections is.
    /// </summary>
    public const int DefaultMaxQueuedConnections = 256;
    /// <summary>
    /// The user name expected in the Basic credential; the constructor builds the same "hdp:"
    /// prefix directly.
    /// </summary>
    public const string AccessUser = "hdp";
    /// <summary>
    /// How long a client may wait for a free slot before it gets a 503.
    /// </summary>
    public static readonly TimeSpan DefaultQueueTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// The idle watcher closes a relay to a non-loopback target once neither direction has moved
    /// data for this long.
    /// </summary>
    public static readonly TimeSpan DefaultRelayIdleTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Created once when the type is initialized, so every proxy built by the public factory on an
    /// authenticated OS expects the same token.
    /// </summary>
    public static string WebViewAccessToken { get; } = CreateAccessToken();
    /// <summary>
    /// HttpProxy is set only when a plain HTTP request goes through the user's HTTP proxy.
    /// HandleAsync then writes an absolute-form request line and may add Proxy-Authorization.
    /// </summary>
    private sealed record UpstreamConnection(TcpClient Client, ProxySettings? HttpProxy = null);

    public int Port { get; }
    /// <summary>
    /// Becomes false once Dispose sets _disposed, or once the accept loop ends, for example after a
    /// listener failure has been logged.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref _disposed) == 0 && !_acceptLoop.IsCompleted;

    /// <summary>Creates a loopback proxy restricted to connections to public IP addresses.</summary>
    public static WebViewDohProxy CreatePublicDestinationProxy(
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
        => CreatePublicDestinationProxy(
            resolve is null ? WebViewPublicDestination.Default : new WebViewPublicDestination(
                resolve), connect: null);

    /// <summary>Creates a public-destination proxy with the given destination policy and optional connector.</summary>
    internal static WebViewDohProxy CreatePublicDestinationProxy(WebViewPublicDestination destination,
        Func<IPAddress, int, CancellationToken, Task<TcpClient>>? connect = null)
    {
        // A predicate that returns false for every host keeps the DoH route off for this proxy.
        Func<string, bool> noDohHosts = _ => false;
        // The nulls select the default resolver, an empty user-proxy supplier, no host filter, and
        // the default queue and idle timeouts.
        return new WebViewDohProxy(noDohHosts, null, null,
            IsWebViewAuthenticationEnabled ? WebViewAccessToken : null, null,
            DefaultMaxActiveConnections, null, null, null, destination, connect);
    }

    /// <summary>Returns whether the target resolves to at least one public address.</summary>
    public static async Task<bool> IsPublicDestinationAsync(Uri target, CancellationToken token)
        => (await WebViewPublicDestination.Default.ResolveAsync(target, token).ConfigureAwait(false))
            .Length > 0;

    /// <summary>
    /// Builds the DoH-routing mode. With no public-destination policy set, every request is dialed
    /// through ConnectAsync.
    /// </summary>
    public WebViewDohProxy(Func<string, bool> useDoh,
        Func<string, ushort, bool, CancellationToken, Task<DnsDohSdk.DnsDohAnswer>>? resolve = null,
        Func<ProxySettings>? normalProxy = null, string? accessToken = null,
        Func<string, bool>? allowedHost = null, int maxActiveConnections = DefaultMaxActiveConnections,
        TimeSpan? queueTimeout = null, TimeSpan? relayIdleTimeout = null,
        TimeSpan? idleCheckInterval = null)
        : this(useDoh, resolve, normalProxy, accessToken, allowedHost, maxActiveConnections,
            queueTimeout, relayIdleTimeout, idleCheckInterval, publicDestination: null, publicConnect: null)
    {
    }

    /// <summary>
    /// The listener must be started before Port can be read, and the accept loop must start only
    /// after every field is assigned.
    /// </summary>
    private WebViewDohProxy(Func<string, bool> useDoh,
        Func<string, ushort, bool, CancellationToken, Task<DnsDohSdk.DnsDohAnswer>>? resolve,
        Func<ProxySettings>? normalProxy, string? accessToken, Func<string, bool>? allowedHost,
        int maxActiveConnections, TimeSpan? queueTimeout, TimeSpan? relayIdleTimeout,
        TimeSpan? idleCheckInterval, WebViewPublicDestination? publicDestination,
        Func<IPAddress, int, CancellationToken, Task<TcpClient>>? publicConnect)
    {
        // At least one slot is required. A semaphore with zero slots would leave every client
        // queued until its timeout.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxActiveConnections, 1);
        _maxActive = maxActiveConnections;
        _maxQueued = DefaultMaxQueuedConnections;
        // The initial and maximum counts are equal, so CurrentCount is the number of free slots
        // and ActiveCount is the maximum minus that.
        _slots = new SemaphoreSlim(maxActiveConnections, maxActiveConnections);
        _queueTimeout = queueTimeout ?? DefaultQueueTimeout;
        _relayIdleTimeout = relayIdleTimeout ?? DefaultRelayIdleTimeout;
        // With the defaults, a quiet tunnel is closed between 10 minutes and 10 minutes 30 seconds
        // after its last I/O, because idleness is only checked every 30 seconds.
        _idleCheckInterval = idleCheckInterval ?? TimeSpan.FromSeconds(30);
        _useDoh = useDoh;
        // Without a supplier, an empty ProxySettings is passed to SystemProxyResolver for each
        // request.
        _normalProxy = normalProxy ?? (() => new ProxySettings());
        // Precomputes the exact header value that incoming credentials are compared against. For
        // token "ab" it is "Basic aGRwOmFi".
        _authorization = accessToken is null
            ? null
            : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("hdp:" + accessToken));
        _allowedHost = allowedHost;
        _publicDestination = publicDestination;
        _publicConnect = publicConnect;
        // By default, the systemOnly flag chooses between the system-only resolution path and the
        // DoH-first path of the integration.
        _resolve = resolve ?? ((host, type, systemOnly, token) =>
            systemOnly ? DohDnsIntegration.ResolveSystemAsync(host, type, token)
            : DohDnsIntegration.ResolveAsync(host, type, token));
        _listener.Start(DefaultMaxQueuedConnections);
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The logged budgets match the 20-second header/connect limit in HandleAsync and the
        // 1.5-second limit per candidate in ConnectAddressAsync.
        LogHelper.Quote.LogInfo($"[WebView.DoH] event=proxy.started listen=127.0.0.1 proxyPort={Port} maxConnections={_maxActive} maxQueued={_maxQueued} queueTimeoutMs={(long)_queueTimeout.TotalMilliseconds} idleTimeoutMs={(long)_relayIdleTimeout.TotalMilliseconds} connectBudgetMs=20000 candidateBudgetMs=1500");
        // Started last so the loop only ever sees initialized fields. IsRunning and FinishAsync
        // both observe this task.
        _acceptLoop = AcceptAsync();
    }

    private readonly Func<string, bool> _useDoh;
    /// <summary>
    /// Takes the host, the DNS record type (ConnectAsync passes 1 and 28), the systemOnly flag and
    /// a token.
    /// </summary>
    private readonly Func<string, ushort, bool, CancellationToken, Task<DnsDohSdk.DnsDohAnswer>> _resolve;
    private readonly Func<ProxySettings> _normalProxy;
    private readonly string? _authorization;
    private readonly Func<string, bool>? _allowedHost;
    /// <summary>
    /// When set, this policy replaces the whole ConnectAsync route: resolution, filtering and
    /// dialing go through it.
    /// </summary>
    private readonly WebViewPublicDestination? _publicDestination;
    /// <summary>
    /// Used only in policy mode, in place of ConnectAddressAsync.
    /// </summary>
    private readonly Func<IPAddress, int, CancellationToken, Task<TcpClient>>? _publicConnect;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Parent of every session token. Cancelling it in Dispose stops the accept loop and every
    /// relay.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Handler tasks keyed by connection id. The table includes handlers still waiting for a slot,
    /// so Count minus ActiveCount is the queued number logged everywhere.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _connections = new();
    private readonly SemaphoreSlim _slots;
    private readonly int _maxActive, _maxQueued;
    private readonly TimeSpan _queueTimeout, _relayIdleTimeout, _idleCheckInterval;
    /// <summary>
    /// Incremented atomically, so connection ids in the logs are unique and increasing.
    /// </summary>
    private long _nextConnection;
    /// <summary>
    /// Per-direction relay state written by PumpAsync and read without locks by the idle watcher
    /// and by the outcome and log code in HandleAsync.
    /// </summary>
    private sealed class RelayProgress
    {
        /// <summary>
        /// LastIo is a Stopwatch timestamp. Bytes counts only data already written to the
        /// destination.
        /// </summary>
        public long Bytes, LastIo;
        public Exception? Error;
        /// <summary>
        /// End moves from not_started to eof, cancelled or faulted. Operation shows what the pump
        /// was doing when it stopped.
        /// </summary>
        public string Operation = "none", End = "not_started";
    }
    private readonly Task _acceptLoop;
    /// <summary>
    /// 0 while running and 1 after Dispose; it is switched with Interlocked so Dispose runs once.
    /// </summary>
    private int _disposed;
    private int ActiveCount => _maxActive - _slots.CurrentCount;

    private async Task AcceptAsync()
    {
        try
        {
            // The loop runs until the lifetime is cancelled. Cancellation normally surfaces as an
            // exception from the accept call, which is filtered below.
            while (!_lifetime.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_lifetime.Token).ConfigureAwait(false);
                // The limit counts slot holders and waiters alike. With the defaults, connection
                // 513 is closed without any HTTP reply.
                if (_connections.Count >= _maxActive + _maxQueued)
                {
                    LogHelper.Quote.LogWarn($"[WebView.DoH] event=connection.rejected proxyPort={Port} reason=capacity active={ActiveCount} queued={_connections.Count - ActiveCount}");
                    client.Dispose();
                    continue;
                }
                // The id is taken before the handler starts, so Trace lines and the table share
                // it.
                var id = Interlocked.Increment(ref _nextConnection);
                var handler = HandleAsync(client, id);
                // The handler is added before the continuation is attached. Even a handler that
                // has already finished is added first and removed afterwards.
                _connections[id] = handler;
                // The continuation runs synchronously on completion, so a finished handler leaves
                // the capacity count promptly.
                _ = handler.ContinueWith(_ => _connections.TryRemove(id, out _),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (SocketException) when (_lifetime.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { LogHelper.Quote.LogError($"[WebView.DoH] event=proxy.listener_failed proxyPort={Port} error={ex.GetType().Name}"); }
    }

    /// <summary>
    /// Moves through stages (queue_wait, request_header, resolve_connect, connect_reply or
    /// http_forward, relay). The stage reached and the pump progress decide the outcome that is
    /// logged.
    /// </summary>
    private async Task HandleAsync(TcpClient client, long id)
    {
        // The session source is disposed before the client. The session is cancelled either by the
        // lifetime or by the relay logic to stop both pumps.
        using (client)
        using (var session = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token))
        {
            var downstream = client.GetStream();
            // connected marks that response bytes may already have gone to the client, so a later
            // failure must not write a 502 after them.
            var connected = false;
            var started = Stopwatch.GetTimestamp();
            var stage = "queue_wait";
            var outcome = "completed";
            var slotHeld = false;
            RelayProgress uploadProgress = new(), downloadProgress = new();
            var idleClosed = false;
            var host = "none";
            var targetPort = 0;
            var relayStarted = 0L;
            try
            {
                // No proxy-level whole-session deadline is set here. CONNECT tunnels can remain
                // idle and then transfer large content; timing out the relay itself breaks that.
                // We keep deadlines on socket/DNS connect attempts and on reading HTTP headers.
                if (!_slots.Wait(0))
                {
                    // Logged only when no slot was free immediately.
                    LogHelper.Quote.LogInfo($"{Trace(id)} event=connection.queued active={ActiveCount} queued={_connections.Count - ActiveCount} queueTimeoutMs={(long)_queueTimeout.TotalMilliseconds}");
                    // Returns false after the queue timeout. If the session is cancelled first
                    // (Dispose), it throws instead and the outcome becomes proxy_stopped.
                    if (!await _slots.WaitAsync(_queueTimeout, session.Token).ConfigureAwait(false))
                    {
                        outcome = "capacity_timeout";
                        LogHelper.Quote.LogWarn($"{Trace(id)} event=connection.rejected reason=capacity_timeout active={ActiveCount} queued={_connections.Count - ActiveCount} waitMs={(long)_queueTimeout.TotalMilliseconds}");
                        try
                        {
                            // One second is allowed for the 503, so a client that does not read
                            // cannot hold the handler. Write errors are ignored.
                            using var errorBudget = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                            await downstream.WriteAsync("HTTP/1.1 503 Service Unavailable\r\nRetry-After: 1\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), errorBudget.Token).ConfigureAwait(false);
                        }
                        catch (Exception) { }
                        // Returning before slotHeld is set keeps the finally block from releasing
                        // a slot that was never taken.
                        return;
                    }
                }
                // Set right after the slot is acquired, so the finally block releases it exactly
                // once.
                slotHeld = true;
                stage = "request_header";
                // These 20 seconds cover header reading, the 407/403 replies, DNS, connecting and
                // the first write. The relay itself uses only the session token.
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
                budget.CancelAfter(TimeSpan.FromSeconds(20));
                // The header ends with CRLF CRLF, so the split leaves empty trailing entries,
                // which later filters skip.
                var lines = (await ReadHeaderAsync(downstream, budget.Token).ConfigureAwait(false))
                    .Split("\r\n");
                if (_authorization is not null)
                {
                    // The first Proxy-Authorization line is used; when it is missing the
                    // credential is the empty string and fails the comparison.
                    var received = lines.FirstOrDefault(line =>
                        line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase));
                    // Takes everything after the first colon, trimmed. For example,
                    // "Proxy-Authorization: Basic xyz" gives "Basic xyz".
                    var credential = received is null ? "" : received[(received.IndexOf(':') + 1)..].Trim();
                    // Returns false when the lengths differ. For equal lengths, the time taken
                    // does not depend on where the bytes differ.
                    if (!CryptographicOperations.FixedTimeEquals(
                            Encoding.UTF8.GetBytes(credential), Encoding.UTF8.GetBytes(_authorization)))
                    {
                        // Sends the challenge and then returns, closing the connection; the client
                        // must reconnect with credentials.
                        await downstream.WriteAsync(
                            "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"hdp\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), budget.Token).ConfigureAwait(false);
                        return;
                    }
                }
                // The request line must have exactly three space-separated parts and an HTTP/1.1
                // or HTTP/1.0 version; anything else ends in a 502.
                var request = lines[0].Split(' ');
                if (request.Length != 3 || request[2] is not ("HTTP/1.1" or "HTTP/1.0"))
                    throw new InvalidDataException("Invalid proxy request line");
                var tunnel = request[0] == "CONNECT";
                Uri target;
                if (tunnel)
                {
                    if (!Uri.TryCreate("http://" + request[1], UriKind.Absolute, out target!)
                        || target.UserInfo.Length != 0 || target.AbsolutePath != "/"
                        || target.Query.Length != 0 || target.Fragment.Length != 0)
                        throw new InvalidDataException("Invalid CONNECT authority");
                }
                else if (!Uri.TryCreate(request[1], UriKind.Absolute, out target!)
                    || target.Scheme is not ("http" or "ws") || target.UserInfo.Length != 0)
                    throw new InvalidDataException("Only HTTP and CONNECT are supported");
                // host and targetPort are captured early so failure and close logs can report
                // them.
                host = target.IdnHost;
                targetPort = target.Port;
                // The host filter runs before any DNS lookup; a rejected host throws and the
                // client gets a 502.
                if (_allowedHost is not null && !_allowedHost(host))
                    throw new InvalidDataException("Target outside active HDP emergency policy");
                stage = "resolve_connect";
                LogHelper.Quote.LogDebug($"{Trace(id)} event=connection.request host={host} targetPort={target.Port} kind={(tunnel ? "CONNECT" : "HTTP")}");
                UpstreamConnection upstreamConnection;
                // Policy mode resolves the target and dials only the addresses the policy accepts;
                // an empty result gets a 403.
                if (_publicDestination is { } publicDestination)
                {
                    var addresses = await publicDestination.ResolveAsync(target, budget.Token)
                        .ConfigureAwait(false);
                    if (addresses.Length == 0)
                    {
                        LogHelper.Quote.LogInfo(Trace(id) + " event=connection.rejected reason=non_public_destination");
                        await downstream.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), budget.Token).ConfigureAwait(false);
                        return;
                    }
                    // No user proxy is involved here, so HttpProxy stays null and a forwarded HTTP
                    // request uses origin form.
                    upstreamConnection = new(await ConnectCandidatesAsync(id, host, target.Port, addresses,
                        "public", budget.Token, publicDestination).ConfigureAwait(false));
                }
                else
                    upstreamConnection = await ConnectAsync(id, target, tunnel, budget.Token).ConfigureAwait(false);
                // The upstream client is disposed when the try block ends, which happens before
                // the downstream client is disposed.
                using var upstream = upstreamConnection.Client;
                var usingHttpProxy = upstreamConnection.HttpProxy is not null;
                var remote = upstream.GetStream();
                stage = tunnel ? "connect_reply" : "http_forward";
                if (tunnel)
                {
                    // Set before the 200 is written, so a failure while writing it does not add a
                    // 502 after partial output.
                    connected = true;
                    // Nothing follows the 200; the WebView then runs its own TLS through the
                    // opaque tunnel.
                    await downstream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8
                        .ToArray(), budget.Token).ConfigureAwait(false);
                }
                else
                {
                    var origin = usingHttpProxy
                        ? new UriBuilder(target) { Scheme = "http", Port = target.Port, Fragment = string.Empty }.Uri.AbsoluteUri
                        : target.PathAndQuery;
                    var builder = $"{request[0]} {origin} {request[2]}\r\n";
                    // A GET with "Upgrade: websocket" keeps the connection upgradeable; line[8..]
                    // skips the eight characters of "Upgrade:".
                    var websocket = request[0] == "GET" && lines.Any(line =>
                        line.StartsWith("Upgrade:", StringComparison.OrdinalIgnoreCase) &&
                        line[8..].Trim().Equals("websocket", StringComparison.OrdinalIgnoreCase));
                    foreach (var line in lines.Skip(1).Where(line => line.Length > 0))
                    {
                        var separator = line.IndexOf(':');
                        // A line with no colon, or with an empty name, fails the request with a
                        // 502.
                        if (separator <= 0) throw new InvalidDataException("Invalid proxy header");
                        var name = line[..separator];
                        // Host, Connection and every Proxy-* header are dropped, so the client's
                        // credential for this proxy is never forwarded upstream.
                        if (!name.Equals("Host", StringComparison.OrdinalIgnoreCase)
                            && !name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                            && !name.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase))
                            builder += line + "\r\n";
                    }
                    // Host is rebuilt from the target authority. Connection: close makes the
                    // upstream end the response by closing, which ends the download pump;
                    // WebSocket requests keep Upgrade instead.
                    builder += $"Host: {target.Authority}\r\nConnection: {(websocket ? "Upgrade" : "close")}\r\n\r\n";
                    if (upstreamConnection.HttpProxy is { HasCredentials: true } upstreamHttpProxy)
                    {
                        var credential = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                            $"{upstreamHttpProxy.Username}:{upstreamHttpProxy.Password}"));
                        // builder[..^2] removes the final blank line, so the credential header
                        // goes before the terminating CRLF.
                        builder = builder[..^2] + $"Proxy-Authorization: Basic {credential}\r\n\r\n";
                    }
                    // Latin1 matches the decoding in ReadHeaderAsync, so header bytes pass through
                    // unchanged.
                    await remote.WriteAsync(Encoding.Latin1.GetBytes(builder), budget.Token).ConfigureAwait(false);
                }
                connected = true;
                stage = "relay";
                relayStarted = Stopwatch.GetTimestamp();
                // Both directions start idle timing from the moment the relay begins.
                uploadProgress.LastIo = downloadProgress.LastIo = relayStarted;
                LogHelper.Quote.LogDebug($"{Trace(id)} event=connection.relay kind={(tunnel ? "CONNECT" : "HTTP")} tlsOwner={(tunnel ? "webview" : "not_applicable")} idleTimeout=none");
                // Each pump half-closes the send side of its destination socket on EOF. Upload EOF
                // shuts upstream sending; download EOF shuts sending to the client.
                var upload = PumpAsync(downstream, remote, upstream.Client, uploadProgress, session.Token);
                var download = PumpAsync(remote, downstream, client.Client, downloadProgress, session.Token);
                // Linked to the session, so cancelling the session also stops the watcher's delay.
                using var idleStop = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
                // Loopback targets get no idle watcher and can stay quiet indefinitely.
                var idleWatch = target.IsLoopback
                    ? Task.CompletedTask
                    : Task.Run(async () =>
                    {
                        try
                        {
                            long latest;
                            do
                            {
                                // Checks once per interval and stops at the first check that finds
                                // the newest I/O older than the timeout. With 30 s and 10 min, a
                                // tunnel last active at t=0 closes at the 600 s check.
                                await Task.Delay(_idleCheckInterval, idleStop.Token).ConfigureAwait(false);
                                latest = Math.Max(uploadProgress.LastIo, downloadProgress.LastIo);
                            }
                            while (Stopwatch.GetElapsedTime(latest) < _relayIdleTimeout);
                            // Set before cancelling, so both outcome paths report idle_timeout
                            // rather than a peer close.
                            idleClosed = true;
                            LogHelper.Quote.LogInfo($"{Trace(id)} event=connection.idle_closed host={host} targetPort={targetPort} idleMs={(long)Stopwatch.GetElapsedTime(latest).TotalMilliseconds}");
                            session.Cancel();
                        }
                        catch (OperationCanceledException) { }
                    });
                // When download ends, or upload fails or is cancelled, the whole session is
                // cancelled. A clean upload EOF only half-closes, so the response can keep
                // arriving.
                await Task.WhenAny(upload, download).ConfigureAwait(false);
                if (download.IsCompleted || upload.IsFaulted || upload.IsCanceled)
                    session.Cancel();
                // WhenAll rethrows a pump failure. A pump cancelled after the other finished
                // surfaces here as OperationCanceledException and is classified in the catch
                // block.
                try { await Task.WhenAll(upload, download).ConfigureAwait(false); }
                finally
                {
                    // Cancelling here stops the watcher; awaiting it keeps it from touching the
                    // session after disposal.
                    session.Cancel();
                    await idleWatch.ConfigureAwait(false);
                }
                // Without an exception the order is: proxy stopped, then idle timeout, then peer
                // EOF.
                outcome = _lifetime.IsCancellationRequested ? "proxy_stopped"
                    : idleClosed ? "idle_timeout" : "peer_eof";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Checked in order: proxy stopped, idle timeout, then cancellation (peer_eof if
                // download reached EOF, peer_closed if the session was cancelled, otherwise
                // timeout_or_cancelled, such as the 20-second budget), then a reset during relay,
                // otherwise failed.
                var socket = FindInnerException<SocketException>(ex);
                outcome = _lifetime.IsCancellationRequested ? "proxy_stopped"
                    : idleClosed ? "idle_timeout"
                    : ex is OperationCanceledException
                        ? downloadProgress.End == "eof" ? "peer_eof"
                        : session.IsCancellationRequested ? "peer_closed" : "timeout_or_cancelled"
                    : stage == "relay" && socket?.SocketErrorCode == SocketError.ConnectionReset
                        ? "peer_reset" : "failed";
                // Normal endings skip the warning and the 502; only unexpected outcomes reach the
                // failure log.
                if (outcome is not ("proxy_stopped" or "peer_eof" or "peer_closed" or "idle_timeout"))
                {
                    // Comparing references with each pump's recorded error shows which direction
                    // raised the exception that surfaced.
                    var failureScope = ReferenceEquals(uploadProgress.Error, ex)
                        ? "webview_to_upstream" : ReferenceEquals(downloadProgress.Error, ex)
                        ? "upstream_to_webview" : "none";
                    var direction = failureScope == "webview_to_upstream" ? uploadProgress.Operation
                        : failureScope == "upstream_to_webview" ? downloadProgress.Operation : stage;
                    LogHelper.Quote.LogWarn($"{Trace(id)} event=connection.{(outcome == "peer_reset" ? "interrupted" : "failed")} host={host} targetPort={targetPort} stage={stage} failureScope={stage} direction={failureScope} operation={direction} {ErrorFields(ex)} outcome={outcome} response={(connected ? "already_started" : "502")} elapsedMs={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds} uploadBytes={uploadProgress.Bytes} downloadBytes={downloadProgress.Bytes} uploadEnd={uploadProgress.End} downloadEnd={downloadProgress.End} businessResult=unknown");
                    // The 502 is written only when no response bytes were sent before, with one
                    // second allowed and errors ignored.
                    if (!connected)
                    {
                        try
                        {
                            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                            await downstream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), budget.Token).ConfigureAwait(false);
                        }
                        catch (Exception) { }
                    }
                }
            }
            finally
            {
                // Releases only a slot this handler actually acquired.
                if (slotHeld) _slots.Release();
                // Relay and idle times are zero when the relay never started, since the timestamps
                // would be meaningless.
                var relayMs = relayStarted == 0 ? 0L
                    : (long)Stopwatch.GetElapsedTime(relayStarted).TotalMilliseconds;
                var lastIo = Math.Max(uploadProgress.LastIo, downloadProgress.LastIo);
                var idleMs = relayStarted == 0 ? 0L
                    : (long)Stopwatch.GetElapsedTime(lastIo).TotalMilliseconds;
                LogHelper.Quote.LogDebug($"{Trace(id)} event=connection.closed host={host} targetPort={targetPort} stage={stage} outcome={outcome} elapsedMs={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds} relayMs={relayMs} idleMs={idleMs} uploadBytes={uploadProgress.Bytes} downloadBytes={downloadProgress.Bytes} uploadEnd={uploadProgress.End} downloadEnd={downloadProgress.End} uploadOperation={uploadProgress.Operation} downloadOperation={downloadProgress.Operation} businessResult=unknown");
            }
        }
    }

    /// <summary>
    /// A host chosen by useDoh is dialed at the addresses the SDK resolves (A, then AAAA), through
    /// the user's proxy where one applies; when none of them connects, the SDK's system-DNS answers
    /// are tried. A host the SDK does not manage, and every other host, takes the normal route.
    /// </summary>
    private async Task<UpstreamConnection> ConnectAsync(long id, Uri target, bool tunnel, CancellationToken token)
    {
        // The IDN host is what useDoh and the resolver see.
        var host = target.IdnHost;
        // Hosts outside DoH go straight to the normal route.
        if (!_useDoh(host))
            return await ConnectNormalRouteAsync(id, target, tunnel, token).ConfigureAwait(false);
        // The user proxy is chosen once, and each DoH address is dialed through it.
        var proxy = GetNormalProxy(target, tunnel);
        LogHelper.Quote.LogDebug($"{Trace(id)} event=connection.route host={host} route=doh userProxy={proxy.Type}");
        Exception? last = null;
        // An address returned by both the DoH and the system answers is dialed only once.
        var tried = new HashSet<IPAddress>();
        // Two passes, DoH first and then system-only, each asking for A (1) and then AAAA (28): up
        // to four lookups.
        foreach (var systemOnly in new[] { false, true })
        {
            foreach (var type in new ushort[] { 1, 28 })
            {
                var answer = await ResolveWithLogAsync(id, host, type, systemOnly, token).ConfigureAwait(false);
                // not_managed in any lookup switches to the normal route at once, even after
                // earlier candidates failed.
                if (answer.Status == "not_managed")
                    return await ConnectNormalRouteAsync(id, target, tunnel, token).ConfigureAwait(false);
                foreach (var value in answer.Addresses)
                {
                    // Unparsable or repeated addresses are skipped.
                    if (!IPAddress.TryParse(value, out var address) || !tried.Add(address)) continue;
                    try
                    {
                        return new UpstreamConnection(await ConnectAddressAsync(id, host, address, target.Port,
                            answer.Source, token, proxy).ConfigureAwait(false));
                    }
                    catch (Exception ex) when (ex is SocketException or ProxyTargetConnectException) { last = ex; }
                }
            }
        }
        // Carries the last connect failure as inner exception, which ErrorFields reports; inner is
        // null if no address was ever dialed.
        throw new IOException("No reachable DoH address", last);
    }

    /// <summary>
    /// A plain HTTP request with an HTTP user proxy connects to the proxy itself and returns its
    /// settings. Every other proxied case goes through SocksProxyConnector.
    /// </summary>
    private async Task<UpstreamConnection> ConnectNormalRouteAsync(long id, Uri target, bool tunnel,
        CancellationToken token)
    {
        var settings = GetNormalProxy(target, tunnel);
        var plainHttpProxy = !tunnel && settings.Type == ProxyType.Http;
        return new UpstreamConnection(await ConnectNormalAsync(id, target.IdnHost,
            target.Port, settings, plainHttpProxy, token).ConfigureAwait(false),
            plainHttpProxy ? settings : null);
    }

    private ProxySettings GetNormalProxy(Uri target, bool tunnel)
    {
        // Loopback targets bypass any user proxy.
        if (target.IsLoopback) return new ProxySettings();
        // CONNECT targets are presented to SystemProxyResolver as https and other requests as
        // http, with the original port kept.
        var effectiveUri = new UriBuilder(target) { Scheme = tunnel ? "https" : "http", Port = target.Port }.Uri;
        return SystemProxyResolver.ResolveForUri(_normalProxy(), effectiveUri);
    }

    private async Task<TcpClient> ConnectNormalAsync(long id, string host, int port,
        ProxySettings settings, bool plainHttpProxy, CancellationToken token)
    {
        LogHelper.Quote.LogDebug($"{Trace(id)} event=connection.route host={host} route=normal userProxy={settings.Type} reason=user_network_configuration");
        // An invalid configuration throws and the client gets a 502.
        if (!settings.IsValid())
            throw new InvalidOperationException("Invalid WebView proxy configuration");
        // No proxy means system DNS with per-address attempts.
        if (settings.Type == ProxyType.None)
            return await ConnectSystemAsync(id, host, port, token).ConfigureAwait(false);
        if (!plainHttpProxy)
        {
            // The whole proxied connect gets 20000 ms, on top of the caller's token.
            var connected = await SocksProxyConnector.ConnectAsync(
                settings, host, port, 20000, token).ConfigureAwait(false);
            LogHelper.Quote.LogDebug($"{Trace(id)} event=upstream_proxy.connected userProxy={settings.Type} proxyHost={settings.Host} upstreamProxyPort={settings.Port} targetHost={host} targetPort={port}");
            return connected;
        }
        // For the plain HTTP proxy case only a TCP connection to the proxy is made; the request
        // itself, sent later, names the target.
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(settings.Host, settings.Port, token).ConfigureAwait(false);
            LogHelper.Quote.LogDebug($"{Trace(id)} event=upstream_proxy.connected userProxy={settings.Type} proxyHost={settings.Host} upstreamProxyPort={settings.Port} targetHost={host} targetPort={port}");
            return client;
        }
        catch
        {
            // The client is disposed if connecting fails, then the error is rethrown.
            client.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Times and logs each lookup so DNS delays and fallbacks show per connection.
    /// </summary>
    private async Task<DnsDohSdk.DnsDohAnswer> ResolveWithLogAsync(long id, string host,
        ushort type, bool systemOnly, CancellationToken token)
    {
        var started = Stopwatch.GetTimestamp();
        LogHelper.Quote.LogDebug($"{Trace(id)} event=dns.begin host={host} qtype={type} mode={(systemOnly ? "SystemOnly" : "Default")}");
        try
        {
            var answer = await _resolve(host, type, systemOnly, token).ConfigureAwait(false);
            LogHelper.Quote.LogDebug($"{Trace(id)} event=dns.answer host={host} qtype={type} mode={(systemOnly ? "SystemOnly" : "Default")} status={answer.Status} source={answer.Source} candidates={answer.Addresses.Count} ttlSeconds={answer.TtlSeconds} elapsedMs={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}");
            // A default-mode answer sourced from system DNS is logged as a fallback warning.
            if (!systemOnly && answer.Source == "system")
                LogHelper.Quote.LogWarn($"{Trace(id)} event=dns.fallback host={host} qtype={type} reason=sdk_selected_system_dns");
            return answer;
        }
        catch (DnsDohSdk.DohSdkException ex)
        {
            LogHelper.Quote.LogError($"{Trace(id)} event=dns.failed host={host} qtype={type} sdkCode={ex.Code} elapsedMs={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}");
            // Rethrown after logging; ConnectAsync does not catch it, so the request ends as
            // failed with the SDK code in the log.
            throw;
        }
    }

    private async Task<TcpClient> ConnectSystemAsync(long id, string host, int port, CancellationToken token)
    {
        // Resolve asynchronously and try each candidate in order.
        var started = Stopwatch.GetTimestamp();
        // Zero addresses lead straight to the IOException in ConnectCandidatesAsync.
        var addresses = await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
        LogHelper.Quote.LogDebug($"{Trace(id)} event=dns.answer host={host} mode=SystemResolver candidates={addresses.Length} elapsedMs={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}");
        return await ConnectCandidatesAsync(id, host, port, addresses, "system", token).ConfigureAwait(false);
    }
    /// <summary>
    /// Tries addresses in the order given and returns the first that connects.
    /// </summary>
    private async Task<TcpClient> ConnectCandidatesAsync(long id, string host, int port,
        IPAddress[] addresses, string source, CancellationToken token,
        WebViewPublicDestination? publicDestination = null)
    {
        Exception? last = null;
        foreach (var address in addresses)
        {
            // Addresses the policy cannot dial are skipped, even though they came back from
            // resolution.
            if (publicDestination is not null && !publicDestination.CanDial(address))
                continue;
            try
            {
                // The injected connector is used only in policy mode, and it bypasses the
                // 1.5-second limit of ConnectAddressAsync.
                return publicDestination is not null && _publicConnect is not null
                    ? await _publicConnect(address, port, token).ConfigureAwait(false)
                    : await ConnectAddressAsync(id, host, address, port, source, token).ConfigureAwait(false);
            }
            catch (SocketException ex) { last = ex; }
        }
        // Also thrown when every address was skipped, in which case the inner exception is null.
        throw new IOException("No reachable system DNS address", last);
    }
    /// <summary>
    /// Dials a single address, directly or through a proxy, within its own attempt budget.
    /// </summary>
    private async Task<TcpClient> ConnectAddressAsync(long id, string host, IPAddress address,
        int port, string source, CancellationToken token, ProxySettings? proxy = null)
    {
        var started = Stopwatch.GetTimestamp();
        LogHelper.Quote.LogDebug($"{Trace(id)} event=candidate.begin ip={address} targetPort={port} source={source}");
        TcpClient? client = null;
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each attempt gets 1500 ms, and the caller's cancellation still applies.
        attempt.CancelAfter(1500);
        try
        {
            // The literal IP string is passed so the proxy connects to this exact candidate.
            if (proxy is not null && proxy.Type != ProxyType.None)
                client = await SocksProxyConnector.ConnectAsync(proxy, address.ToString(), port,
                    1500, attempt.Token).ConfigureAwait(false);
            else
            {
                client = new TcpClient(address.AddressFamily) { NoDelay = true };
                await client.ConnectAsync(address, port, attempt.Token).ConfigureAwait(false);
            }
            LogHelper.Quote.LogInfo($"{Trace(id)} event=candidate.connected host={host} ip={address} targetPort={port} source={source} userProxy={proxy?.Type ?? ProxyType.None} elapsedMs={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}");
            return client;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            LogHelper.Quote.LogDebug($"{Trace(id)} event=candidate.failed ip={address} targetPort={port} source={source} socketError=TimedOut elapsedMs={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}");
            client?.Dispose();
            throw new SocketException((int)SocketError.TimedOut);
        }
        catch (SocketException ex)
        {
            LogHelper.Quote.LogDebug($"{Trace(id)} event=candidate.failed ip={address} targetPort={port} source={source} socketError={ex.SocketErrorCode} elapsedMs={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}");
            client?.Dispose();
            throw;
        }
        catch
        {
            client?.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Common log prefix tying each line to this proxy's port and the connection id.
    /// </summary>
    private string Trace(long id) => $"[WebView.DoH] proxyPort={Port} connection={id}";

    private static async Task<string> ReadHeaderAsync(Stream stream, CancellationToken token)
    {
        // The 32 KiB array is the header limit.
        var bytes = new byte[32 * 1024]; int count = 0;
        // One byte at a time keeps no bytes after the first empty line. A proxy must not
        // forward extra bytes from a pipelined client into an opaque CONNECT tunnel.
        while (count < bytes.Length)
        {
            // EOF before the blank line ends the request with EndOfStreamException.
            if (await stream.ReadAsync(bytes.AsMemory(count, 1), token).ConfigureAwait(false) == 0)
                throw new EndOfStreamException();
            // Matches CR LF CR LF ending at the byte just read. The returned string includes the
            // terminator, for example "GET / HTTP/1.1\r\n\r\n".
            if (count >= 3 && bytes[count - 3] == '\r' && bytes[count - 2] == '\n'
                && bytes[count - 1] == '\r' && bytes[count] == '\n')
                return Encoding.Latin1.GetString(bytes, 0, count + 1);
            count++;
        }
        // Reached when 32768 bytes arrive without a terminator.
        throw new InvalidDataException("Proxy headers too large");
    }
    /// <summary>
    /// Walks only the InnerException chain and returns the outermost match, or null.
    /// </summary>
    private static T? FindInnerException<T>(Exception error) where T : Exception
    {
        for (Exception? cause = error; cause is not null; cause = cause.InnerException)
            if (cause is T typed) return typed;
        return null;
    }

    /// <summary>
    /// Flattens the exception into key=value log fields, using "none" where no socket or SDK
    /// exception is present.
    /// </summary>
    private static string ErrorFields(Exception error)
    {
        var socket = FindInnerException<SocketException>(error);
        var doh = FindInnerException<DnsDohSdk.DohSdkException>(error);
        return $"error={error.GetType().Name} innerError={error.InnerException?.GetType().Name ?? "none"} hresult=0x{error.HResult:X8} sdkCode={doh?.Code.ToString() ?? "none"} socketError={socket?.SocketErrorCode.ToString() ?? "none"} socketNativeCode={socket?.NativeErrorCode.ToString() ?? "none"}";
    }

    /// <summary>
    /// Copies one direction until EOF or an error, recording progress for the idle watcher and the
    /// logs.
    /// </summary>
    private static async Task PumpAsync(Stream source, Stream destination, Socket destinationSocket,
        RelayProgress progress, CancellationToken token)
    {
        // No inactivity timeout here: CONNECT tunnels may remain idle long before streaming.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            while (true)
            {
                progress.Operation = "read";
                var count = await source.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
                // A zero-byte read is the peer's EOF.
                if (count == 0) break;
                // LastIo is updated after both the read and the write, so a slow write still
                // counts as activity.
                progress.LastIo = Stopwatch.GetTimestamp();
                progress.Operation = "write";
                await destination.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                progress.Bytes += count;
                progress.LastIo = Stopwatch.GetTimestamp();
            }
            // Preserve the response that the opposite half has already received.
            progress.End = "eof"; progress.Operation = "half_close";
            // Passes EOF on while the other direction keeps running. Errors are ignored because
            // the socket may already be closed.
            try { destinationSocket.Shutdown(SocketShutdown.Send); } catch (SocketException) { } catch (ObjectDisposedException) { }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { progress.Error = error; progress.End = error is OperationCanceledException ? "cancelled" : "faulted"; throw; }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>
    /// Returns without waiting; connections drain in FinishAsync.
    /// </summary>
    public void Dispose()
    {
        // Interlocked exchange makes repeated or concurrent calls return after the first.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        LogHelper.Quote.LogInfo($"[WebView.DoH] event=proxy.stopping proxyPort={Port} activeConnections={_connections.Count}");
        // Cancelling before stopping the listener makes the accept loop's resulting exception
        // match its expected-shutdown filters.
        _lifetime.Cancel();
        _listener.Stop();
        // Not awaited: shutdown completes in the background and logs its own result.
        _ = FinishAsync();
    }

    private async Task FinishAsync()
    {
        try
        {
            // The accept loop finishes first, so no new handler can join the table before it is
            // read.
            await _acceptLoop.ConfigureAwait(false);
            // Waits on the handlers still in the table; each sees the cancelled lifetime and
            // unwinds.
            await Task.WhenAll(_connections.Values).ConfigureAwait(false);
        }
        catch (Exception ex) { LogHelper.Quote.LogWarn("[WebView.DoH] shutdown failed: " + ex.GetType().Name); }
        finally
        {
            // Disposed only after the handlers finish, since their session sources are linked to
            // it.
            _lifetime.Dispose();
            LogHelper.Quote.LogInfo($"[WebView.DoH] event=proxy.stopped proxyPort={Port}");
        }
    }
}
