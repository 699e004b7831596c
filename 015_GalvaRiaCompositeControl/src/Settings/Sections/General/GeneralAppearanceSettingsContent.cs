/*
 * Builds a settings panel where the user picks an application theme from a three-column grid of
 * cards. Each card shows either a bundled bitmap preview or a small live drawing made from brush
 * keys. The constructor builds the grid once from the static choice table and gives each card
 * ApplyThemeSelection as its callback; that method saves the choice through
 * AppearanceSettingsManager and then recomputes which card is marked selected. While the control
 * is in the visual tree it also listens to ThemeManager.Current.ThemeChanged, so theme changes
 * made elsewhere update the selection as well. The order of the choice table decides each card's
 * grid position, and a null theme id marks the follow-system option.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.IO;

namespace GalvaRia.CompositeControl.Settings.Sections.General;

/// <summary>
/// 提供外观主题皮肤的选择界面。
/// </summary>
internal sealed class GeneralAppearanceSettingsContent : UserControl
{
    /// <summary>
    /// 表示深色主题预览图资源地址。
    /// </summary>
    private const string DarkPreviewAssetUri = "avares://GalvaRia.CompositeControl/Assets/Settings/theme-classic-black-preview.png";
    /// <summary>
    /// 表示浅色主题预览图资源地址。
    /// </summary>
    private const string LightPreviewAssetUri = "avares://GalvaRia.CompositeControl/Assets/Settings/theme-clean-light-preview.png";
    /// <summary>
    /// 表示跟随系统主题预览图资源地址。
    /// </summary>
    private const string FollowSystemPreviewAssetUri = "avares://GalvaRia.CompositeControl/Assets/Settings/theme-follow-system-preview.png";
    /// <summary>
    /// 表示主题预览中的走势线几何。
    /// </summary>
    private static readonly Geometry ThemedPreviewTrendGeometry = Geometry.Parse("M46,74 C62,67 69,69 82,61 C92,55 98,44 110,41 C124,37 138,39 155,27");
    /// <summary>
    /// 表示延迟加载的深色预览图。
    /// </summary>
    private static readonly Lazy<Bitmap> DarkPreviewBitmap = new(() => LoadPreviewBitmap(DarkPreviewAssetUri));
    /// <summary>
    /// 表示延迟加载的浅色预览图。
    /// </summary>
    private static readonly Lazy<Bitmap> LightPreviewBitmap = new(() => LoadPreviewBitmap(LightPreviewAssetUri));
    /// <summary>
    /// 表示延迟加载的跟随系统预览图。
    /// </summary>
    private static readonly Lazy<Bitmap> FollowSystemPreviewBitmap = new(() => LoadPreviewBitmap(FollowSystemPreviewAssetUri));
    /// <summary>
    /// 表示主题预览的设计宽度。
    /// </summary>
    private const double ThemedPreviewDesignWidth = 160;
    /// <summary>
    /// 表示主题预览的设计高度。
    /// </summary>
    private const double ThemedPreviewDesignHeight = 90;
    /// <summary>
    /// 表示是否正在跟踪主题变更事件。
    /// </summary>
    private bool _isTrackingThemeChanges;
    /// <summary>
    /// 表示主题选项卡片集合。
    /// </summary>
    private readonly List<ThemeChoiceCard> _themeChoices = [];
    /// <summary>
    /// 表示全部主题选项定义。
    /// </summary>
    private static readonly ThemeChoiceDefinition[] AllThemeChoices =
    [
        new("ThemeDark", "经典黑", ThemePreviewKind.Dark),
        new("ThemeLight", "简洁白", ThemePreviewKind.Light),
        new(null, "跟随系统", ThemePreviewKind.FollowSystem),
        new("ThemeClassic", "赤焰黑", ThemePreviewKind.Dark),
        new("ThemeSkyBlue", "晴空蓝", ThemePreviewKind.Light),
        new("ThemeFresh", "清爽青", ThemePreviewKind.Light),
        new("ThemeTradingGreen", "活力绿", ThemePreviewKind.Light),
        new("ThemeBlueBlack", "深邃蓝", ThemePreviewKind.Dark),
        new("ThemeNeutralGray", "石墨灰", ThemePreviewKind.Dark)
    ];
    /// <summary>
    /// 初始化外观设置界面内容。
    /// </summary>
    public GeneralAppearanceSettingsContent()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Content = BuildContent();
        // The handler is only subscribed while the control is attached, so the event on
        // ThemeManager.Current holds no reference to a detached control. The flag checked in
        // Start/Stop makes a repeated attach or detach harmless.
        AttachedToVisualTree += (_, _) => StartThemeTracking();
        DetachedFromVisualTree += (_, _) => StopThemeTracking();
        // BuildContent has already filled _themeChoices here, so this marks the initial selection
        // before the control is shown. Theme changes that happen before the first attach are not
        // observed.
        RefreshSelection();
    }

    /// <summary>
    /// 获取themechoice。
    /// </summary>
    internal IReadOnlyList<ThemeChoiceCard> ThemeChoices => _themeChoices;


    /// <summary>
    /// 构建UI 内容。
    /// </summary>
    private Control BuildContent()
    {
        FxBorder themeBorder = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        themeBorder.SetBackgroundKey("Brush.SurfaceQuinary");
        themeBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        themeBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);

        FxStackPanel stackPanel = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Orientation = Avalonia.Layout.Orientation.Vertical
        };
        stackPanel.SetSpacingMetric(ComponentMetricKeys.GapMd);

        FxTextBlock titleTextBlock = new()
        {
            Text = "主题皮肤",
            Variant = FxTextBlockVariant.Body,
            FontWeight = FontWeight.Medium
        };
        titleTextBlock.SetForegroundKey("Brush.TextPrimary");

        FxGrid themeGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        themeGrid.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        themeGrid.SetRowSpacingMetric(ComponentMetricKeys.GapMd);
        // (Length + 2) / 3 is the ceiling of Length / 3, so 9 choices give 11 / 3 = 3 rows, and 10
        // choices would give 4.
        for (int rowIndex = 0; rowIndex < (AllThemeChoices.Length + 2) / 3; rowIndex++)
        {
            themeGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (int choiceIndex = 0; choiceIndex < AllThemeChoices.Length; choiceIndex++)
        {
            // The table index becomes the grid position: index 4 goes to column 4 % 3 = 1, row 4 /
            // 3 = 1.
            AddThemeChoice(themeGrid, AllThemeChoices[choiceIndex], choiceIndex);
        }

        stackPanel.Children.Add(titleTextBlock);
        stackPanel.Children.Add(themeGrid);
        themeBorder.Child = stackPanel;

        return themeBorder;
    }

    /// <summary>
    /// 添加themechoice。
    /// </summary>
    private void AddThemeChoice(Grid host, ThemeChoiceDefinition definition, int index)
    {
        // The follow-system card is disabled on Windows and enabled elsewhere; every card with a
        // theme id is always enabled.
        ThemeChoiceCard card = new(definition, CreateThemePreview(definition), ApplyThemeSelection)
        {
            IsEnabled = definition.IsFollowSystem is false || !OperatingSystem.IsWindows()
        };
        if (!card.IsEnabled)
        {
            ToolTip.SetTip(card, "当前系统暂不支持跟随系统主题");
        }

        // _themeChoices keeps table order. RefreshSelection iterates it, and ThemeChoices exposes
        // it read-only.
        _themeChoices.Add(card);
        Grid.SetColumn(card, index % 3);
        Grid.SetRow(card, index / 3);
        host.Children.Add(card);
    }

    /// <summary>
    /// 创建themepreview。
    /// </summary>
    private static ThemePreviewPresentation CreateThemePreview(ThemeChoiceDefinition definition)
    {
        // Only ThemeDark, ThemeLight and the null-id follow-system entry use bitmaps, and the id
        // comparison ignores case. Any other entry reaches this branch with a non-null ThemeId,
        // because a null id always takes the raster path, so the null-forgiving operator holds.
        if (!UsesRasterPreview(definition))
        {
            return new ThemePreviewPresentation(null, CreateThemedPreview(definition.ThemeId!));
        }

        // The bitmaps are static Lazy values, so each one is loaded on first use and then shared
        // by all instances and cards. Both Dark and Light ids map to their matching kind in the
        // table. The throw only fires for an enum value outside the three listed.
        Bitmap preview = definition.PreviewKind switch
        {
            ThemePreviewKind.Dark => DarkPreviewBitmap.Value,
            ThemePreviewKind.Light => LightPreviewBitmap.Value,
            ThemePreviewKind.FollowSystem => FollowSystemPreviewBitmap.Value,
            _ => throw new ArgumentOutOfRangeException(nameof(definition), definition.PreviewKind, null)
        };
        // UniformToFill covers the whole card and crops whatever overflows, instead of leaving
        // empty bands.
        ImageBrush previewBrush = new(preview)
        {
            Stretch = Stretch.UniformToFill
        };

        return new ThemePreviewPresentation(previewBrush, null);
    }

    /// <summary>
    /// 判断是否使用 raster preview。
    /// </summary>
    private static bool UsesRasterPreview(ThemeChoiceDefinition definition) =>
        definition.ThemeId is null ||
        string.Equals(definition.ThemeId, "ThemeDark", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(definition.ThemeId, "ThemeLight", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 创建themedpreview。
    /// </summary>
    private static Control CreateThemedPreview(string themeId)
    {
        // All coordinates passed to the Add* helpers are in this fixed 160 by 90 design space.
        FxBorder windowBackground = new()
        {
            Width = ThemedPreviewDesignWidth,
            Height = ThemedPreviewDesignHeight,
            CornerRadius = new CornerRadius(7),
            ClipToBounds = true
        };
        windowBackground.SetBackgroundKey("Brush.SurfacePrimary");

        FxCanvas previewCanvas = new()
        {
            Width = ThemedPreviewDesignWidth,
            Height = ThemedPreviewDesignHeight,
            IsHitTestVisible = false
        };
        windowBackground.Child = previewCanvas;

        AddPreviewNavigation(previewCanvas);
        AddPreviewChart(previewCanvas);
        AddPreviewPopup(previewCanvas);

        // The scope receives the card's theme id. The Viewbox scales the fixed-size drawing to
        // whatever size the card gives it, and UniformToFill crops rather than letterboxes.
        FxThemeVariantScope themeScope = new()
        {
            ThemeId = themeId,
            IsHitTestVisible = false,
            Child = new Viewbox
            {
                Stretch = Stretch.UniformToFill,
                Child = windowBackground
            }
        };
        return themeScope;
    }

    /// <summary>
    /// 添加previewnavigation。
    /// </summary>
    private static void AddPreviewNavigation(Canvas canvas)
    {
        // Sidebar of width 39 from x = 1, ending at x = 40. Its height of 88 leaves one unit free
        // above and below within the 90-unit height.
        canvas.Children.Add(CreatePreviewBlock(1, 1, 39, 88, "Brush.SurfaceSecondary", 6));
        canvas.Children.Add(CreatePreviewBlock(5, 19, 30, 14, "Brush.SurfaceActive", 4));
        canvas.Children.Add(CreatePreviewBlock(10, 24, 20, 4, "Brush.BrandPrimary", 2));
        canvas.Children.Add(CreatePreviewBlock(10, 42, 21, 4, "Brush.TextTertiary", 2));
        canvas.Children.Add(CreatePreviewBlock(10, 57, 15, 4, "Brush.TextTertiary", 2));
        // Three 5-unit dots in a row at x = 6, 13 and 20, each 7 units apart.
        canvas.Children.Add(CreatePreviewBlock(6, 6, 5, 5, "Brush.StatusError100", 3));
        canvas.Children.Add(CreatePreviewBlock(13, 6, 5, 5, "Brush.StatusWarning100", 3));
        canvas.Children.Add(CreatePreviewBlock(20, 6, 5, 5, "Brush.StatusSuccess100", 3));
    }

    /// <summary>
    /// 添加previewchart。
    /// </summary>
    private static void AddPreviewChart(Canvas canvas)
    {
        canvas.Children.Add(CreatePreviewBlock(49, 13, 27, 4, "Brush.TextTertiary", 2));
        canvas.Children.Add(CreatePreviewBlock(84, 13, 20, 4, "Brush.StatusError100", 2));
        // One-unit-high divider lines spanning x = 47 to 153 behind the trend line.
        canvas.Children.Add(CreatePreviewBlock(47, 43, 106, 1, "Brush.Divider04"));
        canvas.Children.Add(CreatePreviewBlock(47, 67, 106, 1, "Brush.Divider04"));
        // Canvas children draw in the order they are added, so the path is added after the
        // dividers and appears on top of them.
        Avalonia.Controls.Shapes.Path trendPath = new()
        {
            Data = ThemedPreviewTrendGeometry,
            StrokeThickness = 2.5,
            IsHitTestVisible = false
        };
        trendPath.BindStrokeBrush("Brush.BrandPrimary");
        canvas.Children.Add(trendPath);
    }

    /// <summary>
    /// 添加previewpopup。
    /// </summary>
    private static void AddPreviewPopup(Canvas canvas)
    {
        // AddPreviewPopup runs after AddPreviewChart, so this panel (x = 102 to 153) is drawn over
        // the right part of the trend line. Its outline comes from the border brush key and the
        // one-unit thickness.
        FxBorder popupBorder = CreatePreviewBlock(102, 24, 51, 49, "Brush.SurfaceSecondary", 7);
        popupBorder.SetBorderBrushKey("Brush.Border12");
        popupBorder.BorderThickness = new Thickness(1);
        canvas.Children.Add(popupBorder);
        canvas.Children.Add(CreatePreviewBlock(107, 29, 41, 14, "Brush.SurfaceActive", 4));
        canvas.Children.Add(CreatePreviewBlock(113, 34, 21, 4, "Brush.BrandPrimary", 2));
        canvas.Children.Add(CreatePreviewBlock(113, 49, 25, 4, "Brush.TextSecondary", 2));
        canvas.Children.Add(CreatePreviewBlock(113, 61, 17, 4, "Brush.TextTertiary", 2));
    }

    /// <summary>
    /// 创建previewblock。
    /// </summary>
    private static FxBorder CreatePreviewBlock(double left, double top, double width, double height, string brushKey, double cornerRadius = 0)
    {
        // Hit testing is turned off so the preview pieces never take pointer input themselves.
        FxBorder border = new()
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(cornerRadius),
            IsHitTestVisible = false
        };
        border.SetBackgroundKey(brushKey);
        Canvas.SetLeft(border, left);
        Canvas.SetTop(border, top);
        return border;
    }

    /// <summary>
    /// 加载previewbitmap。
    /// </summary>
    private static Bitmap LoadPreviewBitmap(string assetUri)
    {
        using Stream stream = AssetLoader.Open(new Uri(assetUri));
        // The stream is disposed when this method returns, after the Bitmap constructor has read
        // it.
        return new Bitmap(stream);
    }

    /// <summary>
    /// 应用themeselection。
    /// </summary>
    private void ApplyThemeSelection(ThemeChoiceDefinition definition)
    {
        // On Windows, choosing follow-system saves nothing and only refreshes the selection; the
        // card is disabled there in any case.
        if (definition.IsFollowSystem)
        {
            if (!OperatingSystem.IsWindows())
            {
                AppearanceSettingsManager.Instance.SaveAndApplyFollowSystem(true);
            }
        }
        else
        {
            AppearanceSettingsManager.Instance.SaveAndApplyTheme(definition.ThemeId!);
        }

        // The refresh runs even when nothing was saved. If saving raises ThemeChanged while the
        // control is attached, OnThemeChanged runs it again, which gives the same result.
        RefreshSelection();
    }

    /// <summary>
    /// 刷新当前界面选中状态。
    /// </summary>
    private void RefreshSelection()
    {
        foreach (ThemeChoiceCard card in _themeChoices)
        {
            // The follow-system card is selected exactly when the follow-system flag is on. While
            // that flag is on, no theme card is selected, even one whose id matches the current
            // theme. With the flag off, the card whose id equals CurrentThemeId, ignoring case, is
            // selected. For example, a current id of "themeskyblue" selects the ThemeSkyBlue card.
            card.IsThemeSelected = card.Definition.IsFollowSystem
                ? AppearanceSettingsManager.Instance.IsFollowSystemTheme
                : !AppearanceSettingsManager.Instance.IsFollowSystemTheme &&
                  string.Equals(card.Definition.ThemeId, ThemeManager.Current.CurrentThemeId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// 开始主题tracking。
    /// </summary>
    private void StartThemeTracking()
    {
        // Without this guard, a second attach would subscribe twice, so each change would refresh
        // twice and one detach would leave a handler behind.
        if (_isTrackingThemeChanges)
        {
            return;
        }

        ThemeManager.Current.ThemeChanged += OnThemeChanged;
        _isTrackingThemeChanges = true;
    }

    /// <summary>
    /// 停止主题tracking。
    /// </summary>
    private void StopThemeTracking()
    {
        if (!_isTrackingThemeChanges)
        {
            return;
        }

        // The flag is cleared only after unsubscribing, so a later attach can subscribe again.
        ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        _isTrackingThemeChanges = false;
    }

    /// <summary>
    /// 处理主题changed事件。
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // This keeps the cards in step with theme changes made outside this panel, such as from
        // another settings view.
        RefreshSelection();
    }
}

/// <summary>
/// 表示themechoicedetails。
/// </summary>
internal sealed record ThemeChoiceDefinition(string? ThemeId, string Label, ThemePreviewKind PreviewKind)
{
    /// <summary>
    /// 获取isfollowsystem。
    /// </summary>
    public bool IsFollowSystem => ThemeId is null;
}

/// <summary>
/// 表示主题preview展示。
/// </summary>
internal sealed record ThemePreviewPresentation(ImageBrush? Background, Control? Content);
