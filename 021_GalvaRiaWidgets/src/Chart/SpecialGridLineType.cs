using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FuturesCharting.Enums;
using FuturesCharting.GridLines;
using FuturesCharting.Models;
using GalvaRia.Widgets.StreamingListBase;
using FuturesCharting;
using GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Each member names one special horizontal line drawn against the price axis.
/// </summary>
public enum SpecialGridLineType
{
    PreClose,
    LimitUp,
    LimitDown
}
