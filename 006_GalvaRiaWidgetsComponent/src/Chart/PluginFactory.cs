/*
 * Builds the plugin sets for three chart kinds (candle, trend and tick) and registers them on a
 * chart host. It also creates a settings preview dialog for a sample drawing. Each Create method
 * builds new plugin instances on every call, so separate hosts never share a plugin object. The
 * Setup methods pass those lists to RegisterAll, which calls host.Register once per plugin in list
 * order.
 */
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.UI;
using System;
using Avalonia.Controls;
using GalvaRia.Interface.Chart;
using System.Collections.Generic;
using DrawingModels = GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 插件工厂类，用于创建和管理图表插件
/// </summary>
public static class PluginFactory
{
    /// <summary>
    /// 创建画图设置预览弹窗（使用一条示例趋势线）
    /// </summary>
    public static Window CreateDrawingSettingsPreviewWindow()
    {
        // The sample is a two-point solid straight line, 2 px wide, using a theme colour key. Its
        // anchors are dated two days ago and now, so the preview shows current dates.
        var sample = new DrawingModels.DrawingItem
        {
            ToolType = DrawingToolType.StraightLine,
            LineName = "趋势线",
            IsCrossPeriod = true,
            ExtendLine = false,
            Style = new DrawingModels.DrawingStyle
            {
                LineColor = "Brush.DataRise",
                LineOpacity = 1,
                LineWidth = 2,
                DashStyle = DrawingDashStyle.Solid
            },
            KeyPoints =
                {
                    new DrawingModels.DrawingAnchor(0, DateTime.Now.AddDays(-2), 3200, double.NaN),
                    new DrawingModels.DrawingAnchor(8, DateTime.Now, 3255, double.NaN)
                }
        };

        // The dialog gets no sample index, redraw callback or plugin, so it is not tied to any
        // chart.
        return new DrawingSettingsDialog(
            sample,
            sampleIndex: -1,
            publishRedraw: null,
            plugin: null);
    }
    /// <summary>
    /// 创建默认插件列表（主K线图使用）
    /// 包括：浮动窗口和最后价格线插件
    /// </summary>
    /// <returns>默认插件列表</returns>
    public static List<IChartPlugin> CreateDefaultPlugins()
    {
        // The same TradeLinePlugin instance is registered and also passed to
        // TradeLineOverlayPlugin, so both work on one shared object; creating them separately
        // would break that link.
        var tradeLinePlugin = new TradeLinePlugin();
        return   
        [ 
            new FloatWindowPlugin(),
            new LastPriceLinePlugin(),
            new LastPriceTagPlugin(),
            new TimeRangeShadowPlugin(),
            new CandleMarkPlugin(),
            new CountDownPlugin(),            
            tradeLinePlugin,
            new TradeLineOverlayPlugin(tradeLinePlugin),
            new CloudWarnLinePlugin(),
            new DrawingToolPlugin()
        ];
    }

    /// <summary>
    /// 创建趋势图插件列表（分时图使用）
    /// 包括：趋势标题插件和最后价格线插件
    /// </summary>
    /// <returns>趋势图插件列表</returns>
    public static List<IChartPlugin> CreateTrendPlugins()
    {
        // The trend set has the same shared trade-line pairing but leaves out the candle mark and
        // countdown plugins and adds the trend title plugin first.
        var tradeLinePlugin = new TradeLinePlugin();
        return
        [
            new TrendTitlePlugin(),
            new FloatWindowPlugin(),
            new LastPriceLinePlugin(),
            new LastPriceTagPlugin(),
            new TimeRangeShadowPlugin(),
            tradeLinePlugin,
            new TradeLineOverlayPlugin(tradeLinePlugin),
            new CloudWarnLinePlugin(),
            new DrawingToolPlugin()
        ];
    }

    /// <summary>
    /// 创建分笔图插件列表
    /// 包括：趋势标题插件和最后价格线插件
    /// </summary>
    /// <returns>分笔图插件列表</returns>
    public static List<IChartPlugin> CreateTickPlugins()
    {
        // The tick set has only four plugins: title, last-price line, last-price tag and float
        // window.
        return
        [
            new TrendTitlePlugin(),
            new LastPriceLinePlugin(),
            new LastPriceTagPlugin(),
            new FloatWindowPlugin()
        ];
    }

    /// <summary>
    /// 批量向宿主注册插件
    /// </summary>
    /// <param name="host">图表宿主</param>
    /// <param name="plugins">要注册的插件列表</param>
    public static void RegisterAll(IChartPluginHost host, IEnumerable<IChartPlugin> plugins)
    {
        // Registers in the given order with no duplicate check here; registering the same list
        // twice calls host.Register twice per plugin.
        foreach (var plugin in plugins)
        {
            host.Register(plugin);
        }
    }

    /// <summary>
    /// 为主K线图设置默认插件
    /// 注册默认插件列表中的全部插件
    /// </summary>
    /// <param name="host">图表宿主</param>
    public static void SetupDefaultPlugins(IChartPluginHost host)
    {
        RegisterAll(host, CreateDefaultPlugins());
    }

    /// <summary>
    /// 为趋势图设置插件
    /// 注册趋势标题插件和最后价格线插件
    /// </summary>
    /// <param name="host">图表宿主</param>
    public static void SetupTrendPlugins(IChartPluginHost host)
    {
        RegisterAll(host, CreateTrendPlugins());
    }

    /// <summary>
    /// 为分笔图设置插件
    /// 注册趋势标题插件和最后价格线插件
    /// </summary>
    /// <param name="host">图表宿主</param>
    public static void SetupTickPlugins(IChartPluginHost host)
    {
        RegisterAll(host, CreateTickPlugins());
    }
}
