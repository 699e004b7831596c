/*
 * Builds the windows and preview entries that the diagnostics preview window shows, mostly by
 * finding types and methods through reflection, either in assemblies that are already loaded or in
 * plugin assemblies next to the application. A PreviewEntry pairs descriptive text with two
 * delegates: one opens the dialog for interaction, and the other returns a Window for capture.
 * Widget entries resolve the plugin preview type inside those delegates, so a plugin assembly is
 * located only when an entry is actually used. The trade login windows are built from a fixed
 * company snapshot made by BuildPreviewCompany. The company select preview overwrites the shared
 * static CompanyCollection.Companies before it creates its window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.CompositeControl.Settings.Trade;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using CompanyWidget = GalvaRia.ServiceBase.Instruments.Company;
using GalvaRia.Util;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// The account object comes from the Trade.Widgets preview factory. The settings window is then
    /// built through CreateInstanceByReflection, which selects the first constructor with exactly
    /// one parameter. The result is already complete, so it is wrapped in Task.FromResult.
    /// </summary>
    private static Task<Window> CreateSimulationAccountWindowAsync()
    {
        var account = ResolveTradePreviewAccount();
        return Task.FromResult<Window>((Window)CreateInstanceByReflection(
            "GalvaRia.CompositeControl.Settings.Trade.SimulationAccountSettingsWindow, GalvaRia.CompositeControl",
            account));
    }

    /// <summary>
    /// Passes this window and a fixed message to a static method found by reflection.
    /// InvokeInternalStaticTaskAsync throws if that method does not return a Task, so a fault
    /// inside the dialog reaches the caller's await.
    /// </summary>
    private Task ShowForgotContactModalPreviewAsync()
    {
        return InvokeInternalStaticTaskAsync(
            "GalvaRia.CompositeControl.TradeLogin.FuturesLoginWindow, GalvaRia.CompositeControl",
            "ShowForgotContactDialogAsync",
            this,
            "找回交易账号或密码，请联系预览期货客服：400-000-1234。");
    }

    /// <summary>
    /// The factory is looked up with NonPublic | Static only. A public method of the same name
    /// would not be found and would raise MissingMethodException, and a null return is turned into
    /// InvalidOperationException.
    /// </summary>
    private static Task<Window> CreateForgotContactWindowAsync()
    {
        var type = ResolveType("GalvaRia.CompositeControl.TradeLogin.FuturesLoginWindow, GalvaRia.CompositeControl");
        var method = type.GetMethod("CreateForgotContactDialog", BindingFlags.Static | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(type.FullName, "CreateForgotContactDialog");
        var window = method.Invoke(null, new object?[] { "找回交易账号或密码，请联系预览期货客服：400-000-1234。" })
            ?? throw new InvalidOperationException("CreateForgotContactDialog 返回了空值。");

        return Task.FromResult<Window>((Window)window);
    }

    /// <summary>
    /// BuildPreviewCompany always returns exactly one counter, so index 0 is always present. The
    /// fixed strings fill the window's remaining constructor arguments.
    /// </summary>
    private static Task<Window> CreateTradePasswordWindowAsync()
    {
        var company = BuildPreviewCompany();
        var counter = company.CounterList![0];
        var window = new TradePasswordLoginWindow(company, counter, "888888", "预览期货 - 888888");
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Takes counter 1 and its first ApiInfo, which is ApiID 11. The third constructor argument is
    /// null.
    /// </summary>
    private static Task<Window> CreateTradeGatewayWindowAsync()
    {
        var company = BuildPreviewCompany();
        var counter = company.CounterList![0];
        var apiInfo = counter.ApiInfos![0];
        var window = new TradeGatewayConfigWindow(counter, apiInfo, null);
        return Task.FromResult<Window>(window);
    }

    private static Task<Window> CreateFuturesCompanySelectWindowAsync()
    {
        // 使用固定预览快照；绝不调用 TriggerOpenAsync / RequestQuotesAsync，
        // 避免转圈 / 轮询进度条 / 网络请求。
        CompanyCollection.Companies = new List<ICompany>
        {
            BuildPreviewCompany(),
            new CompanyWidget
            {
                CompanyID = "PreviewB",
                CompanyName = "北方期货",
                Category = "B",
                CounterList = new List<Counter>
                {
                    new()
                    {
                        // Company B uses CounterID 2 and ApiID 21, so its IDs do not collide with
                        // company A, which uses 1 and 11 to 13.
                        CounterID = 2,
                        CounterName = "主席",
                        CounterType = CounterType.CTP,
                        ApiInfos = new List<ApiInfo>
                        {
                            new()
                            {
                                ApiID = 21,
                                ApiName = "北京电信",
                                TradeIP = "127.0.0.21",
                                DisplayIP = "北京电信"
                            }
                        }
                    }
                }
            }
        };

        // The window is created only after the static company list has been replaced, so it reads
        // the two preview companies. That list stays in place after the preview closes, and every
        // call builds a new one.
        return Task.FromResult<Window>(new FuturesCompanySelectWindow());
    }

    /// <summary>
    /// Every argument except the last is positional, so their order must follow the
    /// GalvaRiaBrowserOptions constructor exactly. Only the chrome style is passed by name.
    /// </summary>
    private static Task<Window> CreateBrowserWindowAsync()
    {
        var options = new GalvaRiaBrowserOptions(
            "https://www.example.com",
            "浏览器壳预览",
            "DialogPreview",
            "Preview",
            800d,
            700d,
            800d,
            640d,
            GalvaRiaBrowserSurfaceStyle.Default,
            GalvaRiaDiscoverySkinMode.Auto,
            GalvaRiaWebBridgeMode.None,
            true,
            true,
            null,
            null,
            false,
            null,
            WindowChromeStyle: GalvaRiaBrowserWindowChromeStyle.Standard);
        // BrowserWindowTypeName goes through ResolveType, which calls Type.GetType, so the name
        // must be resolvable that way. CreateInstanceByReflection needs a constructor that takes a
        // single options argument.
        var window = CreateInstanceByReflection(BrowserWindowTypeName, options);
        return Task.FromResult<Window>((Window)window);
    }

    /// <summary>
    /// Returns a new instance on every call, so callers can change it without affecting each other.
    /// It has one CTP counter with three ApiInfo entries (IDs 11, 12 and 13), and each one points
    /// at a loopback address.
    /// </summary>
    private static CompanyWidget BuildPreviewCompany()
    {
        return new CompanyWidget
        {
            CompanyID = "PreviewA",
            CompanyName = "预览期货",
            Category = "Y",
            CounterList = new List<Counter>
            {
                new()
                {
                    CounterID = 1,
                    CounterName = "主交易柜台",
                    CounterType = CounterType.CTP,
                    ApiInfos = new List<ApiInfo>
                    {
                        new()
                        {
                            ApiID = 11,
                            ApiName = "上海电信",
                            TradeIP = "127.0.0.11",
                            DisplayIP = "上海电信"
                        },
                        new()
                        {
                            ApiID = 12,
                            ApiName = "杭州联通",
                            TradeIP = "127.0.0.12",
                            DisplayIP = "杭州联通"
                        },
                        new()
                        {
                            ApiID = 13,
                            ApiName = "深圳移动",
                            TradeIP = "127.0.0.13",
                            DisplayIP = "深圳移动"
                        }
                    }
                }
            }
        };
    }

    // ---------------------------------------------------------------- Widgets 插件工厂

    private PreviewEntry CreateWidgetProviderEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        string showMethodName,
        string createMethodName)
    {
        // The open path calls a Show method on the Widgets preview type with this window as owner.
        // The capture path calls a parameterless Create method on the same type. Both method names
        // are plain strings and are checked only when the delegate runs.
        return new PreviewEntry(
            business,
            filePath,
            currentState,
            triggerScenario,
            () => InvokeWidgetPreviewAsync(showMethodName),
            CreateCaptureWindowAsync: () => InvokeProviderWindowFactoryAsync(ResolveWidgetsPreviewType(), createMethodName));
    }

    /// <summary>
    /// Works like CreateWidgetProviderEntry, but both delegates resolve against the Trade.Widgets
    /// preview type instead of the Widgets one.
    /// </summary>
    private PreviewEntry CreateTradeWidgetProviderEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        string showMethodName,
        string createMethodName)
    {
        return new PreviewEntry(
            business,
            filePath,
            currentState,
            triggerScenario,
            () => InvokeTradeWidgetPreviewAsync(showMethodName),
            CreateCaptureWindowAsync: () => InvokeProviderWindowFactoryAsync(ResolveTradeWidgetsPreviewType(), createMethodName));
    }

    /// <summary>
    /// Resolves the type on every call instead of caching it. After the first call
    /// ResolvePluginAssembly finds the assembly among those already loaded.
    /// </summary>
    private async Task InvokeWidgetPreviewAsync(string methodName)
    {
        await InvokePreviewAsync(ResolveWidgetsPreviewType(), methodName);
    }

    private async Task InvokeTradeWidgetPreviewAsync(string methodName)
    {
        await InvokePreviewAsync(ResolveTradeWidgetsPreviewType(), methodName);
    }

    /// <summary>
    /// Calls the public static parameterless CreatePreviewTradeAccount on the Trade.Widgets preview
    /// type. A null result throws, so callers always receive an object.
    /// </summary>
    private static object ResolveTradePreviewAccount()
    {
        var type = ResolveTradeWidgetsPreviewType();
        var method = type.GetMethod("CreatePreviewTradeAccount", BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMethodException(type.FullName, "CreatePreviewTradeAccount");
        return method.Invoke(null, null)
            ?? throw new InvalidOperationException("Trade.Widgets 预览账户工厂返回了空值。");
    }

    /// <summary>
    /// The target must be public and static and must accept one argument, which is this window. If
    /// the method returns a Task, it is awaited; any other return value is ignored and the call
    /// counts as finished. Exceptions thrown inside the target arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private async Task InvokePreviewAsync(Type previewType, string methodName)
    {
        var method = previewType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMethodException(previewType.FullName, methodName);
        if (method.Invoke(null, new object?[] { this }) is Task task)
        {
            await task;
        }
    }

    /// <summary>
    /// The factory must be public, static and parameterless. Because Task&lt;T&gt; is not
    /// covariant, the Task&lt;Window&gt; check matches only a method declared to return
    /// Task&lt;Window&gt;. A method declared to return Task of a Window subclass, or one that
    /// returns null, ends at the exception below.
    /// </summary>
    private static async Task<Window> InvokeProviderWindowFactoryAsync(Type providerType, string methodName)
    {
        var method = providerType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMethodException(providerType.FullName, methodName);
        var result = method.Invoke(null, Array.Empty<object?>());

        if (result is Task<Window> windowTask)
        {
            return await windowTask;
        }

        if (result is Window window)
        {
            return window;
        }

        throw new InvalidOperationException($"{providerType.FullName}.{methodName} 没有返回 Window。");
    }

    /// <summary>
    /// Uses GetType with throwOnError false so that a missing type raises an exception whose
    /// message names the expected Widgets preview type.
    /// </summary>
    private static Type ResolveWidgetsPreviewType()
    {
        var assembly = ResolvePluginAssembly(WidgetsAssemblyName, WidgetsAssemblyFileName);
        return assembly.GetType(WidgetsPreviewTypeName, throwOnError: false)
            ?? throw new InvalidOperationException($"找不到 Widgets 预览类型：{WidgetsPreviewTypeName}");
    }

    /// <summary>
    /// Uses the same lookup as ResolveWidgetsPreviewType, applied to the Trade.Widgets assembly and
    /// preview type names.
    /// </summary>
    private static Type ResolveTradeWidgetsPreviewType()
    {
        var assembly = ResolvePluginAssembly(TradeWidgetsAssemblyName, TradeWidgetsAssemblyFileName);
        return assembly.GetType(TradeWidgetsPreviewTypeName, throwOnError: false)
            ?? throw new InvalidOperationException($"找不到 Trade.Widgets 预览类型：{TradeWidgetsPreviewTypeName}");
    }

    /// <summary>
    /// Constructors are matched only by parameter count, public or non-public. The arguments must
    /// also fit the chosen constructor's parameter types, or Invoke throws ArgumentException. A
    /// call with no arguments selects a parameterless constructor.
    /// </summary>
    private static object CreateInstanceByReflection(string assemblyQualifiedTypeName, params object[] args)
    {
        var type = ResolveType(assemblyQualifiedTypeName);
        var ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(candidate => candidate.GetParameters().Length == args.Length)
            ?? throw new MissingMethodException(type.FullName, ".ctor");

        return ctor.Invoke(args);
    }

    /// <summary>
    /// Uses the same constructor selection as CreateInstanceByReflection, but the type is found
    /// inside the Widgets plugin assembly instead of through Type.GetType.
    /// </summary>
    private static object CreateWidgetAssemblyInstanceByReflection(string typeName, params object[] args)
    {
        var assembly = ResolvePluginAssembly(WidgetsAssemblyName, WidgetsAssemblyFileName);
        var type = assembly.GetType(typeName, throwOnError: true)
            ?? throw new InvalidOperationException($"找不到 Widgets 类型：{typeName}");

        var ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(candidate => candidate.GetParameters().Length == args.Length)
            ?? throw new MissingMethodException(type.FullName, ".ctor");

        return ctor.Invoke(args);
    }

    /// <summary>
    /// The search includes non-public members. The returned Task is not awaited here, so completion
    /// and faults belong to the caller.
    /// </summary>
    private static Task InvokeInternalStaticTaskAsync(string assemblyQualifiedTypeName, string methodName, params object[] args)
    {
        var type = ResolveType(assemblyQualifiedTypeName);
        var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(type.FullName, methodName);
        if (method.Invoke(null, args) is not Task task)
        {
            throw new InvalidOperationException($"{type.FullName}.{methodName} 没有返回 Task。");
        }

        return task;
    }

    private static Type ResolveType(string assemblyQualifiedTypeName)
    {
        // With throwOnError false, Type.GetType returns null when the assembly or the type cannot
        // be found. That null becomes one exception that states the requested name.
        var type = Type.GetType(assemblyQualifiedTypeName, throwOnError: false);
        if (type is not null)
        {
            return type;
        }

        throw new InvalidOperationException($"无法解析类型：{assemblyQualifiedTypeName}");
    }

    /// <summary>
    /// Looks in three places, in this order. First it checks assemblies already loaded, matching
    /// the simple name exactly with ordinal comparison. Then it tries the file in the application
    /// base directory. Last it loads by name. Reusing a loaded assembly keeps a single copy of its
    /// types in use.
    /// </summary>
    private static Assembly ResolvePluginAssembly(string assemblyName, string assemblyFileName)
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, assemblyName, StringComparison.Ordinal));
        if (loaded is not null)
        {
            return loaded;
        }

        var assemblyPath = Path.Combine(AppContext.BaseDirectory, assemblyFileName);
        if (File.Exists(assemblyPath))
        {
            // LoadFrom is used only when the file exists at this path, which avoids a
            // file-not-found error for a plugin placed elsewhere.
            return Assembly.LoadFrom(assemblyPath);
        }

        // This is the last resort. Assembly.Load throws if the runtime cannot locate an assembly
        // with this name.
        return Assembly.Load(assemblyName);
    }

    // ---------------------------------------------------------------- 空状态组件（GalvaRiaEmptyStatePanel）预览

    private IReadOnlyList<PreviewEntry> BuildEmptyStatePreviewEntries()
    {
        // Three entries use the Widgets provider, so their content comes from the plugin. The two
        // add-watchlist entries share one source file and differ only in the board type they pass.
        // The remaining entries render a generic empty-state panel from a title and an empty-state
        // text.
        return new List<PreviewEntry>
        {
            CreateWidgetProviderEntry(
                "便签",
                "src/GalvaRia.Widgets/Chart/Controls/Note/NoteWindow.cs",
                "GalvaRiaEmptyStatePanel 嵌入 NoteWindow 主体",
                "便签窗口无任何便签记录时显示",
                "ShowNoteWindowEmptyPreviewAsync",
                "CreateNoteWindowEmptyWindow"),
            CreateWidgetProviderEntry(
                "历史分时",
                "src/GalvaRia.Widgets/Chart/Controls/HistoryTrend/HistoryTrendWindow.cs",
                "GalvaRiaEmptyStatePanel 嵌入 HistoryTrendWindow 主体",
                "所选日期无分时数据时显示",
                "ShowHistoryTrendEmptyPreviewAsync",
                "CreateHistoryTrendEmptyWindow"),
            CreateWidgetProviderEntry(
                "指标选择器",
                "src/GalvaRia.Widgets/Chart/Controls/IndicatorSelectorDrawer/IndicatorSelectorDrawer.cs",
                "GalvaRiaEmptyStatePanel 嵌入搜索结果区",
                "打开后在输入框输入不存在的词即可触发",
                "ShowIndicatorSelectorEmptyPreviewAsync",
                "CreateIndicatorSelectorEmptyWindow"),
            new(
                "添加自选（合约）",
                "src/GalvaRia.Widgets.Component/WatchList/AddStockToWatchListWindow.cs",
                "GalvaRiaEmptyStatePanel 嵌入搜索结果区",
                "未输入关键字时的初始空白状态",
                OpenAsync: OpenOwnedDialog(CreateAddStockContractEmptyWindowAsync),
                CreateCaptureWindowAsync: CreateAddStockContractEmptyWindowAsync),
            new(
                "添加自选（股票）",
                "src/GalvaRia.Widgets.Component/WatchList/AddStockToWatchListWindow.cs",
                "GalvaRiaEmptyStatePanel 嵌入搜索结果区",
                "未输入关键字时的初始空白状态",
                OpenAsync: OpenOwnedDialog(CreateAddStockStockEmptyWindowAsync),
                CreateCaptureWindowAsync: CreateAddStockStockEmptyWindowAsync),
            CreateEmptyStatePanelEntry(
                "相关合约",
                "src/GalvaRia.Widgets/SecurityPaintGrid/RelatedContractGridWidget.cs",
                "GalvaRiaEmptyStatePanel 替换网格主体",
                "当前品种无对应相关合约时显示",
                windowTitle: "相关合约（空状态）",
                emptyText: "当前品种无对应合约"),
            CreateEmptyStatePanelEntry(
                "外盘合约",
                "src/GalvaRia.Widgets/SecurityPaintGrid/OverseasContractGridWidget.cs",
                "GalvaRiaEmptyStatePanel 替换网格主体",
                "当前品种无外盘对应合约时显示",
                windowTitle: "外盘合约（空状态）",
                emptyText: "当前品种无对应外盘合约"),
            CreateEmptyStatePanelEntry(
                "期权T型表",
                "src/GalvaRia.Widgets/OptionT/OptionTBoard.cs",
                "GalvaRiaEmptyStatePanel 替换表格主体",
                "期权链无可显示合约时显示",
                windowTitle: "期权T型表（空状态）",
                emptyText: "暂无可显示的合约"),
            CreateEmptyStatePanelEntry(
                "价量统计",
                "src/GalvaRia.Widgets/PriceVolumeStatistics/PriceVolumeStatisticsWidget.cs",
                "GalvaRiaEmptyStatePanel 替换统计表主体",
                "当前品种无价量统计数据时显示",
                windowTitle: "价量统计（空状态）",
                emptyText: "暂无价量统计"),
            CreateEmptyStatePanelEntry(
                "页面模板",
                "src/GalvaRia.Product/DiyPage/Templates/DiyPageTemplateSelectorView.cs",
                "GalvaRiaEmptyStatePanel 嵌入模板卡片区",
                "分类下无已保存模板时显示",
                windowTitle: "页面模板（空状态）",
                emptyText: "暂无已保存模板"),
            CreateEmptyStatePanelEntry(
                "平今品种设置",
                "src/GalvaRia.CompositeControl/Settings/Trade/CloseTodaySettingsPanel.cs",
                "GalvaRiaEmptyStatePanel 替换品种表格",
                "未登录行情、品种列表为空时显示",
                windowTitle: "平今品种（空状态）",
                emptyText: "暂无品种数据，请先登录行情"),
            CreateEmptyStatePanelEntry(
                "品种手数设置",
                "src/GalvaRia.CompositeControl/Settings/Trade/VarietyQtySettingsWindow.cs",
                "GalvaRiaEmptyStatePanel 替换品种表格",
                "未登录行情、品种列表为空时显示",
                windowTitle: "品种手数（空状态）",
                emptyText: "暂无品种数据，请先登录行情。"),
            CreateEmptyStatePanelEntry(
                "交易所列表",
                "src/GalvaRia.CompositeControl/Settings/Trade/VarietyQtySettingsWindow.cs",
                "GalvaRiaEmptyStatePanel 替换交易所侧边栏",
                "未登录行情、无可用交易所时显示",
                windowTitle: "交易所列表（空状态）",
                emptyText: "暂无交易所"),
            CreateEmptyStatePanelEntry(
                "设置项列表",
                "src/GalvaRia.CompositeControl/Settings/Shell/SettingsShellContent.cs",
                "GalvaRiaEmptyStatePanel 替换设置列表",
                "设置搜索词无匹配项时显示",
                windowTitle: "设置项（空状态）",
                emptyText: "暂无设置项"),
        };
    }

    /// <summary>
    /// The open and capture delegates both call the same factory with the same title and text. Each
    /// invocation builds a new window, so an opened window and a captured window are never the same
    /// instance.
    /// </summary>
    private PreviewEntry CreateEmptyStatePanelEntry(
        string business,
        string filePath,
        string currentState,
        string triggerScenario,
        string windowTitle,
        string emptyText)
    {
        return new PreviewEntry(
            business,
            filePath,
            currentState,
            triggerScenario,
            OpenAsync: OpenDetachedModeless(() => CreateEmptyStatePanelWindowAsync(windowTitle, emptyText)),
            CreateCaptureWindowAsync: () => CreateEmptyStatePanelWindowAsync(windowTitle, emptyText));
    }

    /// <summary>
    /// Passes board_type.futureswatchlist to the shared AddStockToWatchListWindow builder.
    /// </summary>
    private static Task<Window> CreateAddStockContractEmptyWindowAsync()
    {
        return Task.FromResult<Window>(CreateAddStockWindow(board_type.futureswatchlist));
    }

    /// <summary>
    /// Differs from the contract variant only in passing board_type.selfstock_type.
    /// </summary>
    private static Task<Window> CreateAddStockStockEmptyWindowAsync()
    {
        return Task.FromResult<Window>(CreateAddStockWindow(board_type.selfstock_type));
    }

    /// <summary>通过反射构建插件内 <c>AddStockToWatchListWindow</c>。</summary>
    private static Window CreateAddStockWindow(board_type boardType)
    {
        // Uses a fixed assembly name and file name instead of the Widgets constants, because this
        // window lives in the component assembly.
        var assembly = ResolvePluginAssembly(
            "GalvaRia.Widgets.Component",
            "GalvaRia.Widgets.Component.dll");
        var type = assembly.GetType(
            "GalvaRia.Widgets.Component.WatchList.AddStockToWatchListWindow",
            throwOnError: true)!;
        // First throws InvalidOperationException when no constructor has exactly two parameters.
        // The call below assumes the first parameter accepts the board type and the second accepts
        // a string.
        var ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .First(c => c.GetParameters().Length == 2);
        // An empty second argument opens the window with no search keyword, which is the blank
        // state this preview shows.
        return (Window)ctor.Invoke(new object[] { boardType, string.Empty });
    }

    /// <summary>
    /// Six columns: four fixed widths (64, 140, 300 and 220), a star column that takes the
    /// remaining width, and a final 104-wide column. Cells are placed by index, so column numbers
    /// from 0 to 5 must follow this order.
    /// </summary>
    private static Grid CreateRowGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,140,300,220,*,104"),
            ColumnSpacing = 12,
        };
        grid.VerticalAlignment = VerticalAlignment.Center;
        return grid;
    }

    /// <summary>
    /// Header cells use the smaller font size key and the secondary text brush, which sets them
    /// apart from value cells in the same grid.
    /// </summary>
    private static Control CreateHeaderCell(string text, int column)
    {
        var tb = new FxTextBlock { Text = text };
        tb.SetFontSizeKey(FontKeys.Smaller);
        tb.SetForegroundKey("Brush.TextSecondary");
        Grid.SetColumn(tb, column);
        return tb;
    }

    /// <summary>
    /// Value cells wrap their text, so a long value makes its row taller instead of spilling into
    /// the next column. The brush key is supplied by the caller.
    /// </summary>
    private static Control CreateValueCell(string text, int column, string foregroundKey)
    {
        var fx = new FxTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
        };
        fx.SetFontSizeKey(FontKeys.Normal);
        fx.SetForegroundKey(foregroundKey);
        Grid.SetColumn(fx, column);
        return fx;
    }

    /// <summary>
    /// InvalidateMeasure marks the window for measuring again. UpdateLayout then runs that layout
    /// pass at once, so sizes are current when this method returns.
    /// </summary>
    private void RefreshLayout()
    {
        InvalidateMeasure();
        UpdateLayout();
    }

    private sealed partial record PreviewEntry(
        string Business,
        string FilePath,
        string CurrentState,
        string TriggerScenario,
        Func<Task> OpenAsync,
        Func<Control>? CaptureContent = null,
        Func<Task<Window>>? CreateCaptureWindowAsync = null,
        string? CoveredWidgetKey = null);
}
