using Avalonia;

namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 渲染上下文 — 每帧重建一次
/// </summary>
public sealed class PlotRenderContext
{
    /// <summary>
    /// 图表绘图区域
    /// </summary>
    public Rect ChartArea { get; set; }

    /// <summary>
    /// X 轴范围
    /// </summary>
    public AxisRange XRange { get; set; } = new();

    /// <summary>
    /// Y 轴范围
    /// </summary>
    public AxisRange YRange { get; set; } = new();

    /// <summary>
    /// X 轴坐标系统
    /// </summary>
    public IAxisCoordinateSystem? XCoordinateSystem { get; set; }

    /// <summary>
    /// Y 轴坐标系统
    /// </summary>
    public IAxisCoordinateSystem? YCoordinateSystem { get; set; }

    /// <summary>
    /// Y 轴数值格式化器
    /// </summary>
    public IPlotValueFormatter? YFormatter { get; set; }

    /// <summary>
    /// X 轴标签格式化器
    /// </summary>
    public IPlotLabelFormatter? XFormatter { get; set; }

    /// <summary>
    /// 类别标签数组（离散 X 轴时使用）
    /// </summary>
    public string[] CategoryLabels { get; set; } = Array.Empty<string>();

    /// <summary>
    /// XRange and YRange start as 0 to 0 and CategoryLabels as empty, so renderers can read them
    /// before they are set. Coordinate systems and formatters stay null until assigned.
    /// </summary>
    public PlotRenderContext() { }
}
