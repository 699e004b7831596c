using System.Net;
using System.Net.Sockets;

namespace GalvaRia.Util.Net;

/// <summary>
/// Address checks for pages the client may open on the public web. They look only at the URL;
/// a host name is not resolved here (WebViewDohProxy.IsPublicDestinationAsync does that).
/// </summary>
public static class PublicWebDestination
{
    /// <summary>
    /// An absolute http or https URL with a host and no user name or password in it.
    /// </summary>
    public static bool IsWebUrl(Uri? uri)
    {
        return uri is { IsAbsoluteUri: true }
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
               && uri.UserInfo.Length == 0
               && uri.IdnHost.Length > 0;
    }

    /// <summary>
    /// A web URL (see IsWebUrl) whose host can only be on the public internet: a dotted name that
    /// is not localhost, .localhost, .local or .internal and has no trailing dot, or an IP literal
    /// outside the loopback, private, link-local, shared, multicast and reserved ranges.
    /// </summary>
    public static bool Allows(Uri? uri)
    {
        if (!IsWebUrl(uri))
        {
            return false;
        }

        if (uri!.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            return IPAddress.TryParse(uri.IdnHost, out var address) && IsPublicAddress(address);
        }

        var host = uri.IdnHost.ToLowerInvariant();
        return uri.HostNameType == UriHostNameType.Dns
               && host.Contains('.')
               && !host.EndsWith('.')
               && host != "localhost"
               && !host.EndsWith(".localhost", StringComparison.Ordinal)
               && !host.EndsWith(".local", StringComparison.Ordinal)
               && !host.EndsWith(".internal", StringComparison.Ordinal);
    }

    /// <summary>
    /// False for loopback, private, shared (100.64/10), link-local, multicast, reserved and
    /// unspecified IPv4 addresses and for loopback, unspecified, link-local, site-local, unique
    /// local and multicast IPv6 ones; an IPv4-mapped IPv6 address is judged as IPv4.
    /// </summary>
    public static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return !(b[0] == 0                                   // this network
                     || b[0] == 10                               // private
                     || b[0] == 127                              // loopback
                     || (b[0] == 100 && b[1] is >= 64 and <= 127) // shared (CGNAT)
                     || (b[0] == 169 && b[1] == 254)             // link-local
                     || (b[0] == 172 && b[1] is >= 16 and <= 31) // private
                     || (b[0] == 192 && b[1] == 168)             // private
                     || b[0] >= 224);                            // multicast, reserved, broadcast
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = address.GetAddressBytes();
            return !(IPAddress.IPv6Loopback.Equals(address)
                     || IPAddress.IPv6None.Equals(address)
                     || address.IsIPv6LinkLocal
                     || address.IsIPv6SiteLocal
                     || address.IsIPv6Multicast
                     || (b[0] & 0xFE) == 0xFC);                  // unique local fc00::/7
        }

        return false;
    }
}
