using GalvaRia.CompositeControl;

namespace GalvaRia.Widgets.Community;

/// <summary>
/// Browser settings for the stock forum tab of <see cref="CommunityWidget"/>.
/// </summary>
internal static class GalvaRiaStockForumHost
{
    public static GalvaRiaBrowserOptions CreateBrowserOptions(string url, string title, string source)
    {
        return new GalvaRiaBrowserOptions(
            url,
            title,
            source,
            "StockForum",
            BridgeMode: GalvaRiaWebBridgeMode.Community,
            UserAgent: BuildUserAgent());
    }

    /// <summary>
    /// The forum's user agent. No forum-specific agent is known here, so null is returned and the
    /// web view keeps its own agent (SetUserAgent ignores an empty value).
    /// </summary>
    public static string? BuildUserAgent() => null;
}
