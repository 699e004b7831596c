/*
 * Builds and caches the HttpClient instances for outgoing requests, one per timeout value. Each
 * client's route is fixed by the proxy settings current when it is created: direct or system proxy
 * through a connect callback that resolves with DnsCache and falls back across addresses, HTTP
 * through WebProxy, or SOCKS5 through SocksProxyConnector. A separate pool of DoH clients is
 * handed out as reference-counted leases, each client bound to a copy of the proxy settings. Both
 * pools share one lock on _clientCache. A proxy change clears both pools and disposes idle clients
 * at once; a leased DoH client is disposed when its last lease ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using DnsDohSdk;
using GalvaRia.Logging;
using GalvaRia.Http.Proxy;

namespace GalvaRia.Http;

/// <summary>
/// 统一提供主机级短连接池、系统/SOCKS5 代理和同步 API 捕获处理器。
/// </summary>
internal static partial class HttpClientFactory
{
    /// <summary>
    /// Keyed by timeout in milliseconds; each distinct timeout gets its own client and handler,
    /// reused until the next clear.
    /// </summary>
    private static readonly ConcurrentDictionary<int, HttpClient> _clientCache = new();
    /// <summary>
    /// A plain Dictionary, so every access must hold the lock on _clientCache; entries stay here
    /// only until retired.
    /// </summary>
    private static readonly Dictionary<int, DohClientEntry> _dohClientCache = new();
    /// <summary>
    /// Carries the host and its DoH answer on the request's Options; PrepareDohRouteAsync sets it
    /// only for hosts the SDK manages.
    /// </summary>
    private static readonly HttpRequestOptionsKey<(string HostKey, DnsDohAnswer Answer)> DohAnswerKey = new("GalvaRia.DohAnswer");

    /// <summary>
    /// Clients capture proxy settings when they are created, so after a proxy change the next
    /// GetOrCreateClient or AcquireDohClient builds clients with the new settings.
    /// </summary>
    static HttpClientFactory()
    {
        // Clear cached clients when the proxy changes so the new proxy is applied for subsequent requests.
        ProxyManager.ProxyChanged += settings =>
        {
            LogHelper.Quote.LogInfo("HttpClientFactory: proxy changed, clearing cached HttpClient instances. current=" + settings.ToMaskedLogString());
            ClearAllClients();
        };
    }

    /// <summary>
    /// The lock makes create-and-add atomic against ClearAllClients and runs CreateClient at most
    /// once per timeout. If CreateClient throws for an incomplete proxy, nothing is cached and the
    /// caller gets the exception.
    /// </summary>
    public static HttpClient GetOrCreateClient(int timeout = 4000)
    {
        lock (_clientCache)
        {
            return _clientCache.GetOrAdd(timeout, CreateClient);
        }
    }

    /// <summary>获取一个用途专用的 DoH 连接池客户端；返回后立即释放 lease，不能缓存到下一次请求。</summary>
    internal static DohClientLease AcquireDohClient(
        int timeout = 4000)
    {
        // Users is incremented under the same lock that retirement uses, so an entry cannot be
        // retired and disposed between lookup and lease creation. The proxy is cloned so later
        // edits to the current settings do not change this client's route.
        lock (_clientCache)
        {
            if (!_dohClientCache.TryGetValue(timeout, out var entry))
            {
                _dohClientCache.Add(timeout, entry = new DohClientEntry(CreateDohClient(
                    timeout, ProxyManager.Current.Clone())));
            }
            entry.Users++;
            return new DohClientLease(entry);
        }
    }

    private static HttpClient CreateDohClient(int timeout, ProxySettings configuredProxy)
    {
        // UseProxy is off because every connection, direct or proxied, is opened by
        // DohConnectCallbackAsync with the proxy snapshot captured here.
        var handler = new HttpCaptureHandler(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = (context, token)
                => DohConnectCallbackAsync(context, token, configuredProxy),
        }, "HttpHelper");

        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(timeout)
        };
    }

    /// <summary>在 GalvaRia Http 管线中完成候选解析并登记连接信息；日志只给默认抓包，不改变传输结果。</summary>
    internal static async Task<bool> PrepareDohRouteAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var host = request.RequestUri!.DnsSafeHost;
        // IP-literal hosts need no resolution, so the ordinary route is kept.
        if (IPAddress.TryParse(host, out _)) return false;

        HttpCaptureDiagnostics.Route(request, "—", "SDK解析中");
        var answer = await DohDnsIntegration.ResolveAsync(
            host, 1, cancellationToken).ConfigureAwait(false);
        // A not_managed status stores no answer, and returning false sends the request down the
        // ordinary path.
        if (answer.Status == "not_managed")
        {
            HttpCaptureDiagnostics.Route(
                request, "不走sdk", "未命中SDK受管名单，连接信息待采集");
            return false;
        }
        request.Options.Set(DohAnswerKey, (host, answer));
        HttpCaptureDiagnostics.Route(
            request, answer.Source == "cache" ? "SDK缓存" : "命中",
            DescribeDohAnswer(answer));
        LogHelper.Quote.LogDebug(
            $"[DoH.SDK] event=http.route host={host} status={answer.Status} source={answer.Source}");
        return true;
    }

    /// <summary>
    /// Builds a diagnostics label from the source name followed by either the connected address or
    /// at most the first four resolved addresses. For example, five addresses and no connection
    /// yield the first four joined by commas with the resolution-result suffix.
    /// </summary>
    private static string DescribeDohAnswer(DnsDohAnswer answer, IPAddress? connected = null)
        => (answer.Source switch
        {
            "cache" => "SDK缓存",
            "doh2" => "DoH",
            "system" => "SDK系统DNS兜底",
            _ => "SDK"
        }) + " · " + (connected?.ToString() ?? string.Join(
            ", ", answer.Addresses.Take(4))) + (connected == null
            ? "（解析结果）" : "（已连接）");

    private static async ValueTask<NetworkStream> ConnectDohAddressAsync(
        IPAddress address,
        SocketsHttpConnectionContext context,
        ProxySettings proxy,
        CancellationToken cancellationToken)
    {
        // Each attempt gets its own 1500 ms budget linked to the caller's token, so one slow
        // address cannot use the whole request timeout.
        using var attemptBudget = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        attemptBudget.CancelAfter(1500);
        try
        {
            NetworkStream stream;
            // None and System both connect straight to the address; the system proxy is not
            // consulted here.
            if (proxy.Type is ProxyType.None or ProxyType.System)
            {
                stream = await ConnectToAddressAsync(
                    address, context, attemptBudget.Token).ConfigureAwait(false);
            }
            else
            {
                // For an HTTP or SOCKS5 proxy the connection is opened through
                // SocksProxyConnector, using the already resolved address so the proxy does no
                // name lookup.
                var client = await SocksProxyConnector.ConnectAsync(
                    proxy, address.ToString(), context.DnsEndPoint.Port,
                    1500, attemptBudget.Token).ConfigureAwait(false);
                stream = client.GetStream();
            }
            LogHelper.Quote.LogInfo(
                $"[DoH.SDK] event=http.connected host={context.DnsEndPoint.Host} ip={address} port={context.DnsEndPoint.Port} userProxy={proxy.Type}");
            return stream;
        }
        catch (OperationCanceledException) when (
            !cancellationToken.IsCancellationRequested)
        {
            // Only the attempt budget expired, not the caller's token, so the timeout is reported
            // as a SocketException with TimedOut; a real caller cancellation passes through
            // unchanged.
            throw new SocketException((int)SocketError.TimedOut);
        }
    }

    private static HttpClient CreateClient(int timeout)
    {
        var currentProxy = ProxyManager.Current;
        // Missing settings are treated as System mode.
        var mode = currentProxy?.Type ?? ProxyType.System;

        // Without this check the guarded cases below would not match for incomplete HTTP or SOCKS5
        // settings, and the default direct route would be taken.
        if ((mode == ProxyType.Http || mode == ProxyType.Socks5) &&
            (currentProxy is null || !currentProxy.IsValid()))
            throw new InvalidOperationException(
                $"Configured {mode} proxy is incomplete.");

        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
            MaxConnectionsPerServer = 10,
            UseCookies = false
        };

        switch (mode)
        {
            // The handler's own proxy support is not used here. The connect callback opens a
            // tunnel through SocksProxyConnector and passes the host name, so the proxy resolves
            // it.
            case ProxyType.Socks5 when currentProxy.IsValid():
                handler.UseProxy = false;
                var capturedProxy = currentProxy;
                handler.ConnectCallback = (context, ct) =>
                    ProxyConnectCallbackAsync(context, ct, capturedProxy);
                break;
            case ProxyType.Http when currentProxy.IsValid():
                handler.Proxy = BuildWebProxy(currentProxy);
                handler.UseProxy = true;
                break;
            // A null Proxy with UseProxy set leaves SocketsHttpHandler on the platform default
            // proxy. The callback may then receive the proxy's endpoint, and
            // ReportOrdinaryConnection detects this case.
            case ProxyType.System:
                handler.UseProxy = true;
                handler.Proxy = null;
                handler.ConnectCallback = ConnectCallbackAsync;
                break;
            // None and any other value connect directly, with addresses from DnsCache.
            default:
                handler.ConnectCallback = ConnectCallbackAsync;
                handler.UseProxy = false;
                break;
        }

        LogHttpClientMode(timeout, mode, currentProxy);

        return new HttpClient(new HttpCaptureHandler(handler, "HttpHelper"))
        {
            Timeout = TimeSpan.FromMilliseconds(timeout)
        };
    }

    /// <summary>
    /// Proxy connect timeout is 6000 ms. The returned stream owns the socket, so disposing the
    /// connection closes it. Failures are logged with the target host and port, then rethrown
    /// unchanged.
    /// </summary>
    private static async ValueTask<Stream> ProxyConnectCallbackAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken,
        ProxySettings proxy)
    {
        try
        {
            var tcp = await SocksProxyConnector.ConnectAsync(
                proxy,
                context.DnsEndPoint.Host,
                context.DnsEndPoint.Port,
                6000,
                cancellationToken).ConfigureAwait(false);
            HttpCaptureDiagnostics.Route(
                context.InitialRequestMessage, "不走sdk", "代理解析 · 目标IP不可见");
            return new NetworkStream(tcp.Client, ownsSocket: true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"Http via proxy {proxy} -> {context.DnsEndPoint.Host}:{context.DnsEndPoint.Port} failed: {ex.Message}");
            throw;
        }
    }

    private static IWebProxy BuildWebProxy(ProxySettings settings)
    {
        // Returns a WebProxy for the settings' host and port. A null password becomes an empty
        // string when credentials are present.
        var scheme = settings.Type == ProxyType.Socks5 ? "socks5" : "http";
        var uri = new Uri($"{scheme}://{settings.Host}:{settings.Port}");
        var proxy = new WebProxy(uri);

        if (settings.HasCredentials)
        {
            proxy.Credentials = new NetworkCredential(
                settings.Username,
                settings.Password ?? string.Empty);
        }

        return proxy;
    }

    private static void LogHttpClientMode(
        int timeout,
        ProxyType mode,
        ProxySettings? proxy)
    {
        switch (mode)
        {
            case ProxyType.Http:
                LogHelper.Quote.LogInfo($"HttpClientFactory.CreateClient: timeout={timeout}ms, route=custom-http-proxy, current={proxy.ToMaskedLogString()}");
                break;
            case ProxyType.Socks5:
                LogHelper.Quote.LogInfo($"HttpClientFactory.CreateClient: timeout={timeout}ms, route=custom-socks5-proxy, current={proxy.ToMaskedLogString()}");
                break;
            case ProxyType.System:
                LogHelper.Quote.LogInfo($"HttpClientFactory.CreateClient: timeout={timeout}ms, route=system-proxy, current={proxy.ToMaskedLogString()}");
                break;
            default:
                LogHelper.Quote.LogInfo($"HttpClientFactory.CreateClient: timeout={timeout}ms, route=direct, current={proxy.ToMaskedLogString()}");
                break;
        }
    }

    /// <summary>
    /// Order of attempts: first the DnsCache address, limited to 1500 ms. On unreachable, timeout
    /// or cancellation, every other IPv4 address from a fresh DNS query is tried, each limited to
    /// 1500 ms. Last comes one address of the other family, bounded only by the caller's token.
    /// Other errors, such as a refused connection, skip the fallback.
    /// </summary>
    private static async ValueTask<Stream> ConnectCallbackAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        try
        {
            var (primaryAddress, source) = await DnsCache.ResolveAsync(context.DnsEndPoint.Host);
            Stream? result = null;
            try
            {
                result = await ConnectToAddressWithTimeoutAsync(primaryAddress, context);
                ReportOrdinaryConnection(context, primaryAddress, source);
                return result;
            }
            catch (Exception ex) when (ex is SocketException socketEx &&
                                       (socketEx.SocketErrorCode == SocketError.NetworkUnreachable ||
                                        socketEx.SocketErrorCode == SocketError.HostUnreachable ||
                                        socketEx.SocketErrorCode == SocketError.TimedOut) ||
                                       ex is OperationCanceledException)
            {
                var host = context.DnsEndPoint.Host;
                var protocol = primaryAddress.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";

                LogHelper.Quote.LogWarn($"Primary {protocol} connection failed for {host}, trying alternatives...");

                if (primaryAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    // The cached IPv4 address just failed, so it is dropped and the next
                    // ResolveAsync queries DNS again; the addresses tried below are not cached.
                    DnsCache.Clear(host);

                    var allIPv4Addresses = (await Dns.GetHostEntryAsync(host)).AddressList
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                        .Where(a => !a.Equals(primaryAddress))
                        .ToList();

                    // Example: the primary A fails and the fresh answer holds A, B and C. B is
                    // tried, then C, and the first success is returned, labelled as system DNS.
                    for (int i = 0; i < allIPv4Addresses.Count; i++)
                    {
                        try
                        {
                            LogHelper.Quote.LogInfo($"Trying alternative IPv4 {i + 1}/{allIPv4Addresses.Count}: {allIPv4Addresses[i]} for {host}");
                            result = await ConnectToAddressWithTimeoutAsync(allIPv4Addresses[i], context);
                            ReportOrdinaryConnection(context, allIPv4Addresses[i], "系统DNS");
                            return result;
                        }
                        catch (Exception altEx)
                        {
                            LogHelper.Quote.LogInfo($"Alternative IPv4 {allIPv4Addresses[i]} failed: {altEx.Message}");
                        }
                    }

                    LogHelper.Quote.LogWarn($"All IPv4 addresses failed for {host}, trying IPv6...");
                }

                // An IPv4 primary falls back to IPv6 only after its IPv4 list is exhausted; an
                // IPv6 primary goes straight to IPv4.
                var alternativeFamily = primaryAddress.AddressFamily == AddressFamily.InterNetwork
                    ? AddressFamily.InterNetworkV6
                    : AddressFamily.InterNetwork;

                var alternativeType = alternativeFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
                var alternativeAddress = await DnsCache.ResolveAlternativeAsync(host, alternativeFamily);

                if (alternativeAddress is null)
                {
                    LogHelper.Quote.LogError($"No {alternativeType} address available for {host}, giving up");
                    // Rethrows the primary failure with its original stack trace. Throw never
                    // returns, so result is always set once the code below runs.
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }

                result = await ConnectToAddressAsync(alternativeAddress, context, cancellationToken);
                ReportOrdinaryConnection(context, alternativeAddress, "系统DNS");
            }

            return result!;
        }
        catch (Exception ex)
        {
            // Every failure, including the rethrown primary one, is logged here once and then
            // propagated to the handler.
            LogHelper.Quote.LogError($"Failed to connect to {context.DnsEndPoint.Host}:{context.DnsEndPoint.Port} - {ex.Message}");
            throw;
        }
    }

    private static void ReportOrdinaryConnection(
        SocketsHttpConnectionContext context,
        IPAddress? address,
        string source)
    {
        // The route counts as via proxy when the connected endpoint differs from the request URI's
        // host, as under a system proxy.
        var viaProxy = !string.Equals(
            context.DnsEndPoint.Host,
            context.InitialRequestMessage.RequestUri?.DnsSafeHost,
            StringComparison.OrdinalIgnoreCase);
        HttpCaptureDiagnostics.Route(
            context.InitialRequestMessage, "不走sdk",
            (viaProxy ? "代理地址 · " : "") + $"{source} · {address}（已连接）");
    }

    /// <summary>
    /// Has no timeout of its own and stops only on the caller's token. On failure the socket is
    /// disposed; on success the returned stream owns it.
    /// </summary>
    private static async ValueTask<NetworkStream> ConnectToAddressAsync(
        IPAddress ipAddress,
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var addressType = ipAddress.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
        LogHelper.Quote.LogDebug($"Connecting to {context.DnsEndPoint.Host} -> {addressType} {ipAddress}:{context.DnsEndPoint.Port}");

        var socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true
        };

        try
        {
            await socket.ConnectAsync(ipAddress, context.DnsEndPoint.Port, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static async ValueTask<NetworkStream> ConnectToAddressWithTimeoutAsync(
        IPAddress ipAddress,
        SocketsHttpConnectionContext context,
        int timeoutMs = 1500)
    {
        // Not linked to any caller token, so only this timeout (1500 ms by default) cancels the
        // connect.
        using var cts = new CancellationTokenSource(timeoutMs);

        var addressType = ipAddress.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
        LogHelper.Quote.LogDebug($"Connecting to {context.DnsEndPoint.Host} -> {addressType} {ipAddress}:{context.DnsEndPoint.Port} (timeout: {timeoutMs}ms)");

        var socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true
        };

        try
        {
            await socket.ConnectAsync(ipAddress, context.DnsEndPoint.Port, cts.Token);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket?.Dispose();
            throw;
        }
    }

    public static void ClearAllClients()
    {
        HttpClient[] clients;
        // Clients are collected and the caches cleared under the lock, then disposed outside it.
        // Each dispose error is logged so the rest are still disposed. DoH clients still on lease
        // are left for their last lease to dispose.
        lock (_clientCache)
        {
            clients = _clientCache.Values.Concat(RetireDohClients()).ToArray();
            _clientCache.Clear();
        }

        foreach (var client in clients)
        {
            try
            {
                client?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("Error disposing HttpClient: " + ex.Message);
            }
        }
    }

    /// <summary>代理切换会影响 DoH 与业务请求的共同出口网络。</summary>
    internal static void ClearDohClients()
    {
        HttpClient[] clients;
        // Retires only the DoH pool and leaves the per-timeout clients cached.
        lock (_clientCache)
        {
            clients = RetireDohClients();
        }

        foreach (var client in clients)
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// The caller must hold the lock on _clientCache. Clearing the dictionary makes the next
    /// AcquireDohClient build a fresh client. Entries still in use are marked Retired and stay
    /// alive until their leases end.
    /// </summary>
    private static HttpClient[] RetireDohClients()
    {
        var disposable = new List<HttpClient>();
        foreach (var entry in _dohClientCache.Values)
        {
            entry.Retired = true;
            if (entry.Users == 0) disposable.Add(entry.Client);
        }
        _dohClientCache.Clear();
        return disposable.ToArray();
    }

    /// <summary>DoH 引用计数条目；退役属性与关闭共用 HttpClientFactory._clientCache 保证原子性。</summary>
    internal sealed class DohClientEntry
    {
        /// <summary>
        /// Number of leases not yet disposed; changed only under the _clientCache lock.
        /// </summary>
        internal int Users;
        internal bool Retired;
        public DohClientEntry(HttpClient client) => Client = client;
        internal HttpClient Client { get; }
    }

    /// <summary>请求级 DoH HttpClient 租约，只允许打开方释放一次。</summary>
    internal sealed class DohClientLease : IDisposable
    {
        private DohClientEntry? _entry;

        public DohClientLease(DohClientEntry entry) => _entry = entry;

        internal HttpClient Client => _entry?.Client ??
            throw new ObjectDisposedException(nameof(DohClientLease));

        public void Dispose()
        {
            // The exchange makes Dispose take effect at most once per lease, even if it is called
            // twice or concurrently; after that, Client throws ObjectDisposedException.
            var entry = Interlocked.Exchange(ref _entry, null);
            if (entry == null) return;
            var dispose = false;
            // The decrement and the check run under the shared lock so they cannot interleave with
            // retirement. The client is disposed outside the lock to keep it short.
            lock (HttpClientFactory._clientCache)
            {
                entry.Users--;
                dispose = entry.Retired && entry.Users == 0;
            }
            if (dispose) entry.Client.Dispose();
        }
    }
}
