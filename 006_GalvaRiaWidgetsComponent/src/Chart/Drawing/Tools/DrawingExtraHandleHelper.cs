/*
 * Works out the eight resize handles of a rectangle spanned by two key points, finds which handle
 * a pointer is on, and chooses a cursor and an allowed movement for that handle. It also applies a
 * drag by copying the anchor's price or its horizontal fields onto the matching edge. Every method
 * uses the same handle index, running clockwise from the first point.
 */
using Avalonia.Input;
using Avalonia; // For Point

using GalvaRia.Widgets.Component.Chart.Drawing.Runtime; // For DrawingItem, DrawingControlPointMovement

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal static class DrawingExtraHandleHelper
{
    // 8-handle system: 0:Top-Left, 1:Top, 2:Top-Right, 3:Right, 4:Bottom-Right, 5:Bottom, 6:Bottom-Left, 7:Center-Left
    public static IReadOnlyList<Point> GetRect8Handles(Point a, Point b)
    {
        // Edge handles sit at midpoints. For example, a=(0,0) and b=(10,4) give
        // (0,0),(5,0),(10,0),(10,2),(10,4),(5,4),(0,4),(0,2), in index order.
        var mx = (a.X + b.X) / 2.0;
        var my = (a.Y + b.Y) / 2.0;
        return [a, new Point(mx, a.Y), new Point(b.X, a.Y), new Point(b.X, my), b, new Point(mx, b.Y), new Point(a.X, b.Y), new Point(a.X, my)];
    }
    /// <summary>
    /// Top and bottom edge handles move only vertically and side handles only horizontally. Corners
    /// and any other index move freely.
    /// </summary>
    public static DrawingControlPointMovement GetRectHandleMovement(int handleIndex) =>
        handleIndex switch { 1 or 5 => DrawingControlPointMovement.VerticalOnly, 3 or 7 => DrawingControlPointMovement.HorizontalOnly, _ => DrawingControlPointMovement.Free };
        
    public static StandardCursorType GetRectHandleCursor(DrawingItem item, int handleIndex, IDrawingProjection projection)
    {
        // With fewer than two points, or an index outside 0–7, the cursor falls back to
        // SizeWestEast.
        if (item.KeyPoints.Count < 2) return StandardCursorType.SizeWestEast;
        
        // Horizontal lines
        if (handleIndex == 1 || handleIndex == 5) return StandardCursorType.SizeNorthSouth;
        // Vertical lines
        if (handleIndex == 3 || handleIndex == 7) return StandardCursorType.SizeWestEast;
        
        if (handleIndex is not 0 and not 2 and not 4 and not 6)
            return StandardCursorType.SizeWestEast;
            
        // A corner's cursor follows the projected box's shape. For example, width 100 and height
        // 40 give SizeWestEast, and equal sides also give SizeWestEast.
        var a = projection.Project(item.KeyPoints[0]);
        var b = projection.Project(item.KeyPoints[1]);
        var width = Math.Abs(b.X - a.X);
        var height = Math.Abs(b.Y - a.Y);
        if (!double.IsFinite(width) || !double.IsFinite(height))
            return StandardCursorType.SizeWestEast;

        // For a corner, use SizeNorthSouth if height > width, else SizeWestEast.
        return height > width ? StandardCursorType.SizeNorthSouth : StandardCursorType.SizeWestEast;
    }

    public static int HitTestHandles(IReadOnlyList<Point> handles, Point screenPos, double radius)
    {
        // Squared distances are compared, so no square root is needed, and the edge counts as a
        // hit. With radius 5, an offset of (3,4) gives 25 ≤ 25, which is a hit. The method returns
        // -1 when nothing is within reach.
        var maxDistSq = radius * radius;
        // Iterate in reverse order so that handles rendered on top (later indices) are prioritized during hit-testing.
        for (var i = handles.Count - 1; i >= 0; i--)
        {
            var dx = screenPos.X - handles[i].X;
            var dy = screenPos.Y - handles[i].Y;
            if (dx * dx + dy * dy <= maxDistSq) return i;
        }
        return -1;
    }

    public static void DragRectHandle(DrawingItem item, int handleIndex, DrawingAnchor anchor)
    {
        // The first key point's price is the top edge and its horizontal fields are the left edge.
        // The second key point supplies the bottom and right edges.
        if (item.KeyPoints.Count < 2) return;
        var p1 = item.KeyPoints[0];
        var p2 = item.KeyPoints[1];

        // An index outside 0–7 changes nothing.
        switch (handleIndex)
        {
            case 0: // Top-Left
                UpdateHorizontalCoordinate(p1, anchor);
                p1.Price = anchor.Price;
                break;
            case 1: // Top
                p1.Price = anchor.Price;
                break;
            case 2: // Top-Right
                p1.Price = anchor.Price;
                UpdateHorizontalCoordinate(p2, anchor);
                break;
            case 3: // Right
                UpdateHorizontalCoordinate(p2, anchor);
                break;
            case 4: // Bottom-Right
                UpdateHorizontalCoordinate(p2, anchor);
                p2.Price = anchor.Price;
                break;
            case 5: // Bottom
                p2.Price = anchor.Price;
                break;
            case 6: // Bottom-Left
                UpdateHorizontalCoordinate(p1, anchor);
                p2.Price = anchor.Price;
                break;
            case 7: // Center-Left
                UpdateHorizontalCoordinate(p1, anchor);
                break;
        }
    }

    /// <summary>
    /// Copies only the horizontal-axis fields and leaves Price alone, so a side drag keeps the
    /// vertical position.
    /// </summary>
    private static void UpdateHorizontalCoordinate(DrawingAnchor target, DrawingAnchor source)
    {
        target.Distance = source.Distance;
        target.RealTime = source.RealTime;
        target.CurrentDisplayTime = source.CurrentDisplayTime;
        target.OpenPrice = source.OpenPrice;
    }
}
