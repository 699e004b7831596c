/*
 * Chooses which data session serves a quote request, for the V2 and V3 session maps, and remembers
 * each choice in a process-wide cache keyed by a route key. PickV2 routes by server tag, by the
 * text prefix of a new market beginning with U, or by parent market. PickV3 routes by server tag
 * only. Each cached route first asks TryPickCachedSession, then looks up or scans the sessions,
 * and records that result with CacheSessionTag. After that, the session under the empty-string key
 * is used when nothing matched.
 */
using System.Collections.Concurrent;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Data;

internal static class QuoteSessionRoutingPolicy
{
    /// <summary>
    /// CacheHit is true whenever the cache held an entry for RouteKey, including a cached "no
    /// match". Session can be null when neither the route nor the empty-key default produced one.
    /// </summary>
    internal readonly record struct SessionRouteResult<TSession>(
        TSession? Session,
        bool CacheHit,
        string RouteKey,
        string? ServerTag)
        where TSession : class
    {
        internal static SessionRouteResult<TSession> Create(TSession? session, bool cacheHit, string routeKey, string? serverTag)
            => new(session, cacheHit, routeKey, serverTag);
    }

    /// <summary>
    /// Maps a route key to the sessions-dictionary key that served it, or to null when the last
    /// scan found nothing. Both maps are shared by all callers and threads. An entry is removed
    /// only when its stored key has disappeared from the sessions map.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> V2RouteCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, string?> V3RouteCache = new(StringComparer.Ordinal);

    internal static SessionRouteResult<DataSessionV2> PickV2(
        ProtocolRequest request,
        IReadOnlyDictionary<string, DataSessionV2> sessions)
    {
        // The empty-key session is the default for every V2 outcome, including the early returns
        // below, which skip the cache.
        sessions.TryGetValue(string.Empty, out DataSessionV2? fallbackSession);

        string operation = request.Operation;
        if (string.IsNullOrEmpty(operation))
        {
            return SessionRouteResult<DataSessionV2>.Create(fallbackSession, false, "v2:missing-id", null);
        }

        if (!request.IsKnownOperation)
        {
            return SessionRouteResult<DataSessionV2>.Create(fallbackSession, false, $"v2:unknown:{operation}", null);
        }

        // Requests that do not route by market, or carry no market, route by server tag, with one
        // cache entry per tag.
        if (!request.UsesMarketRouting || !request.HasMarket)
        {
            string tagRouteKey = $"v2:tag:{request.ServerTag}";
            // A cached null also yields null here, so the tag scan still runs while tagCacheHit
            // stays true.
            DataSessionV2? tagSession = TryPickCachedSession(tagRouteKey, sessions, V2RouteCache, out bool tagCacheHit)
                ?? PickByServerTag(request.ServerTag, sessions);
            // The result is cached before the default is substituted, so a miss is recorded as
            // null, not as the default session.
            CacheSessionTag(V2RouteCache, tagRouteKey, tagSession?.TagString);
            tagSession ??= fallbackSession;
            return SessionRouteResult<DataSessionV2>.Create(tagSession, tagCacheHit, tagRouteKey, request.ServerTag);
        }

        string marketString = request.Market;
        Market market = Market.Parse(marketString);
        // The key uses the raw market text, so requests that differ only in case get separate
        // cache entries.
        if (marketString.StartsWith('U') || marketString.StartsWith('u'))
        {
            if (MarketEx.IsNewMarket(market))
            {
                string newMarketRouteKey = $"v2:market-prefix:{marketString}";
                DataSessionV2? newMarketSession = TryPickCachedSession(newMarketRouteKey, sessions, V2RouteCache, out bool newMarketCacheHit)
                    ?? PickV2ByNewMarket(marketString, sessions);
                CacheSessionTag(V2RouteCache, newMarketRouteKey, newMarketSession?.TagString);
                newMarketSession ??= fallbackSession;
                return SessionRouteResult<DataSessionV2>.Create(newMarketSession, newMarketCacheHit, newMarketRouteKey, request.ServerTag);
            }
        }

        // Sub-markets that share a parent share one cache entry and one session.
        Market parentMarket = MarketEx.GetParentMarket(market);
        string routeKey = $"v2:market:{parentMarket}";

        DataSessionV2? session = TryPickCachedSession(routeKey, sessions, V2RouteCache, out bool cacheHit)
            ?? PickV2ByMarket(parentMarket, sessions);
        CacheSessionTag(V2RouteCache, routeKey, session?.TagString);
        session ??= fallbackSession;
        return SessionRouteResult<DataSessionV2>.Create(session, cacheHit, routeKey, request.ServerTag);
    }

