namespace GalvaRia.UI;

/// <summary>
/// Chooses the footer action chrome for GalvaRia modal dialogs.
/// </summary>
public enum GalvaRiaModalDialogFooterStyle
{
    /// <summary>
    /// Inline is the zero value and the default.
    /// </summary>
    Inline,
    FilledBar,
}
