namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Stable capability-event attempt-status vocabularies shared by producers
/// and UI-origin audit projections.
/// </summary>
public static class CapabilityAttemptStatuses
{
    /// <summary>
    /// Compared as exact strings by producers and audit projections.
    /// </summary>
    public const string Success = "success";
    public const string Failed = "failed";
}
