/*
 * Defines the bull profit/loss line tool, built on two anchors. Mouse input, drawing, hit testing
 * and extra-handle drags are all delegated to ProfitLossLineRenderHelper. The class itself fixes
 * the metadata, cursors and which directions anchors and handles may move. It matches
 * BearProfitLineTool except that Render receives the take-profit label before the stop-loss label.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 多头盈亏线：渲染与交互委托给 <c>ProfitLossLineRenderHelper</c>。
/// </summary>
internal class BullProfitLineTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.BullProfitLine;
    /// <summary>
    /// Two anchors. Anchor 1 is the one GetAnchorMovement limits to horizontal dragging.
    /// </summary>
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "多头盈亏线";
    public override string IconKey => FigmaIconKeys.DrawLineBullPnl16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    /// <summary>
    /// The west-east cursor is returned for both anchors, although anchor 0 is free to move in any
    /// direction.
    /// </summary>
    public override StandardCursorType GetAnchorCursor(
        DrawingItem item, int anchorIndex, IDrawingProjection? projection) =>
        StandardCursorType.SizeWestEast;

    /// <summary>
    /// Index 1 is horizontal-only. Every other index, with two anchors just anchor 0, is
    /// unconstrained.
    /// </summary>
    public override DrawingControlPointMovement GetAnchorMovement(
        DrawingItem item, int anchorIndex) =>
        anchorIndex == 1
            ? DrawingControlPointMovement.HorizontalOnly
            : DrawingControlPointMovement.Free;

    /// <summary>
    /// The projection from ProjectionFor may be null and is passed through unchecked, so the helper
    /// handles that case.
    /// </summary>
    public override bool OnMouseDown(DrawingToolContext ctx, Point screenPoint) =>
        ProfitLossLineRenderHelper.OnMouseDown(ctx, ProjectionFor(ctx), screenPoint);

    public override bool OnMouseMove(DrawingToolContext ctx, Point screenPoint) =>
        ProfitLossLineRenderHelper.OnMouseMove(ctx, ProjectionFor(ctx), screenPoint);

    /// <summary>
    /// The take-profit label is passed first and the stop-loss label second, swapped relative to
    /// BearProfitLineTool.
    /// </summary>
    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj) =>
        ProfitLossLineRenderHelper.Render(dc, item, proj, "止盈价", "止损价");

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj) =>
        ProfitLossLineRenderHelper.HitTest(item, pt, tolerance, proj);

    public override IReadOnlyList<Point> GetExtraHandles(DrawingItem item, IDrawingProjection proj) =>
        ProfitLossLineRenderHelper.GetExtraHandles(item, proj);

    /// <summary>
    /// Handle hit-testing uses a radius of 8.0 instead of the inherited value.
    /// </summary>
    protected override double HandleHitRadius => 8.0;

    public override void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj) =>
        ProfitLossLineRenderHelper.DragExtraHandle(item, handleIndex, screenPos, proj);

    /// <summary>
    /// Every extra-handle drag reports completion as true, with nothing else done here.
    /// </summary>
    public override bool OnExtraHandleDragComplete(DrawingItem item) => true;

    /// <summary>
    /// Extra handles only move vertically, and the north-south cursor below matches that
    /// constraint.
    /// </summary>
    public override DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex) =>
        DrawingControlPointMovement.VerticalOnly;

    public override StandardCursorType GetExtraHandleCursor(DrawingItem item, int handleIndex, IDrawingProjection? projection) =>
        StandardCursorType.SizeNorthSouth;
}
