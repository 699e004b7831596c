/*
 * Push event that carries its payload as a single Data string, which defaults to empty.
 */
namespace GalvaRia.Model.Events.Instrument;

public sealed class CodeDbUpdatePushedEvent
{
    public string Data { get; init; } = string.Empty;
}
