/*
 * Checks whether an article URL is allowed to open in the preview window and builds the browser
 * session policy for that preview. A URL that passes the check is handed to CreateNativeSession.
 * That method attaches a cookie reader only when the host is recognized and the current account is
 * a real one. NewsArticleLayoutPatch adds one style element to matching pages. It returns the same
 * script from both of its hooks.
 */
using System.Net;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.CompositeControl;

namespace GalvaRia.Widgets.News;

/// <summary>资讯预览网址安全策略：只允许认可主机，并在预览浏览器会话中继承当前主账户的凭证。</summary>
internal static class NewsArticleBrowserPolicy
{
    /// <summary>只接受不含用户信息的绝对 http/https 网址；认可主机的默认端口 http 网址提升为 https。</summary>
    public static Uri? ResolveNativeArticle(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var article)
            || article.Scheme is not ("http" or "https")
            || article.UserInfo.Length != 0)
        {
            return null;
        }

        // 认可主机的默认端口 HTTP 网址提升为 HTTPS。
        if (article.Scheme == "http" && article.IsDefaultPort && NewsArticleCookies.IsNativeHost(article.IdnHost))
        {
            return new UriBuilder(article) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
        }

        return article;
    }
    /// <summary>认可主机且当前为正式账户时，预览会话读取该账户的资讯凭证；其余情况不携带凭证。</summary>
    public static GalvaRiaBrowserSessionPolicy CreateNativeSession(Uri article)
    {
        // The account is read once and captured by the lambda, so the cookie reader keeps using
        // the account that was current when the session was built.
        var account = CurrentUser.UserId;
        var canReadCookies = NewsArticleCookies.IsNativeHost(article.IdnHost) && NewsArticleCookies.Allows(article)
            && !CurrentUser.isGuest && !string.IsNullOrWhiteSpace(account)
            && account is not ("0" or "default");
        // When any condition fails, the reader is null and the preview session carries no cookies.
        Func<CancellationToken, Task<IReadOnlyList<Cookie>>>? readCookies = canReadCookies
            ? token => NewsArticleCookies.ReadAsync(article, account, token)
            : null;
        return new(default, null, readCookies, default);
    }
}

/// <summary>资讯预览页面布局补丁，保存主窗口整洁的阅读版式。</summary>
internal sealed class NewsArticleLayoutPatch : CalreVioWebPagePatch
{
    public string Name => "news.article.layout";
    /// <summary>
    /// Matches the exact host or any subdomain, case-insensitively, but only for paths ending in
    /// ".shtml". The script repeats the same test against location.
    /// </summary>
    public bool Matches(Uri? uri) => uri is not null
        && (uri.Host.Equals("10jqka.com.cn", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".10jqka.com.cn", StringComparison.OrdinalIgnoreCase))
        && uri.AbsolutePath.EndsWith(".shtml", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The script is injected at document start and again after navigation. The style id check
    /// stops the second run from adding a duplicate element. If the root element does not exist
    /// yet, the script waits for DOMContentLoaded.
    /// </summary>
    public string BuildDocumentStartScript() => BuildNavigationCompletedScript();

    public string BuildNavigationCompletedScript() => """
(() => {
  if (!/(^|\.)10jqka\.com\.cn$/i.test(location.hostname) || !/\.shtml$/i.test(location.pathname)) return;
  const apply = () => {
    if (document.getElementById('galvaria-news-layout')) return;
    const style = document.createElement('style');
    style.id = 'galvaria-news-layout';
    // 研报页面本身为流式正文，只去除其最小宽度；普通资讯仍保留原桌面排版及横向滚动。
    style.textContent = /^\/field\/sr\//i.test(location.pathname)
      ? 'html{overflow:auto!important}body{min-width:0!important;overflow:visible!important}.warrpContent{min-width:0!important;max-width:100%;box-sizing:border-box}.YBText{overflow-wrap:anywhere}'
      : 'html{overflow:auto!important}body{min-width:1100px!important;overflow:visible!important}';
    (document.head || document.documentElement).appendChild(style);
  };
  if (document.documentElement) apply();
  else document.addEventListener('DOMContentLoaded', apply, { once: true });
})();
""";
}
