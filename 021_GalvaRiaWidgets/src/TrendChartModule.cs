/*
 * Builds a TrendChartWidget and wires it, through reflection, to the component assembly. Unlike
 * the candle module, it calls SetupTrendPlugins right away on the widget's own PluginHost instead
 * of storing an action. It then sets the special indicator factory and starts the drawing UI. An
 * exception at any step is logged, and the widget is still returned in whatever state it reached.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Logging;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.ComboChart;
using System;
using System.Reflection;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets;

public class TrendChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.TrendChart;

    public override Widget CreateWidget()
    {
        var widget = new TrendChartWidget();
        try
        {
            // 通过反射调用 SetupTrendPlugins
            var factoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.PluginFactory");
            if (factoryType != null)
            {
                var setupMethod = factoryType.GetMethod("SetupTrendPlugins", BindingFlags.Public | BindingFlags.Static);
                // If the type or method is absent, no plugins are added and setup continues with
                // the factory step.
                setupMethod?.Invoke(null, [widget.PluginHost]);
            }
            
            // 通过反射获取 SpecialIndicatorFactory.Instance 并调用 SetSpecialIndicatorFactory
            var specialFactoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.SpecialIndicators.SpecialIndicatorFactory");
            if (specialFactoryType != null)
            {
                var instanceField = specialFactoryType.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                // Only a value implementing ISpecialIndicatorFactory is used; anything else yields
                // null and is skipped.
                var factoryInstance = instanceField?.GetValue(null) as ISpecialIndicatorFactory;
                if (factoryInstance != null)
                {
                    widget.SetSpecialIndicatorFactory(factoryInstance);
                }
            }

            // Called last, after plugins and factory are in place, and skipped only if an earlier
            // step threw.
            widget.InitializeDrawingFeatureUi();
        }
        catch (Exception ex)
        {
            // The full exception text goes to the quote log; the caller still receives the widget.
            LogHelper.Quote.LogError(ex.ToString());
        }

        return widget;
    }
}
