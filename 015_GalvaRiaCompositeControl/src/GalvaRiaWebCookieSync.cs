/*
 * Carries the client's login cookies into embedded web views, but only for pages on one fixed
 * domain and its subdomains. WarmUpAsync forces a fresh read through CookieManager;
 * TryApplyRequestCookies and InjectDocumentCookiesAsync use only CookieManager's cached cookie
 * string, setting it as the Cookie header of intercepted requests or writing each pair into
 * document.cookie through a script. Logs record hosts, counts and flags, never cookie values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.Business.Authentication;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl
{
    internal static class GalvaRiaWebCookieSync
    {
        private const string CookieDomain = ".quote-portal.example";
        private const string RootDomain = "quote-portal.example";

        public static bool ShouldSync(Uri uri)
        {
            // Matches the root host itself, or any host ending in the dotted domain; a host that
            // only ends in the root name without the dot does not match.
            return uri.Host.EndsWith(CookieDomain, StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals(RootDomain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>对需要同步的页面刷新一次全局 Cookie 缓存。</summary>
        public static async Task WarmUpAsync(string url)
        {
            // Blank, relative or unparsable URLs and hosts outside the domain are ignored without
            // touching cookies.
            if (string.IsNullOrWhiteSpace(url)
                || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                || !ShouldSync(uri))
            {
                return;
            }

            try
            {
                // The forced read refreshes the cookie cache; its result is only counted and
                // logged here.
                string cookies = await CookieManager.ForceGetCookie();
                string authStateSummary = BuildAuthStateSummary();
                if (string.IsNullOrWhiteSpace(cookies))
                {
                    LogHelper.Quote.LogWarn($"GalvaRiaWebCookieSync.WarmUp: host={uri.Host}, cookieEmpty=true, {authStateSummary}");
                    return;
                }

                LogHelper.Quote.LogInfo($"GalvaRiaWebCookieSync.WarmUp: host={uri.Host}, cookieCount={ParseCookiePairs(cookies).Count}, {authStateSummary}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("GalvaRiaWebCookieSync.WarmUp failed: url=" + url + ", error=" + ex.Message);
            }
        }

        /// <summary>
        /// 仅为需要同步域名的请求补充 Cookie；这里只读取预热后的全局缓存。
        /// </summary>
        public static bool TryApplyRequestCookies(WebResourceRequestedEventArgs e)
        {
            if (!ShouldSync(e.Request.Uri))
            {
                return false;
            }

            // Requests whose path contains the security-alert config segment get their own debug
            // log of the cookie state.
            bool logCloudWarnRequest = IsCloudWarnRequest(e.Request.Uri);
            string cookies = CookieManager.GetCachedCookie();
            if (string.IsNullOrWhiteSpace(cookies))
            {
                if (logCloudWarnRequest)
                {
                    LogCloudWarnRequestCookieState(e.Request.Uri, 0, false);
                }
                return false;
            }

            // False from TrySet means no header was set, and the method reports false.
            bool applied = e.Request.Headers.TrySet("Cookie", cookies);
            if (logCloudWarnRequest)
            {
                // For those requests the state is logged always when diagnostics are enabled, and
                // otherwise only when setting the header failed.
                if (GalvaRiaWebDiagnostics.IsEnabled || !applied)
                {
                    LogCloudWarnRequestCookieState(e.Request.Uri, ParseCookiePairs(cookies).Count, applied);
                }
            }

            return applied;
        }

        public static async Task InjectDocumentCookiesAsync(NativeWebView webView, string url, string reason)
        {
            if (string.IsNullOrWhiteSpace(url)
                || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                || !ShouldSync(uri))
            {
                return;
            }

            // Nothing is injected when the cached string yields no pairs.
            if (!TryBuildDocumentCookieScript(CookieManager.GetCachedCookie(), out string script, out int cookieCount))
            {
                return;
            }

            await webView.InvokeScript(script);
            LogHelper.Quote.LogInfo($"GalvaRiaWebCookieSync.DocumentCookieInjected: host={uri.Host}, reason={reason}, cookieCount={cookieCount}");
        }

        private static bool TryBuildDocumentCookieScript(string cookies, out string script, out int cookieCount)
        {
            IReadOnlyList<KeyValuePair<string, string>> cookiePairs = ParseCookiePairs(cookies);
            cookieCount = cookiePairs.Count;
            if (cookiePairs.Count == 0)
            {
                script = string.Empty;
                return false;
            }

            StringBuilder builder = new();
            builder.AppendLine("(function () {");
            // Every cookie gets the same attributes; max-age 2592000 seconds is 30 days (30 ×
            // 86400), and SameSite=None is paired with Secure.
            builder.AppendLine("  var suffix = '; domain=.quote-portal.example; path=/; max-age=2592000; SameSite=None; Secure';");
            foreach (KeyValuePair<string, string> cookie in cookiePairs)
            {
                builder.Append("  document.cookie = ");
                // Each "key=value" is passed through JsonHelper.SerializeObjectByModel to form the
                // string expression that the suffix is appended to.
                builder.Append(JsonHelper.SerializeObjectByModel(cookie.Key + "=" + cookie.Value));
                builder.AppendLine(" + suffix;");
            }
            builder.AppendLine("})();");

            script = builder.ToString();
            return true;
        }

        /// <summary>
        /// 将平台返回的 Cookie 串拆为可逐项写入的键值对。拒绝带有分隔符的键，避免注入额外属性。
        /// </summary>
        private static IReadOnlyList<KeyValuePair<string, string>> ParseCookiePairs(string cookies)
        {
            // Splits on ';', trims and drops empty parts, then splits each part at its first '=':
            // the key is trimmed and the value kept as is. For "a=1; b=x=y; c; =d" the result is
            // (a, 1) and (b, x=y); "c" has no '=' and "=d" has an empty key, so both are skipped.
            List<KeyValuePair<string, string>> pairs = new();
            if (string.IsNullOrWhiteSpace(cookies))
            {
                return pairs;
            }

            foreach (string part in cookies.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int index = part.IndexOf('=');
                if (index <= 0)
                {
                    continue;
                }

                string key = part[..index].Trim();
                string value = part[(index + 1)..];
                if (!string.IsNullOrWhiteSpace(key) && !key.Contains(';') && !key.Contains('='))
                {
                    pairs.Add(new KeyValuePair<string, string>(key, value));
                }
            }

            return pairs;
        }

        private static bool IsCloudWarnRequest(Uri requestUri)
        {
            // Case-insensitive substring match on the path only; host and query are not checked
            // here.
            return requestUri.AbsolutePath.IndexOf("/security-alert-config/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void LogCloudWarnRequestCookieState(Uri requestUri, int cookieCount, bool applied)
        {
            LogHelper.Quote.LogDebug($"GalvaRiaWebCookieSync.CloudWarnRequest: host={requestUri.Host}, path={requestUri.AbsolutePath}, cookieCount={cookieCount}, applied={applied}");
        }

        private static string BuildAuthStateSummary()
        {
            // Only whether the user id and session id are set, plus the guest flag, goes into the
            // log.
            return $"userIdSet={!string.IsNullOrWhiteSpace(CurrentUser.UserId)}, sessionSet={!string.IsNullOrWhiteSpace(CurrentUser.SessionId)}, isGuest={CurrentUser.isGuest}";
        }
    }
}
