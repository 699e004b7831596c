/*
 * Tool contract and shared behaviour for placing and editing chart drawings. A tool receives mouse
 * events with a DrawingToolContext that holds the pending DrawingItem, the placement state and the
 * number of committed anchors. Screen points become anchors only through the IDrawingProjection
 * carried by a DrawingToolContextWithProjection. DrawingToolBase adds an anchor on each click and
 * keeps a single preview anchor up to date on mouse moves, until the tool's anchor count is
 * reached or a double click ends placement. Rendering, hit testing, cursor choice and extra drag
 * handles are then asked of the same tool for each item.
 */
using GalvaRia.Interface.Chart;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

/// <summary>
/// Subclasses must supply the tool type, anchor count, name, Render and HitTest; every other member
/// has an overridable default.
/// </summary>
internal abstract class DrawingToolBase : IDrawingTool
{
    /// <summary>
    /// Handle grab radius in screen units; a point exactly 8 units away still counts, because the
    /// test uses &lt;=.
    /// </summary>
    public const double ControlPointHitRadius = 8.0;
    /// <summary>
    /// When both offsets are at or below this, two projected anchors are treated as the same spot.
    /// </summary>
    private const double DirectionEpsilon = 0.001;

    public abstract DrawingToolType ToolType { get; }
    public abstract int RequiredAnchorCount { get; }
    public abstract string DisplayName { get; }
    public virtual string IconKey => string.Empty;
    public virtual DrawingToolCategory Category => DrawingToolCategory.Other;
    public virtual bool IsTransient => false;

    /// <summary>
    /// Example for a three-anchor tool: after two clicks PlacedAnchorCount is 2 and OnMouseMove has
    /// put a preview anchor at index 2. The third click drops that preview, adds the clicked point
    /// and raises the count to 3, ending in OverAndSelected with the item selected.
    /// </summary>
    public virtual bool OnMouseDown(DrawingToolContext ctx, Point screenPoint)
    {
        if (ctx.PendingItem == null)
        {
            return false;
        }

        // Without a projection context there is no way to unproject, so the click is reported as
        // unhandled.
        var p = ProjectionFor(ctx)?.Unproject(screenPoint);
        if (p == null)
        {
            return false;
        }

        // Trims preview anchors so the committed click lands at index PlacedAnchorCount.
        while (ctx.PendingItem.KeyPoints.Count > ctx.PlacedAnchorCount)
        {
            ctx.PendingItem.KeyPoints.RemoveAt(ctx.PendingItem.KeyPoints.Count - 1);
        }

        ctx.PendingItem.KeyPoints.Add(p);
        ctx.PlacedAnchorCount++;
        ctx.State = DrawingToolState.Drawing;
        // A RequiredAnchorCount of 0 or less never ends placement here; only OnDoubleClick
        // finishes such a tool.
        if (RequiredAnchorCount > 0 && ctx.PlacedAnchorCount >= RequiredAnchorCount)
        {
            ctx.State = DrawingToolState.OverAndSelected;
            ctx.PendingItem.IsSelected = true;
        }

        return true;
    }

    /// <summary>
    /// Acts only once the first click has put the tool into Drawing; moves before that are ignored.
    /// </summary>
    public virtual bool OnMouseMove(DrawingToolContext ctx, Point screenPoint)
    {
        if (ctx.State != DrawingToolState.Drawing)
        {
            return false;
        }

        if (ctx.PendingItem == null || ctx.PlacedAnchorCount == 0)
        {
            return false;
        }

        var p = ProjectionFor(ctx)?.Unproject(screenPoint);
        if (p == null)
        {
            return false;
        }

        // The preview is a new anchor copied from the unprojected point's distance, time and
        // prices, so its display time equals its real time and its ExtraProperty starts empty.
        var anchor = new DrawingAnchor(p.Distance, p.RealTime, p.Price, p.OpenPrice);
        // Either appends the preview or overwrites the one at index PlacedAnchorCount, then drops
        // anything after it, so at most one preview exists.
        if (ctx.PendingItem.KeyPoints.Count <= ctx.PlacedAnchorCount)
        {
            ctx.PendingItem.KeyPoints.Add(anchor);
        }
        else
        {
            ctx.PendingItem.KeyPoints[ctx.PlacedAnchorCount] = anchor;
            while (ctx.PendingItem.KeyPoints.Count > ctx.PlacedAnchorCount + 1)
            {
                ctx.PendingItem.KeyPoints.RemoveAt(ctx.PendingItem.KeyPoints.Count - 1);
            }
        }

        return true;
    }

