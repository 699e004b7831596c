namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Stable lifetime constants.
/// </summary>
public static class CapabilityEvidenceLifetimes
{
    /// <summary>
    /// Five-minute invalidation window declared by provider evidence.
    /// </summary>
    public const long RealtimeObservationMs = 300_000;
}
