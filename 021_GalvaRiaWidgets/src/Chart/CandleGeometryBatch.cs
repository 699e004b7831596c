/*
 * Collects candle outlines into four stream geometries, split into wicks and bodies and each of
 * those into rising and falling, so a whole range is drawn with four DrawGeometry calls. The
 * constructor opens a context on each geometry, and Add appends figures at coordinates snapped by
 * the candle pixel grid. Draw closes the contexts through Dispose, then renders with aliased edges
 * and pens one grid pixel wide. Add cannot be used once Draw or Dispose has run. DrawRange and
 * DrawSingle wrap the create, add and draw steps.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal sealed class CandleGeometryBatch : IDisposable
{
    private readonly StreamGeometry _riseWicks = new();
    private readonly StreamGeometry _fallWicks = new();
    private readonly StreamGeometry _riseBodies = new();
    private readonly StreamGeometry _fallBodies = new();
    /// <summary>
    /// These contexts stay open from construction until Dispose; the geometries are complete only
    /// once they are closed.
    /// </summary>
    private readonly StreamGeometryContext _riseWickContext;
    private readonly StreamGeometryContext _fallWickContext;
    private readonly StreamGeometryContext _riseBodyContext;
    private readonly StreamGeometryContext _fallBodyContext;
    private readonly CandlePixelGrid _grid;
    private readonly CandleDisplayType _type;
    /// <summary>
    /// Makes Dispose idempotent, because Draw disposes and the using block in DrawRange and
    /// DrawSingle disposes again.
    /// </summary>
    private bool _closed;

    internal CandleGeometryBatch(CandleStyleContext context, CandleDisplayType type)
    {
        _grid = context.PixelGrid;
        _type = type;
        _riseWickContext = _riseWicks.Open();
        _fallWickContext = _fallWicks.Open();
        _riseBodyContext = _riseBodies.Open();
        _fallBodyContext = _fallBodies.Open();
    }

    internal void Add(CandleItem candle, int index, ViewPort viewPort, YAxis axis, Rect plot)
    {
        Add(candle.Open, candle.High, candle.Low, candle.Close, candle.IsUp, index,
            viewPort, axis, plot);
    }

    internal void Add(double open, double high, double low, double close, bool isRise,
        int index, ViewPort viewPort, YAxis axis, Rect plot)
    {
        double xCenter = _grid.CenterX(index, viewPort, plot.Left);
        double yHigh = _grid.SnapY(axis.PriceToY(high) + plot.Top);
        double yLow = _grid.SnapY(axis.PriceToY(low) + plot.Top);
        // Min and max keep the wick ordered top to bottom no matter which price maps higher.
        double wickTop = Math.Min(yHigh, yLow);
        double wickBottom = Math.Max(yHigh, yLow);
        int bodyWidth = _grid.BodyWidth(viewPort);

        StreamGeometryContext wicks = isRise ? _riseWickContext : _fallWickContext;
        StreamGeometryContext bodies = isRise ? _riseBodyContext : _fallBodyContext;

        // A body one pixel wide collapses to a single wick line. It is extended half a pixel at
        // each end because flat caps stop exactly at the endpoints.
        if (bodyWidth == 1)
        {
            AddLine(wicks, xCenter, wickTop - _grid.PixelSize / 2,
                xCenter, wickBottom + _grid.PixelSize / 2);
            return;
        }

        // Half-width measured between pixel centres. At a PixelSize of 1, a body 5 wide gives 2,
        // and the one-pixel pen adds half a pixel on each side, covering 5 pixels.
        double halfBodyWidth = (bodyWidth - 1) * _grid.PixelSize / 2;
        double left = xCenter - halfBodyWidth;
        double right = xCenter + halfBodyWidth;
        double yOpen = _grid.SnapY(axis.PriceToY(open) + plot.Top);
        double yClose = _grid.SnapY(axis.PriceToY(close) + plot.Top);

        // This type draws a full wick, an open tick to the left and a close tick to the right,
        // with no body rectangle.
        if (_type == CandleDisplayType.Candle)
        {
            AddLine(wicks, xCenter, wickTop - _grid.PixelSize / 2,
                xCenter, wickBottom + _grid.PixelSize / 2);
            AddLine(bodies, left - _grid.PixelSize / 2, yOpen,
                xCenter, yOpen);
            AddLine(bodies, xCenter, yClose,
                right + _grid.PixelSize / 2, yClose);
            return;
        }

        // For the other types the wick is split into parts above and below the body, so it does
        // not cross the body.
        double bodyTop = Math.Min(yOpen, yClose);
        double bodyBottom = Math.Max(yOpen, yClose);
        AddLine(wicks, xCenter, wickTop - _grid.PixelSize / 2, xCenter, bodyTop);
        AddLine(wicks, xCenter, bodyBottom, xCenter, wickBottom + _grid.PixelSize / 2);

        // When open and close snap to the same y, a horizontal line replaces a zero-height
        // rectangle and is widened half a pixel at each end.
        if (bodyTop == bodyBottom)
        {
            AddLine(bodies, left - _grid.PixelSize / 2, bodyTop,
                right + _grid.PixelSize / 2, bodyTop);
            return;
        }

        // Rising Solid bodies are marked unfilled; Draw also passes no fill brush for them.
        bool filled = _type != CandleDisplayType.Solid || !isRise;
        bodies.BeginFigure(new Point(left, bodyTop), filled);
        bodies.LineTo(new Point(right, bodyTop), true);
        bodies.LineTo(new Point(right, bodyBottom), true);
        bodies.LineTo(new Point(left, bodyBottom), true);
        bodies.EndFigure(true);
    }

    internal void Draw(DrawingContext dc, CandleStyleContext context)
    {
        // Closing the contexts finalises the geometries before they are drawn; aliased edges keep
        // the snapped one-pixel lines crisp.
        Dispose();
        using DrawingContext.PushedState state = dc.PushRenderOptions(new RenderOptions
        {
            EdgeMode = EdgeMode.Aliased
        });
        dc.DrawGeometry(null, PixelPen(context.WickUpPen), _riseWicks);
        dc.DrawGeometry(null, PixelPen(context.WickDownPen), _fallWicks);
        // Rising bodies get no fill for Solid and Candle; falling bodies lose their fill only for
        // Candle.
        dc.DrawGeometry(
            _type == CandleDisplayType.Solid || _type == CandleDisplayType.Candle
                ? null
                : context.BodyUpBrush,
            PixelPen(context.BorderUpPen),
            _riseBodies);
        dc.DrawGeometry(
            _type == CandleDisplayType.Candle ? null : context.BodyDownBrush,
            PixelPen(context.BorderDownPen),
            _fallBodies);
    }

    /// <summary>
    /// Keeps only the brush from the source pen; the thickness becomes one grid pixel with flat
    /// caps and miter joins, and no dash style is set.
    /// </summary>
    private Pen PixelPen(Pen pen) => new(
        pen.Brush, _grid.PixelSize, null, PenLineCap.Flat, PenLineJoin.Miter);

    private static void AddLine(StreamGeometryContext context,
        double x1, double y1, double x2, double y2)
    {
        // An open, unfilled figure, so the segment is stroked but never filled.
        context.BeginFigure(new Point(x1, y1), false);
        context.LineTo(new Point(x2, y2), true);
        context.EndFigure(false);
    }

    internal static void DrawRange(DrawingContext dc, IReadOnlyList<CandleItem> candles,
        int start, int end, ViewPort viewPort, YAxis axis, Rect plot,
        CandleStyleContext context, CandleDisplayType type)
    {
        using var batch = new CandleGeometryBatch(context, type);
        // Start is clamped to 0 and end to the candle count; an empty range still draws four empty
        // geometries.
        for (int i = Math.Max(0, start); i < Math.Min(end, candles.Count); i++)
            batch.Add(candles[i], i, viewPort, axis, plot);
        batch.Draw(dc, context);
    }

    internal static void DrawSingle(DrawingContext dc, CandleItem candle, int index,
        ViewPort viewPort, YAxis axis, Rect plot, CandleStyleContext context,
        CandleDisplayType type)
    {
        using var batch = new CandleGeometryBatch(context, type);
        batch.Add(candle, index, viewPort, axis, plot);
        batch.Draw(dc, context);
    }

    public void Dispose()
    {
        // Later calls return at once, so the contexts are closed only once.
        if (_closed)
            return;
        _closed = true;
        _riseWickContext.Dispose();
        _fallWickContext.Dispose();
        _riseBodyContext.Dispose();
        _fallBodyContext.Dispose();
    }
}
