/*
 * Builds a diagnostics window that lists preview entries in tabs, so that each target dialog or
 * page can be opened from a row and checked against the active theme. The constructor creates
 * seven row-host panels and their entry lists, builds the header and tab layout that holds those
 * hosts, and then renders each list into its host. BuildTabs places every host in its own tab, and
 * the coverage tab is built from a report that is computed during that same construction pass.
 * BuildCaptureContent and CreatePreviewCaptureContent reuse the same header and table layout for
 * capture output, building separate controls instead of reusing the on-screen ones. Closing the
 * window also closes the component library window through the Closed handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl.ComponentLibrary;
using GalvaRia.UI;

namespace GalvaRia.Product.Diagnostics;

/// <summary>
/// 金融客户端弹窗预览工具窗口。
/// </summary>
internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// These are the initial size passed to the base constructor. The constructor later sets
    /// MinWidth 1160 and MinHeight 720, so the user can shrink the window by at most 160 by 100
    /// pixels.
    /// </summary>
    private const double PreviewWindowWidth = 1320d;      // 窗口宽度
    private const double PreviewWindowHeight = 820d;      // 窗口高度
    private const int CaptureSettleDelayMs = 180;         // 截图等待稳定时间
    /// <summary>
    /// This caps the rows in the uncovered-signal list on the coverage tab. For example, with 120
    /// uncovered signals only the first 80 get rows, while the summary card still shows the
    /// report's own uncovered count.
    /// </summary>
    private const int CoverageSignalPreviewLimit = 80;
    /// <summary>
    /// Each group of three constants gives an assembly's simple name, its file name and a full type
    /// name inside that assembly.
    /// </summary>
    private const string WidgetsAssemblyName = "GalvaRia.Widgets";                    // Widgets 程序集名
    private const string WidgetsAssemblyFileName = "GalvaRia.Widgets.dll";            // Widgets 文件名
    private const string WidgetsPreviewTypeName = "GalvaRia.Widgets.Diagnostics.WidgetDialogPreviewSamples"; // Widgets 预览类型
    private const string TradeWidgetsAssemblyName = "GalvaRia.Trade.Widgets";              // 交易 Widgets 程序集名
    private const string TradeWidgetsAssemblyFileName = "GalvaRia.Trade.Widgets.dll";      // 交易 Widgets 文件名
    private const string TradeWidgetsPreviewTypeName = "GalvaRia.Trade.Widgets.Diagnostics.TradeWidgetDialogPreviewSamples"; // 交易 Widgets 预览类型
    /// <summary>
    /// These are assembly-qualified names in the form "full type name, assembly name". The '+' in
    /// the last one marks a nested type, ModalConfirmDialog inside GalvaRiaDialogService.
    /// </summary>
    private const string CompanyNoticeDialogTypeName = "GalvaRia.CompositeControl.Trade.PostLogin.Internal.CompanyNoticeDialog, GalvaRia.CompositeControl"; // 公司公告预览弹窗类型
    private const string GlobalExceptionDialogTypeName = "GalvaRia.FenvoTix.Desktop.GlobalExceptionDialog, GalvaRia.FenvoTix.Desktop"; // 全局异常弹窗类型
    private const string BrowserWindowTypeName = "GalvaRia.CompositeControl.GalvaRiaBrowserWindow, GalvaRia.CompositeControl";      // 浏览器窗口类型
    private const string DialogServiceConfirmTypeName = "GalvaRia.UI.GalvaRiaDialogService+ModalConfirmDialog, GalvaRia.UI";      // 确认弹窗类型

    /// <summary>
    /// This holds the hint that tells the user to press the open button on a row; it is created in
    /// the constructor before any content is built.
    /// </summary>
    private readonly FxTextBlock _statusText;             // 状态文本
    private readonly StackPanel _pendingRowsHost;          // 待优化行宿主
    private readonly StackPanel _modalRowsHost;            // 已迁移行宿主
    private readonly StackPanel _nonModalRowsHost;         // 非 Modal 行宿主
    private readonly StackPanel _emptyStateRowsHost;       // 空状态行宿主
    /// <summary>
    /// This is the only non-readonly reference to a child window. The Closed handler calls
    /// CloseComponentLibraryWindow, so the component library window does not outlive this one.
    /// </summary>
    private ComponentLibraryWindow? _componentLibraryWindow; // 组件库独立窗口引用
    private readonly StackPanel _businessRowsHost;         // 业务预览行宿主
    private readonly StackPanel _widgetRowsHost;           // Widget 预览行宿主
    private readonly StackPanel _pageStateRowsHost;        // 一级页面状态预览行宿主
    /// <summary>
    /// Each entry list is built once in the constructor and never replaced, so rows reflect the
    /// entries as they stood when the window opened.
    /// </summary>
    private readonly IReadOnlyList<PreviewEntry> _businessEntries; // 业务预览条目
    private readonly IReadOnlyList<PreviewEntry> _widgetEntries;   // Widget 预览条目
    private readonly IReadOnlyList<PreviewEntry> _pageStateEntries; // 一级页面状态预览条目
    private readonly IReadOnlyList<PreviewEntry> _pendingEntries; // 待优化条目
    private readonly IReadOnlyList<PreviewEntry> _modalEntries;   // 已迁移条目
    private readonly IReadOnlyList<PreviewEntry> _nonModalEntries; // 非 Modal 条目
    private readonly IReadOnlyList<PreviewEntry> _emptyStateEntries; // 空状态条目
    /// <summary>
    /// This stays null until BuildTabs runs inside BuildContent, which happens during construction.
    /// </summary>
    private FxTabControl? _tabs;                          // 顶部分类页签宿主
    private const string DiagnosticsDiyStorageKey = "diagnostics-preview"; // 巡检 DIY 隔离分类，避免污染真实工作区 DIY
    /// <summary>
    /// Eight pairs, each matching a theme selection key to a directory name, in a fixed order.
    /// </summary>
    private readonly IReadOnlyList<(string ThemeSelectionKey, string ThemeDirectory)> _captureThemes = new[]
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
    /// The order of steps matters: the hosts and entry lists must exist before BuildContent,
    /// because BuildTabs puts the same host instances into tabs. RenderRows then fills those hosts,
    /// and the rows appear inside the tabs already built.
    /// </summary>
    public DialogPreviewWindow()
        : base("业务主题视觉巡检", null, PreviewWindowWidth, PreviewWindowHeight, resizable: true)
    {
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowMinimizeButton = false;
        SetWindowBackgroundKey("Brush.SurfacePrimary");
        MinWidth = 1160d;
        MinHeight = 720d;
        _statusText = new FxTextBlock
        {
            Text = "点击右侧“打开预览”即可按真实 owner 链路拉起目标弹窗。",
            TextWrapping = TextWrapping.Wrap
        };
        _statusText.SetFontSizeKey(FontKeys.Smaller);
        _statusText.SetForegroundKey("Brush.TextSecondary");
        _pendingRowsHost = new StackPanel { Spacing = 8d };
        _modalRowsHost = new StackPanel { Spacing = 8d };
        _nonModalRowsHost = new StackPanel { Spacing = 8d };
        _emptyStateRowsHost = new StackPanel { Spacing = 8d };
        _businessRowsHost = new StackPanel { Spacing = 8d };
        _widgetRowsHost = new StackPanel { Spacing = 8d };
        _pageStateRowsHost = new StackPanel { Spacing = 8d };
        _businessEntries = BuildBusinessSurfacePreviewEntries();
        _widgetEntries = BuildWidgetPreviewEntries();
        _pageStateEntries = BuildPageStatePreviewEntries();
        _pendingEntries = BuildPendingPreviewEntries();
        _modalEntries = BuildModalPreviewEntries();
        _nonModalEntries = BuildNonModalPreviewEntries();
        _emptyStateEntries = BuildEmptyStatePreviewEntries();
        // Hooking Closed here ties the component library window's lifetime to this window.
        Closed += (_, _) =>
        {
            CloseComponentLibraryWindow();
        };

        WindowContent = BuildContent();
        RenderRows(_businessRowsHost, _businessEntries);
        RenderRows(_widgetRowsHost, _widgetEntries);
        RenderRows(_pageStateRowsHost, _pageStateEntries);
        RenderRows(_pendingRowsHost, _pendingEntries);
        RenderRows(_modalRowsHost, _modalEntries);
        RenderRows(_nonModalRowsHost, _nonModalEntries);
        RenderRows(_emptyStateRowsHost, _emptyStateEntries);
    }

    /// <summary>
    /// The root grid has an Auto row for the header card and a star row, so the tab control takes
    /// all remaining height and resizes with the window.
    /// </summary>
    private Control BuildContent()
    {
        var root = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        root.SetBackgroundKey("Brush.SurfacePrimary");

        var header = new FxBorder
        {
            Margin = new Thickness(16d, 12d, 16d, 8d),
            Padding = new Thickness(16d),
            Child = BuildHeader()
        };
        header.SetBackgroundKey("Brush.SurfaceQuinary");
        header.SetBorderBrushKey("Brush.Border12");
        header.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var body = BuildTabs();
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        return root;
    }

    /// <summary>
    /// This wraps a given page in the same header-card-plus-body grid as the main window, but uses
    /// the capture header text, for capture output.
    /// </summary>
    private static Control BuildCaptureContent(Control pageContent)
    {
        // 主窗口仍保留源码内嵌巡检面板；截图范围只收敛 Product 层真实业务页面。
        var host = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        host.SetBackgroundKey("Brush.SurfacePrimary");

        var header = new FxBorder
        {
            Margin = new Thickness(16d, 12d, 16d, 8d),
            Padding = new Thickness(16d),
            Child = BuildCaptureHeader()
        };
        header.SetBackgroundKey("Brush.SurfaceQuinary");
        header.SetBorderBrushKey("Brush.Border12");
        header.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        Grid.SetRow(header, 0);
        host.Children.Add(header);

        // Zero padding lets the page content reach the card edges. The bottom margin of 16 matches
        // the tab control's margin in the live window.
        var contentCard = new FxBorder
        {
            Margin = new Thickness(16d, 0d, 16d, 16d),
            Padding = new Thickness(0d),
            Child = pageContent
        };
        contentCard.SetBackgroundKey("Brush.SurfacePrimary");
        Grid.SetRow(contentCard, 1);
        host.Children.Add(contentCard);
        return host;
    }

    private static Control BuildCaptureHeader()
    {
        var panel = new FxStackPanel { Spacing = 12d };
        var title = new FxTextBlock { Text = "业务主题视觉巡检面板" };
        title.SetFontSizeKey(FontKeys.Big);
        title.SetForegroundKey("Brush.TextPrimary");

        var content = new FxTextBlock
        {
            Text = "截图模式：按主题逐页捕获真实业务页面、真实 Widget 实例、真实弹窗/非模态窗、空状态与交互态组件。",
            TextWrapping = TextWrapping.Wrap
        };
        content.SetFontSizeKey(FontKeys.Normal);
        content.SetForegroundKey("Brush.TextSecondary");

        var notice = new FxTextBlock
        {
            Text = "说明：GalvaRia.UI 内嵌巡检面板负责基础控件；本窗口运行在 Product 层，负责真实 Product / CompositeControl / Widgets / Trade.Widgets 可见界面巡检。",
            TextWrapping = TextWrapping.Wrap
        };
        notice.SetFontSizeKey(FontKeys.Smaller);
        notice.SetForegroundKey("Brush.StatusWarning100");

        panel.Children.Add(title);
        panel.Children.Add(content);
        panel.Children.Add(notice);
        return panel;
    }

    /// <summary>
    /// The tab order here is the order the user sees. The first two tabs take ready-made content;
    /// the rest share the description, table header and rows layout from CreatePreviewTab.
    /// </summary>
    private Control BuildTabs()
    {
        var tabs = new FxTabControl
        {
            Margin = new Thickness(16d, 0d, 16d, 16d)
        };
        _tabs = tabs;

        // A new inspection panel instance is created for this tab. Each row host below is passed
        // to exactly one tab, since an Avalonia control can have only one parent.
        tabs.Items.Add(CreateContentTab("基础控件巡检", new GalvaRiaUiFoundationInspectionPanel()));
        tabs.Items.Add(CreateContentTab("覆盖清单", BuildCoverageDashboard()));
        tabs.Items.Add(CreatePreviewTab("业务页面巡检", _businessRowsHost,
            "这里收敛用户最直观看到的业务主界面、业务窗和高频 Widget 预览入口，切换主题后可逐项打开真实窗口验证。"));
        tabs.Items.Add(CreatePreviewTab("Widget实例巡检", _widgetRowsHost,
            "这里按工具箱可添加的 WidgetKey 创建真实 Widget 实例，帮助在 Product 层直接检查每个业务组件的主题表现。"));
        tabs.Items.Add(CreatePreviewTab("一级页面状态", _pageStateRowsHost,
            "这里逐项打开真实一级页面（登录页/主框架/行情/自选/发现/DIY/设置/消息）和真实交互组件实例，可直接悬停、点击验证交互态。"));
        tabs.Items.Add(CreatePreviewTab("待优化弹窗", _pendingRowsHost,
            "这里保留尚未迁入 ModalDialog 通用体系、或当前仍属于旧弹窗口径的项目。"));
        tabs.Items.Add(CreatePreviewTab("已迁移 Modal", _modalRowsHost,
            "这里集中展示已经接入 GalvaRiaModalDialogWindow 通用 content/footer 体系，且本身仍属于模态弹窗的项目。"));
        tabs.Items.Add(CreatePreviewTab("非Modal", _nonModalRowsHost,
            "这里收敛本身就不该按模态弹窗治理的独立业务窗；优先以 mac 左上角关闭按钮语义为准。"));
        tabs.Items.Add(CreatePreviewTab("空状态预览", _emptyStateRowsHost,
            "点击「打开预览」可直接弹出对应 UI 窗口，并强制进入空数据状态以验证 GalvaRiaEmptyStatePanel 的实际渲染效果。"));

        return tabs;
    }

    private static TabItem CreateContentTab(string header, Control content)
    {
        return new FxTabItem
        {
            Header = header,
            Content = content
        };
    }

    /// <summary>
    /// The coverage report is computed once, when BuildTabs runs in the constructor. The tab shows
    /// that snapshot and is not rebuilt while the window stays open.
    /// </summary>
    private Control BuildCoverageDashboard()
    {
        var report = BuildCoverageReport();
        var panel = new FxStackPanel { Spacing = 14d };
        var description = new FxTextBlock
        {
            Text = "覆盖清单把已注册的真实预览入口和源码扫描到的窗口、浮层、hover、Widget 信号放在一起。扫描信号用于发现遗漏，真实验收仍以可打开的注册入口和批量截图为准。",
            TextWrapping = TextWrapping.Wrap
        };
        description.SetFontSizeKey(FontKeys.Smaller);
        description.SetForegroundKey("Brush.TextSecondary");

        panel.Children.Add(description);
        panel.Children.Add(CreateCoverageSummary(report));
        panel.Children.Add(CreateCoverageCategoryGrid(report));
        // Take applies the 80-row cap before ToList, so the signals grid receives at most
        // CoverageSignalPreviewLimit items.
        panel.Children.Add(CreateCoverageSignalsGrid(report.UncoveredSignals.Take(CoverageSignalPreviewLimit).ToList()));

        return new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// This lays out four fixed-width metric cards side by side. Only the last card changes colour:
    /// success when the uncovered count is 0, warning otherwise.
    /// </summary>
    private static Control CreateCoverageSummary(VisualCoverageReport report)
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10d
        };
        panel.Children.Add(CreateCoverageMetric("已注册入口", report.Summary.RegisteredEntries.ToString(), "Brush.StatusSuccess100"));
        panel.Children.Add(CreateCoverageMetric("截图目标", report.Summary.CaptureTargets.ToString(), "Brush.TextBrand"));
        panel.Children.Add(CreateCoverageMetric("扫描信号", report.Summary.DetectedSignals.ToString(), "Brush.StatusInfo100"));
        panel.Children.Add(CreateCoverageMetric(
            "待认领信号",
            report.Summary.UncoveredSignals.ToString(),
            report.Summary.UncoveredSignals == 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"));
        return panel;
    }

    /// <summary>
    /// The fixed width of 150 keeps the four cards the same size whatever their value text. The
    /// label uses muted text and the value uses the large font in the given brush key.
    /// </summary>
    private static Control CreateCoverageMetric(string label, string value, string foregroundKey)
    {
        var stack = new FxStackPanel
        {
            Width = 150d,
            Spacing = 4d
        };

        stack.Children.Add(CreateMutedText(label));
        var valueText = new FxTextBlock { Text = value };
        valueText.SetFontSizeKey(FontKeys.Big);
        valueText.SetForegroundKey(foregroundKey);
        stack.Children.Add(valueText);

        var card = new FxBorder
        {
            Padding = new Thickness(12d),
            Child = stack
        };
        card.SetBackgroundKey("Brush.SurfaceQuinary");
        card.SetBorderBrushKey("Brush.Border12");
        card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        return card;
    }

    /// <summary>
    /// Entries are grouped by Category, and the groups are sorted by category name. For example,
    /// three entries in one category produce one line reading "3 项", and its hint column shows the
    /// Source of the first entry in that group.
    /// </summary>
    private static Control CreateCoverageCategoryGrid(VisualCoverageReport report)
    {
        var stack = new FxStackPanel { Spacing = 8d };
        stack.Children.Add(CreateSectionTitle("已注册入口分布"));

        foreach (var group in report.RegisteredEntries
                     .GroupBy(entry => entry.Category)
                     .OrderBy(group => group.Key))
        {
            stack.Children.Add(CreateCoverageLine(
                group.Key,
                $"{group.Count()} 项",
                group.First().Source));
        }

        return stack;
    }

    /// <summary>
    /// The list arrives already truncated. When it is empty, a single muted message replaces the
    /// rows, and the method returns before the loop runs.
    /// </summary>
    private static Control CreateCoverageSignalsGrid(IReadOnlyList<VisualCoverageSignal> signals)
    {
        var stack = new FxStackPanel { Spacing = 8d };
        stack.Children.Add(CreateSectionTitle("待认领源码信号"));

        if (signals.Count == 0)
        {
            stack.Children.Add(CreateMutedText("当前扫描范围内没有发现未被注册入口覆盖的窗口、浮层、hover 或 Widget 信号。"));
            return stack;
        }

        foreach (var signal in signals)
        {
            stack.Children.Add(CreateCoverageLine(
                signal.Category,
                signal.Source,
                signal.SuggestedGalleryArea));
        }

        return stack;
    }

    /// <summary>
    /// The three columns are 160 fixed, star and 260 fixed, so only the middle value column
    /// stretches with the window. With wrapping on, long text grows a line's height instead of its
    /// width.
    /// </summary>
    private static Control CreateCoverageLine(string title, string value, string hint)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("160,*,260"),
            ColumnSpacing = 12d
        };
        // The brush key steps down from primary to tertiary across the columns, so the title,
        // value and hint are told apart by colour as well as position.
        grid.Children.Add(CreateCoverageCell(title, 0, "Brush.TextPrimary"));
        grid.Children.Add(CreateCoverageCell(value, 1, "Brush.TextSecondary"));
        grid.Children.Add(CreateCoverageCell(hint, 2, "Brush.TextTertiary"));

        var border = new FxBorder
        {
            Padding = new Thickness(10d, 8d),
            Child = grid
        };
        border.SetBackgroundKey("Brush.SurfaceQuinary");
        border.SetBorderBrushKey("Brush.Border04");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        return border;
    }

    /// <summary>
    /// Grid.SetColumn places the cell in the given column of the parent grid that
    /// CreateCoverageLine builds.
    /// </summary>
    private static Control CreateCoverageCell(string text, int column, string foregroundKey)
    {
        var cell = new FxTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap
        };
        cell.SetFontSizeKey(FontKeys.Smaller);
        cell.SetForegroundKey(foregroundKey);
        Grid.SetColumn(cell, column);
        return cell;
    }

    private static TabItem CreatePreviewTab(string header, StackPanel rowsHost, string description)
    {
        return new FxTabItem
        {
            Header = header,
            Content = CreatePreviewContent(rowsHost, description)
        };
    }

    /// <summary>
    /// The horizontal scrollbar is disabled, so the panel is measured to the viewport width. That
    /// lets the description text wrap instead of scrolling sideways, while tall row lists scroll
    /// vertically.
    /// </summary>
    private static Control CreatePreviewContent(StackPanel rowsHost, string description)
    {
        var panel = new FxStackPanel { Spacing = 10d };
        var message = new FxTextBlock
        {
            Text = description,
            TextWrapping = TextWrapping.Wrap
        };
        message.SetFontSizeKey(FontKeys.Smaller);
        message.SetForegroundKey("Brush.TextSecondary");

        panel.Children.Add(message);
        panel.Children.Add(BuildTableHeader());
        panel.Children.Add(rowsHost);
        return new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// A fresh rows host is created on each call instead of reusing the on-screen host. A control
    /// already placed in a tab cannot be attached to a second parent, and reusing it would pull it
    /// out of the live window.
    /// </summary>
    private Control CreatePreviewCaptureContent(
        IReadOnlyList<PreviewEntry> entries,
        string description)
    {
        var rowsHost = new StackPanel { Spacing = 8d };
        RenderRows(rowsHost, entries);
        return CreatePreviewContent(rowsHost, description);
    }
}
