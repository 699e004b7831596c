/*
 * Chart invalidation flags plus pointer and crosshair states. The flags combine bitwise, so
 * MainGeometry is 5 and Full, every bit set, is 7.
 */
using System;

namespace GalvaRia.Widgets.Chart;

[Flags]
internal enum ChartInvalidationKind
{
    None = 0,
    Visual = 1,
    Interaction = 2,
    Geometry = 4,
    AllLayers = Visual | Interaction,
    MainVisual = Visual,
    MainGeometry = Visual | Geometry,
    Full = Visual | Interaction | Geometry,
}

internal enum ChartPointerState
{
    Idle,
    Pressed,
    Dragging,
}

internal enum CrosshairDisplayMode
{
    Disabled,
    Hidden,
    Visible
}
