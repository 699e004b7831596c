/*
 * Builds fixed-width page tabs whose header is a rounded border holding one centred,
 * ellipsis-trimmed title, and keeps the header colours in step with selection, hover and theme.
 * CreateTabItem hooks the tab's property-changed event, then UpdateTabItemHeader builds a header
 * and stores its state object in the tab's Tag. Selection changes and RefreshSelectionVisual find
 * the header only through that Tag, while the pointer handlers use the state they captured.
 * ApplySelectionVisual alone maps the selected, hovered and idle states to theme tokens. It runs
 * on creation, on IsSelected changes, on pointer enter and exit, and on theme-token changes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Product.DiyPage;

internal static class DiyTabViewBuilder
{
    /// <summary>
    /// Width, MinWidth and MaxWidth all use this value, so long names are cut off by the title's
    /// ellipsis instead of widening the tab.
    /// </summary>
    private const double PageTabWidth = 94;
    private const double PageTabHeaderHeight = 22;
    private const double PageTabCornerRadius = 4;

    public static TabItem CreateTabItem(DiyPageTabData tabData, string name)
    {
        var tabItem = new FxTabItem
        {
            Content = tabData.RenderArea,
            Width = PageTabWidth,
            MinWidth = PageTabWidth,
            MaxWidth = PageTabWidth,
            Padding = new Avalonia.Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        // A single static handler serves every tab; it recovers the matching header through Tag,
        // so that handler needs no per-tab closure.
        tabItem.PropertyChanged += OnTabItemPropertyChanged;
        UpdateTabItemHeader(tabItem, name);
        return tabItem;
    }

    /// <summary>
    /// Renaming replaces the whole header, Tag included, instead of editing the old text. The new
    /// state starts with IsHovered false, and the visual is applied straight away so the new header
    /// matches the current selection.
    /// </summary>
    public static void UpdateTabItemHeader(TabItem tabItem, string name)
    {
        var headerState = BuildTabHeader(tabItem, name);
        tabItem.Tag = headerState;
        tabItem.Header = headerState.Root;
        ApplySelectionVisual(tabItem, headerState);
    }

    public static void RefreshSelectionVisual(TabItem tabItem)
    {
        if (tabItem.Tag is PageTabHeaderState headerState)
        {
            ApplySelectionVisual(tabItem, headerState);
        }
    }

    private static PageTabHeaderState BuildTabHeader(TabItem owner, string name)
    {
        var root = new FxBorder
        {
            Height = PageTabHeaderHeight,
            CornerRadius = new Avalonia.CornerRadius(PageTabCornerRadius),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
        };
        root.SetPaddingMetrics(ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingXxs, ComponentMetricKeys.PaddingNone);
        root.SetBorderThicknessMetric(FxComponentThemeTokens.MetricKey("avalonia.navigation.pageTabBar", "BorderThickness"));

        var layout = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        layout.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);

        var title = new FxTextBlock
        {
            Text = name,
            Variant = FxTextBlockVariant.Label,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        };
        title.SetFontSizeKey(FontKeys.Smaller);
        // Line height is looked up from the theme fonts again whenever the Height18 token changes.
        title.BindThemeTokens(() =>
        {
            title.LineHeight = Themes.Fonts[LineHeightKeys.Height18];
        }, LineHeightKeys.Height18);
        // The tooltip carries the full name, because the visible text may be trimmed to fit the
        // fixed tab width.
        ToolTip.SetTip(title, name);
        Grid.SetColumn(title, 0);

        layout.Children.Add(title);
        root.Child = layout;

        // The state is created before the handlers so that the pointer lambdas and the theme
        // binding all share this one instance and its hover flag.
        var headerState = new PageTabHeaderState(root, title);
        root.PointerEntered += (_, _) =>
        {
            headerState.IsHovered = true;
            ApplySelectionVisual(owner, headerState);
        };

        root.PointerExited += (_, _) =>
        {
            headerState.IsHovered = false;
            ApplySelectionVisual(owner, headerState);
        };

        // Restyles when theme tokens change, so the brush keys are applied again under the new
        // theme.
        root.BindThemeTokens(() => ApplySelectionVisual(owner, headerState));

        return headerState;
    }

    private static void OnTabItemPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Matches the property by name and ignores every other property change.
        if (sender is TabItem tabItem
            && e.Property?.Name == nameof(TabItem.IsSelected)
            && tabItem.Tag is PageTabHeaderState headerState)
        {
            ApplySelectionVisual(tabItem, headerState);
        }
    }

    private static void ApplySelectionVisual(TabItem tabItem, PageTabHeaderState headerState)
    {
        var selected = tabItem.IsSelected;
        // Selection outranks hover: a hovered selected tab still gets activeBackground. Only the
        // background has a hover variant, and border and foreground switch on selection alone.
        var backgroundToken = selected
            ? "activeBackground"
            : headerState.IsHovered
                ? "hoverBackground"
                : "background";
        var borderToken = selected ? "activeBorder" : "border";
        var foregroundToken = selected ? "activeForeground" : "foreground";

        headerState.Root.SetBackgroundKey(FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", backgroundToken));
        headerState.Root.SetBorderBrushKey(FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", borderToken));
        headerState.Title.SetForegroundKey(FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", foregroundToken));
        // Selected tabs use a medium weight as well as the active colours, which gives a cue that
        // does not depend on colour alone.
        headerState.Title.FontWeight = selected ? FontWeight.Medium : FontWeight.Normal;
    }

    /// <summary>
    /// Holds one header build: the root border that gets the brushes, the title text, and the
    /// mutable hover flag that the pointer handlers set before restyling.
    /// </summary>
    private sealed class PageTabHeaderState
    {
        public PageTabHeaderState(FxBorder root, FxTextBlock title)
        {
            Root = root;
            Title = title;
        }

        public FxBorder Root { get; }

        public FxTextBlock Title { get; }

        public bool IsHovered { get; set; }
    }
}
