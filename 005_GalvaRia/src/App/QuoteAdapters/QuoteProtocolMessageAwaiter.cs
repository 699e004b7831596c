/*
 * Gives the quote protocol layer its host services, including the TCP connect routine it uses as
 * its connector. The bridge registers four hooks: a logger that writes to the quote log, a token
 * getter from the auth runtime, a hook that caches pushed responses in the data center, and
 * TcpConnectHelper.ConnectTcpAsync. The connect routine reads the current proxy settings and picks
 * a proxied or direct route. It then applies TCP keepalive to the connected client and logs the
 * route, the masked settings and any failure. Keepalive errors only log a warning, while connect
 * errors and timeouts are logged and rethrown to the protocol layer.
 */
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.QuoteCenter.Data;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Model;
using GalvaRia.Logging;
using System.Net;
using System.Net.Sockets;
using GalvaRia.Http.Proxy;

namespace App.QuoteAdapters;

/// <summary>
/// 行情中心协议运行时适配。
///
/// 向协议层注入认证、日志、连接和缓存能力。
/// </summary>
internal static class ProtocolHostBridge
{
    /// <summary>
    /// The token getter is bound as a method group, so each protocol call asks the runtime for its
    /// current token pack. The cache hook is a static lambda that looks up the data center instance
    /// on every push.
    /// </summary>
    internal static void ConfigureProtocolHost(IQuoteAuthRuntime quoteAuthRuntime)
    {
        ArgumentNullException.ThrowIfNull(quoteAuthRuntime);

        ProtocolHostServices.TryConfigure(new ProtocolHostServices
        {
            Logger = new ProtocolLoggerAdapter(),
            GetAuthTokenPack = quoteAuthRuntime.GetAuthTokenPack,
            CachePushResponse = static response => DataResponseDataCenter.GetInstance().CachePushDataResponse(response),
            TcpConnector = TcpConnectHelper.ConnectTcpAsync
        });
    }

    /// <summary>
    /// Forwards each protocol log level to the same level of the quote log, with the message
    /// unchanged.
    /// </summary>
    private sealed class ProtocolLoggerAdapter : IProtocolLogger
    {
        public void LogDebug(string msg) => LogHelper.Quote.LogDebug(msg);
        public void LogInfo(string msg) => LogHelper.Quote.LogInfo(msg);
        public void LogWarn(string msg) => LogHelper.Quote.LogWarn(msg);
        public void LogError(string msg) => LogHelper.Quote.LogError(msg);
    }
}

