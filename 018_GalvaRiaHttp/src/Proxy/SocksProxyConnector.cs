/*
 * Opens a raw TCP connection to a proxy and performs a SOCKS5 or HTTP CONNECT handshake, after
 * which the socket carries any application protocol to the target host and port. ConnectAsync
 * validates the settings, connects to the proxy under a single linked timeout token and then
 * dispatches on the proxy type. Each handshake writes its request and reads the reply through
 * helpers that loop until the exact byte count or the header terminator arrives, throwing on any
 * deviation. Replies that blame the target raise ProxyTargetConnectException, other protocol
 * failures raise IOException, and on success the caller owns the returned TcpClient.
 */
using GalvaRia.Logging;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Http.Proxy;

/// <summary>
/// Manual SOCKS5 / HTTP CONNECT tunneling for non-HTTP(S) long lived connections
/// (e.g. JALSAVAN quote stream on stream.10jqka.com.cn:20107). We do NOT go through
/// HttpClient.Proxy because that pool only proxies HTTP(S) requests; non-HTTP
/// traffic must use a raw CONNECT_/SOCKS5 handshake first, then speak the app
/// protocol over the resulting TcpClient.
/// </summary>
public static class SocksProxyConnector
{
    /// <summary>
    /// SOCKS5 wire values; the greeting arrays in Socks5HandshakeAsync repeat some of them as
    /// literals.
    /// </summary>
    private const byte SocksVersion = 0x05;
    private const byte SocksAuthNoAuth = 0x00;
    private const byte SocksAuthUserPwd = 0x02;
    private const byte SocksAuthNoAcceptable = 0xFF;
    private const byte SocksCmdConnect = 0x01;
    private const byte SocksAtypIPv4 = 0x01;
    private const byte SocksAtypDomain = 0x03;
    private const byte SocksAtypIPv6 = 0x04;
    private const byte SocksReplySucceeded = 0x00;

    /// <summary>
    /// Open a TCP connection to <paramref name="targetHost"/>:<paramref name="targetPort"/>
    /// via the supplied proxy. Returns a connected <see cref="TcpClient"/> ready for the
    /// app protocol.
    ///
    /// On any handshake failure the TcpClient is disposed before throwing.
    /// </summary>
    public static async Task<TcpClient> ConnectAsync(ProxySettings proxy, string targetHost, int targetPort, int connectTimeoutMs, CancellationToken cancellationToken = default)
    {
        // Rejects bad settings before any socket exists, so this path has nothing to dispose.
        if (proxy == null || !proxy.IsValid() || proxy.Type == ProxyType.None)
        {
            throw new InvalidOperationException("SocksProxyConnector requires a valid non-None proxy.");
        }

        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One token bounds the TCP connect and the whole handshake together; caller cancellation
        // and expiry of connectTimeoutMs both cancel whichever await is pending.
        cts.CancelAfter(connectTimeoutMs);

        // Created before the try so the catch can dispose it on every failure, including timeout
        // cancellation.
        TcpClient tcp = new();
        try
        {
            LogHelper.Quote.LogDebug($"SocksProxyConnector: opening proxy tunnel via {proxy.ToMaskedLogString()} -> target {targetHost}:{targetPort}");
            await tcp.ConnectAsync(proxy.Host, proxy.Port, cts.Token).ConfigureAwait(false);
            // Turns off Nagle batching, since handshake messages and typical app messages are
            // small writes.
            tcp.NoDelay = true;

            NetworkStream stream = tcp.GetStream();
            if (proxy.Type == ProxyType.Socks5)
            {
                await Socks5HandshakeAsync(stream, proxy, targetHost, targetPort, cts.Token).ConfigureAwait(false);
            }
            else if (proxy.Type == ProxyType.Http)
            {
                await HttpConnectHandshakeAsync(stream, proxy, targetHost, targetPort, cts.Token).ConfigureAwait(false);
            }
            else
            {
                // Reached for any other type, such as System, which this connector does not turn
                // into a concrete proxy; the caller must resolve it first.
                throw new NotSupportedException($"Unsupported proxy type: {proxy.Type}");
            }

            // Ownership passes to the caller; the stream is positioned just past the proxy's
            // reply, so the next bytes belong to the app protocol.
            return tcp;
        }
        catch
        {
            // Errors from Dispose are swallowed so the original handshake or timeout exception is
            // the one rethrown.
            try { tcp.Dispose(); } catch { }
            throw;
        }
    }

    // ------------------ SOCKS5 (RFC 1928) ------------------

