namespace GalvaRia.CompositeControl.Settings.Chart;

/// <summary>
/// 跨周期画线可见范围模式。
/// </summary>
public enum DrawingCrossPeriodRangeMode
{
    /// <summary>
    /// 自定义周期列表。
    /// </summary>
    Custom,

    /// <summary>
    /// 固定周期范围。
    /// </summary>
    Fixed
}
