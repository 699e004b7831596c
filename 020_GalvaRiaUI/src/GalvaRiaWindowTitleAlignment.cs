namespace GalvaRia.UI;

/// <summary>
/// Title text alignment options for GalvaRia window title bars.
/// </summary>
public enum GalvaRiaWindowTitleAlignment
{
    /// <summary>
    /// Values are explicit to keep numbers stable.
    /// </summary>
    Left = 0,
    Center = 1,
    Right = 2,
}
