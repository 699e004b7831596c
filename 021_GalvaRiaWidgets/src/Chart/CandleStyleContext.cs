/*
 * Holds the brushes and pens a candle renderer reads for bodies, borders, wicks and line, area and
 * baseline series. Every style defaults to transparent, so an unset style draws nothing visible.
 */
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// K线样式上下文
/// 封装了绘制K线所需的所有画笔状态，避免方法参数过多
/// </summary>
public class CandleStyleContext
{
    public IBrush BodyUpBrush { get; set; } = Brushes.Transparent;
    public IBrush BodyDownBrush { get; set; } = Brushes.Transparent;

    /// <summary>
    /// Each context gets its own Pen instances from these initializers, while the transparent brush
    /// is one shared static.
    /// </summary>
    public Pen BorderUpPen { get; set; } = new(Brushes.Transparent);
    public Pen BorderDownPen { get; set; } = new(Brushes.Transparent);

    public Pen WickUpPen { get; set; } = new(Brushes.Transparent);
    public Pen WickDownPen { get; set; } = new(Brushes.Transparent);

    // 折线图使用的画笔
    public Pen SingleLinePen { get; set; } = new(Brushes.Transparent);

    // 面积图填充画笔
    public IBrush AreaFillBrush { get; set; } = Brushes.Transparent;

    // 基线图专用的画刷
    public IBrush BaseLineTopFillBrush { get; set; } = Brushes.Transparent;
    public IBrush BaseLineBottomFillBrush { get; set; } = Brushes.Transparent;
    public Pen BaseLineReferencePen { get; set; } = new(Brushes.Transparent);
    internal long? HistoricalRevision { get; set; }
    internal CandlePixelGrid PixelGrid { get; set; } = new(1.0, new());
}
