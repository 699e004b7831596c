/*
 * Draws the visible candles' closing prices as one polyline stroked with SingleLinePen, and keeps
 * the geometry until it is invalidated. DrawRange calls RebuildGeometry only while the inherited
 * _isGeometryValid flag is false, so later calls redraw the cached line whatever range they pass.
 * RebuildGeometry clamps the range, places each close at the center of its candle slot and joins
 * the points into one open figure. Invalidate drops the geometry, and Reset also empties the point
 * cache.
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
    /// 收盘折线图K线策略
    /// </summary>
    public class CloseLineKLineStrategy : AbstractCandleStyleStrategy
    {
        public override string Name => "线形图";
        public override CandleDisplayType DisplayType => CandleDisplayType.CloseLine;

        // 缓存的几何体
        private StreamGeometry _lineGeometry;

        // 点缓存
        private readonly List<Point> _linePoints = new List<Point>();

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
                dc.DrawGeometry(null, context.SingleLinePen, _lineGeometry);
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
            _lineGeometry = null;
        }

        public override void Reset()
        {
            // Does what Invalidate does, then also clears the cached points.
            base.Invalidate();
            _lineGeometry = null;
            _linePoints.Clear();
        }

        private void RebuildGeometry(IReadOnlyList<CandleItem> candles,
            int start, int end, ViewPort vp, YAxis scale, Rect plotArea)
        {
            _linePoints.Clear();

            var startIndex = Math.Max(0, start);
            var endIndex = Math.Min(end, candles.Count);

            // An empty or inverted range returns before building, leaving the geometry field as it
            // was.
            if (endIndex <= startIndex) return;

            for (var i = startIndex; i < endIndex; i++)
            {
                var candle = candles[i];
                // CandleWidth sets the centering offset. For example, i = 5, StartIndex = 3,
                // CandleUnitWidth = 10 and CandleWidth = 9 give 20 + 4 + Left.
                var unitWidth = vp.CandleWidth;
                // 计算X位置
                double x = (i - vp.StartIndex) * vp.CandleUnitWidth +
                          (unitWidth - 1) / 2 + plotArea.Left;
                x = ChartHelpers.fix_delta_value(x);

                // 收盘价对应的Y坐标
                double closeY = scale.PriceToY(candle.Close) + plotArea.Top;
                closeY = ChartHelpers.fix_delta_value(closeY);

                // 添加到折线点集
                _linePoints.Add(new Point(x, closeY));
            }

            // A single point cannot form a line, so no geometry is set.
            if (_linePoints.Count < 2) return;

            // 构建折线几何体
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // Passing false to BeginFigure and EndFigure keeps the figure an open, unfilled
                // polyline.
                context.BeginFigure(_linePoints[0], false);
                for (var i = 1; i < _linePoints.Count; i++)
                {
                    context.LineTo(_linePoints[i]);
                }
                context.EndFigure(false);
            }

            _lineGeometry = geometry;
        }
    }
}
