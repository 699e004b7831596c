/*
 * Resolves a module key to a ViewableModule and asks it for a widget or object, loading the
 * widget, trade-widget and component assemblies from the install path only when first read.
 * Modules live in one map shared by every create method. A lookup first tries the conventional
 * type name GalvaRia.Widgets.{key}Module in the core assembly, and on a miss falls back to a
 * one-time scan of the core and trade assemblies that registers modules by WidgetKey. CreateWidget
 * catches failures and returns a PlaceholderWidget, while the object factories let failures reach
 * the caller.
 */
using GalvaRia.Logging;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Avalonia.Controls.Shapes;





using GalvaRia.Business.Paths;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;

namespace GalvaRia.Business.Layout
{
    public static class ModuleHost
    {
        private static Assembly? privotecWidgetAssembly = null;
        private static Assembly? componentAssembly = null;

        

        private const string WindowsGalvaRiaWidgetAssemblyFullName = "GalvaRia.Widgets.dll";
        private const string OSXGalvaRiaWidgetAssemblyFullName = "GalvaRia.Widgets.dylib";

        private const string GalvaRiaWidgetAssemblyName = "GalvaRia.Widgets";
        private const string GalvaRiaTradeWidgetAssemblyName = "GalvaRia.Trade.Widgets";

        

        private const string WindowsGalvaRiaComponentAssemblyFullName = "GalvaRia.Widgets.Component.dll";
        private const string OSXGalvaRiaComponentAssemblyFullName = "GalvaRia.Widgets.Component.dylib";

        private const string GalvaRiaComponentAssemblyName = "GalvaRia.Widgets.Component";
        public static Assembly PrivotecWidgetAssembly
        {
            get
            {
                // Loaded on first read and then cached. Assembly.LoadFrom throws if the file is
                // missing; nothing is cached then, so the next read tries the load again.
                privotecWidgetAssembly ??= Assembly.LoadFrom(AppPaths.GetInstallPath(WindowsGalvaRiaWidgetAssemblyFullName));
                return privotecWidgetAssembly;
            }
        }

        public static Assembly ComponentAssembly
        {
            get
            {
                componentAssembly ??= Assembly.LoadFrom(AppPaths.GetInstallPath(WindowsGalvaRiaComponentAssemblyFullName));
                return componentAssembly;
            }
        }

        #region 交易部件程序集（懒加载）

        private static Assembly? _tradeWidgetAssembly;

        public static Assembly TradeWidgetAssembly
        {
            get
            {
                // Trade widgets are reached only through EnsureAssemblyScanned, never by
                // conventional type name.
                _tradeWidgetAssembly ??= Assembly.LoadFrom(AppPaths.GetInstallPath("GalvaRia.Trade.Widgets.dll"));
                return _tradeWidgetAssembly;
            }
        }

        #endregion

        /// <summary>
        /// Module cache keyed by module key or WidgetKey. Entries are added but never removed, and
        /// a value can be null, so finding a key does not guarantee a usable module.
        /// </summary>
        private static Dictionary<string, ViewableModule> _viewModuleMap = new Dictionary<string, ViewableModule>();

        public static void Start()
        {
        }

        private static bool _assemblyScanned = false;

