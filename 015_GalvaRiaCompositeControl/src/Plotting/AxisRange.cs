/*
 * Mutable min/max pair for one axis; Range is Max minus Min, negative when Max is below Min.
 */
namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 轴范围
/// </summary>
public sealed class AxisRange
{
    public double Min { get; set; }
    public double Max { get; set; }
    public double Range => Max - Min;

    public AxisRange() { }

    public AxisRange(double min, double max)
    {
        Min = min;
        Max = max;
    }
}
