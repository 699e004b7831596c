namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Direction of a background gradient read from a drawing's "gradientDirection" style; a missing
/// style means Vertical.
/// </summary>
internal enum BackgroundGradientDirection
{
    Vertical = 0,
    Horizontal = 1,
}
