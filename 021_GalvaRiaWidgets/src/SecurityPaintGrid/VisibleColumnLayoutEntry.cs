/*
 * Describes one visible column as a read-only value: which field it shows, its column index,
 * whether it is frozen, and its screen position, width and drawable range.
 */
using GalvaRia.Model;

namespace GalvaRia.Widgets.SecurityPaintGrid;

internal readonly struct VisibleColumnLayoutEntry {
    public QuoteField Field {
        get;
    }
    public int ColumnIndex {
        get;
    }
    public bool IsFrozen {
        get;
    }
    public double ScreenLeft {
        get;
    }
    public double Width {
        get;
    }
    /// <summary>
    /// Computed on every read rather than stored, so it always matches ScreenLeft and Width; for
    /// example, a ScreenLeft of 120 and a Width of 80 give 200.
    /// </summary>
    public double ScreenRight => ScreenLeft + Width;
    public double DrawableLeft {
        get;
    }
    public double DrawableRight {
        get;
    }

    /// <summary>
    /// The drawable bounds are stored as passed in and are never derived from ScreenLeft or Width;
    /// nothing here checks their order.
    /// </summary>
    public VisibleColumnLayoutEntry(QuoteField field, int columnIndex, bool isFrozen, double screenLeft, double width, double drawableLeft, double drawableRight) {
        Field = field;
        ColumnIndex = columnIndex;
        IsFrozen = isFrozen;
        ScreenLeft = screenLeft;
        Width = width;
        DrawableLeft = drawableLeft;
        DrawableRight = drawableRight;
    }
}
