/*
 * Supplies the American candle style by handing both whole-range drawing and single-candle drawing
 * to CandleGeometryBatch, passing its own DisplayType so the shared batch code picks the matching
 * geometry.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

public class AmericanKLineStrategy : AbstractCandleStyleStrategy
{
    public override string Name => "美式K线";
    /// <summary>
    /// Every draw call below forwards this value, so changing it changes which geometry the shared
    /// batch drawing produces.
    /// </summary>
    public override CandleDisplayType DisplayType => CandleDisplayType.American;

    public override void DrawRange(DrawingContext dc, IReadOnlyList<CandleItem> candles, int start, int end,
                                   ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
    {
        CandleGeometryBatch.DrawRange(dc, candles, start, end, vp, scale, plotArea, context, DisplayType);
    }

    public override void DrawSingle(DrawingContext dc, CandleItem candle, int candleIndex,
                                    ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
    {
        CandleGeometryBatch.DrawSingle(dc, candle, candleIndex, vp, scale, plotArea, context, DisplayType);
    }
}
