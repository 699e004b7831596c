using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 发现页：在内嵌浏览器中展示资讯首页，链接经发现页桥接对象处理。
/// 浏览器不可用时显示空态。
/// </summary>
internal sealed class DiscoveryNewsPage : UserControl, IDisposable
{
    private const string PageTitle = "发现";
    private readonly GalvaRiaBrowserView? _browser;
    private readonly Control _webContent;
    private MarketCategoryLayout? _marketLayout;
    private bool _disposed;

    public DiscoveryNewsPage()
    {
        if (GalvaRiaBrowserService.IsAvailable)
        {
            _browser = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                Url: HttpEndpoints.Resolve(UrlType.FInfoIndexUrl),
                Title: PageTitle,
                Source: nameof(DiscoveryNewsPage),
                Scenario: "Discovery",
                DiscoverySkinMode: GalvaRiaDiscoverySkinMode.FollowClientTheme,
                BridgeMode: GalvaRiaWebBridgeMode.Discovery));
            _browser.HorizontalAlignment = HorizontalAlignment.Stretch;
            _browser.VerticalAlignment = VerticalAlignment.Stretch;
            _webContent = _browser;
        }
        else
        {
            _webContent = new GalvaRiaEmptyStatePanel("当前环境暂不支持发现页");
        }
        Content = _webContent;
    }

    /// <summary>
    /// Places the web content in the market category layout, under a one-entry section bar, and
    /// returns the page. Calling it again keeps the layout already built.
    /// </summary>
    public Control UseMarketLayout()
    {
        if (_marketLayout is null)
        {
            var sectionTabs = new FxOverflowTabBar
            {
                ItemsSource = new[] { PageTitle },
                SelectedIndex = 0
            };
            MarketWorkspaceFrame.ConfigureSecondaryTabs(sectionTabs);
            // The web content is detached first, since a control can have only one parent.
            Content = null;
            _marketLayout = new MarketCategoryLayout(PageTitle, sectionTabs, _webContent, null, null, null);
        }
        Content = _marketLayout;
        return this;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Content = null;
        _browser?.Dispose();
    }
}
