namespace GalvaRia.UI;

/// <summary>
/// Z-index tokens.
/// Tailwind uses comparable layer ordering for overlays.
/// </summary>
public static class ZIndexKeys
{
    /// <summary>
    /// Gaps between layers leave room for values in between; a higher value draws above a lower
    /// one.
    /// </summary>
    public const int Base = 0;
    public const int Elevated = 10;
    public const int Drawer = 100;
    public const int Modal = 200;
    public const int Toast = 300;
    public const int Tooltip = 400;
    public const int System = 9999;
}
