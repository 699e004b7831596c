/*
 * Maps a server's service tags to the markets it supports, caching both the per-tag lookups and
 * the combined result, and skips tags that fail to resolve.
 */
using System.Collections.Concurrent;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Data;

internal sealed class DataServerMarketCapabilities
{
    private readonly ConcurrentDictionary<string, List<Market>> _serviceSupportMarketDic = new();
    private readonly List<Market> _supportedMarkets = [];

    /// <summary>
    /// Once the list holds any market, later calls return that same list whatever tags they pass;
    /// if no tag yields a market, the tags are scanned again on the next call.
    /// </summary>
    internal List<Market> GetSupportedMarkets(string[] serviceTags)
    {
        if (_supportedMarkets.Count > 0)
        {
            return _supportedMarkets;
        }

        foreach (var serviceTag in serviceTags)
        {
            try
            {
                if (string.IsNullOrEmpty(serviceTag))
                {
                    continue;
                }

                // A numeric tag is read as an old market ID and converted directly, so tag "5"
                // adds MarketEx.ParseFromOldID(5).
                if (short.TryParse(serviceTag, out var oldMarketId))
                {
                    var market = MarketEx.ParseFromOldID(oldMarketId);
                    _supportedMarkets.Add(market);
                    continue;
                }

                // Non-numeric tags count only if they start with U or u; every other tag is
                // ignored.
                if (!serviceTag.StartsWith('U') && !serviceTag.StartsWith('u'))
                {
                    continue;
                }

                // A U tag selects every market whose key text starts with the tag, ignoring case,
                // and the match list is cached per tag string so repeated tags skip the scan.
                if (!_serviceSupportMarketDic.TryGetValue(serviceTag, out var markets))
                {
                    markets = DataModelConstants.MarketDictionary
                        .Where(p => p.Key.ToString().StartsWith(serviceTag, StringComparison.OrdinalIgnoreCase))
                        .Select(p => p.Key)
                        .ToList();
                    _serviceSupportMarketDic[serviceTag] = markets;
                }

                if (markets.Count > 0)
                {
                    _supportedMarkets.AddRange(markets);
                }
            }
            catch
            {
                // Malformed service tags should not prevent the valid part of the config from loading.
            }
        }

        return _supportedMarkets;
    }
}
