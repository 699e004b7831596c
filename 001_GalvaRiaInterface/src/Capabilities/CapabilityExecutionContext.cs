/*
 * Describes who invoked a capability and whether it was confirmed; FromAi sets Source to "ai".
 */
namespace GalvaRia.Interface.Capabilities;

public sealed record CapabilityExecutionContext(
    string Source,
    string? Caller = null,
    bool IsConfirmed = false,
    string? TraceId = null)
{
    public static CapabilityExecutionContext FromAi(bool isConfirmed = false) => new("ai", IsConfirmed: isConfirmed);
}
