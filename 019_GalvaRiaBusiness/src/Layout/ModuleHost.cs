/*
 * Resolves string keys to ViewableModule instances from three plugin assemblies and uses them to
 * build widgets or data-layer objects. Each assembly is loaded only when first needed, into the
 * load context that holds ModuleHost, and an assembly already loaded there is reused. A lookup
 * first checks the shared key map, then tries the conventional type name in one assembly, and only
 * then scans all three assemblies for every module it can create. All of this runs under one lock,
 * and module instances are cached, so each call for a key reuses the same module object.
 */
using Avalonia.Controls;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Business.Paths;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace GalvaRia.Business.Layout;

public static class ModuleHost
{
    private const string GalvaRiaWidgetAssemblyName = "GalvaRia.Widgets";
    private const string GalvaRiaTradeWidgetAssemblyName = "GalvaRia.Trade.Widgets";
    private const string GalvaRiaComponentAssemblyName = "GalvaRia.Widgets.Component";

    private static Assembly? _privotecWidgetAssembly;
    private static Assembly? _componentAssembly;
    private static Assembly? _tradeWidgetAssembly;
    /// <summary>
    /// Widget and component lookups share this map, so a key registered from any of the three
    /// assemblies satisfies either resolver.
    /// </summary>
    private static Dictionary<string, ViewableModule> _viewModuleMap = new();
    private static readonly object _moduleGate = new();
    /// <summary>
    /// Set only after all three scans return; if an assembly load throws first, the next lookup
    /// that misses the map repeats the scan.
    /// </summary>
    private static bool _assemblyScanned;

    /// <summary>GalvaRia.Widgets 程序集。</summary>
    public static Assembly PrivotecWidgetAssembly
    {
        get
        {
            // The private Get* helpers assume the caller already holds _moduleGate; taking it here
            // keeps two threads from loading the same assembly at once.
            lock (_moduleGate)
                return GetPrivotecWidgetAssembly();
        }
    }

    /// <summary>GalvaRia.Widgets.Component 程序集。</summary>
    public static Assembly ComponentAssembly
    {
        get
        {
            lock (_moduleGate)
                return GetComponentAssembly();
        }
    }

    /// <summary>GalvaRia.Trade.Widgets 程序集（交易组件）。</summary>
    public static Assembly TradeWidgetAssembly
    {
        get
        {
            lock (_moduleGate)
                return GetTradeWidgetAssembly();
        }
    }

    /// <summary>
    /// 启动入口；模块程序集按需加载。
    /// </summary>
    public static void Start()
    {
    }

    private static Assembly GetPrivotecWidgetAssembly()
    {
        // A load that throws leaves the field null, so the next call tries again.
        return _privotecWidgetAssembly ??= LoadPluginAssembly(GalvaRiaWidgetAssemblyName);
    }

    private static Assembly GetComponentAssembly()
    {
        return _componentAssembly ??= LoadPluginAssembly(GalvaRiaComponentAssemblyName);
    }

    private static Assembly GetTradeWidgetAssembly()
    {
        return _tradeWidgetAssembly ??= LoadPluginAssembly(GalvaRiaTradeWidgetAssemblyName);
    }

    private static Assembly LoadPluginAssembly(string assemblyName)
    {
        // Loading into the same context as this assembly keeps the plugins' ViewableModule the
        // same Type that this class casts to.
        var moduleLoadContext = AssemblyLoadContext.GetLoadContext(typeof(ModuleHost).Assembly)
            ?? AssemblyLoadContext.Default;

        // The simple name must match exactly and case-sensitively, for example "GalvaRia.Widgets";
        // otherwise the file of that name plus ".dll" is loaded from the install path, and a
        // missing file throws to the caller.
        return AppDomain.CurrentDomain.GetAssemblies()
                   .FirstOrDefault(assembly =>
                       string.Equals(assembly.GetName().Name, assemblyName, StringComparison.Ordinal) &&
                       AssemblyLoadContext.GetLoadContext(assembly) == moduleLoadContext)
               ?? moduleLoadContext.LoadFromAssemblyPath(AppPaths.GetInstallPath(assemblyName + ".dll"));
    }