    internal static SessionRouteResult<DataSessionV3> PickV3(
        ProtocolRequest request,
        IReadOnlyDictionary<string, DataSessionV3> sessions)
    {
        // Unlike V2, an unknown V3 method gets no session at all, not even the empty-key default.
        if (!request.IsKnownOperation)
        {
            return SessionRouteResult<DataSessionV3>.Create(null, false, "v3:missing-method", null);
        }

        string tagRouteKey = $"v3:tag:{request.ServerTag}";
        DataSessionV3? tagSession = TryPickCachedSession(tagRouteKey, sessions, V3RouteCache, out bool tagCacheHit);
        if (tagSession is not null)
        {
            return SessionRouteResult<DataSessionV3>.Create(tagSession, true, tagRouteKey, request.ServerTag);
        }

        DataSessionV3? fallbackCandidate = null;
        // An exact match of the tag against a session key wins before the comma-separated tag
        // scan.
        if (sessions.TryGetValue(request.ServerTag, out DataSessionV3? byName))
        {
            fallbackCandidate = byName;
        }
        else
        {
            fallbackCandidate = PickByServerTag(request.ServerTag, sessions);
        }

        CacheSessionTag(V3RouteCache, tagRouteKey, fallbackCandidate?.TagString);
        if (fallbackCandidate is null)
        {
            sessions.TryGetValue(string.Empty, out fallbackCandidate);
        }
        return SessionRouteResult<DataSessionV3>.Create(fallbackCandidate, tagCacheHit, tagRouteKey, request.ServerTag);
    }

    private static DataSessionV2? PickV2ByNewMarket(string marketString, IReadOnlyDictionary<string, DataSessionV2> sessions)
    {
        foreach (KeyValuePair<string, DataSessionV2> pair in sessions)
        {
            var serverGroup = pair.Value.CurrentDataServerGroup;
            foreach (var market in serverGroup?.SupportedMarkets ?? [])
            {
                // This is an ordinal, case-insensitive prefix test: a supported market matches when
                // its text begins with the requested text.
                if (market.ToString().StartsWith(marketString, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
        }

        return null;
    }

    private static DataSessionV2? PickV2ByMarket(Market market, IReadOnlyDictionary<string, DataSessionV2> sessions)
    {
        foreach (KeyValuePair<string, DataSessionV2> pair in sessions)
        {
            var serverGroup = pair.Value.CurrentDataServerGroup;
            // A missing server group counts as no match. The first session in enumeration order
            // that lists the exact market wins.
            if (serverGroup?.SupportedMarkets.Contains(market) == true)
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Treats each dictionary key as a comma-separated tag list. It returns the first session, in
    /// enumeration order, whose key contains the tag, or null.
    /// </summary>
    private static TSession? PickByServerTag<TSession>(string serverTag, IReadOnlyDictionary<string, TSession> sessions)
        where TSession : class
    {
        foreach (KeyValuePair<string, TSession> pair in sessions)
        {
            if (ContainsServerTag(pair.Key, serverTag))
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches whole segments exactly, using ordinal comparison and no trimming. Example: for tags
    /// "a,b" and tag "b", segment "a" fails, start moves to 2, no comma follows, length is 3 - 2 =
    /// 1, and "b" matches. In "a, b" the second segment is " b", and it does not match.
    /// </summary>
    private static bool ContainsServerTag(string? tags, string serverTag)
    {
        if (string.IsNullOrEmpty(tags) || string.IsNullOrEmpty(serverTag))
        {
            return false;
        }

        int start = 0;
        while (start <= tags.Length)
        {
            int comma = tags.IndexOf(',', start);
            int length = (comma < 0 ? tags.Length : comma) - start;
            if (length == serverTag.Length &&
                string.Compare(tags, start, serverTag, 0, length, StringComparison.Ordinal) == 0)
            {
                return true;
            }

            if (comma < 0)
            {
                break;
            }

            start = comma + 1;
        }

        return false;
    }

    private static TSession? TryPickCachedSession<TSession>(
        string routeKey,
        IReadOnlyDictionary<string, TSession> sessions,
        ConcurrentDictionary<string, string?> cache,
        out bool cacheHit)
        where TSession : class
    {
        cacheHit = false;
        if (!cache.TryGetValue(routeKey, out string? sessionTag))
        {
            return null;
        }

        if (sessionTag is null)
        {
            cacheHit = true;
            return null;
        }

        // The cached value is used as a key into sessions. If that key is gone, the entry is
        // dropped and cacheHit stays false, so the caller rescans and caches afresh.
        if (sessions.TryGetValue(sessionTag, out TSession? session))
        {
            cacheHit = true;
            return session;
        }

        cache.TryRemove(routeKey, out _);
        return null;
    }

    private static void CacheSessionTag(
        ConcurrentDictionary<string, string?> cache,
        string routeKey,
        string? sessionTag)
    {
        cache[routeKey] = sessionTag;
    }
}
