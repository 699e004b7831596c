/*
 * Draws a polyline with any number of vertices, both while it is drawn interactively and as a
 * finished item, and hit-tests it segment by segment. While drawing, the pending item's last key
 * point may be a preview flagged through DrawingLegacyAnchorRules; OnMouseMove moves or creates
 * it, OnMouseDown turns it into a real vertex, and OnDoubleClick clears it and finishes the item
 * as selected. Trace: click A gives [A], a move gives [A, preview], click B gives [A, B], and the
 * next move adds a fresh preview.
 */
using System.ComponentModel;

using Avalonia;
using Avalonia.Media;

using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/**
 * 折线。
 * - 设计目的：用多点串联绘制折线，拖动时保持一枚预览锚点。
 * - 设计边界：只负责锚点交互、命中和渲染；不直接改 K 线数据或订单数据。
 **/

/// <summary>
/// 折线工具采用变长锚点模型。
/// </summary>
/// <remarks>
/// 首个点由 <see cref="OnMouseDown(DrawingToolContext, Point)"/> 落下后，
/// 后续点在拖动过程中以预览点形式持续追加；
/// 双击完成时再去除尾部预览点并收尾。
/// </remarks>
[ToolDescriptor(
    DrawingToolType.PathLine,
    DisplayName = "折线",
    IconKey = "GeometryGroup.Figma.DrawLine.Polyline.16",
    Category = DrawingToolCategory.Lines,
    RequiredAnchorCount = -1,
    SourceFiles = [
        "ObraTra.Chart.Control/Drawing/PolyLine.cs",
    ]
)]
internal class PolyLineTool : DrawingToolBase
{
    /** 绘图工具类型枚举值。 **/
    public override DrawingToolType ToolType => DrawingToolType.PathLine;
    /** 完成一次绘制所需的锚点数量。 **/
    public override int RequiredAnchorCount => -1;
    /** 工具在 UI 上显示的名称。 **/
    public override string DisplayName => "折线";
    /** 左侧工具栏和绘图菜单使用的图标资源键。 **/
    public override string IconKey => FigmaIconKeys.DrawLinePolyline16;
    /** 工具归属的左侧菜单分组。 **/
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    /// <inheritdoc />
    public override bool OnMouseDown(
        DrawingToolContext ctx,
        Point screenPoint
    )
    {
        // Without a pending item there is nothing to add a vertex to, so false is returned.
        if (ctx.PendingItem == null)
        {
            return false;
        }

        // A screen point that cannot be mapped back to chart coordinates adds no vertex.
        DrawingAnchor? anchor = ProjectionFor(ctx)?.Unproject(screenPoint);
        if (anchor == null)
        {
            return false;
        }

        // 点击时用本次点击生成的真实点替换上一帧的预览点。
        if (DrawingLegacyAnchorRules.HasPolylinePreview(ctx.PendingItem)
            && ctx.PendingItem.KeyPoints.Count > 0)
        {
            // The preview is always last, so the click overwrites it in place and the list keeps
            // one point per vertex.
            int previewIndex = ctx.PendingItem.KeyPoints.Count - 1;
            ctx.PendingItem.KeyPoints[previewIndex] = anchor;
            DrawingLegacyAnchorRules.ClearPolylinePreviewFlag(ctx.PendingItem);
        }
        else
        {
            ctx.PendingItem.KeyPoints.Add(anchor);
        }

        // Entering Drawing here is what lets OnMouseMove start adding previews.
        ctx.State = DrawingToolState.Drawing;
        return true;
    }

    /// <inheritdoc />
    public override bool OnMouseMove(
        DrawingToolContext ctx,
        Point screenPoint
    )
    {
        // Moves are ignored until the tool is drawing and a first vertex exists.
        if (ctx.State != DrawingToolState.Drawing || ctx.PendingItem == null
            || ctx.PendingItem.KeyPoints.Count == 0)
        {
            return false;
        }

        DrawingAnchor? anchor = ProjectionFor(ctx)?.Unproject(screenPoint);
        if (anchor == null)
        {
            return false;
        }

        if (DrawingLegacyAnchorRules.HasPolylinePreview(ctx.PendingItem))
        {
            int previewIndex = ctx.PendingItem.KeyPoints.Count - 1;
            ctx.PendingItem.KeyPoints[previewIndex] = anchor;
        }
        else
        {
            // The first move after a click appends a point and flags it, so later moves overwrite
            // that slot instead of growing the list.
            ctx.PendingItem.KeyPoints.Add(anchor);
            DrawingLegacyAnchorRules.MarkPolylinePreview(ctx.PendingItem);
        }

        return true;
    }

    /// <inheritdoc />
    public override bool OnDoubleClick(
        DrawingToolContext ctx,
        Point screenPoint
    )
    {
        if (ctx.PendingItem == null || ctx.PendingItem.KeyPoints.Count < 2)
        {
            return false;
        }

        // The count is checked before and again after the preview is cleared: [A, preview] passes
        // the first check, but if clearing leaves only A the item stays in progress.
        DrawingLegacyAnchorRules.ClearPolylinePreview(ctx.PendingItem);

        if (ctx.PendingItem.KeyPoints.Count < 2)
        {
            return false;
        }

        // Finishing leaves the item selected.
        ctx.State = DrawingToolState.OverAndSelected;
        ctx.PendingItem.IsSelected = true;
        return true;
    }

    /// <inheritdoc />
    public override void Render(
        DrawingContext dc,
        DrawingItem item,
        IDrawingProjection proj
    )
    {
        if (item.KeyPoints.Count < 2) return;
        Pen pen = DrawingToolHelper.CreatePen(item.Style);
        bool showMark = DrawingToolHelper.ShouldShowMark(item);
        // Segment i joins points i-1 and i, each with its own price mark when marks are shown.
        for (int index = 1; index < item.KeyPoints.Count; index++)
        {
            Point p1 = proj.Project(item.KeyPoints[index - 1]);
            Point p2 = proj.Project(item.KeyPoints[index]);
            dc.DrawLine(pen, p1, p2);
            if (showMark)
            {
                DrawingToolHelper.DrawLegacySegmentPriceMark(
                    dc,
                    item,
                    proj,
                    p1,
                    p2
                );
            }
        }
    }

    /// <inheritdoc />
    public override bool HitTest(
        DrawingItem item,
        Point pt,
        double tolerance,
        IDrawingProjection proj
    )
    {
        // Fewer than two points means the loop never runs and nothing is hit; otherwise any
        // segment within tolerance is a hit.
        for (int index = 1; index < item.KeyPoints.Count; index++)
        {
            Point p1 = proj.Project(item.KeyPoints[index - 1]);
            Point p2 = proj.Project(item.KeyPoints[index]);
            if (DrawingToolHelper.PointToSegmentDistance(pt, p1, p2)
                <= tolerance)
                return true;
        }

        return false;
    }
}
