/*
 * Styles the tab bars of the market pages. Each level's Configure method sets the bar's variant
 * and colours, then calls ConfigureTypography. ConfigureTypography writes font size, line height
 * and optional weight, height and border into the bar's own resources, under metric names built
 * from a component key. When following the theme, those values are re-read from Themes on each
 * theme change. Create builds a section-styled bar from titles, and WithBottomDivider stacks a 1px
 * divider under any navigation control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 行情页各级导航标签条的统一外观：模块一级导航、分区（二级）导航，以及三、四级筛选标签。
/// 字号与行高写进标签条自身的组件度量资源，并随主题切换重算。
/// </summary>
internal static class MarketNavigationTabs
{
    /// <summary>
    /// Component keys name the metric resources; the third and fourth levels share the tertiary key
    /// and differ only in font size and active weight.
    /// </summary>
    private const string PrimaryComponent = "avalonia.navigation.modulePrimaryTabBar";
    private const string SecondaryComponent = "avalonia.navigation.moduleSecondaryTabBar";
    private const string TertiaryComponent = "avalonia.navigation.moduleTertiaryTabBar";

    /// <summary>分类标签条：标题即条目，默认选中第一项，外观同分区导航。</summary>
    public static FxOverflowTabBar Create(IReadOnlyList<string> titles)
    {
        // The titles themselves are the items, so a title string selects its tab; an empty list
        // leaves nothing selected.
        var tabs = new FxOverflowTabBar
        {
            ItemsSource = titles,
            SelectedItem = titles.Count > 0 ? titles[0] : null,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // False picks the normal font size, not the smaller futures-board size.
        ConfigureHushenjingSection(tabs, false);
        return tabs;
    }

    /// <summary>在导航下方加一条 1px 分割线；不需要分割线时原样返回导航。</summary>
    public static Control WithBottomDivider(Control navigation, bool showDivider)
    {
        // Without a divider, the navigation is returned unwrapped and keeps its current parentless
        // state.
        if (!showDivider)
            return navigation;
        var divider = new FxBorder { Height = 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        divider.BindBackgroundBrush(BrushKeys.Divider08);
        var band = new FxDockPanel();
        // The divider is docked to the bottom and added before the navigation, so the navigation
        // placed last takes the remaining space above it.
        DockPanel.SetDock(divider, Dock.Bottom);
        band.Children.Add(divider);
        band.Children.Add(navigation);
        return band;
    }

    /// <summary>模块一级导航：无分隔线、无选中底色，按给定字号与行高排字。</summary>
    public static void ConfigurePrimary(FxOverflowTabBar tabs, string fontSizeKey, string lineHeightKey)
    {
        // Only typography changes at this level; the variant and colours stay as the bar already
        // has them.
        ConfigureTypography(tabs, PrimaryComponent, fontSizeKey, lineHeightKey, FontWeightKeys.Medium);
    }

    /// <summary>
    /// 分区（二级）导航。期货看板上的分区条用小一号字，其余用常规字号。
    /// </summary>
    public static void ConfigureHushenjingSection(FxOverflowTabBar tabs, bool isFuturesBoard)
    {
        // The variant is set before the metrics are written, and the quiet colours replace
        // separators and active background.
        tabs.Variant = FxOverflowTabBarVariant.ModuleSecondaryNavigation;
        ApplyQuietColors(tabs);
        ConfigureTypography(tabs, SecondaryComponent, isFuturesBoard ? FontKeys.Smaller : FontKeys.Normal,
            LineHeightKeys.Height20, FontWeightKeys.Medium);
    }

    /// <summary>三级筛选标签：首项文字与宿主内边距对齐。</summary>
    public static void ConfigureHushenjingTertiary(FxOverflowTabBar tabs, double hostInset)
    {
        tabs.Variant = FxOverflowTabBarVariant.ModuleTertiaryNavigation;
        ApplyQuietColors(tabs);
        ConfigureTypography(tabs, TertiaryComponent, FontKeys.Normal, LineHeightKeys.Height16, FontWeightKeys.Medium);
        // Negative insets clamp to 0 on both sides; an inset of 12 gives margins of 12 left and
        // right, and -4 gives 0.
        tabs.ContentMarginOverride = new Thickness(Math.Max(0, hostInset), 0, Math.Max(0, hostInset), 0);
    }

    /// <summary>四级筛选标签：比三级小一号字，选中项不加粗。</summary>
    public static void ConfigureHushenjingQuaternary(FxOverflowTabBar tabs, double hostInset)
    {
        // This level reuses the tertiary variant and key; because metrics go into each bar's own
        // resources, a third-level bar and a fourth-level bar with the same key do not overwrite
        // each other.
        tabs.Variant = FxOverflowTabBarVariant.ModuleTertiaryNavigation;
        ApplyQuietColors(tabs);
        ConfigureTypography(tabs, TertiaryComponent, FontKeys.Smaller, LineHeightKeys.Height16, FontWeightKeys.Normal);
        tabs.ContentMarginOverride = new Thickness(Math.Max(0, hostInset), 0, Math.Max(0, hostInset), 0);
    }

    /// <summary>
    /// 把字号、行高（见 <see cref="ResolveLineHeight"/>）以及可选的选中字重、高度和边框粗细写进
    /// <paramref name="componentKey"/> 的度量资源；<paramref name="followTheme"/> 为 true 时随主题重算。
    /// </summary>
    public static void ConfigureTypography(
        FxOverflowTabBar tabs,
        string componentKey,
        string fontSizeKey,
        string lineHeightKey,
        string? activeFontWeightKey = null,
        double? height = null,
        bool followTheme = true,
        double? borderThickness = null)
    {
        // The bar is told which component key to read, matching the metric names written by Apply.
        tabs.TypographyComponentKey = componentKey;
        // Apply looks up Themes each time it runs, so running it again picks up the current
        // theme's font and line-height values.
        void Apply()
        {
            tabs.Resources[FxComponentThemeTokens.MetricKey(componentKey, "FontSize")] = Themes.Fonts[fontSizeKey];
            tabs.Resources[FxComponentThemeTokens.MetricKey(componentKey, "LineHeight")] = ResolveLineHeight(fontSizeKey, lineHeightKey);
            // Optional metrics are written only when given; a value left in the resources by an
            // earlier call with that key stays in place.
            if (activeFontWeightKey is not null)
                tabs.Resources[FxComponentThemeTokens.MetricKey(componentKey, "ActiveFontWeight")] = Themes.Fonts[activeFontWeightKey];
            if (height is { } value)
                tabs.Resources[FxComponentThemeTokens.MetricKey(componentKey, "Height")] = value;
            if (borderThickness is { } border)
                tabs.Resources[FxComponentThemeTokens.MetricKey(componentKey, "BorderThickness")] = border;
        }

        // With followTheme false, the values are written once and a later theme change leaves them
        // as they were.
        if (followTheme)
            tabs.BindThemeTokens(Apply);
        else
            Apply();
    }

    /// <summary>
    /// 行高取行高令牌与 1.4 倍字号中的较大者并向上取整：行高 16、字号 12 得 ceil(max(16, 16.8)) = 17。
    /// </summary>
    public static double ResolveLineHeight(string fontSizeKey, string lineHeightKey) =>
        Math.Ceiling(Math.Max(Themes.Fonts[lineHeightKey], Themes.Fonts[fontSizeKey] * 1.4));

    /// <summary>
    /// 让首个标签的文字从 <paramref name="textIndent"/> 处开始：左边距扣除标签自身的内边距与边框
    /// （<paramref name="itemInset"/>），不小于 0，其余三边不变。
    /// </summary>
    public static Thickness AlignItemStart(Thickness contentMargin, double textIndent, double itemInset) =>
        new(Math.Max(0, textIndent - itemInset), contentMargin.Top, contentMargin.Right, contentMargin.Bottom);

    /// <summary>
    /// Turns off separators and the active background; inactive tabs use the secondary text brush
    /// and the selected tab the primary one.
    /// </summary>
    private static void ApplyQuietColors(FxOverflowTabBar tabs)
    {
        tabs.ShowSeparators = false;
        tabs.UseActiveBackground = false;
        tabs.ForegroundBrushKey = "Brush.TextSecondary";
        tabs.ActiveForegroundBrushKey = "Brush.TextPrimary";
    }
}