    private static async Task Socks5HandshakeAsync(NetworkStream stream, ProxySettings proxy, string targetHost, int targetPort, CancellationToken token)
    {
        // Method selection
        byte[] greeting = proxy.HasCredentials
            ? new byte[] { 0x05, 0x02, 0x00, 0x02 }   // VER, NMETHODS=2, NO_AUTH, USER_PWD
            : new byte[] { 0x05, 0x01, 0x00 };        // VER, NMETHODS=1, NO_AUTH

        // User/password is offered only when credentials exist, so a server that picks it without
        // being offered it is answering a greeting we never sent.
        await stream.WriteAsync(greeting, 0, greeting.Length, token).ConfigureAwait(false);

        byte[] greetingReply = new byte[2];
        await ReadFullAsync(stream, greetingReply, 0, 2, token).ConfigureAwait(false);
        // The two reply bytes are the version and the method the server chose.
        if (greetingReply[0] != SocksVersion)
        {
            throw new IOException($"SOCKS5 greeting reply: bad version 0x{greetingReply[0]:X2}");
        }
        byte chosen = greetingReply[1];
        if (chosen == SocksAuthNoAcceptable)
        {
            throw new IOException("SOCKS5 server rejected all auth methods.");
        }
        // If chosen, sub-negotiation runs before the CONNECT request; empty credentials are sent
        // as zero-length fields.
        if (chosen == SocksAuthUserPwd)
        {
            await Socks5UserPasswordAuthAsync(stream, proxy, token).ConfigureAwait(false);
        }
        else if (chosen != SocksAuthNoAuth)
        {
            throw new IOException($"SOCKS5 server picked unsupported method 0x{chosen:X2}");
        }

        // CONNECT request
        byte[] request = BuildSocks5ConnectRequest(targetHost, targetPort);
        await stream.WriteAsync(request, 0, request.Length, token).ConfigureAwait(false);

        // Fixed reply head: version, reply code, reserved byte and address type; the bound address
        // and port follow it.
        byte[] head = new byte[4];
        await ReadFullAsync(stream, head, 0, 4, token).ConfigureAwait(false);
        if (head[0] != SocksVersion)
        {
            throw new IOException($"SOCKS5 connect reply: bad version 0x{head[0]:X2}");
        }
        if (head[1] != SocksReplySucceeded)
        {
            // REP 3..6 (network/host unreachable, connection refused, TTL expired) point at the
            // target rather than the proxy; other codes surface the numeric reason for the log.
            string diag = $"SOCKS5 connect failed, REP=0x{head[1]:X2} ({DescribeSocksError(head[1])})";
            switch (head[1])
            {
                case 0x03:
                case 0x04:
                case 0x05:
                case 0x06:
                    throw new ProxyTargetConnectException($"SOCKS5 target unavailable, REP=0x{head[1]:X2}");
                default:
                    throw new IOException(diag);
            }
        }

        // The bound address length depends on its type; for a domain the next byte is the length,
        // so 0x03 then 0x0B means 11 name bytes plus 2 port bytes.
        byte atyp = head[3];
        int addrLen;
        switch (atyp)
        {
            case SocksAtypIPv4:
                addrLen = 4;
                break;
            case SocksAtypIPv6:
                addrLen = 16;
                break;
            case SocksAtypDomain:
                addrLen = await ReadOneByteAsync(stream, token).ConfigureAwait(false);
                break;
            default:
                throw new IOException($"SOCKS5 connect reply: unknown ATYP 0x{atyp:X2}");
        }
        // Bound address and port are read and thrown away; they must still be consumed, or the
        // first app read would see leftover reply bytes.
        byte[] addr = new byte[addrLen + 2]; // addr + port
        await ReadFullAsync(stream, addr, 0, addr.Length, token).ConfigureAwait(false);
        // 已建立: stream 现在可以走应用协议.
    }

    private static async Task Socks5UserPasswordAuthAsync(NetworkStream stream, ProxySettings proxy, CancellationToken token)
    {
        // A null username or password is sent as a zero-length field.
        byte[] username = Encoding.UTF8.GetBytes(proxy.Username ?? string.Empty);
        byte[] password = Encoding.UTF8.GetBytes(proxy.Password ?? string.Empty);
        // Each field carries a one-byte length prefix, which caps it at 255 bytes.
        if (username.Length > 255 || password.Length > 255)
        {
            throw new IOException("SOCKS5 username/password too long (>255 bytes).");
        }

        // Layout is version 0x01, username length, username, password length, password; user "ab"
        // with password "xyz" gives 3+2+3 = 8 bytes.
        byte[] msg = new byte[3 + username.Length + password.Length];
        int o = 0;
        msg[o++] = 0x01;
        msg[o++] = (byte)username.Length;
        Buffer.BlockCopy(username, 0, msg, o, username.Length); o += username.Length;
        msg[o++] = (byte)password.Length;
        Buffer.BlockCopy(password, 0, msg, o, password.Length); o += password.Length;
        await stream.WriteAsync(msg, 0, msg.Length, token).ConfigureAwait(false);

        byte[] reply = new byte[2];
        await ReadFullAsync(stream, reply, 0, 2, token).ConfigureAwait(false);
        // Success needs sub-negotiation version 1 and status 0; anything else aborts before
        // CONNECT is sent.
        if (reply[0] != 0x01 || reply[1] != 0x00)
        {
            throw new IOException($"SOCKS5 user/password auth failed (status=0x{reply[1]:X2}).");
        }
    }

