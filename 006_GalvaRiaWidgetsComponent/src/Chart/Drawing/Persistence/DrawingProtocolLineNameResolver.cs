using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence;

/// <summary>
/// Maps each drawing tool type to the display name that the saved drawing data uses as its line
/// name.
/// </summary>
internal static class DrawingProtocolLineNameResolver
{
    /// <summary>
    /// Returns null for any tool type without an entry, so callers must handle a missing name
    /// rather than get an empty string.
    /// </summary>
    public static string? Resolve(DrawingToolType toolType)
    {
        // Each string here is written into saved data and compared on load, so changing one would
        // make earlier saved drawings no longer match their tool.
        return toolType switch
        {
            DrawingToolType.VerticalLine => "垂直线",
            DrawingToolType.HorizontalLine => "水平线",
            DrawingToolType.TrendLine => "线段",
            DrawingToolType.ChannelLine => "通道线",
            DrawingToolType.ArrowSegment => "箭头线段",
            DrawingToolType.Polyline => "折线",
            DrawingToolType.Ray => "射线",
            DrawingToolType.Line => "直线",
            DrawingToolType.ParallelLine => "平行线",
            DrawingToolType.VelocityResistanceLine => "速阻线",
            DrawingToolType.AndrewsPitchfork => "安德鲁音叉线",
            DrawingToolType.GoldenRatioLine => "黄金分割线",
            DrawingToolType.FibonacciRetracement => "百分比回撤线",
            DrawingToolType.WaveRuler => "波浪尺",
            DrawingToolType.GannAngleLine => "江恩角度线",
            DrawingToolType.AmplitudeCalculator => "幅度尺",
            DrawingToolType.Grid => "栅形线",
            DrawingToolType.EqualTimeLine => "等周期线",
            DrawingToolType.FibonacciTimeline => "斐波那契周期线",
            DrawingToolType.TimeRuler => "时间尺",
            DrawingToolType.FiveWaveLine => "五浪线",
            DrawingToolType.EightWaveLine => "八浪线",
            DrawingToolType.ThreeWaveLine => "三浪线",
            DrawingToolType.ResistanceArcLine => "阻力弧线",
            DrawingToolType.PriceMeasureLine => "度量目标线",
            DrawingToolType.Text => "文本",
            DrawingToolType.Note => "注释",
            DrawingToolType.Triangle => "三角形",
            DrawingToolType.Rectangle => "矩形",
            DrawingToolType.ArrowUp => "上涨箭头",
            DrawingToolType.ArrowDown => "下跌箭头",
            DrawingToolType.Ellipse => "椭圆",
            DrawingToolType.Circle => "圆形",
            DrawingToolType.FinePen => "自由画线",
            DrawingToolType.LinearRegressionBand => "线性回归带",
            DrawingToolType.TrendTrackArrow => "趋势箭头",
            DrawingToolType.BoxRect => "箱体线",
            DrawingToolType.FlagChannel => "旗形通道线",
            DrawingToolType.LongProfitLoss => "多头盈亏线",
            DrawingToolType.ShortProfitLoss => "空头盈亏线",
            _ => null
        };
    }
}
