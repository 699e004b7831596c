namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 标签格式化接口。
/// </summary>
public interface IPlotLabelFormatter
{
    /// <summary>
    /// Has the same Format signature as IPlotValueFormatter, but the two types are distinct and not
    /// interchangeable.
    /// </summary>
    string Format(double value);
}
