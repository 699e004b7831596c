/*
 * Builds a CandleChartWidget and wires it, through reflection, to types in the component assembly.
 * It installs the default plugins, stores a deferred trend-plugin setup action, sets the special
 * indicator factory and then starts the drawing UI. If any step throws, the error is logged and
 * the widget is still returned, possibly only partly set up.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Logging;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.ComboChart;
using System;
using GalvaRia.Interface.Chart;
using System.Reflection;
using System.Text.Json.Serialization;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets;

public sealed class CandleChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.CandleChart;

    public override Widget CreateWidget()
    {
        var widget = new CandleChartWidget();
        try
        {
            // 通过反射调用 SetupDefaultPlugins
            var factoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.PluginFactory");
            if (factoryType != null)
            {
                var setupMethod = factoryType.GetMethod("SetupDefaultPlugins", BindingFlags.Public | BindingFlags.Static);
                // A null method is skipped silently; Invoke passes the widget's PluginHost as the
                // single argument.
                setupMethod?.Invoke(null, [widget.PluginHost]);

                // K 线技术指标菜单需挂载「趋势」技术插件；由 CandleChartWidget 在属性指标菜单创建后触发
                var trendSetup = factoryType.GetMethod("SetupTrendPlugins", BindingFlags.Public | BindingFlags.Static);
                if (trendSetup != null)
                    widget.SetTrendPluginsSetupAction(host => trendSetup.Invoke(null, [host]));
            }

            // 通过反射获取 SpecialIndicatorFactory.Instance 并调用 SetSpecialIndicatorFactory
            var specialFactoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.SpecialIndicators.SpecialIndicatorFactory");
            if (specialFactoryType != null)
            {
                var instanceField = specialFactoryType.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                // The "as" cast yields null if the field is missing or holds another type, and
                // then no factory is set.
                var factoryInstance = instanceField?.GetValue(null) as ISpecialIndicatorFactory;
                if (factoryInstance != null)
                {
                    widget.SetSpecialIndicatorFactory(factoryInstance);
                }
            }

            // Runs even when neither reflected type is found, but is skipped if an earlier step
            // threw.
            widget.InitializeDrawingFeatureUi();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(ex.ToString());
        }

        return widget;
    }
}
