/*
 * Holds one RenderIr plot series: its metadata and one nullable value per index. It counts changes
 * to historical values so drawing code can tell when older data was rewritten.
 */
namespace GalvaRia.Widgets.Chart;

public sealed class RenderIrSeriesState
{
    internal object DrawingIdentity { get; } = new();

    public string PlotId { get; set; } = string.Empty;

    public int PaneId { get; set; }

    public int SourceIndex { get; set; } = -1;

    public int FieldIndex { get; set; } = -1;

    public string Kind { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Display { get; set; } = string.Empty;

    public string ColorKey { get; set; } = string.Empty;

    public int LineWidth { get; set; } = 1;

    public string StyleId { get; set; } = string.Empty;

    public bool HasLineStyleFromRenderIr { get; set; }

    public bool IsDashedFromRenderIr { get; set; }

    public List<double?> Values { get; } = [];

    internal long HistoricalDrawingRevision { get; private set; }

    /// <summary>
    /// The indexer requires an existing slot. The revision rises only when a value below
    /// previousRowCount - 2 actually changes. For example, with previousRowCount 100, indexes 0 to
    /// 97 count and 98 and 99 do not. The unsigned cast keeps negative indexes out of the count.
    /// </summary>
    internal void SetValue(
        int index,
        double? value,
        int previousRowCount)
    {
        if ((uint)index < (uint)Math.Max(0, previousRowCount - 2) &&
            !Nullable.Equals(Values[index], value))
        {
            HistoricalDrawingRevision++;
        }

        Values[index] = value;
    }
}