    private static byte[] BuildSocks5ConnectRequest(string host, int port)
    {
        // IP literals are sent with an address type so the proxy does not resolve them; other
        // strings go as domain names and the proxy resolves them.
        if (IPAddress.TryParse(host, out IPAddress ip))
        {
            byte[] ipBytes = ip.GetAddressBytes();
            byte atyp = ip.AddressFamily == AddressFamily.InterNetworkV6 ? SocksAtypIPv6 : SocksAtypIPv4;
            // 4 header bytes, 4 or 16 address bytes and 2 port bytes, so an IPv4 request is 10
            // bytes.
            byte[] req = new byte[4 + ipBytes.Length + 2];
            int o = 0;
            req[o++] = SocksVersion;
            req[o++] = SocksCmdConnect;
            req[o++] = 0x00;
            req[o++] = atyp;
            Buffer.BlockCopy(ipBytes, 0, req, o, ipBytes.Length); o += ipBytes.Length;
            // Port is big-endian: 443 (0x01BB) is written as 0x01 then 0xBB.
            req[o++] = (byte)((port >> 8) & 0xFF);
            req[o++] = (byte)(port & 0xFF);
            return req;
        }

        // ASCII encoding turns non-ASCII characters into '?', so internationalized names must
        // already be in ASCII form.
        byte[] hostBytes = Encoding.ASCII.GetBytes(host);
        if (hostBytes.Length > 255)
        {
            throw new IOException("SOCKS5 domain too long (>255 bytes).");
        }
        // 4 header bytes plus the length byte come first; an 11-byte name gives 5 + 11 + 2 = 18
        // bytes.
        byte[] r = new byte[5 + hostBytes.Length + 2];
        int j = 0;
        r[j++] = SocksVersion;
        r[j++] = SocksCmdConnect;
        r[j++] = 0x00;
        r[j++] = SocksAtypDomain;
        r[j++] = (byte)hostBytes.Length;
        Buffer.BlockCopy(hostBytes, 0, r, j, hostBytes.Length); j += hostBytes.Length;
        r[j++] = (byte)((port >> 8) & 0xFF);
        r[j++] = (byte)(port & 0xFF);
        return r;
    }

    /// <summary>
    /// Used only to build the message for reply codes that are not treated as target failures.
    /// </summary>
    private static string DescribeSocksError(byte rep)
    {
        switch (rep)
        {
            case 0x01: return "general SOCKS server failure";
            case 0x02: return "connection not allowed by ruleset";
            case 0x03: return "network unreachable";
            case 0x04: return "host unreachable";
            case 0x05: return "connection refused";
            case 0x06: return "TTL expired";
            case 0x07: return "command not supported";
            case 0x08: return "address type not supported";
            default: return "unknown";
        }
    }

    // ------------------ HTTP CONNECT (RFC 7231) ------------------

