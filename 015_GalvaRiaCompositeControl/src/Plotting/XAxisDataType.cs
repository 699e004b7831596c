namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 枚举类型定义。
/// </summary>
public enum XAxisDataType
{
    /// <summary>
    /// Time is first, and therefore the default x-axis data type.
    /// </summary>
    Time,
    Number
}
