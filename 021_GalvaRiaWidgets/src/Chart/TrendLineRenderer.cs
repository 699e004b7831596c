/*
 * Draws price trend charts with Avalonia: a price line, an average line, a filled area under the
 * price, vertical lead bars around a base value, and overlay series taken from other data. The
 * single-range path keeps its three geometries in fields until Invalidate is called. The
 * last-segment path caches only its area polygon, keyed on the segment's endpoints and the plot
 * bottom. The multi-day and overlay paths rebuild their geometry on every call. Every path maps
 * values through YAxis.PriceToY and an index or time mapping, then shifts the result by the plot
 * area's Left and Top. Overlays are matched to the main series by time of day truncated to the
 * minute and split into runs where matches exist; a run of one point is drawn as a dot.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model.Models;
using System;
using GalvaRia.UI;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 트렌드 차트 렌더러
    /// - 가격선/평균선/영역 지오메트리를 캐시하여 그리기
    /// - 선행 막대, 다중 일자 선차트, 오버레이 선 그리기
    /// </summary>
    public class TrendLineRenderer
    {
        /// <summary>
        /// These ratios set how far the largest lead bar reaches, as a share of the price range.
        /// The first is applied to the distance from the base value to the axis maximum; the second
        /// is applied to the whole axis range and is used only when that distance is zero.
        /// </summary>
        private const double LeadBarPriceAxisHeightRatio = 0.4;
        private const double LeadBarFallbackAxisHeightRatio = 0.2;
        /// <summary>
        /// These three geometries are always rebuilt together by RebuildGeometry. While
        /// _isGeometryValid is true, DrawRange reuses them.
        /// </summary>
        private StreamGeometry _trendGeometry;
        private StreamGeometry _aveGeometry;
        private StreamGeometry _areaGeometry;
        private bool _isGeometryValid;

        /// <summary>
        /// This is the cache for the area under the newest segment. It is reused while the start
        /// point, end point and plot bottom all match the stored values.
        /// </summary>
        private StreamGeometry _lastSegmentAreaGeometry;
        private Point _lastSegmentStart;
        private Point _lastSegmentEnd;
        private double _lastSegmentBottom;
        private bool _isLastSegmentAreaValid;

        /// <summary>
        /// Rejects NaN, both infinities and double.MinValue. Items holding any of these are left
        /// out of price, average and overlay drawing.
        /// </summary>
        private static bool IsValidPrice(double price)
        {
            return !double.IsNaN(price) && !double.IsInfinity(price) && price != double.MinValue;
        }

        /// <summary>
        /// DrawRange ignores its range, axis and mapping arguments while the cache is valid.
        /// Callers must therefore call this whenever any of those change. It also drops the
        /// last-segment area so that area is rebuilt on its next draw.
        /// </summary>
        public void Invalidate()
        {
            _isGeometryValid = false;
            _lastSegmentAreaGeometry = null;
            _isLastSegmentAreaValid = false;
        }

        // ==================== 지오메트리 기반 렌더링 및 재구축 ====================
        public void DrawRange(
            DrawingContext dc,
            IReadOnlyList<TrendItem> items,
            int startIndex,
            int endExclusive,
            Rect plotArea,
            YAxis priceAxis,
            Func<int, double> indexToX,
            Pen trendPen,
            Pen averagePen,
            IBrush areaBrush,
            bool drawAverageLine = true)
        {
            // An empty list returns before the cache flag is touched, so a later call with data
            // still rebuilds.
            if (items.Count == 0)
                return;

            // 지오메트리 캐시가 무효화되어 재구축이 필요한 시점(줌, 패닝 등)에만 범위 내 데이터를 조회하여 재구축합니다.
            if (!_isGeometryValid)
            {
                RebuildGeometry(items, startIndex, endExclusive, plotArea, priceAxis, indexToX);
                _isGeometryValid = true;
            }

            // The area is drawn first so the trend and average lines sit on top of it. A null
            // brush skips only the fill; the cached area geometry is kept.
            if (areaBrush != null && _areaGeometry != null) dc.DrawGeometry(areaBrush, null, _areaGeometry);
            if (_trendGeometry != null) dc.DrawGeometry(null, trendPen, _trendGeometry);
            if (drawAverageLine && _aveGeometry != null) dc.DrawGeometry(null, averagePen, _aveGeometry);
        }

        public void DrawLeadBars(
            DrawingContext dc,
            IReadOnlyList<TrendItem> items,
            int startIndex,
            int endExclusive,
            Rect plotArea,
            YAxis priceAxis,
            Func<int, double> indexToX,
            double baseLineValue,
            double maxAbsLeadBarValue,
            Pen risePen,
            Pen fallPen)
        {
            // A missing base value, or a maximum magnitude that is NaN, zero or negative, draws
            // nothing. This also keeps the division in DrawLeadBarsCore away from zero.
            if (items.Count == 0 || !IsValidPrice(baseLineValue) || double.IsNaN(maxAbsLeadBarValue) || maxAbsLeadBarValue <= 0)
                return;

            // Clamps the requested window to the list. For example, a window of -3..500 over 100
            // items becomes 0..100, and an empty or inverted window returns.
            startIndex = Math.Max(0, startIndex);
            endExclusive = Math.Min(items.Count, endExclusive);
            if (endExclusive - startIndex <= 0)
                return;

            DrawLeadBarsCore(
                dc,
                startIndex,
                endExclusive,
                i => items[i],
                i => indexToX(i),
                plotArea,
                priceAxis,
                baseLineValue,
                maxAbsLeadBarValue,
                risePen,
                fallPen);
        }

        /// <summary>
        /// Draws the lead bars for each day in turn, using every item of that day. X positions come
        /// from getX with the day's position, the item index and the item time.
        /// </summary>
        public void DrawMultipleLeadBars(
            DrawingContext dc,
            IReadOnlyList<KeyValuePair<DateTime, IReadOnlyList<TrendItem>>> sortedDays,
            Rect plotArea,
            YAxis priceAxis,
            Func<int, int, DateTime, double> getX,
            double baseLineValue,
            double maxAbsLeadBarValue,
            Pen risePen,
            Pen fallPen)
        {
            if (sortedDays.Count == 0 || !IsValidPrice(baseLineValue) || double.IsNaN(maxAbsLeadBarValue) || maxAbsLeadBarValue <= 0)
                return;

            for (int d = 0; d < sortedDays.Count; d++)
            {
                var items = sortedDays[d].Value;
                // This is a per-iteration copy of the day position, so the X lambda passed below
                // holds this day's index.
                var capturedDayIndex = d;

                DrawLeadBarsCore(
                    dc,
                    0,
                    items.Count,
                    i => items[i],
                    i => getX(capturedDayIndex, i, items[i].Time),
                    plotArea,
                    priceAxis,
                    baseLineValue,
                    maxAbsLeadBarValue,
                    risePen,
                    fallPen);
            }
        }

        /// <summary>
        /// Builds every positive bar into one geometry and every negative bar into another, then
        /// strokes each once with its pen. Each bar is a vertical line at the item's X, running
        /// from the base value's Y to the Y of a scaled target price.
        /// </summary>
        private static void DrawLeadBarsCore(
            DrawingContext dc,
            int startIndex,
            int endExclusive,
            Func<int, TrendItem> itemAt,
            Func<int, double> indexToX,
            Rect plotArea,
            YAxis priceAxis,
            double baseLineValue,
            double maxAbsLeadBarValue,
            Pen risePen,
            Pen fallPen)
        {
            var riseGeometry = new StreamGeometry();
            var fallGeometry = new StreamGeometry();
            var hasRiseBar = false;
            var hasFallBar = false;
            var baseY = priceAxis.PriceToY(baseLineValue) + plotArea.Top;
            // This is the price distance that a bar of magnitude maxAbsLeadBarValue covers. For
            // example, with base 100 and axis max 110 it is 10 × 0.4 = 4.
            var maxHalfHeight = Math.Abs(priceAxis.MaxPrice - baseLineValue) * LeadBarPriceAxisHeightRatio;
            // When the base equals the axis maximum, the distance above would be zero and every
            // bar would collapse. The fallback uses the full axis range instead: a 90..110 axis
            // gives 20 × 0.2 = 4.
            if (Math.Abs(maxHalfHeight) < double.Epsilon)
                maxHalfHeight = Math.Abs(priceAxis.MaxPrice - priceAxis.MinPrice) * LeadBarFallbackAxisHeightRatio;

            using (var riseContext = riseGeometry.Open())
            using (var fallContext = fallGeometry.Open())
            {
                for (int i = startIndex; i < endExclusive; i++)
                {
                    var item = itemAt(i);
                    // Zero, NaN, infinite and double.MinValue values draw no bar. Because zero is
                    // excluded here, a value that is not positive below is always negative.
                    if (!IsValidLeadBarValue(item.LeadBarValue))
                        continue;

                    var x = indexToX(i) + plotArea.Left;
                    // The bar scales linearly with the item's value. With base 100, half-height 4,
                    // value 50 and maximum 200, the target is 100 + 4 × 50 / 200 = 101. Values
                    // larger than the maximum reach past the half-height.
                    var targetValue = baseLineValue + maxHalfHeight * item.LeadBarValue / maxAbsLeadBarValue;
                    var targetY = priceAxis.PriceToY(targetValue) + plotArea.Top;
                    if (!IsFinite(x) || !IsFinite(baseY) || !IsFinite(targetY))
                        continue;

                    var context = item.LeadBarValue > 0 ? riseContext : fallContext;
                    context.BeginFigure(new Point(x, baseY), false);
                    context.LineTo(new Point(x, targetY), true);
                    context.EndFigure(false);

                    if (item.LeadBarValue > 0)
                        hasRiseBar = true;
                    else
                        hasFallBar = true;
                }
            }

            // Bars are stroked only if at least one was added, so an empty geometry is never
            // passed to the drawing context.
            if (hasRiseBar)
                dc.DrawGeometry(null, risePen, riseGeometry);

            if (hasFallBar)
                dc.DrawGeometry(null, fallPen, fallGeometry);
        }

        /// <summary>
        /// Replaces the three cached geometries with the visible window. The trend is one open
        /// polyline through every usable point in X order, and the area is one closed polygon under
        /// it. The average is split into separate polylines wherever an item has no average.
        /// </summary>
        private void RebuildGeometry(
            IReadOnlyList<TrendItem> items,
            int startIndex,
            int endExclusive,
            Rect plotArea,
            YAxis priceAxis,
            Func<int, double> indexToX)
        {
            startIndex = Math.Max(0, startIndex);
            endExclusive = Math.Min(items.Count, endExclusive);
            if (endExclusive - startIndex <= 0)
                return;

            _trendGeometry = new StreamGeometry();
            _aveGeometry = new StreamGeometry();
            _areaGeometry = new StreamGeometry();
            var renderPoints = BuildOrderedRenderPoints(items, startIndex, endExclusive, plotArea, priceAxis, indexToX);
            // When no point survives filtering, the fields hold new geometries that were never
            // opened, and nothing is traced into them.
            if (renderPoints.Count == 0)
                return;

            using (var trendCtx = _trendGeometry.Open())
            using (var aveCtx = _aveGeometry.Open())
            using (var areaCtx = _areaGeometry.Open())
            {
                bool isFirst = true;
                bool isAverageFigureOpen = false;
                Point lastPoint = default;

                foreach (var renderPoint in renderPoints)
                {
                    var currentPoint = new Point(renderPoint.X, renderPoint.TrendY);

                    if (isFirst)
                    {
                        // The area polygon starts at the plot bottom directly under the first
                        // point, rises to it, and then follows the trend line.
                        trendCtx.BeginFigure(currentPoint, false);
                        areaCtx.BeginFigure(new Point(currentPoint.X, plotArea.Bottom), true);
                        areaCtx.LineTo(currentPoint, true);
                        isFirst = false;
                    }
                    else
                    {
                        trendCtx.LineTo(currentPoint, true);
                        areaCtx.LineTo(currentPoint, true);
                    }

                    if (renderPoint.HasAverage)
                    {
                        var avePoint = new Point(renderPoint.X, renderPoint.AverageY);
                        // A missing average ends the current average figure, and the next valid
                        // average begins a new one. This leaves a visible gap rather than a bridge
                        // across the missing points.
                        if (!isAverageFigureOpen)
                        {
                            aveCtx.BeginFigure(avePoint, false);
                            isAverageFigureOpen = true;
                        }
                        else
                        {
                            aveCtx.LineTo(avePoint, true);
                        }
                    }
                    else if (isAverageFigureOpen)
                    {
                        aveCtx.EndFigure(false);
                        isAverageFigureOpen = false;
                    }

                    lastPoint = currentPoint;
                }

                trendCtx.EndFigure(false);
                if (isAverageFigureOpen)
                    aveCtx.EndFigure(false);

                // Drops to the bottom under the last point and closes the figure. The result is
                // the filled region between the trend line and the plot bottom.
                if (!isFirst)
                {
                    areaCtx.LineTo(new Point(lastPoint.X, plotArea.Bottom), true);
                    areaCtx.EndFigure(true);
                }
            }
        }

        /// <summary>
        /// Turns items in the window into plotting coordinates and skips any point that cannot be
        /// placed. The list keeps source order unless some X is smaller than the X before it; in
        /// that case it is sorted by X.
        /// </summary>
        private static List<TrendRenderPoint> BuildOrderedRenderPoints(
            IReadOnlyList<TrendItem> items,
            int startIndex,
            int endExclusive,
            Rect plotArea,
            YAxis priceAxis,
            Func<int, double> indexToX)
        {
            var renderPoints = new List<TrendRenderPoint>(endExclusive - startIndex);
            var requiresXOrdering = false;
            var previousXForOrdering = double.NegativeInfinity;

            for (int i = startIndex; i < endExclusive; i++)
            {
                var item = items[i];
                // An invalid price drops the item entirely, including its average.
                if (!IsValidPrice(item.Price))
                    continue;

                var x = indexToX(i) + plotArea.Left;
                var trendY = priceAxis.PriceToY(item.Price) + plotArea.Top;
                var hasAverage = IsValidPrice(item.AveragePrice);
                var averageY = hasAverage ? priceAxis.PriceToY(item.AveragePrice) + plotArea.Top : double.NaN;
                if (!IsFinite(x) || !IsFinite(trendY))
                    continue;

                // When an average exists but maps to a non-finite Y, the whole point is dropped.
                // As a result, HasAverage true always comes with a finite AverageY.
                if (hasAverage && !IsFinite(averageY))
                    continue;

                // Only a decrease in X triggers sorting, so already ordered input avoids the sort.
                // For example, X values 10, 20, 15 set the flag because 15 is less than 20.
                if (x < previousXForOrdering)
                    requiresXOrdering = true;

                renderPoints.Add(new TrendRenderPoint(i, x, trendY, averageY, hasAverage));
                previousXForOrdering = x;
            }

            if (requiresXOrdering)
            {
                // Points with equal X are ordered by SourceIndex, so they keep their source order
                // even though List.Sort gives no such guarantee by itself. The example above
                // becomes 10, 15, 20.
                renderPoints.Sort((left, right) =>
                {
                    var byX = left.X.CompareTo(right.X);
                    return byX == 0 ? left.SourceIndex.CompareTo(right.SourceIndex) : byX;
                });
            }

            return renderPoints;
        }

        /// <summary>
        /// Draws only the segment between currentIndex - 1 and currentIndex, with its area, price
        /// line and optional average line. For example, currentIndex 5 draws the segment from item
        /// 4 to item 5. The lines are drawn directly on every call; only the area polygon is
        /// cached.
        /// </summary>
        public void DrawLastSegment(
            DrawingContext dc,
            IReadOnlyList<TrendItem> items,
            int currentIndex,
            Rect plotArea,
            YAxis priceAxis,
            Func<int, double> indexToX,
            Pen trendPen,
            Pen averagePen,
            IBrush areaBrush,
            bool drawAverageLine = true)
        {
            // A previous point is needed, so there must be at least two items and currentIndex
            // must be between 1 and Count - 1.
            if (items.Count < 2 || currentIndex <= 0 || currentIndex >= items.Count)
                return;

            var previousIndex = currentIndex - 1;
            var latestIndex = currentIndex;
            if (!IsValidPrice(items[previousIndex].Price) || !IsValidPrice(items[latestIndex].Price))
                return;

            var x1 = indexToX(previousIndex) + plotArea.Left;
            var y1 = priceAxis.PriceToY(items[previousIndex].Price) + plotArea.Top;
            var x2 = indexToX(latestIndex) + plotArea.Left;
            // A segment whose end lies left of its start is not drawn.
            if (x2 < x1)
                return;

            var y2 = priceAxis.PriceToY(items[latestIndex].Price) + plotArea.Top;
            if (!IsFinite(x1) || !IsFinite(y1) || !IsFinite(x2) || !IsFinite(y2))
                return;

            var p1 = new Point(x1, y1);
            var p2 = new Point(x2, y2);

            if (areaBrush != null)
            {
                // The comparisons use double.Epsilon, so any change in either endpoint or in the
                // plot bottom rebuilds the polygon.
                if (!_isLastSegmentAreaValid ||
                    !AreSamePoint(_lastSegmentStart, p1) ||
                    !AreSamePoint(_lastSegmentEnd, p2) ||
                    Math.Abs(_lastSegmentBottom - plotArea.Bottom) > double.Epsilon)
                {
                    _lastSegmentAreaGeometry = new StreamGeometry();
                    using (var ctx = _lastSegmentAreaGeometry.Open())
                    {
                        // The area is a quadrilateral: plot bottom under the start, the start
                        // point, the end point, then plot bottom under the end.
                        ctx.BeginFigure(new Point(x1, plotArea.Bottom), true);
                        ctx.LineTo(p1, true);
                        ctx.LineTo(p2, true);
                        ctx.LineTo(new Point(x2, plotArea.Bottom), true);
                        ctx.EndFigure(true);
                    }

                    _lastSegmentStart = p1;
                    _lastSegmentEnd = p2;
                    _lastSegmentBottom = plotArea.Bottom;
                    _isLastSegmentAreaValid = true;
                }

                if (_lastSegmentAreaGeometry != null)
                    dc.DrawGeometry(areaBrush, null, _lastSegmentAreaGeometry);
            }

            dc.DrawLine(trendPen, p1, p2);
            // The average segment is drawn only when both endpoints have a valid average;
            // otherwise only the price segment appears.
            if (drawAverageLine && IsValidPrice(items[previousIndex].AveragePrice) && IsValidPrice(items[latestIndex].AveragePrice))
            {
                var ay1 = priceAxis.PriceToY(items[previousIndex].AveragePrice) + plotArea.Top;
                var ay2 = priceAxis.PriceToY(items[latestIndex].AveragePrice) + plotArea.Top;
                var ap1 = new Point(x1, ay1);
                var ap2 = new Point(x2, ay2);
                dc.DrawLine(averagePen, ap1, ap2);
            }
        }

        /// <summary>
        /// With double.Epsilon as the tolerance, this is in practice an exact equality test.
        /// </summary>
        private static bool AreSamePoint(Point left, Point right) =>
            Math.Abs(left.X - right.X) <= double.Epsilon &&
            Math.Abs(left.Y - right.Y) <= double.Epsilon;

        private static bool IsFinite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        private static bool IsValidLeadBarValue(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value) && value != 0 && value != double.MinValue;

        // ==================== 선차트 렌더링 ====================
        public void DrawMultipleTrendDays(
            DrawingContext dc,
            IReadOnlyList<KeyValuePair<DateTime, IReadOnlyList<TrendItem>>> sortedDays,
            Rect plotArea,
            YAxis priceAxis,
            Func<int, int, DateTime, double> getX,
            Pen trendPen,
            Pen averagePen,
            IBrush areaBrush,
            bool drawAverageLine = true)
        {
            if (sortedDays.Count == 0)
                return;

            for (int d = 0; d < sortedDays.Count; d++)
            {
                var items = sortedDays[d].Value;
                if (items.Count < 2)
                    continue;

                var trendGeometry = new StreamGeometry();
                var aveGeometry = new StreamGeometry();

                using (var trendCtx = trendGeometry.Open())
                using (var aveCtx = aveGeometry.Open())
                {
                    // This flag turns true once the day's trend figure has been begun. After that,
                    // later points extend the figure with LineTo.
                    bool isFirstTrend = false;
                    bool isAverageFigureOpen = false;

                    for (int i = 0; i < items.Count; i++)
                    {
                        if (!IsValidPrice(items[i].Price))
                            continue;

                        var x = getX(d, i, items[i].Time) + plotArea.Left;
                        // Invalid prices are skipped above, so the line bridges straight across
                        // the missing point.
                        var y = priceAxis.PriceToY(items[i].Price) + plotArea.Top;
                        var point = new Point(x, y);

                        if (!isFirstTrend)
                        {
                            trendCtx.BeginFigure(point, false);
                            isFirstTrend = true;
                        }
                        else
                        {
                            trendCtx.LineTo(point, true);
                        }

                        // When the average line is off or an item has no average, any open average
                        // figure is ended, so the average shows gaps where data is missing.
                        if (drawAverageLine && IsValidPrice(items[i].AveragePrice))
                        {
                            var ay = priceAxis.PriceToY(items[i].AveragePrice) + plotArea.Top;
                            var ap = new Point(x, ay);

                            if (!isAverageFigureOpen)
                            {
                                aveCtx.BeginFigure(ap, false);
                                isAverageFigureOpen = true;
                            }
                            else
                            {
                                aveCtx.LineTo(ap, true);
                            }
                        }
                        else if (isAverageFigureOpen)
                        {
                            aveCtx.EndFigure(false);
                            isAverageFigureOpen = false;
                        }
                    }

                    if (isFirstTrend)
                    {
                        trendCtx.EndFigure(false);
                        if (isAverageFigureOpen)
                            aveCtx.EndFigure(false);
                    }
                }

                // The area is traced in a second pass over the same valid points. It starts at the
                // plot bottom under the first point and ends at the plot bottom under the last
                // one.
                if (areaBrush != null)
                {
                    var areaGeom = new StreamGeometry();
                    using (var areaCtx = areaGeom.Open())
                    {
                        bool isFirstArea = true;
                        double lastAreaX = 0;

                        for (int i = 0; i < items.Count; i++)
                        {
                            if (!IsValidPrice(items[i].Price))
                                continue;

                            var x = getX(d, i, items[i].Time) + plotArea.Left;
                            var y = priceAxis.PriceToY(items[i].Price) + plotArea.Top;
                            lastAreaX = x;
                            var point = new Point(x, y);

                            if (isFirstArea)
                            {
                                areaCtx.BeginFigure(new Point(x, plotArea.Bottom), true);
                                areaCtx.LineTo(point, true);
                                isFirstArea = false;
                            }
                            else
                            {
                                areaCtx.LineTo(point, true);
                            }
                        }

                        if (!isFirstArea)
                        {
                            var lastX = lastAreaX;
                            areaCtx.LineTo(new Point(lastX, plotArea.Bottom), true);
                            areaCtx.EndFigure(true);
                        }
                    }
                    dc.DrawGeometry(areaBrush, null, areaGeom);
                }

                // Per day, the area is drawn first, then the trend line, then the average when it
                // is enabled.
                dc.DrawGeometry(null, trendPen, trendGeometry);
                if (drawAverageLine)
                {
                    dc.DrawGeometry(null, averagePen, aveGeometry);
                }
            }
        }

        // ==================== 비조회 차트 오버레이 ====================
        public void DrawOverlay(
            DrawingContext dc,
            IReadOnlyList<TrendDataSource.OverlayTrendData> overlays,
            IReadOnlyList<TrendItem> mainItems,
            Rect plotArea,
            YAxis priceAxis,
            Func<DateTime, double> timeToX,
            IReadOnlyList<double> scales,
            IReadOnlyList<IReadOnlyList<TradeDateSpan>> overlayTradeTimeSpans,
            DateTime? currentTrendDate)
        {
            if (overlays.Count == 0)
                return;

            for (int oi = 0; oi < overlays.Count; oi++)
            {
                var overlay = overlays[oi];
                var overlayItems = SelectOverlayDayItems(overlay, currentTrendDate);
                var alignedSegments = BuildOverlaySegmentsAlignedToMainTimeline(overlayItems, mainItems);
                if (alignedSegments.Count == 0)
                    continue;

                // A missing scale entry falls back to 1.0, and a missing span list falls back to
                // null. A null span list means consecutive points always connect.
                var scale = oi < scales.Count ? scales[oi] : 1.0;
                var color = Themes.Brushes[overlay.ColorKey];
                var pen = new Pen(color, 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10);

                var spans = oi < overlayTradeTimeSpans.Count ? overlayTradeTimeSpans[oi] : null;

                foreach (var segment in alignedSegments)
                {
                    if (segment.Count == 1)
                    {
                        var p = segment[0];
                        var x = timeToX(p.MainTime) + plotArea.Left;
                        var y = priceAxis.PriceToY(p.Item.Price * scale) + plotArea.Top;
                        dc.DrawEllipse(color, null, new Point(x, y), 2, 2);
                        continue;
                    }

                    var geometry = new StreamGeometry();
                    using (var ctx = geometry.Open())
                    {
                        var first = segment[0];
                        var x0 = timeToX(first.MainTime) + plotArea.Left;
                        var y0 = priceAxis.PriceToY(first.Item.Price * scale) + plotArea.Top;

                        ctx.BeginFigure(new Point(x0, y0), false);

                        for (int i = 1; i < segment.Count; i++)
                        {
                            var p1 = segment[i - 1];
                            var p2 = segment[i];
                            var x = timeToX(p2.MainTime) + plotArea.Left;
                            var y = priceAxis.PriceToY(p2.Item.Price * scale) + plotArea.Top;

                            // Connection is decided from the overlay items' own times. When two
                            // consecutive points are not in the same trading span, the current
                            // figure ends and a new one starts at the second point, leaving a gap
                            // in the line.
                            if (spans == null || InSameTradingSpan(p1.Item.Time, p2.Item.Time, spans))
                                ctx.LineTo(new Point(x, y), true);
                            else
                            {
                                ctx.EndFigure(false);
                                ctx.BeginFigure(new Point(x, y), false);
                            }
                        }

                        ctx.EndFigure(false);
                    }

                    dc.DrawGeometry(null, pen, geometry);
                }
            }
        }

        /// <summary>
        /// Chooses the overlay's items for the current trend date, compared by calendar date. When
        /// there is no date, or that day is missing or empty, it falls back to the earliest
        /// non-empty day. When every day is empty, FirstOrDefault yields a pair whose Value is
        /// null, and an empty list is returned.
        /// </summary>
        internal static List<TrendItem> SelectOverlayDayItems(
            TrendDataSource.OverlayTrendData overlay,
            DateTime? currentTrendDate)
        {
            if (currentTrendDate.HasValue &&
                overlay.MultipleDays.TryGetValue(currentTrendDate.Value.Date, out var currentDayItems) &&
                currentDayItems.Count > 0)
            {
                return currentDayItems;
            }

            var firstDay = overlay.MultipleDays
                .OrderBy(item => item.Key)
                .FirstOrDefault(item => item.Value.Count > 0);

            return firstDay.Value ?? [];
        }

        /// <summary>
        /// Decides whether two overlay times may be joined by a line. Each time is matched to the
        /// first span that holds it, with both ends inclusive.
        /// </summary>
        private static bool InSameTradingSpan(DateTime t1, DateTime t2, IReadOnlyList<TradeDateSpan> spans)
        {
            static int FindSpanIndex(DateTime t, IReadOnlyList<TradeDateSpan> d)
            {
                for (int i = 0; i < d.Count; i++)
                {
                    if (t >= d[i].start && t <= d[i].stop)
                        return i;
                }
                return -1;
            }

            // Without span data, two times join only when they are less than 3 hours apart.
            if (spans.Count == 0)
                return Math.Abs((t2 - t1).TotalHours) < 3;

            var i1 = FindSpanIndex(t1, spans);
            var i2 = FindSpanIndex(t2, spans);

            // When a time falls outside every span, the points are not joined.
            if (i1 == -1 || i2 == -1)
                return false;

            if (i1 == i2)
                return true;

            // Points in different spans still join when they are less than 3 hours apart. For
            // example, with spans 09:00–11:30 and 12:30–15:30, the times 11:30 and 12:30 are one
            // hour apart and are joined.
            return Math.Abs((t2 - t1).TotalHours) < 3;
        }

        /// <summary>
        /// Draws each overlay on every displayed day for which it has data. The overlay's day is
        /// looked up with the exact key of the main day. Points are placed by getX using the
        /// matched main item's day position, index and time. Unlike DrawOverlay, there is no
        /// trading-span check here, so each aligned run is drawn as one continuous line.
        /// </summary>
        public void DrawOverlayInMultipleDays(
            DrawingContext dc,
            IReadOnlyList<TrendDataSource.OverlayTrendData> overlays,
            IReadOnlyList<KeyValuePair<DateTime, IReadOnlyList<TrendItem>>> sortedDays,
            Rect plotArea,
            YAxis priceAxis,
            IReadOnlyList<double> scales,
            Func<int, int, DateTime, double> getX)
        {
            if (overlays.Count == 0 || sortedDays.Count == 0)
                return;

            for (int oi = 0; oi < overlays.Count; oi++)
            {
                var overlay = overlays[oi];
                var color = Themes.Brushes[overlay.ColorKey];
                var pen = new Pen(color, 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
                var scale = oi < scales.Count ? scales[oi] : 1.0;

                for (int d = 0; d < sortedDays.Count; d++)
                {
                    var localDate = sortedDays[d].Key;
                    if (!overlay.MultipleDays.TryGetValue(localDate, out var overlayItems) || overlayItems.Count == 0)
                        continue;

                    var overlaySegments = BuildOverlaySegmentsAlignedToMainTimeline(overlayItems, sortedDays[d].Value);
                    if (overlaySegments.Count == 0)
                        continue;

                    foreach (var segment in overlaySegments)
                    {
                        // A run of a single matched point cannot form a line, so it is drawn as a
                        // filled dot with radius 2.
                        if (segment.Count == 1)
                        {
                            var x = getX(d, segment[0].MainIndex, segment[0].MainTime) + plotArea.Left;
                            var y = priceAxis.PriceToY(segment[0].Item.Price * scale) + plotArea.Top;
                            dc.DrawEllipse(color, null, new Point(x, y), 2, 2);
                            continue;
                        }

                        var geometry = new StreamGeometry();
                        using (var ctx = geometry.Open())
                        {
                            var startX = getX(d, segment[0].MainIndex, segment[0].MainTime) + plotArea.Left;
                            var startY = priceAxis.PriceToY(segment[0].Item.Price * scale) + plotArea.Top;
                            ctx.BeginFigure(new Point(startX, startY), false);

                            for (int i = 1; i < segment.Count; i++)
                            {
                                var x = getX(d, segment[i].MainIndex, segment[i].MainTime) + plotArea.Left;
                                var y = priceAxis.PriceToY(segment[i].Item.Price * scale) + plotArea.Top;
                                ctx.LineTo(new Point(x, y), true);
                            }

                            ctx.EndFigure(false);
                        }

                        dc.DrawGeometry(null, pen, geometry);
                    }
                }
            }
        }

        /// <summary>
        /// This pairs an overlay item with the index and time of the main item at the same minute.
        /// These main-series values place the overlay point on the main chart's X axis.
        /// </summary>
        internal readonly record struct OverlayAlignedPoint(TrendItem Item, int MainIndex, DateTime MainTime);

        /// <summary>
        /// SourceIndex breaks ties when sorting by X. AverageY is NaN whenever HasAverage is false.
        /// </summary>
        private readonly record struct TrendRenderPoint(
            int SourceIndex,
            double X,
            double TrendY,
            double AverageY,
            bool HasAverage);

        /// <summary>
        /// Walks the main items in order and keeps each one whose minute of day has an overlay item
        /// with a valid price. Consecutive matches form one run, and any unmatched main item ends
        /// the current run. For example, main minutes 09:00, 09:01, 09:02, 09:03 with overlay
        /// minutes 09:00, 09:01, 09:03 give the runs [09:00, 09:01] and [09:03].
        /// </summary>
        internal static List<List<OverlayAlignedPoint>> BuildOverlaySegmentsAlignedToMainTimeline(
            IReadOnlyList<TrendItem> overlayItems,
            IReadOnlyList<TrendItem> mainItems)
        {
            var segments = new List<List<OverlayAlignedPoint>>();
            if (overlayItems.Count == 0 || mainItems.Count == 0)
                return segments;

            var overlayMinuteMap = new Dictionary<TimeSpan, TrendItem>();
            // Only the time of day is used as the key, so the overlay is matched whatever its
            // date. When two overlay items fall in the same minute, the later one in the list
            // wins.
            foreach (var item in overlayItems)
                overlayMinuteMap[TrimToMinute(item.Time).TimeOfDay] = item;

            List<OverlayAlignedPoint> current = null;
            for (int mi = 0; mi < mainItems.Count; mi++)
            {
                var mainItem = mainItems[mi];
                var key = TrimToMinute(mainItem.Time).TimeOfDay;
                if (overlayMinuteMap.TryGetValue(key, out var overlayItem) && IsValidPrice(overlayItem.Price))
                {
                    current ??= [];
                    current.Add(new OverlayAlignedPoint(overlayItem, mi, mainItem.Time));
                    continue;
                }

                if (current != null && current.Count > 0)
                {
                    segments.Add(current);
                    current = null;
                }
            }

            if (current != null && current.Count > 0)
                segments.Add(current);

            return segments;
        }

        /// <summary>
        /// Removes the seconds and milliseconds, so 09:31:45.250 becomes 09:31:00.000.
        /// </summary>
        private static DateTime TrimToMinute(DateTime time)
        {
            return time.AddSeconds(-time.Second).AddMilliseconds(-time.Millisecond);
        }
    }
}
