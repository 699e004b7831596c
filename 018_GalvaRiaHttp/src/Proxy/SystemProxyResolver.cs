using System;
using System.Net;
using System.Net.Http;
using GalvaRia.Logging;

namespace GalvaRia.Http.Proxy;

/// <summary>
/// Resolves actual proxy based on configuration and system settings.
/// </summary>
public static class SystemProxyResolver
{
    /// <summary>
    /// Resolves proxy settings considering system proxy and bypass rules.
    /// </summary>
    /// <param name="configured">User-configured proxy settings</param>
    /// <param name="destination">Request URI to check</param>
    /// <param name="systemProxy">Optional injected system proxy, used for testing</param>
    /// <returns>Effective proxy settings (empty ProxySettings() when direct connection should be used)</returns>
    /// <exception cref="InvalidOperationException">If configuration is invalid</exception>
    /// <exception cref="NotSupportedException">If proxy type is not supported</exception>
    internal static ProxySettings ResolveForUri(ProxySettings configured, Uri destination, IWebProxy? systemProxy = null)
    {
        // Validation runs before the type switch, so an invalid configuration throws even when the
        // type is None.
        if (!configured.IsValid())
        {
            throw new InvalidOperationException("Invalid proxy configuration");
        }

        switch (configured.Type)
        {
            case ProxyType.None:
            case ProxyType.Http:
            case ProxyType.Socks5:
                // Direct use configured settings (clone to prevent reference issues)
                return configured.Clone();

            // Here the destination is the full request URI, unlike the TCP-target resolver below.
            case ProxyType.System:
                // Get system proxy provider (use injected one for testing)
                var proxyProvider = systemProxy ?? HttpClient.DefaultProxy;

                // Check if destination should bypass proxy
                if (proxyProvider.IsBypassed(destination))
                {
                    return new ProxySettings(); // Bypass all proxies
                }

                // Get system proxy for this destination
                var systemUri = proxyProvider.GetProxy(destination);

                // No system proxy available
                if (systemUri == null || systemUri == destination)
                {
                    return new ProxySettings();
                }

                // Convert system proxy to our ProxySettings format
                ProxyType systemProxyType = systemUri.Scheme.ToLowerInvariant() switch
                {
                    "http" => ProxyType.Http,
                    "socks5" => ProxyType.Socks5,
                    _ => throw new NotSupportedException("Unsupported system proxy scheme")
                };

                // Credentials from the provider are only a fallback; user info embedded in the
                // proxy URI overrides them.
                var credentials = proxyProvider.Credentials?.GetCredential(systemUri, "Basic");

                // Check if system proxy has credentials embedded in its URI
                if (!string.IsNullOrEmpty(systemUri.UserInfo))
                {
                    // Splitting at the first colon only keeps any further colons inside the
                    // password.
                    var parts = systemUri.UserInfo.Split(':', 2);
                    credentials = new NetworkCredential(
                        Uri.UnescapeDataString(parts[0]),
                        parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty
                    );
                }

                return new ProxySettings
                {
                    Type = systemProxyType,
                    Host = systemUri.Host,
                    Port = systemUri.Port,
                    Username = credentials?.UserName,
                    Password = credentials?.Password
                };

            default:
                throw new NotSupportedException("Unsupported proxy type");
        }
    }

    /// <summary>
    /// 按目标主机:端口向 .NET WebRequest.GetSystemWebProxy() 询问代理,
    /// 让 JALSAVAN 这类非 HTTP 协议的长连接也能使用操作系统配置的代理(含 PAC).
    ///
    /// 实现取舍:
    ///   1) 通过 IWebProxy.GetProxy(uri) 解析. uri 用 https://host:port/, 因为 system PAC
    ///      里也常常按 host 区分规则, 路径上的协议只是占位.
    ///   2) 解到的代理 Host==目标本身的话视为 direct(避免回环).
    ///   3) 只支持 scheme="http"; 其他 scheme 记录警告后按 direct 处理.
    /// </summary>
    /// <param name="host">Stock quote stream host (JALSAVAN).</param>
    /// <param name="port">Port (e.g. 20107).</param>
    /// <returns>Resolved HTTP proxy; null if direct.</returns>
    public static ProxySettings? ResolveForTcpTarget(string host, int port)
    {
        // Null means direct here, whereas ResolveForUri returns an empty ProxySettings for the
        // same case.
        if (string.IsNullOrWhiteSpace(host) || port <= 0)
        {
            return null;
        }
        try
        {
            // The https scheme is only a placeholder; system and PAC rules are mostly keyed on
            // host and port.
            var dest = new Uri($"https://{host}:{port}");
            IWebProxy? sys = WebRequest.GetSystemWebProxy();
            if (sys == null)
            {
                LogHelper.Quote.LogInfo($"SystemProxyResolver: target={host}:{port}, no system proxy provider, route=direct");
                return null;
            }
            Uri? systemUri = sys.GetProxy(dest);
            // Both null and bypassed results count as direct, and no error is raised.
            if (systemUri == null || sys.IsBypassed(dest))
            {
                LogHelper.Quote.LogInfo($"SystemProxyResolver: target={host}:{port}, bypassed by system proxy settings, route=direct");
                return null;
            }
            // 解到目标本身(WPAD/PAC 默认行为) = 没代理, 直连.
            if (string.Equals(systemUri.Host, dest.Host, StringComparison.OrdinalIgnoreCase) && systemUri.Port == dest.Port)
            {
                LogHelper.Quote.LogInfo($"SystemProxyResolver: target={host}:{port}, no matching system proxy, route=direct");
                return null;
            }
            // A non-http scheme, socks included, falls back to direct and only logs; the settings
            // object is built purely for a masked log line.
            if (!string.Equals(systemUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                ProxySettings unsupported = new() { Type = ProxyType.Http, Host = systemUri.Host, Port = systemUri.Port };
                LogHelper.Quote.LogWarn($"SystemProxyResolver: target={host}:{port}, unsupported scheme='{systemUri.Scheme}', resolved={unsupported.ToMaskedLogString()}");
                return null;
            }
            ProxySettings resolved = new()
            {
                Type = ProxyType.Http,
                Host = systemUri.Host,
                Port = systemUri.Port,
            };
            if (!string.IsNullOrWhiteSpace(systemUri.UserInfo))
            {
                string[] parts = systemUri.UserInfo.Split(':', 2);
                resolved.Username = Uri.UnescapeDataString(parts[0]);
                if (parts.Length > 1)
                {
                    resolved.Password = Uri.UnescapeDataString(parts[1]);
                }
            }
            LogHelper.Quote.LogInfo($"SystemProxyResolver: target={host}:{port}, resolved={resolved.ToMaskedLogString()}");
            return resolved;
        }
        catch (Exception ex)
        {
            // Any failure, including a malformed host producing an invalid Uri, degrades to a
            // direct connection rather than blocking the stream.
            LogHelper.Quote.LogWarn($"SystemProxyResolver.ResolveForTcpTarget({host}:{port}) failed: {ex.Message}");
            return null;
        }
    }
}
