/*
 * Describes one special chart grid line: its price, line type and optional brush.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Model.Models;

namespace GalvaRia.Widgets.Chart;

public class SpecialGridLine
{
    public double Price { get; init; }
    public SpecialGridLineType LineType { get; init; }
    public IBrush? Brush { get; init; }
}
