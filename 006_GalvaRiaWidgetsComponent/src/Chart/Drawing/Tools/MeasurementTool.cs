/*
 * Shows a drag measurement between two key points: a translucent box spanning them, a dashed line
 * with an arrowhead at the second point, and a label with the bar count (when the data provider is
 * an ICandleDataProvider), the price difference and the percentage change. The colour comes from
 * the sign of the price difference. OnMouseUp moves the tool straight to OverAndSelected once both
 * anchors exist, and OnDoubleClick is declined. HitTest accepts clicks on the line or anywhere
 * inside the box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using static GalvaRia.Widgets.Component.Chart.Drawing.Tools.DrawingToolHelper;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>测量工具 — 临时拖拽测量两点间的 K 线数量、价差和涨跌幅。</summary>
internal class MeasurementTool : DrawingToolBase
{
    /// <summary>
    /// LegacyLabelTopOffset also serves as the horizontal padding of the label and its background
    /// box.
    /// </summary>
    private const double LegacyLabelBottomPadding = 10d;
    private const double LegacyLabelTopOffset = 3d;
    private const double LegacyLabelVerticalOffset = 5d;
    private const double MeasurementBackgroundOpacity = 0.15d;
    private const double MeasurementLineWidth = 2d;
    private const double MeasurementArrowInset = 10d;
    private const double MeasurementArrowHalfWidth = 7d;
    private const string MeasurementTextBrushKey = "Brush.C1";
    private const string MeasurementRiseBrushKey = "Brush.Red5";
    private const string MeasurementFallBrushKey = "Brush.Green5";

    #region Properties

    public override DrawingToolType ToolType => DrawingToolType.MeasurementTool;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "测量工具";
    public override string IconKey => FigmaIconKeys.DrawLineRuler16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;
    public override bool IsTransient => true;

    #endregion

    #region DrawingToolBase overrides

    /// <summary>
    /// Returning false leaves double clicks unhandled by this tool.
    /// </summary>
    public override bool OnDoubleClick(DrawingToolContext ctx, Point screenPoint) => false;

    public override bool OnMouseUp(DrawingToolContext ctx, Point screenPoint)
    {
        // Only a pending item that already holds both anchors is finished on release; otherwise
        // the event is left unhandled.
        if (ctx.PendingItem == null || ctx.PendingItem.KeyPoints.Count < RequiredAnchorCount)
            return false;

        // 测量工具无需双击来激活，松开后直接进入 OverAndSelected 状态。
        ctx.State = DrawingToolState.OverAndSelected;
        return true;
    }

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;

        var start = proj.Project(item.KeyPoints[0]);
        var end = proj.Project(item.KeyPoints[1]);
        var priceDiff = item.KeyPoints[1].Price - item.KeyPoints[0].Price;
        // A zero difference counts as a fall and takes the fall brush.
        var accentColorKey = priceDiff > 0d ? MeasurementRiseBrushKey : MeasurementFallBrushKey;
        var accentBrush = Themes.Brushes[accentColorKey];
        var backgroundFillBrush = Themes.SolidColorBrushes.MakeOpacityBrush(
            accentColorKey,
            MeasurementBackgroundOpacity);
        var dashPen = new Pen(accentBrush, MeasurementLineWidth, new DashStyle(new[] { 3.0 }, 1.0));
        var arrowPen = new Pen(accentBrush, MeasurementLineWidth);

        // The box is drawn first so the dashed line, the arrow and the label paint over it.
        dc.DrawRectangle(backgroundFillBrush, null, CreateMeasurementRect(start, end));
        dc.DrawLine(dashPen, start, end);
        DrawMeasurementArrow(dc, arrowPen, start, end);

        var labelText = BuildMeasurementLabel(item, proj, priceDiff);
        var formattedText = CreateMeasurementText(item, labelText);
        DrawMeasurementLabel(
            dc,
            accentBrush,
            formattedText,
            ResolveMeasurementLabelOrigin(start, end, formattedText, proj.PlotArea));
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var p0 = proj.Project(item.KeyPoints[0]);
        var p1 = proj.Project(item.KeyPoints[1]);
        if (PointToSegmentDistance(pt, p0, p1) <= tolerance)
            return true;

        // Besides the line, any point inside the spanned rectangle selects the item.
        return CreateMeasurementRect(p0, p1).Contains(pt);
    }

    #endregion

    #region Helpers

    private static Rect CreateMeasurementRect(Point start, Point end)
    {
        return new Rect(
            Math.Min(start.X, end.X),
            Math.Min(start.Y, end.Y),
            Math.Abs(end.X - start.X),
            Math.Abs(end.Y - start.Y));
    }

    private static string BuildMeasurementLabel(DrawingItem item, IDrawingProjection proj, double priceDiff)
    {
        var segments = new List<string>();
        if (proj.DataProvider is ICandleDataProvider)
        {
            // The count includes both ends: Distance values 10 and 14 give 5 bars.
            segments.Add($"K线数量{Math.Abs(item.KeyPoints[1].Distance - item.KeyPoints[0].Distance) + 1} ");
        }

        var displayPrice = GalvaRia.Business.CodeDecimal.CodeDecimalHelper.FormatDisplayPrice(
            proj.DataProvider?.CurrentSecurity, priceDiff);
        var basePrice = item.KeyPoints[0].Price;
        // The change is relative to the absolute first price, so base 20 and difference 1.5 give
        // "7.50"; a base within 1e-8 of zero shows "--" instead of dividing.
        var changePercent = Math.Abs(basePrice) > 1e-8
            ? (priceDiff / Math.Abs(basePrice) * 100d).ToString("F2", CultureInfo.InvariantCulture)
            : "--";
        segments.Add($"价差:{displayPrice} 涨跌幅{changePercent}%");

        return string.Concat(segments);
    }

    private static void DrawMeasurementArrow(DrawingContext dc, Pen pen, Point start, Point end)
    {
        var deltaX = end.X - start.X;
        var deltaY = end.Y - start.Y;
        var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY) - MeasurementArrowInset;
        if (length <= 0) return;

        var angle = Math.Atan2(deltaY, deltaX);
        // Rotating by ±spread at that length puts each wing about 7 px off the line; from (0,0) to
        // (100,0), length is 90 and the left wing is near (89.7, −7.0).
        var spread = Math.Atan2(MeasurementArrowHalfWidth, length);
        var left = new Point(
            start.X + length * Math.Cos(angle - spread),
            start.Y + length * Math.Sin(angle - spread));
        var right = new Point(
            start.X + length * Math.Cos(angle + spread),
            start.Y + length * Math.Sin(angle + spread));

        dc.DrawLine(pen, left, end);
        dc.DrawLine(pen, right, end);
    }

    private static Point ResolveMeasurementLabelOrigin(Point start, Point end, FormattedText text, Rect plotArea)
    {
        var originY = start.Y;
        // When the drag goes downward on screen, the label is raised above the start point by its
        // height plus 7 px.
        if (start.Y < end.Y)
            originY -= text.Height + 7d;

        if (originY + text.Height + 7d > plotArea.Bottom)
            originY = plotArea.Bottom - text.Height - LegacyLabelBottomPadding;

        // The top clamp runs after the bottom clamp, so it wins when the text is taller than the
        // plot area; the left clamp below wins over the right clamp the same way.
        if (originY + LegacyLabelTopOffset < plotArea.Top)
            originY = plotArea.Top + LegacyLabelTopOffset;

        // Dragging leftward places the label to the left of the start point. Example: start
        // (50,100), end (120,200), text 80×14 in a 400×300 plot gives origin (53, 84).
        var originX = start.X > end.X
            ? start.X - text.Width - LegacyLabelTopOffset
            : start.X + LegacyLabelTopOffset;

        if (originX + text.Width > plotArea.Right)
            originX = plotArea.Right - text.Width - LegacyLabelTopOffset;

        if (originX < plotArea.Left)
            originX = plotArea.Left + LegacyLabelTopOffset;

        return new Point(originX, originY + LegacyLabelVerticalOffset);
    }

    private static void DrawMeasurementLabel(
        DrawingContext dc,
        IBrush background,
        FormattedText text,
        Point origin)
    {
        // The background box extends 3 px past the text on each side, 1 px above and 2 px below.
        var boxRect = new Rect(
            new Point(origin.X - LegacyLabelTopOffset, origin.Y - 1),
            new Point(origin.X + text.Width + LegacyLabelTopOffset, origin.Y + text.Height + 2));
        dc.DrawRectangle(
            background,
            null,
            new RoundedRect(boxRect, new CornerRadius(2)));
        // Text is drawn after the rounded box so it stays visible on the accent background.
        dc.DrawText(text, origin);
    }

    private static FormattedText CreateMeasurementText(DrawingItem item, string label)
    {
        // Passes 10 as the size argument to ResolveFontSize and uses the theme brush under the C1
        // key for the text.
        return DrawingToolHelper.CreateFormattedText(
            item,
            label,
            DrawingToolHelper.ResolveFontSize(item, 10d),
            Themes.Brushes[MeasurementTextBrushKey]);
    }

    #endregion
}
