namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Data sensitivity label used for UI/AI permission and audit decisions.
/// </summary>
public enum CapabilityDataSensitivity
{
    /// <summary>
    /// Public is the enum default, so an unset sensitivity reads as Public.
    /// </summary>
    Public,
    Account,
    Diagnostics,
}
