namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 枚举类型定义。
/// </summary>
public enum AxisType
{
    /// <summary>
    /// Discrete is first, and therefore the default axis type.
    /// </summary>
    Discrete,
    Continuous,
    Category
}
