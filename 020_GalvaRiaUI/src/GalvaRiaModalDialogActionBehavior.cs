namespace GalvaRia.UI;

/// <summary>
/// Describes how a built-in modal dialog button should behave.
/// </summary>
public enum GalvaRiaModalDialogActionBehavior
{
    /// <summary>
    /// Confirm is the zero value and the default.
    /// </summary>
    Confirm,
    Cancel,
    RestoreDefaults,
    Custom,
}
