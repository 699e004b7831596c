/*
 * Creates the candle chart widget and wires in chart plugins found by reflection in
 * ModuleHost.ComponentAssembly. PluginFactory.SetupDefaultPlugins runs at once on the widget's
 * PluginHost. SetupTrendPlugins is stored as a deferred action for a host the widget supplies
 * later. SpecialIndicatorFactory.Instance is attached only if it implements
 * ISpecialIndicatorFactory, and a missing type, method or field is skipped. Any exception is
 * logged and the widget is still returned, possibly only partly configured.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using System;
using System.Reflection;
using GalvaRia.Widgets.Chart;

namespace GalvaRia.Widgets
{
    public sealed class CandleChartModule : ViewableModule
    {
        public override string WidgetKey => WidgetKeys.CandleChart;

        public override GalvaRia.Business.Layout.Widget CreateWidget()
        {
            var widget = new CandleChartWidget();
            try
            {
                var factoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.PluginFactory");
                if (factoryType != null)
                {
                    var setupMethod = factoryType.GetMethod("SetupDefaultPlugins", BindingFlags.Public | BindingFlags.Static);
                    setupMethod?.Invoke(null, new object[] { widget.PluginHost });
                    var trendMethod = factoryType.GetMethod("SetupTrendPlugins", BindingFlags.Public | BindingFlags.Static);
                    if (trendMethod != null)
                    {
                        // The lambda captures trendMethod and runs only when the widget calls it.
                        // Exceptions from that call are raised then, outside this try block.
                        widget.SetTrendPluginsSetupAction(host => trendMethod.Invoke(null, new object[] { host }));
                    }
                }

                var specialFactoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.SpecialIndicators.SpecialIndicatorFactory");
                if (specialFactoryType != null)
                {
                    var instanceField = specialFactoryType.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                    if (instanceField?.GetValue(null) is ISpecialIndicatorFactory specialIndicatorFactory)
                    {
                        widget.SetSpecialIndicatorFactory(specialIndicatorFactory);
                    }
                }
                // Runs after both factories. It is skipped if an earlier reflective call throws.
                widget.InitializeDrawingFeatureUi();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(ex.ToString());
            }

            return widget;
        }
    }
}
