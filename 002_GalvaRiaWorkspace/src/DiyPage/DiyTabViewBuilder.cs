/*
 * Creates and styles the header shown for each page in the workspace tab bar. CreateTabItem makes
 * a fixed-width tab whose content is the page's render area and builds its header through
 * UpdateTabItemHeader. The header's border, title and hover flag are kept in a PageTabHeaderState
 * stored in the tab's Tag. ApplySelectionVisual is the single place that maps the selected and
 * hovered states to theme brush roles and font weight. It runs on IsSelected changes, pointer
 * enter and exit, theme token changes and explicit refreshes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal static class DiyTabViewBuilder
{
    /// <summary>
    /// Width, MinWidth and MaxWidth all use this value, so every page tab is 94 wide whatever its
    /// title. Long names are trimmed with an ellipsis, and the tooltip shows them in full.
    /// </summary>
    private const double PageTabWidth = 94;
    private const double PageTabHeaderHeight = 22;
    private const double PageTabCornerRadius = 4;
    /// <summary>
    /// Scope under which every brush and metric key in this class is looked up, for example the
    /// activeBackground role.
    /// </summary>
    private const string PageTabBarTokenScope = "avalonia.navigation.pageTabBar";

    public static TabItem CreateTabItem(DiyPageTabData tabData, string name)
    {
        var tabItem = new FxTabItem
        {
            Content = tabData.RenderArea,
            Width = PageTabWidth,
            MinWidth = PageTabWidth,
            MaxWidth = PageTabWidth,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The handler is static and looks up the header state through Tag, so it keeps working
        // after UpdateTabItemHeader swaps in a new header.
        tabItem.PropertyChanged += OnTabItemPropertyChanged;
        UpdateTabItemHeader(tabItem, name);
        return tabItem;
    }

    public static void UpdateTabItemHeader(TabItem tabItem, string name)
    {
        // Every call builds a fresh header and replaces Tag and Header. Pointer handlers stay
        // attached to the discarded border and update only its own state.
        var headerState = BuildTabHeader(tabItem, name);
        tabItem.Tag = headerState;
        tabItem.Header = headerState.Root;
        ApplySelectionVisual(tabItem, headerState);
    }

    /// <summary>
    /// Does nothing when Tag holds no PageTabHeaderState.
    /// </summary>
    public static void RefreshSelectionVisual(TabItem tabItem)
    {
        if (tabItem.Tag is PageTabHeaderState headerState)
        {
            ApplySelectionVisual(tabItem, headerState);
        }
    }

    private static PageTabHeaderState BuildTabHeader(TabItem owner, string name)
    {
        var headerBorder = new FxBorder
        {
            Height = PageTabHeaderHeight,
            CornerRadius = new CornerRadius(PageTabCornerRadius),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        headerBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingXs,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingXxs,
            ComponentMetricKeys.PaddingNone);
        headerBorder.SetBorderThicknessMetric(FxComponentThemeTokens.MetricKey(
            PageTabBarTokenScope,
            "BorderThickness"));

        var headerPanel = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*"),
            VerticalAlignment = VerticalAlignment.Center
        };
        headerPanel.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);

        var title = new FxTextBlock
        {
            Text = name,
            Variant = FxTextBlockVariant.Body,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center
        };
        title.SetFontSizeKey(FontKeys.Smaller);
        // The line height is reapplied from the theme fonts whenever the bound token changes,
        // instead of being set only once.
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(title, () => title.LineHeight = Themes.Fonts[LineHeightKeys.Height18], LineHeightKeys.Height18);
        ToolTip.SetTip(title, name);
        Grid.SetColumn(title, 0);
        headerPanel.Children.Add(title);

        headerBorder.Child = headerPanel;

        var headerState = new PageTabHeaderState(headerBorder, title);
        // Hover is stored in the shared state so that ApplySelectionVisual can weigh it against
        // selection.
        headerBorder.PointerEntered += (_, _) =>
        {
            headerState.IsHovered = true;
            ApplySelectionVisual(owner, headerState);
        };
        headerBorder.PointerExited += (_, _) =>
        {
            headerState.IsHovered = false;
            ApplySelectionVisual(owner, headerState);
        };

        // On theme token changes, the border is restyled through the same selection logic, so
        // brushes follow the current state.
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(headerBorder, () => ApplySelectionVisual(owner, headerState));

        return headerState;
    }

    private static void OnTabItemPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only IsSelected changes on tabs that carry a header state trigger restyling; all other
        // property changes are ignored.
        if (sender is TabItem tabItem &&
            e.Property?.Name == nameof(TabItem.IsSelected) &&
            tabItem.Tag is PageTabHeaderState headerState)
        {
            ApplySelectionVisual(tabItem, headerState);
        }
    }

    private static void ApplySelectionVisual(TabItem tabItem, PageTabHeaderState headerState)
    {
        var isSelected = tabItem.IsSelected;
        // Selection wins over hover: a selected tab uses activeBackground even under the pointer.
        // An unselected hovered tab uses hoverBackground, and any other tab uses background. The
        // border and title have only selected and unselected roles.
        var backgroundRole = isSelected
            ? "activeBackground"
            : headerState.IsHovered ? "hoverBackground" : "background";
        var borderRole = isSelected ? "activeBorder" : "border";
        var titleRole = isSelected ? "activeForeground" : "foreground";

        headerState.Root.SetBackgroundKey(FxComponentThemeTokens.BrushKey(
            PageTabBarTokenScope,
            backgroundRole));
        headerState.Root.SetBorderBrushKey(FxComponentThemeTokens.BrushKey(
            PageTabBarTokenScope,
            borderRole));
        headerState.Title.SetForegroundKey(FxComponentThemeTokens.BrushKey(
            PageTabBarTokenScope,
            titleRole));
        // Medium weight marks the selected tab; all others use Normal.
        headerState.Title.FontWeight = isSelected ? FontWeight.Medium : FontWeight.Normal;
    }

    /// <summary>
    /// Per-header state. IsHovered is flipped by the pointer handlers and read by
    /// ApplySelectionVisual.
    /// </summary>
    private sealed class PageTabHeaderState(FxBorder root, FxTextBlock title)
    {
        public FxBorder Root { get; } = root;
        public FxTextBlock Title { get; } = title;
        public bool IsHovered { get; set; }
    }
}
