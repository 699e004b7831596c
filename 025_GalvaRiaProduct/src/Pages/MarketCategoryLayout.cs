using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>
/// Shared layout of a market category page: the section tab bar on top, with an optional tool
/// area docked to its right, a divider under it, and the category body below.
/// </summary>
internal sealed class MarketCategoryLayout : UserControl
{
    private readonly FxDockPanel _root;
    private readonly FxContentControl _bodyHost;

    /// <param name="title">Category title, used as the automation name.</param>
    /// <param name="tabs">Section tab bar; it must have no parent.</param>
    /// <param name="body">Category content; it must have no parent.</param>
    /// <param name="tools">Optional controls docked right of the tab bar.</param>
    /// <param name="background">Background of the whole layout; null keeps it transparent.</param>
    /// <param name="bodyBackground">Background of the body area; null keeps it transparent.</param>
    public MarketCategoryLayout(
        string title,
        FxOverflowTabBar tabs,
        Control body,
        Control? tools,
        IBrush? background,
        IBrush? bodyBackground)
    {
        AutomationProperties.SetName(this, title);
        var header = new FxDockPanel();
        if (tools is not null)
        {
            DockPanel.SetDock(tools, Dock.Right);
            header.Children.Add(tools);
        }
        header.Children.Add(tabs);
        Control band = MarketNavigationTabs.WithBottomDivider(header, true);
        DockPanel.SetDock(band, Dock.Top);
        _bodyHost = new FxContentControl { Content = body, Background = bodyBackground, ClipToBounds = true, Padding = new Avalonia.Thickness(0) };
        _root = new FxDockPanel { Background = background };
        _root.Children.Add(band);
        _root.Children.Add(_bodyHost);
        Content = _root;
    }

    /// <summary>Replaces the background of the whole layout, for example after a theme refresh.</summary>
    public void SetBackgroundBrush(IBrush? brush) => _root.Background = brush;
}
