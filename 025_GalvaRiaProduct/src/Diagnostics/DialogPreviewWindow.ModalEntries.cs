/*
 * Builds the diagnostic preview catalogue of the product's modal and non-modal windows, and holds
 * the factory methods that build each sample window with fixed placeholder data. The two builders
 * each return a list of PreviewEntry rows. Each row pairs descriptive text (title, source path,
 * dialog style, trigger) with a delegate that shows the preview and a factory that only creates
 * the window. Factories return Task<Window> even when they work synchronously, so every row can
 * share one async signature. Several dialogs are reached through reflection by type name or method
 * name, so those types need not be directly accessible here.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl.Settings.Trade;
using GalvaRia.CompositeControl.Trade.PostLogin;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Workspace.DiyPage;
using GalvaRia.Product.LoginBox.Settings;
using GalvaRia.Product.OptionRankFiltering;
using GalvaRia.UI;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// Returns 27 rows in three shapes. Some rows pass a Show…PreviewAsync method of this window
    /// directly. Some wrap a factory with OpenOwnedDialog and pass the bare factory again as the
    /// last argument. The rest go through CreateWidgetProviderEntry or
    /// CreateTradeWidgetProviderEntry, which take two method names as plain strings.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildModalPreviewEntries()
    {
        // A new list is allocated on every call, so each build creates fresh delegates. Factories
        // do not run here; they run only when a delegate is invoked.
        return new List<PreviewEntry>
        {
            new PreviewEntry(
                "K线删除画线确认",
                "src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingFeatureUiCoordinator.cs",
                "GalvaRiaDialogService + GalvaRiaModalDialogWindow",
                "K线图画线工具点击“删除全部画线”时弹出",
                ShowCandleDeleteDrawingPreviewAsync,
                null,
                () => CreateDialogServiceConfirmWindowAsync("清空画线", "是否要删除当前图表所有画线？")),
            new PreviewEntry(
                "分时删除画线确认",
                "src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingFeatureUiCoordinator.cs",
                "GalvaRiaDialogService + GalvaRiaModalDialogWindow",
                "分时图画线工具点击“删除全部画线”时弹出",
                ShowTrendDeleteDrawingPreviewAsync,
                null,
                () => CreateDialogServiceConfirmWindowAsync("清空画线", "是否要删除当前图表所有画线？")),
            new PreviewEntry(
                "自定义页重命名",
                "src/GalvaRia.Product/DiyPage/Templates/DiyPageRenameDialog.cs",
                "GalvaRiaModalDialogWindow + 通用输入内容区",
                "用户重命名自定义页面或模板时弹出",
                OpenOwnedDialog(CreateDiyRenameWindowAsync),
                null,
                () => CreateDiyRenameWindowAsync()),
            new PreviewEntry(
                "删除模板确认",
                "src/GalvaRia.Product/DiyPage/Templates/DiyPageDeleteTemplateDialog.cs",
                "GalvaRiaModalDialogWindow + ConfirmDanger",
                "删除自定义模板前二次确认时弹出",
                OpenOwnedDialog(CreateDiyDeleteTemplateWindowAsync),
                null,
                () => CreateDiyDeleteTemplateWindowAsync()),
            new PreviewEntry(
                "保存模板",
                "src/GalvaRia.Product/DiyPage/Templates/DiyPageSaveTemplateDialog.cs",
                "GalvaRiaModalDialogWindow + 通用输入内容区",
                "将当前自定义页面保存为模板时弹出",
                OpenOwnedDialog(CreateDiySaveTemplateWindowAsync),
                null,
                () => CreateDiySaveTemplateWindowAsync()),
            new PreviewEntry(
                "交易风险提示",
                "src/GalvaRia.CompositeControl/Trade/PostLogin/SettlementConfirmWindow.cs",
                "GalvaRiaModalDialogWindow + 复用结算单内容壳",
                "首次成功登录任意交易账户后全局只弹一次",
                OpenOwnedDialog(CreateTradeRiskDisclosureWindowAsync),
                null,
                () => CreateTradeRiskDisclosureWindowAsync()),
            new PreviewEntry(
                "交易结算确认",
                "src/GalvaRia.CompositeControl/Trade/PostLogin/SettlementConfirmWindow.cs",
                "GalvaRiaModalDialogWindow + 通用结算内容区",
                "交易登录成功后发现结算单未确认时弹出",
                OpenOwnedDialog(CreateSettlementConfirmWindowAsync),
                null,
                () => CreateSettlementConfirmWindowAsync()),
            new PreviewEntry(
                "结算退出确认",
                "src/GalvaRia.CompositeControl/Trade/PostLogin/SettlementConfirmWindow.cs",
                "GalvaRiaModalDialogWindow + ConfirmCancel",
                "用户在结算确认窗里点击取消/关闭并准备退出账户时弹出",
                OpenOwnedDialog(CreateSettlementExitConfirmWindowAsync),
                null,
                () => CreateSettlementExitConfirmWindowAsync()),
            new PreviewEntry(
                "交易公司公告",
                "src/GalvaRia.CompositeControl/Trade/PostLogin/Internal/CompanyNoticeDialog.cs",
                "GalvaRiaModalDialogWindow + 公告内容区",
                "登录后命中期货公司公告时弹出",
                OpenOwnedDialog(CreateCompanyNoticeWindowAsync),
                null,
                () => CreateCompanyNoticeWindowAsync()),
            new PreviewEntry(
                "交易柜台公告",
                "src/GalvaRia.CompositeControl/Trade/PostLogin/BrokerNoticeWindow.cs",
                "GalvaRiaModalDialogWindow + 公告内容区",
                "登录后命中柜台公告时弹出",
                OpenOwnedDialog(CreateBrokerNoticeWindowAsync),
                null,
                () => CreateBrokerNoticeWindowAsync()),
            CreateWidgetProviderEntry(
                "行情范围设置",
                "src/GalvaRia.Widgets/QuoteRangeList/QuoteRangeSettingsWindow.cs",
                "GalvaRiaModalDialogWindow + CalreVioModalDialogContent",
                "行情范围列表点击右上角设置时弹出",
                "ShowQuoteRangeSettingsPreviewAsync",
                "CreateQuoteRangeSettingsWindow"),
            CreateWidgetProviderEntry(
                "底部指数设置",
                "src/GalvaRia.Widgets/BottomIndex/BottomIndexSettingsWindow.cs",
                "GalvaRiaModalDialogWindow + CalreVioModalDialogContent",
                "底部指数区域点击设置入口时弹出",
                "ShowBottomIndexSettingsPreviewAsync",
                "CreateBottomIndexSettingsWindow"),
            CreateWidgetProviderEntry(
                "现货价格设置",
                "src/GalvaRia.Widgets/Chart/Controls/CandleCommoditySettings/CandleCommoditySettingsWindow.cs",
                "GalvaRiaModalDialogWindow + CalreVioModalDialogContent",
                "K 线现货价格指标切换基准地时弹出",
                "ShowCandleCommoditySettingsPreviewAsync",
                "CreateCandleCommoditySettingsWindow"),
            CreateWidgetProviderEntry(
                "图表叠加品种",
                "src/GalvaRia.Widgets/Chart/Controls/SecurityOverlayDialog/SecurityOverlayDialog.cs",
                "GalvaRiaModalDialogWindow + CalreVioModalDialogContent",
                "图表添加/管理叠加品种时弹出",
                "ShowSecurityOverlayPreviewAsync",
                "CreateSecurityOverlayWindow"),
            CreateWidgetProviderEntry(
                "合约列表字段设置",
                "src/GalvaRia.Widgets/FutureSecurityList/SecurityListFieldSettingsWindow.cs",
                "GalvaRiaModalDialogWindow + NoFooter",
                "左侧合约列表点击表头设置时弹出",
                "ShowSecurityListFieldSettingsPreviewAsync",
                "CreateSecurityListFieldSettingsWindow"),
            new PreviewEntry(
                "默认下单手数设置",
                "src/GalvaRia.CompositeControl/Settings/Trade/VarietyQtySettingsWindow.cs",
                "GalvaRiaModalDialogWindow + RestoreConfirm",
                "交易设置页点击“默认下单手数设置”时弹出",
                OpenOwnedDialog(CreateVarietyQtyWindowAsync),
                null,
                () => CreateVarietyQtyWindowAsync()),
            new PreviewEntry(
                "优先平今品种设置",
                "src/GalvaRia.CompositeControl/Settings/Trade/CloseTodaySettingsWindow.cs",
                "GalvaRiaModalDialogWindow + RestoreConfirm",
                "交易设置页点击“优先平今品种设置”时弹出",
                OpenOwnedDialog(CreateCloseTodayWindowAsync),
                null,
                () => CreateCloseTodayWindowAsync()),
            new PreviewEntry(
                "模拟交易账户设置",
                "src/GalvaRia.CompositeControl/Settings/Trade/SimulationAccountSettingsWindow.cs",
                "GalvaRiaModalDialogWindow + RestoreConfirm",
                "交易设置页点击“模拟交易账户设置”时弹出",
                OpenOwnedDialog(CreateSimulationAccountWindowAsync),
                null,
                () => CreateSimulationAccountWindowAsync()),
            CreateWidgetProviderEntry(
                "K线定位",
                "src/GalvaRia.Widgets/Chart/Controls/LocateCandleDialog/LocateCandleDialog.cs",
                "GalvaRiaModalDialogWindow + CancelConfirm",
                "图表中点击 K 线定位入口时弹出",
                "ShowLocateCandlePreviewAsync",
                "CreateLocateCandleWindow"),
            CreateTradeWidgetProviderEntry(
                "下单确认",
                "src/GalvaRia.Trade.Widgets/ThreeKeyOrderWidget/OrderConfirmDialog.cs",
                "GalvaRiaModalDialogWindow + ConfirmOnly",
                "用户下单/撤单/反手等二次确认时弹出",
                "ShowOrderConfirmPreviewAsync",
                "CreateOrderConfirmWindow"),
            CreateWidgetProviderEntry(
                "画线设置",
                "src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingSettingsDialog.cs",
                "GalvaRiaModalDialogWindow + RestoreCancelConfirm",
                "图表中选中画线并打开属性设置时弹出",
                "ShowDrawingSettingsPreviewAsync",
                "CreateDrawingSettingsWindow"),
            CreateWidgetProviderEntry(
                "修改密码",
                "src/GalvaRia.CompositeControl/Trade/TradeLogin/ChangePasswordDialog.cs",
                "GalvaRiaModalDialogWindow + PrimaryOnly",
                "账户管理页中点击修改交易密码/资金密码时弹出",
                "ShowChangePasswordPreviewAsync",
                "CreateChangePasswordWindow"),
            new PreviewEntry(
                "降档提示",
                "src/GalvaRia.Product/RightDown/RightDownDialog.cs",
                "GalvaRiaModalDialogWindow + FooterText",
                "登录后命中权限降档/踢线提醒时弹出",
                OpenOwnedDialog(CreateRightDownWindowAsync),
                null,
                () => CreateRightDownWindowAsync()),
            new PreviewEntry(
                "找回账号/密码提示",
                "src/GalvaRia.CompositeControl/Trade/TradeLogin/FuturesLoginWindow.cs",
                "GalvaRiaModalDialogWindow + PrimaryOnly",
                "交易登录链路点击“找回账号/密码”时弹出",
                ShowForgotContactModalPreviewAsync,
                null,
                () => CreateForgotContactWindowAsync()),
            new PreviewEntry(
                "交易密码输入",
                "src/GalvaRia.CompositeControl/Trade/TradeLogin/TradePasswordLoginWindow.cs",
                "GalvaRiaModalDialogWindow + PrimaryOnly",
                "顶部账户切换或登录交易链路需要输入交易密码时弹出",
                OpenOwnedDialog(CreateTradePasswordWindowAsync),
                null,
                () => CreateTradePasswordWindowAsync()),
            new PreviewEntry(
                "交易网关配置",
                "src/GalvaRia.CompositeControl/Trade/TradeLogin/TradeGatewayConfigWindow.cs",
                "GalvaRiaModalDialogWindow + SecondaryPrimary",
                "交易登录窗点击网关配置入口时弹出",
                OpenOwnedDialog(CreateTradeGatewayWindowAsync),
                null,
                () => CreateTradeGatewayWindowAsync()),
            new PreviewEntry(
                "期货公司选择",
                "src/GalvaRia.CompositeControl/Trade/TradeLogin/FuturesCompanySelectWindow.cs",
                "GalvaRiaModalDialogWindow + NoFooter",
                "交易登录窗点击选择期货公司时弹出",
                OpenOwnedDialog(CreateFuturesCompanySelectWindowAsync),
                null,
                () => CreateFuturesCompanySelectWindowAsync())
        };
    }

    /// <summary>
    /// Returns 8 rows for windows opened without blocking their owner. Directly built windows are
    /// wrapped with OpenDetachedModeless instead of OpenOwnedDialog. Widget-hosted ones again go
    /// through the provider helpers, which take method names as strings.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildNonModalPreviewEntries()
    {
        // Row text follows the same field order as the modal list: name, source path, window
        // style, trigger. The compiler does not check the method-name strings in the provider
        // rows, so renaming the target methods breaks those rows only when they run.
        return new List<PreviewEntry>
        {
            new PreviewEntry(
                "交易登录窗（对照项）",
                "src/GalvaRia.CompositeControl/Trade/TradeLogin/FuturesLoginWindow.cs",
                "非模态 detached modeless，mac 左上角关闭按钮",
                "用户点击登录交易/添加账户时打开",
                OpenDetachedModeless(CreateFuturesLoginWindowAsync),
                null,
                () => CreateFuturesLoginWindowAsync()),
            CreateWidgetProviderEntry(
                "图表指标设置",
                "src/GalvaRia.Widgets/Chart/Controls/IndicatorSetting/IndicatorSettingWindow.cs",
                "非模态 detached modeless，和通用设置窗同类语义",
                "图表里编辑指标参数/线型时打开",
                "ShowIndicatorSettingPreviewAsync",
                "CreateIndicatorSettingWindow"),
            new PreviewEntry(
                "登录前全局设置",
                "src/GalvaRia.Product/LoginBox/settings/LoginGeneralSettingsDialog.cs",
                "非模态 detached modeless，mac 左上角关闭按钮",
                "登录页点击全局设置入口时打开",
                OpenDetachedModeless(CreateLoginGeneralSettingsWindowAsync),
                null,
                () => CreateLoginGeneralSettingsWindowAsync()),
            new PreviewEntry(
                "网络代理设置",
                "src/GalvaRia.Product/LoginBox/settings/NetworkProxySettingsDialog.cs",
                "非模态 detached modeless，mac 左上角关闭按钮",
                "登录前网络代理设置入口单独打开时打开",
                OpenDetachedModeless(CreateNetworkProxyWindowAsync),
                null,
                () => CreateNetworkProxyWindowAsync()),
            CreateTradeWidgetProviderEntry(
                "银期转账",
                "src/GalvaRia.Trade.Widgets/AccountOverview/BankTransferWindow.cs",
                "非模态业务主窗，按 detached modeless 打开，mac 左上角关闭按钮",
                "账户总览点击银期转账快捷入口时打开",
                "ShowBankTransferPreviewAsync",
                "CreateBankTransferWindow"),
            CreateTradeWidgetProviderEntry(
                "账户管理",
                "src/GalvaRia.Trade.Widgets/Account/AccountManagementWindow.cs",
                "非模态业务主窗，按 detached modeless 打开，mac 左上角关闭按钮",
                "账户总览点击账单查询及密码管理时打开",
                "ShowAccountManagementPreviewAsync",
                "CreateAccountManagementWindow"),
            CreateTradeWidgetProviderEntry(
                "监控中心",
                "src/GalvaRia.Trade.Widgets/AccountOverview/CfmmcMonitorWindow.cs",
                "非模态业务主窗，按 detached modeless 打开，mac 左上角关闭按钮",
                "账户总览点击中国期货市场监控中心时打开",
                "ShowCfmmcMonitorPreviewAsync",
                "CreateCfmmcMonitorWindow"),
            new PreviewEntry(
                "内嵌浏览器壳",
                "src/GalvaRia.CompositeControl/WebView/GalvaRiaBrowserWindow.cs",
                "非模态业务窗，独立网页承载，mac 左上角关闭按钮",
                "业务需要独立网页承载窗时打开",
                OpenDetachedModeless(CreateBrowserWindowAsync),
                null,
                () => CreateBrowserWindowAsync())
        };
    }

    /// <summary>
    /// Builds a settlement confirmation with sample body text and a sample broker account. Its
    /// event handlers are stubbed, so the preview can be clicked through without any trading
    /// backend.
    /// </summary>
    private static async Task<Window> CreateSettlementConfirmWindowAsync()
    {
        // The body text uses \r\n line breaks and contains two numbered paragraphs. This gives the
        // content area multi-line text to lay out.
        var window = new SettlementConfirmWindow(
            "测试结算单内容\r\n\r\n1. 本预览仅用于比对标题栏、正文边距与按钮区的弹窗视觉。\r\n2. 你可以顺手验证取消、确认和二次退出确认的层级关系。",
            new BrokerAccount("PreviewBroker", 1, "888888"));

        // The confirm handler resolves to true straight away, so the confirm path reports success
        // with no real settlement call.
        window.ConfirmRequestedAsync += () => Task.FromResult(true);
        // An empty handler for the un-confirm event keeps the cancel path from reaching any
        // account logic.
        window.UnConfirmRequested += () => { };
        // Wrapping the already-built window in a completed task and awaiting it just satisfies the
        // async signature. No real asynchronous work takes place.
        return await Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Reuses the settlement window class, but fills it with risk-disclosure text and two literal
    /// strings instead of a broker account.
    /// </summary>
    private static async Task<Window> CreateTradeRiskDisclosureWindowAsync()
    {
        // The text is loaded at call time and awaited, so any failure while loading it reaches the
        // caller and no window is created.
        var content = await TradeRiskDisclosureContent.LoadTextAsync();
        // This goes through the three-argument constructor, not the text-plus-account one used by
        // the settlement preview.
        return new SettlementConfirmWindow(content, "交易风险提示", "我已知晓");
    }

    /// <summary>
    /// Creates SettlementExitConfirmWindow purely by reflection, by looking up its full name in the
    /// assembly that defines SettlementConfirmWindow.
    /// </summary>
    private static Task<Window> CreateSettlementExitConfirmWindowAsync()
    {
        // Assembly.GetType returns null for an unknown name. The null-coalescing throw turns that
        // into an InvalidOperationException rather than a null dereference later.
        var type = typeof(SettlementConfirmWindow).Assembly.GetType("GalvaRia.CompositeControl.Trade.PostLogin.SettlementExitConfirmWindow")
            ?? throw new InvalidOperationException("找不到 SettlementExitConfirmWindow 类型。");
        // nonPublic: true lets Activator use a parameterless constructor that is not public. The
        // type therefore needs a parameterless constructor of some access level, or this call
        // throws.
        var instance = Activator.CreateInstance(type, nonPublic: true)
            ?? throw new InvalidOperationException("无法创建 SettlementExitConfirmWindow。");
        // The cast assumes the reflected type derives from Window. If it does not, the cast throws
        // InvalidCastException synchronously, before any task is returned.
        return Task.FromResult((Window)instance);
    }

    /// <summary>
    /// Used by the candlestick-chart delete-drawings row. It shows the confirm through the dialog
    /// service with the same title and message as the trend-chart row.
    /// </summary>
    private Task ShowCandleDeleteDrawingPreviewAsync()
    {
        // Delegates to the shared service path below. The two chart rows differ only in their row
        // text, not in what they display.
        return ShowDialogServiceConfirmPreviewAsync("清空画线", "是否要删除当前图表所有画线？");
    }

    /// <summary>
    /// Counterpart for the intraday trend chart. It produces the same confirm as the candlestick
    /// version.
    /// </summary>
    private Task ShowTrendDeleteDrawingPreviewAsync()
    {
        // Same literal title and message as the candlestick path, so both previews look identical.
        return ShowDialogServiceConfirmPreviewAsync("清空画线", "是否要删除当前图表所有画线？");
    }

    /// <summary>
    /// Factory form of the drawing-delete confirm. It builds the window named by
    /// DialogServiceConfirmTypeName directly, so it can be created without being shown through the
    /// service.
    /// </summary>
    private static Task<Window> CreateDialogServiceConfirmWindowAsync(string title, string message)
    {
        // Arguments go in the order title, message, tone. Error tone matches the tone passed in
        // the service-based preview, so the factory and the shown dialog get the same styling
        // input.
        return Task.FromResult<Window>((Window)CreateInstanceByReflection(
            DialogServiceConfirmTypeName,
            title,
            message,
            GalvaRiaOverlayTone.Error));
    }

    /// <summary>
    /// Builds a login error message window sized to its content. Width is locked and height follows
    /// the text.
    /// </summary>
    private static Task<Window> CreateLoginMessageWindowAsync()
    {
        // The three constructor strings are a message, a resource key and an error-code line. The
        // code literal is passed through as sample text only.
        var window = new GalvaRia.Product.LoginBox.LoginMessageWindow(
            "用户名或密码错误，请重新输入后再试。",
            "DrawingGroup.Login.Error.Big",
            "错误码: 0x80004005")
        {
            Title = "提示",
            Width = 320,
            Height = double.NaN,
            MinWidth = 320,
            MaxWidth = 320,
            MinHeight = 100,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowMaximizeButton = false
        };
        // Theme colours are set through resource keys rather than fixed brushes, so the preview
        // follows whichever theme resources are active.
        window.SetWindowBackgroundKey("Brush.SurfaceTertiary");
        // Foreground key for the window's text.
        window.SetForegroundKey("Brush.TextPrimary");
        // Zero padding lets the message content reach the window edges itself.
        window.Padding = new Thickness(0);
        // Border brush key, set after the other keys. Placing the visual setup after the
        // initializer keeps it separate from the sizing properties.
        window.SetBorderBrushKey("Brush.Border12");
        // Width, MinWidth and MaxWidth are all 320, so width cannot change. Height NaN together
        // with SizeToContent.Height lets height grow with the message from a floor of 100.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Awaits the service call with this window as owner, so the confirm is parented to the preview
    /// window. Its result is discarded because only the appearance matters here.
    /// </summary>
    private async Task ShowDialogServiceConfirmPreviewAsync(string title, string message)
    {
        // Goes through GalvaRiaDialogService with this window as owner, so the preview follows the
        // same path the chart drawing tools use.
        await GalvaRiaDialogService.ShowConfirmAsync(this, title, message, GalvaRiaOverlayTone.Error);
    }

    /// <summary>
    /// Builds a company-notice dialog holding two notices, so paging between entries has something
    /// to show.
    /// </summary>
    private static Task<Window> CreateCompanyNoticeWindowAsync()
    {
        // Two entries are needed because a single notice would leave nothing to page to.
        var notices = new GalvaRia.CompositeControl.Trade.PostLogin.Internal.CompanyNotice[]
        {
            new()
            {
                // Fixed Ids keep the two notices distinct. CTime is formatted from the current
                // clock, with the second notice 30 minutes earlier, so the two timestamps always
                // differ. The two notices also carry different Datatype values.
                Id = "preview-company-notice-1",
                Title = "风险提示与夜盘安排",
                Content = "这里放一段较长的公司公告正文，用来观察分页、正文排版和底部操作区的视觉表现。\r\n\r\n第二段正文用于模拟多段文本。",
                Datatype = "html",
                CTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            },
            new()
            {
                Id = "preview-company-notice-2",
                Title = "手续费调整说明",
                Content = "第二条公告用于验证左右翻页按钮和页码区域的样式是否值得收口。",
                Datatype = "text",
                CTime = DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss")
            }
        };

        // The dialog is created by type name through reflection. It receives the notice array,
        // seen as a read-only list, and a sample broker account.
        var window = (Window)CreateInstanceByReflection(
            CompanyNoticeDialogTypeName,
            (IReadOnlyList<GalvaRia.CompositeControl.Trade.PostLogin.Internal.CompanyNotice>)notices,
            new GalvaRia.Model.BrokerAccount("PreviewBroker", 1, "666688"));

        // The reflected instance has already been cast to Window above, so it is returned in a
        // completed task without further work.
        return Task.FromResult(window);
    }

    /// <summary>
    /// Builds the counter-notice window from two Notice samples and a sample account. Unlike the
    /// company notice, it calls the constructor directly.
    /// </summary>
    private static Task<Window> CreateBrokerNoticeWindowAsync()
    {
        // As with company notices, two entries give the paging controls something to move between.
        var notices = new GalvaRia.CompositeControl.Trade.PostLogin.Internal.Notice[]
        {
            new()
            {
                // Dates use the compact yyyyMMdd form, today for the first notice and the previous
                // day for the second, so the date display shows two different values.
                NoticeDate = DateTime.Now.ToString("yyyyMMdd"),
                Content = "这是柜台公告的第一条内容，用来观察正文宽度、分页区与标题栏之间的关系。"
            },
            new()
            {
                NoticeDate = DateTime.Now.AddDays(-1).ToString("yyyyMMdd"),
                Content = "第二条公告主要用于验证翻页按钮和日期展示样式。"
            }
        };

        // The constructor takes the notice array and a BrokerAccount. The account number differs
        // from the other previews' samples but carries no meaning here.
        var window = new GalvaRia.CompositeControl.Trade.PostLogin.BrokerNoticeWindow(
            notices,
            new BrokerAccount("PreviewBroker", 2, "999001"));
        // Returned as a completed task to match the shared factory signature.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Builds the pre-login general settings dialog for a placeholder user id.
    /// </summary>
    private static Task<Window> CreateLoginGeneralSettingsWindowAsync()
    {
        // The only input is the user id string. Settings the dialog may read or write are keyed by
        // whatever this dialog does with that id.
        var window = new LoginGeneralSettingsDialog("preview-user");
        // Completed task only, with no asynchronous setup.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Builds the network proxy settings dialog with its parameterless constructor.
    /// </summary>
    private static Task<Window> CreateNetworkProxyWindowAsync()
    {
        // No sample data is injected, so the dialog shows whatever its own constructor sets up.
        var window = new NetworkProxySettingsDialog();
        // Completed task wrapper for the common factory shape.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Shows the global exception dialog by calling its public static ShowAsync through reflection,
    /// with a sample exception and a source label.
    /// </summary>
    private async Task ShowGlobalExceptionPreviewAsync()
    {
        // ResolveType maps the configured type name to a Type before the method lookup.
        var type = ResolveType(GlobalExceptionDialogTypeName);
        // Only public static members are searched. A missing or non-public ShowAsync throws
        // MissingMethodException naming the type, instead of failing later with a null reference.
        var method = type.GetMethod("ShowAsync", BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMethodException(type.FullName, "ShowAsync");
        // The static method is invoked with a null target. Any exception thrown inside it comes
        // back wrapped in TargetInvocationException. The pattern match handles a return value that
        // is not a Task, such as a void method's null, by simply not awaiting.
        if (method.Invoke(null, new object?[]
        {
            new InvalidOperationException("这是一个用于弹窗样式预览的异常样本。"),
            "DialogPreviewWindow"
        }) is Task task)
        {
            // Awaiting keeps this preview pending until the shown dialog's task completes.
            await task;
        }
    }

    /// <summary>
    /// Factory form of the global exception dialog. It passes the same sample exception and label
    /// as constructor arguments instead of calling ShowAsync.
    /// </summary>
    private static Task<Window> CreateGlobalExceptionWindowAsync()
    {
        // The arguments must match a constructor of the reflected type in order: exception first,
        // then the source label.
        return Task.FromResult<Window>((Window)CreateInstanceByReflection(
            GlobalExceptionDialogTypeName,
            new InvalidOperationException("这是一个用于弹窗样式预览的异常样本。"),
            "DialogPreviewWindow"));
    }

    /// <summary>
    /// Builds the rename dialog with a starting name and a duplicate check.
    /// </summary>
    private static Task<Window> CreateDiyRenameWindowAsync()
    {
        // The predicate flags exactly one name, compared ordinally and ignoring case, as already
        // taken. Typing that name in the preview brings up the duplicate-name state.
        var window = new DiyPageRenameDialog(
            "我的页面",
            name => string.Equals(name, "重复页签", StringComparison.OrdinalIgnoreCase));
        // Completed task wrapper.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Builds the delete-template confirmation, which needs no arguments.
    /// </summary>
    private static Task<Window> CreateDiyDeleteTemplateWindowAsync()
    {
        // No template is passed, so the dialog shows only its own fixed content.
        var window = new DiyPageDeleteTemplateDialog();
        // Completed task wrapper.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Builds the save-template dialog with a suggested name and a conflict predicate.
    /// </summary>
    private static Task<Window> CreateDiySaveTemplateWindowAsync()
    {
        // Only the single literal name counts as a conflict, with ordinal case-insensitive
        // comparison. Any other name passes the check.
        var window = new DiyPageSaveTemplateDialog(
            "日内布局",
            name => string.Equals(name, "系统模板", StringComparison.OrdinalIgnoreCase));
        // Completed task wrapper.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Builds the permission downgrade dialog from a RightDown sample with an account and two
    /// downgrade pairs.
    /// </summary>
    private static Task<Window> CreateRightDownWindowAsync()
    {
        // Each dictionary entry maps an original permission to the level it falls to, giving the
        // dialog two rows to render.
        var window = new RightDownDialog(new GalvaRia.ServiceBase.RightDown
        {
            Account = "preview-account",
            RightDownMessage = new Dictionary<string, string>
            {
                ["中金所 Level 2"] = "Level 1",
                ["上期所五档盘口"] = "基础行情"
            }
        });
        // Completed task wrapper.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Builds the option rank filter window from the default config, not from any saved user
    /// settings.
    /// </summary>
    private static Task<Window> CreateOptionRankFilterWindowAsync()
    {
        // CreateDefault gives a fresh config instance for the window to edit.
        var window = new OptionRankFilterWindow(OptionRankFilterConfig.CreateDefault());
        // Completed task wrapper.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Builds the default-quantity settings window from default trade settings.
    /// </summary>
    private static Task<Window> CreateVarietyQtyWindowAsync()
    {
        // Because defaults are used, the preview starts from the same state a reset would produce,
        // not from stored preferences.
        var settings = GalvaRia.Business.TradeSettings.TradeDefaultQuantitySettings.CreateDefault();
        // The settings object is passed straight to the constructor.
        var window = new VarietyQtySettingsWindow(settings);
        // Completed task wrapper.
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Builds the close-today priority window from default settings. Unlike the previous factory,
    /// it creates the window by reflection.
    /// </summary>
    private static Task<Window> CreateCloseTodayWindowAsync()
    {
        // Default settings come from a direct call. Only the window type itself is resolved by
        // name.
        var settings = GalvaRia.Business.TradeSettings.CloseTodayPrioritySettings.CreateDefault();
        // The name string is assembly-qualified, with the type name first and then the assembly
        // after the comma. The settings object has to match a constructor parameter of that
        // window.
        return Task.FromResult<Window>((Window)CreateInstanceByReflection(
            "GalvaRia.CompositeControl.Settings.Trade.CloseTodaySettingsWindow, GalvaRia.CompositeControl",
            settings));
    }
}
