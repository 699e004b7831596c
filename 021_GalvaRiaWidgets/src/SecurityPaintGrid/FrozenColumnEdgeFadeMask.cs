using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// Opacity mask for scrolled columns: once the grid is scrolled horizontally, the cells fade in
/// over a short strip after the frozen columns' edge, so content sliding under the frozen columns
/// does not end in a hard cut.
/// </summary>
internal sealed class FrozenColumnEdgeFadeMask
{
    private const double FadeWidth = 16;

    private double _preparedStart = double.NaN;

    /// <summary>
    /// Set by a successful TryPrepare; its points are in drawing coordinates.
    /// </summary>
    public IBrush? Brush { get; private set; }

    /// <summary>
    /// False when nothing is scrolled or the scrollable area is too narrow for the fade.
    /// </summary>
    public bool TryPrepare(double horizontalOffset, double scrollableStart, double right)
    {
        if (horizontalOffset <= 0 || !double.IsFinite(scrollableStart) || !double.IsFinite(right) ||
            right - scrollableStart <= FadeWidth)
        {
            return false;
        }

        if (Brush == null || _preparedStart != scrollableStart)
        {
            Brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(scrollableStart, 0, RelativeUnit.Absolute),
                EndPoint = new RelativePoint(scrollableStart + FadeWidth, 0, RelativeUnit.Absolute),
                GradientStops =
                {
                    new GradientStop(Colors.Transparent, 0),
                    new GradientStop(Colors.Black, 1)
                }
            };
            _preparedStart = scrollableStart;
        }

        return true;
    }
}
