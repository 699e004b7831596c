/*
 * Bit flags for the parts of a chart that need redrawing.
 */
using System;

namespace GalvaRia.Widgets.Chart;

[Flags]
internal enum ChartInvalidationKind
{
    None = 0,
    Visual = 1 << 0,
    Interaction = 1 << 1,
    Geometry = 1 << 2,

    /// <summary>
    /// Composites are ORed bits; MainVisual has the same value as Visual.
    /// </summary>
    AllLayers = Visual | Interaction,
    MainVisual = Visual,
    MainGeometry = Visual | Geometry,
    Full = Visual | Interaction | Geometry
}
