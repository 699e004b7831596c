/*
 * Builds the catalogues behind a preview window that lists business dialogs, tool windows and
 * widgets, so each one can be opened or captured outside its normal workflow. Each PreviewEntry
 * pairs display text (name, source location, state, trigger) with a show action and optional
 * factories for capture content and a capture window. Most window factories are passed twice:
 * wrapped by OpenDetachedModeless or OpenOwnedDialog for the interactive show action, and
 * unwrapped as the capture-window factory. Two of the factories are defined here, one of them
 * building a window through reflection. Widget entries come from one helper that withholds capture
 * content for web-hosted widgets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business;
using GalvaRia.CompositeControl.ComponentLibrary;
using GalvaRia.Http;
using GalvaRia.Interface;
using GalvaRia.Model;
using GalvaRia.Workspace.DiyPage;
using GalvaRia.Product.Shell;
using GalvaRia.Product.TitleBarMenu;
using GalvaRia.Product.LoginBox;
using GalvaRia.ServiceBase;
using GalvaRia.UI;
using System.Reflection;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// Returns the business-surface catalogue in display order. Most entries use the constructor
    /// directly with seven arguments: label, source path, state note, trigger note, show action,
    /// capture-content factory (null for all but the last entry), and a Task&lt;Window&gt; factory
    /// for capture. Entries built with CreateWidgetProviderEntry or CreateTradeWidgetProviderEntry
    /// name their show and create methods as strings rather than passing delegates. Which wrapper
    /// an entry uses (OpenDetachedModeless or OpenOwnedDialog) follows the real surface: modeless
    /// windows versus dialogs tied to an owner. The first and last entries have their own show
    /// methods instead of a wrapper.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildBusinessSurfacePreviewEntries()
    {
        // A new list is built on every call, so each entry's delegates are bound to the current
        // instance. Window factories such as CreateFuturesLoginWindowAsync are given both inside
        // the wrapper and as the final argument, so the shown window and the captured window are
        // separate instances from the same factory. The final DIY docking entry takes only a
        // content factory (CreateDockingStatePreview) and no window factory; the main-workspace
        // entry does the reverse, with null content and a dedicated capture-window factory.
        return
        [
            new(
                "当前主框架",
                "src/GalvaRia.Product/Shell/MainShellWindow.cs",
                "后台真实主窗随主题实时切换，预览可另拉起真实主工作区实例",
                "切换主题观察后台主窗标题栏/状态栏；点击打开预览单独检查 MainWorkspaceView",
                ShowMainWorkspacePreviewAsync,
                null,
                CreateMainWorkspaceCaptureWindowAsync),
            new(
                "交易登录窗",
                "src/GalvaRia.CompositeControl/Trade/TradeLogin/FuturesLoginWindow.cs",
                "真实非模态交易登录窗口",
                "用户点击登录交易/添加账户时打开",
                OpenDetachedModeless(CreateFuturesLoginWindowAsync),
                null,
                CreateFuturesLoginWindowAsync),
            CreateWidgetProviderEntry(
                "行情范围设置",
                "src/GalvaRia.Widgets/QuoteRangeList/QuoteRangeSettingsWindow.cs",
                "真实 Widget 设置弹窗",
                "行情范围列表点击右上角设置时弹出",
                "ShowQuoteRangeSettingsPreviewAsync",
                "CreateQuoteRangeSettingsWindow"),
            CreateWidgetProviderEntry(
                "合约列表字段设置",
                "src/GalvaRia.Widgets/FutureSecurityList/SecurityListFieldSettingsWindow.cs",
                "真实 Widget 字段配置窗口",
                "左侧合约列表点击表头设置时弹出",
                "ShowSecurityListFieldSettingsPreviewAsync",
                "CreateSecurityListFieldSettingsWindow"),
            CreateWidgetProviderEntry(
                "图表指标设置",
                "src/GalvaRia.Widgets/Chart/Controls/IndicatorSetting/IndicatorSettingWindow.cs",
                "真实图表指标非模态窗",
                "图表里编辑指标参数/线型时打开",
                "ShowIndicatorSettingPreviewAsync",
                "CreateIndicatorSettingWindow"),
            CreateWidgetProviderEntry(
                "图表叠加品种",
                "src/GalvaRia.Widgets/Chart/Controls/SecurityOverlayDialog/SecurityOverlayDialog.cs",
                "真实图表叠加品种弹窗",
                "图表添加/管理叠加品种时弹出",
                "ShowSecurityOverlayPreviewAsync",
                "CreateSecurityOverlayWindow"),
            CreateWidgetProviderEntry(
                "K线定位",
                "src/GalvaRia.Widgets/Chart/Controls/LocateCandleDialog/LocateCandleDialog.cs",
                "真实图表定位弹窗",
                "图表中点击 K 线定位入口时弹出",
                "ShowLocateCandlePreviewAsync",
                "CreateLocateCandleWindow"),
            new(
                "登录前全局设置",
                "src/GalvaRia.Product/LoginBox/settings/LoginGeneralSettingsDialog.cs",
                "真实登录前设置非模态窗",
                "登录页点击全局设置入口时打开",
                OpenDetachedModeless(CreateLoginGeneralSettingsWindowAsync),
                null,
                CreateLoginGeneralSettingsWindowAsync),
            new(
                "网络代理设置",
                "src/GalvaRia.Product/LoginBox/settings/NetworkProxySettingsDialog.cs",
                "真实网络代理非模态窗",
                "登录前网络代理设置入口单独打开时打开",
                OpenDetachedModeless(CreateNetworkProxyWindowAsync),
                null,
                CreateNetworkProxyWindowAsync),
            new(
                "内嵌浏览器壳",
                "src/GalvaRia.CompositeControl/WebView/GalvaRiaBrowserWindow.cs",
                "真实 WebView 承载窗",
                "业务需要独立网页承载窗时打开",
                OpenDetachedModeless(CreateBrowserWindowAsync),
                null,
                CreateBrowserWindowAsync),
            CreateTradeWidgetProviderEntry(
                "银期转账",
                "src/GalvaRia.Trade.Widgets/AccountOverview/BankTransferWindow.cs",
                "真实交易业务主窗",
                "账户总览点击银期转账快捷入口时打开",
                "ShowBankTransferPreviewAsync",
                "CreateBankTransferWindow"),
            CreateTradeWidgetProviderEntry(
                "账户管理",
                "src/GalvaRia.Trade.Widgets/Account/AccountManagementWindow.cs",
                "真实交易账户管理窗",
                "账户总览点击账单查询及密码管理时打开",
                "ShowAccountManagementPreviewAsync",
                "CreateAccountManagementWindow"),
            CreateTradeWidgetProviderEntry(
                "监控中心",
                "src/GalvaRia.Trade.Widgets/AccountOverview/CfmmcMonitorWindow.cs",
                "真实监控中心业务窗",
                "账户总览点击中国期货市场监控中心时打开",
                "ShowCfmmcMonitorPreviewAsync",
                "CreateCfmmcMonitorWindow"),
            new(
                "客户端登录窗",
                "src/GalvaRia.Desktop/Views/LoginWindow.cs",
                "真实登录主窗，反射打开避免 Product 反向引用 Desktop",
                "启动后未登录或用户退出登录时显示",
                ShowLoginWindowPreviewAsync,
                null,
                CreateDesktopLoginWindowAsync),
            new(
                "登录风控认证",
                "src/GalvaRia.Product/LoginBox/LoginRiskVerificationDialog.cs",
                "真实登录风控 Web 承载窗",
                "登录链路触发短信/扫码/风控验证时打开",
                OpenDetachedModeless(CreateRiskVerificationWindowAsync),
                null,
                CreateRiskVerificationWindowAsync),
            new(
                "关于窗口",
                "src/GalvaRia.Product/TitleBarMenu/MainPageAboutWindow.cs",
                "真实关于窗口",
                "标题栏菜单点击关于时打开",
                OpenDetachedModeless(CreateAboutWindowAsync),
                null,
                CreateAboutWindowAsync),
            new(
                "用户协议",
                "src/GalvaRia.Product/TitleBarMenu/MainPageUserAgreementWindow.cs",
                "真实协议阅读窗口",
                "标题栏菜单点击用户协议时打开",
                OpenDetachedModeless(CreateUserAgreementWindowAsync),
                null,
                CreateUserAgreementWindowAsync),
            new(
                "期权异动设置",
                "src/GalvaRia.Product/Pages/Market/OptionWatchFilter/OptionWatchSettingWindow.cs",
                "真实期权异动阈值设置窗",
                "期权异动页点击检测设置时打开",
                OpenOwnedDialog(CreateOptionWatchSettingsWindowAsync),
                null,
                CreateOptionWatchSettingsWindowAsync),
            new(
                "系统设置",
                "src/GalvaRia.CompositeControl/Settings/SystemSettingsWindow.cs",
                "真实系统设置窗口",
                "设置页或菜单打开系统设置时显示",
                OpenDetachedModeless(CreateSystemSettingsWindowAsync),
                null,
                CreateSystemSettingsWindowAsync),
            new(
                "交易设置壳",
                "src/GalvaRia.CompositeControl/Settings/Trade/TradeSettingsDialogWindow.cs",
                "真实交易设置弹窗壳",
                "交易设置子项打开保存/恢复弹窗时显示",
                OpenOwnedDialog(CreateTradeSettingsShellWindowAsync),
                null,
                CreateTradeSettingsShellWindowAsync),
            new(
                "升级提示",
                "src/GalvaRia.CompositeControl/Update/UpdateAvailableDialog.cs",
                "真实升级提示 Modal",
                "检测到新版本且需用户选择升级动作时弹出",
                OpenOwnedDialog(CreateUpdateAvailableWindowAsync),
                null,
                CreateUpdateAvailableWindowAsync),
            new(
                "网络与 Web 调试",
                "src/GalvaRia.Product/Shell/HttpReplaceDebugWindow.cs",
                "真实 Product 调试窗口",
                "标题栏隐藏调试码打开网络、Web 与 GMS 环境调试工具时显示",
                OpenDetachedModeless(CreateHttpReplaceDebugWindowAsync),
                null,
                CreateHttpReplaceDebugWindowAsync),
            new(
                "盘口模拟调试",
                "src/GalvaRia.Product/Shell/MarketSessionSimulatorWindow.cs",
                "真实 Product 调试窗口",
                "标题栏隐藏调试码打开盘口模拟工具时显示",
                OpenDetachedModeless(CreateMarketSessionSimulatorWindowAsync),
                null,
                CreateMarketSessionSimulatorWindowAsync),
            new(
                "行情抓包工具",
                "src/GalvaRia.CompositeControl/Diagnostics/QuotePacketCapture/QuotePacketCaptureWindow.cs",
                "真实诊断非模态窗 + 样本抓包数据桩",
                "登录页抓包入口或标题栏调试码打开；巡检时使用样本数据服务",
                OpenDetachedModeless(CreateQuotePacketCaptureWindowAsync),
                null,
                CreateQuotePacketCaptureWindowAsync),
            new(
                "交易抓包工具",
                "src/GalvaRia.CompositeControl/Diagnostics/TradePacketCapture/TradePacketCaptureWindow.cs",
                "真实诊断非模态窗 + 样本抓包数据桩",
                "标题栏调试码打开；巡检时使用样本数据服务",
                OpenDetachedModeless(CreateTradePacketCaptureWindowAsync),
                null,
                CreateTradePacketCaptureWindowAsync),
            new(
                "期权交易所排序",
                "src/GalvaRia.Widgets/OptionT/OptionTMarketSortDialog.cs",
                "真实 Widgets 排序弹窗，反射打开",
                "期权 T 型报价调整交易所显示顺序时弹出",
                OpenOwnedDialog(CreateOptionTMarketSortWindowAsync),
                null,
                CreateOptionTMarketSortWindowAsync),
            new(
                "多日分时日期",
                "src/GalvaRia.Widgets/Chart/Controls/MultipleTrendDatePickerDialog/MultipleTrendDatePickerDialog.cs",
                "真实 Widgets 日期选择弹窗，反射打开",
                "多日分时调整展示日期时弹出",
                OpenOwnedDialog(CreateMultipleTrendDatePickerWindowAsync),
                null,
                CreateMultipleTrendDatePickerWindowAsync),
            new(
                "组件库颜色选择",
                "src/GalvaRia.CompositeControl/ComponentLibrary/Shell/ComponentLibraryPanel.Utilities.cs",
                "真实组件库颜色选择窗口",
                "组件库编辑颜色 token 时打开",
                OpenOwnedDialog(CreateComponentLibraryColorSelectionWindowAsync),
                null,
                CreateComponentLibraryColorSelectionWindowAsync),
            new(
                "DIY 独立浮窗",
                "src/GalvaRia.Product/DiyPage/Docking/DiyFloatingWindow.cs",
                "真实 DIY 浮窗 chrome 与内容承载区",
                "DIY 页面将组件拖出停靠区后显示",
                OpenDetachedModeless(CreateDiyFloatingWindowAsync),
                null,
                CreateDiyFloatingWindowAsync),
            CreateWidgetProviderEntry(
                "便签窗口",
                "src/GalvaRia.Widgets/Chart/Controls/Note/NoteWindow.cs",
                "真实便签空态预览",
                "图表便签工具打开但无记录时显示",
                "ShowNoteWindowEmptyPreviewAsync",
                "CreateNoteWindowEmptyWindow"),
            CreateWidgetProviderEntry(
                "历史分时窗口",
                "src/GalvaRia.Widgets/Chart/Controls/HistoryTrend/HistoryTrendWindow.cs",
                "真实历史分时空态预览",
                "历史分时选择无数据日期时显示",
                "ShowHistoryTrendEmptyPreviewAsync",
                "CreateHistoryTrendEmptyWindow"),
            new(
                "DIY 浮窗状态",
                "src/GalvaRia.Product/DiyPage",
                "真实拖拽视觉层：DockPreviewOverlay + 拖拽 ghost 卡片",
                "DIY 页面拖拽、停靠、浮窗化时观察",
                ShowDiyFloatingStatePreviewAsync,
                CreateDockingStatePreview)
        ];
    }

    /// <summary>
    /// Opens the component library's color picker without a public API. It finds the type by name
    /// in the assembly that holds ComponentLibraryWindow and instantiates it through reflection.
    /// Construction is synchronous; Task.FromResult only matches the Task&lt;Window&gt; shape that
    /// the other factories share. A rename or signature change in the target type shows up as an
    /// exception when this entry runs, not as a build error.
    /// </summary>
    private static Task<Window> CreateComponentLibraryColorSelectionWindowAsync()
    {
        // The lookup is by full name, so the namespace and class name must match exactly; GetType
        // returns null on a mismatch, and that null becomes an InvalidOperationException.
        var widgetType = typeof(ComponentLibraryWindow).Assembly.GetType("GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryPanel")
            ?? throw new InvalidOperationException("ComponentLibraryPanel should exist.");
        // BindingFlags.NonPublic alone matches only non-public nested types, so this also returns
        // null (and throws) if ColorSelectionWindow were made public.
        var windowType = widgetType.GetNestedType("ColorSelectionWindow", BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("ComponentLibraryPanel.ColorSelectionWindow should exist.");
        // The flags let Activator use a non-public constructor. The one-element array selects a
        // constructor that takes a single string, here a hex color literal. The cast to Window
        // throws InvalidCastException if the created type does not derive from Window.
        return Task.FromResult((Window)(Activator.CreateInstance(windowType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ["#1677FF"], null)
            ?? throw new InvalidOperationException("Component library color selection window should be constructible.")));
    }

    /// <summary>
    /// Builds a real DiyFloatingWindow without a DIY page. A container node created on its own,
    /// plus placeholder content, stand in for the node and view a drag-out would normally provide.
    /// </summary>
    private static Task<Window> CreateDiyFloatingWindowAsync()
    {
        // CreateContainer gets null as its first argument and a fixed title, so the node belongs
        // to no existing layout tree.
        var node = DiyLayoutNode.CreateContainer(null, "巡检浮窗");
        // A padded border with a single text block gives the content area visible size and text to
        // inspect in a preview or capture.
        var content = new FxBorder
        {
            Padding = new Thickness(24),
            Child = new FxTextBlock { Text = "真实 DIY 浮窗内容区" }
        };

        return Task.FromResult((Window)new DiyFloatingWindow(node, content));
    }

    /// <summary>
    /// Returns the widget catalogue, one entry per widget key, taken mostly from WidgetKeys and
    /// some from TradeWidgetKeys. The order here is the display order. Four entries pass true for
    /// isWebHosted (F10, community, basis, option analysis), so they get no capture-content factory
    /// and can only be opened.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildWidgetPreviewEntries()
    {
        // Each CreateWidgetEntry call gives a display name, the key that ShowWidgetPreviewAsync
        // and CreateWidgetCaptureContent use to produce the widget, and a short description that
        // fills the state field.
        return
        [
            CreateWidgetEntry("图表", WidgetKeys.ComboChart, "行情图表主 Widget"),
            CreateWidgetEntry("分时图", WidgetKeys.TrendChart, "独立分时图组件"),
            CreateWidgetEntry("迷你分时", WidgetKeys.FuturesMiniTrend, "迷你分时组件"),
            CreateWidgetEntry("右侧分时", WidgetKeys.QuoteRightTrendChart, "右侧面板专用分时图组件"),
            CreateWidgetEntry("右侧K线", WidgetKeys.QuoteRightCandleChart, "右侧面板专用K线图组件"),
            CreateWidgetEntry("DIY 买卖盘", WidgetKeys.DiyBidAskBoard, "DIY 页面买卖盘组件"),
            CreateWidgetEntry("F10", WidgetKeys.FuturesF10, "合约 F10 信息面板", true),
            CreateWidgetEntry("买卖盘", WidgetKeys.FuturesBidAskBoard, "盘口买卖盘组件"),
            CreateWidgetEntry("成交明细", WidgetKeys.TradingHistory, "逐笔成交明细组件"),
            CreateWidgetEntry("大单", WidgetKeys.BigOrderWindow, "大单监控组件"),
            CreateWidgetEntry("价量分布", WidgetKeys.PriceVolumeDistribution, "价量分布组件"),
            CreateWidgetEntry("价量统计", WidgetKeys.PriceVolumeStatistics, "价量统计组件"),
            CreateWidgetEntry("自选行情", WidgetKeys.SecurityPaintGridAgent, "自选行情表格组件"),
            CreateWidgetEntry("盘口字段", WidgetKeys.SecurityHeader, "合约盘口字段组件"),
            CreateWidgetEntry("资讯", WidgetKeys.News, "资讯列表组件"),
            CreateWidgetEntry("相关合约", WidgetKeys.RelatedContractGrid, "相关合约组件"),
            CreateWidgetEntry("关联品种", WidgetKeys.FuturesProductChains, "关联品种组件"),
            CreateWidgetEntry("社区", WidgetKeys.Community, "社区 WebView Widget", true),
            CreateWidgetEntry("基差", WidgetKeys.Basis, "基差 WebView Widget", true),
            CreateWidgetEntry("行情列表", WidgetKeys.QuoteRangeList, "行情范围列表组件"),
            CreateWidgetEntry("收益图", WidgetKeys.OptionBuyProfitChart, "期权收益图组件"),
            CreateWidgetEntry("T 型报价表", WidgetKeys.OptionTQuote, "期权 T 型报价组件"),
            CreateWidgetEntry("期权分析", WidgetKeys.OptionAnalysis, "期权分析 WebView Widget", true),
            CreateWidgetEntry("标的图表", WidgetKeys.OptionTargetTrendChart, "期权标的图表组件"),
            CreateWidgetEntry("交易下单", WidgetKeys.FuturesMainInvest, "期货下单主组件"),
            CreateWidgetEntry("账户总览", TradeWidgetKeys.AccountOverview, "交易账户总览组件"),
            CreateWidgetEntry("资金", TradeWidgetKeys.AssetControl, "资金查询组件"),
            CreateWidgetEntry("合约信息", TradeWidgetKeys.ContractControl, "合约信息组件"),
            CreateWidgetEntry("持仓", WidgetKeys.FuturePosition, "持仓列表组件"),
            CreateWidgetEntry("委托", WidgetKeys.FuturesOrderList, "委托列表组件"),
            CreateWidgetEntry("成交", WidgetKeys.FuturesTransaction, "成交列表组件"),
            CreateWidgetEntry("外盘合约", WidgetKeys.OverseasContractGrid, "外盘对应合约组件"),
            CreateWidgetEntry("临期期权", WidgetKeys.TemporaryOptionQuote, "临近到期期权报价组件"),
            CreateWidgetEntry("行情页左列", WidgetKeys.FutureQuotationPageLeftItem, "行情页左侧列表组件"),
            CreateWidgetEntry("委托查询", TradeWidgetKeys.QryOrderInfo, "交易委托查询组件"),
            CreateWidgetEntry("成交查询", TradeWidgetKeys.QryTradeInfo, "交易成交查询组件"),
            CreateWidgetEntry("行权查询", TradeWidgetKeys.QryExecOrder, "期权行权记录组件"),
            CreateWidgetEntry("交易记录", TradeWidgetKeys.QryTradeLog, "用户可见交易日志组件"),
            CreateWidgetEntry("持仓收益", WidgetKeys.PositionProfit, "账户持仓收益分时组件"),
            CreateWidgetEntry("云条件单", WidgetKeys.FuturesConditionOrder, "云条件单列表组件"),
            CreateWidgetEntry("损盈单", WidgetKeys.FuturesStopOrder, "止损止盈单列表组件")
        ];
    }

    /// <summary>
    /// Turns a widget key into a PreviewEntry. The source-path field shows the key instead of a
    /// file path, and every widget gets the same trigger text. The method is an instance method
    /// because its lambdas call instance methods. For example, ("F10", WidgetKeys.FuturesF10, ...,
    /// true) yields an entry whose capture slot is null, while ("图表", WidgetKeys.ComboChart, ...)
    /// defaults isWebHosted to false and gets a capture-content lambda.
    /// </summary>
    private PreviewEntry CreateWidgetEntry(
        string business,
        string widgetKey,
        string state,
        bool isWebHosted = false)
    {
        // Only six arguments are passed, so widget entries leave the capture-window slot at its
        // default. Both lambdas capture business and widgetKey by value per call, so each entry
        // shows and captures its own widget rather than the last one in the list.
        return new PreviewEntry(
            business,
            $"WidgetKey: {widgetKey}",
            state,
            "工具箱添加 Widget 或 DIY 页面恢复布局时创建",
            () => ShowWidgetPreviewAsync(business, widgetKey),
            isWebHosted ? null : () => CreateWidgetCaptureContent(business, widgetKey));
    }
}
