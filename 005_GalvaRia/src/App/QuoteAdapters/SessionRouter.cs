/*
 * Picks the data session that should serve a quote request. SessionRouterV2 and SessionRouterV3
 * pass their session dictionary to SessionRouter.Route. Route parses the request text, maps its
 * request type to a server tag, and then chooses a session by market, by market prefix or by tag.
 * The chosen session's tag is stored under a route key in a static cache for each protocol, so
 * later requests can skip the scan. The session stored under the empty-string key is the fallback
 * when nothing matches.
 */
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.QuoteCenter.Metadata;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;

namespace App.QuoteAdapters
{
    internal class SessionRouterV2 : DataSessionDispatcher<DataRequestV2, DataResponseV2, DataSubscriptionV2, DataPushJob, DataSessionV2>
    {
        public override SessionRouter.SessionRouteResult<DataSessionV2> FindSession(string request)
        {
            return SessionRouter.Route(request, SessionDictionary);
        }

        /// <summary>
        /// Parsed requests are routed by QuoteSessionRoutingPolicy.PickV2 instead of Route, and
        /// only the Session of its result is returned.
        /// </summary>
        public override DataSessionV2? FindSession(ProtocolRequest request)
        {
            return GalvaRia.QuoteCenter.Data.QuoteSessionRoutingPolicy.PickV2(request, SessionDictionary).Session;
        }
    }
    internal class SessionRouterV3 : DataSessionDispatcher<DataRequestV3, DataResponseV3, DataSubscriptionV3, DataPushJob, DataSessionV3>
    {
        public override SessionRouter.SessionRouteResult<DataSessionV3> FindSession(string request)
        {
            return SessionRouter.Route(request, SessionDictionary);
        }

