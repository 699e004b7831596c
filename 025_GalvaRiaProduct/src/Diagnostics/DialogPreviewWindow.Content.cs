/*
 * Builds the diagnostics window where the real business pages, widgets, dialogs and empty states
 * can be previewed under each theme. The constructor first creates one row host and one entry list
 * per preview category. It then builds the tab layout, which places those hosts inside preview
 * tabs, and only after that fills each host with rows. A coverage tab summarises a coverage report
 * of registered entries and uncovered source signals. The static capture builders give the same
 * header-plus-page layout without the theme toolbar or the status line, wrapping whatever page
 * content is passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// Pins the content grid in BuildContent to this size, so the layout does not follow the
    /// window's own size or its MinWidth/MinHeight.
    /// </summary>
    private const double PreviewWindowWidth = 1320;
    private const double PreviewWindowHeight = 820;
    private const int CaptureSettleDelayMs = 180;
    /// <summary>
    /// Caps how many uncovered signals the coverage tab draws as rows. The count metric reads the
    /// report summary and is not trimmed by this cap.
    /// </summary>
    private const int CoverageSignalPreviewLimit = 80;
    private const string WidgetsAssemblyName = "GalvaRia.Widgets";
    private const string WidgetsAssemblyFileName = "GalvaRia.Widgets.dll";
    private const string WidgetsPreviewTypeName = "GalvaRia.Widgets.Diagnostics.WidgetDialogPreviewSamples";
    private const string TradeWidgetsAssemblyName = "GalvaRia.Trade.Widgets";
    private const string TradeWidgetsAssemblyFileName = "GalvaRia.Trade.Widgets.dll";
    private const string TradeWidgetsPreviewTypeName = "GalvaRia.Trade.Widgets.Diagnostics.TradeWidgetDialogPreviewSamples";
    /// <summary>
    /// Type names are written as "full type name, assembly name", and the '+' in the dialog-service
    /// name separates a nested type from its containing type.
    /// </summary>
    private const string CompanyNoticeDialogTypeName = "GalvaRia.CompositeControl.Trade.PostLogin.Internal.CompanyNoticeDialog, GalvaRia.CompositeControl";
    private const string GlobalExceptionDialogTypeName = "GalvaRia.Desktop.GlobalExceptionDialog, GalvaRia.Desktop";
    private const string BrowserWindowTypeName = "GalvaRia.CompositeControl.GalvaRiaBrowserWindow, GalvaRia.CompositeControl";
    private const string DialogServiceConfirmTypeName = "GalvaRia.UI.GalvaRiaDialogService+ModalConfirmDialog, GalvaRia.UI";
    /// <summary>
    /// A single instance that BuildHeader places in the header, so it must exist before
    /// BuildContent runs and cannot be added to a second parent.
    /// </summary>
    private readonly FxTextBlock _statusText;
    private readonly StackPanel _pendingRowsHost;
    private readonly StackPanel _modalRowsHost;
    private readonly StackPanel _nonModalRowsHost;
    private readonly StackPanel _emptyStateRowsHost;
    /// <summary>
    /// Stays null until assigned elsewhere; the Closed handler in the constructor is what closes it
    /// together with this window.
    /// </summary>
    private GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryWindow? _componentLibraryWindow;
    private readonly StackPanel _businessRowsHost;
    private readonly StackPanel _widgetRowsHost;
    private readonly StackPanel _pageStateRowsHost;
    private readonly IReadOnlyList<PreviewEntry> _businessEntries;
    private readonly IReadOnlyList<PreviewEntry> _widgetEntries;
    private readonly IReadOnlyList<PreviewEntry> _pageStateEntries;
    private readonly IReadOnlyList<PreviewEntry> _pendingEntries;
    private readonly IReadOnlyList<PreviewEntry> _modalEntries;
    private readonly IReadOnlyList<PreviewEntry> _nonModalEntries;
    private readonly IReadOnlyList<PreviewEntry> _emptyStateEntries;
    /// <summary>
    /// Each pair maps a theme resource key to the display name used for it. The array order is the
    /// order in which the pairs are enumerated.
    /// </summary>
    private readonly IReadOnlyList<(string ResourceKey, string DisplayName)> _captureThemes = new (string, string)[]
    {
        ("ThemeDark", "professional-dark"),
        ("ThemeLight", "professional-light"),
        ("ThemeSkyBlue", "sky-blue-white"),
        ("ThemeClassic", "classic-black-red"),
        ("ThemeFresh", "fresh-cyan-green"),
        ("ThemeBlueBlack", "finance-blue-black"),
        ("ThemeTradingGreen", "trading-green-white"),
        ("ThemeNeutralGray", "graphite-gray")
    };
    /// <summary>
    /// Set by BuildTabs, so it is null until the constructor has called BuildContent.
    /// </summary>
    private FxTabControl? _tabs;
    private const string DiagnosticsDiyStorageKey = "diagnostics-preview";

    public DialogPreviewWindow()
        : base("业务主题视觉巡检")
    {
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowMinimizeButton = false;
        SetWindowBackgroundKey("Brush.SurfacePrimary");
        MinWidth = 1160;
        MinHeight = 720;

        // Created before BuildContent because BuildHeader adds this exact control to the header
        // panel.
        _statusText = new FxTextBlock
        {
            Text = "点击右侧“打开预览”即可按真实 owner 链路拉起目标弹窗。",
            TextWrapping = TextWrapping.Wrap
        };
        _statusText.SetFontSizeKey(FontKeys.Smaller);
        _statusText.SetForegroundKey("Brush.TextSecondary");

        // Row hosts are created empty here. BuildTabs embeds them in tabs, and RenderRows later
        // fills them with the matching entry list.
        _pendingRowsHost = new StackPanel { Spacing = 8 };
        _modalRowsHost = new StackPanel { Spacing = 8 };
        _nonModalRowsHost = new StackPanel { Spacing = 8 };
        _emptyStateRowsHost = new StackPanel { Spacing = 8 };
        _businessRowsHost = new StackPanel { Spacing = 8 };
        _widgetRowsHost = new StackPanel { Spacing = 8 };
        _pageStateRowsHost = new StackPanel { Spacing = 8 };
        // Each entry list is built once and kept read-only, so the rows shown for a category never
        // change after construction.
        _businessEntries = BuildBusinessSurfacePreviewEntries();
        _widgetEntries = BuildWidgetPreviewEntries();
        _pageStateEntries = BuildPageStatePreviewEntries();
        _pendingEntries = BuildPendingPreviewEntries();
        _modalEntries = BuildModalPreviewEntries();
        _nonModalEntries = BuildNonModalPreviewEntries();
        _emptyStateEntries = BuildEmptyStatePreviewEntries();
        // 巡检窗口关闭时一并关掉"组件库"宿主窗口。
        Closed += (_, _) => CloseComponentLibraryWindow();
        // Must run after the row hosts and the status text exist, because the tabs and header
        // built here reference those fields directly.
        WindowContent = BuildContent();

        // Rows are rendered into hosts that are already in the tab tree; each host receives only
        // its own category's entries.
        RenderRows(_businessRowsHost, _businessEntries);
        RenderRows(_widgetRowsHost, _widgetEntries);
        RenderRows(_pageStateRowsHost, _pageStateEntries);
        RenderRows(_pendingRowsHost, _pendingEntries);
        RenderRows(_modalRowsHost, _modalEntries);
        RenderRows(_nonModalRowsHost, _nonModalEntries);
        RenderRows(_emptyStateRowsHost, _emptyStateEntries);
    }

    /// <summary>
    /// Two grid rows: an Auto-height header card on top and the tab control filling the remaining
    /// height.
    /// </summary>
    private Control BuildContent()
    {
        var grid = new Grid
        {
            Width = PreviewWindowWidth,
            Height = PreviewWindowHeight,
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        grid.SetBackgroundKey("Brush.SurfacePrimary");

        Border header = new FxBorder
        {
            Margin = new Thickness(16, 12, 16, 8),
            Padding = new Thickness(16),
            Child = BuildHeader()
        };
        header.SetBackgroundKey("Brush.SurfaceQuinary");
        header.SetBorderBrushKey("Brush.Border12");
        header.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        var tabs = BuildTabs();
        Grid.SetRow(tabs, 1);
        grid.Children.Add(tabs);

        return grid;
    }

    /// <summary>
    /// Mirrors the BuildContent layout but leaves the size to the caller, and uses the capture
    /// header, which has no toolbar or status text. The supplied page sits in the star row with a
    /// zero-padding border.
    /// </summary>
    private static Control BuildCaptureContent(Control pageContent)
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        grid.SetBackgroundKey("Brush.SurfacePrimary");

        Border header = new FxBorder
        {
            Margin = new Thickness(16, 12, 16, 8),
            Padding = new Thickness(16),
            Child = BuildCaptureHeader()
        };
        header.SetBackgroundKey("Brush.SurfaceQuinary");
        header.SetBorderBrushKey("Brush.Border12");
        header.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        Border page = new FxBorder
        {
            Margin = new Thickness(16, 0, 16, 16),
            Padding = new Thickness(0),
            Child = pageContent
        };
        page.SetBackgroundKey("Brush.SurfacePrimary");
        Grid.SetRow(page, 1);
        grid.Children.Add(page);
        return grid;
    }

    /// <summary>
    /// Same title and boundary note as BuildHeader, but with a capture-mode summary and without the
    /// theme toolbar or _statusText. That keeps the shared status control out of any second tree.
    /// </summary>
    private static Control BuildCaptureHeader()
    {
        var panel = new FxStackPanel { Spacing = 12 };

        var title = new FxTextBlock { Text = "业务主题视觉巡检面板" };
        title.SetFontSizeKey(FontKeys.Big);
        title.SetForegroundKey("Brush.TextPrimary");

        var summary = new FxTextBlock
        {
            Text = "截图模式：按主题逐页捕获真实业务页面、真实 Widget 实例、真实弹窗/非模态窗、空状态与交互态组件。",
            TextWrapping = TextWrapping.Wrap
        };
        summary.SetFontSizeKey(FontKeys.Normal);
        summary.SetForegroundKey("Brush.TextSecondary");

        var boundary = new FxTextBlock
        {
            Text = "说明：GalvaRia.UI.Gallery 负责基础控件；本窗口运行在 Product 层，负责真实 Product / CompositeControl / Widgets / Trade.Widgets 可见界面巡检。",
            TextWrapping = TextWrapping.Wrap
        };
        boundary.SetFontSizeKey(FontKeys.Smaller);
        boundary.SetForegroundKey("Brush.StatusWarning100");

        panel.Children.Add(title);
        panel.Children.Add(summary);
        panel.Children.Add(boundary);
        return panel;
    }

    /// <summary>
    /// Produces two plain content tabs (foundation gallery and coverage) followed by seven preview
    /// tabs. Each preview tab owns one of the constructor's row hosts, so a given host appears in
    /// exactly one tab.
    /// </summary>
    private Control BuildTabs()
    {
        var tabs = new FxTabControl
        {
            Margin = new Thickness(16, 0, 16, 16)
        };
        _tabs = tabs;

        // The gallery panel and the coverage dashboard are built eagerly here, so the coverage
        // report is computed once when the window is constructed.
        tabs.Items.Add(CreateContentTab("基础控件巡检", new GalvaRiaUiFoundationGalleryPanel()));
        tabs.Items.Add(CreateContentTab("覆盖清单", BuildCoverageDashboard()));
        tabs.Items.Add(CreatePreviewTab("业务页面巡检", _businessRowsHost, "这里收敛用户最直观看到的业务主界面、业务窗和高频 Widget 预览入口，切换主题后可逐项打开真实窗口验证。"));
        tabs.Items.Add(CreatePreviewTab("Widget实例巡检", _widgetRowsHost, "这里按工具箱可添加的 WidgetKey 创建真实 Widget 实例，帮助在 Product 层直接检查每个业务组件的主题表现。"));
        tabs.Items.Add(CreatePreviewTab("一级页面状态", _pageStateRowsHost, "这里逐项打开真实一级页面（登录页/主框架/行情/自选/发现/DIY/设置/消息）和真实交互组件实例，可直接悬停、点击验证交互态。"));
        tabs.Items.Add(CreatePreviewTab("待优化弹窗", _pendingRowsHost, "这里保留尚未迁入 ModalDialog 通用体系、或当前仍属于旧弹窗口径的项目。"));
        tabs.Items.Add(CreatePreviewTab("已迁移 Modal", _modalRowsHost, "这里集中展示已经接入 GalvaRiaModalDialogWindow 通用 content/footer 体系，且本身仍属于模态弹窗的项目。"));
        tabs.Items.Add(CreatePreviewTab("非Modal", _nonModalRowsHost, "这里收敛本身就不该按模态弹窗治理的独立业务窗；优先以 mac 左上角关闭按钮语义为准。"));
        tabs.Items.Add(CreatePreviewTab("空状态预览", _emptyStateRowsHost, "点击「打开预览」可直接弹出对应 UI 窗口，并强制进入空数据状态以验证 GalvaRiaEmptyStatePanel 的实际渲染效果。"));
        return tabs;
    }

    private static TabItem CreateContentTab(string header, Control content) =>
        new FxTabItem
        {
            Header = header,
            Content = content
        };

    /// <summary>
    /// Stacks an explanation, four metric cards, the category distribution and at most
    /// CoverageSignalPreviewLimit uncovered signals, all inside a vertical-only scroll viewer. For
    /// example, with 120 uncovered signals only the first 80 become rows, in the report's order.
    /// </summary>
    private Control BuildCoverageDashboard()
    {
        var report = BuildCoverageReport();
        var panel = new FxStackPanel { Spacing = 14 };

        var summary = new FxTextBlock
        {
            Text = "覆盖清单把已注册的真实预览入口和源码扫描到的窗口、浮层、hover、Widget 信号放在一起。扫描信号用于发现遗漏，真实验收仍以可打开的注册入口和批量截图为准。",
            TextWrapping = TextWrapping.Wrap
        };
        summary.SetFontSizeKey(FontKeys.Smaller);
        summary.SetForegroundKey("Brush.TextSecondary");
        panel.Children.Add(summary);

        panel.Children.Add(CreateCoverageSummary(report));
        panel.Children.Add(CreateCoverageCategoryGrid(report));
        panel.Children.Add(CreateCoverageSignalsGrid(report.UncoveredSignals.Take(CoverageSignalPreviewLimit).ToList()));

        // Disabling horizontal scrolling gives the panel a finite width, which the wrapped text
        // blocks need in order to wrap instead of growing sideways.
        return new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Lays out four metric cards in one row. Only the last card changes colour: success when the
    /// uncovered count is zero, warning otherwise.
    /// </summary>
    private static Control CreateCoverageSummary(VisualCoverageReport report)
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        panel.Children.Add(CreateCoverageMetric("已注册入口", report.Summary.RegisteredEntries.ToString(), "Brush.StatusSuccess100"));
        panel.Children.Add(CreateCoverageMetric("截图目标", report.Summary.CaptureTargets.ToString(), "Brush.TextBrand"));
        panel.Children.Add(CreateCoverageMetric("扫描信号", report.Summary.DetectedSignals.ToString(), "Brush.StatusInfo100"));
        panel.Children.Add(CreateCoverageMetric("待认领信号", report.Summary.UncoveredSignals.ToString(), report.Summary.UncoveredSignals == 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"));
        return panel;
    }

    /// <summary>
    /// The fixed 150 width keeps the four cards equal in size regardless of the length of their
    /// values.
    /// </summary>
    private static Control CreateCoverageMetric(string label, string value, string foregroundKey)
    {
        var panel = new FxStackPanel
        {
            Width = 150,
            Spacing = 4
        };
        panel.Children.Add(CreateMutedText(label));

        var valueText = new FxTextBlock { Text = value };
        valueText.SetFontSizeKey(FontKeys.Big);
        valueText.SetForegroundKey(foregroundKey);
        panel.Children.Add(valueText);

        Border border = new FxBorder
        {
            Padding = new Thickness(12),
            Child = panel
        };
        border.SetBackgroundKey("Brush.SurfaceQuinary");
        border.SetBorderBrushKey("Brush.Border12");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        return border;
    }

    /// <summary>
    /// Groups registered entries by category and sorts the groups by key with the default string
    /// comparer. For example, three entries in one category yield a line showing "3 项", and the
    /// hint column shows the Source of only the first entry in that group.
    /// </summary>
    private static Control CreateCoverageCategoryGrid(VisualCoverageReport report)
    {
        var panel = new FxStackPanel { Spacing = 8 };
        panel.Children.Add(CreateSectionTitle("已注册入口分布"));

        foreach (var group in report.RegisteredEntries.GroupBy(entry => entry.Category).OrderBy(group => group.Key))
        {
            panel.Children.Add(CreateCoverageLine(group.Key, $"{group.Count()} 项", group.First().Source));
        }

        return panel;
    }

    /// <summary>
    /// An empty list produces the section title plus one muted message and returns early, so no
    /// signal rows are drawn.
    /// </summary>
    private static Control CreateCoverageSignalsGrid(IReadOnlyList<VisualCoverageSignal> signals)
    {
        var panel = new FxStackPanel { Spacing = 8 };
        panel.Children.Add(CreateSectionTitle("待认领源码信号"));

        if (signals.Count == 0)
        {
            panel.Children.Add(CreateMutedText("当前扫描范围内没有发现未被注册入口覆盖的窗口、浮层、hover 或 Widget 信号。"));
            return panel;
        }

        foreach (var signal in signals)
        {
            // Columns are filled as category, source, then suggested gallery area, matching the
            // title/value/hint order of CreateCoverageLine.
            panel.Children.Add(CreateCoverageLine(signal.Category, signal.Source, signal.SuggestedGalleryArea));
        }

        return panel;
    }

    /// <summary>
    /// Fixed 160 and 260 columns around a star column keep the titles and hints aligned across all
    /// lines, whether they show categories or signals. Long text wraps inside its own cell.
    /// </summary>
    private static Control CreateCoverageLine(string title, string value, string hint)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("160,*,260"),
            ColumnSpacing = 12
        };
        grid.Children.Add(CreateCoverageCell(title, 0, "Brush.TextPrimary"));
        grid.Children.Add(CreateCoverageCell(value, 1, "Brush.TextSecondary"));
        grid.Children.Add(CreateCoverageCell(hint, 2, "Brush.TextTertiary"));

        Border border = new FxBorder
        {
            Padding = new Thickness(10, 8),
            Child = grid
        };
        border.SetBackgroundKey("Brush.SurfaceQuinary");
        border.SetBorderBrushKey("Brush.Border04");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        return border;
    }

    /// <summary>
    /// Places the wrapped text in the given grid column. The caller is responsible for passing
    /// column indexes 0 to 2, which match the three column definitions.
    /// </summary>
    private static Control CreateCoverageCell(string text, int column, string foregroundKey)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap
        };
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        textBlock.SetForegroundKey(foregroundKey);
        Grid.SetColumn(textBlock, column);
        return textBlock;
    }

    private static TabItem CreatePreviewTab(
        string header,
        StackPanel rowsHost,
        string description) =>
        new FxTabItem
        {
            Header = header,
            Content = CreatePreviewContent(rowsHost, description)
        };

    /// <summary>
    /// Places the description, the shared table header and the rows host in one scrolling panel.
    /// The rows host passed in gets this panel as its parent.
    /// </summary>
    private static Control CreatePreviewContent(
        StackPanel rowsHost,
        string description)
    {
        var panel = new FxStackPanel { Spacing = 10 };

        var descriptionText = new FxTextBlock { Text = description, TextWrapping = TextWrapping.Wrap };
        descriptionText.SetFontSizeKey(FontKeys.Smaller);
        descriptionText.SetForegroundKey("Brush.TextSecondary");
        panel.Children.Add(descriptionText);

        panel.Children.Add(BuildTableHeader());
        panel.Children.Add(rowsHost);

        return new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Builds a fresh rows host rather than reusing a field host, because an Avalonia control can
    /// have only one parent and the field hosts already belong to the window's tabs.
    /// </summary>
    private Control CreatePreviewCaptureContent(
        IReadOnlyList<PreviewEntry> entries,
        string description)
    {
        var rowsHost = new StackPanel { Spacing = 8 };
        RenderRows(rowsHost, entries);
        return CreatePreviewContent(rowsHost, description);
    }

    /// <summary>
    /// Extends the capture header with the theme toolbar and the shared status line. Because
    /// _statusText is a single control, this header can only be built once per window.
    /// </summary>
    private Control BuildHeader()
    {
        var panel = new FxStackPanel { Spacing = 12 };

        var title = new FxTextBlock { Text = "业务主题视觉巡检面板" };
        title.SetFontSizeKey(FontKeys.Big);
        title.SetForegroundKey("Brush.TextPrimary");

        var summary = new FxTextBlock
        {
            Text = "这里集中预览当前已梳理的真实业务页面、业务弹窗、非模态窗和空状态。先切换主题，再点击“打开预览”即可按真实 owner 链路拉起目标窗口。",
            TextWrapping = TextWrapping.Wrap
        };
        summary.SetFontSizeKey(FontKeys.Normal);
        summary.SetForegroundKey("Brush.TextSecondary");

        var boundary = new FxTextBlock
        {
            Text = "说明：GalvaRia.UI.Gallery 负责基础控件；本窗口运行在 Product 层，负责真实 Product / CompositeControl / Widgets / Trade.Widgets 可见界面巡检。",
            TextWrapping = TextWrapping.Wrap
        };
        boundary.SetFontSizeKey(FontKeys.Smaller);
        boundary.SetForegroundKey("Brush.StatusWarning100");

        panel.Children.Add(title);
        panel.Children.Add(summary);
        panel.Children.Add(boundary);
        panel.Children.Add(BuildThemeToolbar());
        panel.Children.Add(_statusText);
        return panel;
    }
}
