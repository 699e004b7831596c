/*
 * Opens a news item's link in an in-app browser window owned by the given window, with fixed
 * default and minimum sizes for the article window.
 */
using Avalonia.Controls;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.News;

internal sealed class NewsArticlePresenter
{
    private const double ArticleWindowWidth = 760;
    private const double ArticleWindowHeight = 560;
    private const double ArticleMinWindowWidth = 640;
    private const double ArticleMinWindowHeight = 460;

    public void Open(NewsDisplayItem item, Window owner)
    {
        // A blank or whitespace URL opens nothing, so callers need not check the item first.
        if (string.IsNullOrWhiteSpace(item.Url))
            return;

        GalvaRiaBrowserService.Open(owner, new GalvaRiaBrowserOptions(
            item.Url,
            item.Title,
            "News",
            "Article",
            ArticleWindowWidth,
            ArticleWindowHeight,
            ArticleMinWindowWidth,
            ArticleMinWindowHeight));
    }
}
