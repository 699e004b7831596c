using System.Collections.Generic;
using Avalonia;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// What the crosshair shows: the price text of its sliders and the panel it is over.
/// </summary>
internal static class CrosshairDisplayHelper
{
    /// <summary>
    /// The slider text is the axis label of the same price, so both read the same.
    /// </summary>
    internal static string FormatSliderPrice(double price, Security? security, YAxisCoordinateType coordinateType, double percentBasePrice) =>
        AxisRenderer.FormatPrice(price, security, coordinateType, percentBasePrice);

    /// <summary>
    /// chartIdx is 0 for the main plot and i + 1 for sub plot i; -1 when the y lies in no plot.
    /// Edges count as inside.
    /// </summary>
    internal static (bool inside, int chartIdx) HitTestPlotArea(double mouseY, Rect mainPlotArea, IReadOnlyList<Rect> subPlotAreas)
    {
        if (mouseY >= mainPlotArea.Top && mouseY <= mainPlotArea.Bottom)
        {
            return (true, 0);
        }

        for (int i = 0; i < subPlotAreas.Count; i++)
        {
            if (mouseY >= subPlotAreas[i].Top && mouseY <= subPlotAreas[i].Bottom)
            {
                return (true, i + 1);
            }
        }

        return (false, -1);
    }
}
