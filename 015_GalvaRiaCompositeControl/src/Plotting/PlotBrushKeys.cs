/*
 * Resource key strings for plot brushes, all under the Brush. prefix.
 */
namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// Plotting 组合层使用的静态 Brush 键。
/// 这些键必须由宿主提供统一资源，组合层不再维护兜底颜色。
/// </summary>
public static class PlotBrushKeys
{
    public const string DataRise = "Brush.DataRise";
    public const string DataFall = "Brush.DataFall";
    public const string DataTrendLine = "Brush.DataTrendLine";
    /// <summary>
    /// Constant names differ from key text, so Divider and Grid both read Divider resources and
    /// Axis reads a border resource.
    /// </summary>
    public const string Divider = "Brush.Divider08";
    public const string Grid = "Brush.Divider04";
    public const string Axis = "Brush.Border12";
    public const string AxisLabel = "Brush.TextSecondary";
    public const string EmptyText = "Brush.TextTertiary";
}