        /// <summary>
        /// 扫描指定程序集的所有Module
        /// </summary>
        private static void ScanModules(Assembly? assembly)
        {
            if (assembly == null) return;

            try
            {
                // GetTypes throws ReflectionTypeLoadException if any type fails to load, which
                // abandons the whole assembly rather than just that type; only concrete subclasses
                // are kept.
                var viewableModuleTypes = assembly.GetTypes()
                    .Where(t => !t.IsAbstract && typeof(ViewableModule).IsAssignableFrom(t));

                foreach (var moduleType in viewableModuleTypes)
                {
                    try
                    {
                        // Needs a public parameterless constructor; a type without one throws here
                        // and is logged and skipped while the scan goes on.
                        var instance = (ViewableModule)Activator.CreateInstance(moduleType)!;
                        var widgetKey = instance?.WidgetKey;
                        // Modules keeping the default empty WidgetKey are never registered. On a
                        // duplicate key the first one found wins, including a key already cached
                        // by a name-based lookup.
                        if (!string.IsNullOrEmpty(widgetKey) && !_viewModuleMap.ContainsKey(widgetKey))
                        {
                            _viewModuleMap[widgetKey] = instance!;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Quote.LogError($"[ModuleHost] 实例化模块 {moduleType.FullName} 失败: {ex.Message}");
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                LogHelper.Quote.LogError($"[ModuleHost] 扫描程序集失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 确保所有模块程序集已扫描（首次使用时触发）
        /// </summary>
        private static void EnsureAssemblyScanned()
        {
            if (_assemblyScanned) return;
            // The flag is set before scanning, so the scan runs at most once even if loading an
            // assembly throws; a failed load is not retried by a later call.
            _assemblyScanned = true;
            ScanModules(PrivotecWidgetAssembly);
            // The core assembly is scanned first, so its modules win any WidgetKey clash with
            // trade modules.
            ScanModules(TradeWidgetAssembly);
        }

        /// <summary>
        /// 创建部件实例(默认布局)
        /// </summary>
        /// <param name="module_key"></param>
        /// <returns></returns>
        public static Widget? CreateWidget(string module_key)
        {
            // Passing null makes the module build its default layout, since the base
            // ViewableModule ignores the JSON.
            return CreateWidget(module_key, null);
        }

        /// <summary>
        /// 创建部件实例(传入JSON布局)
        /// </summary>
        /// <param name="module_key"></param>
        /// <param name="widgetConfigJson"></param>
        /// <returns></returns>
        public static Widget? CreateWidget(string module_key, string? widgetConfigJson)
        {
            try
            {
                // Example: key "X" tries type GalvaRia.Widgets.XModule. If CreateInstance finds no
                // such type it returns null and the scan runs; the key is then found only if some
                // module's WidgetKey equals "X".
                if (!_viewModuleMap!.ContainsKey(module_key))
                {
                    // 先尝试核心部件
                    var instance = PrivotecWidgetAssembly?.CreateInstance("GalvaRia.Widgets." + module_key + "Module");
                    if (instance != null)
                    {
                        // A found type that is not a ViewableModule is stored as null. Later calls
                        // for this key then skip both lookup and scan and yield the placeholder.
                        _viewModuleMap[module_key] = (instance as ViewableModule)!;
                    }
                    else
                    {
                        // 核心没有，扫描交易部件
                        EnsureAssemblyScanned();
                    }
                }
                if (_viewModuleMap.TryGetValue(module_key, out var vm) && vm != null)
                {
                    return vm.CreateWidget(widgetConfigJson!);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(ex.ToString());
            }
            // Reached on a miss, a null entry or a caught exception, so the layout still shows a
            // box naming the key.
            return new PlaceholderWidget(module_key);
        }

        /// <summary>
        /// 创建部件对象
        /// </summary>
        /// <param name="module_key"></param>
        /// <returns></returns>
        public static object? CreateWidgetObject(string module_key)
        {
            if (!_viewModuleMap!.ContainsKey(module_key))
            {
                var instance = PrivotecWidgetAssembly?.CreateInstance("GalvaRia.Widgets." + module_key + "Module");
                if (instance != null)
                {
                    _viewModuleMap[module_key] = (instance as ViewableModule)!;
                }
                else
                {
                    // Unlike CreateWidget there is no try/catch here: load failures propagate, and
                    // a key still absent after the scan makes the indexer below throw
                    // KeyNotFoundException.
                    EnsureAssemblyScanned();
                }
            }
            return _viewModuleMap[module_key].CreateObject();
        }

        /// <summary>
        /// 创建组件对象
        /// </summary>
        /// <param name="module_key"></param>
        /// <returns></returns>
        public static object? CreateComponentObject(string module_key)
        {
            if (!_viewModuleMap!.ContainsKey(module_key))
            {
                // Uses only the conventional name in the component assembly and never scans; a
                // miss caches null under the key. Because the map is shared, a key already cached
                // by a widget lookup returns that widget module instead.
                var instance = ComponentAssembly?.CreateInstance("GalvaRia.Widgets.Component." + module_key + "Module") as ViewableModule;
                _viewModuleMap[module_key] = instance!;
            }
            return _viewModuleMap[module_key].CreateObject();
        }
    }

    /// <summary>
    /// 占位部件：在程序集未加载时占位
    /// </summary>
    public sealed class PlaceholderWidget : Widget
    {


        /// <summary>
        /// Shows the requested key centred in a thin rounded border; border and text colours come
        /// from theme brush keys.
        /// </summary>
        public PlaceholderWidget(string widgetKey)
        {
            var border = new FxBorder
            {
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(2)
            };
            border.SetBorderBrushKey("Brush.Border12");
            var textBlock = new FxTextBlock
            {
                Text = widgetKey,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                Margin = new Avalonia.Thickness(4)
            };
            textBlock.SetForegroundKey("Brush.BorderActive");
            border.Child = textBlock;
            this.Content = border;
        }

        /// <summary>
        /// Nothing is displayed from data, so starting or stopping the feed does nothing.
        /// </summary>
        public override void StartDataFeed() { }
        public override void StopDataFeed() { }
    }
}
