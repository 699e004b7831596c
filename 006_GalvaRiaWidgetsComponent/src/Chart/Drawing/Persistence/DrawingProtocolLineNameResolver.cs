/*
 * Maps a drawing tool type to a Chinese line name of the same kind as the LineName examples on
 * DrawLineItem, such as 线段 for StraightLine. Tool types with no case in the switch produce null
 * rather than a fallback name, so callers must handle a missing name.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence;

/// <summary>
/// Holds no state, so each result depends only on the argument passed in.
/// </summary>
internal static class DrawingProtocolLineNameResolver
{
    /// <summary>
    /// Returns null for any value not listed, including a DrawingToolType cast from an integer that
    /// matches no defined member.
    /// </summary>
    public static string? Resolve(DrawingToolType toolType)
    {
        // Each listed tool type maps to a distinct name, so the four arrow tools stay apart. A new
        // tool type needs its own arm here, or it resolves to null.
        return toolType switch
        {
            DrawingToolType.VerticalLine => "垂直线",
            DrawingToolType.HorizonLine => "水平线",
            DrawingToolType.StraightLine => "线段",
            DrawingToolType.ChannelLine => "通道线",
            DrawingToolType.ArrowLine => "箭头线段",
            DrawingToolType.PathLine => "折线",
            DrawingToolType.HalfLine => "射线",
            DrawingToolType.Line => "直线",
            DrawingToolType.ParallelLine => "平行线",
            DrawingToolType.SpeedResistance => "速阻线",
            DrawingToolType.AndrewPichforkLine => "安德鲁音叉线",
            DrawingToolType.GoldenSectionLine => "黄金分割线",
            DrawingToolType.PercentageLine => "百分比回撤线",
            DrawingToolType.WaveRuler => "波浪尺",
            DrawingToolType.JiangEnAngleLine => "江恩角度线",
            DrawingToolType.AmplitudeRuler => "幅度尺",
            DrawingToolType.FenceLine => "栅形线",
            DrawingToolType.PeriodLine => "等周期线",
            DrawingToolType.FibPeriodLine => "斐波那契周期线",
            DrawingToolType.TimeRuler => "时间尺",
            DrawingToolType.Lang5Line => "五浪线",
            DrawingToolType.Lang8Line => "八浪线",
            DrawingToolType.Lang3Line => "三浪线",
            DrawingToolType.ResistanceArchLine => "阻力弧线",
            DrawingToolType.TargetMeasureLine => "度量目标线",
            DrawingToolType.Text => "文本",
            DrawingToolType.Callout => "注释",
            DrawingToolType.Triangle => "三角形",
            DrawingToolType.Rectangle => "矩形",
            DrawingToolType.ArrowMarkUp => "上涨箭头",
            DrawingToolType.ArrowMarkDown => "下跌箭头",
            DrawingToolType.Ellipse => "椭圆",
            DrawingToolType.TrueCircle => "圆形",
            DrawingToolType.Graffiti => "自由画线",
            DrawingToolType.RegressionTrend => "线性回归带",
            DrawingToolType.ArrowMarker => "趋势箭头",
            DrawingToolType.NewBoxLine => "箱体线",
            DrawingToolType.FlagChannelLine => "旗形通道线",
            DrawingToolType.BullProfitLine => "多头盈亏线",
            DrawingToolType.BearProfitLine => "空头盈亏线",
            _ => null
        };
    }
}
