/*
 * Lists what a crosshair overlay reads from its chart host: crosshair state, plot and axis areas,
 * and the theme. A change event signals when the crosshair state should be read again.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart
{
    public interface ISinglePanelCrosshairOverlayHost
    {
        event EventHandler CrosshairStateChanged;

        bool IsCrosshairVisible { get; }

        Point CrosshairPosition { get; }

        double CrosshairPrice { get; }

        string CrosshairTimeText { get; }

        Security CrosshairSecurity { get; }

        Rect MainPlotArea { get; }

        /// <summary>
        /// Hosts that do not implement this return an empty list, meaning the chart has no sub-plot
        /// areas.
        /// </summary>
        IReadOnlyList<Rect> SubPlotAreas => Array.Empty<Rect>();

        Rect LeftAxisArea { get; }

        Rect RightAxisArea { get; }

        Rect BottomAxisArea { get; }

        ChartThemeAdapter Theme { get; }
    }
}
