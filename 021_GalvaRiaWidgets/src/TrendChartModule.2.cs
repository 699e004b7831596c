/*
 * Creates the trend chart widget and configures it by reflection from
 * ModuleHost.ComponentAssembly. PluginFactory.SetupTrendPlugins runs directly on the widget's
 * PluginHost. SpecialIndicatorFactory.Instance is attached when it implements
 * ISpecialIndicatorFactory. Missing types, methods or fields are skipped without error. Any
 * exception is logged, and the widget is still returned, possibly without plugins or drawing UI.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Logging;
using System;
using System.Reflection;
using GalvaRia.Widgets.Chart;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets
{
    public class TrendChartModule : ViewableModule
    {
        public override string WidgetKey => WidgetKeys.TrendChart;

        public override Widget CreateWidget()
        {
            var widget = new TrendChartWidget();
            try
            {
                var factoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.PluginFactory");
                if (factoryType != null)
                {
                    var setupMethod = factoryType.GetMethod("SetupTrendPlugins", BindingFlags.Public | BindingFlags.Static);
                    // Runs immediately, unlike the candle module, which only stores a deferred
                    // trend setup action.
                    setupMethod?.Invoke(null, new object[] { widget.PluginHost });
                }

                // 特殊指标工厂
                var specialFactoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.SpecialIndicators.SpecialIndicatorFactory");
                if (specialFactoryType != null)
                {
                    var instanceField = specialFactoryType.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                    if (instanceField?.GetValue(null) is ISpecialIndicatorFactory specialIndicatorFactory)
                    {
                        widget.SetSpecialIndicatorFactory(specialIndicatorFactory);
                    }
                }
                // Runs last. It is skipped if an earlier reflective call throws.
                widget.InitializeDrawingFeatureUi();
            }
            catch (Exception ex)
            {
                // 记录异常，但不影响小部件的创建和使用
                LogHelper.Quote.LogError(ex.ToString());
            }
            return widget;
        }
    }
}
