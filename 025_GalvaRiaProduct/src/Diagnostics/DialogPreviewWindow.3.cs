/*
 * Supplies the business-surface catalogue for a local preview window, as a fixed list of
 * PreviewEntry records. Each record carries a Chinese title, a source path, a short description
 * and a fourth text that is either an inspection checklist or a note on when the real window
 * appears, followed by an open action and often a factory. Open actions come from helpers such as
 * OpenDetachedModeless and OpenOwnedDialog, or from CreateWidgetProviderEntry and
 * CreateTradeWidgetProviderEntry, which receive the preview and creation methods as name strings
 * rather than delegates. Two of the factories are defined here: one builds the component library's
 * colour selection window by reflection, and the other wraps a placeholder node and content in a
 * DiyFloatingWindow. Both are built synchronously and handed back through completed tasks, so
 * callers can await them like the other factories.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.ComponentModel;
using GalvaRia.Product.Diagnostics.DialogPreviewSynthetic;
using GalvaRia.Product.Shell;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.Business.Services;
using GalvaRia.Http.Utils;
using GalvaRia.Interface.Component;
using GalvaRia.Model.QuoteRange;
using GalvaRia.Model.Trade;
using GalvaRia.Util;
using GalvaRia.Util.Json;
using GalvaRia.Workspace;
using GalvaRia.Workspace.DiyPage;
using GalvaRia.Workspace.DiyPage.Docking;
using GalvaRia.Workspace.SignalPolling;
using GalvaRia.CompositeControl.ActivationCard;
using GalvaRia.CompositeControl.Bank;
using GalvaRia.CompositeControl.WebView;
using GalvaRia.CompositeControl.Common.UnifiedSecurityPicker;
using GalvaRia.CompositeControl.Common.WorkspaceObject;
using GalvaRia.CompositeControl.Message;
using GalvaRia.CompositeControl.Message.MessageCenter;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Trade;
using GalvaRia.CompositeControl.Trade.Common;
using GalvaRia.CompositeControl.Trade.TradeLogin;
using GalvaRia.CompositeControl.Update;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Abstractions.Settings;
using GalvaRia.UI;
using GalvaRia.Product.LoginBox;
using GalvaRia.Product.LoginBox.settings;
using GalvaRia.Product.Login;
using GalvaRia.Product.Login.ui;
using GalvaRia.Product.Message;
using GalvaRia.Product.Pages.Market;
using GalvaRia.Product.Pages.Trade;
using GalvaRia.Product.TitleBarMenu;
using GalvaRia.Product.Quote;
using GalvaRia.UI.Overlay;
using GalvaRia.UI.Primitives;
using GalvaRia.CompositeControl.Diagnostics.PacketCapture;
using GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture;
using GalvaRia.CompositeControl.Diagnostics.TradePacketCapture;

namespace GalvaRia.Product.Diagnostics;

/// <summary>
/// 仅用于页面级弹窗视觉和交互巡检的本地预览窗口。
/// 打开真实窗口时沿用窗口自身的所属类 / 非模态配置；设置、工具和展示类窗口不伪装成模态业务弹窗。
/// </summary>
internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// Returns a new list on every call, so each call creates fresh PreviewEntry instances and
    /// fresh lambdas, and no entry state carries over between calls. Most entries pass the same
    /// creation method twice: wrapped by OpenDetachedModeless or OpenOwnedDialog as the open
    /// action, and as the named factory argument. Entries that omit factory supply only an open
    /// action. These are the agreement dialog, the agreement reader and the account-menu variants.
    /// The last entry passes CreateDockingStatePreview positionally in the slot after the open
    /// action.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildBusinessSurfacePreviewEntries()
    {
        // Variants of one window differ only in their arguments. The two login entries call
        // CreateAiLoginDesignWindowAsync with false for the design comparison and true for the
        // busy state. The account-menu entries pass AiAccountMenuAllowance(1234.5m, 75) for filled
        // values, (0m, 0) for zeros, null for loading and (null, null) for unavailable. The
        // refresh-race case passes (0m, 0) with an extra true argument. The main-frame entry is an
        // exception to the wrapping pattern: its open action is ShowMainWorkspacePreviewAsync, and
        // CreateMainWorkspaceCaptureWindowAsync is its separate factory.
        return new List<PreviewEntry>
        {
            new(
                "登录页（设计对照）",
                "src/GalvaRia.Product/Login/AiLoginView.axaml",
                "960×600真实登录视图，不发起认证",
                "对照Figma 3261:43231：右卡片368×584、表单280×44、红色按钮、六个32px入口、密码显隐与焦点；实机在中文输入法下聚焦密码框，确认无候选词、字母直接输入，Shift大写和符号正常，显隐切换后仍有效，切回账号框可正常中文输入；实际认证、短信和设置在真实登录窗验证",
                OpenDetachedModeless(() => CreateAiLoginDesignWindowAsync(false)),
                factory: () => CreateAiLoginDesignWindowAsync(false)),
            new(
                "登录页（登录中）",
                "src/GalvaRia.Product/Login/AiLoginView.axaml",
                "真实登录视图的忙碌状态，不发起认证",
                "按钮仅显示加载图标，输入与登录方式禁用，密码保持隐藏，尺寸不跳动",
                OpenDetachedModeless(() => CreateAiLoginDesignWindowAsync(true)),
                factory: () => CreateAiLoginDesignWindowAsync(true)),
            new(
                "登录协议确认",
                "src/GalvaRia.Product/Login/AiLoginAgreementDialog.cs",
                "真实协议确认弹窗，不发起认证",
                "实机核对协议默认勾选、取消勾选后登录会弹窗、不同意或关闭后留在登录页、同意后勾选并继续原操作",
                OpenOwnedDialog(() => Task.FromResult<Window>(new AiLoginAgreementDialog()))),
            new(
                "登录协议阅读窗口",
                "src/GalvaRia.Product/Login/AiLoginAgreementReader.cs",
                "客户端内嵌的协议正文",
                "从登录页和确认弹窗打开两份正文，确认关闭后返回发起窗口",
                OpenOwnedDialog(() => Task.FromResult<Window>(
                    AiLoginAgreementReader.CreateWindow(AiLoginAgreementReader.UserAgreementUri)))),
            new(
                "当前主框架",
                "src/GalvaRia.Product/Shell/AiShellWindow.cs",
                "真实主窗随主题实时切换，预览可另拉起真实主工作区实例",
                "切换主题观察主窗标题栏/状态栏；个人中心确认无帮助与反馈及反馈项；个人中心的原生系统设置与反馈窗口不改变行情版式；历史侧栏底部设置与更多功能中的反馈检查原入口；点击对话显示完整历史栏；工作台前四目录、更多菜单、交易直达、页面连续点击保持、AI 盯盘和收起态历史入口在真实登录态巡检；重复打开设置激活已有窗口；关于、圈子论坛、消息中心沿用标准窗口/浮层；检查更新展开标准版本面板；点击打开预览单独检查 MainWorkspaceView",
                ShowMainWorkspacePreviewAsync,
                factory: CreateMainWorkspaceCaptureWindowAsync),
            new(
                "个人中心菜单（有值）",
                "src/GalvaRia.Product/Shell/AiShellWindow.AccountMenu.cs",
                "真实个人中心，离线样本积分 1,234.5、额度 75%",
                "用鼠标和方向键加 Enter 分别触发去充值、去查看，核对各自的提示；检查深浅主题、Escape、点击外部关闭和焦点恢复",
                () => OpenAccountMenuPreviewAsync(
                    new AiAccountMenuAllowance(1234.5m, 75))),
            new(
                "个人中心菜单（零值）",
                "src/GalvaRia.Product/Shell/AiShellWindow.AccountMenu.cs",
                "离线样本积分 0、额度 0%",
                "两个数值均可见，两个导航样本仍可触发",
                () => OpenAccountMenuPreviewAsync(
                    new AiAccountMenuAllowance(0m, 0))),
            new(
                "个人中心菜单（加载中）",
                "src/GalvaRia.Product/Shell/AiShellWindow.AccountMenu.cs",
                "离线读取等待菜单关闭时取消",
                "两个指标都显示加载中；关闭后打开零值样本，确认显示 0 和 0%",
                () => OpenAccountMenuPreviewAsync(null)),
            new(
                "个人中心菜单（不可用）",
                "src/GalvaRia.Product/Shell/AiShellWindow.AccountMenu.cs",
                "离线样本缺少积分和额度",
                "积分显示不可用，免费额度显示 --，菜单几何稳定，导航样本仍可触发",
                () => OpenAccountMenuPreviewAsync(new AiAccountMenuAllowance(null, null))),
            new(
                "个人中心菜单（刷新竞态）",
                "src/GalvaRia.Product/Shell/AiShellWindow.AccountMenu.cs",
                "离线旧请求在刷新完成后返回 9,999 积分和 99%",
                "菜单持续打开，刷新完成后稳定显示 0 和 0%，可继续用键盘触发导航样本",
                () => OpenAccountMenuPreviewAsync(new AiAccountMenuAllowance(0m, 0), true)),
            new(
                "交易登录窗",
                "src/GalvaRia.CompositeControl/Trade/TradeLogin/FuturesLoginWindow.cs",
                "真实非模态交易登录窗口",
                "用户点击登录交易/添加账户时打开",
                OpenDetachedModeless(CreateFuturesLoginWindowAsync),
                factory: CreateFuturesLoginWindowAsync),
            CreateWidgetProviderEntry("行情范围设置", "src/GalvaRia.Widgets/QuoteRangeList/QuoteRangeSettingsWindow.cs",
                "真实 Widget 设置弹窗", "行情范围列表点击右上角设置时弹出", "ShowQuoteRangeSettingsPreviewAsync", "CreateQuoteRangeSettingsWindow"),
            new(
                "盘口设置",
                "src/GalvaRia.Product/Pages/Market/QuoteHeader/QuoteHeaderSettingsWindow.cs",
                "真实盘口设置窗口，样本保存不写用户配置",
                "检查两栏在悬停、移出和换肤时沿用卡片底色，行高亮和滚动条正常；检查三类字段、增删、拖拽、恢复默认和关闭；实盘详情另查保存刷新、交易账号切换及港美股固定字段；字段较多及缩小窗口时，关键数据内部可上下滚动且悬停也不显示滚动条，买卖盘、关键数据标题与成交明细不随之移动",
                OpenOwnedDialog(CreateQuoteHeaderSettingsPreviewAsync),
                factory: CreateQuoteHeaderSettingsPreviewAsync),
            CreateWidgetProviderEntry("合约列表字段设置", "src/GalvaRia.Widgets/FutureSecurityList/SecurityListFieldSettingsWindow.cs",
                "真实 Widget 字段配置窗口", "左侧合约列表点击表头设置时弹出", "ShowSecurityListFieldSettingsPreviewAsync", "CreateSecurityListFieldSettingsWindow"),
            CreateWidgetProviderEntry("图表指标设置", "src/GalvaRia.Widgets/Chart/Controls/IndicatorSetting/IndicatorSettingWindow.cs",
                "真实图表指标非模态窗", "图表里编辑指标参数/线型时打开", "ShowIndicatorSettingPreviewAsync", "CreateIndicatorSettingWindow"),
            CreateWidgetProviderEntry("图表叠加品种", "src/GalvaRia.Widgets/Chart/Controls/SecurityOverlayDialog/SecurityOverlayDialog.cs",
                "真实图表叠加品种弹窗", "图表添加/管理叠加品种时弹出", "ShowSecurityOverlayPreviewAsync", "CreateSecurityOverlayWindow"),
            CreateWidgetProviderEntry("K线定位", "src/GalvaRia.Widgets/Chart/Controls/LocateCandleDialog/LocateCandleDialog.cs",
                "真实图表定位弹窗", "图表中点击 K 线定位入口时弹出", "ShowLocateCandlePreviewAsync", "CreateLocateCandleWindow"),
            new(
                "登录前全局设置",
                "src/GalvaRia.Product/LoginBox/settings/LoginGeneralSettingsDialog.cs",
                "真实登录前设置非模态窗",
                "登录页点击全局设置入口时打开",
                OpenDetachedModeless(CreateLoginGeneralSettingsWindowAsync),
                factory: CreateLoginGeneralSettingsWindowAsync),
            new(
                "网络代理设置",
                "src/GalvaRia.Product/LoginBox/settings/NetworkProxySettingsDialog.cs",
                "真实网络代理非模态窗",
                "登录前网络代理设置入口单独打开时打开",
                OpenDetachedModeless(CreateNetworkProxyWindowAsync),
                factory: CreateNetworkProxyWindowAsync),
            new(
                "内嵌浏览器壳",
                "src/GalvaRia.CompositeControl/WebView/GalvaRiaBrowserWindow.cs",
                "真实 WebView 承载窗",
                "业务需要独立网页承载窗时打开",
                OpenDetachedModeless(CreateBrowserWindowAsync),
                factory: CreateBrowserWindowAsync),
            CreateTradeWidgetProviderEntry("银期转账", "src/GalvaRia.Trade.Widgets/AccountOverview/BankTransferWindow.cs",
                "真实交易业务主窗", "账户总览点击银期转账快捷入口时打开", "ShowBankTransferPreviewAsync", "CreateBankTransferWindow"),
            CreateTradeWidgetProviderEntry("账户管理", "src/GalvaRia.Trade.Widgets/Account/AccountManagementWindow.cs",
                "真实交易账户管理窗", "账户总览点击账单查询及密码管理时打开", "ShowAccountManagementPreviewAsync", "CreateAccountManagementWindow"),
            CreateTradeWidgetProviderEntry("监控中心", "src/GalvaRia.Trade.Widgets/AccountOverview/CfmmcMonitorWindow.cs",
                "真实监控中心业务窗", "账户总览点击中国期货市场监控中心时打开", "ShowCfmmcMonitorPreviewAsync", "CreateCfmmcMonitorWindow"),
            new(
                "登录风控认证",
                "src/GalvaRia.Product/LoginBox/LoginRiskVerificationDialog.cs",
                "真实登录风控 Web 承载窗",
                "登录链路触发短信/扫码/风控验证时打开",
                OpenDetachedModeless(CreateRiskVerificationWindowAsync),
                factory: CreateRiskVerificationWindowAsync),
            new(
                "关于窗口",
                "src/GalvaRia.Product/TitleBarMenu/MainPageAboutWindow.cs",
                "真实关于窗口",
                "标题栏菜单点击关于时打开",
                OpenDetachedModeless(CreateAboutWindowAsync),
                factory: CreateAboutWindowAsync),
            new(
                "用户协议",
                "src/GalvaRia.Product/TitleBarMenu/MainPageUserAgreementWindow.cs",
                "真实协议阅读窗口",
                "标题栏菜单点击用户协议时打开",
                OpenDetachedModeless(CreateUserAgreementWindowAsync),
                factory: CreateUserAgreementWindowAsync),
            new(
                "系统设置",
                "src/GalvaRia.CompositeControl/Settings/SystemSettingsWindow.cs",
                "真实系统设置窗口",
                "设置页或菜单打开系统设置时显示；图表→基础核对单击切换十字线开关。登录后，在分时、K线和逐笔图的有效数据区核对开启时再次单击隐藏、关闭时再次单击只定位，并核对重启回显",
                OpenDetachedModeless(CreateSystemSettingsWindowAsync),
                factory: CreateSystemSettingsWindowAsync),
            new(
                "交易设置壳",
                "src/GalvaRia.CompositeControl/Settings/Trade/TradeSettingsDialogWindow.cs",
                "真实交易设置弹窗壳",
                "交易设置子项打开保存/恢复弹窗时显示",
                OpenOwnedDialog(CreateTradeSettingsShellWindowAsync),
                factory: CreateTradeSettingsShellWindowAsync),
            new(
                "升级提示",
                "src/GalvaRia.CompositeControl/Update/UpdateAvailableDialog.cs",
                "真实升级提示 Modal",
                "检测到新版本且需用户选择升级动作时弹出",
                OpenOwnedDialog(CreateUpdateAvailableWindowAsync),
                factory: CreateUpdateAvailableWindowAsync),
            new(
                "网络与 Web 调试",
                "src/GalvaRia.Product/Shell/HttpReplaceDebugWindow.cs",
                "真实 Product 调试窗口",
                "标题栏隐藏调试码打开网络、Web 与 GMS 环境调试工具时显示",
                OpenDetachedModeless(CreateHttpReplaceDebugWindowAsync),
                factory: CreateHttpReplaceDebugWindowAsync),
            new(
                "盘口模拟调试",
                "src/GalvaRia.Product/Shell/MarketSessionSimulatorWindow.cs",
                "真实 Product 调试窗口",
                "标题栏隐藏调试码打开盘口模拟工具时显示",
                OpenDetachedModeless(CreateMarketSessionSimulatorWindowAsync),
                factory: CreateMarketSessionSimulatorWindowAsync),
            new(
                "行情抓包工具",
                "src/GalvaRia.CompositeControl/Diagnostics/QuotePacketCapture/QuotePacketCaptureWindow.cs",
                "真实诊断非模态窗 + 样本抓包数据桩",
                "登录页抓包入口或标题栏调试码打开；巡检时使用样本数据服务",
                OpenDetachedModeless(CreateQuotePacketCaptureWindowAsync),
                factory: CreateQuotePacketCaptureWindowAsync),
            new(
                "交易抓包工具",
                "src/GalvaRia.CompositeControl/Diagnostics/TradePacketCapture/TradePacketCaptureWindow.cs",
                "真实诊断非模态窗 + 样本抓包数据桩",
                "标题栏调试码打开；巡检时使用样本数据服务",
                OpenDetachedModeless(CreateTradePacketCaptureWindowAsync),
                factory: CreateTradePacketCaptureWindowAsync),
            new(
                "期权交易所排序",
                "src/GalvaRia.Widgets/OptionT/OptionTMarketSortDialog.cs",
                "真实 Widgets 排序弹窗，反射打开",
                "期权 T 型报价调整交易所显示顺序时弹出",
                OpenOwnedDialog(CreateOptionTMarketSortWindowAsync),
                factory: CreateOptionTMarketSortWindowAsync),
            new(
                "多日分时日期",
                "src/GalvaRia.Widgets/Chart/Controls/MultipleTrendDatePickerDialog/MultipleTrendDatePickerDialog.cs",
                "真实 Widgets 日期选择弹窗，反射打开",
                "多日分时调整展示日期时弹出",
                OpenOwnedDialog(CreateMultipleTrendDatePickerWindowAsync),
                factory: CreateMultipleTrendDatePickerWindowAsync),
            new(
                "组件库颜色选择",
                "src/GalvaRia.CompositeControl/ComponentLibrary/Shell/ComponentLibraryPanel.Utilities.cs",
                "真实组件库颜色选择窗口",
                "组件库编辑颜色 token 时打开",
                OpenOwnedDialog(CreateComponentLibraryColorSelectionWindowAsync),
                factory: CreateComponentLibraryColorSelectionWindowAsync),
            new(
                "DIY 独立浮窗",
                "src/GalvaRia.Workspace/DiyPage/Docking/DiyFloatingWindow.cs",
                "真实 DIY 浮窗 chrome 与内容承载区",
                "DIY 页面将组件拖出停靠区后显示",
                OpenDetachedModeless(CreateDiyFloatingWindowAsync),
                factory: CreateDiyFloatingWindowAsync),
            CreateWidgetProviderEntry("便签窗口", "src/GalvaRia.Widgets/Chart/Controls/Note/NoteWindow.cs",
                "真实便签空态预览", "图表便签工具打开但无记录时显示", "ShowNoteWindowEmptyPreviewAsync", "CreateNoteWindowEmptyWindow"),
            CreateWidgetProviderEntry("历史分时窗口", "src/GalvaRia.Widgets/Chart/Controls/HistoryTrend/HistoryTrendWindow.cs",
                "真实历史分时空态预览", "历史分时选择无数据日期时显示", "ShowHistoryTrendEmptyPreviewAsync", "CreateHistoryTrendEmptyWindow"),
            new(
                "DIY 浮窗状态",
                "src/GalvaRia.Workspace/DiyPage",
                "真实拖拽视觉层：DockPreviewOverlay + 拖拽 ghost 卡片",
                "DIY 页面拖拽、停靠、浮窗化时观察",
                ShowDiyFloatingStatePreviewAsync,
                CreateDockingStatePreview),
        };
    }

    /// <summary>
    /// Because the panel and its nested window are found only by name, renaming either one is not
    /// caught at compile time; it surfaces when this method runs. Each lookup has its own
    /// InvalidOperationException message, so the message shows which step failed: the panel type,
    /// the nested window type, or construction. The assembly is reached through
    /// ComponentLibraryWindow, so the panel must live in the same assembly as that public type.
    /// </summary>
    private static Task<Window> CreateComponentLibraryColorSelectionWindowAsync()
    {
        // 组件库的非公开嵌套辅助窗口需要经类型名创建；失败抛错。
        var panel = typeof(GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryWindow).Assembly
            .GetType("GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryPanel")
            ?? throw new InvalidOperationException("ComponentLibraryPanel should exist.");
        // GetNestedType with only BindingFlags.NonPublic matches only non-public nested types. If
        // ColorSelectionWindow were made public, this lookup would return null and the throw below
        // would fire.
        var windowType = panel.GetNestedType("ColorSelectionWindow", BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("ComponentLibraryPanel.ColorSelectionWindow should exist.");
        // Instance, Public and NonPublic together let Activator bind a constructor of any
        // visibility that accepts a single string argument; the fixed hex colour string is that
        // argument. The null binder and null culture select the default binding and the current
        // culture. If the created object is not a Window, the cast throws InvalidCastException
        // before the null check is reached.
        var window = (Window)(Activator.CreateInstance(
            windowType,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new object?[] { "#1677FF" },
            null) ?? throw new InvalidOperationException("Component library color selection window should be constructible."));
        // The method is not async, so any reflection failure above is thrown directly from the
        // call instead of being stored in a faulted task. A caller that only inspects the returned
        // task will never see these errors.
        return Task.FromResult(window);
    }

    /// <summary>
    /// Builds a DIY floating window without any docking page or layout host. The window's chrome
    /// and content area can then be inspected in isolation, without dragging a component out of a
    /// real DIY page.
    /// </summary>
    private static Task<Window> CreateDiyFloatingWindowAsync()
    {
        // Creates a standalone container node with only a title; nothing here attaches it to a
        // parent layout or registers it anywhere. The title string should appear in the floating
        // window.
        var node = DiyLayoutNode.CreateContainer(title: "巡检浮窗");
        // A fixed text block inside 24 units of padding marks the content area, so the boundary
        // between the window's chrome and the hosted content can be seen. New content is created
        // on every call. An Avalonia control can have only one visual parent, so this keeps a
        // repeated open from reusing a control that another window already holds.
        var content = new FxBorder
        {
            Padding = new Thickness(24),
            Child = new FxTextBlock
            {
                Text = "真实 DIY 浮窗内容区"
            }
        };
        // Like the colour window factory, this returns an already-completed task, and any
        // exception from the DiyFloatingWindow constructor is thrown by the call itself.
        return Task.FromResult<Window>(new DiyFloatingWindow(node, content));
    }
}
