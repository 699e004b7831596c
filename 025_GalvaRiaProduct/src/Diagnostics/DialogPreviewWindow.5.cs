/*
 * Builds the entries and windows for a theme and dialog preview tool. Entry factories pair a show
 * action, which opens a separate modeless window owned by this preview window, with a capture
 * factory that returns bare content. Window factories wrap ready-built dialogs in completed tasks,
 * and some build them from a type name by reflection. The rest compose sample widgets, shell
 * overlays, docking states and plot states from small themed text, box and pill helpers, which set
 * colours and sizes only through resource keys.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Authentication;
using GalvaRia.UI;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Trade;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.CompositeControl.Update;
using GalvaRia.Interface.Update;
using GalvaRia.Business.Layout;
using GalvaRia.Business;
using GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture;
using GalvaRia.CompositeControl.Diagnostics.TradePacketCapture;
using GalvaRia.CompositeControl.Plotting;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Product.LoginBox;
using GalvaRia.Product.Paths;
using GalvaRia.Product.Pages;
using GalvaRia.Product.Shell;
using GalvaRia.Product.TitleBarMenu;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Workspace.DiyPage;
using Markets = GalvaRia.ServiceBase.MarketData.Markets;

namespace GalvaRia.Product.Diagnostics;

/// <summary>
/// 主题与对话框预览窗。
/// </summary>
internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    private PreviewEntry CreatePageStateEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        Func<Control> createContent)
    {
        // The show lambda calls createContent again on each run, so every preview window gets a
        // fresh control tree. The same factory is also passed on as the capture factory, so the
        // window and the capture always show the same content.
        return new PreviewEntry(
            business,
            filePath,
            currentState,
            triggerScenario,
            () => ShowPageStatePreviewAsync(business, createContent()),
            createContent);
    }

    private PreviewEntry CreateWidgetStateEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        string widgetKey)
    {
        // The widget key goes into both lambdas and is also stored on the entry by name. Showing
        // builds a new window, and capturing builds content only.
        return new PreviewEntry(
            business,
            filePath,
            currentState,
            triggerScenario,
            () => ShowWidgetPreviewAsync(business, widgetKey),
            () => CreateWidgetCaptureContent(business, widgetKey),
            widgetKey: widgetKey);
    }

    private Task ShowMainWorkspacePreviewAsync()
    {
        SetStatus("后台主窗已随主题实时切换；此预览另拉起独立 MainWorkspaceView 实例便于逐项检查。", "Brush.StatusInfo100");
        // The view is built with false and is not the live main window, so closing this preview
        // leaves the application shell alone.
        return ShowPageStatePreviewAsync("主框架工作区", new MainWorkspaceView(false));
    }

    private async Task OpenAccountMenuPreviewAsync(
        AiAccountMenuAllowance? allowance,
        bool completeObsoleteRead = false)
    {
        const int sampleConnectionCount = 9999;
        // The pattern match needs a classic desktop lifetime whose MainWindow is an AiShellWindow.
        // Because the method is async, the exception below reaches the caller as a faulted task
        // rather than a synchronous throw.
        if (Application.Current?.ApplicationLifetime is not
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime
            {
                MainWindow: AiShellWindow shell
            })
        {
            throw new InvalidOperationException("当前运行实例没有可用的 AI Shell 主窗口，无法打开真实个人中心菜单。");
        }

        var pending = new TaskCompletionSource<AiAccountMenuAllowance>(TaskCreationOptions.RunContinuationsAsynchronously);
        var obsoleteReaders = completeObsoleteRead ? 2 : 0;
        // Both value readers ignore their argument and return the allowance's figures. A null
        // allowance makes them return null, and the two remaining callbacks complete at once.
        shell.OpenAccountMenuForDiagnostics(new AiAccountMenuAccess(
            _ => Task.FromResult<decimal?>(allowance?.FundBalance),
            _ => Task.FromResult<double?>(allowance?.TotalProfitPercentage),
            () => Task.CompletedTask,
            () => Task.CompletedTask));

        // Only when completeObsoleteRead is set does the method await a menu refresh. The finally
        // block completes the pending source with the sample allowance even when the refresh
        // throws, and TrySetResult does nothing if the source was already completed.
        if (completeObsoleteRead)
        {
            try
            {
                await shell.RefreshAccountMenuAsync();
            }
            finally
            {
                pending.TrySetResult(new AiAccountMenuAllowance(sampleConnectionCount, 99));
            }
        }
    }

    private Task ReportAccountMenuPreviewAction(string action)
    {
        // Reports the callback twice, once in this window's status line and once as a success
        // toast lasting 3000 ms.
        var message = "个人中心巡检回调：" + action;
        SetStatus(message, "Brush.StatusInfo100");
        ToastService.ShowSuccess(message, 3000);
        return Task.CompletedTask;
    }

    private static Task<Window> CreateMainWorkspaceCaptureWindowAsync()
    {
        // Builds the window but does not show it, so the caller decides how and when it appears.
        // Its 1120 by 720 size matches the page state preview.
        var window = new GalvaRiaWindow(
            "主框架工作区预览",
            null,
            1120,
            720,
            showInTaskbar: true,
            closeMode: GalvaRiaWindowCloseMode.CloseAppIfLastWindow);
        window.SetWindowBackgroundKey("Brush.SurfacePrimary");
        window.WindowContent = new MainWorkspaceView(false);
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateFuturesLoginWindowAsync()
    {
        return Task.FromResult<Window>(new FuturesLoginWindow());
    }

    private static Task<Window> CreateRiskVerificationWindowAsync()
    {
        return Task.FromResult<Window>(new LoginRiskVerificationDialog("https://www.example.com"));
    }

    private static Task<Window> CreateAboutWindowAsync()
    {
        return Task.FromResult<Window>(new MainPageAboutWindow());
    }

    private static Task<Window> CreateUserAgreementWindowAsync()
    {
        // The agreement text is sample body text, long enough to check how the scroll area and
        // text colours read under each theme.
        return Task.FromResult<Window>(new MainPageUserAgreementWindow(
            "GalvaRia 用户协议预览\r\n\r\n本窗口用于主题巡检，重点观察协议正文、滚动区域、标题栏和底部区域在不同主题下的可读性。"));
    }

    private static Task<Window> CreateSystemSettingsWindowAsync()
    {
        return Task.FromResult<Window>(new SystemSettingsWindow());
    }

    private Task<Window> CreateTradeSettingsShellWindowAsync()
    {
        // The shell wraps the shared sample form. Its two callbacks only update the status line:
        // restore defaults uses the info brush and save uses the success brush. No settings are
        // written.
        return Task.FromResult<Window>(new TradeSettingsDialogWindow(
            "交易设置壳预览",
            BuildSettingsPreviewContent(),
            560,
            460,
            () =>
            {
                SetStatus("已触发恢复默认预览。", "Brush.StatusInfo100");
            },
            () =>
            {
                SetStatus("已触发保存预览。", "Brush.StatusSuccess100");
            }));
    }

    private static Task<Window> CreateUpdateAvailableWindowAsync()
    {
        // A fixed package description with three lines, used to test text wrapping and scrolling
        // in the update dialog.
        var updatePackage = new UpdatePackageInfo
        {
            package_version = "5.2.0.3",
            package_desc = "1. 优化多主题视觉体验。\r\n2. 提升终端启动稳定性。\r\n3. 修复若干交易设置显示问题。",
            company_site_url = "https://www.example.com"
        };

        return Task.FromResult<Window>(new UpdateAvailableDialog(
            updatePackage,
            UpdatePackageStrategy.UpgradeLatest,
            "5.2.0.1"));
    }

    private static Task<Window> CreateHttpReplaceDebugWindowAsync()
    {
        // The method is not async, so a user who is not an inner user gets the exception at call
        // time, before any Task exists.
        if (!CurrentUser.IsInnerUser)
        {
            throw new UnauthorizedAccessException("网络与 Web 调试工具仅对内部用户开放。");
        }

        return Task.FromResult<Window>(new HttpReplaceDebugWindow());
    }

    private static Task<Window> CreateMarketSessionSimulatorWindowAsync()
    {
        return Task.FromResult<Window>(new MarketSessionSimulatorWindow());
    }

    private static Task<Window> CreateQuotePacketCaptureWindowAsync()
    {
        return Task.FromResult<Window>(new QuotePacketCaptureWindow(
            DiagnosticsPreviewServices.CreateQuotePacketCaptureService()));
    }

    private static Task<Window> CreateTradePacketCaptureWindowAsync()
    {
        return Task.FromResult<Window>(new TradePacketCaptureWindow(
            DiagnosticsPreviewServices.CreateTradePacketCaptureService()));
    }

    private Task<Window> CreateOptionTMarketSortWindowAsync()
    {
        // Two separate arrays with the same four exchanges are passed, one as the current order
        // and one as the default order.
        var exchanges = new[] { "中金所", "上期所", "大商所", "郑商所" };
        var defaultExchanges = new[] { "中金所", "上期所", "大商所", "郑商所" };
        // The dialog is named only by a type string, so the argument array must line up in order
        // and type with what that type expects. The save callback ignores the order it receives
        // and only sets the status line.
        return Task.FromResult<Window>(CreateWidgetAssemblyInstanceByReflection(
            "GalvaRia.Widgets.OptionT.OptionTMarketSortDialog",
            new object[] { exchanges, defaultExchanges, new Action<IEnumerable<string>>(_ =>
            {
                SetStatus("已触发期权交易所排序预览保存。", "Brush.StatusInfo100");
            }) }));
    }

    private static Task<Window> CreateMultipleTrendDatePickerWindowAsync()
    {
        // This dialog is created with an empty argument array.
        return Task.FromResult<Window>(CreateWidgetAssemblyInstanceByReflection(
            "GalvaRia.Widgets.Chart.MultipleTrendDatePickerDialog",
            System.Array.Empty<object>()));
    }

    private Task ShowDiyFloatingStatePreviewAsync()
    {
        return ShowPageStatePreviewAsync("DIY 浮窗状态", CreateDockingStatePreview());
    }

    private static Control CreateDiagnosticsDiyPreviewPage()
    {
        // Stale layout files are cleared first, so the workspace created under the diagnostics
        // storage key starts without a saved layout.
        CleanupDiagnosticsDiyLayoutFiles();
        return ProductWorkspace.Create(DiagnosticsDiyStorageKey, null, true);
    }

    private static void CleanupDiagnosticsDiyLayoutFiles()
    {
        // Any failure is logged and swallowed, so a locked or missing file never stops the preview
        // page from being created.
        try
        {
            var account = CurrentUser.Account;
            // With no signed-in account there is no per-account layout path, so nothing is
            // deleted.
            if (account == null)
            {
                return;
            }

            var layoutPath = AiProductPaths.GetDiyLayoutPath(account, DiagnosticsDiyStorageKey);
            if (File.Exists(layoutPath))
            {
                File.Delete(layoutPath);
            }

            // A temp file next to the layout is removed as well, so no leftover partial write
            // remains under the same key.
            var tempPath = layoutPath + ".tmp";
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[DialogPreviewWindow] Cleanup diagnostics DIY layout failed. error={ex}");
        }
    }

    private Task ShowWidgetPreviewAsync(string title, string widgetKey)
    {
        // Row 0 holds the header at its natural height and row 1 takes the rest for the widget.
        // CreateWidgetCaptureContent builds the same tree, so a layout change here should be made
        // there too.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        GridExtension.SetBackgroundKey(root, "Brush.SurfacePrimary");

        root.Children.Add(BuildPreviewHeader(title, "WidgetKey: " + widgetKey, "真实 ModuleHost.CreateWidget 实例"));

        var content = new FxBorder
        {
            Margin = new Thickness(12),
            Padding = new Thickness(8)
        };
        // The widget comes from the module host, not from a mock, so the theme is checked against
        // real rendering.
        content.Child = CreateRealWidget(widgetKey);
        BorderExtension.SetBackgroundKey(content, "Brush.SurfaceSecondary");
        BorderExtension.SetBorderBrushKey(content, "Brush.Border12");
        ThemeMetricExtension.SetCornerRadiusMetric(content, ComponentMetricKeys.RadiusSm);
        Grid.SetRow(content, 1);
        root.Children.Add(content);

        var window = new GalvaRiaWindow(
            "Widget 预览 - " + title,
            null,
            1040,
            680,
            showInTaskbar: true,
            closeMode: GalvaRiaWindowCloseMode.CloseAppIfLastWindow)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.SetWindowBackgroundKey("Brush.SurfacePrimary");
        window.WindowContent = root;
        // The window opens detached and modeless, and the task completes at once without waiting
        // for it to close.
        window.ShowDetachedModeless(this);
        return Task.CompletedTask;
    }

    private static ToolboxOverlay CreateToolboxPreview()
    {
        // Forced visible so the overlay shows without user action. The filters use a fixed sample
        // security, and the component count is fixed at 5 so the counter shows a value.
        var overlay = new ToolboxOverlay(ProductToolboxCatalog.Groups)
        {
            IsVisible = true
        };
        ProductToolboxCatalog.ConfigureFilters(overlay, new Security("USHA", "600000"), true);
        overlay.SetComponentCount(5);
        return overlay;
    }

    private static Control CreateRealWidget(string widgetKey)
    {
        var widget = ModuleHost.CreateWidget(widgetKey);
        // Only the stock key data widget gets the quote header preferences attached. Other keys
        // skip this step.
        if (widgetKey == WidgetKeys.StockKeyData)
        {
            ServiceLocator.GetService<IQuoteHeaderPreferences>().Attach(widget);
        }

        // Widgets that accept a security get the fixed futures sample, so they show data instead
        // of an unselected state.
        if (widget is ISecuritySettable securitySettable)
        {
            securitySettable.security = CreatePreviewSecurity();
        }

        widget.HorizontalAlignment = HorizontalAlignment.Stretch;
        widget.VerticalAlignment = VerticalAlignment.Stretch;
        return widget;
    }

    private static Control CreateWidgetCaptureContent(string title, string widgetKey)
    {
        // MinHeight 560 gives captured content a usable height even when no window size constrains
        // the grid.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            MinHeight = 560
        };
        GridExtension.SetBackgroundKey(root, "Brush.SurfacePrimary");

        root.Children.Add(BuildPreviewHeader(title, "WidgetKey: " + widgetKey, "真实 ModuleHost.CreateWidget 实例"));
        var content = new FxBorder
        {
            Margin = new Thickness(12),
            Padding = new Thickness(8)
        };
        content.Child = CreateRealWidget(widgetKey);
        BorderExtension.SetBackgroundKey(content, "Brush.SurfaceSecondary");
        BorderExtension.SetBorderBrushKey(content, "Brush.Border12");
        ThemeMetricExtension.SetCornerRadiusMetric(content, ComponentMetricKeys.RadiusSm);
        Grid.SetRow(content, 1);
        root.Children.Add(content);
        return root;
    }

    private static Security CreatePreviewSecurity()
    {
        // The single sample security used by every security-aware widget preview.
        return new Security(Markets.ShangHaiFutures, "rb2401");
    }

    private Task ShowPageStatePreviewAsync(string title, Control content)
    {
        var window = new GalvaRiaWindow(
            "页面状态预览 - " + title,
            null,
            1120,
            720,
            showInTaskbar: true,
            closeMode: GalvaRiaWindowCloseMode.CloseAppIfLastWindow)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.SetWindowBackgroundKey("Brush.SurfacePrimary");
        window.WindowContent = content;
        // Only a ShellBottomIndexBar root is disposed when the window closes. Other content is
        // simply dropped with the window.
        if (content is ShellBottomIndexBar bottomBar)
        {
            window.Closed += (_, _) => bottomBar.Dispose();
        }

        window.ShowDetachedModeless(this);
        return Task.CompletedTask;
    }

    private static Control CreateShellOverlayStatePreview()
    {
        // The workspace and the toolbox share the grid's single cell, so the toolbox draws over
        // the workspace.
        var root = new FxGrid();
        var workspace = new MainWorkspaceView(false);
        root.Children.Add(workspace);

        var toolbox = CreateToolboxPreview();
        toolbox.HorizontalAlignment = HorizontalAlignment.Right;
        toolbox.VerticalAlignment = VerticalAlignment.Top;
        // Left margin 0 with top, right and bottom at 24 keeps the overlay off the top-right
        // window edges.
        toolbox.Margin = new Thickness(0, 24, 24, 24);
        root.Children.Add(toolbox);

        return root;
    }

    private static Control CreateDockingStatePreview()
    {
        var root = new FxGrid
        {
            MinHeight = 480
        };
        GridExtension.SetBackgroundKey(root, "Brush.SurfaceSecondary");

        var overlay = new DockPreviewOverlay();
        // The overlay is drawn in its receptor state. The left-edge target rectangle spans x from
        // 80 to 600 and y from 60 to 420.
        overlay.SetReceptor(true);
        overlay.UpdatePreview(DockPosition.Left, new Rect(80, 60, 520, 360), DockPreviewShape.Edge, false, false);
        root.Children.Add(overlay);

        var ghost = DiyDragGhostLayer.BuildStandaloneGhostCard(WidgetKeys.ComboChart);
        ghost.HorizontalAlignment = HorizontalAlignment.Left;
        ghost.VerticalAlignment = VerticalAlignment.Top;
        // A ghost card at 120, 120 falls inside that 80..600 by 60..420 target, which shows a drag
        // hovering over a dock zone. MinHeight 480 keeps the target's bottom edge at 420 in view.
        ghost.Margin = new Thickness(120, 120, 0, 0);
        root.Children.Add(ghost);

        return root;
    }

    private static Control CreateSeriesPlotStatePreview()
    {
        var panel = new FxStackPanel { Spacing = 12, Margin = new Thickness(16) };
        panel.Children.Add(CreateSectionTitle("SeriesPlotControl - 样本数据（可 hover）"));

        var plot = new SeriesPlotControl { Height = 240 };
        // Twelve closing values from 3212 to 3280 with small dips between them, drawn in the rise
        // brush so hover and colour can be checked on a real curve.
        plot.SetData(PlotData.Sparkline(
            new double[] { 3212, 3225, 3218, 3240, 3236, 3252, 3247, 3260, 3255, 3271, 3266, 3280 },
            "Brush.DataRise",
            "rb2401 结算价"));
        panel.Children.Add(plot);

        panel.Children.Add(CreateSectionTitle("SeriesPlotControl - 真实空态"));

        var emptyPlot = new SeriesPlotControl { Height = 160 };
        // A second plot with no data, which shows the control's own empty-state message rather
        // than a blank area.
        emptyPlot.ShowEmptyState("暂无曲线数据");
        panel.Children.Add(emptyPlot);

        return panel;
    }

    private static Control BuildSettingsPreviewContent()
    {
        var panel = new FxStackPanel { Spacing = 12 };
        panel.Children.Add(CreateSectionTitle("交易设置样本"));
        panel.Children.Add(CreateMutedText("该内容用于预览交易设置弹窗壳的滚动区、底部按钮和表单控件在不同主题下的表现。"));
        panel.Children.Add(CreateTokenBox("默认下单手数", "1"));
        panel.Children.Add(CreateTokenBox("价格超价跳数", "2"));
        // Shows a disabled field as a pill in the disabled text brush, since the panel has no real
        // disabled input.
        panel.Children.Add(CreateStatePill("禁用项", "未登录交易时不可编辑", "Brush.TextDisable"));
        return panel;
    }

    private static Control BuildPreviewHeader(string title, string subtitle, string badge)
    {
        var header = new FxStackPanel { Margin = new Thickness(12), Spacing = 6 };
        var titleRow = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleRow.Children.Add(CreateSectionTitle(title));
        // The badge becomes the pill label and the fixed inspection tag becomes its value, using
        // the brand text brush.
        titleRow.Children.Add(CreateStatePill(badge, "主题巡检", "Brush.TextBrand"));
        header.Children.Add(titleRow);
        header.Children.Add(CreateMutedText(subtitle));
        return header;
    }

    private static FxTextBlock CreateSectionTitle(string text)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap
        };
        // Size and colour come from theme keys, not fixed values, so they follow theme switches.
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Normal);
        TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextPrimary");
        return textBlock;
    }

    /// <summary>
    /// The secondary style used for subtitles, field labels and the values inside token boxes.
    /// </summary>
    private static FxTextBlock CreateMutedText(string text)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap
        };
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextSecondary");
        return textBlock;
    }

    /// <summary>
    /// A read-only imitation of a form field: a label above a padded, bordered box that holds the
    /// value as text.
    /// </summary>
    private static Control CreateTokenBox(string label, string value)
    {
        var root = new FxStackPanel { Spacing = 4 };
        root.Children.Add(CreateMutedText(label));
        var box = new FxBorder
        {
            Padding = new Thickness(12, 9),
            Child = CreateMutedText(value)
        };
        BorderExtension.SetBackgroundKey(box, "Brush.SurfaceQuaternary");
        BorderExtension.SetBorderBrushKey(box, "Brush.Border12");
        ThemeMetricExtension.SetCornerRadiusMetric(box, ComponentMetricKeys.RadiusSm);
        root.Children.Add(box);
        return root;
    }

    private static Control CreateStatePill(string label, string value, string foregroundKey)
    {
        // The label and value are joined with a full-width colon. The disabled sample, for
        // instance, yields its label, the colon, then its reason.
        var text = new FxTextBlock { Text = label + "：" + value };
        TextBlockExtension.SetFontSizeKey(text, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(text, foregroundKey);
        // Left alignment keeps the pill as wide as its text, so it does not stretch across a stack
        // panel.
        var pill = new FxBorder
        {
            Padding = new Thickness(8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = text
        };
        BorderExtension.SetBackgroundKey(pill, "Brush.SurfaceTertiary");
        BorderExtension.SetBorderBrushKey(pill, "Brush.Border04");
        ThemeMetricExtension.SetCornerRadiusMetric(pill, ComponentMetricKeys.RadiusSm);
        return pill;
    }
}
