/*
 * Draws the closing-price line split at a horizontal baseline. Parts at or above it are stroked
 * with BorderUpPen and parts below with BorderDownPen. The area between line and baseline gets a
 * two-color gradient fill, and the baseline itself is drawn across the plot. RebuildGeometry runs
 * only while the inherited _isGeometryValid flag is false: it places the baseline at
 * _baselinePosition between the range's lowest low and highest high, then passes each candle to
 * AccumulateCandle. AccumulateCandle extends the current side's segment and, on a crossing, ends
 * it at the interpolated crossing point and opens a segment on the other side. The finished
 * segments become two multi-figure line geometries, and the collected outline becomes one closed
 * fill polygon.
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
    /// 基准线图K线策略
    /// </summary>
    public class BaseLineKLineStrategy : AbstractCandleStyleStrategy
    {
        public override string Name => "基准线图";
        public override CandleDisplayType DisplayType => CandleDisplayType.BaseLine;
        public override bool RequiresExtraData => true;

        /// <summary>
        /// Fraction of the range from the low (0) to the high (1). SetBaselinePosition keeps it
        /// inside that interval.
        /// </summary>
        private double _baselinePosition = 0.5; // 基线位置，默认为中间位置

        private StreamGeometry _topLineGeometry;
        private StreamGeometry _bottomLineGeometry;
        private StreamGeometry _backgroundGeometry;

        /// <summary>
        /// Screen Y of the baseline. It is kept after a rebuild so every draw reuses it for the
        /// reference line.
        /// </summary>
        private double _baselineY;

        // 数据点缓存
        private readonly List<List<Point>> _topSegments = new List<List<Point>>();
        /// <summary>
        /// Each inner list is one unbroken run of points on one side of the baseline.
        /// </summary>
        private readonly List<List<Point>> _bottomSegments = new List<List<Point>>();
        /// <summary>
        /// Outline of the fill: an anchor on the baseline, then every close point and crossing
        /// point in order, later closed on the baseline.
        /// </summary>
        private readonly List<Point> _backgroundPoints = new List<Point>();
        private readonly List<Point> _allPoints = new List<Point>();
        /// <summary>
        /// Previous point, used to detect a change of side. It is meaningful only while
        /// _hasLastPoint is true.
        /// </summary>
        private Point _lastPoint;
        private bool _hasLastPoint;

        public override void DrawRange(DrawingContext dc, IReadOnlyList<CandleItem> candles,
           int start, int end, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            // 重建几何体
            if (!_isGeometryValid)
            {
                RebuildGeometry(candles, start, end, vp, scale, plotArea);
                _isGeometryValid = true;
            }

            // 绘制顶线
            if (_topLineGeometry != null)
            {
                dc.DrawGeometry(null, context.BorderUpPen, _topLineGeometry);
            }

            // 绘制底线
            if (_bottomLineGeometry != null)
            {
                dc.DrawGeometry(null, context.BorderDownPen, _bottomLineGeometry);
            }

            // 绘制背景填充
            if (_backgroundGeometry != null)
            {
                // The fill is painted after both lines, so it covers them where they overlap.
                var gradientBrush = CreateGradientBrush(context.BaseLineTopFillBrush, context.BaseLineBottomFillBrush);
                dc.DrawGeometry(gradientBrush, null, _backgroundGeometry);
            }

            //  绘制横向的基准线
            Point p1, p2;
            // Spans the full plot width at the cached baseline Y. FixStraightLinePoints receives
            // the pen thickness along with both ends.
            var p = new Point(plotArea.Left, _baselineY);
            var q = new Point(plotArea.Right, _baselineY);
            (p1, p2) = ChartHelpers.FixStraightLinePoints(p, q, context.BaseLineReferencePen.Thickness);
            dc.DrawLine(context.BaseLineReferencePen, p1, p2);
        }

        public override void DrawSingle(DrawingContext dc, CandleItem candle,
           int candleIndex, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
        }

        public void SetBaselinePosition(double position)
        {
            // For example, 1.4 becomes 1.0 and −0.2 becomes 0.0. Invalidate then discards the
            // built geometry.
            _baselinePosition = Math.Clamp(position, 0.0, 1.0);
            Invalidate();
        }

        public override void Invalidate()
        {
            base.Invalidate();
            _topLineGeometry = null;
            _bottomLineGeometry = null;
            _backgroundGeometry = null;
        }

        public override void Reset()
        {
            Invalidate();
            _topSegments.Clear();
            _bottomSegments.Clear();
            _backgroundPoints.Clear();
            _allPoints.Clear();
            _hasLastPoint = false;
            _baselineY = 0;
        }

        /// <summary>
        /// Builds a vertical gradient over the fill polygon's bounding box. The top color fades
        /// from alpha 70 at offset 0 to transparent just before 1 − position, and the bottom color
        /// rises from transparent just after that offset to alpha 70 at offset 1. With position 0.5
        /// the stops sit at 0, 0.499, 0.501 and 1. Brushes that are not solid colors fall back to
        /// gray.
        /// </summary>
        private LinearGradientBrush CreateGradientBrush(IBrush topFillBrush, IBrush bottomFillBrush)
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative)
            };

            var topFillColor = Colors.Gray;
            if (topFillBrush is ISolidColorBrush solidTopFillBrush)
            {
                topFillColor = solidTopFillBrush.Color;
            }

            var bottomFillColor = Colors.Gray;
            if (bottomFillBrush is ISolidColorBrush solidBottomFillBrush)
            {
                bottomFillColor = solidBottomFillBrush.Color;
            }

            // 使用基准线位置来控制填充
            var toptopColor = Color.FromArgb(70, topFillColor.R, topFillColor.G, topFillColor.B);
            var topBottomColor = Color.FromArgb(0, topFillColor.R, topFillColor.G, topFillColor.B);

            var bottomTopColor = Color.FromArgb(0, bottomFillColor.R, bottomFillColor.G, bottomFillColor.B);
            var bottomBottomColor = Color.FromArgb(70, bottomFillColor.R, bottomFillColor.G, bottomFillColor.B);

            var topStops_1 = new GradientStop { Offset = 0, Color = toptopColor };
            // The ±0.001 gap makes the change between the two colors abrupt rather than blended.
            var topStops_2 = new GradientStop { Offset = 1 - _baselinePosition - 0.001, Color = topBottomColor };
            var bottomStopss_1 = new GradientStop { Offset = 1 - _baselinePosition + 0.001, Color = bottomTopColor };
            var bottomStops_2 = new GradientStop { Offset = 1, Color = bottomBottomColor };

            brush.GradientStops.Add(topStops_1);
            brush.GradientStops.Add(topStops_2);
            brush.GradientStops.Add(bottomStopss_1);
            brush.GradientStops.Add(bottomStops_2);

            return brush;
        }

        private void RebuildGeometry(IReadOnlyList<CandleItem> candles,
            int start, int end, ViewPort vp, YAxis scale, Rect plotArea)
        {
            _topSegments.Clear();
            _bottomSegments.Clear();
            _backgroundPoints.Clear();
            _allPoints.Clear();
            _hasLastPoint = false;

            int startIndex = Math.Max(0, start);
            int endIndex = Math.Min(end, candles.Count);

            // An empty or inverted range returns before the geometry fields are set, so after
            // Invalidate only the reference line is drawn.
            if (endIndex <= startIndex) return;


            // 计算基准线价格（基于可见范围的最高价和最低价）
            double lowestPrice = double.MaxValue;
            double highestPrice = double.MinValue;
            for (int i = startIndex; i < endIndex; i++)
            {
                lowestPrice = Math.Min(lowestPrice, candles[i].Low);
                highestPrice = Math.Max(highestPrice, candles[i].High);
            }

            // For example, low 100, high 120 and position 0.5 give 110, and position 0.25 gives
            // 105. The baseline Y is fixed before any candle is accumulated, because
            // AccumulateCandle compares against it.
            var baselinePrice = lowestPrice + (highestPrice - lowestPrice) * _baselinePosition;
            _baselineY = scale.PriceToY(baselinePrice) + plotArea.Top;

            // 分别处理相邻k线上下波动情况

            var currentTopSegment = new List<Point>();
            var currentBottomSegment = new List<Point>();
            for (int i = startIndex; i < endIndex; i++)
            {
                // The lists are passed by ref because AccumulateCandle swaps in new lists when the
                // line crosses the baseline.
                AccumulateCandle(
                    candles[i], i, vp, scale, plotArea,
                    ref currentTopSegment, ref currentBottomSegment
                );
            }

            // The last open runs are stored here, because AccumulateCandle stores a segment only
            // when a crossing ends it.
            if (currentTopSegment.Count > 0)
            {
                _topSegments.Add(currentTopSegment);
            }

            if (currentBottomSegment.Count > 0)
            {
                _bottomSegments.Add(currentBottomSegment);
            }

            _topLineGeometry = CreateLineGeometry(_topSegments);
            _bottomLineGeometry = CreateLineGeometry(_bottomSegments);
            // Sets _backgroundGeometry only when at least two outline points exist, and otherwise
            // leaves it as it was.
            BuildBackgroundGeometry(plotArea);
        }

        private void AccumulateCandle(
            CandleItem candle,
            int candleIndex,
            ViewPort vp,
            YAxis scale,
            Rect plotArea,
            ref List<Point> currentTopSegment,
            ref List<Point> currentBottomSegment)
        {
            // X位置
            double unitWidth = vp.CandleWidth;
            // Uses the same slot centering as the other line styles: (index − StartIndex) ×
            // CandleUnitWidth + (CandleWidth − 1) / 2 + Left.
            double x = (candleIndex - vp.StartIndex) * vp.CandleUnitWidth + (unitWidth - 1) / 2 + plotArea.Left;
            x = ChartHelpers.fix_delta_value(x);

            // 使用收盘价确定Y位置
            double closeY = scale.PriceToY(candle.Close) + plotArea.Top;
            closeY = ChartHelpers.fix_delta_value(closeY);

            var point = new Point(x, closeY);
            _allPoints.Add(point);

            // 判断是否在基准线上方或下方
            if (!_hasLastPoint)
            {
                // 第一个点
                _backgroundPoints.Add(new Point(x, _baselineY));
                // A close exactly on the baseline counts as the top side. Screen Y grows downward,
                // so a smaller Y is higher.
                if (closeY <= _baselineY)
                {
                    currentTopSegment.Add(point);
                }
                else
                {
                    currentBottomSegment.Add(point);
                }

                // When the first close lies on the baseline, the anchor already stands for it and
                // is not duplicated.
                if (closeY != _baselineY)
                {
                    _backgroundPoints.Add(point);
                }

                _hasLastPoint = true;
                _lastPoint = point;
                return;
            }

            // 判断当前点和上一个点是否在同一侧
            bool isCurrentAbove = closeY <= _baselineY;
            bool isLastAbove = _lastPoint.Y <= _baselineY;

            // On the same side, the point simply extends the current run.
            if (isCurrentAbove == isLastAbove)
            {
                // 在同一侧,直接添加到当前段落
                if (isCurrentAbove)
                {
                    currentTopSegment.Add(point);
                }
                else
                {
                    currentBottomSegment.Add(point);
                }
            }
            else
            {
                // 穿越基准线,需要计算交点
                double crossX = GetCrossPointX(_lastPoint.X, _lastPoint.Y, x, closeY, _baselineY);
                var crossPoint = new Point(ChartHelpers.fix_delta_value(crossX), _baselineY);

                // 完成当前段落
                if (isCurrentAbove)
                {
                    // 当前点在上方,上一个段落应该是下方的
                    currentBottomSegment.Add(crossPoint);
                    // The crossing point ends the old run and starts the new one, so the two
                    // colored lines meet on the baseline.
                    _bottomSegments.Add(currentBottomSegment);

                    // 开始新段落
                    currentBottomSegment = new List<Point>();
                    currentTopSegment = new List<Point>();
                    currentTopSegment.Add(crossPoint);
                    // A point exactly on the baseline coincides with the crossing point and is not
                    // added twice.
                    if (closeY != _baselineY)
                    {
                        currentTopSegment.Add(point);
                    }
                }
                else
                {
                    // 当前点在下方,上一个段落应该是上方的
                    currentTopSegment.Add(crossPoint);
                    _topSegments.Add(currentTopSegment);

                    // 开始新段落
                    currentTopSegment = new List<Point>();
                    currentBottomSegment = new List<Point>();
                    currentBottomSegment.Add(crossPoint);
                    if (closeY != _baselineY)
                    {
                        currentBottomSegment.Add(point);
                    }
                }

                // The crossing point goes into the fill outline so the polygon touches the
                // baseline where the line crosses it.
                _backgroundPoints.Add(crossPoint);
            }

            _backgroundPoints.Add(point);
            _lastPoint = point;
        }

        /// <summary>
        /// Finds by linear interpolation the X where the segment between the previous and current
        /// close reaches baselineY. For example, (10, 40) to (20, 60) with baseline 50 gives 20 −
        /// 10 × (50 − 60) / (40 − 60) = 15. When the two Ys differ by less than 0.0001 it returns
        /// x1, avoiding division by nearly zero.
        /// </summary>
        private double GetCrossPointX(double x1, double y1, double x2, double y2, double baselineY)
        {
            if (Math.Abs(y1 - y2) < 0.0001)
            {
                return x1;
            }

            // 根据相似三角形计算交点X坐标
            return x2 - (x2 - x1) * (baselineY - y2) / (y1 - y2);
        }


        private void BuildBackgroundGeometry(Rect plotArea)
        {
            // 创建背景填充区域
            if (_backgroundPoints.Count < 2) return;
            var points = new List<Point>(_backgroundPoints.Count + 1);
            points.AddRange(_backgroundPoints);

            // 在基准线位置闭合起来
            var lastPoint = _backgroundPoints[^1];
            // Drops a vertical from the last close back to the baseline. EndFigure(true) then
            // closes along the baseline to the starting anchor.
            points.Add(new Point(lastPoint.X, _baselineY)); // 闭合

            _backgroundGeometry = CreateFillGeometry(points);
        }

        /// <summary>
        /// Each segment becomes its own open figure in one geometry, so runs on the same side stay
        /// disconnected where the line is on the other side. With no segments it returns null.
        /// </summary>
        private StreamGeometry CreateLineGeometry(List<List<Point>> segments)
        {
            if (segments.Count == 0) return null;

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                foreach (var segment in segments)
                {
                    if (segment.Count == 0) continue;

                    context.BeginFigure(segment[0], false);
                    for (int i = 1; i < segment.Count; i++)
                    {
                        context.LineTo(segment[i]);
                    }
                    context.EndFigure(false);
                }
            }

            return geometry;
        }

        /// <summary>
        /// Builds one filled, closed polygon from the outline. Fewer than three points give null.
        /// </summary>
        private StreamGeometry CreateFillGeometry(List<Point> points)
        {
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