        public override DataSessionV3? FindSession(ProtocolRequest request)
        {
            return GalvaRia.QuoteCenter.Data.QuoteSessionRoutingPolicy.PickV3(request, SessionDictionary).Session;
        }
    }
    internal static class SessionRouter
    {
        /// <summary>
        /// Maps a route key to the tag of the session last chosen for it, and a null value records
        /// that no session matched. Both caches are static, so every router instance and every
        /// session dictionary passed in share them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> V2RouteCache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, string> V3RouteCache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        internal static SessionRouteResult<DataSessionV2> Route(string request, IReadOnlyDictionary<string, DataSessionV2> sessions)
        {
            DataSessionV2 defaultSession;
            // The session stored under the empty key is the fallback for every outcome below, and
            // it stays null if the dictionary has none.
            sessions.TryGetValue(string.Empty, out defaultSession);
            // The request is a list of key=value pairs joined by '&', while the V3 overload splits
            // on newlines.
            Dictionary<string, string> arguments = TextHelper.ParseKeyValuePairs(request, true, new char[] { '&' });
            string id;
            if (!arguments.TryGetValue("id", out id))
            {
                return SessionRouteResult<DataSessionV2>.Create(defaultSession, false, "v2:missing-id", null);
            }
            // An id that is not a number in the uint range makes Convert.ToUInt32 throw
            // FormatException or OverflowException, and that exception leaves Route.
            RequestTypeV2 requestType = new RequestTypeV2(Convert.ToUInt32(id));
            RequestTypeV2Info requestInfo;
            if (!Constants.RequestTypeV2Dictionary.TryGetValue(requestType, out requestInfo))
            {
                return SessionRouteResult<DataSessionV2>.Create(defaultSession, false, "v2:unknown:" + id, null);
            }
            // Only market-id requests that carry a market argument route by market. All other
            // requests, including a market-id request with no market, fall through to tag routing.
            if (requestInfo.ServerTag == "market_ids" && arguments.TryGetValue("market", out string marketText))
            {
                Market market = Market.Parse(marketText);
                // Text starting with "U" (any case) that IsNewMarket accepts is matched by prefix
                // against the market names that sessions support. It is keyed on the raw text, not
                // on the parsed market.
                if (marketText.StartsWith("U", StringComparison.OrdinalIgnoreCase) && MarketEx.IsNewMarket(market))
                {
                    string prefixKey = "v2:market-prefix:" + marketText;
                    // If the cache holds null for this key, the result is null with a hit, so the
                    // ?? operand scans again and the hit flag stays true.
                    DataSessionV2 prefixSession = TryGetCachedSession<DataSessionV2>(prefixKey, sessions, V2RouteCache, out bool prefixCacheHit) ?? FindSessionByMarketPrefix(marketText, sessions);
                    // The tag is cached before the default fallback is applied, so the cache
                    // records a real match or a miss, never the default session.
                    CacheRoute(V2RouteCache, prefixKey, prefixSession?.TagString);
                    prefixSession = prefixSession ?? defaultSession;
                    return SessionRouteResult<DataSessionV2>.Create(prefixSession, prefixCacheHit, prefixKey, requestInfo.ServerTag);
                }
                // Child markets route by their parent, so they share one cache entry.
                Market parentMarket = MarketEx.GetParentMarket(market);
                string marketKey = "v2:market:" + parentMarket;
                DataSessionV2 marketSession = TryGetCachedSession<DataSessionV2>(marketKey, sessions, V2RouteCache, out bool marketCacheHit) ?? FindSessionByMarket(parentMarket, sessions);
                CacheRoute(V2RouteCache, marketKey, marketSession?.TagString);
                marketSession = marketSession ?? defaultSession;
                return SessionRouteResult<DataSessionV2>.Create(marketSession, marketCacheHit, marketKey, requestInfo.ServerTag);
            }
            string tagKey = "v2:tag:" + requestInfo.ServerTag;
            DataSessionV2 tagSession = TryGetCachedSession<DataSessionV2>(tagKey, sessions, V2RouteCache, out bool tagCacheHit) ?? FindSessionByTag<DataSessionV2>(requestInfo.ServerTag, sessions);
            CacheRoute(V2RouteCache, tagKey, tagSession?.TagString);
            tagSession = tagSession ?? defaultSession;
            return SessionRouteResult<DataSessionV2>.Create(tagSession, tagCacheHit, tagKey, requestInfo.ServerTag);
        }
        internal static SessionRouteResult<DataSessionV3> Route(string request, IReadOnlyDictionary<string, DataSessionV3> sessions)
        {
            Dictionary<string, string> arguments = TextHelper.ParseKeyValuePairs(request, true, new char[] { '\n' });
            if (!arguments.TryGetValue("method", out string method) || !Constants.RequestTypeV3Dictionary.TryGetValue(new RequestTypeV3(method), out RequestTypeV3Info requestInfo))
            {
                // Unlike V2, a missing or unknown method yields no session at all instead of the
                // default.
                return SessionRouteResult<DataSessionV3>.Create((DataSessionV3)null, false, "v3:missing-method", null);
            }
            string tagKey = "v3:tag:" + requestInfo.ServerTag;
            // A cached null fails this pattern, so the lookups below still run while cacheHit
            // stays true.
            if (TryGetCachedSession<DataSessionV3>(tagKey, sessions, V3RouteCache, out bool cacheHit) is DataSessionV3 cachedSession)
            {
                return SessionRouteResult<DataSessionV3>.Create(cachedSession, true, tagKey, requestInfo.ServerTag);
            }
            DataSessionV3 session = null;
            // A session keyed by exactly the server tag wins before the comma-separated keys are
            // scanned.
            if (sessions.TryGetValue(requestInfo.ServerTag, out DataSessionV3 exactSession))
            {
                session = exactSession;
            }
            else
            {
                session = FindSessionByTag<DataSessionV3>(requestInfo.ServerTag, sessions);
            }
            CacheRoute(V3RouteCache, tagKey, session?.TagString);
            if (session == null)
            {
                sessions.TryGetValue(string.Empty, out session);
            }
            return SessionRouteResult<DataSessionV3>.Create(session, cacheHit, tagKey, requestInfo.ServerTag);
        }
        /// <summary>
        /// Returns the first session, in dictionary enumeration order, with any supported market
        /// whose name starts with the prefix (ordinal, case-insensitive). Sessions without a server
        /// group are skipped.
        /// </summary>
        private static DataSessionV2 FindSessionByMarketPrefix(string marketPrefix, IReadOnlyDictionary<string, DataSessionV2> sessions)
        {
            foreach (KeyValuePair<string, DataSessionV2> keyValuePair in sessions)
            {
                foreach (Market market in keyValuePair.Value.CurrentDataServerGroup?.SupportedMarkets ?? new List<Market>())
                {
                    if (market.ToString().StartsWith(marketPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return keyValuePair.Value;
                    }
                }
            }
            return null;
        }
        private static DataSessionV2 FindSessionByMarket(Market market, IReadOnlyDictionary<string, DataSessionV2> sessions)
        {
            foreach (KeyValuePair<string, DataSessionV2> keyValuePair in sessions)
            {
                if (keyValuePair.Value.CurrentDataServerGroup?.SupportedMarkets.Contains(market) ?? false)
                {
                    return keyValuePair.Value;
                }
            }
            return null;
        }
        /// <summary>
        /// Session keys are comma-separated tag lists. The first key in enumeration order that
        /// lists the tag exactly wins, and null is returned when none does.
        /// </summary>
        private static TSession FindSessionByTag<TSession>(string serverTag, IReadOnlyDictionary<string, TSession> sessions) where TSession : class
        {
            foreach (KeyValuePair<string, TSession> keyValuePair in sessions)
            {
                if (ContainsTag(keyValuePair.Key, serverTag))
                {
                    return keyValuePair.Value;
                }
            }
            return default;
        }
        private static bool ContainsTag(string tagList, string tag)
        {
            if (string.IsNullOrEmpty(tagList) || string.IsNullOrEmpty(tag))
            {
                return false;
            }
            int start = 0;
            while (start <= tagList.Length)
            {
                int separator = tagList.IndexOf(',', start);
                // Each segment runs from start to the next comma or to the end. Example: for
                // tagList "a,b" and tag "b", "a" fails, start moves to 2, IndexOf returns -1, and
                // length 3 − 2 = 1 lets "b" match.
                int length = (separator >= 0 ? separator : tagList.Length) - start;
                // The length check stops "b" from matching a longer segment such as "bc". An empty
                // segment from ",," or a trailing comma has length 0 and never matches a non-empty
                // tag.
                if (length == tag.Length && string.Compare(tagList, start, tag, 0, length, StringComparison.Ordinal) == 0)
                {
                    return true;
                }
                if (separator < 0)
                {
                    break;
                }
                start = separator + 1;
            }
            return false;
        }
        /// <summary>
        /// There are four outcomes. No entry gives null with no hit. A null entry gives null with a
        /// hit. A tag still in sessions gives that session with a hit. A tag that is gone is
        /// evicted and gives null with no hit, so the caller rescans.
        /// </summary>
        private static TSession TryGetCachedSession<TSession>(string routeKey, IReadOnlyDictionary<string, TSession> sessions, ConcurrentDictionary<string, string> cache, out bool cacheHit) where TSession : class
        {
            cacheHit = false;
            if (!cache.TryGetValue(routeKey, out string sessionTag))
            {
                return default;
            }
            if (sessionTag == null)
            {
                cacheHit = true;
                return default;
            }
            if (sessions.TryGetValue(sessionTag, out TSession session))
            {
                cacheHit = true;
                return session;
            }
            cache.TryRemove(routeKey, out string _);
            return default;
        }
        private static void CacheRoute(ConcurrentDictionary<string, string> cache, string routeKey, string sessionTag)
        {
            // This overwrites any earlier value, so when routes for one key run concurrently the
            // last write wins.
            cache[routeKey] = sessionTag;
        }
        /// <summary>
        /// 表示会话路由解析结果。
        /// </summary>
        /// <param name="Session">可直接返回给调用方的会话实例。</param>
        /// <param name="CacheHit">是否从路由缓存命中。</param>
        /// <param name="RouteKey">解析时使用的路由键。</param>
        /// <param name="ServerTag">请求类型对应的服务器标签。</param>
        internal readonly record struct SessionRouteResult<TSession>(TSession Session, bool CacheHit, string RouteKey, string ServerTag) where TSession : class
        {
            internal static SessionRouteResult<TSession> Create(TSession session, bool cacheHit, string routeKey, string serverTag)
            {
                return new SessionRouteResult<TSession>(session, cacheHit, routeKey, serverTag);
            }
        }
    }
}
