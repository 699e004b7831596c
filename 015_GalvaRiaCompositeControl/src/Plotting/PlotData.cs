namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 绘图数据：共享的 X 值、按 X 对齐的系列、可选类别标签与标记点。
/// A downsampled copy keeps, per point, the index it had in the full data (OriginalIndices), so
/// discrete x positions and tooltips still address the full data.
/// </summary>
public sealed class PlotData
{
    /// <summary>
    /// X value of every point, ascending. On a continuous axis these are the positions; on discrete
    /// and category axes the point index is used instead.
    /// </summary>
    public List<double> XValues { get; } = new();

    /// <summary>Series aligned with XValues; a shorter series reads as NaN past its end.</summary>
    public List<PlotSeries> Series { get; } = new();

    /// <summary>Optional text per point for a category axis; entries may be null.</summary>
    public string[] CategoryLabels { get; set; } = Array.Empty<string>();

    /// <summary>When set, the y axis starts here instead of at the data minimum.</summary>
    public double? FixedYMin { get; set; }

    /// <summary>When set, the y axis ends here instead of at the data maximum.</summary>
    public double? FixedYMax { get; set; }

    /// <summary>Index in the full data of each point; null means each point is its own index.</summary>
    public List<int>? OriginalIndices { get; set; }

    /// <summary>Points drawn over the series, e.g. break-even or strike markers.</summary>
    public List<PlotMarker> Markers { get; } = new();

    /// <summary>
    /// Point count: XValues when present, otherwise the longest series.
    /// </summary>
    public int GetPointCount()
    {
        if (XValues.Count > 0)
        {
            return XValues.Count;
        }

        int count = 0;
        foreach (var series in Series)
        {
            count = Math.Max(count, series.Values.Count);
        }

        return count;
    }

    /// <summary>The x value of a point; a point without one uses its index.</summary>
    public double ResolveXValue(int index)
    {
        return index >= 0 && index < XValues.Count ? XValues[index] : index;
    }

    /// <summary>The point's index in the full data it was taken from.</summary>
    public int ResolveOriginalIndex(int index)
    {
        return OriginalIndices is { } indices && index >= 0 && index < indices.Count ? indices[index] : index;
    }

    public bool TryGetCategoryLabel(int index, out string label)
    {
        if (index >= 0 && index < CategoryLabels.Length && CategoryLabels[index] is { } text)
        {
            label = text;
            return true;
        }

        label = string.Empty;
        return false;
    }

    /// <summary>
    /// Appends a point taken from other data, keeping its original index and, when the label array
    /// has room, its category label.
    /// </summary>
    public void AppendMappedPoint(double xValue, int originalIndex, string? categoryLabel)
    {
        int index = XValues.Count;
        XValues.Add(xValue);
        (OriginalIndices ??= new List<int>()).Add(originalIndex);
        if (categoryLabel is not null && index < CategoryLabels.Length)
        {
            CategoryLabels[index] = categoryLabel;
        }
    }

    /// <summary>
    /// One line series over the point indices 0..n-1, e.g. a small price curve.
    /// </summary>
    public static PlotData Sparkline(IReadOnlyList<double> values, string color, string name)
    {
        var data = new PlotData();
        var series = new PlotSeries { Name = name, Color = color, Type = PlotSeriesType.Line };
        for (int i = 0; i < values.Count; i++)
        {
            data.XValues.Add(i);
            series.Values.Add(values[i]);
        }

        data.Series.Add(series);
        return data;
    }
}

/// <summary>
/// 一条系列：按 PlotData.XValues 对齐的值，NaN 表示缺失点。
/// </summary>
public sealed class PlotSeries
{
    /// <summary>Shown in the legend and tooltip; also keys the renderer's point cache.</summary>
    public string Name { get; set; } = string.Empty;

    public PlotSeriesType Type { get; set; } = PlotSeriesType.Line;

    /// <summary>Brush key (or #colour) of the series.</summary>
    public string Color { get; set; } = PlotBrushKeys.DataTrendLine;

    /// <summary>Areas and bars above the reference line take the rise colour, below it the fall colour.</summary>
    public bool ColorBySign { get; set; }

    /// <summary>Draws a dashed line from each shown point down to the baseline.</summary>
    public bool ShowDropLine { get; set; }

    /// <summary>Draws a dot on every point.</summary>
    public bool ShowPoints { get; set; }

    public double LineThickness { get; set; } = 1.5;

    public double FillOpacity { get; set; } = 0.15;

    public double PointRadius { get; set; } = 3;

    public List<double> Values { get; } = new();
}

/// <summary>
/// A marked point in data coordinates, optionally with a dashed horizontal line through it.
/// </summary>
public sealed class PlotMarker
{
    public double X { get; set; }

    public double Y { get; set; }

    /// <summary>Brush key of the marker.</summary>
    public string Color { get; set; } = PlotBrushKeys.AxisLabel;

    public bool ShowHorizontalLine { get; set; }
}