    private static async Task HttpConnectHandshakeAsync(NetworkStream stream, ProxySettings proxy, string targetHost, int targetPort, CancellationToken token)
    {
        StringBuilder sb = new();
        // Squid 和很多商用代理要求 CONNECT 目标主机用 [ipv6] 包裹, 否则会报 400 invalid request.
        string hostForHeader = IPAddress.TryParse(targetHost, out IPAddress parsedIp) && parsedIp.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{parsedIp}]"
            : targetHost;
        // Request target and Host both use host:port authority form, e.g. "CONNECT [::1]:443
        // HTTP/1.1" for an IPv6 target.
        sb.Append("CONNECT ").Append(hostForHeader).Append(':').Append(targetPort).Append(" HTTP/1.1\r\n");
        sb.Append("Host: ").Append(hostForHeader).Append(':').Append(targetPort).Append("\r\n");
        sb.Append("Proxy-Connection: keep-alive\r\n");
        // Basic scheme: "user:password" as UTF-8 bytes, then base64.
        if (proxy.HasCredentials)
        {
            string creds = (proxy.Username ?? string.Empty) + ":" + (proxy.Password ?? string.Empty);
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(creds));
            sb.Append("Proxy-Authorization: Basic ").Append(b64).Append("\r\n");
        }
        // The empty line ends the header block; the proxy answers only after it.
        sb.Append("\r\n");

        byte[] request = Encoding.ASCII.GetBytes(sb.ToString());
        await stream.WriteAsync(request, 0, request.Length, token).ConfigureAwait(false);

        // Read until \r\n\r\n (status line + headers)
        string response = await ReadHttpHeaderAsync(stream, token).ConfigureAwait(false);
        // The status code sits between the first and second spaces of "HTTP/1.1 200 Connection
        // established"; with no second space the rest after the first is trimmed, as in "HTTP/1.1
        // 200\r\n\r\n".
        int statusEnd = response.IndexOf(' ');
        int statusEnd2 = statusEnd > 0 ? response.IndexOf(' ', statusEnd + 1) : -1;
        if (statusEnd < 0)
        {
            throw new IOException("HTTP CONNECT bad reply: " + Truncate(response, 120));
        }
        string codeToken = statusEnd2 > 0
            ? response.Substring(statusEnd + 1, statusEnd2 - statusEnd - 1)
            : response.Substring(statusEnd + 1).Trim();
        // An unparsable code leaves statusCode at 0 and falls to the generic IOException; 502, 503
        // and 504 mean the proxy worked but could not reach the target.
        if (!int.TryParse(codeToken, out int statusCode) || statusCode < 200 || statusCode >= 300)
        {
            switch (statusCode)
            {
                case 502:
                case 503:
                case 504:
                    throw new ProxyTargetConnectException($"HTTP CONNECT target unavailable: {statusCode}");
                default:
                    throw new IOException("HTTP CONNECT failed: " + Truncate(response, 200));
            }
        }
        // HTTP/1.1 CONNECT 200 has no body; the socket now carries the app protocol.
    }

    private static async Task<string> ReadHttpHeaderAsync(NetworkStream stream, CancellationToken token)
    {
        // Read byte-by-byte searching for \r\n\r\n; small bounded read, only used once per tunnel.
        using MemoryStream ms = new(256);
        byte[] one = new byte[1];
        // Count of consecutive bytes matched so far against \r\n\r\n; reaching 4 ends the header.
        int matched = 0;
        while (true)
        {
            // Reads a single byte at a time so no byte past the header is taken from the stream,
            // since app-protocol data may follow at once.
            int n = await stream.ReadAsync(one, 0, 1, token).ConfigureAwait(false);
            if (n == 0)
            {
                throw new IOException("HTTP CONNECT: proxy closed connection during handshake.");
            }
            ms.WriteByte(one[0]);
            // Expects '\r' in states 0 and 2 and '\n' in states 1 and 3; a non-matching byte
            // resets the count to 0.
            matched = (one[0] == (matched == 0 || matched == 2 ? (byte)'\r' : matched == 1 || matched == 3 ? (byte)'\n' : (byte)0))
                ? matched + 1
                : 0;
            if (matched == 4)
            {
                break;
            }
            // Caps the header at 8192 bytes so a proxy that never sends the terminator cannot grow
            // the buffer without limit.
            if (ms.Length > 8192)
            {
                throw new IOException("HTTP CONNECT: response header too large.");
            }
        }
        // The returned text still ends with the \r\n\r\n terminator.
        return Encoding.ASCII.GetString(ms.ToArray());
    }

    private static async Task ReadFullAsync(NetworkStream stream, byte[] buffer, int offset, int count, CancellationToken token)
    {
        int read = 0;
        // ReadAsync may return fewer bytes than asked, so this loops until count is filled; a 0
        // return means the peer closed mid-reply.
        while (read < count)
        {
            int n = await stream.ReadAsync(buffer, offset + read, count - read, token).ConfigureAwait(false);
            if (n == 0)
            {
                throw new IOException("Proxy stream closed unexpectedly.");
            }
            read += n;
        }
    }

    private static async Task<int> ReadOneByteAsync(NetworkStream stream, CancellationToken token)
    {
        byte[] one = new byte[1];
        await ReadFullAsync(stream, one, 0, 1, token).ConfigureAwait(false);
        return one[0];
    }

    private static string Truncate(string s, int maxLen)
    {
        // Null and empty both yield an empty string for the message.
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }
        // CR and LF are escaped so a multi-line proxy reply stays on one line in the exception
        // text.
        s = s.Replace("\r", "\\r").Replace("\n", "\\n");
        return s.Length > maxLen ? s.Substring(0, maxLen) + "..." : s;
    }
}

/// <summary>
/// 目标地址级连接失败, 通常来自 Squid 这类 forward proxy 的 502/503/504.
/// 上层应区分"代理拦截异常"和"代理工作正常但目标不可达", 避免把目标站点故障误判为本地代理故障.
/// </summary>
internal sealed class ProxyTargetConnectException : IOException
{
    /// <summary>
    /// Derives from IOException, so handlers that catch IOException still see it, while callers can
    /// tell target failures apart by type.
    /// </summary>
    public ProxyTargetConnectException(string message) : base(message)
    {
    }
}
