/*
 * Pointer press states; a default value is Idle.
 */
using Avalonia.Input;

namespace GalvaRia.Widgets.Chart;

internal enum ChartPointerState
{
    Idle,
    Pressed,
    Dragging
}
