/*
 * Opens TCP connections for the QuoteCore protocol layer and installs them, along with logging,
 * auth-token lookup and push-response caching, as the layer's host services.
 * ProtocolHostConfigurator wires these callbacks into ProtocolHostServices. ProxyTcpConnector
 * chooses a route from ProxyManager.Current: a configured SOCKS5/HTTP proxy, a system proxy
 * resolved per target, or a direct connection. It logs the chosen route with the proxy details
 * masked. On success it turns on TCP keepalive, and on failure it logs before the error reaches
 * the caller.
 */
using GalvaRia.Http.Proxy;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.QuoteCore.Protocols;
using System.Net.Sockets;

namespace GalvaRia.QuoteCenter
{
    internal static class ProtocolHostConfigurator
    {
        /// <summary>
        /// Builds one services bundle per call. Token packs come from the given auth runtime,
        /// pushed responses go to the DataResponseDataCenter singleton's cache, and every protocol
        /// TCP connect goes through ProxyTcpConnector.ConnectAsync.
        /// </summary>
        internal static void EnsureConfigured(IQuoteAuthRuntime quoteAuthRuntime)
        {
            // Checked before building the bundle because the method group GetAuthTokenPack must be
            // bound to a live runtime instance.
            ArgumentNullException.ThrowIfNull(quoteAuthRuntime);

            ProtocolHostServices.TryConfigure(new ProtocolHostServices
            {
                Logger = new QuoteLogAdapter(),
                GetAuthTokenPack = quoteAuthRuntime.GetAuthTokenPack,
                CachePushResponse = response => Data.DataResponseDataCenter.GetInstance().CachePushDataResponse(response),
                TcpConnector = ProxyTcpConnector.ConnectAsync
            }, false);
        }

        /// <summary>
        /// Forwards each protocol log level to the matching LogHelper.Quote method, so protocol
        /// messages land in the quote log.
        /// </summary>
        private sealed class QuoteLogAdapter : IProtocolLogger
        {
            public void LogDebug(string msg) => LogHelper.Quote.LogDebug(msg);
            public void LogInfo(string msg) => LogHelper.Quote.LogInfo(msg);
            public void LogWarn(string msg) => LogHelper.Quote.LogWarn(msg);
            public void LogError(string msg) => LogHelper.Quote.LogError(msg);
        }
    }

    internal static class ProxyTcpConnector
    {
        /// <summary>
        /// With these keepalive values, a peer that goes silent is normally dropped after about 60
        /// + 3 × 10 = 90 seconds without traffic.
        /// </summary>
        private const int QuoteTcpKeepAliveIdleSeconds = 60;
        private const int QuoteTcpKeepAliveIntervalSeconds = 10;
        private const int QuoteTcpKeepAliveRetryCount = 3;

        /// <summary>
        /// connectTimeout is in milliseconds. It bounds the direct connect here and is passed
        /// unchanged to the proxy connector.
        /// </summary>
        internal static async Task<TcpClient> ConnectAsync(string host, int port, int connectTimeout)
        {
            var configured = ProxyManager.Current;
            // An explicit SOCKS5 or HTTP proxy that fails IsValid is rejected outright instead of
            // silently falling back to a direct connection.
            if (configured.Type is ProxyType.Socks5 or ProxyType.Http && !configured.IsValid())
                throw new InvalidOperationException($"Configured {configured.Type} proxy is incomplete.");

            var effective = ResolveEffectiveProxy(configured, host, port);
            // A proxy is used only if the resolved settings are enabled and valid. Example: a
            // System type whose resolver returns null or a disabled entry goes direct.
            bool usesProxy = effective?.IsEnabled == true && effective.IsValid();
            // Labels the route for the logs. With a proxy in use it is "system-proxy-resolved" for
            // System and "custom-proxy-configured" otherwise. Without one it is
            // "system-proxy-bypassed" for System and "direct" for any other type.
            string routeSource = usesProxy ? configured.Type == ProxyType.System ? "system-proxy-resolved" : "custom-proxy-configured" : configured.Type == ProxyType.System ? "system-proxy-bypassed" : "direct";
            // The snapshot shows the proxy actually used, or the configured settings when going
            // direct. ToMaskedLogString keeps the proxy details masked in the logs.
            string routeSnapshot = (usesProxy ? effective! : configured).ToMaskedLogString();
            LogHelper.Quote.LogInfo($"QuoteCore TCP connect: target={host}:{port}, route={routeSource}, current={routeSnapshot}");

            if (usesProxy)
            {
                try
                {
                    // On the proxy path the timeout is handed to SocksProxyConnector together with
                    // the effective settings. Failures are logged here and then rethrown
                    // unchanged.
                    var client = await SocksProxyConnector.ConnectAsync(effective!, host, port, connectTimeout).ConfigureAwait(false);
                    ConfigureQuoteTcpKeepAlive(client, host, port, routeSource);
                    return client;
                }
                catch (Exception ex)
                {
                    LogConnectFailure(host, port, routeSource, routeSnapshot, ex);
                    throw;
                }
            }

            // An IPv6 literal gets an IPv6 client. Any other host, including a DNS name, uses the
            // default client, which resolves the name when it connects.
            var directClient = System.Net.IPAddress.TryParse(host, out var hostAddress) && hostAddress.AddressFamily == AddressFamily.InterNetworkV6
                ? new TcpClient(AddressFamily.InterNetworkV6)
                : new TcpClient();
            // The timer starts when this source is created. Its token cancels the direct
            // ConnectAsync once connectTimeout milliseconds have passed.
            using var directTimeout = new CancellationTokenSource(connectTimeout);
            try
            {
                await directClient.ConnectAsync(host, port, directTimeout.Token).ConfigureAwait(false);
                ConfigureQuoteTcpKeepAlive(directClient, host, port, routeSource);
                return directClient;
            }
            catch (OperationCanceledException) when (directTimeout.IsCancellationRequested)
            {
                // Only a cancellation caused by the timeout token reaches this branch. The client
                // is disposed and the error is rethrown as a TimeoutException that carries the
                // target and the timeout.
                directClient.Dispose();
                LogHelper.Quote.LogError($"QuoteCore TCP connect timeout: target={host}:{port}, route={routeSource}, current={routeSnapshot}, timeout={connectTimeout}ms");
                throw new TimeoutException($"TCP connect timeout: {host}:{port}, timeout={connectTimeout}ms");
            }
            catch (Exception ex)
            {
                // Every other failure disposes the half-built client, logs it and rethrows the
                // original exception.
                directClient.Dispose();
                LogConnectFailure(host, port, routeSource, routeSnapshot, ex);
                throw;
            }
        }

