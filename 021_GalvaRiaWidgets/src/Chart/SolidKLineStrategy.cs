/*
 * Draws solid candlesticks by handing both range and single-candle drawing to the static
 * CandleGeometryBatch helpers with DisplayType Solid, and keeps no state of its own.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 实心K线策略
    /// </summary>
    public class SolidKLineStrategy : AbstractCandleStyleStrategy
    {
        public override string Name => "实心K线";

        /// <summary>
        /// This value is passed to every CandleGeometryBatch call below, together with the range or
        /// candle being drawn.
        /// </summary>
        public override CandleDisplayType DisplayType => CandleDisplayType.Solid;

        public override void DrawRange(DrawingContext dc, IReadOnlyList<CandleItem> candles,
            int start, int end, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            CandleGeometryBatch.DrawRange(
                dc,
                candles,
                start,
                end,
                vp,
                scale,
                plotArea,
                context,
                DisplayType);
        }

        public override void DrawSingle(DrawingContext dc, CandleItem candle, int candleIndex,
            ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            CandleGeometryBatch.DrawSingle(dc, candle, candleIndex, vp, scale, plotArea, context, DisplayType);
        }
    }
}
