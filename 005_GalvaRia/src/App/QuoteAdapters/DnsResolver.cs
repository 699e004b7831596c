using System.Net;
using System.Net.Sockets;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Data;

namespace App.QuoteAdapters;

/// <summary>
/// Turns a quote server's host into endpoints. V2 hosts go through DoH while it is enabled, and
/// through system DNS otherwise; V3 keeps the endpoints its parser seeded and appends the host's
/// addresses.
/// </summary>
internal sealed class DnsResolver
{
    private const ushort QueryTypeA = 1;

    /// <summary>
    /// True once a V2 lookup has gone through DoH, so that a lookup through system DNS is a
    /// different answer worth trying.
    /// </summary>
    internal bool CanRetryV2WithSystemDns { get; private set; }

    internal async Task<List<IPEndPoint>> ResolveByModeAsync(DataServerGroupType mode, string host, int port, string[] tags, List<IPEndPoint> current)
    {
        if (mode == DataServerGroupType.V3)
        {
            var endpoints = new List<IPEndPoint>(current);
            if (!IPAddress.TryParse(host, out _))
            {
                foreach (var endpoint in await ResolveEndpointsAsync(host, port, tags))
                {
                    if (!endpoints.Contains(endpoint))
                        endpoints.Add(endpoint);
                }
            }
            return endpoints;
        }

        if (IPAddress.TryParse(host, out var literal))
        {
            return [new IPEndPoint(literal, port)];
        }

        if (DohDnsIntegration.Enabled)
        {
            try
            {
                var answer = await DohDnsIntegration.ResolveAsync(host, QueryTypeA);
                CanRetryV2WithSystemDns = true;
                var endpoints = (answer?.IPv4Addresses ?? [])
                    .Select(address => new IPEndPoint(IPAddress.Parse(address), port))
                    .ToList();
                if (endpoints.Count > 0)
                    return endpoints;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"V2 SDK DoH resolve failed: host={host}:{port}, error={ex.Message}");
            }
        }

        return await ResolveEndpointsAsync(host, port, tags);
    }

    /// <summary>
    /// System DNS, IPv4 addresses first. An empty list when the host does not resolve.
    /// </summary>
    internal async Task<List<IPEndPoint>> ResolveEndpointsAsync(string host, int port, string[] tags)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            return [new IPEndPoint(literal, port)];
        }

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host);
            return addresses
                .OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .Select(address => new IPEndPoint(address, port))
                .ToList();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"Quote server DNS resolve failed: host={host}:{port}, tags={string.Join(",", tags ?? [])}, error={ex.Message}");
            return [];
        }
    }
}
