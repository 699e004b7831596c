/*
 * Builds HttpClient instances and caches them by timeout and redirect setting. Callers get them
 * through leases, so a client retired by a proxy change is disposed only after its last lease is
 * released. There are two caches. Ordinary clients are routed by the configured proxy mode, and
 * their connect callback falls back across addresses. DoH clients use a connect callback that
 * dials addresses from a DoH SDK answer, first the IPv4 list and then the IPv6 list, and after
 * that a system-DNS answer. PrepareDohRouteAsync can resolve a host before sending and attach the
 * answer to the request. Both caches share one lock, and clearing a cache disposes idle clients
 * outside that lock.
 */
using GalvaRia.Http.Proxy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Logging;
using DnsDohSdk;

namespace GalvaRia.Http
{
    internal static class HttpClientFactory
    {

        /// <summary>
        /// This one lock guards both dictionaries. It also guards the lease counters and flags on
        /// CachedClient and DohClientEntry, which are read and written only while it is held.
        /// </summary>
        private static readonly object _clientCacheLock = new object();
        /// <summary>
        /// The key is (timeout in milliseconds, allowAutoRedirect). For example, AcquireClient()
        /// with defaults maps to (4000, true), and a call with timeout 8000 gets a separate client.
        /// </summary>
        private static readonly Dictionary<(int Timeout, bool AllowAutoRedirect), CachedClient> _clientCache = new Dictionary<(int Timeout, bool AllowAutoRedirect), CachedClient>();
        private static readonly Dictionary<(int Timeout, bool AllowAutoRedirect), DohClientEntry> _dohClientCache = new Dictionary<(int Timeout, bool AllowAutoRedirect), DohClientEntry>();
        /// <summary>
        /// PrepareDohRouteAsync stores the resolved host and its answer under this key in the
        /// request's Options.
        /// </summary>
        internal static readonly HttpRequestOptionsKey<(string Host, DnsDohAnswer Answer)> DohAnswerKey = new HttpRequestOptionsKey<(string Host, DnsDohAnswer Answer)>("GalvaRia.DohAnswer");

        /// <summary>
        /// Subscribes once per process. Every proxy change retires all cached clients in both
        /// caches, because ClearAllClients also calls RetireDohClients.
        /// </summary>
        static HttpClientFactory()
        {
            ProxyManager.ProxyChanged += settings =>
            {
                LogHelper.Quote.LogInfo($"HttpClientFactory: proxy changed, retiring cached HttpClient instances. current={settings.ToMaskedLogString()}");
                ClearAllClients();
            };
        }

        /// <summary>
        /// Creates the client lazily on first use of a key. The lookup, creation and lease count
        /// all happen under the lock, so a concurrent ClearAllClients cannot dispose the client
        /// between lookup and lease. If CreateClient throws for an incomplete proxy, nothing is
        /// cached and the exception reaches the caller.
        /// </summary>
        internal static ClientLease AcquireClient(int timeout = 4000, bool allowAutoRedirect = true)
        {
            lock (_clientCacheLock)
            {
                var key = (timeout, allowAutoRedirect);
                if (!_clientCache.TryGetValue(key, out var cachedClient))
                {
                    cachedClient = new CachedClient(CreateClient(timeout, allowAutoRedirect));
                    _clientCache.Add(key, cachedClient);
                }

                // The lease is counted before it is returned. This makes ClearAllClients and
                // ReleaseClient leave the client alive until this lease is disposed.
                cachedClient.ActiveLeases++;
                return new ClientLease(cachedClient);
            }
        }

        /// <summary>
        /// Same leasing pattern for the DoH cache. The proxy settings current at creation are
        /// captured into the connect callback. A later proxy change reaches DoH clients only
        /// because ProxyChanged clears this cache and the next call builds a new client.
        /// </summary>
        internal static DohClientLease AcquireDohClient(int timeout = 4000, bool allowAutoRedirect = true)
        {
            lock (_clientCacheLock)
            {
                var key = (timeout, allowAutoRedirect);
                if (!_dohClientCache.TryGetValue(key, out var entry))
                {
                    // Creation runs under the shared lock, so concurrent callers for the same key
                    // wait and then reuse this entry.
                    entry = new DohClientEntry(CreateDohClient(timeout, allowAutoRedirect, ProxyManager.Current.Clone()));
                    _dohClientCache.Add(key, entry);
                }
                entry.Users++;
                return new DohClientLease(entry);
            }
        }

