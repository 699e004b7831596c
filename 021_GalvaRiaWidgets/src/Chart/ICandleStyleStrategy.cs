/*
 * Contract for a candle drawing style. Each strategy names itself, reports its display type and
 * whether it needs extra data, and draws either a range of candles or a single candle into a plot
 * area using the viewport and Y axis scale.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Cache;
using System.Reflection.Emit;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Chart.IndicatorEditor;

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