    public virtual bool OnMouseUp(DrawingToolContext ctx, Point screenPoint)
    {
        return false;
    }

    /// <summary>
    /// Ends placement with whatever anchors exist, including a preview left by OnMouseMove; at
    /// least one anchor is required.
    /// </summary>
    public virtual bool OnDoubleClick(DrawingToolContext ctx, Point screenPoint)
    {
        if (ctx.PendingItem == null || ctx.PendingItem.KeyPoints.Count == 0)
        {
            return false;
        }

        ctx.State = DrawingToolState.OverAndSelected;
        ctx.PendingItem.IsSelected = true;
        return true;
    }

    public abstract void Render(DrawingContext dc, DrawingItem item, IDrawingProjection projection);
    public abstract bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection projection);

    /// <summary>
    /// Every anchor is editable by default: indices 0 to Count - 1, or an empty list for an item
    /// with no anchors.
    /// </summary>
    public virtual IReadOnlyList<int> GetEditableAnchorIndices(DrawingItem item)
    {
        var indices = new List<int>(item.KeyPoints.Count);
        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            indices.Add(i);
        }

        return indices;
    }

    public virtual DrawingControlPointMovement GetAnchorMovement(DrawingItem item, int anchorIndex)
    {
        return DrawingControlPointMovement.Free;
    }

    /// <summary>
    /// Picks a resize cursor from the direction between the anchor and its neighbour, which is the
    /// next anchor or, for the last one, the previous. Example: an anchor projected at (100, 50)
    /// with its neighbour at (105, 200) gives dx -5 and dy -150, so |dy| &gt; |dx| and the cursor
    /// is SizeNorthSouth.
    /// </summary>
    public virtual StandardCursorType GetAnchorCursor(DrawingItem item, int anchorIndex, IDrawingProjection projection)
    {
        // Bad indices, single-anchor items, non-finite projections and coincident anchors all fall
        // back to SizeWestEast.
        if (anchorIndex < 0 || anchorIndex >= item.KeyPoints.Count || item.KeyPoints.Count < 2)
        {
            return StandardCursorType.SizeWestEast;
        }

        var neighborIndex = anchorIndex == item.KeyPoints.Count - 1 ? anchorIndex - 1 : anchorIndex + 1;
        var anchorPoint = projection.Project(item.KeyPoints[anchorIndex]);
        var neighborPoint = projection.Project(item.KeyPoints[neighborIndex]);
        var dx = anchorPoint.X - neighborPoint.X;
        var dy = anchorPoint.Y - neighborPoint.Y;
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
        {
            return StandardCursorType.SizeWestEast;
        }

        var absDx = Math.Abs(dx);
        var absDy = Math.Abs(dy);
        if (absDx <= DirectionEpsilon && absDy <= DirectionEpsilon)
        {
            return StandardCursorType.SizeWestEast;
        }

        return absDy > absDx ? StandardCursorType.SizeNorthSouth : StandardCursorType.SizeWestEast;
    }

    /// <summary>
    /// Null means the tool has no extra handles, which HitTestExtraHandle treats like an empty
    /// list.
    /// </summary>
    public virtual IReadOnlyList<Point>? GetExtraHandles(DrawingItem item, IDrawingProjection proj) => null;

    protected virtual double HandleHitRadius => ControlPointHitRadius;

    public virtual int HitTestExtraHandle(Point screenPos, DrawingItem item, IDrawingProjection proj)
    {
        var handles = GetExtraHandles(item, proj);
        if (handles is null || handles.Count == 0)
        {
            return -1;
        }

        var radius = HandleHitRadius;
        var radiusSquared = radius * radius;
        // Searches from the last handle down, so where handles overlap the highest index wins;
        // comparing squared distances avoids a square root.
        for (var i = handles.Count - 1; i >= 0; i--)
        {
            var dx = screenPos.X - handles[i].X;
            var dy = screenPos.Y - handles[i].Y;
            if (dx * dx + dy * dy <= radiusSquared)
            {
                return i;
            }
        }

        return -1;
    }

    public virtual void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj) { }
    public virtual bool OnExtraHandleDragComplete(DrawingItem item) => false;

    public virtual DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex)
    {
        return DrawingControlPointMovement.Free;
    }

    public virtual StandardCursorType GetExtraHandleCursor(DrawingItem item, int handleIndex, IDrawingProjection projection)
    {
        return StandardCursorType.SizeWestEast;
    }

    /// <summary>
    /// Returns null for a plain DrawingToolContext, which makes the base mouse handlers report the
    /// event as unhandled.
    /// </summary>
    protected static IDrawingProjection? ProjectionFor(DrawingToolContext ctx) =>
        ctx is DrawingToolContextWithProjection toolContext ? toolContext.Projection : null;
}

