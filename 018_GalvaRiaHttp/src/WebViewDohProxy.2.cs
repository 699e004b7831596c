/*
 * Runs a loopback-only proxy for a WebView that accepts CONNECT tunnels and absolute-form http or
 * ws requests, checks an optional Basic credential and an optional host policy, opens an upstream
 * connection and then copies bytes both ways without touching TLS inside tunnels. AcceptAsync
 * hands each accepted socket to its own HandleAsync task, tracked in _connections, and every
 * connection's token is linked to _lifetime. HandleAsync parses the header, gets a socket from
 * ConnectAsync, answers or rewrites the request, then runs two PumpAsync loops that record
 * progress for the logs. The normal route connects directly through system DNS, through a plain
 * HTTP proxy, or through SocksProxyConnector. Dispose cancels _lifetime and stops the listener;
 * FinishAsync then waits for the loop and connections before disposing the token source.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DnsDohSdk;
using GalvaRia.Http.Proxy;
using GalvaRia.Logging;

namespace GalvaRia.Http;

/// <summary>Localhost HTTP/CONNECT proxy. TLS remains WebView2 end-to-end.</summary>
public sealed partial class WebViewDohProxy : IDisposable
{
    /// <summary>
    /// Set from the listener's endpoint after Start; the OS picks it because the listener binds
    /// port 0 on the loopback address.
    /// </summary>
    public int Port { get; }

    /// <summary>
    /// Becomes false once Dispose sets _disposed, or once the accept loop has ended, which includes
    /// a listener failure logged in AcceptAsync.
    /// </summary>
    public bool IsRunning =>
        Volatile.Read(ref _disposed) == 0 && !_acceptLoop.IsCompleted;

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Func<string, bool> _useDoh;
    /// <summary>
    /// Takes host, query type, a system-only flag and a token; ResolveWithLogAsync is the caller
    /// that logs around it.
    /// </summary>
    private readonly Func<string, ushort, bool, CancellationToken, Task<DnsDohAnswer>> _resolve;
    private readonly Func<ProxySettings> _normalProxy;
    /// <summary>
    /// The complete expected Proxy-Authorization value, built once so each connection only compares
    /// bytes; null turns the check off.
    /// </summary>
    private readonly string? _authorization;
    /// <summary>
    /// When null, every target host is allowed.
    /// </summary>
    private readonly Func<string, bool>? _allowedHost;
    /// <summary>
    /// Live HandleAsync tasks keyed by connection id; their count enforces the 64-connection cap
    /// and FinishAsync waits on them at shutdown.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _connections = new();
    /// <summary>
    /// Only changed through Interlocked.Increment, so the first id is 1 and ids are unique.
    /// </summary>
    private long _nextConnection;
    private readonly Task _acceptLoop;
    /// <summary>
    /// 0 while live, 1 after Dispose; an int so Interlocked.Exchange can make Dispose run once.
    /// </summary>
    private int _disposed;

    public WebViewDohProxy(
        Func<string, bool> useDoh,
        Func<string, ushort, bool, CancellationToken, Task<DnsDohAnswer>>? resolve = null,
        Func<ProxySettings>? normalProxy = null,
        string? accessToken = null,
        Func<string, bool>? allowedHost = null)
    {
        _useDoh = useDoh;
        _normalProxy = normalProxy ?? (() => new ProxySettings());
        // With a token the expected value is "Basic " followed by the base64 of "hdp:" plus the
        // token; a client must send exactly that string.
        _authorization = accessToken is null
            ? null
            : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("hdp:" + accessToken));
        _allowedHost = allowedHost;
        // By default the system-only flag chooses between DohDnsIntegration.ResolveSystemAsync and
        // ResolveAsync.
        _resolve = resolve ?? ((host, type, systemOnly, token) =>
            systemOnly
                ? DohDnsIntegration.ResolveSystemAsync(host, type, token)
                : DohDnsIntegration.ResolveAsync(host, type, token));
        // Start binds the listener, so LocalEndpoint holds the real port only after this call.
        _listener.Start(backlog: 64);
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The numbers in this message are literals that mirror the cap, budget and candidate
        // timeout used below; changing one does not change the others.
        LogHelper.Quote.LogInfo(
            $$"""[WebView.DoH] event=proxy.started listen=127.0.0.1 proxyPort={{Port}} maxConnections=64 connectBudgetMs=20000 candidateBudgetMs=1500""");
        // Started last so that every field, Port included, is set before the loop can touch it.
        _acceptLoop = AcceptAsync();
    }

    /// <summary>
    /// Accepts clients until _lifetime is cancelled, refusing any client that arrives while 64
    /// connections are active.
    /// </summary>
    private async Task AcceptAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync(_lifetime.Token)
                    .ConfigureAwait(false);
                // Only this loop adds entries and removals only lower the count, so at most 64
                // connections run at once; a refused client is closed without a reply.
                if (_connections.Count >= 64)
                {
                    LogHelper.Quote.LogWarn(
                        $$"""[WebView.DoH] event=connection.rejected proxyPort={{Port}} reason=capacity""");
                    client.Dispose();
                    continue;
                }
                long id = Interlocked.Increment(ref _nextConnection);
                Task task = HandleAsync(client, id);
                // The entry is stored before the continuation is attached; if the task is already
                // done, the synchronous continuation then removes a real entry instead of running
                // before the insert and leaving a stale one.
                _connections[id] = task;
                _ = task.ContinueWith(
                    _ => _connections.TryRemove(id, out _),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (SocketException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $$"""[WebView.DoH] event=proxy.listener_failed proxyPort={{Port}} error={{ex.GetType().Name}}""");
        }
    }

    /// <summary>
    /// Serves one client: reads and checks the header, connects upstream, replies or forwards the
    /// rewritten request, relays until both pumps end, and logs the outcome in every case.
    /// </summary>
    private async Task HandleAsync(TcpClient client, long id)
    {
        // The session token is linked to _lifetime, so Dispose cancels it; cancelling it stops
        // both pumps.
        using (client)
        using (var session =
               CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token))
        {
        NetworkStream downstream = client.GetStream();
        bool connected = false;
        long started = Stopwatch.GetTimestamp();
        // stage, outcome, host, targetPort and the two progress objects are read by the catch and
        // finally logs, so they are set before the work they describe.
        string stage = "request_header";
        string outcome = "completed";
        string host = "none";
        int targetPort = 0;
        long relayStarted = 0;
        var uploadProgress = new RelayProgress();
        var downloadProgress = new RelayProgress();
        try
        {
            using var budget =
                CancellationTokenSource.CreateLinkedTokenSource(session.Token);
            // The 20-second budget covers reading the header, the auth reply, upstream connect and
            // the CONNECT reply or forwarded request; the relay uses session.Token and has no
            // timeout.
            budget.CancelAfter(TimeSpan.FromSeconds(20));

            string header = await ReadHeaderAsync(downstream, budget.Token)
                .ConfigureAwait(false);
            string[] lines = header.Split("\r\n");
            if (_authorization is not null)
            {
                string? supplied = lines.FirstOrDefault(line =>
                    line.StartsWith("Proxy-Authorization:",
                        StringComparison.OrdinalIgnoreCase));
                // "Proxy-Authorization: Basic xyz" yields "Basic xyz"; a missing header yields "",
                // which never matches.
                int colon = supplied?.IndexOf(':') ?? -1;
                string value = colon < 0 ? "" : supplied![(colon + 1)..].Trim();
                // FixedTimeEquals returns false when the lengths differ; on a mismatch the client
                // gets 407 and the connection ends, with the final log still reporting outcome
                // completed.
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(value),
                        Encoding.UTF8.GetBytes(_authorization)))
                {
                    await downstream.WriteAsync(Encoding.ASCII.GetBytes(
                            "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"hdp\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"),
                        budget.Token).ConfigureAwait(false);
                    return;
                }
            }
            // E.g. "CONNECT example.com:443 HTTP/1.1" must split into exactly three parts with a
            // 1.0 or 1.1 version.
            string[] request = lines[0].Split(' ');
            if (request.Length != 3 ||
                request[2] is not ("HTTP/1.1" or "HTTP/1.0"))
            {
                throw new InvalidDataException("Invalid proxy request line");
            }
            bool tunnel = request[0] == "CONNECT";
            Uri target;
            if (tunnel)
            {
                if (!Uri.TryCreate("http://" + request[1], UriKind.Absolute, out target!) ||
                    target.UserInfo.Length != 0 || target.AbsolutePath != "/" ||
                    target.Query.Length != 0 || target.Fragment.Length != 0)
                {
                    throw new InvalidDataException("Invalid CONNECT authority");
                }
            }
            else if (!Uri.TryCreate(request[1], UriKind.Absolute, out target!) ||
                     target.Scheme is not ("http" or "ws") || target.UserInfo.Length != 0)
            {
                throw new InvalidDataException("Only HTTP and CONNECT are supported");
            }

            // IdnHost is the ASCII form of the host name, and it is the form used for the policy
            // check, the logs and the upstream connect.
            host = target.IdnHost;
            targetPort = target.Port;
            if (_allowedHost is not null && !_allowedHost(host))
            {
                throw new InvalidDataException(
                    "Target outside active HDP emergency policy");
            }
            stage = "resolve_connect";
            LogHelper.Quote.LogDebug(
                $$"""{{Trace(id)}} event=connection.request host={{host}} targetPort={{target.Port}} kind={{(tunnel ? "CONNECT" : "HTTP")}}""");
            UpstreamConnection upstreamConnection = await ConnectAsync(
                id, target, tunnel, budget.Token).ConfigureAwait(false);
            using TcpClient upstream = upstreamConnection.Client;
            // True only for a non-tunnel request sent through an HTTP proxy, where the request
            // line must carry the full target URI.
            bool plainHttpProxy = upstreamConnection.HttpProxy is not null;
            NetworkStream remote = upstream.GetStream();

            stage = tunnel ? "connect_reply" : "http_forward";
            if (tunnel)
            {
                // Set before the 200 is written, so a failure while writing it does not trigger a
                // 502 afterwards.
                connected = true;
                await downstream.WriteAsync(
                        Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"),
                        budget.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                string path = plainHttpProxy
                    ? new UriBuilder(target) { Scheme = "http", Port = target.Port, Fragment = string.Empty }.Uri.AbsoluteUri
                    : target.PathAndQuery;
                string rebuilt = $"{request[0]} {path} {request[2]}\r\n";
                // "Upgrade:" is 8 characters, so line[8..] is the header value; only a GET with
                // Upgrade: websocket keeps the connection open for upgrade.
                bool upgrade = request[0] == "GET" && lines.Any(line =>
                    line.StartsWith("Upgrade:", StringComparison.OrdinalIgnoreCase) &&
                    line[8..].Trim().Equals("websocket", StringComparison.OrdinalIgnoreCase));
                // Client Host, Connection and every Proxy-* header are dropped and replaced below;
                // blank entries from the split are skipped, and a line with no name before its
                // colon fails the request.
                foreach (string line in lines.Skip(1).Where(line => line.Length > 0))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0)
                        throw new InvalidDataException("Invalid proxy header");
                    string name = line[..colon];
                    if (!name.Equals("Host", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("Connection", StringComparison.OrdinalIgnoreCase) &&
                        !name.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase))
                    {
                        rebuilt += line + "\r\n";
                    }
                }
                rebuilt += $"Host: {target.Authority}\r\nConnection: {(upgrade ? "Upgrade" : "close")}\r\n\r\n";
                ProxySettings? httpProxy = upstreamConnection.HttpProxy;
                if (httpProxy is not null && httpProxy.HasCredentials)
                {
                    string authorization = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes(
                            $"{httpProxy.Username}:{httpProxy.Password}"));
                    // [..^2] removes the final CRLF so the proxy credential lands before the blank
                    // line that ends the header.
                    rebuilt = rebuilt[..^2] +
                              $"Proxy-Authorization: Basic {authorization}\r\n\r\n";
                }
                // Latin1 maps each char back to one byte, matching how ReadHeaderAsync decoded the
                // header.
                await remote.WriteAsync(Encoding.Latin1.GetBytes(rebuilt), budget.Token)
                    .ConfigureAwait(false);
            }
            // On the HTTP path the request has been sent, so from here on a failure sends no 502.
            connected = true;
            stage = "relay";
            relayStarted = Stopwatch.GetTimestamp();
            // Both timestamps start at relay start, so idleMs is measured from there if no bytes
            // move.
            uploadProgress.LastIo = downloadProgress.LastIo = relayStarted;
            LogHelper.Quote.LogDebug(
                $$"""{{Trace(id)}} event=connection.relay kind={{(tunnel ? "CONNECT" : "HTTP")}} tlsOwner={{(tunnel ? "webview" : "not_applicable")}} idleTimeout=none""");
            // The upload pump copies WebView bytes upstream and half-closes the upstream socket at
            // EOF; the download pump does the reverse toward the WebView.
            Task upload = PumpAsync(
                downstream,
                remote,
                upstream.Client,
                uploadProgress,
                session.Token);
            Task download = PumpAsync(
                remote,
                downstream,
                client.Client,
                downloadProgress,
                session.Token);
            // If the WebView finishes sending first, the download keeps running so the response
            // can arrive; if the download ends, or the upload faults or is cancelled, the session
            // is cancelled to stop the other pump.
            await Task.WhenAny(upload, download).ConfigureAwait(false);
            if (download.IsCompleted || upload.IsFaulted || upload.IsCanceled)
                session.Cancel();
            try
            {
                // WhenAll rethrows a pump's exception into the catch below; the finally makes sure
                // the other pump is stopped either way.
                await Task.WhenAll(upload, download).ConfigureAwait(false);
            }
            finally
            {
                session.Cancel();
            }
            outcome = _lifetime.IsCancellationRequested ? "proxy_stopped" : "peer_eof";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SocketException? socket = FindInnerException<SocketException>(ex);
            // E.g. when the download hit EOF and the upload was then cancelled, the
            // OperationCanceledException gives peer_eof; a reset socket during relay gives
            // peer_reset; other non-cancel errors give failed.
            outcome = _lifetime.IsCancellationRequested
                ? "proxy_stopped"
                : ex is OperationCanceledException
                    ? downloadProgress.End == "eof"
                        ? "peer_eof"
                        : session.IsCancellationRequested ? "peer_closed"
                        : "timeout_or_cancelled"
                : stage == "relay" &&
                  socket?.SocketErrorCode is SocketError.ConnectionReset
                    ? "peer_reset"
                : "failed";
            // Normal endings skip the warning and the 502.
            if (outcome is not ("proxy_stopped" or "peer_eof" or "peer_closed"))
            {
                // The direction is found by matching the exact exception object that a pump stored
                // in its Error field.
                string failedDirection = ReferenceEquals(
                    uploadProgress.Error,
                    ex)
                    ? "webview_to_upstream"
                    : ReferenceEquals(downloadProgress.Error, ex)
                        ? "upstream_to_webview"
                        : "none";
                string operation = failedDirection == "webview_to_upstream"
                    ? uploadProgress.Operation
                    : failedDirection == "upstream_to_webview"
                        ? downloadProgress.Operation
                        : stage;
                LogHelper.Quote.LogWarn(
                    $$"""{{Trace(id)}} event=connection.{{(outcome == "peer_reset" ? "interrupted" : "failed")}} host={{host}} targetPort={{targetPort}} stage={{stage}} failureScope={{stage}} direction={{failedDirection}} operation={{operation}} {{ErrorFields(ex)}} outcome={{outcome}} response={{(connected ? "already_started" : "502")}} elapsedMs={{(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}} uploadBytes={{uploadProgress.Bytes}} downloadBytes={{downloadProgress.Bytes}} uploadEnd={{uploadProgress.End}} downloadEnd={{downloadProgress.End}} businessResult=unknown""");
                // A 502 is sent only if no reply or request has gone out; it uses its own 1-second
                // timeout because the session may already be cancelled, and write errors are
                // ignored.
                if (!connected)
                {
                    try
                    {
                        using var responseTimeout = new CancellationTokenSource(
                            TimeSpan.FromSeconds(1));
                        await downstream.WriteAsync(Encoding.ASCII.GetBytes(
                            "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"),
                            responseTimeout.Token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        finally
        {
            // Runs for every connection, early returns included; relayMs and idleMs stay 0 when
            // the relay never started.
            long relayMs = relayStarted == 0
                ? 0
                : (long)Stopwatch.GetElapsedTime(relayStarted).TotalMilliseconds;
            long lastIo = Math.Max(uploadProgress.LastIo, downloadProgress.LastIo);
            long idleMs = relayStarted == 0
                ? 0
                : (long)Stopwatch.GetElapsedTime(lastIo).TotalMilliseconds;
            LogHelper.Quote.LogDebug(
                $$"""{{Trace(id)}} event=connection.closed host={{host}} targetPort={{targetPort}} stage={{stage}} outcome={{outcome}} elapsedMs={{(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}} relayMs={{relayMs}} idleMs={{idleMs}} uploadBytes={{uploadProgress.Bytes}} downloadBytes={{downloadProgress.Bytes}} uploadEnd={{uploadProgress.End}} downloadEnd={{downloadProgress.End}} uploadOperation={{uploadProgress.Operation}} downloadOperation={{downloadProgress.Operation}} businessResult=unknown""");
        }
        }
    }

    /// <summary>
    /// Connects by the user's proxy settings and returns the proxy with the socket only when the
    /// request itself must be sent to a plain HTTP proxy.
    /// </summary>
    private async Task<UpstreamConnection> ConnectNormalRouteAsync(
        long id,
        Uri target,
        bool tunnel,
        CancellationToken token)
    {
        ProxySettings normalProxy = GetNormalProxy(target, tunnel);
        // An Http proxy is used as a plain proxy only for non-tunnel requests; a CONNECT with an
        // Http proxy takes the SocksProxyConnector path below.
        bool plainHttpProxy = !tunnel &&
            normalProxy.Type == ProxyType.Http;
        return new UpstreamConnection(
            await ConnectNormalAsync(
                id,
                target.IdnHost,
                target.Port,
                normalProxy,
                plainHttpProxy,
                token).ConfigureAwait(false),
            plainHttpProxy ? normalProxy : null);
    }

    private ProxySettings GetNormalProxy(Uri target, bool tunnel)
    {
        // A tunnel is looked up as https and a plain request as http, keeping the target port, so
        // the resolved settings can differ by scheme.
        var proxyUri = new UriBuilder(target)
        {
            Scheme = tunnel ? "https" : "http",
            Port = target.Port,
        }.Uri;
        return SystemProxyResolver.ResolveForUri(_normalProxy(), proxyUri);
    }

    /// <summary>
    /// Validates the settings and then connects directly, to an HTTP proxy, or through
    /// SocksProxyConnector with a 20000 value.
    /// </summary>
    private async Task<TcpClient> ConnectNormalAsync(
        long id,
        string host,
        int port,
        ProxySettings settings,
        bool plainHttpProxy,
        CancellationToken token)
    {
        LogHelper.Quote.LogDebug(
            $$"""{{Trace(id)}} event=connection.route host={{host}} route=normal userProxy={{settings.Type}} reason=user_network_configuration""");
        if (!settings.IsValid())
            throw new InvalidOperationException("Invalid WebView proxy configuration");
        // With no proxy, the target is resolved by system DNS and connected address by address.
        if (settings.Type == ProxyType.None)
            return await ConnectSystemAsync(id, host, port, token)
                .ConfigureAwait(false);
        // Here only the TCP link to the proxy is made; the target travels in the rewritten request
        // line.
        if (plainHttpProxy)
        {
            var client = new TcpClient { NoDelay = true };
            try
            {
                await client.ConnectAsync(settings.Host, settings.Port, token)
                    .ConfigureAwait(false);
                LogHelper.Quote.LogDebug(
                    $$"""{{Trace(id)}} event=upstream_proxy.connected userProxy=Http proxyHost={{settings.Host}} upstreamProxyPort={{settings.Port}} targetHost={{host}} targetPort={{port}}""");
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
        TcpClient connection = await SocksProxyConnector.ConnectAsync(
            settings, host, port, 20_000, token).ConfigureAwait(false);
        LogHelper.Quote.LogDebug(
            $$"""{{Trace(id)}} event=upstream_proxy.connected userProxy={{settings.Type}} proxyHost={{settings.Host}} upstreamProxyPort={{settings.Port}} targetHost={{host}} targetPort={{port}}""");
        return connection;
    }

    /// <summary>
    /// Wraps _resolve with begin, answer and timing logs, and warns when a Default lookup was
    /// answered from system DNS.
    /// </summary>
    private async Task<DnsDohAnswer> ResolveWithLogAsync(
        long id,
        string host,
        ushort type,
        bool systemOnly,
        CancellationToken token)
    {
        long started = Stopwatch.GetTimestamp();
        LogHelper.Quote.LogDebug(
            $$"""{{Trace(id)}} event=dns.begin host={{host}} qtype={{type}} mode={{(systemOnly ? "SystemOnly" : "Default")}}""");
        try
        {
            var answer = await _resolve(host, type, systemOnly, token).ConfigureAwait(false);
            LogHelper.Quote.LogDebug(
                $$"""{{Trace(id)}} event=dns.answer host={{host}} qtype={{type}} mode={{(systemOnly ? "SystemOnly" : "Default")}} status={{answer.Status}} source={{answer.Source}} candidates={{answer.Addresses.Count}} ttlSeconds={{answer.TtlSeconds}} elapsedMs={{(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}}""");
            if (!systemOnly && answer.Source == "system")
            {
                LogHelper.Quote.LogWarn(
                    $$"""{{Trace(id)}} event=dns.fallback host={{host}} qtype={{type}} reason=sdk_selected_system_dns""");
            }
            return answer;
        }
        catch (DohSdkException ex)
        {
            LogHelper.Quote.LogError(
                $$"""{{Trace(id)}} event=dns.failed host={{host}} qtype={{type}} sdkCode={{ex.Code}} elapsedMs={{(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}}""");
            throw;
        }
    }

    /// <summary>
    /// Tries each system DNS address in order and returns the first that connects; only socket
    /// errors move on to the next address.
    /// </summary>
    private async Task<TcpClient> ConnectSystemAsync(
        long id,
        string host,
        int port,
        CancellationToken token)
    {
        long started = Stopwatch.GetTimestamp();
        IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, token)
            .ConfigureAwait(false);
        LogHelper.Quote.LogDebug(
            $$"""{{Trace(id)}} event=dns.answer host={{host}} mode=SystemResolver candidates={{addresses.Length}} elapsedMs={{(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}}""");
        Exception? lastError = null;
        foreach (var address in addresses)
        {
            try
            {
                return await ConnectAddressAsync(
                    id, host, address, port, "system", token)
                    .ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                lastError = ex;
            }
        }
        // With an empty address list the inner exception is null; otherwise it is the last
        // address's error.
        throw new IOException("No reachable system DNS address", lastError);
    }

    /// <summary>
    /// Makes one connect attempt capped at 1500 ms, through a proxy when one is given, and disposes
    /// the client on any failure.
    /// </summary>
    private async Task<TcpClient> ConnectAddressAsync(
        long id,
        string host,
        IPAddress address,
        int port,
        string source,
        CancellationToken token,
        ProxySettings? proxy = null)
    {
        long started = Stopwatch.GetTimestamp();
        LogHelper.Quote.LogDebug(
            $$"""{{Trace(id)}} event=candidate.begin ip={{address}} targetPort={{port}} source={{source}}""");
        TcpClient? client = null;
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
        attempt.CancelAfter(1500);
        try
        {
            if (proxy is not null && proxy.Type != ProxyType.None)
            {
                client = await SocksProxyConnector.ConnectAsync(
                    proxy, address.ToString(), port, 1500, attempt.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                client = new TcpClient(address.AddressFamily) { NoDelay = true };
                await client.ConnectAsync(address, port, attempt.Token).ConfigureAwait(false);
            }
            LogHelper.Quote.LogInfo(
                $$"""{{Trace(id)}} event=candidate.connected host={{host}} ip={{address}} targetPort={{port}} source={{source}} userProxy={{proxy?.Type ?? ProxyType.None}} elapsedMs={{(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}}""");
            return client;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            LogHelper.Quote.LogDebug(
                $$"""{{Trace(id)}} event=candidate.failed ip={{address}} targetPort={{port}} source={{source}} socketError=TimedOut elapsedMs={{(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}}""");
            client?.Dispose();
            throw new SocketException((int)SocketError.TimedOut);
        }
        catch (SocketException ex)
        {
            LogHelper.Quote.LogDebug(
                $$"""{{Trace(id)}} event=candidate.failed ip={{address}} targetPort={{port}} source={{source}} socketError={{ex.SocketErrorCode}} elapsedMs={{(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}}""");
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
    /// Common log prefix so every line of one connection can be grouped by port and id.
    /// </summary>
    private string Trace(long id) =>
        $$"""[WebView.DoH] proxyPort={{Port}} connection={{id}}""";

    /// <summary>
    /// HttpProxy is non-null when the request line must be rewritten into absolute form for an HTTP
    /// proxy.
    /// </summary>
    private sealed record UpstreamConnection(
        TcpClient Client,
        ProxySettings? HttpProxy = null);

    /// <summary>
    /// Reads up to 32 KiB until CRLF CRLF and returns the header with its terminator, or throws on
    /// EOF or overflow.
    /// </summary>
    private static async Task<string> ReadHeaderAsync(
        Stream stream,
        CancellationToken token)
    {
        var bytes = new byte[32 * 1024];
        int count = 0;
        while (count < bytes.Length)
        {
            // One byte per read, so nothing after the blank line is consumed; any body bytes stay
            // in the stream for the upload pump.
            int read = await stream.ReadAsync(bytes.AsMemory(count, 1), token)
                .ConfigureAwait(false);
            if (read == 0)
                throw new EndOfStreamException();
            // bytes[count] is the byte just read; when it and the three before it are 13,10,13,10
            // the header ends, and count+1 bytes are decoded.
            if (count >= 3 && bytes[count - 3] == 13 && bytes[count - 2] == 10 &&
                bytes[count - 1] == 13 && bytes[count] == 10)
            {
                return Encoding.Latin1.GetString(bytes, 0, count + 1);
            }
            count++;
        }
        throw new InvalidDataException("Proxy headers too large");
    }

    /// <summary>
    /// Walks the InnerException chain, starting with the error itself, and returns the first
    /// exception of type T.
    /// </summary>
    private static T? FindInnerException<T>(Exception error)
        where T : Exception
    {
        for (Exception? current = error; current is not null;
            current = current.InnerException)
        {
            if (current is T typed)
                return typed;
        }
        return null;
    }

    /// <summary>
    /// Formats the exception type, inner type, HRESULT, SDK code and socket codes, using "none"
    /// where an item is absent.
    /// </summary>
    private static string ErrorFields(Exception error)
    {
        SocketException? socket = FindInnerException<SocketException>(error);
        DohSdkException? sdk = FindInnerException<DohSdkException>(error);
        return
            $"error={error.GetType().Name} innerError={error.InnerException?.GetType().Name ?? "none"} hresult=0x{error.HResult:X8} sdkCode={sdk?.Code.ToString() ?? "none"} socketError={socket?.SocketErrorCode.ToString() ?? "none"} socketNativeCode={socket?.NativeErrorCode.ToString() ?? "none"}";
    }

    /// <summary>
    /// Written by one pump and read by HandleAsync for logs; End moves from not_started to eof,
    /// cancelled or faulted.
    /// </summary>
    private sealed class RelayProgress
    {
        public long Bytes;
        public long LastIo;
        public Exception? Error;
        public string Operation = "none";
        public string End = "not_started";
    }

    /// <summary>
    /// Copies source to destination until EOF, then half-closes the destination socket; it records
    /// progress and rethrows failures.
    /// </summary>
    private static async Task PumpAsync(
        Stream source,
        Stream destination,
        Socket destinationSocket,
        RelayProgress progress,
        CancellationToken token)
    {
        // The rented array may be larger than requested and its whole length is used for reads; it
        // is always returned in the finally.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            while (true)
            {
                progress.Operation = "read";
                int count = await source.ReadAsync(buffer.AsMemory(), token)
                    .ConfigureAwait(false);
                if (count == 0) break;
                progress.LastIo = Stopwatch.GetTimestamp();
                progress.Operation = "write";
                await destination.WriteAsync(
                        buffer.AsMemory(0, count), token)
                    .ConfigureAwait(false);
                // Bytes counts only data whose write has finished.
                progress.Bytes += count;
                progress.LastIo = Stopwatch.GetTimestamp();
            }
            progress.End = "eof";
            progress.Operation = "half_close";
            try
            {
                // Shutting down only the send side lets the peer see EOF while the other direction
                // keeps flowing; errors from an already-closed socket are ignored.
                destinationSocket.Shutdown(SocketShutdown.Send);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The exception is stored before it is rethrown, so HandleAsync can match it by
            // reference to find the failed direction.
            progress.Error = ex;
            progress.End = ex is OperationCanceledException
                ? "cancelled"
                : "faulted";
            throw;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Runs once; cancelling _lifetime stops the accept loop and every linked session, and stopping
    /// the listener frees the port.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        LogHelper.Quote.LogInfo(
            $$"""[WebView.DoH] event=proxy.stopping proxyPort={{Port}} activeConnections={{_connections.Count}}""");
        _lifetime.Cancel();
        _listener.Stop();
        // Not awaited, so Dispose returns before the connections have finished.
        _ = FinishAsync();
    }

    /// <summary>
    /// Waits for the accept loop and the connections present at that moment, then disposes
    /// _lifetime and logs the stop.
    /// </summary>
    private async Task FinishAsync()
    {
        try
        {
            await _acceptLoop.ConfigureAwait(false);
            await Task.WhenAll(_connections.Values).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[WebView.DoH] shutdown failed: {ex.GetType().Name}");
        }
        finally
        {
            // Disposed last, after the loop and the awaited connections have finished with the
            // linked sources.
            _lifetime.Dispose();
            LogHelper.Quote.LogInfo(
                $$"""[WebView.DoH] event=proxy.stopped proxyPort={{Port}}""");
        }
    }
}
