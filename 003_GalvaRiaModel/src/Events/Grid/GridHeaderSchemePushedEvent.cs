/*
 * Push event that carries its payload as a single Data string, which defaults to empty.
 */
namespace GalvaRia.Model.Events.Grid;

public sealed class GridHeaderSchemePushedEvent
{
    public string Data { get; init; } = string.Empty;
}