    /// <summary>
    /// 扫描模块程序集中所有 ViewableModule 派生类，实例化后按 WidgetKey 和去除 "Module" 后缀的类名存入字典。
    /// </summary>
    private static void ScanModules(Assembly assembly)
    {
        try
        {
            // Only concrete classes deriving from ViewableModule qualify; each is built through
            // its public parameterless constructor, and a type that cannot be built is logged and
            // skipped without stopping the loop.
            var moduleTypes = assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(ViewableModule).IsAssignableFrom(t));

            foreach (var type in moduleTypes)
            {
                try
                {
                    var module = (ViewableModule)Activator.CreateInstance(type)!;
                    var key = module?.WidgetKey;
                    // A module whose WidgetKey is null or empty is not registered here, not even
                    // under its short name, so only the resolvers' type-name path can reach it.
                    if (!string.IsNullOrEmpty(key))
                    {
                        RegisterModule(key, module!);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[ModuleHost] 实例化模块 {type.FullName} 失败: {ex.Message}");
                }
            }
        }
        catch (ReflectionTypeLoadException ex)
        {
            // GetTypes failing skips the whole assembly, so none of its modules are registered.
            LogHelper.Quote.LogError($"[ModuleHost] 扫描程序集失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 将模块以 key 和去除 "Module" 后缀的简称两种方式注册到模块查找表，兼容传入简称或带后缀的字符串。
    /// </summary>
    private static void RegisterModule(string moduleKey, ViewableModule module)
    {
        // The first registration wins; a later module with the same key or short name is ignored.
        if (!_viewModuleMap.ContainsKey(moduleKey))
        {
            _viewModuleMap[moduleKey] = module;
        }

        var typeName = module.GetType().Name;
        const string suffix = "Module";
        if (typeName.EndsWith(suffix, StringComparison.Ordinal))
        {
            // A type named "KLineModule" gives the short key "KLine"; a type named just "Module"
            // gives an empty key, which is skipped.
            var shortKey = typeName[..^suffix.Length];
            if (!string.IsNullOrEmpty(shortKey) && !_viewModuleMap.ContainsKey(shortKey))
            {
                _viewModuleMap[shortKey] = module;
            }
        }
    }

    private static void EnsureAssemblyScannedCore()
    {
        if (_assemblyScanned)
        {
            return;
        }

        // Scan order sets precedence: on a key clash, GalvaRia.Widgets beats the trade assembly,
        // which beats the component assembly.
        ScanModules(GetPrivotecWidgetAssembly());
        ScanModules(GetTradeWidgetAssembly());
        ScanModules(GetComponentAssembly());
        _assemblyScanned = true;
    }

    private static ViewableModule? ResolveWidgetModule(string moduleKey)
    {
        lock (_moduleGate)
        {
            if (_viewModuleMap.TryGetValue(moduleKey, out var module))
            {
                return module;
            }

            // Key "KLine" becomes the case-sensitive type name "GalvaRia.Widgets.KLineModule"; a
            // missing type yields null and is rejected by the pattern. A hit is registered under
            // the requested key and its short type name, not its WidgetKey.
            if (GetPrivotecWidgetAssembly().CreateInstance($"GalvaRia.Widgets.{moduleKey}Module") is ViewableModule knownModule)
            {
                RegisterModule(moduleKey, knownModule);
                return knownModule;
            }

            EnsureAssemblyScannedCore();
            if (_viewModuleMap.TryGetValue(moduleKey, out module))
            {
                return module;
            }

            LogHelper.Quote.LogError($"[ModuleHost] 未找到 Widget 模块: {moduleKey}");
            return null;
        }
    }

    private static ViewableModule? ResolveComponentModule(string moduleKey)
    {
        lock (_moduleGate)
        {
            if (_viewModuleMap.TryGetValue(moduleKey, out var module))
            {
                return module;
            }

            if (GetComponentAssembly().CreateInstance($"GalvaRia.Widgets.Component.{moduleKey}Module") is ViewableModule knownModule)
            {
                RegisterModule(moduleKey, knownModule);
                return knownModule;
            }

            EnsureAssemblyScannedCore();
            if (_viewModuleMap.TryGetValue(moduleKey, out module))
            {
                return module;
            }

            LogHelper.Quote.LogError($"[ModuleHost] 未找到 Component 模块: {moduleKey}");
            return null;
        }
    }

    public static Widget CreateWidget(string module_key)
    {
        return CreateWidget(module_key, null);
    }

    /// <summary>
    /// An unknown key or any exception ends in a PlaceholderWidget showing the key, so a saved
    /// layout still loads with a visible marker.
    /// </summary>
    public static Widget CreateWidget(string module_key, string? widgetConfigJson)
    {
        try
        {
            if (ResolveWidgetModule(module_key) is { } m)
                return m.CreateWidget(widgetConfigJson);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(ex.ToString());
        }

        return new PlaceholderWidget(module_key);
    }

    /// <summary>创建 Widget 模块的数据层对象。</summary>
    public static object? CreateWidgetObject(string module_key)
    {
        try
        {
            // Null also comes back when the module keeps the default CreateObject.
            if (ResolveWidgetModule(module_key) is { } m) return m.CreateObject();
        }
        catch (Exception ex) { LogHelper.Quote.LogError($"[ModuleHost] 创建对象模块 {module_key} 失败: {ex}"); }
        return null;
    }

    /// <summary>
    /// 创建 Component 模块的数据层对象（P/Invoke 封装、数据获取器等）。
    /// </summary>
    public static object? CreateComponentObject(string module_key)
    {
        try
        {
            if (ResolveComponentModule(module_key) is { } m)
                return m.CreateObject();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ModuleHost] 创建组件模块 {module_key} 失败: {ex}");
        }

        return null;
    }
}

/// <summary>
/// DiyPage 中未能创建的 Widget 占位，显示模块 Key 以便识别和调试。
/// </summary>
public sealed class PlaceholderWidget : Widget
{
    public PlaceholderWidget(string widgetKey)
    {
        // Border and text brushes are set by resource key through the theme extensions, not as
        // fixed colors.
        var border = new FxBorder
        {
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(2)
        };
        BorderExtension.SetBorderBrushKey(border, "Brush.Border12");

        var text = new FxTextBlock
        {
            Text = widgetKey,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            Margin = new Avalonia.Thickness(4)
        };
        TextBlockExtension.SetForegroundKey(text, "Brush.BorderActive");

        border.Child = text;
        Content = border;
    }

    public override void StartDataFeed() { }
    public override void StopDataFeed() { }
}
