/*
 * Draws the visible candles as a closing-price line with a translucent area under it, and reuses
 * the built geometry until it is invalidated. DrawRange calls RebuildGeometry only while the
 * inherited _isGeometryValid flag is false. The rebuild turns the candles into one open polyline
 * and one closed fill polygon, and DrawRange strokes the line with SingleLinePen and fills the
 * polygon with a vertical gradient taken from AreaFillBrush. While the flag stays set, later calls
 * redraw the same geometry whatever start and end they pass. Invalidate drops the cached geometry,
 * and Reset also empties the point lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 面积图K线策略
    /// </summary>
    public class AreaMapKLineStrategy : AbstractCandleStyleStrategy
    {
        public override string Name => "面积图";
        public override CandleDisplayType DisplayType => CandleDisplayType.AreaMap;

        // 缓存的几何体
        private StreamGeometry _lineGeometry;
        /// <summary>
        /// Null when no fill was built, for example after Invalidate followed by an empty range,
        /// and DrawRange then skips the fill.
        /// </summary>
        private StreamGeometry _fillGeometry;

        // 点缓存
        private readonly List<Point> _linePoints = new List<Point>();
        /// <summary>
        /// Outline of the fill polygon: the bottom-left corner, each line point moved 1 px down,
        /// then the bottom-right corner.
        /// </summary>
        private readonly List<Point> _fillPoints = new List<Point>();

        public override void DrawRange(DrawingContext dc, IReadOnlyList<CandleItem> candles,
           int start, int end, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            // 重建几何体
            if (!_isGeometryValid)
            {
                RebuildGeometry(candles, start, end, vp, scale, plotArea);
                _isGeometryValid = true;
            }

            // 绘制折线
            if (_lineGeometry != null)
            {
                // The line is stroked before the fill, so the fill is painted on top of it.
                dc.DrawGeometry(null, context.SingleLinePen, _lineGeometry);
            }

            // 绘制填充区域
            if (_fillGeometry != null)
            {
                // A new gradient brush is built on every draw, even when the geometry comes from
                // the cache.
                var gradientBrush = CreateGradientBrush(context.AreaFillBrush);
                dc.DrawGeometry(gradientBrush, null, _fillGeometry);
            }
        }

        /// <summary>
        /// Left empty, so this style draws only whole ranges.
        /// </summary>
        public override void DrawSingle(DrawingContext dc, CandleItem candle, int candleIndex, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
        }

        public override void Invalidate()
        {
            base.Invalidate();
            // Clearing both geometries means that if the next rebuild returns early on an empty
            // range, nothing stale is drawn.
            _lineGeometry = null;
            _fillGeometry = null;
        }

        public override void Reset()
        {
            Invalidate();
            _linePoints.Clear();
            _fillPoints.Clear();
        }

        /// <summary>
        /// Builds a gradient from top to bottom of the fill's bounding box that fades the fill
        /// color from alpha 70 to fully transparent. A brush that is not a solid color falls back
        /// to gray. For a solid red brush the stops are (70,255,0,0) at offset 0 and (0,255,0,0) at
        /// offset 1.
        /// </summary>
        private LinearGradientBrush CreateGradientBrush(IBrush areaFillBrush)
        {
            var baseColor = Colors.Gray;
            if (areaFillBrush is ISolidColorBrush solidBrush)
            {
                baseColor = solidBrush.Color;
            }

            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative)
            };

            var topColor = Color.FromArgb(70, baseColor.R, baseColor.G, baseColor.B);
            var bottomColor = Color.FromArgb(0, baseColor.R, baseColor.G, baseColor.B);

            var topStop = new GradientStop { Offset = 0, Color = topColor };
            var bottomStop = new GradientStop { Offset = 1, Color = bottomColor };

            brush.GradientStops.Add(topStop);
            brush.GradientStops.Add(bottomStop);

            return brush;
        }

        private void RebuildGeometry(IReadOnlyList<CandleItem> candles,
            int start, int end, ViewPort vp, YAxis scale, Rect plotArea)
        {
            _linePoints.Clear();
            _fillPoints.Clear();

            // Clamps the requested range to the list. An empty or inverted range returns before
            // the geometry fields are touched.
            int startIndex = Math.Max(0, start);
            int endIndex = Math.Min(end, candles.Count);

            if (endIndex <= startIndex) return;

            for (int i = startIndex; i < endIndex; i++)
            {
                var candle = candles[i];
                double unitWidth = vp.CandleWidth;
                // Centers the point in its candle slot, counted from the viewport's first index.
                // For example, i = 12, StartIndex = 10, CandleUnitWidth = 8 and CandleWidth = 7
                // give 16 + 3 + Left = Left + 19.
                double x = (i - vp.StartIndex) * vp.CandleUnitWidth +
                          (unitWidth - 1) / 2 + plotArea.Left;
                x = ChartHelpers.fix_delta_value(x);

                double closeY = scale.PriceToY(candle.Close) + plotArea.Top;
                closeY = ChartHelpers.fix_delta_value(closeY);

                // 折线走势点
                _linePoints.Add(new Point(x, closeY));
            }

            if (_linePoints.Count == 0) return;

            _fillPoints.Clear();
            // plotArea.Height + plotArea.Top is the bottom edge, so the polygon starts on the
            // floor under the first point.
            _fillPoints.Add(new Point(_linePoints[0].X, plotArea.Height + plotArea.Top));
            foreach (var point in _linePoints)
            {
                // Each point moves 1 px down, so the fill edge sits just below the stroked line.
                _fillPoints.Add(new Point(point.X, point.Y + 1));
            }
            // With a single candle the polygon has three points on one vertical, so a zero-width
            // fill is built while CreateLineGeometry returns null.
            _fillPoints.Add(new Point(_linePoints[^1].X, plotArea.Height + plotArea.Top));

            // 构建折线几何体
            _lineGeometry = CreateLineGeometry(_linePoints);

            // 构建填充区域几何体（闭合图形）
            _fillGeometry = CreateFillGeometry(_fillPoints);
        }

        private StreamGeometry CreateLineGeometry(List<Point> points)
        {
            // A polyline needs at least two points, so fewer give null and no line is drawn.
            if (points.Count < 2) return null;

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], false);
                for (int i = 1; i < points.Count; i++)
                {
                    context.LineTo(points[i]);
                }
                context.EndFigure(false);
            }

            return geometry;
        }

        private StreamGeometry CreateFillGeometry(List<Point> points)
        {
            // Passing true to BeginFigure and EndFigure makes the figure filled and closes it back
            // to the first point.
            if (points.Count < 3) return null;

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], true);
                for (int i = 1; i < points.Count; i++)
                {
                    context.LineTo(points[i]);
                }
                context.EndFigure(true);
            }

            return geometry;
        }
    }
}
