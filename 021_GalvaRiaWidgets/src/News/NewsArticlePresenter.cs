/*
 * Opens a news article in a browser window through GalvaRiaBrowserService. When reuse is requested
 * and an owner window is given, an ArticleSession is kept per owner in a ConditionalWeakTable. It
 * records the last URL, origin, account and preview window. Opening the same URL again only
 * restores and activates that window. A new origin or account closes it first. Every open passes
 * the session's fixed key as ReuseWindowKey.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using GalvaRia.Business.Authentication;
using GalvaRia.CompositeControl;

namespace GalvaRia.Widgets.News;

/// <summary>资讯文章原位预览的浏览器窗口复用策略。</summary>
internal sealed class NewsArticlePresenter
{
    private const double ArticleWindowWidth = 1060;
    private const double ArticleWindowHeight = 560;
    private const double ArticleMinWindowWidth = 640;
    private const double ArticleMinWindowHeight = 460;

    /// <summary>
    /// Sessions are keyed weakly on the owner window, so an owner's entry goes away once that owner
    /// is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, ArticleSession> Sessions = [];
    private sealed class ArticleSession
    {
        /// <summary>
        /// The key is generated once per session, so every open for the same owner passes the same
        /// ReuseWindowKey.
        /// </summary>
        internal string Key { get; } = "stock-article-" + Guid.NewGuid().ToString("N");
        internal string? Url { get; set; }
        internal string? Origin { get; set; }
        internal string? Account { get; set; }
        /// <summary>
        /// A weak reference, so the session does not keep a closed preview window alive.
        /// </summary>
        internal WeakReference<Window>? Window { get; set; }
    }

    /// <summary>按需在所属窗口复用同一预览窗口；否则每次打开独立的预览窗口。</summary>
    public void Open(NewsDisplayItem item, Window? owner, bool reuseWindow = false)
    {
        var article = NewsArticleBrowserPolicy.ResolveNativeArticle(item.Url);
        if (article is null) return;

        // Without reuse, or without an owner, the session is null. The checks below are skipped
        // and the window is opened with no reuse key.
        var session = reuseWindow && owner is not null
            ? Sessions.GetValue(owner, _ => new ArticleSession())
            : null;
        var origin = article.GetLeftPart(UriPartial.Authority);
        var account = CurrentUser.UserId;
        if (session?.Window?.TryGetTarget(out var existing) == true && existing.IsVisible)
        {
            // Closing here means the window opened below gets a session policy built for the new
            // article and the current account. Execution falls through to OpenWindow.
            if (session.Origin != origin || session.Account != account)
            {
                existing.Close();
            }
            else if (session.Url == article.AbsoluteUri)
            {
                // 连续选择历史资讯时保持窗口句柄，避免全屏主窗口反复销毁再创建浏览器。
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }
        }

        var window = GalvaRiaBrowserService.OpenWindow(owner, new GalvaRiaBrowserOptions(
            article.AbsoluteUri, item.Title, "News", "Article", ArticleWindowWidth, ArticleWindowHeight,
            ArticleMinWindowWidth, ArticleMinWindowHeight, PagePatches: [new NewsArticleLayoutPatch()],
            ReuseWindowKey: session?.Key, SessionPolicy: NewsArticleBrowserPolicy.CreateNativeSession(article)));
        // The session is updated only when a window was returned. A null result leaves the
        // previous values in place.
        if (session is not null && window is not null)
        {
            session.Url = article.AbsoluteUri;
            session.Origin = origin;
            session.Account = account;
            session.Window = new WeakReference<Window>(window);
        }
    }
}
