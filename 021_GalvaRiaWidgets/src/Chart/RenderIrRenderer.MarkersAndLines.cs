/*
 * Draws trade markers and JSON line, segment, vertical-line and background drawings onto a chart
 * pane. Bar indices become pixels through IndexToCenterX, and prices through YAxis.PriceToY plus
 * the plot area's top. Trade markers are first merged per candle. Geometry for every group then
 * goes into six stream geometries, split by side and by part, which are drawn in a fixed layer
 * order. A second pass draws the labels and recomputes the same layout. The line drawers resolve
 * each x through the time-to-index map or as a raw integer, clip it against the half-open window
 * [visibleStart, visibleEnd) before computing pixels, and return true only after they draw.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart
{
    sealed partial class RenderIrRenderer
    {
        /// <summary>
        /// Draws buy and sell trade markers as dotted lines with a dot, an arrow, a rounded badge and a label.
        /// </summary>
        void DrawTradeMarkers(
            DrawingContext dc,
            IReadOnlyList<TradeMarkerItem> markers,
            RenderMapping mapping,
            YAxis yAxis,
            Rect plotArea)
        {
            // Multiple trades on the same candle are represented by a single marker body.
            List<TradeMarkerGroup> groups = GroupTradeMarkers(markers);
            // Groups are empty only when the marker list is empty. Returning here skips building
            // six empty geometries and running the text pass.
            if (groups.Count == 0)
            {
                return;
            }

            // Build all paths in one pass so each side and part is drawn with a single call.
            StreamGeometry riseGeometry = new();
            StreamGeometry fallGeometry = new();
            StreamGeometry riseArrowGeometry = new();
            StreamGeometry fallArrowGeometry = new();
            StreamGeometry riseBackgroundGeometry = new();
            StreamGeometry fallBackgroundGeometry = new();
            // All six contexts stay open while every group appends its figures. Leaving the using
            // block disposes them, which closes each geometry before DrawGeometry reads it below.
            using (StreamGeometryContext riseContext = riseGeometry.Open())
            using (StreamGeometryContext fallContext = fallGeometry.Open())
            using (StreamGeometryContext riseArrowContext = riseArrowGeometry.Open())
            using (StreamGeometryContext fallArrowContext = fallArrowGeometry.Open())
            using (StreamGeometryContext riseBackgroundContext = riseBackgroundGeometry.Open())
            using (StreamGeometryContext fallBackgroundContext = fallBackgroundGeometry.Open())
            {
                // Groups arrive in the order in which each candle index first appeared in the
                // marker list.
                foreach (TradeMarkerGroup group in groups)
                {
                    // Buy markers anchor on the candle low, sell markers on the candle high.
                    ResolveTradeMarkerLayout(
                        group,
                        mapping,
                        yAxis,
                        plotArea,
                        out double centerX,
                        out double anchorY,
                        out double lineEndY,
                        out double arrowCenterY,
                        out double outwardDirection);

                    // Color depends only on IsBuy: buys go to the rise paths and sells to the fall
                    // paths, whatever the axis direction.
                    StreamGeometryContext lineContext = group.IsBuy ? riseContext : fallContext;
                    StreamGeometryContext arrowContext = group.IsBuy ? riseArrowContext : fallArrowContext;
                    StreamGeometryContext backgroundContext = group.IsBuy ? riseBackgroundContext : fallBackgroundContext;
                    // The anchor begins a fixed-length line; direction automatically flips in reversed price mode.
                    lineContext.BeginFigure(new Point(centerX, anchorY), false);
                    // The figure is a single stroked segment from the anchor to the line end. It
                    // is left open, so it is drawn only as the dotted stroke.
                    lineContext.LineTo(new Point(centerX, lineEndY), true);
                    lineContext.EndFigure(false);
                    // A small dot marks the anchor; the arrow and its badge sit past the end of the dotted line.
                    AppendCircle(arrowContext, new Point(centerX, anchorY + outwardDirection * 3), TradeMarkerDotRadius);
                    // Passing outwardDirection < 0 as pointsDown turns the head back toward the
                    // candle. A sell on a normal axis (outward -1) sits above the high, so its
                    // arrow points down.
                    AppendTradeArrow(arrowContext, new Point(centerX, arrowCenterY), outwardDirection < 0);
                    // The 7.5 offset equals the arrow's half size, so the badge's top edge lines
                    // up with the arrow's top. The badge is centered horizontally on the candle,
                    // and its corners are rounded with a 2.5 radius.
                    AppendRoundedRectangle(
                        backgroundContext,
                        new Rect(centerX - TradeMarkerBackgroundWidth / 2, arrowCenterY - 7.5, TradeMarkerBackgroundWidth, TradeMarkerBackgroundHeight),
                        2.5);
                }
            }

            // Later calls paint over earlier ones: dotted lines first, then the translucent
            // badges, then the solid arrows and dots on top.
            dc.DrawGeometry(null, _tradeRiseDottedPen, riseGeometry);
            dc.DrawGeometry(null, _tradeFallDottedPen, fallGeometry);
            dc.DrawGeometry(_tradeRiseBackgroundBrush, null, riseBackgroundGeometry);
            dc.DrawGeometry(_tradeFallBackgroundBrush, null, fallBackgroundGeometry);
            dc.DrawGeometry(_tradeRiseBrush, null, riseArrowGeometry);
            dc.DrawGeometry(_tradeFallBrush, null, fallArrowGeometry);

            // Labels are drawn after all geometry, so no badge or arrow covers them.
            DrawTradeMarkerTexts(dc, groups, mapping, yAxis, plotArea);
        }

        /// <summary>
        /// Merges markers that resolve to the same candle index.
        /// </summary>
        static List<TradeMarkerGroup> GroupTradeMarkers(IReadOnlyList<TradeMarkerItem> markers)
        {
            // Capacity equals the marker count because each marker creates at most one group.
            List<TradeMarkerGroup> groups = new(markers.Count);
            // Maps a candle index to that group's position in the list. This keeps the groups in
            // first-appearance order without searching the list.
            Dictionary<int, int> groupIndices = [];
            foreach (TradeMarkerItem marker in markers)
            {
                // Example: markers at indexes 5, 7, 5 give two groups, with the index-5 group
                // holding two texts.
                if (groupIndices.TryGetValue(marker.Index, out int groupIndex))
                {
                    // Only the text of a later marker with an existing index reaches the group.
                    // Side and prices come from the first marker, which was passed to the
                    // constructor.
                    groups[groupIndex].AddText(marker.Text);
                }
                else
                {
                    groupIndices[marker.Index] = groups.Count;
                    groups.Add(new TradeMarkerGroup(marker));
                }
            }

            return groups;
        }

        /// <summary>
        /// Centers merged labels beyond each marker's badge, on the outward side of the dotted line.
        /// </summary>
        void DrawTradeMarkerTexts(
            DrawingContext dc,
            IReadOnlyList<TradeMarkerGroup> groups,
            RenderMapping mapping,
            YAxis yAxis,
            Rect plotArea)
        {
            // Brush, font size and typeface are resolved once per call rather than once per group.
            IBrush labelBrush = Themes.Brushes["Brush.TextPrimary"];
            double fontSize = Themes.Fonts[FontKeys.Smaller];
            Typeface typeface = _labelTypefaceCache.Resolve(Themes.Fonts.DefaultFontFamily);
            foreach (TradeMarkerGroup group in groups)
            {
                ResolveTradeMarkerLayout(
                    group,
                    mapping,
                    yAxis,
                    plotArea,
                    out double centerX,
                    out _,
                    out _,
                    out double arrowCenterY,
                    out double outwardDirection);
                // Texts are joined with "|", so "B1" and "B2" become "B1|B2". A group with no
                // texts, or with a single empty text, joins to an empty string and gets no label.
                string text = string.Join("|", group.Texts);
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                FormattedText formatted = FormattedTextHelpers
                    .MakeFormattedText(text, labelBrush, fontSize, typeface);
                // Half the measured width is subtracted so the label is centered on the candle's
                // center x.
                double left = centerX - formatted.Width / 2;
                // The 7.5 matches the badge's half extent used above. With outward +1 the label
                // starts one gap below the badge: arrowCenterY 240 and gap 2 give top 249.5. With
                // outward -1 the label's height is also subtracted, so its bottom edge sits one
                // gap above the badge.
                double top = outwardDirection > 0
                    ? arrowCenterY + 7.5 + TradeMarkerTextGap
                    : arrowCenterY - 7.5 - TradeMarkerTextGap - formatted.Height;
                dc.DrawText(formatted, new Point(left, top));
            }
        }

        /// <summary>
        /// Resolves the shared trade marker layout so line, arrow, background, and text stay aligned.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1045:Do not pass types by reference",
            Justification = "Private geometry helper reuses existing layout variables.")]
        static void ResolveTradeMarkerLayout(
            TradeMarkerGroup group,
            RenderMapping mapping,
            YAxis yAxis,
            Rect plotArea,
            out double centerX,
            out double anchorY,
            out double lineEndY,
            out double arrowCenterY,
            out double outwardDirection)
        {
            // DrawTradeMarkers and DrawTradeMarkerTexts both call this, so line, dot, arrow, badge
            // and label all derive from the same numbers.
            centerX = IndexToCenterX(group.Index, mapping, plotArea);
            // Buys anchor on the group's Low and sells on its High. Adding plotArea.Top turns the
            // axis-relative y into a pane coordinate.
            double priceY = group.IsBuy ? group.Low : group.High;
            anchorY = yAxis.PriceToY(priceY) + plotArea.Top;
            // On screen, y grows downward, so +1 moves a buy marker below its low and -1 moves a
            // sell marker above its high.
            outwardDirection = group.IsBuy ? 1 : -1;
            // On an inverted axis the low is drawn higher on screen, so the direction flips to
            // keep the marker outside the candle.
            if (yAxis.IsInverted)
            {
                outwardDirection = -outwardDirection;
            }

            // Example: anchorY 300 and direction +1 give lineEndY 300 + TradeMarkerLineLength and
            // arrowCenterY that plus TradeMarkerArrowOffset. With -1 both offsets are subtracted.
            lineEndY = anchorY + outwardDirection * TradeMarkerLineLength;
            arrowCenterY = lineEndY + outwardDirection * TradeMarkerArrowOffset;
        }

        /// <summary>
        /// Adds a compact arrow pointing along the already flipped outward dotted-line direction.
        /// </summary>
        static void AppendTradeArrow(StreamGeometryContext context, Point center, bool pointsDown)
        {
            // The arrow spans 15 pixels each way, and its stem is 6 pixels wide.
            const double halfSize = 7.5;
            const double halfStem = 3;
            // The center y is where the stem meets the head's shoulders. The stem runs from the
            // rear to that y, and the head runs from it to headY.
            double tipY = center.Y;
            // Example: center (100, 50) with pointsDown false gives rearY 57.5 and headY 42.5, so
            // the point is at the top.
            double rearY = pointsDown ? center.Y - halfSize : center.Y + halfSize;
            double headY = pointsDown ? center.Y + halfSize : center.Y - halfSize;
            // The seven points trace the stem's rear edge, its right side, the right shoulder, the
            // point, the left shoulder and the left side. EndFigure(true) closes the polygon back
            // to the start.
            context.BeginFigure(new Point(center.X - halfStem, rearY), true);
            context.LineTo(new Point(center.X + halfStem, rearY), true);
            context.LineTo(new Point(center.X + halfStem, tipY), true);
            context.LineTo(new Point(center.X + halfSize, tipY), true);
            context.LineTo(new Point(center.X, headY), true);
            context.LineTo(new Point(center.X - halfSize, tipY), true);
            context.LineTo(new Point(center.X - halfStem, tipY), true);
            context.EndFigure(true);
        }

        /// <summary>
        /// Appends a filled circle without adding a framework-specific shape to the visual tree.
        /// </summary>
        static void AppendCircle(StreamGeometryContext context, Point center, double radius)
        {
            // The circle is built from four clockwise quarter arcs, top, right, bottom, left and
            // back to top. A single arc whose start and end are the same point would describe no
            // circle.
            Point right = new(center.X + radius, center.Y);
            Point bottom = new(center.X, center.Y + radius);
            Point left = new(center.X - radius, center.Y);
            Size radii = new(radius, radius);
            context.BeginFigure(new Point(center.X, center.Y - radius), true);
            context.ArcTo(right, radii, 0, false, SweepDirection.Clockwise);
            context.ArcTo(bottom, radii, 0, false, SweepDirection.Clockwise);
            context.ArcTo(left, radii, 0, false, SweepDirection.Clockwise);
            context.ArcTo(new Point(center.X, center.Y - radius), radii, 0, false, SweepDirection.Clockwise);
            context.EndFigure(true);
        }

        /// <summary>
        /// Appends a smoothly rounded rectangle to the background geometry.
        /// </summary>
        static void AppendRoundedRectangle(StreamGeometryContext context, Rect rect, double radius)
        {
            // The radius is capped at half the shorter side so opposite corner arcs never overlap.
            // A 20 by 6 rectangle keeps radius 2.5, while a 4 pixel wide one gets 2.
            double cornerRadius = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2);
            Size corner = new(cornerRadius, cornerRadius);
            // The path starts just after the top-left corner and runs clockwise. Each ArcTo rounds
            // the next corner, and the last arc returns to the start point.
            Point start = new(rect.Left + cornerRadius, rect.Top);
            context.BeginFigure(start, true);
            context.LineTo(new Point(rect.Right - cornerRadius, rect.Top), true);
            context.ArcTo(new Point(rect.Right, rect.Top + cornerRadius), corner, 0, false, SweepDirection.Clockwise);
            context.LineTo(new Point(rect.Right, rect.Bottom - cornerRadius), true);
            context.ArcTo(new Point(rect.Right - cornerRadius, rect.Bottom), corner, 0, false, SweepDirection.Clockwise);
            context.LineTo(new Point(rect.Left + cornerRadius, rect.Bottom), true);
            context.ArcTo(new Point(rect.Left, rect.Bottom - cornerRadius), corner, 0, false, SweepDirection.Clockwise);
            context.LineTo(new Point(rect.Left, rect.Top + cornerRadius), true);
            context.ArcTo(start, corner, 0, false, SweepDirection.Clockwise);
            context.EndFigure(true);
        }

        /// <summary>
        /// Caps solid color opacity at 0.2 while preserving its color.
        /// </summary>
        static IBrush CreateOpacityBrush(IBrush brush)
        {
            // Brushes that are not solid colors come back unchanged, with their opacity untouched.
            if (brush is not ISolidColorBrush solid)
            {
                return brush;
            }

            // A new brush is returned, so the given brush is not modified. Opacity 1.0 becomes
            // 0.2, while 0.1 stays 0.1.
            return new SolidColorBrush(solid.Color, Math.Min(solid.Opacity, 0.2));
        }

        /// <summary>
        /// Creates the shared dotted stroke used by the fixed-length buy and sell trade marker lines.
        /// </summary>
        static IPen CreateTradeDottedPen(IBrush brush)
        {
            // A 2 pixel pen with dash pattern {1, 2} and round caps draws the line as a row of
            // short rounded dots. The final 10 is the miter limit.
            return new Pen(
                brush,
                2,
                new DashStyle(new[] { 1.0, 2.0 }, 0),
                PenLineCap.Round,
                PenLineJoin.Round,
                10);
        }

        /// <summary>
        /// Draws a horizontal line across the clipped index interval when both endpoints are present, otherwise across the whole pane.
        /// </summary>
        bool DrawHLine(
            DrawingContext dc,
            JsonElement drawing,
            Dictionary<string, int> timeIndexMap,
            int visibleStart,
            int visibleEnd,
            RenderMapping mapping,
            YAxis yAxis,
            Rect plotArea,
            Dictionary<string, JsonElement> stylesMap)
        {
            // ReadDouble falls back to NaN when y is absent. The line is drawn only if
            // IndicatorLine.IsValidValue accepts the value.
            double yValue = ReadDouble(drawing, "y", double.NaN);
            if (!IndicatorLine.IsValidValue(yValue))
            {
                return false;
            }

            // Drawings flagged by IsLegacyCoveredVolStickDrawing are skipped and count as not
            // drawn.
            if (IsLegacyCoveredVolStickDrawing(drawing))
            {
                return false;
            }

            // The color comes from the drawing's style, looked up through stylesMap.
            // ApplyFieldStyle then yields a color level and a color string, and if it fails
            // nothing is drawn.
            string fieldColor = ReadStyleStringFromId(drawing, "color", stylesMap);
            if (!ApplyFieldStyle(drawing, fieldColor, out int colorLevel, out string color))
            {
                return false;
            }

            // A negative color level is raised to 0 only for brush lookup. The width and dash
            // tables below treat a negative level as out of range.
            IBrush brush = ResolveBrush(color, Math.Max(0, colorLevel));
            // The fallback width is taken from the active width table at that level and is at
            // least 1. A level outside the table gives 1.
            int fallbackLineWidth = colorLevel >= 0 && colorLevel < _activeLineWidths.Count
                ? Math.Max(1, _activeLineWidths[colorLevel])
                : 1;
            // The dash flag from the level table is only a default. A line style found in the
            // drawing's own style replaces it.
            bool isDashed = colorLevel >= 0 && colorLevel < _activeLineIsDashed.Count && _activeLineIsDashed[colorLevel];

            if (TryResolveLineStyleFromDrawingStyle(drawing, stylesMap, out bool lineStyleIsDashed))
            {
                isDashed = lineStyleIsDashed;
            }

            // The y pixel is computed without clamping to the pane.
            double y = yAxis.PriceToY(yValue) + plotArea.Top;
            // A width read from the drawing's style takes precedence over the level-based
            // fallback.
            double lineWidth = ReadLineWidthFromId(drawing, fallbackLineWidth, stylesMap);

            // Without both x1 and x2 the line spans the whole pane.
            double startX = plotArea.Left;
            double endX = plotArea.Right;

            // Both x1 and x2 must resolve; x2 is not read when x1 fails. If only one resolves, the
            // line spans the whole pane.
            if (TryReadIndexProperty(drawing, "x1", timeIndexMap, out int startIndex) &&
                TryReadIndexProperty(drawing, "x2", timeIndexMap, out int endIndex))
            {
                // Reject segments entirely outside the latest-suffix window before converting indices to pixels.
                if (!TryClipHorizontalRange(startIndex, endIndex, visibleStart, visibleEnd, out int clippedStart, out int clippedEnd))
                {
                    return false;
                }

                // Endpoints land on candle centers, so a clipped line starts and ends mid-bar
                // rather than at the pane edges.
                startX = IndexToCenterX(clippedStart, mapping, plotArea);
                endX = IndexToCenterX(clippedEnd, mapping, plotArea);
            }

            // A new pen is built for each call. Dashed lines use a 3-on, 3-off pattern, and solid
            // lines get a null dash style. Flat caps keep the ends exactly at the computed x
            // values.
            dc.DrawLine(
                new Pen(
                    brush,
                    lineWidth,
                    isDashed ? new DashStyle(new[] { 3.0, 3.0 }, 0) : null,
                    PenLineCap.Flat,
                    PenLineJoin.Miter),
                new Point(startX, y),
                new Point(endX, y));
            return true;
        }

        /// <summary>
        /// Draws a payload point pair after both endpoints survive the visible-window index bounds.
        /// </summary>
        bool DrawSegment(
            DrawingContext dc,
            JsonElement drawing,
            Dictionary<string, int> timeIndexMap,
            int visibleStart,
            int visibleEnd,
            RenderMapping mapping,
            YAxis yAxis,
            Rect plotArea,
            Dictionary<string, JsonElement> stylesMap)
        {
            // Drawings with neither an a/b pair nor a p1/p2 pair are rejected.
            if (!TryGetSegmentPointNames(drawing, out string firstPointName, out string secondPointName))
            {
                return false;
            }

            // Localize the segment before resolving colors and stroke properties.
            if (!TryReadNestedPointWithoutVisibility(drawing, firstPointName, timeIndexMap, out int firstIndex, out double firstY) ||
                !TryReadNestedPointWithoutVisibility(drawing, secondPointName, timeIndexMap, out int secondIndex, out double secondY) ||
                !TryClipSegment(
                    firstIndex,
                    firstY,
                    secondIndex,
                    secondY,
                    visibleStart,
                    visibleEnd,
                    out double clippedFirstIndex,
                    out double clippedFirstY,
                    out double clippedSecondIndex,
                    out double clippedSecondY))
            {
                return false;
            }

            // The flag check and the style sequence below match DrawHLine, so a color, width or
            // dash rule changed there should change here too.
            if (IsLegacyCoveredVolStickDrawing(drawing))
            {
                return false;
            }

            string fieldColor = ReadStyleStringFromId(drawing, "color", stylesMap);
            if (!ApplyFieldStyle(drawing, fieldColor, out int colorLevel, out string color))
            {
                return false;
            }

            IBrush brush = ResolveBrush(color, Math.Max(0, colorLevel));
            int fallbackLineWidth = colorLevel >= 0 && colorLevel < _activeLineWidths.Count
                ? Math.Max(1, _activeLineWidths[colorLevel])
                : 1;
            bool isDashed = colorLevel >= 0 && colorLevel < _activeLineIsDashed.Count && _activeLineIsDashed[colorLevel];

            if (TryResolveLineStyleFromDrawingStyle(drawing, stylesMap, out bool lineStyleIsDashed))
            {
                isDashed = lineStyleIsDashed;
            }

            double lineWidth = ReadLineWidthFromId(drawing, fallbackLineWidth, stylesMap);
            // Each x is interpolated between the pixel centers of the original endpoints at the
            // clipped index, so a clipped end stays on the line between them. Each y is the
            // clipped price mapped to the pane.
            dc.DrawLine(
                new Pen(
                    brush,
                    lineWidth,
                    isDashed ? new DashStyle(new[] { 3.0, 3.0 }, 0) : null,
                    PenLineCap.Flat,
                    PenLineJoin.Miter),
                new Point(InterpolateIndexX(firstIndex, secondIndex, clippedFirstIndex, mapping, plotArea), yAxis.PriceToY(clippedFirstY) + plotArea.Top),
                new Point(InterpolateIndexX(firstIndex, secondIndex, clippedSecondIndex, mapping, plotArea), yAxis.PriceToY(clippedSecondY) + plotArea.Top));
            return true;
        }

        /// <summary>
        /// Picks the endpoint property names of a segment, preferring a/b over p1/p2.
        /// </summary>
        internal static bool TryGetSegmentPointNames(JsonElement drawing, out string firstPointName, out string secondPointName)
        {
            // Only the presence of properties is checked here. If a drawing has both pairs, a/b
            // wins, and the point's shape is checked later.
            if (drawing.TryGetProperty("a", out _) && drawing.TryGetProperty("b", out _))
            {
                firstPointName = "a";
                secondPointName = "b";
                return true;
            }

            if (drawing.TryGetProperty("p1", out _) && drawing.TryGetProperty("p2", out _))
            {
                firstPointName = "p1";
                secondPointName = "p2";
                return true;
            }

            // On failure both names are empty strings and the caller stops before using them.
            firstPointName = string.Empty;
            secondPointName = string.Empty;
            return false;
        }

        /// <summary>
        /// Draws a vertical line at a visible index, mapping sentinel y values to the pane edges.
        /// </summary>
        bool DrawVLine(
            DrawingContext dc,
            JsonElement drawing,
            Dictionary<string, int> timeIndexMap,
            int visibleStart,
            int visibleEnd,
            RenderMapping mapping,
            YAxis yAxis,
            Rect plotArea,
            Dictionary<string, JsonElement> stylesMap)
        {
            // Vertical lines are not clipped. The index must lie in the half-open window, so index
            // == visibleEnd is rejected.
            if (!TryReadIndexProperty(drawing, "x", timeIndexMap, out int index) ||
                index < visibleStart ||
                index >= visibleEnd)
            {
                return false;
            }

            if (IsLegacyCoveredVolStickDrawing(drawing))
            {
                return false;
            }

            string fieldColor = ReadStyleStringFromId(drawing, "color", stylesMap);
            if (!ApplyFieldStyle(drawing, fieldColor, out int colorLevel, out string color))
            {
                return false;
            }

            IBrush brush = ResolveBrush(color, Math.Max(0, colorLevel));
            int fallbackLineWidth = colorLevel >= 0 && colorLevel < _activeLineWidths.Count
                ? Math.Max(1, _activeLineWidths[colorLevel])
                : 1;
            bool isDashed = colorLevel >= 0 && colorLevel < _activeLineIsDashed.Count && _activeLineIsDashed[colorLevel];

            if (TryResolveLineStyleFromDrawingStyle(drawing, stylesMap, out bool lineStyleIsDashed))
            {
                isDashed = lineStyleIsDashed;
            }

            // A missing y1 or y2 reads as NaN, which ResolveVLineScreenY passes on as NaN. The
            // check below then skips the drawing.
            double firstY = ResolveVLineScreenY(
                ReadDouble(drawing, "y1", double.NaN),
                yAxis,
                plotArea);
            double secondY = ResolveVLineScreenY(
                ReadDouble(drawing, "y2", double.NaN),
                yAxis,
                plotArea);
            if (double.IsNaN(firstY) || double.IsNaN(secondY))
            {
                return false;
            }

            double lineWidth = ReadLineWidthFromId(drawing, fallbackLineWidth, stylesMap);
            // Both endpoints share the candle's center x, so the stroke is exactly vertical.
            dc.DrawLine(
                new Pen(
                    brush,
                    lineWidth,
                    isDashed ? new DashStyle(new[] { 3.0, 3.0 }, 0) : null,
                    PenLineCap.Flat,
                    PenLineJoin.Miter),
                new Point(IndexToCenterX(index, mapping, plotArea), firstY),
                new Point(IndexToCenterX(index, mapping, plotArea), secondY));
            return true;
        }

        /// <summary>
        /// Draws a background fill over one bar column when its index resolves, otherwise over the whole pane.
        /// </summary>
        bool DrawBackground(
            DrawingContext dc,
            JsonElement drawing,
            Dictionary<string, int> timeIndexMap,
            RenderMapping mapping,
            Rect plotArea,
            Dictionary<string, JsonElement> stylesMap)
        {
            // fillColor is preferred, and color is used only when fillColor is missing or
            // whitespace.
            string fillColor = ReadStyleStringFromId(drawing, "fillColor", stylesMap);
            if (string.IsNullOrWhiteSpace(fillColor))
            {
                fillColor = ReadStyleStringFromId(drawing, "color", stylesMap);
            }

            // Without either color nothing is drawn, and false tells the caller so.
            if (string.IsNullOrWhiteSpace(fillColor))
            {
                return false;
            }

            IBrush brush = ResolveBackgroundBrush(drawing, fillColor, stylesMap, plotArea);

            // A resolved index fills one bar column over the full pane height. No visibility check
            // is made here, so the column position comes straight from the index. If no index
            // resolves, the whole plot area is filled.
            if (TryResolveBackgroundIndex(drawing, timeIndexMap, out int visibleIndex))
            {
                double barWidth = ResolveBarWidth(mapping);
                double leftX = IndexToLeftX(visibleIndex, mapping, plotArea, barWidth);
                dc.DrawRectangle(brush, null, new Rect(leftX, plotArea.Top, barWidth, plotArea.Height));
            }
            else
            {
                dc.DrawRectangle(brush, null, plotArea);
            }

            return true;
        }

        /// <summary>
        /// Resolves a background's bar index from its x time key, an explicit `anchorIndex`, or x as a number.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1045:Do not pass types by reference",
            Justification = "Backend drawing index helper preserves TryParse-style parsing without allocating.")]
        internal static bool TryResolveBackgroundIndex(JsonElement drawing, Dictionary<string, int> timeIndexMap, out int index)
        {
            // A missing or null x rejects the drawing even when anchorIndex is present, so
            // anchorIndex acts only as a fallback for an x that does not resolve.
            if (!drawing.TryGetProperty("x", out JsonElement xValue) || xValue.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                index = 0;
                return false;
            }

            // Lookup order is the time key through the map, then anchorIndex, then x read as an
            // integer. For example, an x of "17" that is not in the map and has no anchorIndex
            // resolves to 17.
            if (timeIndexMap.TryGetValue(NormalizeNumberKey(xValue), out index))
            {
                return true;
            }

            if (TryReadPointIndex(drawing, "anchorIndex", out index))
            {
                return true;
            }

            if (drawing.TryGetProperty("x", out xValue) && TryReadInt32(xValue, out index))
            {
                return true;
            }

            index = 0;
            return false;
        }

        /// <summary>
        /// Uses a solid fill unless a gradient color is set and both colors resolve to solid brushes.
        /// </summary>
        IBrush ResolveBackgroundBrush(
            JsonElement drawing,
            string fillColor,
            Dictionary<string, JsonElement> stylesMap,
            Rect plotArea)
        {
            // With no gradient color the fill is a plain brush at level 0.
            string gradientColor = ReadStyleStringFromId(drawing, "gradientColor", stylesMap);
            if (string.IsNullOrWhiteSpace(gradientColor))
            {
                return ResolveBrush(fillColor, 0);
            }

            IBrush startBrush = ResolveBrush(fillColor, 0);
            IBrush endBrush = ResolveBrush(gradientColor, 0);
            // A gradient is built only when both colors resolve to solid brushes. Otherwise the
            // start brush is used alone.
            if (startBrush is not ISolidColorBrush startColor || endBrush is not ISolidColorBrush endColor)
            {
                return startBrush;
            }

            // A missing direction falls back to a vertical gradient.
            int direction = (int)ReadStyleDoubleFromId(
                drawing,
                "gradientDirection",
                (double)BackgroundGradientDirection.Vertical,
                stylesMap);
            // Points are absolute pane coordinates. A horizontal gradient runs from the
            // left-middle to the right-middle of the plot area, and a vertical one from top-center
            // to bottom-center.
            LinearGradientBrush gradient = new()
            {
                StartPoint = direction == (int)BackgroundGradientDirection.Horizontal
                    ? new RelativePoint(plotArea.Left, plotArea.Top + plotArea.Height / 2, RelativeUnit.Absolute)
                    : new RelativePoint(plotArea.Left + plotArea.Width / 2, plotArea.Top, RelativeUnit.Absolute),
                EndPoint = direction == (int)BackgroundGradientDirection.Horizontal
                    ? new RelativePoint(plotArea.Right, plotArea.Top + plotArea.Height / 2, RelativeUnit.Absolute)
                    : new RelativePoint(plotArea.Left + plotArea.Width / 2, plotArea.Bottom, RelativeUnit.Absolute)
            };
            // The fill color is at offset 0 and the gradient color at offset 1.
            gradient.GradientStops.Add(new GradientStop(startColor.Color, 0));
            gradient.GradientStops.Add(new GradientStop(endColor.Color, 1));
            return gradient;
        }

        /// <summary>
        /// Reads one renderable line point and requires both a resolved visible index and finite y value.
        /// </summary>
        static bool TryMapPoint(
            JsonElement point,
            Dictionary<string, int> timeIndexMap,
            int visibleStart,
            int visibleEnd,
            out int index,
            out double yValue)
        {
            // The outs get defined values before any early return, so callers always see
            // initialized outputs.
            index = 0;
            yValue = 0;

            // This rejects points whose index does not resolve or lies outside [visibleStart,
            // visibleEnd).
            if (!TryResolvePointIndex(point, timeIndexMap, visibleStart, visibleEnd, out index))
            {
                return false;
            }

            yValue = ReadDouble(point, "y", double.NaN);
            return IndicatorLine.IsValidValue(yValue);
        }

        /// <summary>
        /// Same as TryMapPoint, but with no window check. On failure yValue stays NaN instead of 0.
        /// </summary>
        static bool TryMapPointWithoutVisibility(
            JsonElement point,
            Dictionary<string, int> timeIndexMap,
            out int index,
            out double yValue)
        {
            index = 0;
            yValue = double.NaN;
            if (!TryResolvePointIndexWithoutVisibility(point, timeIndexMap, out index))
            {
                return false;
            }

            yValue = ReadDouble(point, "y", double.NaN);
            return IndicatorLine.IsValidValue(yValue);
        }

        /// <summary>
        /// Clips one segment to the latest-suffix window and interpolates y as a straight function of visible index.
        /// </summary>
        static bool TryClipPolylineSegment(
            RenderIrPoint first,
            RenderIrPoint second,
            int visibleStart,
            int visibleEnd,
            out double clippedStart,
            out double clippedEnd,
            out double clippedStartY,
            out double clippedEndY)
        {
            // Outputs are zeroed first, so a false result leaves them all at 0.
            clippedStart = 0;
            clippedEnd = 0;
            clippedStartY = 0;
            clippedEndY = 0;

            // An empty or reversed window has no visible index.
            if (visibleStart >= visibleEnd)
            {
                return false;
            }

            int firstIndex = first.Index;
            int secondIndex = second.Index;
            // The range is order-independent, so a segment given right-to-left is clipped the same
            // way.
            int rangeStart = Math.Min(firstIndex, secondIndex);
            int rangeEnd = Math.Max(firstIndex, secondIndex);

            double segmentStart = Math.Max(rangeStart, visibleStart);
            // visibleEnd is exclusive, so the last visible index is visibleEnd - 1.
            double segmentEnd = Math.Min(rangeEnd, visibleEnd - 1);

            // If no part of the range is visible at all, we should not draw.
            if (segmentStart > segmentEnd)
            {
                return false;
            }

            // The original direction is kept. Example: first index 12 (y 10) and second index 2 (y
            // 30) in window [5, 10) give clippedStart 9 and clippedEnd 5. Their factors are 0.3
            // and 0.7, so the y values are 16 and 24.
            clippedStart = firstIndex <= secondIndex ? segmentStart : segmentEnd;
            clippedEnd = firstIndex <= secondIndex ? segmentEnd : segmentStart;
            clippedStartY = Lerp(first.YValue, second.YValue, GetInterpolationFactor(firstIndex, secondIndex, clippedStart));
            // When both indices are equal the factor is always 0, so the end y is taken directly
            // from the second point. This keeps both y values of a vertical segment.
            clippedEndY = firstIndex == secondIndex
                ? second.YValue
                : Lerp(first.YValue, second.YValue, GetInterpolationFactor(firstIndex, secondIndex, clippedEnd));

            // A sloped segment that clips down to a single index is rejected. A single-index
            // segment is kept.
            return clippedStart != clippedEnd || firstIndex == secondIndex;
        }

        /// <summary>
        /// The factor is 0 at firstIndex and 1 at secondIndex. Clipped indices lie inside the span,
        /// so the factor stays in [0, 1].
        /// </summary>
        static double GetInterpolationFactor(int firstIndex, int secondIndex, double index)
        {
            // Segment slope is defined by discrete visible indices, with p1.y at firstIndex and p2.y at secondIndex.
            if (firstIndex == secondIndex)
            {
                return 0;
            }

            // index is a double, so the division is floating-point. For example, index 7 between 5
            // and 9 gives 0.5.
            return (index - firstIndex) / (secondIndex - firstIndex);
        }

        static double Lerp(double first, double second, double factor)
        {
            // Factor 0 returns first and factor 1 returns second. Values in between lie on the
            // straight line joining them.
            return first + (second - first) * factor;
        }

        /// <summary>
        /// Resolves a forward-window point index and discards points before the pinned latest suffix.
        /// </summary>
        internal static bool TryResolvePointIndex(
            JsonElement point,
            Dictionary<string, int> timeIndexMap,
            int visibleStart,
            int visibleEnd,
            out int index)
        {
            // The window is half-open: index == visibleEnd is outside.
            return TryResolvePointIndexWithoutVisibility(point, timeIndexMap, out index) &&
                   index >= visibleStart &&
                   index < visibleEnd;
        }


        static bool TryResolvePointIndexWithoutVisibility(
            JsonElement point,
            Dictionary<string, int> timeIndexMap,
            out int index)
        {
            index = 0;
            // anchorIndex takes precedence over index, and both take precedence over x.
            if (TryReadPointIndex(point, "anchorIndex", out index) ||
                TryReadPointIndex(point, "index", out index))
            {
                return true;
            }

            if (!point.TryGetProperty("x", out JsonElement xValue))
            {
                return false;
            }

            // A time key found in the map wins. Only when the key is absent is x read as a literal
            // integer.
            if (timeIndexMap.TryGetValue(NormalizeNumberKey(xValue), out index))
            {
                return true;
            }

            return TryReadInt32(xValue, out index);
        }

        /// <summary>
        /// Reads an integer index from the named property.
        /// </summary>
        static bool TryReadPointIndex(JsonElement point, string propertyName, out int index)
        {
            index = 0;
            // A missing property and an unparsable value both return false with index 0.
            return point.TryGetProperty(propertyName, out JsonElement property) && TryReadInt32(property, out index);
        }

        static bool TryReadInt32(JsonElement value, out int index)
        {
            index = 0;
            // Numbers must fit a whole Int32, so 3.5 fails. Strings are parsed with the invariant
            // culture, so "42" gives 42. Any other JSON kind fails.
            return value.ValueKind switch
            {
                JsonValueKind.Number => value.TryGetInt32(out index),
                JsonValueKind.String => int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out index),
                _ => false
            };
        }

        static bool TryReadNestedPointWithoutVisibility(
            JsonElement drawing,
            string name,
            Dictionary<string, int> timeIndexMap,
            out int index,
            out double yValue)
        {
            index = 0;
            yValue = double.NaN;
            // The endpoint must be a JSON object. A string or number under the name is rejected
            // before any index lookup.
            return drawing.TryGetProperty(name, out JsonElement point) &&
                   point.ValueKind == JsonValueKind.Object &&
                   TryMapPointWithoutVisibility(point, timeIndexMap, out index, out yValue);
        }

        /// <summary>
        /// Resolves either a backend index or a time alias without applying visibility.
        /// </summary>
        static bool TryReadIndexProperty(
            JsonElement drawing,
            string propertyName,
            Dictionary<string, int> timeIndexMap,
            out int index)
        {
            index = 0;
            // A missing property returns false without consulting the map.
            return drawing.TryGetProperty(propertyName, out JsonElement value) &&
                   TryResolveIndexValue(value, timeIndexMap, out index);
        }

        /// <summary>
        /// Resolves a time-label alias through the map, falling back to a direct index number.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1045:Do not pass types by reference",
            Justification = "Backend drawing index helper preserves TryParse-style parsing without allocating.")]
        static bool TryResolveIndexValue(JsonElement value, Dictionary<string, int> timeIndexMap, out int index)
        {
            index = 0;
            // When the normalized key is in the map, the mapped index wins over the literal
            // number.
            if (timeIndexMap.TryGetValue(NormalizeNumberKey(value), out index))
            {
                return true;
            }

            return TryReadInt32(value, out index);
        }

        /// <summary>
        /// Clips an unordered payload's closed index span to the left-to-right visible suffix.
        /// </summary>
        internal static bool TryClipHorizontalRange(
            int firstIndex,
            int secondIndex,
            int visibleStart,
            int visibleEnd,
            out int clippedStart,
            out int clippedEnd)
        {
            // Outputs stay 0 whenever the result is false.
            clippedStart = 0;
            clippedEnd = 0;
            if (visibleStart >= visibleEnd)
            {
                return false;
            }

            // Example: indexes 3 and 12 with window [5, 10) give 5..9. Given as 12 then 3, they
            // give clippedStart 9 and clippedEnd 5. A span entirely before 5, or from 10 on,
            // fails.
            int rangeStart = Math.Max(Math.Min(firstIndex, secondIndex), visibleStart);
            int rangeEnd = Math.Min(Math.Max(firstIndex, secondIndex), visibleEnd - 1);
            if (rangeStart > rangeEnd)
            {
                return false;
            }

            if (firstIndex <= secondIndex)
            {
                clippedStart = rangeStart;
                clippedEnd = rangeEnd;
            }
            else
            {
                clippedStart = rangeEnd;
                clippedEnd = rangeStart;
            }

            return true;
        }

        /// <summary>
        /// Clips p1/p2 while preserving their payload order, then interpolates y on the discrete visible-index line.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1045:Do not pass types by reference",
            Justification = "Internal clip helper returns all endpoint values needed by the renderer without allocating.")]
        internal static bool TryClipSegment(
            int firstIndex,
            double firstY,
            int secondIndex,
            double secondY,
            int visibleStart,
            int visibleEnd,
            out double clippedFirstIndex,
            out double clippedFirstY,
            out double clippedSecondIndex,
            out double clippedSecondY)
        {
            clippedFirstIndex = 0;
            clippedFirstY = 0;
            clippedSecondIndex = 0;
            clippedSecondY = 0;

            // A sloped span that touches the window at only one index is rejected. For example,
            // 2..5 in [5, 10) collapses to 5..5. Equal endpoints still pass.
            if (!TryClipHorizontalRange(firstIndex, secondIndex, visibleStart, visibleEnd, out int rangeStart, out int rangeEnd) ||
                (rangeStart == rangeEnd && firstIndex != secondIndex))
            {
                return false;
            }

            // clippedFirstIndex and clippedSecondIndex keep the payload order that
            // TryClipHorizontalRange returns.
            clippedFirstIndex = rangeStart;
            clippedSecondIndex = rangeEnd;

            // A single-index segment keeps both original y values, so it draws as a vertical
            // stroke.
            if (firstIndex == secondIndex)
            {
                clippedFirstY = firstY;
                clippedSecondY = secondY;
                return true;
            }

            // Each y is interpolated at its clipped index along the original endpoints' line.
            clippedFirstY = Lerp(firstY, secondY, GetInterpolationFactor(firstIndex, secondIndex, clippedFirstIndex));
            clippedSecondY = Lerp(firstY, secondY, GetInterpolationFactor(firstIndex, secondIndex, clippedSecondIndex));
            return true;
        }

        static double InterpolateIndexX(
            int firstIndex,
            int secondIndex,
            double index,
            RenderMapping mapping,
            Rect plotArea)
        {
            // x is interpolated in pixels between the two candle centers with the same factor used
            // for y, so clipped points stay on the drawn line.
            double firstX = IndexToCenterX(firstIndex, mapping, plotArea);
            double secondX = IndexToCenterX(secondIndex, mapping, plotArea);
            return Lerp(firstX, secondX, GetInterpolationFactor(firstIndex, secondIndex, index));
        }

        /// <summary>
        /// Converts payload y values to pane coordinates, mapping backend infinity rays to the main pane's edges.
        /// </summary>
        static double ResolveVLineScreenY(double value, YAxis yAxis, Rect plotArea)
        {
            // Invalid values return NaN, which makes DrawVLine skip the drawing.
            if (!IndicatorLine.IsValidValue(value))
            {
                return double.NaN;
            }

            // A magnitude at or beyond RenderIrAxisSentinel is a ray toward an edge rather than a
            // real price.
            if (Math.Abs(value) >= RenderIrAxisSentinel)
            {
                bool priceIncreasesUpward = !yAxis.IsInverted;
                // A positive sentinel reaches the top edge on a normal axis and the bottom edge on
                // an inverted one. A negative sentinel goes to the opposite edge.
                bool touchesTopEdge = value > 0 == priceIncreasesUpward;
                return touchesTopEdge ? plotArea.Top : plotArea.Bottom;
            }

            // Finite prices are clamped to the pane, so a value off the scale ends the line at the
            // nearest edge.
            return Math.Clamp(yAxis.PriceToY(value) + plotArea.Top, plotArea.Top, plotArea.Bottom);
        }

        /// <summary>
        /// Appends a rectangle when the bar width is large enough, otherwise a vertical stroke at the bar's middle.
        /// </summary>
        static void AppendBarFigure(
            StreamGeometryContext ctx,
            double x,
            double top,
            double width,
            double bottom,
            bool filled)
        {
            // ShouldUseBarRectangle decides, from the width alone, whether the bar is drawn as a
            // rectangle.
            if (ShouldUseBarRectangle(width))
            {
                // The filled flag goes to BeginFigure, and the four corners are closed into a
                // rectangle.
                ctx.BeginFigure(new Point(x, top), filled);
                ctx.LineTo(new Point(x + width, top), true);
                ctx.LineTo(new Point(x + width, bottom), true);
                ctx.LineTo(new Point(x, bottom), true);
                ctx.EndFigure(true);
                return;
            }

            // Narrow bars become a single open vertical stroke at the bar's horizontal middle,
            // from top to bottom.
            double midX = x + width / 2;
            ctx.BeginFigure(new Point(midX, top), false);
            ctx.LineTo(new Point(midX, bottom), true);
            ctx.EndFigure(false);
        }
    }
}
