/*
 * Contract for a candle drawing style: a name, a display type and an extra-data flag, drawing a
 * range between start and end or one candle against the same viewport, axis, plot area and
 * context, plus Invalidate and Reset.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

public interface ICandleStyleStrategy
{
    string Name { get; }
    CandleDisplayType DisplayType { get; }
    bool RequiresExtraData { get; }

    void DrawRange(DrawingContext dc, IReadOnlyList<CandleItem> candles, int start, int end,
        ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context);
    void DrawSingle(DrawingContext dc, CandleItem candle, int candleIndex,
        ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context);
    void Invalidate();
    void Reset();
}
