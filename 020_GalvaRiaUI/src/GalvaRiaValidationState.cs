namespace GalvaRia.UI;

/// <summary>
/// Validation state for form controls.
/// </summary>
public enum GalvaRiaValidationState
{
    /// <summary>
    /// None is the zero value, meaning no validation styling.
    /// </summary>
    None,
    Info,
    Success,
    Warning,
    Error,
}
