/*
 * Keeps one process-wide cookie string for the logged-in user: it is fetched from an HTTP endpoint
 * and reused until it is a day old or the login identity changes. GetCookie runs under _asyncLock,
 * so only one fetch happens at a time and concurrent callers wait for it. The short reads and
 * writes of the cached fields happen under _cacheSyncRoot. Before each use, an identity key built
 * from CurrentUser is compared with the key the cache belongs to, and a mismatch wipes the cache.
 * A fetch is discarded if the identity changed while it was running. The masking helpers shorten
 * cookie and query values before they are logged.
 */
using System.Globalization;
using System.Net;
using System.Text;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.Authentication {

    public static class CookieManager {
        /// <summary>
        /// MaskValueForLog keeps only this many trailing characters of each value.
        /// </summary>
        const int LogVisibleTailLength = 10;
        const string LogMaskPrefix = "****";
        static string _currentCookies = string.Empty;
        static List<Cookie> _listCookie = new List<Cookie>();
        /// <summary>
        /// Age after which a cached cookie is refetched and the passport re-checked; it is measured
        /// against DateTimeService.ServerTime.
        /// </summary>
        static TimeSpan COOKIEUPDATEINTERVAL = new TimeSpan(24, 0, 0);
        /// <summary>
        /// MinValue means nothing has been fetched; InvalidateCacheWhenIdentityChanges resets it to
        /// this.
        /// </summary>
        static DateTime _dtCookieUpdate = DateTime.MinValue;
        /// <summary>
        /// Serializes whole GetCookie calls, and _cacheSyncRoot is taken inside it.
        /// </summary>
        static AsyncLock _asyncLock = new AsyncLock();
        static readonly object _cacheSyncRoot = new object();
        /// <summary>
        /// Starts empty, and a built key always contains separators, so the first check always runs
        /// one silent invalidation.
        /// </summary>
        static string _cachedIdentityKey = string.Empty;

        /// <summary>
        /// Makes no network call and may return empty; a cookie stored for another identity is
        /// wiped first.
        /// </summary>
        public static string GetCachedCookie()
        {
            lock (_cacheSyncRoot)
            {
                InvalidateCacheWhenIdentityChanges();
                return _currentCookies;
            }
        }

        /// <summary>
        /// Returns the cache, or fetches when it is empty or a day old; an empty result means no
        /// user, a failure, or a discarded response.
        /// </summary>
        public static async Task<string> ForceGetCookie() {
            var cookie = await GetCookie(false, null);
            if (string.IsNullOrEmpty(cookie))
            {
                LogHelper.Quote.LogError("GetCookie failed, cookie is empty");
            }
            return cookie;
        }

        /// <summary>
        /// If the cache already holds a non-blank cookie that differs from the rejected one,
        /// another caller has refreshed, so that cookie is returned without a new fetch.
        /// </summary>
        internal static Task<string> RefreshRejectedCookie(string? rejectedCookie)
        {
            return GetCookie(true, rejectedCookie);
        }

        static async Task<string> GetCookie(bool forceRefresh, string? rejectedCookie) {
            try {
                using (await _asyncLock.LockAsync()) {
                    bool checkpassport = false;
                    bool needRefresh;
                    var identityKey = BuildCurrentIdentityKey();
                    lock (_cacheSyncRoot)
                    {
                        InvalidateCacheWhenIdentityChanges();

                        // A missing user id means nobody is logged in, so the method returns empty
                        // before any passport check or request.
                        if (CurrentUser.UserId == null || CurrentUser.UserId.Length <= 0)
                            return string.Empty;
                        
                        needRefresh = string.IsNullOrEmpty(_currentCookies);
                        // Example: a cookie stored exactly 24 hours of server time ago gives a
                        // difference equal to the interval, so it is refreshed and the passport is
                        // checked.
                        if (!needRefresh && DateTimeService.ServerTime - _dtCookieUpdate >= COOKIEUPDATEINTERVAL)
                        {
                            LogHelper.Quote.LogError("It has been more than one day since last update cookie, need update");
                            needRefresh = true;
                            checkpassport = true;
                        }
                    }
                    
                    // A null rejectedCookie never equals a non-blank cache, so the cache is
                    // returned as it is.
                    if (forceRefresh && !string.IsNullOrWhiteSpace(_currentCookies) &&
                        !string.Equals(_currentCookies, rejectedCookie, StringComparison.Ordinal))
                    {
                        return _currentCookies;
                    }

                    if (forceRefresh)
                    {
                        needRefresh = true;
                        await ServiceLocator.GetService<IAuthenticationService>().CheckPassPort(true);
                    }
                    else if (checkpassport || string.IsNullOrEmpty(_currentCookies))
                    {
                        await ServiceLocator.GetService<IAuthenticationService>().CheckPassPort(true);
                        // The key is rebuilt after the passport check, so the fetched cookie
                        // belongs to the identity as it stands afterwards, and a stale cache is
                        // wiped.
                        identityKey = BuildCurrentIdentityKey();
                        lock (_cacheSyncRoot)
                        {
                            InvalidateCacheWhenIdentityChanges();
                        }
                    }

                    // Reached only with a non-empty cookie under a day old and no forced refresh.
                    if (!needRefresh)
                    {
                        return GetCachedCookie();
                    }

                    StringBuilder curCookie = new StringBuilder();
                    // Signvalid must match the ten-digit yyyyMMddHH pattern exactly; otherwise
                    // nothing is fetched and the method returns empty.
                    if (DateTime.TryParseExact(CurrentUser.Signvalid, "yyyyMMddHH", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var validTime))
                    {
                        var endPoint = HttpEndpoints.Resolve(UrlType.TCNewSSoChange2201a, CurrentUser.UserId,
                            CurrentUser.SessionId, validTime.ToString("yyyyMMddHH"));

                        Uri finalUri = new Uri(endPoint);

                        var cookies = await HttpHelper.GetWithCookiesAsync(endPoint, 4000, null);

                        // Each response pair becomes a Cookie scoped to the endpoint's host and
                        // the root path.
                        var listCookie = cookies.Item2.Select(kvp =>
                            new Cookie(kvp.Key, kvp.Value)
                            {
                                Domain = finalUri.Host,
                                Path = "/"
                            }).ToList();

                        // Joins the pairs in response order, e.g. a=1 and b=2 give "a=1;b=2;".
                        foreach (var c in cookies.Item2)
                        {
                            curCookie.Append(c.Key);
                            curCookie.Append('=');
                            curCookie.Append(c.Value);
                            curCookie.Append(';');
                        }
                        
                        // Guest logins get three marker pairs appended after the response cookies.
                        if (CurrentUser.isGuest)
                        {
                            curCookie.Append("@#!rsa_version!#@=default_4;");
                            curCookie.Append($"@#!sessionid!#@={CurrentUser.SessionId};");
                            curCookie.Append($"@#!userid!#@={CurrentUser.UserId};");
                        }

                        var latestCookie = curCookie.ToString();
                        lock (_cacheSyncRoot)
                        {
                            // Compared with the key captured before the network call, so a cookie
                            // fetched for a user who has since logged out or changed is never
                            // stored.
                            if (!string.Equals(identityKey, BuildCurrentIdentityKey(), StringComparison.Ordinal))
                            {
                                LogHelper.Quote.LogWarn("CookieManager: identity changed while refreshing cookies; response discarded.");
                                return string.Empty;
                            }

                            _listCookie = listCookie;
                            _currentCookies = latestCookie;
                            _dtCookieUpdate = DateTimeService.ServerTime;
                            return latestCookie;
                        }
                    }
                }
            }
            catch (Exception ex) {
                // The error is reported under the public entry point that matches forceRefresh.
                var source = forceRefresh ? "CookieManager.RefreshRejectedCookie" : "CookieManager.ForceGetCookie";
                APMException.AddQuoteExceptionAndLocal(ex, source, source);
            }
            return string.Empty;
        }

        /// <summary>
        /// Callers hold _cacheSyncRoot; the cookie string, the list and the timestamp are cleared
        /// together so none of them outlives the identity.
        /// </summary>
        static void InvalidateCacheWhenIdentityChanges()
        {
            var identityKey = BuildCurrentIdentityKey();
            if (string.Equals(_cachedIdentityKey, identityKey, StringComparison.Ordinal))
            {
                return;
            }

            // Logs only when real cookies were dropped, so the first initialisation stays quiet.
            var hadCookies = !string.IsNullOrWhiteSpace(_currentCookies);
            _currentCookies = string.Empty;
            _listCookie.Clear();
            _dtCookieUpdate = DateTime.MinValue;
            _cachedIdentityKey = identityKey;
            if (hadCookies)
            {
                LogHelper.Quote.LogInfo("CookieManager: login identity changed, cached cookies invalidated.");
            }
        }

        /// <summary>
        /// Null fields become empty, e.g. "u1|s1||account" when Signvalid is null.
        /// </summary>
        static string BuildCurrentIdentityKey()
        {
            const string separator = "|";
            return string.Join(
                separator,
                CurrentUser.UserId ?? string.Empty,
                CurrentUser.SessionId ?? string.Empty,
                CurrentUser.Signvalid ?? string.Empty,
                CurrentUser.isGuest ? "guest" : "account");
        }

        /// <summary>
        /// Splits on ';', trims parts and drops empty ones; a part with no name before '=' is kept
        /// unmasked. Example: "sid=abcdefghijklmno" gives "sid=****fghijklmno;". Every part ends
        /// with ';'.
        /// </summary>
        public static string MaskCookieForLog(string? cookies)
        {
            if (string.IsNullOrWhiteSpace(cookies))
            {
                return string.Empty;
            }

            var pairs = cookies.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var builder = new StringBuilder();
            foreach (var pair in pairs)
            {
                var separatorIndex = pair.IndexOf('=');
                if (separatorIndex <= 0)
                {
                    builder.Append(pair);
                    builder.Append(';');
                    continue;
                }

                var name = pair[..separatorIndex];
                var value = pair[(separatorIndex + 1)..];
                builder.Append(name);
                builder.Append('=');
                builder.Append(MaskValueForLog(value));
                builder.Append(';');
            }

            return builder.ToString();
        }

        /// <summary>
        /// The input comes back unchanged if it is not an absolute URI or has no query; otherwise
        /// each value is unescaped, masked, and the URL is rebuilt through UriBuilder.
        /// </summary>
        public static string MaskUrlForLog(string? url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return url ?? string.Empty;
            }

            var queryItems = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
            if (queryItems.Length == 0)
            {
                return url;
            }

            var sanitized = new List<string>();
            foreach (var item in queryItems)
            {
                var separatorIndex = item.IndexOf('=');
                if (separatorIndex <= 0)
                {
                    sanitized.Add(item);
                    continue;
                }

                var name = item[..separatorIndex];
                var value = item[(separatorIndex + 1)..];
                sanitized.Add($"{name}={MaskValueForLog(Uri.UnescapeDataString(value))}");
            }

            var builder = new UriBuilder(uri)
            {
                Query = string.Join("&", sanitized)
            };
            return builder.Uri.ToString();
        }

        /// <summary>
        /// Short values still get the prefix, e.g. "abc" becomes "****abc", so masked output is
        /// always marked.
        /// </summary>
        private static string MaskValueForLog(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            if (value.Length <= LogVisibleTailLength)
            {
                return LogMaskPrefix + value;
            }

            return LogMaskPrefix + value[^LogVisibleTailLength..];
        }
    }
}
