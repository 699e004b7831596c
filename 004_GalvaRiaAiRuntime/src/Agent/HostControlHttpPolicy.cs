using System.Net;
using System.Net.Sockets;
using GalvaRia.Ai.Runtime;
using GalvaRia.Util.Net;

namespace GalvaRia.Ai.Agent;

/// <summary>
/// Where the agent's host-control HTTP requests may go: public HTTPS destinations only, on the
/// default port or on the port of a cookie origin. Only the configured cookie origins get the
/// account cookie. ConnectAsync makes the direct connections and refuses a name that resolves to
/// no public address, so a public name cannot lead into the local network.
/// </summary>
public sealed class HostControlHttpPolicy
{
    private readonly Uri[] _cookieOrigins;

    public HostControlHttpPolicy(HostControlHttpOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _cookieOrigins = options.CookieOrigins.ToArray();
    }

    public bool Allows(Uri uri)
    {
        return uri.IsAbsoluteUri
               && uri.Scheme == Uri.UriSchemeHttps
               && PublicWebDestination.Allows(uri)
               && (uri.IsDefaultPort || IsCookieOrigin(uri));
    }

    public bool NeedsCookie(Uri uri)
    {
        return uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && IsCookieOrigin(uri);
    }

    private bool IsCookieOrigin(Uri uri)
    {
        return _cookieOrigins.Any(origin => origin.Scheme == uri.Scheme
                                            && origin.Port == uri.Port
                                            && string.Equals(origin.IdnHost, uri.IdnHost, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the host with <paramref name="resolveManaged"/> when given, else with
    /// <paramref name="resolve"/>, keeps the public addresses and connects to the first that
    /// answers. Diagnostics carry only fixed reason words, never the host or an address.
    /// </summary>
    public static async ValueTask<Stream> ConnectAsync(
        DnsEndPoint endPoint,
        Func<string, CancellationToken, Task<IPAddress[]>> resolve,
        CancellationToken token,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolveManaged = null,
        Action<string>? diagnostics = null)
    {
        IPAddress[] addresses = IPAddress.TryParse(endPoint.Host, out var literal)
            ? [literal]
            : await (resolveManaged ?? resolve)(endPoint.Host, token).ConfigureAwait(false);
        var candidates = addresses.Where(PublicWebDestination.IsPublicAddress).Distinct().ToArray();
        if (candidates.Length == 0)
        {
            diagnostics?.Invoke("stage=connect reason=no_public_address");
            throw new HttpRequestException(HttpRequestError.NameResolutionError, "No public address for the destination.");
        }

        SocketException? lastError = null;
        foreach (var address in candidates)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(address, endPoint.Port, token).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (SocketException error)
            {
                socket.Dispose();
                lastError = error;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        diagnostics?.Invoke("stage=connect reason=unreachable");
        throw new HttpRequestException(HttpRequestError.ConnectionError, "The destination did not answer.", lastError);
    }
}
