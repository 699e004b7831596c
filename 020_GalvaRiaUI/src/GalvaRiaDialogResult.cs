namespace GalvaRia.UI;

/// <summary>
/// Outcome of a GalvaRia dialog.
/// </summary>
public enum GalvaRiaDialogResult
{
    /// <summary>
    /// None is the zero value, so it is also what an unset result holds.
    /// </summary>
    None,
    Confirmed,
    Cancelled,
}
