/*
 * Event that carries its payload as a single Data string, which defaults to empty.
 */
namespace GalvaRia.Model.Events.Chart;

public sealed class IndicatorSquareInstallChangedEvent
{
    public string Data { get; init; } = string.Empty;
}
