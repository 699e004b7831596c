namespace GalvaRia.CompositeControl.Settings.Chart;

/// <summary>
/// 跨周期画线固定可见范围类型。
/// </summary>
public enum DrawingCrossPeriodFixedRange
{
    /// <summary>
    /// 所有周期。
    /// </summary>
    All,

    /// <summary>
    /// 小于本周期的周期。
    /// </summary>
    SmallerPeriods,

    /// <summary>
    /// 大于本周期的周期。
    /// </summary>
    LargerPeriods
}
