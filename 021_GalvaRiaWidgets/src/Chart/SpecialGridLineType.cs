/*
 * Kinds of special grid line: PreClose, LimitUp and LimitDown.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GalvaRia.Widgets.StreamingListBase;

namespace GalvaRia.Widgets.Chart;

public enum SpecialGridLineType
{
    PreClose,
    LimitUp,
    LimitDown
}
