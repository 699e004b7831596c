/*
 * Holds one special chart grid line: its price level, line type and brush.
 */
using Avalonia.Media;

namespace GalvaRia.Widgets.Chart
{
    public class SpecialGridLine
    {
        public double Price { get; init; }

        public SpecialGridLineType LineType { get; init; }

        public IBrush Brush { get; init; }
    }
}
