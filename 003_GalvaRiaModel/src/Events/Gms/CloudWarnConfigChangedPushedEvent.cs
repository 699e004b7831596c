/*
 * Push event that carries its payload as a single Data string, which defaults to empty.
 */
namespace GalvaRia.Model.Events.Gms;

public sealed class CloudWarnConfigChangedPushedEvent
{
    public string Data { get; init; } = string.Empty;
}
