/*
 * Caches the HTTP cookie string for the signed-in user and fetches a new one when needed.
 * GetCookie serialises fetches with an async lock, while a plain monitor lock guards the cached
 * fields. Every read first rebuilds an identity key from CurrentUser and wipes the cache if the
 * user, session, sign value or guest flag changed. A fetch re-checks the passport through the
 * authentication service, calls the cookie URL and joins the returned name/value pairs into one
 * string. It stores that string only if the identity stayed the same during the fetch. The two
 * Mask methods rewrite cookies and URLs with values replaced by a placeholder for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.Authentication;

public static class CookieManager
{
    /// <summary>
    /// Joined "name=value;" string; empty means nothing is cached. Every read and write happens
    /// under _cacheSyncRoot.
    /// </summary>
    private static string _currentCookies = string.Empty;

    private static List<Cookie> _listCookie = [];

    /// <summary>
    /// A normal GetCookie call refetches a cached cookie that is 24 hours old or older, measured by
    /// server time.
    /// </summary>
    private static TimeSpan COOKIEUPDATEINTERVAL = new TimeSpan(24, 0, 0);
    /// <summary>
    /// MinValue means no successful fetch yet; ClearCachedCookie puts it back.
    /// </summary>
    private static DateTime _dtCookieUpdate = DateTime.MinValue;

    /// <summary>
    /// Held across the whole fetch, awaits included, so only one GetCookie runs at a time. The
    /// monitor lock cannot span an await, so it is taken only around field access.
    /// </summary>
    private static AsyncLock _asyncLock = new AsyncLock();
    private static readonly object _cacheSyncRoot = new object();
    /// <summary>
    /// Starts empty, which never equals a built key because those always contain separators, so the
    /// first read runs the invalidation branch and records the identity.
    /// </summary>
    private static string _cachedIdentityKey = string.Empty;

    private const string LogRedactedValue = "[REDACTED]";

    /// <summary>
    /// 获取当前已经缓存下来的Cookie（不会触发重新获取）
    /// </summary>
    /// <returns>缓存的Cookie字符串，如果没有则返回空字符串</returns>
    public static string GetCachedCookie()
    {
        lock (_cacheSyncRoot)
        {
            InvalidateCacheWhenIdentityChanges();
            return _currentCookies;
        }
    }

    public static async Task<String> ForceGetCookie()
    {
        // Non-forced path: returns the cached cookie while it is under 24 hours old, otherwise
        // fetches. Empty means no user id, an unparsable Signvalid, a discarded response or a
        // caught exception.
        var cache = await GetCookie(false, null);
        if (string.IsNullOrEmpty(cache))
        {
            LogHelper.Quote.LogError("GetCookie failed, cookie is empty");
        }

        return cache;
    }

    /// <summary>
    /// Clears only when the rejected string is still the cached one for the same identity, so a
    /// late rejection cannot wipe a cookie fetched after it.
    /// </summary>
    public static void InvalidateRejectedCookie(string rejectedCookie)
    {
        lock (_cacheSyncRoot)
        {
            if (!string.IsNullOrEmpty(rejectedCookie)
                && string.Equals(_cachedIdentityKey, BuildCurrentIdentityKey(), StringComparison.Ordinal)
                && string.Equals(_currentCookies, rejectedCookie, StringComparison.Ordinal))
            {
                ClearCachedCookie();
            }
        }
    }

    /// <summary>
    /// Returns the cached cookie if it already differs from the rejected one, meaning another
    /// caller refreshed first; otherwise fetches anew.
    /// </summary>
    internal static Task<string> RefreshRejectedCookie(string rejectedCookie)
    {
        return GetCookie(true, rejectedCookie);
    }

    private static async Task<String> GetCookie(bool forceRefresh, string rejectedCookie)
    {
        try
        {
            using (await _asyncLock.LockAsync())
            {
                lock (_cacheSyncRoot)
                {
                    InvalidateCacheWhenIdentityChanges();

                    // With no user id nothing is fetched and the authentication service is not
                    // called.
                    if (CurrentUser.UserId == null || CurrentUser.UserId.Length <= 0)
                    {
                        return string.Empty;
                    }

                    if (forceRefresh)
                    {
                        // Age is ignored here. Example: rejected "a=1;" with cache "a=2;" returns
                        // "a=2;", while a cache equal to "a=1;" or blank falls through to a fetch.
                        if (!string.IsNullOrWhiteSpace(_currentCookies)
                            && !string.Equals(_currentCookies, rejectedCookie, StringComparison.Ordinal))
                        {
                            return _currentCookies;
                        }
                    }
                    else if (!string.IsNullOrEmpty(_currentCookies))
                    {
                        // Same clock that stamps _dtCookieUpdate. Example: stamped at 09:00, a
                        // call at 08:59 next day reuses the cookie, one at 09:00 fetches.
                        var now = DateTimeService.ServerTime;
                        if (now - _dtCookieUpdate < COOKIEUPDATEINTERVAL)
                        {
                            return _currentCookies;
                        }

                        LogHelper.Quote.LogError("It has been more than one day since last update cookie, need update");
                    }
                }

                var authenticationService = ServiceLocator.GetService<IAuthenticationService>();
                // CurrentUser is public static and can change during this await, so the key is
                // rebuilt and the cache re-checked right after it.
                await authenticationService.CheckPassPort(true);

                // Captured before the request and compared again before storing, so a response for
                // one identity is never saved under another.
                var identityKey = BuildCurrentIdentityKey();
                lock (_cacheSyncRoot)
                {
                    InvalidateCacheWhenIdentityChanges();
                }

                var curCookie = new StringBuilder();
                // Signvalid must be exactly ten digits in yyyyMMddHH form. Any other value skips
                // the request, and the method returns empty.
                if (DateTime.TryParseExact(
                        CurrentUser.Signvalid,
                        "yyyyMMddHH",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out var signDate))
                {
                    var url = HttpEndpoints.Resolve(
                        UrlType.CookieUrl,
                        CurrentUser.UserId,
                        CurrentUser.SessionId,
                        signDate.ToString("yyyyMMddHH"));

                    var uri = new Uri(url);
                    var (_, resultHeaders) = await HttpHelper.GetWithCookiesAsync(url, 4000);

                    // Each pair becomes a Cookie for the request host at root path. The Cookie
                    // constructor throws for names it rejects; that lands in the catch and yields
                    // empty.
                    var listCookie = resultHeaders
                        .Select(kvp => new Cookie(kvp.Key, kvp.Value)
                        {
                            Domain = uri.Host,
                            Path = "/"
                        })
                        .ToList();

                    // Example: pairs (a,1),(b,2) give "a=1;b=2;", with every pair ending in a
                    // semicolon.
                    foreach (var kvp in resultHeaders)
                    {
                        curCookie.Append(kvp.Key);
                        curCookie.Append('=');
                        curCookie.Append(kvp.Value);
                        curCookie.Append(';');
                    }

                    // Guests get three extra fixed-name entries carrying the session id and user
                    // id.
                    if (CurrentUser.isGuest)
                    {
                        curCookie.Append("@#!rsa_version!#@=default_4;");
                        curCookie.Append($"@#!sessionid!#@={CurrentUser.SessionId};");
                        curCookie.Append($"@#!userid!#@={CurrentUser.UserId};");
                    }

                    var finalCookie = curCookie.ToString();
                    lock (_cacheSyncRoot)
                    {
                        // The user, session or sign value changed while the request ran. The
                        // response is dropped, and the cache keeps whatever the invalidation left.
                        if (!string.Equals(identityKey, BuildCurrentIdentityKey(), StringComparison.Ordinal))
                        {
                            LogHelper.Quote.LogWarn("CookieManager: identity changed while refreshing cookies; response discarded.");
                            return string.Empty;
                        }

                        _listCookie = listCookie;
                        _currentCookies = finalCookie;
                        _dtCookieUpdate = DateTimeService.ServerTime;
                        return finalCookie;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception type and HResult are logged, not the message.
            var method = forceRefresh ? "CookieManager.RefreshRejectedCookie" : "CookieManager.ForceGetCookie";
            var details = $"type={ex.GetType().Name}, hresult={ex.HResult}";
            LogHelper.Quote.LogError(method + " failed: " + details);
            APMQuoteBusiness.APMBusinessError("CookieManager", method, details);
        }

        return string.Empty;
    }

    private static void InvalidateCacheWhenIdentityChanges()
    {
        var currentIdentity = BuildCurrentIdentityKey();
        if (string.Equals(_cachedIdentityKey, currentIdentity, StringComparison.Ordinal))
        {
            return;
        }

        // Logs only when a cookie was actually dropped, so the first key assignment stays quiet.
        var hadCachedCookie = !string.IsNullOrWhiteSpace(_currentCookies);
        ClearCachedCookie();
        _cachedIdentityKey = currentIdentity;

        if (hadCachedCookie)
        {
            LogHelper.Quote.LogInfo("CookieManager: login identity changed, cached cookies invalidated.");
        }
    }

    private static void ClearCachedCookie()
    {
        _currentCookies = string.Empty;
        _listCookie.Clear();
        _dtCookieUpdate = DateTime.MinValue;
    }

    private static string BuildCurrentIdentityKey()
    {
        // Example: user u1, session s1, null Signvalid, not guest gives "u1|s1||account".
        return string.Join(
            "|",
            CurrentUser.UserId ?? string.Empty,
            CurrentUser.SessionId ?? string.Empty,
            CurrentUser.Signvalid ?? string.Empty,
            CurrentUser.isGuest ? "guest" : "account");
    }

    /// <summary>
    /// Keeps names and replaces non-empty values with the placeholder; an entry with nothing before
    /// '=' is replaced whole. Example: "a=1; b=; c" gives "a=[REDACTED];b=;[REDACTED];".
    /// </summary>
    public static string MaskCookieForLog(string cookies)
    {
        if (string.IsNullOrWhiteSpace(cookies))
        {
            return string.Empty;
        }

        var masked = new StringBuilder();
        var parts = cookies.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            var separatorIndex = part.IndexOf('=');
            if (separatorIndex <= 0)
            {
                masked.Append(LogRedactedValue);
                masked.Append(';');
                continue;
            }

            var key = part[..separatorIndex];
            var value = part[(separatorIndex + 1)..];
            masked.Append(key);
            masked.Append('=');
            masked.Append(string.IsNullOrEmpty(value) ? string.Empty : LogRedactedValue);
            masked.Append(';');
        }

        return masked.ToString();
    }

    /// <summary>
    /// Blank input gives empty and a non-absolute URL gives [INVALID_URL]. Otherwise query values
    /// are masked like cookies, and user info and fragment are dropped. Example: query "x=1&amp;y"
    /// becomes "x=[REDACTED]&amp;[REDACTED]".
    /// </summary>
    public static string MaskUrlForLog(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return string.IsNullOrWhiteSpace(url) ? string.Empty : "[INVALID_URL]";
        }

        var queryParts = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries);
        var maskedQueryParts = new List<string>();
        foreach (var part in queryParts)
        {
            var separatorIndex = part.IndexOf('=');
            if (separatorIndex <= 0)
            {
                maskedQueryParts.Add(LogRedactedValue);
                continue;
            }

            var key = part[..separatorIndex];
            var value = part[(separatorIndex + 1)..];
            maskedQueryParts.Add(key + "=" + (string.IsNullOrEmpty(value) ? string.Empty : LogRedactedValue));
        }

        var builder = new UriBuilder(uri)
        {
            UserName = string.Empty,
            Password = string.Empty,
            Query = string.Join("&", maskedQueryParts),
            Fragment = string.Empty
        };
        return builder.Uri.ToString();
    }
}
