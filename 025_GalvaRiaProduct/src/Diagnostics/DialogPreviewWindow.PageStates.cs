/*
 * Builds the catalog of page-state and widget-state previews for the diagnostics dialog window,
 * along with the factories that open standalone dialogs from it. Each preview entry pairs a label,
 * a source path, a description of the state and its trigger scenario with two delegates. One
 * delegate opens a modeless preview window; the other produces content for capture without a
 * window. Page entries call a control factory, while widget entries go through
 * ModuleHost.CreateWidget by key and record that key as covered. The Task<Window> factories build
 * their window synchronously and wrap it in an already completed task. The DIY page preview first
 * deletes its persisted layout and temp file, so the workspace starts from no saved layout.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using GalvaRia.UI;
using GalvaRia.Logging;
using System.IO;
using DiyPage = GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// Returns a new list on each call, so every preview delegate closes over freshly captured
    /// arguments. Entries keep the order written here.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildPageStatePreviewEntries()
    {
        // Page entries pass a control factory and widget entries pass a widget key. LoginBoxWidget
        // backs two page entries, and the FutureSecurityList key backs two widget entries, so that
        // key is recorded as covered twice.
        return new List<PreviewEntry>
        {
            CreatePageStateEntry(
                "未登录登录页",
                "src/GalvaRia.Product/LoginBox/LoginBoxWidget.cs",
                "真实登录表单控件实例",
                "启动未登录、退出登录、登录失败回到登录页",
                static () => new LoginBox.LoginBoxWidget()),

            CreatePageStateEntry(
                "登录后主框架",
                "src/GalvaRia.Product/Shell/MainWorkspaceView.cs",
                "真实主工作区实例（导航、工作区、页面切换）",
                "登录成功进入终端主界面",
                static () => new Shell.MainWorkspaceView()),

            CreatePageStateEntry(
                "市场行情页",
                "src/GalvaRia.Product/Pages/Market",
                "真实市场页实例（表格、盘口、图表组合与 hover 状态）",
                "点击市场/行情一级入口，悬停期权区域并打开筛选抽屉/菜单",
                static () => new Pages.MarketPage()),

            CreatePageStateEntry(
                "自选页",
                "src/GalvaRia.Product/Pages/Favorite",
                "真实自选页实例（分组、空态、表格）",
                "点击自选一级入口",
                static () => new Pages.FavoritePage()),

            CreatePageStateEntry(
                "发现页",
                "src/GalvaRia.Product/Pages/Discovery",
                "真实发现页实例（Web 内容区、加载状态）",
                "点击发现一级入口",
                static () => new Pages.DiscoveryNewsPage()),

            CreatePageStateEntry(
                "DIY 编辑页",
                "src/GalvaRia.Product/DiyPage",
                "真实 DIY 页面实例（工具条、面板、hover 与编辑能力）",
                "进入自定义页面编辑模式，悬停面板标题并打开页签/面板菜单",
                CreateDiagnosticsDiyPreviewPage),

            CreatePageStateEntry(
                "设置页",
                "src/GalvaRia.CompositeControl/Settings",
                "真实设置壳实例（设置树、搜索、表单 hover）",
                "打开系统/交易设置，悬停字段并打开候选浮层/提示",
                static () => new CompositeControl.Settings.Shell.SettingsShellContent()),

            CreatePageStateEntry(
                "消息中心",
                "src/GalvaRia.Product/TitleBarMenu/MainPageMessageCenterPopup.cs",
                "真实消息中心浮层 + 样本消息（未读/已读可交互）",
                "点击右上角消息入口",
                static () => new TitleBarMenu.MainPageMessageCenterPopup(DiagnosticsPreviewServices.CreateMessageCenterService(), null)),

            CreatePageStateEntry(
                "工具箱浮层",
                "src/GalvaRia.Product/DiyPage/Toolbox/ToolboxOverlay.cs",
                "真实工具箱浮层实例（分组、搜索、拖拽按钮）",
                "点击工具箱或添加组件",
                static () => new DiyPage.ToolboxOverlay(Shell.ProductToolboxCatalog.Groups)),

            CreatePageStateEntry(
                "拖拽浮窗态",
                "src/GalvaRia.Product/DiyPage/Docking",
                "真实停靠预览层 + 真实拖拽 ghost 卡片",
                "DIY 页面拖动组件或浮窗化",
                CreateDockingStatePreview),

            CreatePageStateEntry(
                "登录交互态",
                "src/GalvaRia.Product/LoginBox",
                "真实登录表单（输入、按钮、历史账号、其他登录浮层）",
                "登录页输入、悬停、展开历史账号、点击其他登录入口",
                static () => new LoginBox.LoginBoxWidget()),

            CreatePageStateEntry(
                "主框架浮层态",
                "src/GalvaRia.Product/Shell",
                "真实主工作区 + 真实工具箱浮层按真实层级叠放",
                "主框架 hover、拖拽、打开工具箱或透明边框提示",
                CreateShellOverlayStatePreview),

            CreateWidgetStateEntry(
                "交易输入交互态",
                "src/GalvaRia.CompositeControl/Trade",
                "真实下单主组件（合约搜索、价格/数量输入、账户切换）",
                "交易下单输入、账户切换、打开搜索候选浮层、价格数量 hover/focus",
                Business.WidgetKeys.FuturesMainInvest),

            CreatePageStateEntry(
                "交易账户菜单态",
                "src/GalvaRia.CompositeControl/TradeAccountControl",
                "真实主交易账户选择控件实例",
                "主框架账户区 hover、点击账户切换或打开交易账户菜单",
                static () => new CompositeControl.MainTradeAccountSelectControl()),

            CreatePageStateEntry(
                "键盘精灵交互态",
                "src/GalvaRia.CompositeControl/KeyboardElf",
                "真实键盘精灵控件实例（hover、搜索、候选、快捷命令）",
                "键盘精灵唤起后搜索命令、悬停候选、选择候选或关闭浮层",
                static () => new CompositeControl.KeyboardElf.KeyboardElf()),

            CreatePageStateEntry(
                "组件曲线交互态",
                "src/GalvaRia.CompositeControl/Plotting",
                "真实曲线控件实例（hover、Tooltip、空态）",
                "曲线控件移动鼠标、命中点位、显示提示",
                CreateSeriesPlotStatePreview),

            CreatePageStateEntry(
                "升级设置交互态",
                "src/GalvaRia.CompositeControl/Update",
                "真实升级设置面板 + 样本版本状态桩",
                "打开升级设置、hover 操作按钮或展开详情",
                static () => new CompositeControl.Update.UpdateSettingsContent(
                    DiagnosticsPreviewServices.CreateUpdateService(),
                    DiagnosticsPreviewServices.CreateUpdateFlowCoordinator())),

            CreateWidgetStateEntry(
                "交易表格交互态",
                "src/GalvaRia.Trade.Widgets",
                "真实交易持仓查询表格实例",
                "交易表格 hover 行、右键菜单、行内编辑、快捷撤单/平仓",
                Business.TradeWidgetKeys.QryPositionInfo),

            CreateWidgetStateEntry(
                "图表工具交互态",
                "src/GalvaRia.Widgets/Chart",
                "真实 K 线图组件实例（hover、右键、画线、指标）",
                "图表移动鼠标、右键、画线、指标管理、打开抽屉",
                Business.WidgetKeys.CandleChart),

            CreateWidgetStateEntry(
                "合约列表交互态",
                "src/GalvaRia.Widgets/FutureSecurityList",
                "真实合约列表组件实例（行 hover、表头菜单、筛选）",
                "合约列表移动鼠标、右键、切换自选或打开字段菜单",
                Business.WidgetKeys.FutureSecurityList),

            CreateWidgetStateEntry(
                "行情标记菜单态",
                "src/GalvaRia.CompositeControl/QuoteMark",
                "真实合约列表中的行情标记 hover 与菜单",
                "合约列表右键后打开行情标记菜单并悬停颜色项",
                Business.WidgetKeys.FutureSecurityList),

            CreateWidgetStateEntry(
                "期权 T 型交互态",
                "src/GalvaRia.Widgets/OptionT",
                "真实期权 T 型报价组件实例",
                "期权 T 型报价 hover、打开月份菜单、调整交易所排序",
                Business.WidgetKeys.OptionTQuote),

            CreateWidgetStateEntry(
                "行情表格交互态",
                "src/GalvaRia.Widgets/SecurityPaintGrid",
                "真实行情自绘表格组件实例",
                "行情表格移动鼠标、滚动、右键或选中合约",
                Business.WidgetKeys.SecurityPaintGrid),

            CreateWidgetStateEntry(
                "组合图表工具态",
                "src/GalvaRia.Widgets/ComboChart",
                "真实组合图表组件实例（周期 Tab、工具栏）",
                "组合图表切换周期、hover 工具按钮或打开下拉",
                Business.WidgetKeys.ComboChart),

            CreateWidgetStateEntry(
                "底部指标交互态",
                "src/GalvaRia.Widgets/BottomIndex",
                "真实底部指标组件实例",
                "底部指标切换、hover 或打开指标设置菜单",
                Business.WidgetKeys.BottomIndex),

            CreateWidgetStateEntry(
                "盘口头部交互态",
                "src/GalvaRia.Widgets/SecurityHeader",
                "真实盘口头部字段组件实例",
                "盘口头部移动鼠标、点击字段或打开提示",
                Business.WidgetKeys.SecurityHeader),

            CreateWidgetStateEntry(
                "行情范围交互态",
                "src/GalvaRia.Widgets/QuoteRangeList",
                "真实行情范围列表组件实例",
                "行情范围列表 hover 行、打开设置菜单或切换范围",
                Business.WidgetKeys.QuoteRangeList),

            CreateWidgetStateEntry(
                "期权收益交互态",
                "src/GalvaRia.Widgets/OptionProfitChart",
                "真实期权卖出收益图组件实例",
                "期权收益图移动鼠标、切换参数或查看提示",
                Business.WidgetKeys.OptionSellProfitChart),

            CreateWidgetStateEntry(
                "页脚状态交互态",
                "src/GalvaRia.Widgets/ShellFooter",
                "真实页脚状态组件实例（连接状态、提示）",
                "底部状态栏 hover、点击连接状态或打开提示",
                Business.WidgetKeys.FooterStatus),

            CreateWidgetStateEntry(
                "价量分布交互态",
                "src/GalvaRia.Widgets/PriceVolume",
                "真实价量分布组件实例",
                "价量分布图移动鼠标、选中价格区间或查看提示",
                Business.WidgetKeys.PriceVolumeDistribution),

            CreateWidgetStateEntry(
                "大单监控交互态",
                "src/GalvaRia.Widgets/BigOrder",
                "真实大单监控组件实例",
                "大单监控列表 hover、筛选或打开操作菜单",
                Business.WidgetKeys.BigOrderWindow)
        };
    }

    /// <summary>
    /// The show delegate and the capture delegate share the same createContent factory, and each
    /// invocation builds a new control. For the DIY entry, this means every preview or capture
    /// reruns the layout cleanup.
    /// </summary>
    private PreviewEntry CreatePageStateEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        Func<Control> createContent)
    {
        // createContent() runs only when the show delegate is invoked, not when the entry is
        // built. The factory itself is passed as the capture delegate.
        return new PreviewEntry(
            business,
            filePath,
            currentState,
            triggerScenario,
            () => ShowPageStatePreviewAsync(business, createContent()),
            createContent);
    }

    /// <summary>
    /// Widget entries take a key rather than a factory. The key is also stored as CoveredWidgetKey,
    /// while page entries leave that argument at its default.
    /// </summary>
    private PreviewEntry CreateWidgetStateEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        string widgetKey)
    {
        // Both delegates call CreateRealWidget, so showing the preview and capturing it each
        // create a separate widget instance.
        return new PreviewEntry(
            business,
            filePath,
            currentState,
            triggerScenario,
            () => ShowWidgetPreviewAsync(business, widgetKey),
            () => CreateWidgetCaptureContent(business, widgetKey),
            CoveredWidgetKey: widgetKey);
    }

    /// <summary>
    /// Posts a status message, then opens a new MainWorkspaceView in the same page-state window
    /// used by the catalog entries.
    /// </summary>
    private Task ShowMainWorkspacePreviewAsync()
    {
        SetStatus("后台主窗已随主题实时切换；此预览另拉起独立 MainWorkspaceView 实例便于逐项检查。", "Brush.StatusInfo100");
        return ShowPageStatePreviewAsync("主框架工作区", new Shell.MainWorkspaceView());
    }

    /// <summary>
    /// Builds a window at the same 1120x720 size as the page-state preview but does not show it.
    /// Showing it is left to the caller.
    /// </summary>
    private static Task<Window> CreateMainWorkspaceCaptureWindowAsync()
    {
        // The null second argument is passed as-is, as in the other GalvaRiaWindow constructions
        // in this file.
        var window = new GalvaRiaWindow("主框架工作区预览", null, 1120, 720);
        window.SetWindowBackgroundKey("Brush.SurfacePrimary");
        window.WindowContent = new Shell.MainWorkspaceView();
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Uses FuturesLoginWindow's parameterless constructor and wraps the result in a completed
    /// task.
    /// </summary>
    private static Task<Window> CreateFuturesLoginWindowAsync()
    {
        return Task.FromResult<Window>(new CompositeControl.TradeLogin.FuturesLoginWindow());
    }

    /// <summary>
    /// Because this method is not async, an exception from resolving or constructing the login
    /// window escapes at call time instead of faulting the returned task.
    /// </summary>
    private Task ShowLoginWindowPreviewAsync()
    {
        // The factory returns Task.FromResult, so GetResult does not block here and yields the
        // window immediately.
        var window = CreateDesktopLoginWindowAsync().GetAwaiter().GetResult();
        // Shown with Show() and no owner, unlike the preview windows, which are shown detached
        // relative to this window.
        window.Show();
        return Task.CompletedTask;
    }

    private static Task<Window> CreateDesktopLoginWindowAsync()
    {
        // The desktop login window is loaded by name from the GalvaRia.Desktop assembly. Renaming
        // that type or assembly breaks this only at run time.
        var type = ResolveType("GalvaRia.Desktop.Views.LoginWindow, GalvaRia.Desktop");
        // Activator.CreateInstance needs an accessible parameterless constructor on the resolved
        // type, and the cast throws InvalidCastException if that type is not a Window.
        var instance = (Window)(Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("无法创建 LoginWindow。"));
        return Task.FromResult(instance);
    }

    private static Task<Window> CreateRiskVerificationWindowAsync()
    {
        // The dialog is constructed with a fixed address argument and is not shown here.
        var window = new LoginBox.LoginRiskVerificationDialog("https://www.example.com");
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateAboutWindowAsync()
    {
        var window = new TitleBarMenu.MainPageAboutWindow();
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateUserAgreementWindowAsync()
    {
        // The fixed body text includes blank lines so the scroll area, title bar and footer can be
        // checked for readability.
        var window = new TitleBarMenu.MainPageUserAgreementWindow(
            "GalvaRia 用户协议预览\r\n\r\n本窗口用于主题巡检，重点观察协议正文、滚动区域、标题栏和底部区域在不同主题下的可读性。");
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateOptionWatchSettingsWindowAsync()
    {
        // Opens with default option-watch settings, so nothing the user has saved is read or
        // changed.
        var window = new OptionWatchFiltering.OptionWatchSettingWindow(
            Business.WatchAssist.OptionWatchSettings.CreateDefault());
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateSystemSettingsWindowAsync()
    {
        var window = new CompositeControl.Settings.SystemSettingsWindow();
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// An instance method rather than static because its restore-defaults and save callbacks call
    /// SetStatus on this window. Those callbacks only update the status line, and nothing is
    /// persisted here.
    /// </summary>
    private Task<Window> CreateTradeSettingsShellWindowAsync()
    {
        // The settings body comes from BuildSettingsPreviewContent, shown in a 560x460 shell.
        var window = new CompositeControl.Settings.Trade.TradeSettingsDialogWindow(
            "交易设置壳预览",
            BuildSettingsPreviewContent(),
            560,
            460,
            () => SetStatus("已触发恢复默认预览。", "Brush.StatusInfo100"),
            () => SetStatus("已触发保存预览。", "Brush.StatusSuccess100"));
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateUpdateAvailableWindowAsync()
    {
        // Uses a sample package description and a current-version string so the dialog can render
        // the difference between the available and installed versions, with the Normal strategy.
        var window = new CompositeControl.Update.UpdateAvailableDialog(
            new GalvaRia.Model.Models.UpdatePackageInfo
            {
                package_version = "5.2.0.3",
                package_desc = "1. 优化多主题视觉体验。\r\n2. 提升终端启动稳定性。\r\n3. 修复若干交易设置显示问题。",
                company_site_url = "https://www.example.com"
            },
            GalvaRia.Interface.Update.UpdatePackageStrategy.Normal,
            "5.2.0.1");
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Restricted to inner users, checked against the current user at call time.
    /// </summary>
    private static Task<Window> CreateHttpReplaceDebugWindowAsync()
    {
        if (!Business.Authentication.CurrentUser.IsInnerUser)
        {
            // Thrown synchronously, so the caller receives the exception directly and no window or
            // task is produced.
            throw new UnauthorizedAccessException("网络与 Web 调试工具仅对内部用户开放。");
        }

        return Task.FromResult<Window>(new Shell.HttpReplaceDebugWindow());
    }

    private static Task<Window> CreateMarketSessionSimulatorWindowAsync()
    {
        var window = new Shell.MarketSessionSimulatorWindow();
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateQuotePacketCaptureWindowAsync()
    {
        // The capture service comes from DiagnosticsPreviewServices, keeping this window off any
        // service set up by the running session.
        var window = new CompositeControl.Diagnostics.QuotePacketCapture.QuotePacketCaptureWindow(
            DiagnosticsPreviewServices.CreateQuotePacketCaptureService());
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateTradePacketCaptureWindowAsync()
    {
        // The trade capture window mirrors the quote one and gets its own service from the same
        // preview helper.
        var window = new CompositeControl.Diagnostics.TradePacketCapture.TradePacketCaptureWindow(
            DiagnosticsPreviewServices.CreateTradePacketCaptureService());
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// An instance method because the save callback calls SetStatus. The callback ignores the
    /// ordered list it receives.
    /// </summary>
    private Task<Window> CreateOptionTMarketSortWindowAsync()
    {
        // The source list and the ordered list hold the same four keys in the same order, so the
        // dialog opens with no reordering applied.
        var sampleSourceKeys = new[] { "中金所", "上期所", "大商所", "郑商所" };
        var sampleOrderedKeys = new[] { "中金所", "上期所", "大商所", "郑商所" };
        // The type is created by its full name from the widget assembly, with the three values
        // passed in order as constructor arguments.
        var window = CreateWidgetAssemblyInstanceByReflection(
            "GalvaRia.Widgets.OptionT.OptionTMarketSortDialog",
            sampleSourceKeys,
            sampleOrderedKeys,
            new Action<IEnumerable<string>>(_ => SetStatus("已触发期权交易所排序预览保存。", "Brush.StatusInfo100")));
        // The cast throws if the reflected object is not a Window.
        return Task.FromResult((Window)window);
    }

    private static Task<Window> CreateMultipleTrendDatePickerWindowAsync()
    {
        // Created by name with no arguments, unlike the sort dialog above.
        var window = CreateWidgetAssemblyInstanceByReflection("GalvaRia.Widgets.Chart.MultipleTrendDatePickerDialog");
        return Task.FromResult((Window)window);
    }

    private Task ShowDiyFloatingStatePreviewAsync()
    {
        // Reuses the same docking preview as the drag-floating catalog entry, under a different
        // title.
        return ShowPageStatePreviewAsync("DIY 浮窗状态", CreateDockingStatePreview());
    }

    /// <summary>
    /// Cleanup must run before Create so the workspace does not load a layout saved under this
    /// storage key by an earlier preview.
    /// </summary>
    private static Control CreateDiagnosticsDiyPreviewPage()
    {
        CleanupDiagnosticsDiyLayoutFiles();
        // The storage key is shared with CleanupDiagnosticsDiyLayoutFiles. If the two differ,
        // stale layouts survive the cleanup.
        return ProductWorkspace.Create(DiagnosticsDiyStorageKey, null, true);
    }

    /// <summary>
    /// Failures are logged and swallowed so the preview still opens. In that case the workspace may
    /// load whatever layout file remains.
    /// </summary>
    private static void CleanupDiagnosticsDiyLayoutFiles()
    {
        try
        {
            // The path depends on the current account, so each signed-in account has its own
            // diagnostics layout file.
            var layoutPath = Business.Paths.AppPaths.GetDiyLayoutPath(
                Business.Authentication.CurrentUser.Account,
                DiagnosticsDiyStorageKey);
            // Both deletions share one try block, so if deleting the layout throws, the temp file
            // is not attempted.
            if (File.Exists(layoutPath))
            {
                File.Delete(layoutPath);
            }

            // The temp file sits beside the layout as layoutPath plus ".tmp" and is removed for
            // the same reason as the layout.
            var tempPath = layoutPath + ".tmp";
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch (Exception ex)
        {
            // Logged on the Quote log channel, including the full exception text.
            LogHelper.Quote.LogError($"[DialogPreviewWindow] Cleanup diagnostics DIY layout failed. error={ex}");
        }
    }

    /// <summary>
    /// Uses two rows: an Auto-height header above a star row that the widget fills. The widget is
    /// created anew on every call, and the task is complete on return because the window is not
    /// awaited.
    /// </summary>
    private Task ShowWidgetPreviewAsync(string title, string widgetKey)
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        root.SetBackgroundKey("Brush.SurfacePrimary");
        // The header shows the widget key so each window can be matched to its catalog entry.
        root.Children.Add(BuildPreviewHeader(title, $"WidgetKey: {widgetKey}", "真实 ModuleHost.CreateWidget 实例"));

        var border = new FxBorder
        {
            Margin = new Thickness(12),
            Padding = new Thickness(8),
            Child = CreateRealWidget(widgetKey)
        };
        // Background, border brush and corner radius are set through keys, not literal values.
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border12");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        // Row 1 is the star row, so the widget gets all the space below the header.
        Grid.SetRow(border, 1);
        root.Children.Add(border);

        // The window is 1040x680 and centered on this diagnostics window as owner.
        var window = new GalvaRiaWindow($"Widget 预览 - {title}", null, 1040, 680)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.SetWindowBackgroundKey("Brush.SurfacePrimary");
        window.WindowContent = root;
        window.ShowDetachedModeless(this);
        return Task.CompletedTask;
    }

    private static Control CreateRealWidget(string widgetKey)
    {
        // Any widget type is accepted here. Only those implementing ISecuritySettable receive a
        // security.
        var widget = Business.Layout.ModuleHost.CreateWidget(widgetKey);
        if (widget is Interface.Selection.ISecuritySettable securityHolder)
        {
            // Gives security-bound widgets an instrument to display. A new sample security is
            // created for each widget.
            securityHolder.security = CreatePreviewSecurity();
        }

        // Stretch on both axes makes the widget fill the padded border instead of taking its
        // desired size.
        widget.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        widget.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
        return widget;
    }

    /// <summary>
    /// Builds the same header-and-border layout as ShowWidgetPreviewAsync but returns it without a
    /// window. MinHeight 560 gives the content a height even when its container imposes none.
    /// </summary>
    private static Control CreateWidgetCaptureContent(string title, string widgetKey)
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            MinHeight = 560
        };
        root.SetBackgroundKey("Brush.SurfacePrimary");
        root.Children.Add(BuildPreviewHeader(title, $"WidgetKey: {widgetKey}", "真实 ModuleHost.CreateWidget 实例"));

        var border = new FxBorder
        {
            Margin = new Thickness(12),
            Padding = new Thickness(8),
            Child = CreateRealWidget(widgetKey)
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border12");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        Grid.SetRow(border, 1);
        root.Children.Add(border);
        return root;
    }

    /// <summary>
    /// A fixed Shanghai futures contract, newly constructed on every call.
    /// </summary>
    private static GalvaRia.Model.Security CreatePreviewSecurity()
    {
        return new GalvaRia.Model.Security(
            GalvaRia.ServiceBase.MarketData.Markets.ShangHaiFutures,
            "rb2401");
    }

    /// <summary>
    /// Page content is placed directly as window content with no header, unlike widget previews.
    /// The 1120x720 size matches the capture window for the main workspace.
    /// </summary>
    private Task ShowPageStatePreviewAsync(string title, Control content)
    {
        var window = new GalvaRiaWindow($"页面状态预览 - {title}", null, 1120, 720)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.SetWindowBackgroundKey("Brush.SurfacePrimary");
        window.WindowContent = content;
        // Shown detached and modeless relative to this window, so the method returns a completed
        // task right away.
        window.ShowDetachedModeless(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// In a Grid, later children draw over earlier ones, so adding the toolbox after the shell
    /// stacks it on top.
    /// </summary>
    private static Control CreateShellOverlayStatePreview()
    {
        var root = new FxGrid();
        var shell = new Shell.MainWorkspaceView();
        root.Children.Add(shell);

        // The toolbox is right-aligned at full height, with 24-pixel margins on every side except
        // the left.
        var toolbox = new DiyPage.ToolboxOverlay(Shell.ProductToolboxCatalog.Groups)
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Margin = new Thickness(0, 24, 24, 24)
        };
        root.Children.Add(toolbox);

        return root;
    }

    /// <summary>
    /// The ghost is added after the overlay, so it draws above the dock preview.
    /// </summary>
    private static Control CreateDockingStatePreview()
    {
        var root = new FxGrid
        {
            MinHeight = 480
        };
        root.SetBackgroundKey("Brush.SurfaceSecondary");

        var preview = new DiyPage.DockPreviewOverlay();
        // SetReceptor(true) is called before UpdatePreview.
        preview.SetReceptor(true);
        // Targets the Right position with a rectangle spanning x 80 to 600 and y 60 to 420.
        preview.UpdatePreview(
            DiyPage.DockPosition.Right,
            new Rect(80, 60, 520, 360),
            DiyPage.DockPreviewShape.Default);
        root.Children.Add(preview);

        // The ghost card's 120,120 top-left offset places it inside that rectangle, so the two
        // overlap.
        var ghost = DiyPage.DiyDragGhostLayer.BuildStandaloneGhostCard(Business.WidgetKeys.ComboChart);
        ghost.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        ghost.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        ghost.Margin = new Thickness(120, 120, 0, 0);
        root.Children.Add(ghost);

        return root;
    }

    /// <summary>
    /// Stacks two sections with 12-pixel spacing: a plot with sample data above a plot in its empty
    /// state.
    /// </summary>
    private static Control CreateSeriesPlotStatePreview()
    {
        var root = new FxStackPanel { Spacing = 12, Margin = new Thickness(16) };

        root.Children.Add(CreateSectionTitle("SeriesPlotControl - 样本数据（可 hover）"));
        var data = new CompositeControl.Plotting.SeriesPlotControl { Height = 240 };
        // Twelve closing values rising from 3212 to 3280 with small dips, drawn with the rise
        // brush key and a series label.
        data.SetData(CompositeControl.Plotting.PlotData.Sparkline(
            new[] { 3212d, 3225d, 3218d, 3240d, 3236d, 3252d, 3247d, 3260d, 3255d, 3271d, 3266d, 3280d },
            "Brush.DataRise",
            "rb2401 结算价"));
        root.Children.Add(data);

        root.Children.Add(CreateSectionTitle("SeriesPlotControl - 真实空态"));
        var empty = new CompositeControl.Plotting.SeriesPlotControl { Height = 160 };
        // ShowEmptyState is called with no data set, so this plot renders only its empty message.
        empty.ShowEmptyState("暂无曲线数据");
        root.Children.Add(empty);

        return root;
    }
}
