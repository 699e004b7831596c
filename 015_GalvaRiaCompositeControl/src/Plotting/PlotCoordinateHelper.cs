/*
 * Converts data positions into chart pixels and chooses by X axis type. Continuous axes place a
 * point by its X value. Other axes place it by an integer index through GetDataPointX.
 */
using Avalonia;

namespace GalvaRia.CompositeControl.Plotting;

internal static class PlotCoordinateHelper
{
    public static double ResolveXPixel(
        PlotData data,
        PlotOptions options,
        PlotRenderContext context,
        int localIndex,
        int originalIndex)
    {
        // Without an X coordinate system every point falls on pixel 0.
        if (context.XCoordinateSystem == null) return 0;
        if (options.XAxis.Type == AxisType.Continuous)
            return context.XCoordinateSystem.ValueToPixel(data.ResolveXValue(localIndex));
        return context.XCoordinateSystem.GetDataPointX(originalIndex);
    }

    public static bool TryResolveChartPoint(
        PlotOptions options,
        PlotRenderContext context,
        double xValue,
        double yValue,
        out Point point,
        int? discreteIndex = null)
    {
        if (context.XCoordinateSystem == null || context.YCoordinateSystem == null)
        {
            point = default;
            return false;
        }
        // When no discreteIndex is passed, xValue is rounded, so 3.6 maps to index 4.
        double x = options.XAxis.Type == AxisType.Continuous
            ? context.XCoordinateSystem.ValueToPixel(xValue)
            : context.XCoordinateSystem.GetDataPointX(
                discreteIndex ?? (int)Math.Round(xValue));
        double y = context.YCoordinateSystem.ValueToPixel(yValue);
        // 坐标系统算出 NaN/Infinity 时视为无效点
        if (double.IsNaN(x) || double.IsInfinity(x)
            || double.IsNaN(y) || double.IsInfinity(y))
        { point = default; return false; }
        point = new Point(x, y);
        return true;
    }
}
