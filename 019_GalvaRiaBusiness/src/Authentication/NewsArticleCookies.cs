/*
 * Builds cookies for the signed-in user's account, scoped to an allowed article page and its
 * profile API. ReadAsync checks the article URL and that the account is the current non-guest
 * user. It then fetches the cookie header with a three-second limit, checks the user again and
 * calls Build, which parses and validates the header. Rejections return an empty list rather than
 * throwing; only cancellation throws.
 */
using System.Net;
using System.Text.Json;
using GalvaRia.Logging;

namespace GalvaRia.Business.Authentication;

public static class NewsArticleCookies
{
    private const string NewsHost = "news.10jqka.com.cn";
    private const string ProfileHost = "t.10jqka.com.cn";
    private const string TopicHost = "c.10jqka.com.cn";
    private const string ProfilePath = "/user_center/open/api/user/v1/simple_info/";

    public static bool IsNativeHost(string host) => host is NewsHost or "stock.10jqka.com.cn" or
        "fund.10jqka.com.cn" or ProfileHost or "mams.10jqka.com.cn";

    /// <summary>
    /// The URL must be absolute HTTPS on the default port with no user info. It must be on a native
    /// host, or on the topic host at one of its two exact paths.
    /// </summary>
    public static bool Allows(Uri article) => article.IsAbsoluteUri &&
        article.Scheme == Uri.UriSchemeHttps &&
        article.IsDefaultPort &&
        article.UserInfo.Length == 0 &&
        (IsNativeHost(article.IdnHost) ||
         (article.IdnHost == TopicHost && IsTopicPath(article.AbsolutePath)));

    private static bool IsTopicPath(string path) => path is "/m/topic/index.html" or
        "/lgt/main/frontend-main-service/topic/index.html";

    public static async Task<IReadOnlyList<Cookie>> ReadAsync(
        Uri article, string account, CancellationToken token, bool protectSessionCookies = false)
    {
        // Guests, blank accounts and the placeholder ids "0" and "default" get no cookies.
        if (!Allows(article) || CurrentUser.UserId != account ||
            CurrentUser.isGuest || string.IsNullOrWhiteSpace(account) ||
            account is "0" or "default")
        {
            return [];
        }
        string header;
        // A slow fetch gives up after three seconds with an empty list, while cancellation through
        // token still throws.
        try { header = await CookieManager.ForceGetCookie().WaitAsync(
            TimeSpan.FromSeconds(3), token).ConfigureAwait(false); }
        catch (TimeoutException) { return []; }
        token.ThrowIfCancellationRequested();
        // The user may have signed out or switched while the header was awaited, so the account is
        // compared again.
        return CurrentUser.UserId == account && !CurrentUser.isGuest
            ? Build(article, account, header, protectSessionCookies) : [];
    }

    public static IReadOnlyList<Cookie> Build(
        Uri article, string account, string header, bool protectSessionCookies = false)
    {
        if (!Allows(article) || header.Length > 32768 || header.Any(char.IsControl)) return [];
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in header.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var index = item.IndexOf('=');
            // A part with no '=' or an empty name, or a repeated name, rejects the whole header;
            // for example, "a=1; a=2" gives an empty list.
            if (index <= 0 || !values.TryAdd(
                    item[..index].Trim(), item[(index + 1)..].Trim())) return [];
        }
        // The header must carry the same account in userid and a user_status of "0".
        if (!values.TryGetValue("userid", out var cookieAccount) ||
            cookieAccount != account || !values.TryGetValue("user_status", out var status) ||
            status != "0") return [];
        try
        {
            var host = article.IdnHost;
            var cookies = new List<Cookie>();
            // Each call adds a copy of every pair for one domain and path, all Secure. They are
            // HttpOnly for profile copies, and with protectSessionCookies for every name except
            // userid.
            void add(string domain, string path, bool profileOnly = false) => cookies.AddRange(
                values.Select(pair => new Cookie(pair.Key, pair.Value, path, domain)
                { Secure = true, HttpOnly = profileOnly || (protectSessionCookies && pair.Key != "userid") }));
            // On the topic host, cookies are scoped to the exact article path; on other hosts they
            // cover the whole host.
            add(host, host == TopicHost ? article.AbsolutePath : "/");
            if (host is NewsHost or TopicHost or "stock.10jqka.com.cn" or "fund.10jqka.com.cn")
                add(ProfileHost, ProfilePath, true);
            if (host == TopicHost)
            {
                add(ProfileHost, "/m/topic/index.html");
                add(ProfileHost, "/lgt/main/frontend-main-service/topic/index.html");
            }
            return cookies;
        }
        catch (CookieException) { return []; }
    }
}