/// <summary>
/// Projection defaults to null!, so whoever creates this context must set it.
/// </summary>
internal sealed class DrawingToolContextWithProjection : DrawingToolContext
{
    public IDrawingProjection Projection { get; init; } = null!;
}

/// <summary>
/// Default members let a tool implement only its type, name, anchor count, mouse handling, Render
/// and HitTest. The default GetAnchorCursor here always returns SizeWestEast, while DrawingToolBase
/// replaces it with a direction-based choice. The default HitTestExtraHandle returns -1 without
/// looking at GetExtraHandles.
/// </summary>
internal interface IDrawingTool
{
    DrawingToolType ToolType { get; }
    int RequiredAnchorCount { get; }
    string DisplayName { get; }
    string IconKey => string.Empty;
    DrawingToolCategory Category => DrawingToolCategory.Other;
    bool IsTransient => false;

    bool OnMouseDown(DrawingToolContext ctx, Point screenPoint);
    bool OnMouseMove(DrawingToolContext ctx, Point screenPoint);
    bool OnMouseUp(DrawingToolContext ctx, Point screenPoint);
    bool OnDoubleClick(DrawingToolContext ctx, Point screenPoint);

    void Render(DrawingContext dc, DrawingItem item, IDrawingProjection projection);
    bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection projection);

    IReadOnlyList<int> GetEditableAnchorIndices(DrawingItem item)
    {
        var indices = new List<int>(item.KeyPoints.Count);
        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            indices.Add(i);
        }

        return indices;
    }

    DrawingControlPointMovement GetAnchorMovement(DrawingItem item, int anchorIndex)
    {
        return DrawingControlPointMovement.Free;
    }

    StandardCursorType GetAnchorCursor(DrawingItem item, int anchorIndex, IDrawingProjection projection)
    {
        return StandardCursorType.SizeWestEast;
    }

    IReadOnlyList<Point>? GetExtraHandles(DrawingItem item, IDrawingProjection proj) => null;
    int HitTestExtraHandle(Point screenPos, DrawingItem item, IDrawingProjection proj) => -1;
    void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj) { }
    bool OnExtraHandleDragComplete(DrawingItem item) => false;

    DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex)
    {
        return DrawingControlPointMovement.Free;
    }

    StandardCursorType GetExtraHandleCursor(DrawingItem item, int handleIndex, IDrawingProjection projection)
    {
        return StandardCursorType.SizeWestEast;
    }
}

/// <summary>
/// PlacedAnchorCount counts committed clicks only; PendingItem.KeyPoints may hold one more anchor
/// as the mouse-move preview.
/// </summary>
internal class DrawingToolContext
{
    public DrawingItem? PendingItem { get; set; }
    public DrawingToolState State { get; set; }
    public IChartViewContext ViewContext { get; init; } = null!;
    public IChartDataProvider DataProvider { get; init; } = null!;
    public Rect MainPlotArea { get; init; }
    public int PlacedAnchorCount { get; set; }
}

/// <summary>
/// The default DataProvider is null! and so is null at run time, which is why WaveRulerTool reaches
/// it with ?.
/// </summary>
internal interface IDrawingProjection
{
    Point Project(DrawingAnchor anchor);
    DrawingAnchor Unproject(Point screenPoint);
    Rect PlotArea { get; }
    IChartDataProvider DataProvider => null!;
    bool CanProject(DrawingAnchor anchor) => true;
}
