/*
 * Provides the helpers behind QuoteServer. MarketResolver turns tag strings into markets,
 * RoundRobinPicker steps a cursor through an endpoint list, and EndpointComparer treats endpoints
 * as equal by address and port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace App.QuoteAdapters;

internal sealed class MarketResolver
{
    /// <summary>
    /// Caches, per instance, the markets whose names begin with a given "U…" tag.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Market>> marketCache = new();
    private readonly List<Market> supportedMarkets = [];

    internal List<Market> ResolveMarkets(string[] markets)
    {
        // The first non-empty result is returned as the same list for any argument. An empty
        // result is computed again on every call.
        if (supportedMarkets.Count > 0)
        {
            return supportedMarkets;
        }

        foreach (var item in markets)
        {
            try
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                // Numeric tags such as "16" are mapped through the old-ID conversion.
                if (short.TryParse(item, out var value))
                {
                    var id = MarketEx.ParseFromOldID(value);
                    supportedMarkets.Add(id);
                    continue;
                }

                // Non-numeric tags not starting with "U" contribute no markets.
                if (!item.StartsWith("U", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!marketCache.ContainsKey(item))
                {
                    // Matches markets whose key text starts with the tag, ignoring case.
                    marketCache[item] = DataModelConstants.MarketDictionary
                        .Where(o => o.Key.ToString().StartsWith(item, StringComparison.OrdinalIgnoreCase))
                        .Select(o => o.Key).ToList();
                }

                if (marketCache[item].Count > 0)
                {
                    supportedMarkets.AddRange(marketCache[item]);
                }
            }
            catch
            {
            }
        }

        return supportedMarkets;
    }
}

internal sealed class RoundRobinPicker
{
    internal int NextLoopIndex { get; private set; }

    internal void ResetIndex()
    {
        NextLoopIndex = 0;
    }

    internal IPEndPoint? PickEndpoint(IReadOnlyList<IPEndPoint> addressList)
    {
        IPEndPoint? ipEndPoint = NextEndpoint(addressList);

        if (ipEndPoint == null)
        {
            ipEndPoint = NextEndpoint(addressList);
        }

        return ipEndPoint;
    }

    internal IPEndPoint? NextEndpoint(IReadOnlyList<IPEndPoint> addressList)
    {
        if (addressList.Count == 0)
        {
            return null;
        }

        // Reaching the end resets the cursor and returns null to mark a finished pass. With three
        // entries, successive calls give 0, 1, 2, null, then 0. A list that has shrunk below the
        // cursor is handled the same way.
        if (NextLoopIndex >= addressList.Count)
        {
            NextLoopIndex = 0;
            return null;
        }

        IPEndPoint result = addressList[NextLoopIndex];
        NextLoopIndex++;
        return result;
    }
}

internal sealed class EndpointComparer : IEqualityComparer<IPEndPoint>
{
    public bool Equals(IPEndPoint? x, IPEndPoint? y)
    {
        if (x == null && y == null)
        {
            return true;
        }

        if (x == null || y == null)
        {
            return false;
        }

        return (x.Address.Equals(y.Address) && x.Port == y.Port);
    }

    public int GetHashCode(IPEndPoint obj)
    {
        // XORs the address and port hashes; a null endpoint gives 0.
        return obj?.Address.GetHashCode() ^ obj?.Port.GetHashCode() ?? 0;
    }
}
