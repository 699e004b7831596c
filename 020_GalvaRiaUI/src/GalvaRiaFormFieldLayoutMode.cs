namespace GalvaRia.UI;

/// <summary>
/// Declares the intended layout direction for field controls.
/// </summary>
public enum GalvaRiaFormFieldLayoutMode
{
    /// <summary>
    /// Vertical is the zero value and the default.
    /// </summary>
    Vertical,
    Horizontal,
}
