/*
 * Defines the bear profit/loss line tool, which needs two anchors. Input handling, rendering, hit
 * testing and extra-handle dragging are all passed to ProfitLossLineRenderHelper. This class
 * supplies only the tool metadata, cursors and movement rules. Its only difference from
 * BullProfitLineTool is the order of the two label strings it hands to Render. Anchors and extra
 * handles follow the same constraints in both tools.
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
/// 空头盈亏线：逻辑与 <c>BullProfitLineTool</c> 一致，止损/止盈配色左右对调（左边止损，右边止盈）。
/// </summary>
internal class BearProfitLineTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.BearProfitLine;
    /// <summary>
    /// Exactly two anchors. GetAnchorMovement restricts anchor 1 to horizontal moves.
    /// </summary>
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "空头盈亏线";
    public override string IconKey => FigmaIconKeys.DrawLineBearPnl16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    /// <summary>
    /// Every anchor gets the west-east resize cursor, including anchor 0, even though
    /// GetAnchorMovement lets it move in both directions.
    /// </summary>
    public override StandardCursorType GetAnchorCursor(
        DrawingItem item, int anchorIndex, IDrawingProjection? projection) =>
        StandardCursorType.SizeWestEast;

    /// <summary>
    /// Anchor 1 may only slide horizontally. Any other index, which with two anchors means anchor
    /// 0, moves freely.
    /// </summary>
    public override DrawingControlPointMovement GetAnchorMovement(
        DrawingItem item, int anchorIndex) =>
        anchorIndex == 1
            ? DrawingControlPointMovement.HorizontalOnly
            : DrawingControlPointMovement.Free;

    /// <summary>
    /// ProjectionFor can yield null, as BrushTool's checks show. It is forwarded unchanged, so the
    /// helper decides what happens without a projection.
    /// </summary>
    public override bool OnMouseDown(DrawingToolContext ctx, Point screenPoint) =>
        ProfitLossLineRenderHelper.OnMouseDown(ctx, ProjectionFor(ctx), screenPoint);

    public override bool OnMouseMove(DrawingToolContext ctx, Point screenPoint) =>
        ProfitLossLineRenderHelper.OnMouseMove(ctx, ProjectionFor(ctx), screenPoint);

    /// <summary>
    /// The stop-loss label comes first and the take-profit label second, the reverse of
    /// BullProfitLineTool's order.
    /// </summary>
    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj) =>
        ProfitLossLineRenderHelper.Render(dc, item, proj, "止损价", "止盈价");

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj) =>
        ProfitLossLineRenderHelper.HitTest(item, pt, tolerance, proj);

    public override IReadOnlyList<Point> GetExtraHandles(DrawingItem item, IDrawingProjection proj) =>
        ProfitLossLineRenderHelper.GetExtraHandles(item, proj);

    /// <summary>
    /// Overrides the radius used when hit-testing handles with 8.0.
    /// </summary>
    protected override double HandleHitRadius => 8.0;

    public override void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj) =>
        ProfitLossLineRenderHelper.DragExtraHandle(item, handleIndex, screenPos, proj);

    /// <summary>
    /// Returns true for every item, with no extra work after an extra-handle drag.
    /// </summary>
    public override bool OnExtraHandleDragComplete(DrawingItem item) => true;

    /// <summary>
    /// Extra handles are constrained to vertical movement, and GetExtraHandleCursor shows the
    /// matching north-south cursor.
    /// </summary>
    public override DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex) =>
        DrawingControlPointMovement.VerticalOnly;

    public override StandardCursorType GetExtraHandleCursor(DrawingItem item, int handleIndex, IDrawingProjection? projection) =>
        StandardCursorType.SizeNorthSouth;
}
