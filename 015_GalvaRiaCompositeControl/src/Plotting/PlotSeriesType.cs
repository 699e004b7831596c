namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 枚举类型定义。
/// </summary>
public enum PlotSeriesType
{
    /// <summary>
    /// Line is first, and therefore the default series type.
    /// </summary>
    Line,
    Area,
    Bar,
    Scatter
}
