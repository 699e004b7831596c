namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 数值格式化接口。
/// </summary>
public interface IPlotValueFormatter
{
    /// <summary>
    /// Separate from IPlotLabelFormatter, so one class can implement both with a single Format
    /// method.
    /// </summary>
    string Format(double value);
}
