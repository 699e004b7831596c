/*
 * Draws and hit-tests a two-anchor price ruler: horizontal lines at both anchors' projected
 * heights, a vertical measure line with an arrowhead between them, an optional filled band, and a
 * label with the price difference and percent change. Render and HitTest both get their geometry
 * from ResolveLayout, so what is drawn and what can be picked always match. The internal static
 * helpers work only on points, sizes or pens, with no per-item state. Both Render and HitTest
 * return early when the item has fewer than two key points.
 */
using System;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using System.Globalization;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class AmplitudeRulerTool : DrawingToolBase
{
    /// <summary>
    /// Arrow length in pixels from the measure end back to the arrow's base; it is also the
    /// smallest vertical span at which the arrow is drawn.
    /// </summary>
    private const double ArrowBaseInset = 11;
    internal const string LabelTextBrushKey = "Brush.TextOnColor";

    public override DrawingToolType ToolType => DrawingToolType.AmplitudeRuler;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "振幅标尺";
    public override string IconKey => FigmaIconKeys.DrawLineAmpRuler16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
            return;

        AmplitudeRulerLayout layout = ResolveLayout(item, proj);
        Pen pen = DrawingToolHelper.CreatePen(item.Style);
        if (item.Style.BackgroundEnabled && layout.BackgroundBounds.Width > 0 && layout.BackgroundBounds.Height > 0)
            dc.DrawRectangle(DrawingToolHelper.GetBackgroundBrush(item.Style), null, layout.BackgroundBounds);

        dc.DrawLine(pen, layout.FirstLineStart, layout.FirstLineEnd);
        dc.DrawLine(pen, layout.SecondLineStart, layout.SecondLineEnd);
        // Screen Y grows downward, so this is true when the second anchor sits lower on screen
        // than the first; it decides whether the label goes below or above the measure end.
        bool pointsDown = layout.MeasureEnd.Y > layout.MeasureStart.Y;
        // Solid measure line so a dashed style does not break up the arrow's shaft and outline.
        Pen measureArrowPen = CreateMeasureArrowPen(pen);
        dc.DrawLine(measureArrowPen, layout.MeasureStart, layout.MeasureEnd);

        if (ShouldRenderMeasureArrow(layout.MeasureStart, layout.MeasureEnd))
        {
            (Point arrowTip, Point arrowLeft, Point arrowRight) = ResolveArrowTriangle(
                layout.MeasureStart,
                layout.MeasureEnd);
            var arrowGeometry = new StreamGeometry();
            using (var geometryContext = arrowGeometry.Open())
            {
                geometryContext.BeginFigure(arrowTip, true);
                geometryContext.LineTo(arrowLeft, true);
                geometryContext.LineTo(arrowRight, true);
                geometryContext.EndFigure(true);
            }
            // The arrowhead is filled with the line's brush and outlined with the same solid pen
            // as the shaft.
            dc.DrawGeometry(pen.Brush, measureArrowPen, arrowGeometry);
        }

        string labelText = BuildLegacyAmplitudeLabel(item, proj);
        if (!string.IsNullOrWhiteSpace(labelText))
        {
            var formattedLabel = DrawingToolHelper.CreateFormattedText(
                item,
                labelText,
                Themes.Fonts[FontKeys.Smallest],
                Themes.Brushes[LabelTextBrushKey]);
            var textSize = new Size(formattedLabel.Width, formattedLabel.Height);
            Point textPoint = ResolveLabelOrigin(layout.MeasureEnd, textSize, pointsDown);
            Rect backgroundBounds = ResolveLabelBackgroundBounds(textPoint, textSize, pointsDown);
            // The label box uses the line's brush, and the text uses the text-on-color brush so it
            // stays readable on that fill.
            dc.DrawRectangle(pen.Brush, null, new RoundedRect(backgroundBounds, 2));
            dc.DrawText(formattedLabel, textPoint);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
            return false;

        AmplitudeRulerLayout layout = ResolveLayout(item, proj);
        // Only the three lines can be picked; clicks on the band or the label do not hit.
        return DrawingToolHelper.PointToSegmentDistance(pt, layout.FirstLineStart, layout.FirstLineEnd) <= tolerance ||
               DrawingToolHelper.PointToSegmentDistance(pt, layout.SecondLineStart, layout.SecondLineEnd) <= tolerance ||
               DrawingToolHelper.PointToSegmentDistance(pt, layout.MeasureStart, layout.MeasureEnd) <= tolerance;
    }

    internal static AmplitudeRulerLayout ResolveLayout(DrawingItem item, IDrawingProjection projection)
    {
        Point start = projection.Project(item.KeyPoints[0]);
        Point end = projection.Project(item.KeyPoints[1]);
        double left = Math.Min(start.X, end.X);
        double right = Math.Max(start.X, end.X);
        (double leftX, double rightX) = DrawingToolHelper.ResolveHorizontalSpan(item, projection.PlotArea, left, right);
        // The measure line stays at the midpoint of the raw anchors, not of the resolved span:
        // anchors at x 100 and 300 give x 200.
        double measureX = (start.X + end.X) / 2;

        return new AmplitudeRulerLayout(
            BackgroundBounds: new Rect(leftX, Math.Min(start.Y, end.Y), rightX - leftX, Math.Abs(end.Y - start.Y)),
            FirstLineStart: new Point(leftX, start.Y),
            FirstLineEnd: new Point(rightX, start.Y),
            MeasureStart: new Point(measureX, start.Y),
            MeasureEnd: new Point(measureX, end.Y),
            SecondLineStart: new Point(leftX, end.Y),
            SecondLineEnd: new Point(rightX, end.Y)
        );
    }

    /// <summary>
    /// Centers the text on the measure end, 8 px below when pointing down, else text height plus 10
    /// px above: end (200,150), text 60x14, pointing up gives (170,126).
    /// </summary>
    internal static Point ResolveLabelOrigin(Point measureEnd, Size textSize, bool pointsDown)
    {
        if (!pointsDown)
            return new Point(measureEnd.X - textSize.Width / 2, measureEnd.Y - textSize.Height - 10);
        return new Point(measureEnd.X - textSize.Width / 2, measureEnd.Y + 8);
    }

    /// <summary>
    /// Pads 3 px left and right and 1 px on top; the bottom pad is 3 px when pointing down, else 1
    /// px. The example above gives (167,125,66,16).
    /// </summary>
    internal static Rect ResolveLabelBackgroundBounds(Point textPoint, Size textSize, bool pointsDown)
    {
        return new Rect(
            textPoint.X - 3,
            textPoint.Y - 1,
            textSize.Width + 6,
            textSize.Height + (pointsDown ? 4 : 2));
    }

    internal static (Point Tip, Point Left, Point Right) ResolveArrowTriangle(Point measureStart, Point measureEnd)
    {
        // +1 when the end is below the start; the tip sits 1 px short of the end and the 10 px
        // wide base 11 px back. Start (200,300), end (200,150) gives direction -1, tip (200,151),
        // base (195,161) to (205,161).
        double direction = measureEnd.Y > measureStart.Y ? 1 : -1;
        return (
            new Point(measureEnd.X, measureEnd.Y - direction),
            new Point(measureEnd.X - 5, measureEnd.Y - direction * ArrowBaseInset),
            new Point(measureEnd.X + 5, measureEnd.Y - direction * ArrowBaseInset));
    }

    /// <summary>
    /// A span under 11 px would put the arrow base past the start line, so no arrow is drawn.
    /// </summary>
    internal static bool ShouldRenderMeasureArrow(Point measureStart, Point measureEnd) =>
        Math.Abs(measureEnd.Y - measureStart.Y) >= ArrowBaseInset;

    internal static Pen CreateMeasureArrowPen(Pen linePen)
    {
        // Undashed pens are reused; dashed ones are replaced by a solid pen with the same brush
        // and thickness, flat caps, miter join and miter limit 10.
        if (linePen.DashStyle is null)
            return linePen;

        return new Pen(
            linePen.Brush,
            linePen.Thickness,
            null,
            PenLineCap.Flat,
            PenLineJoin.Miter,
            10);
    }

    /// <summary>
    /// Built from data-space prices, not pixels. Start 50, end 55 gives ratio (55/50 - 1) * 100 =
    /// 10.00, with the difference of 5 formatted for the current security, which is null without a
    /// data provider. A start price within 1e-8 of zero gives "--" to avoid dividing by it.
    /// Invariant culture keeps a dot as the decimal separator.
    /// </summary>
    private static string BuildLegacyAmplitudeLabel(DrawingItem item, IDrawingProjection proj)
    {
        double startPrice = item.KeyPoints[0].Price;
        double endPrice = item.KeyPoints[1].Price;
        double priceRange = endPrice - startPrice;
        string amplitude = CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, priceRange);
        string ratio = Math.Abs(startPrice) > 1e-8
            ? (((endPrice / startPrice) - 1) * 100).ToString("F2", CultureInfo.InvariantCulture)
            : "--";

        return amplitude + "(" + ratio + "%)";
    }

    /// <summary>
    /// Pixel-space geometry shared by Render and HitTest; the first line is at the first anchor's
    /// Y, the second at the second anchor's Y.
    /// </summary>
    internal readonly record struct AmplitudeRulerLayout(
        Rect BackgroundBounds,
        Point FirstLineStart,
        Point FirstLineEnd,
        Point MeasureStart,
        Point MeasureEnd,
        Point SecondLineStart,
        Point SecondLineEnd);
}