internal static class TcpConnectHelper
{
    // QuoteCore.Protocols 不依赖 Http.Proxy。这里把行情主机端口解析和具体连接策略
    // 注入回协议层，让所有行情 TCP 请求共享同一套代理/直连规则。
    internal static async Task<TcpClient> ConnectTcpAsync(string host, int port, int timeoutMs)
    {
        // Settings are read once per connect, so a change only affects later connections. An Http
        // or Socks5 proxy that fails validation raises an error instead of falling back to a
        // direct connection.
        var settings = ProxyManager.Current;
        if (settings.Type is ProxyType.Http or ProxyType.Socks5 && !settings.IsValid())
            throw new InvalidOperationException($"Configured {settings.Type} proxy is incomplete.");

        var connectionSettings = ResolveConnectionSettings(settings, host, port);

        // There are four log labels. A System proxy that resolved to usable settings is
        // system-proxy-resolved, and a valid custom proxy is custom-proxy-configured. A System
        // proxy with no usable result is system-proxy-bypassed, and everything else, such as type
        // None, is direct.
        var routeKind = connectionSettings?.IsEnabled == true && connectionSettings.IsValid()
            ? settings.Type == ProxyType.System ? "system-proxy-resolved" : "custom-proxy-configured"
            : settings.Type == ProxyType.System ? "system-proxy-bypassed" : "direct";
        // The log shows the resolved settings when they are used, and otherwise the configured
        // ones, in masked form only.
        var selectedSettings = connectionSettings?.IsEnabled == true && connectionSettings.IsValid()
            ? connectionSettings
            : settings;
        var maskedSettings = selectedSettings.ToMaskedLogString();
        LogHelper.Quote.LogInfo($"QuoteCore TCP connect: target={host}:{port}, route={routeKind}, current={maskedSettings}");

        // Enabled, valid resolved settings go through the proxy connector, and its failures are
        // logged with the route and rethrown unchanged.
        if (connectionSettings?.IsEnabled == true && connectionSettings.IsValid())
        {
            try
            {
                // SOCKS 通过 Http.Proxy 返回已经建立好隧道的 TcpClient,
                // QuoteCore 后续只继续读写这个流,不需要理解代理协议本身。
                var socks = await SocksProxyConnector.ConnectAsync(
                        connectionSettings,
                        host,
                        port,
                        timeoutMs)
                    .ConfigureAwait(false);
                ConfigureTcpKeepAlive(socks, host, port, routeKind);
                return socks;
            }
            catch (Exception ex)
            {
                LogTcpConnectError(host, port, routeKind, maskedSettings, ex);
                throw;
            }
        }

        // 直连使用标准 TcpClient。
        var client = IPAddress.TryParse(host, out var hostAddress) && hostAddress.AddressFamily == AddressFamily.InterNetworkV6
            ? new TcpClient(AddressFamily.InterNetworkV6)
            : new TcpClient();
        // The timeout source cancels after timeoutMs and bounds the whole direct connect.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            ConfigureTcpKeepAlive(client, host, port, routeKind);
            // On success the caller owns the client and must dispose it.
            return client;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only a cancel from this timeout source arrives here. The client is disposed because
            // it is never returned, and the cancel becomes a TimeoutException that names the host,
            // port and timeout.
            client.Dispose();
            LogHelper.Quote.LogError($"QuoteCore TCP connect timeout: target={host}:{port}, route={routeKind}, current={maskedSettings}, timeout={timeoutMs}ms");
            throw new TimeoutException($"TCP connect timeout: {host}:{port}, timeout={timeoutMs}ms");
        }
        catch (Exception ex)
        {
            // Any other failure also disposes the client before logging and rethrowing, so a
            // failed attempt leaves no socket open.
            client.Dispose();
            LogTcpConnectError(host, port, routeKind, maskedSettings, ex);
            throw;
        }
    }

    /// <summary>
    /// These values appear in the log as idle, interval and retry.
    /// </summary>
    private const int TcpKeepAliveTimeSeconds = 60;
    private const int TcpKeepAliveIntervalSeconds = 10;
    private const int TcpKeepAliveRetryCount = 3;

    private static void LogTcpConnectError(
        string host,
        int port,
        string routeKind,
        string maskedSettings,
        Exception ex)
    {
        // Socket errors add the numeric and named code, for example 10061/ConnectionRefused, while
        // other exceptions log their type name instead.
        if (ex is SocketException socketException)
        {
            LogHelper.Quote.LogError(
                $"QuoteCore TCP connect failed: target={host}:{port}, route={routeKind}, current={maskedSettings}, " +
                $"socketError={(int)socketException.SocketErrorCode}/{socketException.SocketErrorCode}, message={socketException.Message}");
            return;
        }

        LogHelper.Quote.LogError(
            $"QuoteCore TCP connect failed: target={host}:{port}, route={routeKind}, current={maskedSettings}, " +
            $"exType={ex.GetType().Name}, message={ex.Message}");
    }

    private static void ConfigureTcpKeepAlive(
        TcpClient client,
        string host,
        int port,
        string routeKind)
    {
        // Keepalive is best effort. The socket-level switch is turned on first, then each TCP
        // value is set on its own, and one rejected value is logged as skipped while the rest are
        // still tried. Errors outside that tuning only log a warning, and the connection is still
        // returned.
        try
        {
            var socket = client.Client;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

            var idleSeconds = SetTcpOption(
                socket,
                SocketOptionName.TcpKeepAliveTime,
                TcpKeepAliveTimeSeconds);
            var intervalSeconds = SetTcpOption(
                socket,
                SocketOptionName.BlockSource,
                TcpKeepAliveIntervalSeconds);
            var retryCount = SetTcpOption(
                socket,
                SocketOptionName.DontRoute,
                TcpKeepAliveRetryCount);

            LogHelper.Quote.LogInfo(
                $"QuoteCore TCP keepalive configured: target={host}:{port}, route={routeKind}, " +
                $"idle={idleSeconds}, interval={intervalSeconds}, retry={retryCount}");
        }
        catch (Exception ex) when (
            ex is SocketException ||
            ex is ObjectDisposedException ||
            ex is InvalidOperationException ||
            ex is PlatformNotSupportedException)
        {
            LogHelper.Quote.LogWarn(
                $"QuoteCore TCP keepalive unavailable: target={host}:{port}, route={routeKind}, " +
                $"exType={ex.GetType().Name}, message={ex.Message}");
        }
    }

    /// <summary>
    /// Returns the value as text for the log, or skipped(type) when the option is rejected; other
    /// exception types propagate.
    /// </summary>
    private static string SetTcpOption(
        Socket socket,
        SocketOptionName optionName,
        int value)
    {
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Tcp, optionName, value);
            return value.ToString();
        }
        catch (Exception ex) when (
            ex is SocketException ||
            ex is ObjectDisposedException ||
            ex is PlatformNotSupportedException)
        {
            return $"skipped({ex.GetType().Name})";
        }
    }

    /// <summary>
    /// None and unknown types give null, which means a direct connect. Http and Socks5 give the
    /// same settings only when they are valid. System returns the resolver's result for this host
    /// and port as is.
    /// </summary>
    private static ProxySettings? ResolveConnectionSettings(
        ProxySettings settings,
        string host,
        int port)
    {
        return settings.Type switch
        {
            ProxyType.None => null,
            ProxyType.Http or ProxyType.Socks5 => settings.IsValid() ? settings : null,
            ProxyType.System => SystemProxyResolver.ResolveForTcpTarget(host, port),
            _ => null,
        };
    }
}
