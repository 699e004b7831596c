/*
 * Immutable records that carry outcomes, drag-gesture requests with screen coordinates, and
 * price-bar snapshots across the capability ports. They hold data only; the sole behaviour is a
 * series constructor that fills in missing bar times.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public sealed record WorkspaceCustomPageResult(bool Success, string Message, Guid? PageId = null);

public sealed record WorkspaceWidgetDragRequest(
    WorkspaceWidgetDragPhase Phase,
    Guid GestureId,
    Guid? WorkspacePageId,
    string WidgetKey,
    int ScreenX,
    int ScreenY);

/// <summary>
/// Dropped and CanDrop default to false, so a result built from only Success and Message reports
/// neither.
/// </summary>
public sealed record WorkspaceWidgetDragResult(
    bool Success,
    string Message,
    Guid? WorkspacePageId = null,
    bool Dropped = false,
    bool CanDrop = false);

/// <summary>
/// Volume and Position must be passed, even as null, while Amount may be omitted.
/// </summary>
public sealed record CandleBarSnapshot(string DateTime, double Open, double High, double Low, double Close, double? Volume, double? Position, double? Amount = null);

public sealed record CandleSeriesSnapshot(IReadOnlyList<double> Closes, IReadOnlyList<double> Highs, IReadOnlyList<double> Lows, IReadOnlyList<string> DateTimes)
{
    /// <summary>
    /// For producers without bar times; DateTimes is then empty.
    /// </summary>
    public CandleSeriesSnapshot(IReadOnlyList<double> Closes, IReadOnlyList<double> Highs, IReadOnlyList<double> Lows)
        : this(Closes, Highs, Lows, Array.Empty<string>())
    {
    }
}
