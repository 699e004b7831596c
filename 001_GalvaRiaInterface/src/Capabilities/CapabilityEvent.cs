/*
 * Immutable event record with optional capability id and trace id; Type holds strings like the
 * constant below.
 */
namespace GalvaRia.Interface.Capabilities;

public sealed record CapabilityEvent(
    string Type,
    string? CapabilityId,
    string Source,
    string Message,
    DateTime Timestamp,
    string? TraceId = null)
{
    public const string CapabilityExecutedType = "capability.executed";
}
