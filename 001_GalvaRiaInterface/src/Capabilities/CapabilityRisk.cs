namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Confirmation/risk labels consumed by AI policy and permission projection.
/// </summary>
public enum CapabilityRisk
{
    /// <summary>
    /// ReadOnly is the enum default, so an unset risk reads as read-only.
    /// </summary>
    ReadOnly,
    UiMutation,
    PreferenceMutation,
    SensitiveOperation,
}
