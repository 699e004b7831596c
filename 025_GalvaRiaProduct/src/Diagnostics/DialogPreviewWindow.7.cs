/*
 * Builds the two lists of dialog previews, one for modal dialogs and one for non-modal windows,
 * and supplies the factories and show actions those entries point to. Each entry pairs descriptive
 * text (a label, a source path, the dialog kind and when it appears) with a way to show the dialog
 * and a factory that returns a ready `Window`. Most factories build the real dialog with fixed
 * sample data and hand it back through `Task.FromResult`. Dialog types referenced only by name are
 * created or invoked through reflection. Entries whose show action uses `GalvaRiaDialogService` or
 * a static method open the dialog that way instead of owning a window the factory built.
 */
using System;
using System.Reflection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.ApplicationLifetimes;
using System.Collections.Generic;
using Avalonia.Controls.Primitives;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// Builds the modal catalog in a fixed order. Most entries pass the same factory twice: wrapped
    /// by `OpenOwnedDialog` as the show action and unwrapped as the last argument. Entries made by
    /// `CreateWidgetProviderEntry` or `CreateTradeWidgetProviderEntry` give method names as strings
    /// instead of delegates, so the compiler does not check those names.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildModalPreviewEntries()
    {
        // The two delete-drawing entries show through the dialog service, while their factories
        // build the confirm window by reflection with the identical title and message. This keeps
        // the shown dialog and the created window textually the same.
        return new List<PreviewEntry>
        {
            new("K线删除画线确认", "src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingFeatureUiCoordinator.cs", "GalvaRiaDialogService + GalvaRiaModalDialogWindow", "K线图画线工具点击“删除全部画线”时弹出", ShowCandleDeleteDrawingPreviewAsync, null, () => CreateDialogServiceConfirmWindowAsync("清空画线", "是否要删除当前图表所有画线？")),
            new("分时删除画线确认", "src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingFeatureUiCoordinator.cs", "GalvaRiaDialogService + GalvaRiaModalDialogWindow", "分时图画线工具点击“删除全部画线”时弹出", ShowTrendDeleteDrawingPreviewAsync, null, () => CreateDialogServiceConfirmWindowAsync("清空画线", "是否要删除当前图表所有画线？")),
            new("自定义页重命名", "src/GalvaRia.Workspace/DiyPage/Templates/DiyPageRenameDialog.cs", "GalvaRiaModalDialogWindow + 通用输入内容区", "用户重命名自定义页面或模板时弹出", OpenOwnedDialog(CreateDiyRenameWindowAsync), null, CreateDiyRenameWindowAsync),
            new("删除模板确认", "src/GalvaRia.Workspace/DiyPage/Templates/DiyPageDeleteTemplateDialog.cs", "GalvaRiaModalDialogWindow + ConfirmDanger", "删除自定义模板前二次确认时弹出", OpenOwnedDialog(CreateDiyDeleteTemplateWindowAsync), null, CreateDiyDeleteTemplateWindowAsync),
            new("保存模板", "src/GalvaRia.Workspace/DiyPage/Templates/DiyPageSaveTemplateDialog.cs", "GalvaRiaModalDialogWindow + 通用输入内容区", "将当前自定义页面保存为模板时弹出", OpenOwnedDialog(CreateDiySaveTemplateWindowAsync), null, CreateDiySaveTemplateWindowAsync),
            new("交易风险提示", "src/GalvaRia.CompositeControl/Trade/PostLogin/SettlementConfirmWindow.cs", "GalvaRiaModalDialogWindow + 复用结算单内容壳", "首次成功登录任意交易账户后全局只弹一次", OpenOwnedDialog(CreateTradeRiskDisclosureWindowAsync), null, CreateTradeRiskDisclosureWindowAsync),
            new("交易结算确认", "src/GalvaRia.CompositeControl/Trade/PostLogin/SettlementConfirmWindow.cs", "GalvaRiaModalDialogWindow + 通用结算内容区", "交易登录成功后发现结算单未确认时弹出", OpenOwnedDialog(CreateSettlementConfirmWindowAsync), null, CreateSettlementConfirmWindowAsync),
            new("结算退出确认", "src/GalvaRia.CompositeControl/Trade/PostLogin/SettlementConfirmWindow.cs", "GalvaRiaModalDialogWindow + ConfirmCancel", "用户在结算确认窗里点击取消/关闭并准备退出账户时弹出", OpenOwnedDialog(CreateSettlementExitConfirmWindowAsync), null, CreateSettlementExitConfirmWindowAsync),
            new("交易公司公告", "src/GalvaRia.CompositeControl/Trade/PostLogin/Internal/CompanyNoticeDialog.cs", "GalvaRiaModalDialogWindow + 公告内容区", "登录后命中期货公司公告时弹出", OpenOwnedDialog(CreateCompanyNoticeWindowAsync), null, CreateCompanyNoticeWindowAsync),
            new("交易柜台公告", "src/GalvaRia.CompositeControl/Trade/PostLogin/BrokerNoticeWindow.cs", "GalvaRiaModalDialogWindow + 公告内容区", "登录后命中柜台公告时弹出", OpenOwnedDialog(CreateBrokerNoticeWindowAsync), null, CreateBrokerNoticeWindowAsync),
            CreateWidgetProviderEntry("行情范围设置", "src/GalvaRia.Widgets/QuoteRangeList/QuoteRangeSettingsWindow.cs", "GalvaRiaModalDialogWindow + CalreVioModalDialogContent", "行情范围列表点击右上角设置时弹出", "ShowQuoteRangeSettingsPreviewAsync", "CreateQuoteRangeSettingsWindow"),
            CreateWidgetProviderEntry("底部指数设置", "src/GalvaRia.Widgets/BottomIndex/BottomIndexSettingsWindow.cs", "GalvaRiaModalDialogWindow + CalreVioModalDialogContent", "底部指数区域点击设置入口时弹出", "ShowBottomIndexSettingsPreviewAsync", "CreateBottomIndexSettingsWindow"),
            CreateWidgetProviderEntry("现货价格设置", "src/GalvaRia.Widgets/Chart/Controls/CandleCommoditySettings/CandleCommoditySettingsWindow.cs", "GalvaRiaModalDialogWindow + CalreVioModalDialogContent", "K 线现货价格指标切换基准地时弹出", "ShowCandleCommoditySettingsPreviewAsync", "CreateCandleCommoditySettingsWindow"),
            CreateWidgetProviderEntry("图表叠加品种", "src/GalvaRia.Widgets/Chart/Controls/SecurityOverlayDialog/SecurityOverlayDialog.cs", "GalvaRiaModalDialogWindow + CalreVioModalDialogContent", "图表添加/管理叠加品种时弹出", "ShowSecurityOverlayPreviewAsync", "CreateSecurityOverlayWindow"),
            CreateWidgetProviderEntry("合约列表字段设置", "src/GalvaRia.Widgets/FutureSecurityList/SecurityListFieldSettingsWindow.cs", "GalvaRiaModalDialogWindow + NoFooter", "左侧合约列表点击表头设置时弹出", "ShowSecurityListFieldSettingsPreviewAsync", "CreateSecurityListFieldSettingsWindow"),
            new("默认下单手数设置", "src/GalvaRia.CompositeControl/Settings/Trade/VarietyQtySettingsWindow.cs", "GalvaRiaModalDialogWindow + RestoreConfirm", "交易设置页点击“默认下单手数设置”时弹出", OpenOwnedDialog(CreateVarietyQtyWindowAsync), null, CreateVarietyQtyWindowAsync),
            new("优先平今品种设置", "src/GalvaRia.CompositeControl/Settings/Trade/CloseTodaySettingsWindow.cs", "GalvaRiaModalDialogWindow + RestoreConfirm", "交易设置页点击“优先平今品种设置”时弹出", OpenOwnedDialog(CreateCloseTodayWindowAsync), null, CreateCloseTodayWindowAsync),
            new("模拟交易账户设置", "src/GalvaRia.CompositeControl/Settings/Trade/SimulationAccountSettingsWindow.cs", "GalvaRiaModalDialogWindow + RestoreConfirm", "交易设置页点击“模拟交易账户设置”时弹出", OpenOwnedDialog(CreateSimulationAccountWindowAsync), null, CreateSimulationAccountWindowAsync),
            CreateWidgetProviderEntry("K线定位", "src/GalvaRia.Widgets/Chart/Controls/LocateCandleDialog/LocateCandleDialog.cs", "GalvaRiaModalDialogWindow + CancelConfirm", "图表中点击 K 线定位入口时弹出", "ShowLocateCandlePreviewAsync", "CreateLocateCandleWindow"),
            CreateTradeWidgetProviderEntry("下单确认", "src/GalvaRia.Trade.Widgets/ThreeKeyOrderWidget/OrderConfirmDialog.cs", "GalvaRiaModalDialogWindow + ConfirmOnly", "用户下单/撤单/反手等二次确认时弹出", "ShowOrderConfirmPreviewAsync", "CreateOrderConfirmWindow"),
            CreateWidgetProviderEntry("画线设置", "src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingSettingsDialog.cs", "GalvaRiaModalDialogWindow + RestoreCancelConfirm", "图表中选中画线并打开属性设置时弹出", "ShowDrawingSettingsPreviewAsync", "CreateDrawingSettingsWindow"),
            CreateWidgetProviderEntry("修改密码", "src/GalvaRia.CompositeControl/Trade/TradeLogin/ChangePasswordDialog.cs", "GalvaRiaModalDialogWindow + PrimaryOnly", "账户管理页中点击修改交易密码/资金密码时弹出", "ShowChangePasswordPreviewAsync", "CreateChangePasswordWindow"),
            new("降档提示", "src/GalvaRia.Product/RightDown/RightDownDialog.cs", "GalvaRiaModalDialogWindow + FooterText", "登录后命中权限降档/踢线提醒时弹出", OpenOwnedDialog(CreateRightDownWindowAsync), null, CreateRightDownWindowAsync),
            new("找回账号/密码提示", "src/GalvaRia.CompositeControl/Trade/TradeLogin/FuturesLoginWindow.cs", "GalvaRiaModalDialogWindow + PrimaryOnly", "交易登录链路点击“找回账号/密码”时弹出", ShowForgotContactModalPreviewAsync, null, CreateForgotContactWindowAsync),
            new("交易密码输入", "src/GalvaRia.CompositeControl/Trade/TradeLogin/TradePasswordLoginWindow.cs", "GalvaRiaModalDialogWindow + PrimaryOnly", "顶部账户切换或登录交易链路需要输入交易密码时弹出", OpenOwnedDialog(CreateTradePasswordWindowAsync), null, CreateTradePasswordWindowAsync),
            new("交易网关配置", "src/GalvaRia.CompositeControl/Trade/TradeLogin/TradeGatewayConfigWindow.cs", "GalvaRiaModalDialogWindow + SecondaryPrimary", "交易登录窗点击网关配置入口时弹出", OpenOwnedDialog(CreateTradeGatewayWindowAsync), null, CreateTradeGatewayWindowAsync),
            new("期货公司选择", "src/GalvaRia.CompositeControl/Trade/TradeLogin/FuturesCompanySelectWindow.cs", "GalvaRiaModalDialogWindow + NoFooter", "交易登录窗点击选择期货公司时弹出", OpenOwnedDialog(CreateFuturesCompanySelectWindowAsync), null, CreateFuturesCompanySelectWindowAsync)
        };
    }

    /// <summary>
    /// Builds the non-modal catalog. Delegate-based entries here wrap their factory with
    /// `OpenDetachedModeless` rather than `OpenOwnedDialog`. The remaining entries name their show
    /// and create methods as strings.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildNonModalPreviewEntries()
    {
        return new List<PreviewEntry>
        {
            new("交易登录窗（对照项）", "src/GalvaRia.CompositeControl/Trade/TradeLogin/FuturesLoginWindow.cs", "非模态 detached modeless，mac 左上角关闭按钮", "用户点击登录交易/添加账户时打开", OpenDetachedModeless(CreateFuturesLoginWindowAsync), null, CreateFuturesLoginWindowAsync),
            CreateWidgetProviderEntry("图表指标设置", "src/GalvaRia.Widgets/Chart/Controls/IndicatorSetting/IndicatorSettingWindow.cs", "非模态 detached modeless，和通用设置窗同类语义", "图表里编辑指标参数/线型时打开", "ShowIndicatorSettingPreviewAsync", "CreateIndicatorSettingWindow"),
            new("登录前全局设置", "src/GalvaRia.Product/LoginBox/settings/LoginGeneralSettingsDialog.cs", "非模态 detached modeless，mac 左上角关闭按钮", "登录页点击全局设置入口时打开", OpenDetachedModeless(CreateLoginGeneralSettingsWindowAsync), null, CreateLoginGeneralSettingsWindowAsync),
            new("网络代理设置", "src/GalvaRia.Product/LoginBox/settings/NetworkProxySettingsDialog.cs", "非模态 detached modeless，mac 左上角关闭按钮", "登录前网络代理设置入口单独打开时打开", OpenDetachedModeless(CreateNetworkProxyWindowAsync), null, CreateNetworkProxyWindowAsync),
            CreateTradeWidgetProviderEntry("银期转账", "src/GalvaRia.Trade.Widgets/AccountOverview/BankTransferWindow.cs", "非模态业务主窗，按 detached modeless 打开，mac 左上角关闭按钮", "账户总览点击银期转账快捷入口时打开", "ShowBankTransferPreviewAsync", "CreateBankTransferWindow"),
            CreateTradeWidgetProviderEntry("账户管理", "src/GalvaRia.Trade.Widgets/Account/AccountManagementWindow.cs", "非模态业务主窗，按 detached modeless 打开，mac 左上角关闭按钮", "账户总览点击账单查询及密码管理时打开", "ShowAccountManagementPreviewAsync", "CreateAccountManagementWindow"),
            CreateTradeWidgetProviderEntry("监控中心", "src/GalvaRia.Trade.Widgets/AccountOverview/CfmmcMonitorWindow.cs", "非模态业务主窗，按 detached modeless 打开，mac 左上角关闭按钮", "账户总览点击中国期货市场监控中心时打开", "ShowCfmmcMonitorPreviewAsync", "CreateCfmmcMonitorWindow"),
            new("内嵌浏览器壳", "src/GalvaRia.CompositeControl/WebView/GalvaRiaBrowserWindow.cs", "非模态业务窗，独立网页承载，mac 左上角关闭按钮", "业务需要独立网页承载窗时打开", OpenDetachedModeless(CreateBrowserWindowAsync), null, CreateBrowserWindowAsync)
        };
    }

    /// <summary>
    /// Builds a settlement confirmation around fixed multi-line sample text and a sample
    /// `BrokerAccount`. Nothing is awaited except an already completed task, so the method finishes
    /// synchronously.
    /// </summary>
    private static async Task<Window> CreateSettlementConfirmWindowAsync()
    {
        var window = new GalvaRia.CompositeControl.Trade.PostLogin.SettlementConfirmWindow("测试结算单内容\r\n\r\n1. 本预览仅用于比对标题栏、正文边距与按钮区的弹窗视觉。\r\n2. 你可以顺手验证取消、确认和二次退出确认的层级关系。", new BrokerAccount("PreviewBroker", 1, "888888"));
        // Every confirm request is answered with a completed `true`, so the preview's confirm path
        // never depends on a trading service.
        window.ConfirmRequestedAsync += () => Task.FromResult(true);
        // The empty handler makes the un-confirm path a no-op inside the preview.
        window.UnConfirmRequested += () => { };
        return await Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Awaits the real disclosure text, then reuses `SettlementConfirmWindow` through its overload
    /// that takes a title and a button caption. Any exception from `LoadTextAsync` propagates to
    /// the caller instead of producing a window.
    /// </summary>
    private static async Task<Window> CreateTradeRiskDisclosureWindowAsync()
    {
        var content = await GalvaRia.CompositeControl.Trade.PostLogin.TradeRiskDisclosureContent.LoadTextAsync();
        return new GalvaRia.CompositeControl.Trade.PostLogin.SettlementConfirmWindow(content, "交易风险提示", "我已知晓");
    }

    /// <summary>
    /// Finds the exit-confirm type by its full name in the assembly that holds
    /// `SettlementConfirmWindow`. It is built with its parameterless constructor; `nonPublic: true`
    /// allows that constructor to be non-public.
    /// </summary>
    private static Task<Window> CreateSettlementExitConfirmWindowAsync()
    {
        // `Assembly.GetType` returns null when the name does not resolve. That case becomes an
        // `InvalidOperationException` with a readable message rather than a null failure later.
        var windowType = typeof(GalvaRia.CompositeControl.Trade.PostLogin.SettlementConfirmWindow).Assembly.GetType("GalvaRia.CompositeControl.Trade.PostLogin.SettlementExitConfirmWindow")
                         ?? throw new InvalidOperationException("找不到 SettlementExitConfirmWindow 类型。");
        // The cast throws `InvalidCastException` if the resolved type is not a `Window`. A null
        // instance is reported the same way as a missing type.
        var window = (Window)(Activator.CreateInstance(windowType, nonPublic: true)
                              ?? throw new InvalidOperationException("无法创建 SettlementExitConfirmWindow。"));
        return Task.FromResult(window);
    }

    /// <summary>
    /// Shares its title, message and tone with `ShowTrendDeleteDrawingPreviewAsync`. Both route
    /// through `ShowDialogServiceConfirmPreviewAsync` so the two entries stay in step.
    /// </summary>
    private Task ShowCandleDeleteDrawingPreviewAsync()
    {
        return ShowDialogServiceConfirmPreviewAsync("清空画线", "是否要删除当前图表所有画线？");
    }

    private Task ShowTrendDeleteDrawingPreviewAsync()
    {
        return ShowDialogServiceConfirmPreviewAsync("清空画线", "是否要删除当前图表所有画线？");
    }

    /// <summary>
    /// Passes the title, the message and `GalvaRiaOverlayTone.Destructive` to the type named by
    /// `DialogServiceConfirmTypeName`. These are the same three values that
    /// `ShowDialogServiceConfirmPreviewAsync` gives the service, so argument order and types must
    /// fit one of that type's constructors.
    /// </summary>
    private static Task<Window> CreateDialogServiceConfirmWindowAsync(string title, string message)
    {
        return Task.FromResult<Window>((Window)CreateInstanceByReflection(
            DialogServiceConfirmTypeName,
            title,
            message,
            GalvaRiaOverlayTone.Destructive));
    }

    /// <summary>
    /// Uses this preview window as the owner and awaits the dialog. Whatever the user chooses is
    /// discarded, because only the visual result matters here.
    /// </summary>
    private async Task ShowDialogServiceConfirmPreviewAsync(string title, string message)
    {
        await GalvaRiaDialogService.ShowConfirmAsync(this, title, message, GalvaRiaOverlayTone.Destructive);
    }

    /// <summary>
    /// Supplies two notices so that paging has more than one page to show. They differ in
    /// `Datatype` (`html` versus `text`) and in timestamp, which is now and thirty minutes earlier.
    /// </summary>
    private static Task<Window> CreateCompanyNoticeWindowAsync()
    {
        var notices = new ReadOnlyCollection<GalvaRia.CompositeControl.Trade.PostLogin.Internal.CompanyNotice>(new[]
        {
            new GalvaRia.CompositeControl.Trade.PostLogin.Internal.CompanyNotice
            {
                // The ids are distinct, so the two notices never share an identity.
                Id = "preview-company-notice-1",
                Title = "风险提示与夜盘安排",
                Content = "这里放一段较长的公司公告正文，用来观察分页、正文排版和底部操作区的视觉表现。\r\n\r\n第二段正文用于模拟多段文本。",
                Datatype = "html",
                CTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            },
            new GalvaRia.CompositeControl.Trade.PostLogin.Internal.CompanyNotice
            {
                Id = "preview-company-notice-2",
                Title = "手续费调整说明",
                Content = "第二条公告用于验证左右翻页按钮和页码区域的样式是否值得收口。",
                Datatype = "text",
                CTime = DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss")
            }
        });

        // Created by reflection from `CompanyNoticeDialogTypeName`. The arguments are the notice
        // collection and a sample account, in that order, and they must match a constructor's
        // parameter list exactly in type.
        var window = (Window)CreateInstanceByReflection(
            CompanyNoticeDialogTypeName,
            notices,
            new BrokerAccount("PreviewBroker", 1, "666688"));
        return Task.FromResult(window);
    }

    /// <summary>
    /// Builds two counter notices dated today and the day before. Each date uses the eight-digit
    /// `yyyyMMdd` format, unlike the dashed timestamp used for company notices.
    /// </summary>
    private static Task<Window> CreateBrokerNoticeWindowAsync()
    {
        var notices = new ReadOnlyCollection<GalvaRia.CompositeControl.Trade.PostLogin.Internal.Notice>(new[]
        {
            new GalvaRia.CompositeControl.Trade.PostLogin.Internal.Notice
            {
                NoticeDate = DateTime.Now.ToString("yyyyMMdd"),
                Content = "这是柜台公告的第一条内容，用来观察正文宽度、分页区与标题栏之间的关系。"
            },
            new GalvaRia.CompositeControl.Trade.PostLogin.Internal.Notice
            {
                NoticeDate = DateTime.Now.AddDays(-1).ToString("yyyyMMdd"),
                Content = "第二条公告主要用于验证翻页按钮和日期展示样式。"
            }
        });

        // Constructs `BrokerNoticeWindow` directly rather than by reflection, with a sample
        // account whose numeric argument differs from the company-notice sample.
        return Task.FromResult<Window>(new GalvaRia.CompositeControl.Trade.PostLogin.BrokerNoticeWindow(
            notices,
            new BrokerAccount("PreviewBroker", 2, "999001")));
    }

    /// <summary>
    /// Passes a fixed user name as the settings dialog's only constructor argument.
    /// </summary>
    private static Task<Window> CreateLoginGeneralSettingsWindowAsync()
    {
        return Task.FromResult<Window>(new GalvaRia.Product.LoginBox.Settings.LoginGeneralSettingsDialog("preview-user"));
    }

    private static Task<Window> CreateNetworkProxyWindowAsync()
    {
        return Task.FromResult<Window>(new GalvaRia.Product.LoginBox.Settings.NetworkProxySettingsDialog());
    }

    /// <summary>
    /// Looks up the exception dialog type by `GlobalExceptionDialogTypeName` and requires a public
    /// static `ShowAsync`. If it is absent, a `MissingMethodException` names both the type and the
    /// method.
    /// </summary>
    private async Task ShowGlobalExceptionPreviewAsync()
    {
        var type = ResolveType(GlobalExceptionDialogTypeName);
        var method = type.GetMethod("ShowAsync", BindingFlags.Public | BindingFlags.Static)
                     ?? throw new MissingMethodException(type.FullName, "ShowAsync");
        // The argument array must match `ShowAsync`'s parameters in order: a sample exception,
        // then the source label. The result is awaited only when it is a `Task`; any other return
        // value is ignored. An exception thrown inside the method arrives wrapped in
        // `TargetInvocationException`.
        if (method.Invoke(null, new object[] { new InvalidOperationException("这是一个用于弹窗样式预览的异常样本。"), "DialogPreviewWindow" }) is Task task)
        {
            await task;
        }
    }

    /// <summary>
    /// Mirrors the arguments of `ShowGlobalExceptionPreviewAsync` but passes them to a constructor.
    /// This yields a window object instead of showing the dialog.
    /// </summary>
    private static Task<Window> CreateGlobalExceptionWindowAsync()
    {
        return Task.FromResult<Window>((Window)CreateInstanceByReflection(
            GlobalExceptionDialogTypeName,
            new InvalidOperationException("这是一个用于弹窗样式预览的异常样本。"),
            "DialogPreviewWindow"));
    }

    /// <summary>
    /// Starts from a sample page name with a duplicate check. The predicate returns true only for
    /// the one name given, using ordinal comparison that ignores case, so that name can be typed to
    /// reach the duplicate state.
    /// </summary>
    private static Task<Window> CreateDiyRenameWindowAsync()
    {
        return Task.FromResult<Window>(new GalvaRia.Product.DiyPage.DiyPageRenameDialog(
            "我的页面",
            name => string.Equals(name, "重复页签", StringComparison.OrdinalIgnoreCase)));
    }

    private static Task<Window> CreateDiyDeleteTemplateWindowAsync()
    {
        return Task.FromResult<Window>(new GalvaRia.Product.DiyPage.DiyPageDeleteTemplateDialog());
    }

    /// <summary>
    /// Same pattern as the rename factory: an initial template name plus a predicate that is true
    /// for exactly one reserved name, compared ordinally and ignoring case.
    /// </summary>
    private static Task<Window> CreateDiySaveTemplateWindowAsync()
    {
        return Task.FromResult<Window>(new GalvaRia.Product.DiyPage.DiyPageSaveTemplateDialog(
            "日内布局",
            name => string.Equals(name, "系统模板", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Fills a sample payload whose dictionary maps two entitlement labels to the level each falls
    /// back to. This gives the dialog more than one row to render.
    /// </summary>
    private static Task<Window> CreateRightDownWindowAsync()
    {
        var payload = new GalvaRia.ServiceBase.RightDown
        {
            Account = "preview-account",
            RightDownMessage = new Dictionary<string, string>
            {
                ["中金所 Level 2"] = "Level 1",
                ["上期所五档盘口"] = "基础行情"
            }
        };
        return Task.FromResult<Window>(new GalvaRia.CompositeControl.Notifications.RightDownDialog(payload));
    }

    /// <summary>
    /// Uses the business layer's default quantity settings, so the dialog opens in its default
    /// state.
    /// </summary>
    private static Task<Window> CreateVarietyQtyWindowAsync()
    {
        return Task.FromResult<Window>(new GalvaRia.CompositeControl.Settings.Trade.VarietyQtySettingsWindow(
            GalvaRia.Business.TradeSettings.TradeDefaultQuantitySettings.CreateDefault()));
    }

    /// <summary>
    /// The type is named with an assembly-qualified string (`Type, Assembly`), so it resolves from
    /// the named assembly. The default close-today settings are its only constructor argument.
    /// </summary>
    private static Task<Window> CreateCloseTodayWindowAsync()
    {
        return Task.FromResult<Window>((Window)CreateInstanceByReflection(
            "GalvaRia.CompositeControl.Settings.Trade.CloseTodaySettingsWindow, GalvaRia.CompositeControl",
            GalvaRia.Business.TradeSettings.CloseTodayPrioritySettings.CreateDefault()));
    }

    /// <summary>
    /// Whatever `ResolveTradePreviewAccount` returns is passed as the sole constructor argument.
    /// The reflected constructor must accept that value's type.
    /// </summary>
    private static Task<Window> CreateSimulationAccountWindowAsync()
    {
        var account = ResolveTradePreviewAccount();
        return Task.FromResult<Window>((Window)CreateInstanceByReflection(
            "GalvaRia.CompositeControl.Settings.Trade.SimulationAccountSettingsWindow, GalvaRia.CompositeControl",
            account));
    }

    /// <summary>
    /// Invokes the static `ShowForgotContactDialogAsync` on the login window type, named with an
    /// assembly-qualified string. The arguments are this window as owner and a sample contact
    /// message, in the order the method expects.
    /// </summary>
    private Task ShowForgotContactModalPreviewAsync()
    {
        return InvokeInternalStaticTaskAsync(
            "GalvaRia.CompositeControl.TradeLogin.FuturesLoginWindow, GalvaRia.CompositeControl",
            "ShowForgotContactDialogAsync",
            this,
            "找回交易账号或密码，请联系预览期货客服：400-000-1234。");
    }
}
