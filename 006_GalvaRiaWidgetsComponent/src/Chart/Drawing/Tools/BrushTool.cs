/*
 * Implements freehand drawing: a press starts a fresh point list on the pending item, and moves
 * append a point whenever the pointer has travelled at least 4 pixels from the last kept point. A
 * release finishes the item only if it holds two or more points. Points are stored unprojected and
 * re-projected for rendering and hit testing. The result is drawn and hit-tested as an open
 * polyline, and only its two endpoints are exposed as editable anchors.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 自由画线（按住鼠标拖拽绘制折线）。
/// </summary>
internal class BrushTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.Graffiti;
    /// <summary>
    /// -1 in place of a fixed count: the number of points is not set in advance but grows with the
    /// drag in OnMouseMove.
    /// </summary>
    public override int RequiredAnchorCount => -1;
    public override string DisplayName => "自由画线";
    public override string IconKey => FigmaIconKeys.DrawLineFreeDraw16;
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    /// <summary>最小采样间距（像素）：拖拽时相邻采样点距离至少 N 像素才记录</summary>
    private const double MinSampleDistPx = 4.0;

    /// <summary>
    /// Only the endpoints are editable. With five points the result is {0, 4}, with one point {0},
    /// and with none an empty array.
    /// </summary>
    public override IReadOnlyList<int> GetEditableAnchorIndices(DrawingItem item) =>
        item.KeyPoints.Count switch
        {
            0 => System.Array.Empty<int>(),
            1 => new[] { 0 },
            _ => new[] { 0, item.KeyPoints.Count - 1 },
        };

    // ================================================================
    //  鼠标事件处理
    // ================================================================

    public override bool OnMouseDown(DrawingToolContext ctx, Point screenPoint)
    {
        // Without a pending item or a projection the press is not handled, and the state is left
        // as it was.
        if (ctx.PendingItem == null) return false;

        var proj = ProjectionFor(ctx);
        if (proj == null) return false;

        // Clearing first means each press starts the stroke over, so leftover points from an
        // earlier attempt are discarded.
        ctx.PendingItem.KeyPoints.Clear();
        ctx.PendingItem.KeyPoints.Add(proj.Unproject(screenPoint));
        ctx.State = DrawingToolState.Drawing;
        return true;
    }

    public override bool OnMouseMove(DrawingToolContext ctx, Point screenPoint)
    {
        if (ctx.State != DrawingToolState.Drawing) return false;
        // The Count check guards the KeyPoints[^1] access below.
        if (ctx.PendingItem == null || ctx.PendingItem.KeyPoints.Count == 0) return false;

        var proj = ProjectionFor(ctx);
        if (proj == null) return false;

        // 距离采样：拖拽时才记录点
        var lastScreen = proj.Project(ctx.PendingItem.KeyPoints[^1]);
        // If the last kept point projects to (100,100), a move to (102,102) is about 2.83 px away
        // and is skipped, while (103,103) at about 4.24 px is recorded. A skipped move still
        // returns true, so the event counts as handled.
        if (DrawingToolHelper.Distance(screenPoint, lastScreen) < MinSampleDistPx)
            return true;

        ctx.PendingItem.KeyPoints.Add(proj.Unproject(screenPoint));
        return true;
    }

    public override bool OnMouseUp(DrawingToolContext ctx, Point screenPoint)
    {
        if (ctx.State != DrawingToolState.Drawing) return false;
        // A press-and-release without enough movement leaves fewer than two points. It returns
        // false and the state stays Drawing.
        if (ctx.PendingItem == null || ctx.PendingItem.KeyPoints.Count < 2)
        {
            return false;
        }

        ctx.State = DrawingToolState.OverAndSelected;
        ctx.PendingItem.IsSelected = true;
        return true;
    }

    // ================================================================
    //  渲染
    // ================================================================

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        // A single point has no segment to draw, so nothing is rendered.
        if (item.KeyPoints.Count < 2) return;

        var pen = DrawingToolHelper.CreatePen(item.Style);

        var geo = new StreamGeometry();
        using (var gctx = geo.Open())
        {
            // Passing false to BeginFigure and EndFigure makes the figure unfilled and open, and
            // DrawGeometry below gets a null brush, so only the stroke appears.
            gctx.BeginFigure(proj.Project(item.KeyPoints[0]), false);
            for (int i = 1; i < item.KeyPoints.Count; i++)
                gctx.LineTo(proj.Project(item.KeyPoints[i]), true);
            gctx.EndFigure(false);
        }
        dc.DrawGeometry(null, pen, geo);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        // Each consecutive pair of points is tested as a segment, and the first one within
        // tolerance ends the search. With zero or one point the loop never runs and the result is
        // false.
        for (int i = 1; i < item.KeyPoints.Count; i++)
        {
            var p1 = proj.Project(item.KeyPoints[i - 1]);
            var p2 = proj.Project(item.KeyPoints[i]);
            if (DrawingToolHelper.PointToSegmentDistance(pt, p1, p2) <= tolerance)
                return true;
        }

        return false;
    }
}
