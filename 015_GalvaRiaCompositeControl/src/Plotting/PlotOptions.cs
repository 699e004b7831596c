namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 图表选项：坐标轴、交互与外观。Every part has defaults, so a caller sets only what differs.
/// </summary>
public sealed class PlotOptions
{
    public XAxisOptions XAxis { get; set; } = new();

    public YAxisOptions YAxis { get; set; } = new();

    public InteractionOptions Interaction { get; set; } = new();

    public VisualOptions Visual { get; set; } = new();
}

public sealed class XAxisOptions
{
    public AxisType Type { get; set; } = AxisType.Discrete;

    /// <summary>Time means the x values are Unix milliseconds.</summary>
    public XAxisDataType DataType { get; set; } = XAxisDataType.Time;

    /// <summary>Format of axis labels: a date format for time values, a numeric format otherwise.</summary>
    public string LabelFormat { get; set; } = "HH:mm";

    /// <summary>Format of the x value in the tooltip title; null uses LabelFormat.</summary>
    public string? TooltipFormat { get; set; }

    public bool ShowGridLines { get; set; } = true;

    /// <summary>Point indices that get an axis label; null spreads labels evenly.</summary>
    public IReadOnlyList<int>? TickIndices { get; set; }
}

public sealed class YAxisOptions
{
    public bool ShowGridLines { get; set; } = true;

    /// <summary>Number of labelled values on the axis, ends included.</summary>
    public int TickCount { get; set; } = 5;

    /// <summary>Optional horizontal reference line, e.g. zero profit.</summary>
    public ReferenceLineConfig? ReferenceLine { get; set; }
}

public sealed class ReferenceLineConfig
{
    /// <summary>Y value of the line; NaN puts it in the vertical middle of the chart.</summary>
    public double Value { get; set; }

    /// <summary>Brush key of the line; null uses the axis colour.</summary>
    public string? Color { get; set; }

    /// <summary>The y range is made symmetric around Value, so the line sits in the middle.</summary>
    public bool IsSymmetricCenter { get; set; }

    public bool IsDashed { get; set; } = true;
}

public sealed class InteractionOptions
{
    public bool ShowCrosshair { get; set; } = true;

    public bool ShowTooltip { get; set; } = true;

    /// <summary>Tooltip title from (x value, point index); null formats the x value.</summary>
    public Func<double, int, string>? TooltipTitleProvider { get; set; }

    /// <summary>Tooltip line from (y value, point index); null shows "series: value".</summary>
    public Func<double, int, string>? TooltipValueProvider { get; set; }
}

public sealed class VisualOptions
{
    public bool ShowAxis { get; set; } = true;

    public bool ShowGrid { get; set; } = true;

    public bool ShowLegend { get; set; }
}
