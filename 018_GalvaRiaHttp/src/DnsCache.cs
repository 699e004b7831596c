/*
 * Resolves a host name to a single IP address for connecting, and keeps a process-wide,
 * thread-safe map from host to address that expires after five minutes. ResolveAsync returns IP
 * literals unchanged and serves unexpired entries. Otherwise it asks system DNS, preferring the
 * first IPv4 address over IPv6. ResolveAlternativeAsync skips the map and fetches an address of a
 * requested family. Clear lets callers drop an entry so the next ResolveAsync queries DNS again.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GalvaRia.Logging;

namespace GalvaRia.Http;

/// <summary>用户态解析缓存。</summary>
internal static class DnsCache
{
    private static readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
    private static readonly TimeSpan _defaultTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns the address together with a label for where it came from. Errors from
    /// GetHostEntryAsync propagate, and an answer with no IPv4 or IPv6 address throws. Lookups are
    /// not serialized, so concurrent misses for one host each query DNS and the last write wins.
    /// </summary>
    public static async Task<(IPAddress IpAddress, string Source)> ResolveAsync(string host)
    {
        if (IPAddress.TryParse(host, out var ip))
        {
            return (ip, "IP直连");
        }

        if (_cache.TryGetValue(host, out var cached))
        {
            if (DateTime.UtcNow < cached.ExpiryTime)
            {
                return (cached.IpAddress, "客户端DNS缓存");
            }

            // The expired entry is removed before re-resolving, so a failed lookup below leaves no
            // stale address behind.
            Clear(host);
        }

        var addresses = await Dns.GetHostEntryAsync(host);

        var ipv4Address = addresses.AddressList.FirstOrDefault(addr =>
            addr.AddressFamily == AddressFamily.InterNetwork);

        if (ipv4Address is not null)
        {
            LogHelper.Quote.LogDebug($"DNS resolved {host} to IPv4: {ipv4Address}");
            _cache[host] = new CacheEntry
            {
                IpAddress = ipv4Address,
                ExpiryTime = DateTime.UtcNow.Add(_defaultTtl),
            };
            return (ipv4Address, "系统DNS");
        }

        var ipv6Address = addresses.AddressList.FirstOrDefault(addr =>
            addr.AddressFamily == AddressFamily.InterNetworkV6);

        if (ipv6Address is not null)
        {
            LogHelper.Quote.LogWarn($"DNS resolved {host} to IPv6 (no IPv4 available): {ipv6Address}");
            _cache[host] = new CacheEntry
            {
                IpAddress = ipv6Address,
                ExpiryTime = DateTime.UtcNow.Add(_defaultTtl),
            };
            return (ipv6Address, "系统DNS");
        }

        throw new Exception("No IP address (IPv4 or IPv6) found for host: " + host);
    }

    public static async Task<IPAddress?> ResolveAlternativeAsync(
        string host,
        AddressFamily preferredFamily)
    {
        if (IPAddress.TryParse(host, out var ip))
        {
            // IP literals are not looked up: the literal is returned only if it already has the
            // requested family, otherwise null.
            return ip.AddressFamily == preferredFamily ? ip : null;
        }

        // Unlike ResolveAsync, errors here are logged and turned into null, and nothing is cached.
        try
        {
            var resolvedAddresses = await Dns.GetHostEntryAsync(host);

            var alternativeAddress = resolvedAddresses.AddressList.FirstOrDefault(addr =>
                addr.AddressFamily == preferredFamily);

            if (alternativeAddress is not null)
            {
                var typeName = preferredFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
                LogHelper.Quote.LogInfo($"DNS resolved alternative {host} to {typeName}: {alternativeAddress}");
            }

            return alternativeAddress;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"Failed to resolve alternative address for {host}: {ex.Message}");
            return null;
        }
    }

    public static void Clear(string host)
    {
        _cache.TryRemove(host, out _);
    }

    public static void ClearAll()
    {
        _cache.Clear();
    }

    private sealed class CacheEntry
    {
        public IPAddress IpAddress { get; init; } = IPAddress.None;
        public DateTime ExpiryTime { get; init; }
    }
}
