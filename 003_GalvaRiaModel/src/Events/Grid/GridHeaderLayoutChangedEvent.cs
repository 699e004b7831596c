/*
 * Reports a grid header layout change. If unset, the scheme key is empty and the frozen column
 * count is 0.
 */
namespace GalvaRia.Model.Events.Grid;

public sealed class GridHeaderLayoutChangedEvent
{
    public string SchemeKey { get; init; } = string.Empty;
    public int FrozenColumnCount { get; init; }
}
