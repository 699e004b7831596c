/*
 * Crosshair modes; Disabled is first and so is the default.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

internal enum CrosshairDisplayMode
{
    Disabled,
    Hidden,
    Visible
}
