/*
 * Builds the windows and preview entries that the dialog preview lists and captures. Most targets
 * are created through reflection from type names, so this code needs no compile-time reference to
 * the internal or plugin types involved. Each preview entry pairs an open action with a
 * capture-window factory. Widget entries look up public static methods by name on a preview type
 * from a plugin assembly. A loaded copy of that assembly is reused, and otherwise it is loaded
 * from the base directory or by name. A missing type, method or constructor, or a factory that
 * returns null or a non-window, raises an exception. Made-up company data with loopback trade
 * addresses feeds the trade-login dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRia.UI.GalvaRiaWindow
{
    /// <summary>
    /// The dialog factory is a non-public static method, so it is found with NonPublic|Static
    /// binding and invoked with one message string. A missing method raises MissingMethodException,
    /// and a null result raises InvalidOperationException.
    /// </summary>
    private static Task<Window> CreateForgotContactWindowAsync()
    {
        var type = ResolveType("GalvaRia.CompositeControl.TradeLogin.FuturesLoginWindow, GalvaRia.CompositeControl");
        var method = type.GetMethod("CreateForgotContactDialog", BindingFlags.NonPublic | BindingFlags.Static);
        if (method is null) throw new MissingMethodException(type.FullName, "CreateForgotContactDialog");
        // The cast to Window throws InvalidCastException if the factory returns any other object
        // type.
        return Task.FromResult((Window)(method.Invoke(null, ["找回交易账号或密码，请联系预览期货客服：400-000-1234。"])
            ?? throw new InvalidOperationException("CreateForgotContactDialog 返回了空值。")));
    }

    /// <summary>
    /// BuildPreviewCompany always creates exactly one counter, so index 0 exists. The window gets
    /// that counter plus a fixed account string and a title that combines company name and account.
    /// </summary>
    private static Task<Window> CreateTradePasswordWindowAsync()
    {
        var company = BuildPreviewCompany();
        var counter = company.CounterList[0];
        return Task.FromResult((Window)new GalvaRia.CompositeControl.TradeLogin.TradePasswordLoginWindow(company, counter, "888888", "预览期货 - 888888"));
    }

    private static Task<Window> CreateTradeGatewayWindowAsync()
    {
        // A fresh preview company is built here, so the first counter's first API entry is the one
        // with ApiID 11.
        var counter = BuildPreviewCompany().CounterList[0];
        return Task.FromResult((Window)new GalvaRia.CompositeControl.TradeLogin.TradeGatewayConfigWindow(counter, counter.ApiInfos[0]));
    }

    private static Task<Window> CreateFuturesCompanySelectWindowAsync()
    {
        // The shared static CompanyCollection.Companies is assigned before the window is
        // constructed. It holds two companies, each with one TCP counter. The list is not restored
        // after the window closes.
        GalvaRia.ServiceBase.Instruments.CompanyCollection.Companies = [
            BuildPreviewCompany(),
            new Company
            {
                CompanyID = "PreviewB", CompanyName = "北方期货", Category = "B",
                CounterList =
                [
                    new Counter
                    {
                        CounterID = 2, CounterName = "主席", CounterType = CounterType.Tcp,
                        ApiInfos = [new ApiInfo { ApiID = 21, ApiName = "北京电信", TradeIP = "127.0.0.21", DisplayIP = "北京电信" }]
                    }
                ]
            }
        ];
        return Task.FromResult((Window)new GalvaRia.CompositeControl.TradeLogin.FuturesCompanySelectWindow());
    }

    private static Task<Window> CreateBrowserWindowAsync()
    {
        // The width of 800 equals minWidth, so the preview opens at its minimum width. The height
        // of 700 leaves 60 pixels above the 640 minimum.
        var options = new GalvaRia.CompositeControl.GalvaRiaBrowserOptions(
            initialUrl: "https://www.example.com",
            title: "浏览器壳预览",
            identityKey: "DialogPreview",
            windowId: "Preview",
            width: 800,
            height: 700,
            minWidth: 800,
            minHeight: 640,
            surfaceStyle: GalvaRia.CompositeControl.GalvaRiaBrowserSurfaceStyle.Plain,
            skinMode: GalvaRia.CompositeControl.GalvaRiaDiscoverySkinMode.NativeWindow,
            bridgeMode: GalvaRia.CompositeControl.GalvaRiaWebBridgeMode.Hybrid,
            compatibilityNavigationEnabled: true);
        // The browser window type is resolved from BrowserWindowTypeName. Its constructor is
        // chosen by parameter count, so the single options object selects the first one-parameter
        // constructor.
        return Task.FromResult((Window)CreateInstanceByReflection(BrowserWindowTypeName, options));
    }

    private static Company BuildPreviewCompany() => new()
    {
        CompanyID = "PreviewA", CompanyName = "预览期货", Category = "Y",
        CounterList =
        [
            new Counter
            {
                CounterID = 1, CounterName = "主交易柜台", CounterType = CounterType.Tcp,
                ApiInfos =
                [
                    new ApiInfo { ApiID = 11, ApiName = "上海电信", TradeIP = "127.0.0.11", DisplayIP = "上海电信" },
                    new ApiInfo { ApiID = 12, ApiName = "杭州联通", TradeIP = "127.0.0.12", DisplayIP = "杭州联通" },
                    new ApiInfo { ApiID = 13, ApiName = "深圳移动", TradeIP = "127.0.0.13", DisplayIP = "深圳移动" }
                ]
            }
        ]
    };

    /// <summary>
    /// The open action calls showMethodName on the Widgets preview type, passing this window. The
    /// capture factory calls createMethodName with no arguments. Both resolve the type only when
    /// invoked, so a missing plugin fails when an entry is used, not when the list is built.
    /// </summary>
    private PreviewEntry CreateWidgetProviderEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        string showMethodName,
        string createMethodName) =>
        new(business, filePath, currentState, triggerScenario,
            () => InvokeWidgetPreviewAsync(showMethodName),
            CreateCaptureWindowAsync: () => InvokeProviderWindowFactoryAsync(ResolveWidgetsPreviewType(), createMethodName));

    /// <summary>
    /// Same shape as CreateWidgetProviderEntry, but both the show and create methods are looked up
    /// on the Trade.Widgets preview type.
    /// </summary>
    private PreviewEntry CreateTradeWidgetProviderEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        string showMethodName,
        string createMethodName) =>
        new(business, filePath, currentState, triggerScenario,
            () => InvokeTradeWidgetPreviewAsync(showMethodName),
            CreateCaptureWindowAsync: () => InvokeProviderWindowFactoryAsync(ResolveTradeWidgetsPreviewType(), createMethodName));

    private async Task InvokeWidgetPreviewAsync(string methodName)
    {
        await InvokePreviewAsync(ResolveWidgetsPreviewType(), methodName);
    }

    private async Task InvokeTradeWidgetPreviewAsync(string methodName)
    {
        await InvokePreviewAsync(ResolveTradeWidgetsPreviewType(), methodName);
    }

    /// <summary>
    /// Looks for a public static parameterless factory on the Trade.Widgets preview type. The
    /// result is returned as object because the account type is known only to that assembly. A null
    /// result raises InvalidOperationException.
    /// </summary>
    private static object ResolveTradePreviewAccount()
    {
        var type = ResolveTradeWidgetsPreviewType();
        var method = type.GetMethod("CreatePreviewTradeAccount", BindingFlags.Public | BindingFlags.Static);
        if (method is null) throw new MissingMethodException(type.FullName, "CreatePreviewTradeAccount");
        return method.Invoke(null, null) ?? throw new InvalidOperationException("Trade.Widgets 预览账户工厂返回了空值。");
    }

    private async Task InvokePreviewAsync(Type previewType, string methodName)
    {
        // Only public static methods qualify; the method receives this window as its single
        // argument.
        var method = previewType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
        if (method is null) throw new MissingMethodException(previewType.FullName, methodName);
        // A returned Task is awaited so exceptions and completion propagate to the caller. A void
        // method, or any other return value, finishes right after Invoke.
        if (method.Invoke(null, [this]) is Task task)
            await task;
    }

    /// <summary>
    /// The factory is invoked with no arguments. It must return a Window, or a value typed exactly
    /// as Task&lt;Window&gt;, because Task&lt;T&gt; is not covariant. A Task of a Window subclass
    /// would fall through to the throw arm.
    /// </summary>
    private static async Task<Window> InvokeProviderWindowFactoryAsync(Type providerType, string methodName)
    {
        var method = providerType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
        if (method is null) throw new MissingMethodException(providerType.FullName, methodName);
        return method.Invoke(null, []) switch
        {
            Task<Window> task => await task,
            Window window => window,
            _ => throw new InvalidOperationException($"{providerType.FullName}.{methodName} 没有返回 Window。")
        };
    }

    private static Type ResolveWidgetsPreviewType()
    {
        var assembly = ResolvePluginAssembly(WidgetsAssemblyName, WidgetsAssemblyFileName);
        // With throwOnError false, a missing type gives null, which is then turned into an
        // exception naming the expected type.
        return assembly.GetType(WidgetsPreviewTypeName, throwOnError: false)
            ?? throw new InvalidOperationException($"找不到 Widgets 预览类型：{WidgetsPreviewTypeName}");
    }

    private static Type ResolveTradeWidgetsPreviewType()
    {
        var assembly = ResolvePluginAssembly(TradeWidgetsAssemblyName, TradeWidgetsAssemblyFileName);
        return assembly.GetType(TradeWidgetsPreviewTypeName, throwOnError: false)
            ?? throw new InvalidOperationException($"找不到 Trade.Widgets 预览类型：{TradeWidgetsPreviewTypeName}");
    }

    /// <summary>
    /// Resolves the type from its assembly-qualified name and invokes the first constructor, public
    /// or not, whose parameter count equals args.Length. Argument types are not compared during
    /// selection, so ctor.Invoke rejects mismatched arguments at call time.
    /// </summary>
    private static object CreateInstanceByReflection(string assemblyQualifiedTypeName, params object[] args)
    {
        var type = ResolveType(assemblyQualifiedTypeName);
        var ctor = type
            .GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            .FirstOrDefault(candidate => candidate.GetParameters().Length == args.Length);

        if (ctor is null)
        {
            throw new MissingMethodException(type.FullName, ".ctor");
        }

        return ctor.Invoke(args);
    }

    /// <summary>
    /// Like CreateInstanceByReflection, but the type name is looked up only in the Widgets plugin
    /// assembly. With throwOnError true, GetType itself throws when the type is missing.
    /// </summary>
    private static object CreateWidgetAssemblyInstanceByReflection(string typeName, params object[] args)
    {
        var assembly = ResolvePluginAssembly(WidgetsAssemblyName, WidgetsAssemblyFileName);
        var type = assembly.GetType(typeName, throwOnError: true)
            ?? throw new InvalidOperationException($"找不到 Widgets 类型：{typeName}");
        var ctor = type
            .GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            .FirstOrDefault(candidate => candidate.GetParameters().Length == args.Length);
        if (ctor is null) throw new MissingMethodException(type.FullName, ".ctor");
        return ctor.Invoke(args);
    }

    /// <summary>
    /// Public and non-public static methods both qualify. The return value must be a Task; a void
    /// method or any other result raises InvalidOperationException instead of returning.
    /// </summary>
    private static Task InvokeInternalStaticTaskAsync(string assemblyQualifiedTypeName, string methodName, params object?[] args)
    {
        var type = ResolveType(assemblyQualifiedTypeName);
        var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (method is null) throw new MissingMethodException(type.FullName, methodName);
        return method.Invoke(null, args) as Task
            ?? throw new InvalidOperationException($"{type.FullName}.{methodName} 没有返回 Task。");
    }

    private static Type ResolveType(string assemblyQualifiedTypeName)
    {
        // Type.GetType loads the named assembly as needed. A null result, for example from an
        // unknown type or assembly, becomes an InvalidOperationException that includes the name.
        var type = Type.GetType(assemblyQualifiedTypeName, throwOnError: false);
        return type ?? throw new InvalidOperationException($"无法解析类型：{assemblyQualifiedTypeName}");
    }

    private static Assembly ResolvePluginAssembly(string assemblyName, string assemblyFileName)
    {
        // Matches loaded assemblies by simple name with an ordinal, case-sensitive comparison.
        // This way an assembly the host already loaded is reused rather than loaded a second time
        // from a path.
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, assemblyName, StringComparison.Ordinal));
        if (loaded is not null)
        {
            return loaded;
        }

        // Prefers the file next to the application via LoadFrom. Otherwise it falls back to
        // Assembly.Load by name, which throws if the runtime cannot find the assembly.
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, assemblyFileName);
        return System.IO.File.Exists(path)
            ? Assembly.LoadFrom(path)
            : Assembly.Load(assemblyName);
    }

    /// <summary>
    /// Each entry records a business label, a source path, a description of the empty state and how
    /// to trigger it. The first three use plugin provider methods. The add-stock entry wraps its
    /// factory in OpenOwnedDialog and reuses the same factory for capture. The rest show a generic
    /// window around an empty-state panel with the given text.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildEmptyStatePreviewEntries() =>
    [
        CreateWidgetProviderEntry("便签", "src/GalvaRia.Widgets/Chart/Controls/Note/NoteWindow.cs", "GalvaRiaEmptyStatePanel 嵌入 NoteWindow 主体", "便签窗口无任何便签记录时显示",
            "ShowNoteWindowEmptyPreviewAsync", "CreateNoteWindowEmptyWindow"),
        CreateWidgetProviderEntry("历史分时", "src/GalvaRia.Widgets/Chart/Controls/HistoryTrend/HistoryTrendWindow.cs", "GalvaRiaEmptyStatePanel 嵌入 HistoryTrendWindow 主体", "所选日期无分时数据时显示",
            "ShowHistoryTrendEmptyPreviewAsync", "CreateHistoryTrendEmptyWindow"),
        CreateWidgetProviderEntry("指标选择器", "src/GalvaRia.Widgets/Chart/Controls/IndicatorSelectorDrawer/IndicatorSelectorDrawer.cs", "GalvaRiaEmptyStatePanel 嵌入搜索结果区", "打开后在输入框输入不存在的词即可触发",
            "ShowIndicatorSelectorEmptyPreviewAsync", "CreateIndicatorSelectorEmptyWindow"),
        new("添加自选（全市场）", "src/GalvaRia.Widgets.Component/WatchList/AddStockToWatchListWindow.cs", "GalvaRiaEmptyStatePanel 嵌入搜索结果区", "未输入关键字时的初始空白状态",
            OpenOwnedDialog(CreateAddStockStockEmptyWindowAsync), CreateCaptureWindowAsync: CreateAddStockStockEmptyWindowAsync),
        CreateEmptyStatePanelEntry("相关合约", "src/GalvaRia.Widgets/SecurityPaintGrid/RelatedContractGridWidget.cs", "GalvaRiaEmptyStatePanel 替换网格主体", "当前品种无对应相关合约时显示", "相关合约（空状态）", "当前品种无对应合约"),
        CreateEmptyStatePanelEntry("外盘合约", "src/GalvaRia.Widgets/SecurityPaintGrid/OverseasContractGridWidget.cs", "GalvaRiaEmptyStatePanel 替换网格主体", "当前品种无外盘对应合约时显示", "外盘合约（空状态）", "当前品种无对应外盘合约"),
        CreateEmptyStatePanelEntry("期权T型表", "src/GalvaRia.Widgets/OptionT/OptionTBoard.cs", "GalvaRiaEmptyStatePanel 替换表格主体", "期权链无可显示合约时显示", "期权T型表（空状态）", "暂无可显示的合约"),
        CreateEmptyStatePanelEntry("价量统计", "src/GalvaRia.Widgets/PriceVolumeStatistics/PriceVolumeStatisticsWidget.cs", "GalvaRiaEmptyStatePanel 替换统计表主体", "当前品种无价量统计数据时显示", "价量统计（空状态）", "暂无价量统计"),
        CreateEmptyStatePanelEntry("页面模板", "src/GalvaRia.Workspace/DiyPage/Templates/DiyPageTemplateSelectorView.cs", "GalvaRiaEmptyStatePanel 嵌入模板卡片区", "分类下无已保存模板时显示", "页面模板（空状态）", "暂无已保存模板"),
        CreateEmptyStatePanelEntry("平今品种设置", "src/GalvaRia.CompositeControl/Settings/Trade/CloseTodaySettingsPanel.cs", "GalvaRiaEmptyStatePanel 替换品种表格", "未登录行情、品种列表为空时显示", "平今品种（空状态）", "暂无品种数据，请先登录行情"),
        CreateEmptyStatePanelEntry("品种手数设置", "src/GalvaRia.CompositeControl/Settings/Trade/VarietyQtySettingsWindow.cs", "GalvaRiaEmptyStatePanel 替换品种表格", "未登录行情、品种列表为空时显示", "品种手数（空状态）", "暂无品种数据，请先登录行情。"),
        CreateEmptyStatePanelEntry("交易所列表", "src/GalvaRia.CompositeControl/Settings/Trade/VarietyQtySettingsWindow.cs", "GalvaRiaEmptyStatePanel 替换交易所侧边栏", "未登录行情、无可用交易所时显示", "交易所列表（空状态）", "暂无交易所"),
        CreateEmptyStatePanelEntry("设置项列表", "src/GalvaRia.CompositeControl/Settings/Shell/SettingsShellContent.cs", "GalvaRiaEmptyStatePanel 替换设置列表", "设置搜索词无匹配项时显示", "设置项（空状态）", "暂无设置项")
    ];

    /// <summary>
    /// The open and capture lambdas build identical 720x420 windows (minimum 520x320)
    /// independently, so every open or capture gets its own window instance. Only the open path
    /// goes through OpenDetachedModeless.
    /// </summary>
    private PreviewEntry CreateEmptyStatePanelEntry(string business, string filePath, string currentState, string triggerScenario, string windowTitle, string emptyText) =>
        new(business, filePath, currentState, triggerScenario, OpenDetachedModeless(() =>
        {
            GalvaRiaWindow window = new()
            {
                Title = windowTitle,
                Width = 720,
                Height = 420,
                MinWidth = 520,
                MinHeight = 320
            };
            // The 16-pixel margin keeps the empty-state panel off the window edges; the grid has a
            // single child and no row or column definitions.
            window.SetContent(new Grid
            {
                Margin = new Thickness(16),
                Children = { new GalvaRiaEmptyStatePanel { EmptyText = emptyText } }
            });
            return Task.FromResult<Window>(window);
        }), CreateCaptureWindowAsync: () =>
        {
            GalvaRiaWindow window = new()
            {
                Title = windowTitle,
                Width = 720,
                Height = 420,
                MinWidth = 520,
                MinHeight = 320
            };
            window.SetContent(new Grid
            {
                Margin = new Thickness(16),
                Children = { new GalvaRiaEmptyStatePanel { EmptyText = emptyText } }
            });
            return Task.FromResult<Window>(window);
        });

    private static Task<Window> CreateAddStockStockEmptyWindowAsync() =>
        Task.FromResult<Window>(CreateAddStockWindow((GalvaRia.Business.SecurityGrid.Definitions.board_type)36));

    private static Window CreateAddStockWindow(GalvaRia.Business.SecurityGrid.Definitions.board_type boardType)
    {
        // throwOnError true makes GetType throw for a missing type, so the null-forgiving operator
        // only suppresses the compiler warning.
        var type = ResolvePluginAssembly("GalvaRia.Widgets.Component", "GalvaRia.Widgets.Component.dll")
            .GetType("GalvaRia.Widgets.Component.WatchList.AddStockToWatchListWindow", throwOnError: true)!;
        // First throws InvalidOperationException when no two-parameter constructor exists. The
        // chosen constructor receives the board type and an empty string.
        var ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            .First(c => c.GetParameters().Length == 2);
        return (Window)ctor.Invoke([boardType, ""]);
    }

    /// <summary>
    /// Six columns: fixed widths of 64, 140, 300 and 220, a star column taking the remaining width,
    /// then 104. With 12-pixel spacing, the fixed parts total 828 plus 60 of gaps. Header and value
    /// cells target these columns by index 0 to 5.
    /// </summary>
    private static Grid CreateRowGrid() => new()
    {
        ColumnDefinitions = new ColumnDefinitions("64,140,300,220,*,104"),
        ColumnSpacing = 12,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Header cells use the smaller font and the secondary text brush. Grid.SetColumn sets the
    /// attached property that places the cell once it is added to a row grid.
    /// </summary>
    private static Control CreateHeaderCell(string text, int column)
    {
        var tb = new GalvaRia.UI.FxTextBlock { Text = text };
        tb.SetFontSizeKey(GalvaRia.UI.FontKeys.Smaller);
        tb.SetForegroundKey("Brush.TextSecondary");
        Grid.SetColumn(tb, column);
        return tb;
    }

    private static Control CreateValueCell(string text, int column, string foregroundKey)
    {
        // Wrapping lets long values in the fixed-width columns grow the row height instead of
        // being clipped.
        var tb = new GalvaRia.UI.FxTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        tb.SetFontSizeKey(GalvaRia.UI.FontKeys.Normal);
        tb.SetForegroundKey(foregroundKey);
        Grid.SetColumn(tb, column);
        return tb;
    }

    private void RefreshPreviewContent()
    {
        // Invalidating measure first and then calling UpdateLayout runs the layout pass
        // synchronously, so changed content is measured and arranged before this method returns
        // rather than on a later layout pass.
        InvalidateMeasure();
        UpdateLayout();
    }

    private sealed partial record PreviewEntry(
        string Business,
        string FilePath,
        string CurrentState,
        string TriggerScenario,
        Func<Task> OpenAsync,
        Func<Control?>? CaptureContent = null,
        Func<Task<Window>?>? CreateCaptureWindowAsync = null,
        string? CoveredWidgetKey = null);
}
