using System.Net;
using System.Net.Sockets;
using GalvaRia.Util.Net;

namespace GalvaRia.Http;

/// <summary>
/// Destination policy of the public-web WebView proxy: a target is let through only to those of
/// its resolved addresses that lie on the public internet (as <see cref="PublicWebDestination"/>
/// judges an IP literal), and each address is checked again just before it is dialed.
/// </summary>
internal sealed class WebViewPublicDestination(Func<string, CancellationToken, Task<IPAddress[]>> resolve)
{
    /// <summary>Resolves through the system resolver.</summary>
    public static WebViewPublicDestination Default { get; } =
        new((host, token) => Dns.GetHostAddressesAsync(host, token));

    /// <summary>
    /// The public addresses of the target's host; empty when it has none. Resolution errors reach
    /// the caller.
    /// </summary>
    public async Task<IPAddress[]> ResolveAsync(Uri target, CancellationToken token)
        => (await resolve(target.DnsSafeHost, token).ConfigureAwait(false)).Where(CanDial).ToArray();

    public bool CanDial(IPAddress address)
        => Uri.TryCreate(address.AddressFamily == AddressFamily.InterNetworkV6 ? $"http://[{address}]/" : $"http://{address}/",
               UriKind.Absolute, out var uri)
           && PublicWebDestination.Allows(uri);
}
