/*
 * Base class for candle drawing styles. Subclasses supply the name, the display type and the range
 * and single-candle drawing, and share static helpers. These helpers turn a candle index into an x
 * offset within the viewport and map prices through the YAxis into control coordinates for wicks
 * and bodies. Cached geometry is tracked by a protected flag that Invalidate clears and Reset
 * clears through Invalidate.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart
{
    public abstract class AbstractCandleStyleStrategy : ICandleStyleStrategy
    {
        public abstract string Name { get; }
        public abstract CandleDisplayType DisplayType { get; }

        /// <summary>
        /// Set by subclasses once their geometry is built; cleared by Invalidate, so a subclass
        /// that checks it knows to rebuild after a reset.
        /// </summary>
        protected bool _isGeometryValid;

        public abstract void DrawRange(
            DrawingContext dc, IReadOnlyList<CandleItem> candles, int start, int end,
            ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context);

        public abstract void DrawSingle(
            DrawingContext dc, CandleItem candle, int candleIndex,
            ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context);

        /// <summary>
        /// Defaults to false; styles that need more than the candle list override it.
        /// </summary>
        public virtual bool RequiresExtraData => false;

        /// <summary>
        /// Gives the x offset relative to the plot area, not the control: with StartIndex 10,
        /// CandleUnitWidth 8 and index 13 the result is (13 - 10) * 8 = 24.
        /// </summary>
        protected static double GetCandleX(int candleIndex, ViewPort vp)
            => (candleIndex - vp.StartIndex) * vp.CandleUnitWidth;

        /// <summary>
        /// Adds (CandleWidth - 1) / 2 to the candle's left edge, e.g. 3 for a width of 7, which
        /// puts a one-pixel wick on the body's middle column.
        /// </summary>
        protected static double GetWickX(int candleIndex, ViewPort vp)
            => GetCandleX(candleIndex, vp) + (vp.CandleWidth - 1) / 2.0;

        protected static (Point WickTop, Point WickBottom) CalculateWickPoints(
            double wickX, double highPrice, double lowPrice, YAxis scale, Rect plotArea)
        {
            // PriceToY returns plot-relative y, so the high price gives the top point; both points
            // are then shifted by the plot area's Left and Top.
            double yTopVal = scale.PriceToY(highPrice);
            double yBottomVal = scale.PriceToY(lowPrice);

            Point top = new(wickX + plotArea.Left, yTopVal + plotArea.Top);
            Point bottom = new(wickX + plotArea.Left, yBottomVal + plotArea.Top);
            return ChartHelpers.FixStraightLinePoints(top, bottom, 1);
        }

        /// <param name="fixEndX">
        /// true: 用 fix_delta_x_value 处理右边缘（美国线专用：修正后宽度=1）
        /// false: 用 fix_delta_value 处理右边缘（蜡烛线：宽度≈candleWidth，允许亚像素偏差）
        /// </param>
        protected static Rect CalculateBodyRect(
            double stickLeft, double bodyTopY, double bodyHeight,
            Rect plotArea, double candleWidth, bool fixEndX = false)
        {
            // Both corners are shifted into control coordinates before snapping, so the snapping
            // acts on the final pixel positions.
            Point start = new(stickLeft + plotArea.Left, bodyTopY + plotArea.Top);
            Point end = new(stickLeft + plotArea.Left + candleWidth, bodyTopY + bodyHeight + plotArea.Top);

            start = start.WithX(ChartHelpers.fix_delta_value(start.X)).WithY(ChartHelpers.fix_delta_value(start.Y));
            double endX = fixEndX ? ChartHelpers.fix_delta_x_value(end.X) : ChartHelpers.fix_delta_value(end.X);
            double endY = ChartHelpers.fix_delta_value(end.Y);
            end = end.WithX(endX).WithY(endY);

            return new Rect(start, end);
        }

        public virtual void Invalidate() => _isGeometryValid = false;
        public virtual void Reset() => Invalidate();
    }
}
