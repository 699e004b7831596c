/*
 * Event-argument types for chart notifications. Each derives from the empty ChartEventArgs base
 * and carries data for one kind of change, such as crosshair movement, viewport shifts, data
 * loads, candle updates, security or period switches, rights changes and cloud-warn drawing
 * actions. All properties are init-only except DrawingEventArgs.StringPayload, which handlers can
 * still change after the object is created.
 */
using Avalonia;
using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

public class ChartEventArgs : EventArgs
{
    public ChartEventArgs() { }
}

public class CrosshairMovedEventArgs : ChartEventArgs
{
    public Point Position { get; init; }
    /// <summary>
    /// Nullable, so having no hovered candle can be shown without a sentinel index.
    /// </summary>
    public int? HoveredCandleIndex { get; init; }
    public DateTime? CurrentDateTime { get; init; }
}

public class ViewPortChangedEventArgs : ChartEventArgs
{
    public int VisibleStartIndex { get; init; }
    public int VisibleCount { get; init; }
}

public class DataLoadedEventArgs : ChartEventArgs
{
    public int CandleCount { get; init; }
}

public class CandleUpdatedEventArgs : ChartEventArgs
{
    public CandleItem? Candle { get; init; }
    public int Index { get; init; }
}

public class IndicatorEventArgs : ChartEventArgs
{
    public string IndicatorId { get; init; } = string.Empty;
    public object? Payload { get; init; }
}

public class LocateCandleRequestedEventArgs : ChartEventArgs
{
    public DateTime TargetTime { get; init; }
    public DateTime? EndTime { get; init; }
    public int HighlightFrames { get; init; }
}

public class DrawingEventArgs : ChartEventArgs
{
    /// <summary>
    /// 通用字符串载荷
    /// </summary>
    public string? StringPayload { get; set; }
}

public sealed class DrawingCloudWarnAtPriceEventArgs : ChartEventArgs
{
    public double Price { get; init; }
}

public sealed class DrawingCloudWarnModeChangedEventArgs : ChartEventArgs
{
    public bool IsActive { get; init; }
}

public class SecurityChangedEventArgs : ChartEventArgs
{
    public Security? Security { get; init; }
}

public class PeriodChangedEventArgs : ChartEventArgs
{
    /// <summary>
    /// A sender that leaves Period unset produces Period._bad_value, so receivers should treat that
    /// value as "not set".
    /// </summary>
    public Period Period { get; init; } = Period._bad_value;
}

public class LayerDisplayChangedEventArgs : ChartEventArgs
{
    public int SubChartIndex { get; init; }
}

public class WatchListChangedEventArgs : ChartEventArgs
{
    public Security? Security { get; init; }
}

public class RightChangedEventArgs : ChartEventArgs
{
    public RightStatus Status { get; init; }
    public bool IsVolumeExclude { get; init; }
}

public class HistoryTrendEventArgs : ChartEventArgs
{
    public Security? Security { get; init; }
    public DateTime HistoryDate { get; init; }
    /// <summary>
    /// Defaults to true, so a sender for any other kind of request must set it to false explicitly.
    /// </summary>
    public bool IsFromDoubleClick { get; init; } = true;
    public bool IsLatestCandle { get; init; }
    public bool IsRightsOff { get; init; }
}