        /// <summary>
        /// Socket errors are logged with the numeric and named SocketErrorCode. Any other exception
        /// is logged with its type name.
        /// </summary>
        private static void LogConnectFailure(string host, int port, string routeSource, string routeSnapshot, Exception ex)
        {
            if (ex is SocketException socketException)
                LogHelper.Quote.LogError($"QuoteCore TCP connect failed: target={host}:{port}, route={routeSource}, current={routeSnapshot}, socketError={(int)socketException.SocketErrorCode}/{socketException.SocketErrorCode}, message={socketException.Message}");
            else
                LogHelper.Quote.LogError($"QuoteCore TCP connect failed: target={host}:{port}, route={routeSource}, current={routeSnapshot}, exType={ex.GetType().Name}, message={ex.Message}");
        }

        /// <summary>
        /// Enables keepalive at the socket level first, then tries each TCP tuning option on its
        /// own. One unsupported option is recorded in the log line and does not stop the others. A
        /// failure enabling keepalive itself only logs a warning, so the connection is still
        /// returned.
        /// </summary>
        private static void ConfigureQuoteTcpKeepAlive(TcpClient tcpClient, string host, int port, string routeSource)
        {
            try
            {
                var socket = tcpClient.Client;
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                var idle = TrySetTcpKeepAliveOption(socket, SocketOptionName.TcpKeepAliveTime, QuoteTcpKeepAliveIdleSeconds);
                var interval = TrySetTcpKeepAliveOption(socket, SocketOptionName.TcpKeepAliveInterval, QuoteTcpKeepAliveIntervalSeconds);
                var retry = TrySetTcpKeepAliveOption(socket, SocketOptionName.TcpKeepAliveRetryCount, QuoteTcpKeepAliveRetryCount);
                LogHelper.Quote.LogInfo($"QuoteCore TCP keepalive configured: target={host}:{port}, route={routeSource}, idle={idle}, interval={interval}, retry={retry}");
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException or PlatformNotSupportedException)
            {
                LogHelper.Quote.LogWarn($"QuoteCore TCP keepalive unavailable: target={host}:{port}, route={routeSource}, exType={ex.GetType().Name}, message={ex.Message}");
            }
        }

        /// <summary>
        /// Returns the applied value, or "skipped(ExceptionType)", as text for the keepalive log
        /// line instead of throwing.
        /// </summary>
        private static string TrySetTcpKeepAliveOption(Socket socket, SocketOptionName optionName, int value)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Tcp, optionName, value);
                return value.ToString();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or PlatformNotSupportedException)
            {
                return "skipped(" + ex.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Returns null for None, for unknown types and for invalid explicit proxies. For System,
        /// the resolver picks a proxy, or none, for this specific host and port.
        /// </summary>
        private static ProxySettings? ResolveEffectiveProxy(ProxySettings configured, string host, int port)
        {
            return configured.Type switch
            {
                ProxyType.None => null,
                ProxyType.Socks5 or ProxyType.Http => configured.IsValid() ? configured : null,
                ProxyType.System => SystemProxyResolver.ResolveForTcpTarget(host, port),
                _ => null
            };
        }
    }
}
