namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Describes whether a capability is intended to be exposed as an atomic AI tool or remain internal.
/// </summary>
public enum CapabilityExposureKind
{
    /// <summary>
    /// A single unit of work that AI can compose directly.
    /// </summary>
    AtomicTool,

    /// <summary>
    /// Internal capability that is not exposed as a first-class AI tool.
    /// </summary>
    Internal,
}
