/*
 * Builds the PlotOptions for an option profit-and-loss chart: a continuous numeric X axis labelled
 * without decimals, a solid zero reference line marked as the symmetric centre, crosshair and
 * tooltip enabled, and axis, grid and legend shown. Each call returns a new object, so a caller
 * may change it freely.
 */
using GalvaRia.CompositeControl.Plotting;
using System.Globalization;

namespace GalvaRia.CompositeControl.OptionProfitPlot;

/// <summary>
/// 期权损益图的选项预设 — 连续 X 轴
/// </summary>
public static class OptionProfitPlotPresets
{
    /// <summary>
    /// 创建 PlotOptions — 损益图专用:连续 X 轴 + Tooltip 文本提供器
    /// </summary>
    public static PlotOptions CreateOptions()
    {
        // Both tooltip providers ignore their second argument and format the value with no
        // decimals in the current culture.
        return new PlotOptions
        {
            XAxis = new XAxisOptions
            {
                Type = AxisType.Continuous,
                DataType = XAxisDataType.Number,
                LabelFormat = "F0"
            },
            YAxis = new YAxisOptions
            {
                ReferenceLine = new ReferenceLineConfig
                {
                    Value = 0,
                    IsSymmetricCenter = true,
                    IsDashed = false
                }
            },
            Interaction = new InteractionOptions
            {
                ShowCrosshair = true,
                ShowTooltip = true,

                TooltipTitleProvider = (x, _) => $"标的价格: {x.ToString("F0", CultureInfo.CurrentCulture)}",
                TooltipValueProvider = (y, _) => $"预计收益: {y.ToString("F0", CultureInfo.CurrentCulture)}"
            },
            Visual = new VisualOptions
            {
                ShowAxis = true,
                ShowGrid = true,
                ShowLegend = true
            }
        };
    }
}