        /// <summary>
        /// UseProxy is false because proxy routing, if any, is done inside the connect callback
        /// through ConnectDohAddressAsync. The five-minute pooled lifetime forces new connections,
        /// and each new connection runs the callback and its address selection again.
        /// </summary>
        private static HttpClient CreateDohClient(int timeout, bool allowAutoRedirect, ProxySettings configuredProxy)
        {
            var handler = new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = allowAutoRedirect,
                MaxAutomaticRedirections = 10,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.All,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectCallback = (context, token) => DohConnectCallbackAsync(context, token, configuredProxy)
            };
            // The HttpClient timeout bounds the whole request, separately from the 1500 ms
            // per-address connect budget.
            return new HttpClient(new HttpCaptureHandler(handler, "HttpHelper")) { Timeout = TimeSpan.FromMilliseconds(timeout) };
        }

        /// <summary>
        /// Returns true only when the SDK produced an answer whose status is not "not_managed", and
        /// that answer has then been stored on the request. It returns false without any lookup for
        /// an IP-literal host. It also returns false when the resolver returns null, for example on
        /// failure or timeout. Record type 1 is the DNS A type.
        /// </summary>
        internal static async Task<bool> PrepareDohRouteAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var host = request.RequestUri!.DnsSafeHost;
            // An IP literal needs no name resolution.
            if (IPAddress.TryParse(host, out _)) return false;
            HttpCaptureDiagnostics.Route(request, "—", "SDK解析中");
            var answer = await DohRouteResolver.ResolveAsync(host, 1,
                token => DohDnsIntegration.ResolveAsync(host, 1, token), cancellationToken).ConfigureAwait(false);
            if (answer == null)
            {
                HttpCaptureDiagnostics.Route(request, "不走sdk", "SDK预解析失败或超时，使用普通网络");
                return false;
            }
            // A host the SDK does not manage is not given a stored answer.
            if (answer.Status == "not_managed")
            {
                HttpCaptureDiagnostics.Route(request, "不走sdk", "未命中SDK受管名单，连接信息待采集");
                return false;
            }
            request.Options.Set(DohAnswerKey, (host, answer));
            // The route label distinguishes answers served from the SDK cache from fresh ones.
            HttpCaptureDiagnostics.Route(request, answer.Source == "cache" ? "SDK缓存" : "命中", DescribeDohAnswer(answer));
            LogHelper.Quote.LogDebug($"[DoH.SDK] event=http.route host={host} status={answer.Status} source={answer.Source}");
            return true;
        }

        /// <summary>
        /// Runs for every new connection the DoH handler opens. It picks an answer, dials its
        /// addresses in order, then tries a system-DNS answer, and throws if every address fails.
        /// </summary>
        private static async ValueTask<Stream> DohConnectCallbackAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken,
            ProxySettings configuredProxy)
        {
            var host = context.DnsEndPoint.Host;
            // The endpoint host is kept as-is when it equals the request's host, ignoring case.
            // Otherwise it is trimmed, stripped of a trailing dot and lower-cased. For example,
            // "Example.COM." becomes "example.com".
            var resolveHost = string.Equals(host, context.InitialRequestMessage.RequestUri?.DnsSafeHost, StringComparison.OrdinalIgnoreCase)
                ? host : host.Trim().TrimEnd('.').ToLowerInvariant();
            DnsDohAnswer? answer = null;
            // Prefers an answer already prepared for this request. Only an exact host hit is
            // recorded as an SDK-cache route. Without a prepared answer, the host is resolved now.
            if (DohRouteResolver.TryGetCachedAnswer(context.InitialRequestMessage, resolveHost, out var preparedAnswer, out var exactPreparedHostHit))
            {
                answer = preparedAnswer;
                if (exactPreparedHostHit)
                    HttpCaptureDiagnostics.Route(context.InitialRequestMessage, "SDK缓存", DescribeDohAnswer(answer));
            }
            else answer = await DohRouteResolver.ResolveAsync(resolveHost, 1,
                    token => DohDnsIntegration.ResolveAsync(resolveHost, 1, token), cancellationToken).ConfigureAwait(false);
            // With no answer, the connection goes through the ordinary ConnectCallbackAsync path,
            // which resolves through DnsCache and dials directly.
            if (answer == null)
            {
                var stream = await ConnectCallbackAsync(context, cancellationToken).ConfigureAwait(false);
                LogHelper.Quote.LogInfo($"[DoH.SDK] event=http.System connected host={host} port={context.DnsEndPoint.Port}");
                return stream;
            }
            // last holds the most recent failure so the final exception can carry it as the inner
            // exception. It stays null if no address was ever dialed.
            Exception? last = null;
            // Shared by both passes and the fallback, so an IP that appears in several lists is
            // dialed at most once.
            var tried = new HashSet<IPAddress>();
            // The pass for family 1 (A) runs before 28 (AAAA). Each pass uses the family-specific
            // list when it is non-empty and the full Addresses list otherwise. For example, with
            // Addresses [a, b], IPv4 [a] and IPv6 empty, the first pass dials a. The second pass
            // walks Addresses, skips a and dials b.
            foreach (var family in new ushort[] { 1, 28 })
            {
                var selection = answer!.Addresses;
                if (family == 1 && answer.IPv4Addresses.Length > 0)
                    selection = answer.IPv4Addresses;
                else if (family == 28 && answer.IPv6Addresses.Length > 0)
                    selection = answer.IPv6Addresses;

                foreach (var value in selection)
                {
                    // Strings that do not parse as IP addresses are skipped silently.
                    if (!IPAddress.TryParse(value, out var address) || !tried.Add(address)) continue;
                    // The first successful connection wins and its address is recorded in the
                    // route diagnostics. A failure is logged and the loop moves on to the next
                    // address.
                    try { var stream = await ConnectDohAddressAsync(address, context, configuredProxy, cancellationToken).ConfigureAwait(false);
                        HttpCaptureDiagnostics.Route(context.InitialRequestMessage, "命中", DescribeDohAnswer(answer, address));
                        return stream; }
                    catch (Exception ex) { last = ex; LogHelper.Quote.LogInfo($"[DoH.SDK] event=http.socket.error host={host} ip={address} port={context.DnsEndPoint.Port} error={HttpFailureLogFormatter.Format("connect", host, ex)}"); }
                }
            }
            // Reached only after every SDK address has failed. The system-DNS answer is asked for
            // through the same resolver wrapper.
            var fallback = await DohRouteResolver.ResolveSystemAsync(host, 1, token => DohDnsIntegration.ResolveSystemAsync(host, 1, token), cancellationToken).ConfigureAwait(false);
            // Skipped when the fallback is null or compares equal to the answer already tried.
            // Within it, addresses already dialed are still skipped through tried.
            if (fallback != null && fallback != answer)
            {
                foreach (var family in new ushort[] { 1, 28 })
                {
                    var fallbackSelection = fallback.Addresses;
                    if (family == 1 && fallback.IPv4Addresses.Length > 0)
                        fallbackSelection = fallback.IPv4Addresses;
                    else if (family == 28 && fallback.IPv6Addresses.Length > 0)
                        fallbackSelection = fallback.IPv6Addresses;

                    foreach (var value in fallbackSelection)
                    {
                        if (!IPAddress.TryParse(value, out var address) || !tried.Add(address)) continue;
                        try
                        {
                            var stream = await ConnectDohAddressAsync(address, context, configuredProxy, cancellationToken).ConfigureAwait(false);
                            HttpCaptureDiagnostics.Route(context.InitialRequestMessage, "命中", DescribeDohAnswer(fallback, address));
                            return stream;
                        }
                        catch (Exception ex)
                        {
                            last = ex;
                            LogHelper.Quote.LogInfo($"[DoH.SDK] event=http.socket.error host={host} ip={address} port={context.DnsEndPoint.Port} error={HttpFailureLogFormatter.Format("connect", host, ex)}");
                        }
                    }
                }
            }
            // Thrown when no address parsed or every attempt failed. The last failure, if any, is
            // attached as the inner exception.
            throw new InvalidOperationException($"DoH SDK answer had no reusable address for {host}.", last);
        }

        /// <summary>
        /// Builds a label from the answer's Source, then either the connected address or the first
        /// four resolved addresses. For example, a "doh2" answer with five addresses and no
        /// connected address lists only the first four, joined by ", ".
        /// </summary>
        private static string DescribeDohAnswer(DnsDohAnswer answer, IPAddress? connected = null)
        {
            var source = answer.Source switch { "cache" => "SDK缓存", "doh2" => "DoH", "system" => "SDK系统DNS兜底", _ => "SDK" };
            return source + " · " + (connected?.ToString() ?? string.Join(", ", answer.Addresses.Take(4))) + (connected == null ? "（解析结果）" : "（已连接）");
        }

        /// <summary>
        /// Dials one chosen address, either directly or through the configured proxy. The connect
        /// is bounded by 1500 ms of its own and is also cancelled by the caller's token.
        /// </summary>
        private static async ValueTask<NetworkStream> ConnectDohAddressAsync(IPAddress address, SocketsHttpConnectionContext context,
            ProxySettings proxy, CancellationToken cancellationToken)
        {
            // The attempt budget is local and shorter than the caller's total time, so a
            // silently blackholed address fails fast.
            using var attemptBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attemptBudget.CancelAfter(1500);
            // When only the local budget expired, the OperationCanceledException becomes a
            // SocketException with TimedOut. When the caller's own token was cancelled, the
            // cancellation propagates unchanged.
            try
            {
                // None and System dial the address directly. For Http and Socks5, the proxy is
                // given the IP string, not the host name, so it connects to the address chosen here.
                var stream = proxy.Type is ProxyType.None or ProxyType.System ? await ConnectToAddressAsync(address, context, attemptBudget.Token).ConfigureAwait(false)
                    : (await SocksProxyConnector.ConnectAsync(proxy, address.ToString(), context.DnsEndPoint.Port, 1500, attemptBudget.Token)
                        .ConfigureAwait(false)).GetStream();
                // Logs the proxy type, not the proxy settings, so no proxy credentials appear.
                LogHelper.Quote.LogInfo($"[DoH.SDK] event=http.connected host={context.DnsEndPoint.Host} ip={address} port={context.DnsEndPoint.Port} userProxy={proxy.Type}");
                return stream;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new SocketException((int)SocketError.TimedOut); }
        }

        /// <summary>
        /// A null ProxyManager.Current is treated as System mode. An Http or Socks5 mode whose
        /// settings fail IsValid throws before any handler is built, so nothing is cached for that
        /// key.
        /// </summary>
        private static HttpClient CreateClient(int timeout, bool allowAutoRedirect)
        {
            var proxy = ProxyManager.Current;
            var mode = proxy?.Type ?? ProxyType.System;
            if ((mode == ProxyType.Http || mode == ProxyType.Socks5) && (proxy == null || !proxy.IsValid()))
                throw new InvalidOperationException($"Configured {mode} proxy is incomplete.");
            // These pool settings apply in every mode. Idle connections close after two minutes,
            // and at most ten connections are opened per server.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                AutomaticDecompression = DecompressionMethods.All,
                AllowAutoRedirect = allowAutoRedirect,
                MaxAutomaticRedirections = 10,
                MaxConnectionsPerServer = 10,
                UseCookies = false
            };
            switch (mode)
            {
                // SOCKS5 bypasses the handler's proxy support. The connect callback opens the
                // tunnel itself and passes the host name to the proxy.
                case ProxyType.Socks5 when proxy!.IsValid():
                    {
                        handler.UseProxy = false;
                        var capturedProxy = proxy;
                        handler.ConnectCallback = (context, ct) => ProxyConnectCallbackAsync(context, ct, capturedProxy);
                        break;
                    }
                // An HTTP proxy uses the handler's built-in proxy support through a WebProxy.
                case ProxyType.Http when proxy!.IsValid():
                    handler.Proxy = BuildWebProxy(proxy);
                    handler.UseProxy = true;
                    break;
                // UseProxy with a null Proxy makes SocketsHttpHandler use the default system
                // proxy. When a proxy applies, the connect callback receives the proxy's endpoint
                // rather than the target's.
                case ProxyType.System:
                    handler.UseProxy = true;
                    handler.Proxy = null;
                    handler.ConnectCallback = ConnectCallbackAsync;
                    break;
                // Direct mode, and any other mode, dials through the custom connect callback with
                // no proxy.
                default:
                    handler.ConnectCallback = ConnectCallbackAsync;
                    handler.UseProxy = false;
                    break;
            }
            LogHttpClientMode(timeout, mode, proxy);
            return new HttpClient(new HttpCaptureHandler(handler, "HttpHelper")) { Timeout = TimeSpan.FromMilliseconds(timeout) };
        }

        /// <summary>
        /// Tunnels through the SOCKS connector with a 6000 ms connect timeout. The proxy resolves
        /// the host name, so the target IP is never known here. The returned stream owns the
        /// socket. Failures are logged with masked proxy settings and then rethrown.
        /// </summary>
        private static async ValueTask<Stream> ProxyConnectCallbackAsync(SocketsHttpConnectionContext context,
            CancellationToken cancellationToken, ProxySettings proxy)
        {
            try
            {
                var client = await SocksProxyConnector.ConnectAsync(proxy, context.DnsEndPoint.Host, context.DnsEndPoint.Port,
                    6000, cancellationToken).ConfigureAwait(false);
                HttpCaptureDiagnostics.Route(context.InitialRequestMessage, "不走sdk", "代理解析 · 目标IP不可见");
                return new NetworkStream(client.Client, ownsSocket: true);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Http via proxy {proxy.ToMaskedLogString()} failed: "
                    + HttpFailureLogFormatter.Format("proxy-connect", context.DnsEndPoint.Host, ex));
                throw;
            }
        }

        /// <summary>
        /// The scheme is "socks5" only for Socks5 settings. A null password becomes an empty string
        /// when credentials are present.
        /// </summary>
        private static IWebProxy BuildWebProxy(ProxySettings settings)
        {
            var scheme = settings.Type == ProxyType.Socks5 ? "socks5" : "http";
            var proxy = new WebProxy(new Uri($"{scheme}://{settings.Host}:{settings.Port}"));
            if (settings.HasCredentials)
                proxy.Credentials = new NetworkCredential(settings.Username, settings.Password ?? string.Empty);
            return proxy;
        }

        /// <summary>
        /// Writes one log line naming the route for the mode, with the proxy masked or "none".
        /// </summary>
        private static void LogHttpClientMode(int timeout, ProxyType mode, ProxySettings? proxy)
        {
            switch (mode)
            {
                case ProxyType.Http:
                    LogHelper.Quote.LogInfo($"HttpClientFactory.CreateClient: timeout={timeout}ms, route=custom-http-proxy, current={proxy?.ToMaskedLogString() ?? "none"}");
                    return;
                case ProxyType.Socks5:
                    LogHelper.Quote.LogInfo($"HttpClientFactory.CreateClient: timeout={timeout}ms, route=custom-socks5-proxy, current={proxy?.ToMaskedLogString() ?? "none"}");
                    return;
                case ProxyType.System:
                    LogHelper.Quote.LogInfo($"HttpClientFactory.CreateClient: timeout={timeout}ms, route=system-proxy, current={proxy?.ToMaskedLogString() ?? "none"}");
                    return;
                default:
                    LogHelper.Quote.LogInfo($"HttpClientFactory.CreateClient: timeout={timeout}ms, route=direct, current={proxy?.ToMaskedLogString() ?? "none"}");
                    return;
            }
        }

        /// <summary>
        /// Connects through the ordinary path. It first tries the DnsCache primary address with
        /// 1500 ms. On an unreachable or timeout error, it tries other IPv4 addresses from system
        /// DNS, then the other address family. If nothing connects, the original error is rethrown.
        /// Any failure is logged once more by the outer catch.
        /// </summary>
        private static async ValueTask<Stream> ConnectCallbackAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
        {
            try
            {
                var (primaryAddress, resolutionSource) = await DnsCache.ResolveAsync(context.DnsEndPoint.Host).ConfigureAwait(false);

                Stream? result = null;
                try
                {
                    // 使用 1.5 秒超时快速尝试主地址
                    result = await ConnectToAddressWithTimeoutAsync(primaryAddress, context, 1500).ConfigureAwait(false);
                    ReportOrdinaryConnection(context, primaryAddress, resolutionSource);
                    return result;
                }
                catch (Exception ex) when (ex is SocketException { SocketErrorCode: SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.TimedOut }
                    || ex is OperationCanceledException)
                {
                    // Only NetworkUnreachable, HostUnreachable, TimedOut or a cancellation leads
                    // here. Other errors go straight to the outer catch.
                    var host = context.DnsEndPoint.Host;
                    var primaryType = primaryAddress.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
                    LogHelper.Quote.LogWarn($"Primary {primaryType} connection failed for {host}, trying alternatives...");

                    // 如果主地址是 IPv4，尝试其余可用的 IPv4 地址
                    if (primaryAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Drops the host's DnsCache entry before asking system DNS. The primary
                        // address itself is excluded from the alternatives that follow.
                        DnsCache.Clear(host);
                        // 降级阶段允许使用系统 DNS（兜底）
                        var hostEntry = await Dns.GetHostEntryAsync(host, cancellationToken).ConfigureAwait(false);
                        // 使用系统 DNS 返回的其余 IPv4 地址
                        var allIPv4 = hostEntry.AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Where(a => !a.Equals(primaryAddress)).ToList();

                        // 尝试所有 IPv4 地址（不仅仅是第一个）
                        for (int i = 0; i < allIPv4.Count; i++)
                        {
                            // Each alternative gets its own 1500 ms budget. For example, three
                            // extra IPv4 addresses can add up to about 4.5 seconds before the
                            // other family is tried.
                            try
                            {
                                LogHelper.Quote.LogInfo($"Trying alternative IPv4 {i + 1}/{allIPv4.Count}: {allIPv4[i]} for {host}");
                                result = await ConnectToAddressWithTimeoutAsync(allIPv4[i], context, 1500).ConfigureAwait(false);
                                ReportOrdinaryConnection(context, allIPv4[i], "系统DNS");
                                return result;
                            }
                            catch (Exception innerEx)
                            {
                                LogHelper.Quote.LogInfo("Alternative IPv4 connection failed: " + HttpFailureLogFormatter.Format("connect-alternative", host, innerEx));
                            }
                        }
                        LogHelper.Quote.LogWarn("All IPv4 addresses failed for " + host + ", trying IPv6...");
                    }

                    // 降级：尝试另一种地址类型
                    var alternativeFamily = primaryAddress.AddressFamily == AddressFamily.InterNetwork ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
                    // This name is used only in the final error log.
                    var alternativeType = alternativeFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
                    // Asks DnsCache for an address of the opposite family. A null result means
                    // none is available.
                    var alternativeAddress = await DnsCache.ResolveAlternativeAsync(host, alternativeFamily).ConfigureAwait(false);
                    if (alternativeAddress != null)
                    {
                        // This last attempt has no per-attempt timeout and is bounded only by the
                        // caller's token.
                        var connectedStream = await ConnectToAddressAsync(alternativeAddress, context, cancellationToken).ConfigureAwait(false);
                        ReportOrdinaryConnection(context, alternativeAddress, "系统DNS");
                        return connectedStream;
                    }

                    // The original exception is rethrown with its stack trace preserved, rather
                    // than an exception from an alternative attempt.
                    LogHelper.Quote.LogError($"No {alternativeType} address available for {host}, giving up");
                    // Re-throw the original exception
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                }
                return result;
            }
            catch (Exception ex)
            {
                // Every failure passing through here is logged, including the original exception
                // rethrown above, and then propagated.
                LogHelper.Quote.LogError(HttpFailureLogFormatter.Format("connect", context.DnsEndPoint.Host, ex));
                throw;
            }
        }

        /// <summary>
        /// The connection counts as proxied when the endpoint host differs from the request's host,
        /// which is the case when the handler connects to a proxy.
        /// </summary>
        private static void ReportOrdinaryConnection(SocketsHttpConnectionContext context, IPAddress? address, string source)
        {
            var proxied = !string.Equals(context.DnsEndPoint.Host, context.InitialRequestMessage.RequestUri?.DnsSafeHost,
                StringComparison.OrdinalIgnoreCase);
            HttpCaptureDiagnostics.Route(context.InitialRequestMessage, "不走sdk",
                $"{(proxied ? "代理地址 · " : "")}{source} · {address}（已连接）");
        }

        /// <summary>
        /// NoDelay turns off Nagle's algorithm. On success, the NetworkStream owns the socket and
        /// closes it. On failure, the socket is disposed here before the exception propagates.
        /// </summary>
        private static async ValueTask<NetworkStream> ConnectToAddressAsync(IPAddress ipAddress, SocketsHttpConnectionContext context, CancellationToken cancellationToken)
        {
            var addressType = ipAddress.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
            LogHelper.Quote.LogDebug($"Connecting to {context.DnsEndPoint.Host} -> {addressType} {ipAddress}:{context.DnsEndPoint.Port}");

            var socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };

            try
            {
                await socket.ConnectAsync(ipAddress, context.DnsEndPoint.Port, cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The timeout token here is not linked to any caller token. Ownership of the socket is
        /// handled as in ConnectToAddressAsync.
        /// </summary>
        private static async ValueTask<NetworkStream> ConnectToAddressWithTimeoutAsync(IPAddress ipAddress,
            SocketsHttpConnectionContext context, int timeoutMs = 1500)
        {
            // 创建 TCP 连接超时取消令牌（默认 1.5 秒，快速降级以保证整体性能）
            using var cts = new CancellationTokenSource(timeoutMs);

            var addressType = ipAddress.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
            LogHelper.Quote.LogDebug($"Connecting to {context.DnsEndPoint.Host} -> {addressType} {ipAddress}:{context.DnsEndPoint.Port} (timeout: {timeoutMs}ms)");

            var socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };

            try
            {
                await socket.ConnectAsync(ipAddress, context.DnsEndPoint.Port, cts.Token).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Marks every ordinary client retired and empties both caches, so the next Acquire call
        /// builds fresh clients. Clients with no leases are disposed now. Leased ones are disposed
        /// by ReleaseClient when their last lease ends.
        /// </summary>
        public static void ClearAllClients()
        {
            var retired = new List<HttpClient>();
            lock (_clientCacheLock)
            {
                foreach (var cachedClient in _clientCache.Values)
                {
                    cachedClient.IsRetired = true;
                    if (cachedClient.ActiveLeases != 0) continue;
                    // IsDisposed is set under the lock so a later ReleaseClient cannot dispose the
                    // same client again.
                    cachedClient.IsDisposed = true;
                    retired.Add(cachedClient.Client);
                }
                retired.AddRange(RetireDohClients());
                _clientCache.Clear();
            }
            // Disposal runs outside the lock, so slow or failing disposals never hold it.
            foreach (var client in retired) DisposeClient(client);
        }

        /// <summary>
        /// Counts one lease back. It ignores a call when the count is already zero. It disposes the
        /// client only when it is retired, has no leases left and was not yet disposed.
        /// </summary>
        private static void ReleaseClient(CachedClient cachedClient)
        {
            HttpClient? disposable = null;
            lock (_clientCacheLock)
            {
                if (cachedClient.ActiveLeases <= 0) return;
                cachedClient.ActiveLeases--;
                if (!cachedClient.IsRetired || cachedClient.ActiveLeases != 0 || cachedClient.IsDisposed) return;
                cachedClient.IsDisposed = true;
                disposable = cachedClient.Client;
            }
            if (disposable != null) DisposeClient(disposable);
        }

        /// <summary>
        /// A disposal failure is logged and swallowed, so retirement of other clients continues.
        /// </summary>
        private static void DisposeClient(HttpClient client)
        {
            try
            {
                client.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(HttpFailureLogFormatter.Format("dispose-client", string.Empty, ex));
            }
        }

        /// <summary>
        /// Retires only the DoH cache and leaves ordinary clients untouched.
        /// </summary>
        internal static void ClearDohClients()
        {
            HttpClient[] retired;
            lock (_clientCacheLock) retired = RetireDohClients();
            foreach (var client in retired) DisposeClient(client);
        }

        /// <summary>
        /// Callers must hold _clientCacheLock. An entry still in use is marked Retired and disposed
        /// by its last DohClientLease.
        /// </summary>
        private static HttpClient[] RetireDohClients()
        {
            var retired = new List<HttpClient>();
            foreach (var entry in _dohClientCache.Values)
            {
                entry.Retired = true;
                if (entry.Users == 0) retired.Add(entry.Client);
            }
            _dohClientCache.Clear();
            return retired.ToArray();
        }

        /// <summary>
        /// Dispose swaps the field to null atomically, so repeated or concurrent Dispose calls
        /// release the lease only once. Reading Client after Dispose throws
        /// ObjectDisposedException.
        /// </summary>
        internal sealed class ClientLease : IDisposable
        {
            private CachedClient? _cachedClient;

            internal ClientLease(CachedClient cachedClient)
            {
                _cachedClient = cachedClient;
            }

            internal HttpClient Client => _cachedClient?.Client
                ?? throw new ObjectDisposedException(nameof(ClientLease));

            public void Dispose()
            {
                var cachedClient = Interlocked.Exchange(ref _cachedClient, null);
                if (cachedClient != null) ReleaseClient(cachedClient);
            }
        }

        /// <summary>
        /// One cached client and its lease state. Every property except Client changes only under
        /// _clientCacheLock.
        /// </summary>
        internal sealed class CachedClient
        {
            public CachedClient(HttpClient client)
            {
                Client = client;
            }

            internal HttpClient Client { get; }
            internal int ActiveLeases { get; set; }
            internal bool IsRetired { get; set; }
            internal bool IsDisposed { get; set; }
        }

        /// <summary>
        /// The DoH counterpart of CachedClient. Users and Retired are read and written only under
        /// _clientCacheLock.
        /// </summary>
        internal sealed class DohClientEntry
        {
            internal int Users;
            internal bool Retired;
            public DohClientEntry(HttpClient client) => Client = client;
            internal HttpClient Client { get; }
        }

        /// <summary>
        /// Behaves like ClientLease for the DoH cache. Its Dispose does the release inline instead
        /// of calling ReleaseClient.
        /// </summary>
        internal sealed class DohClientLease : IDisposable
        {
            private DohClientEntry? _entry;
            public DohClientLease(DohClientEntry entry) => _entry = entry;
            internal HttpClient Client => _entry?.Client ?? throw new ObjectDisposedException(nameof(DohClientLease));
            public void Dispose()
            {
                var entry = Interlocked.Exchange(ref _entry, null);
                if (entry == null) return;
                var dispose = false;
                // The client is disposed only when it was retired and this was its last user. The
                // disposal happens after the lock is released.
                lock (_clientCacheLock) { entry.Users--; dispose = entry.Retired && entry.Users == 0; }
                if (dispose) DisposeClient(entry.Client);
            }
        }
    }

    #region HttpFailureLogFormatter

    /// <summary>
    /// Produces bounded diagnostics for HTTP failures. Full URIs, headers, bodies, cookies and proxy
    /// usernames are intentionally excluded because upstream responses may echo request input.
    /// </summary>
    internal static class HttpFailureLogFormatter
    {
        /// <summary>
        /// The host is blanked when Uri.CheckHostName rejects it, for example for an empty string.
        /// Socket errors and HTTP request errors add their specific codes. A timeout, for example,
        /// yields "stage=connect, host=…, type=SocketException, hresult=…, socketError=TimedOut".
        /// </summary>
        internal static string Format(string stage, string host, Exception exception)
        {
            var safeHost = Uri.CheckHostName(host) == UriHostNameType.Unknown ? string.Empty : host;
            var text = $"stage={stage}, host={safeHost}, type={exception.GetType().Name}, hresult={exception.HResult}";
            if (exception is SocketException socket) text += $", socketError={socket.SocketErrorCode}";
            if (exception is HttpRequestException request)
            {
                text += $", httpRequestError={request.HttpRequestError}";
                // The status code is written as its number, for example 404, and only when the
                // exception carries one.
                if (request.StatusCode is { } status) text += $", statusCode={(int)status}";
            }
            return text;
        }
    }

    #endregion
}
