/*
 * Plain runtime models for chart drawings. DrawingItem holds an item's identity, period data,
 * style and its list of DrawingAnchor points, with optional multi-line and two-line configurations
 * for tools that draw several price levels. DrawingAnchor keeps a point's bar distance, time and
 * prices. It stores its "display time is estimated" flag as a key inside its ExtraProperty
 * dictionary, so the flag lives wherever that dictionary goes.
 */
using GalvaRia.Interface.Chart;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

internal sealed class DrawingAnchor
{
    /// <summary>
    /// Only the presence of this key matters; the getter never reads its value.
    /// </summary>
    internal const string EstimatedDisplayTimeKey = "__EstimatedDisplayTime";

    private DateTime _currentDisplayTime;

    public DrawingAnchor()
    {
    }

    public DrawingAnchor(int distance, DateTime time, double price, double openPrice = double.NaN)
    {
        Distance = distance;
        RealTime = time;
        Price = price;
        OpenPrice = openPrice;
        // Goes through the setter, so a new anchor starts with no estimated flag.
        CurrentDisplayTime = time;
    }

    public int Distance { get; set; }
    internal int? ProtocolDistance { get; set; }
    /// <summary>
    /// The parameterless constructor leaves RealTime at DateTime.MinValue and both prices at NaN.
    /// </summary>
    public DateTime RealTime { get; set; } = DateTime.MinValue;
    public DateTime CurrentDisplayTime
    {
        get => _currentDisplayTime;
        // Any new display time clears the estimated flag. Code that sets both must set
        // CurrentDisplayTime first and IsDisplayTimeEstimated after it, or the flag is lost.
        set
        {
            _currentDisplayTime = value;
            ExtraProperty.Remove(EstimatedDisplayTimeKey);
        }
    }

    internal bool IsDisplayTimeEstimated
    {
        get => ExtraProperty.ContainsKey(EstimatedDisplayTimeKey);
        set
        {
            if (value)
            {
                ExtraProperty[EstimatedDisplayTimeKey] = "1";
                return;
            }

            // Removing a key that is absent does nothing, so clearing an unset flag is harmless.
            ExtraProperty.Remove(EstimatedDisplayTimeKey);
        }
    }

    public double Price { get; set; } = double.NaN;
    public double OpenPrice { get; set; } = double.NaN;
    public Dictionary<string, string> ExtraProperty { get; } = [];
}

/// <summary>
/// One price level of a multi-level drawing, with optional style values and a label alongside the
/// level's Value.
/// </summary>
internal sealed class MultiLineItem
{
    public int Index { get; set; }
    public double Value { get; set; }
    public bool IsVisible { get; set; } = true;
    public string? BrushKey { get; set; }
    public double? Opacity { get; set; }
    public double? Width { get; set; }
    public DrawingDashStyle? DashStyle { get; set; }
    public string? Label { get; set; }
    public double? Price { get; set; }
    public Dictionary<string, string> ExtraAttributes { get; } = [];
}

internal sealed class MultiLineConfig
{
    public List<MultiLineItem> Lines { get; } = [];
}

/// <summary>
/// Defaults give a profit line at Value 0.10 and a loss line at -0.05, both at opacity 0.15, with
/// text shown and percent mode on. Each TwoConfig creates its own line objects, so editing one
/// item's lines leaves other items alone.
/// </summary>
internal sealed class TwoConfig
{
    public MultiLineItem ProfitLine { get; set; } = new()
    {
        Index = 1,
        Value = 0.10,
        IsVisible = true,
        BrushKey = "Brush.Green6",
        Opacity = 0.15,
        Label = "目标"
    };

    public MultiLineItem LossLine { get; set; } = new()
    {
        Index = 2,
        Value = -0.05,
        IsVisible = true,
        BrushKey = "Brush.Red6",
        Opacity = 0.15,
        Label = "止损"
    };

    public bool ShowText { get; set; } = true;
    public bool IsPercentMode { get; set; } = true;
}

/// <summary>
/// PreviousIsCrossPeriod stays null when no earlier value is supplied, and ApplyToNewLines defaults
/// to true.
/// </summary>
internal sealed class DrawingFeatureEventArgs : DrawingEventArgs
{
    public DrawingItem? Item { get; init; }
    public bool? PreviousIsCrossPeriod { get; init; }
    public bool ApplyToNewLines { get; init; } = true;
}

/// <summary>
/// Runtime chart overlay item.
/// </summary>
internal sealed class DrawingItem
{
    /// <summary>
    /// Each new item gets a fresh GUID written as 32 hex digits with no hyphens (the "N" format).
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public long? CloudLineId { get; set; }
    /// <summary>
    /// Id this line is known by outside the chart (cloud protocol or AI); kept when a cloud copy
    /// replaces the local line, so references made earlier still find it.
    /// </summary>
    public string? ExternalReferenceId { get; set; }
    public DrawingToolType ToolType { get; set; }
    public bool IsVisible { get; set; } = true;
    public string? LineName { get; set; }
    /// <summary>
    /// IsCrossPeriod, SourcePeriod and Period drive CrossPeriodDrawingVisibility, which sizes
    /// SourcePeriod first and falls back to Period.
    /// </summary>
    public bool IsCrossPeriod { get; set; }
    public string? SourcePeriod { get; set; }
    public string? Period { get; set; }
    public bool IsLocked { get; set; }
    public bool ExtendLine { get; set; }
    public DrawingStyle Style { get; set; } = new();
    /// <summary>
    /// Filled in click order by DrawingToolBase.OnMouseDown; during placement it may hold one
    /// preview anchor beyond DrawingToolContext.PlacedAnchorCount.
    /// </summary>
    public List<DrawingAnchor> KeyPoints { get; } = [];
    public DrawingAnchor? BasePoint { get; set; }
    public Dictionary<string, string> ExtraAttributes { get; } = [];
    public bool IsSelected { get; set; }
    public bool IsTextEditing { get; set; }
    /// <summary>
    /// Starts at -1, which is outside every valid KeyPoints index.
    /// </summary>
    public int HoveredAnchorIndex { get; set; } = -1;
    public MultiLineConfig? MultiLines { get; set; }
    public TwoConfig? TwoConfig { get; set; }
}

/// <summary>
/// Runtime rendering style of a drawing item.
/// </summary>
internal sealed class DrawingStyle
{
    /// <summary>
    /// Colors here are brush keys such as "Brush.Yellow6", not color values; TextColor and
    /// TextOpacity are nullable and start unset.
    /// </summary>
    public string LineColor { get; set; } = "Brush.Yellow6";
    public double LineOpacity { get; set; } = 1.0;
    public double LineWidth { get; set; } = 1.0;
    public DrawingDashStyle DashStyle { get; set; }
    public bool BackgroundEnabled { get; set; }
    public string BackgroundColor { get; set; } = "Brush.Yellow6";
    public double BackgroundOpacity { get; set; } = 0.15;
    public string? TextFontFamilyName { get; set; }
    public double FontSize { get; set; } = 12.0;
    public string? TextColor { get; set; }
    public double? TextOpacity { get; set; }
    public bool TextBold { get; set; }
    public bool TextUnderline { get; set; }
    public bool BorderEnabled { get; set; }
    public string BorderColor { get; set; } = "Brush.Yellow6";
    public double BorderOpacity { get; set; } = 1.0;
    public double BorderWidth { get; set; } = 1.0;
    public DrawingDashStyle BorderDashStyle { get; set; }
    public int ArrowType { get; set; }
}
