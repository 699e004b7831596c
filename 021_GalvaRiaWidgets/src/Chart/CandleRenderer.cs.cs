/*
 * Draws candlestick charts by handing each call to a display-style strategy chosen from a static
 * table keyed by display type, and snaps drawing coordinates to the device pixel grid. For the
 * plain, solid, American and average styles, when the context carries a historical revision,
 * DrawRange records every candle before the last two into a cached DrawingGroup. It replays that
 * group until any input in its signature changes, then draws the newest candles live on top. The
 * average style keeps a running open/close state, which is saved when the cache is built and
 * restored on every draw so the live tail continues from it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Holds the top-level render scaling and this visual's offset inside the top level, so snapping
/// works in whole-window device pixels.
/// </summary>
internal readonly record struct CandlePixelGrid(
    double Scaling,
    Point Origin)
{
    internal double PixelSize => 1.0 / Scaling;

    /// <summary>
    /// Without a top level, scaling falls back to 1.0 and the origin to (0,0), so snapping then
    /// assumes one device pixel per unit.
    /// </summary>
    internal static CandlePixelGrid FromVisual(Visual visual)
    {
        var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(visual);
        var scaling = topLevel?.RenderScaling ?? 1.0;
        var origin = topLevel is null
            ? new Point()
            : visual.TranslatePoint(new Point(), topLevel) ?? new Point();
        return new CandlePixelGrid(scaling, origin);
    }

    /// <summary>
    /// Moves to window device pixels, floors to a pixel, adds 0.5 to reach its centre, then
    /// converts back. With scaling 2 and origin 0, x = 3.3 becomes 6.6, then 6, then 6.5, then
    /// 3.25. The 1e-9 keeps values a rounding error below an integer from dropping a pixel.
    /// </summary>
    internal double SnapX(double x) =>
        (Math.Floor((x + Origin.X) * Scaling + 1e-9) + 0.5) / Scaling
        - Origin.X;

    internal double SnapY(double y) =>
        (Math.Floor((y + Origin.Y) * Scaling + 1e-9) + 0.5) / Scaling
        - Origin.Y;

    internal double CenterX(int index, ViewPort viewPort, double plotLeft) =>
        SnapX(TimeScale.GetCandleCenter(index, viewPort) + plotLeft);

    /// <summary>
    /// Returns a width in device pixels, not layout units, and the result is always odd so the body
    /// can centre on the snapped pixel centre.
    /// </summary>
    internal int BodyWidth(ViewPort viewPort)
    {
        if (viewPort.CandleWidth <= 1.0)
        {
            return 1;
        }

        // Example: CandleWidth 6, CandleUnitWidth 8 and scaling 1.5 give a body of 9 and a cell of
        // 12 - 1 = 11. The clamp keeps 9, which is already odd. A width of 4 at scaling 1 becomes
        // 3.
        var bodyWidth = (int)Math.Floor(
            viewPort.CandleWidth * Scaling + 1e-9);
        // One device pixel is taken off the cell so neighbouring bodies keep a gap, but the cell
        // is never less than 1.
        var cellWidth = Math.Max(
            1,
            (int)Math.Floor(
                viewPort.CandleUnitWidth * Scaling + 1e-9)
            - 1);
        var clampedBodyWidth = Math.Max(
            1,
            Math.Min(bodyWidth, cellWidth));
        return clampedBodyWidth % 2 == 0
            ? clampedBodyWidth - 1
            : clampedBodyWidth;
    }
}

/// <summary>
/// K线渲染器（委托给策略）
/// 支持多种K线展示形式
/// </summary>
public class CandleRenderer
{
    private ICandleStyleStrategy? _currentStrategy;
    private DrawingGroup? _historicalDrawing;
    private HistoricalSignature? _historicalSignature;
    /// <summary>
    /// Open/close state the average strategy held just after the cached range was last rebuilt.
    /// </summary>
    private (double Open, double Close) _historicalAverageState;

    /// <summary>
    /// 策略表：可随意修改来新增或修改Type
    /// </summary>
    private static readonly Dictionary<CandleDisplayType, ICandleStyleStrategy> _strategies =
        new Dictionary<CandleDisplayType, ICandleStyleStrategy>
        {
            { CandleDisplayType.Candle,     new NormalKLineStrategy() },
            { CandleDisplayType.Solid,      new SolidKLineStrategy() },
            { CandleDisplayType.American,   new AmericanKLineStrategy() },
            { CandleDisplayType.Average,    new AverageKLineStrategy() },
            { CandleDisplayType.Tower,      new TowerKLineStrategy() },
            { CandleDisplayType.BaseLine,   new BaseLineKLineStrategy() },
            { CandleDisplayType.AreaMap,  new AreaMapKLineStrategy() },
            { CandleDisplayType.CloseLine,  new CloseLineKLineStrategy() }
        };

    // ==================== 属性 ====================

    /// <summary>
    /// K线展示类型
    /// </summary>
    public CandleDisplayType DisplayType
    {
        get => _currentStrategy?.DisplayType ?? CandleDisplayType.Candle;
        set
        {
            // Unregistered display types fall back to the standard candle strategy.
            if (!_strategies.TryGetValue(value, out var target))
            {
                target = _strategies[CandleDisplayType.Candle];
            }

            // Invalidate runs before the swap, so it is the outgoing strategy that gets
            // invalidated. Setting the same style again keeps the cache.
            if (!ReferenceEquals(_currentStrategy, target))
            {
                Invalidate();
                _currentStrategy = target;
            }
        }
    }

    /// <summary>
    /// 当前使用的策略
    /// </summary>
    public ICandleStyleStrategy CurrentStrategy
    {
        // Lazily restores the standard candle strategy if the field is ever null.
        get => _currentStrategy ?? (_currentStrategy = _strategies[CandleDisplayType.Candle]);
    }

    // ==================== 生命周期 ====================

    public CandleRenderer()
    {
        _currentStrategy = _strategies[CandleDisplayType.Candle];
    }

    // ==================== 核心绘制 ====================

    /// <summary>
    /// 清除缓存的历史绘制
    /// </summary>
    public void Invalidate()
    {
        _historicalDrawing = null;
        _historicalSignature = null;
        _currentStrategy?.Invalidate();
    }

    /// <summary>
    /// 绘制K线范围
    /// </summary>
    public void DrawRange(
        DrawingContext dc,
        IReadOnlyList<CandleItem> candles,
        int start,
        int end,
        ViewPort vp,
        YAxis scale,
        Rect plotArea,
        CandleStyleContext context)
    {
        var strategyType = _currentStrategy!.GetType();
        // The cache is only used for exactly these four types. Subclasses and strategies added
        // through RegisterStrategy are always drawn uncached.
        bool supportsHistoricalCache =
            strategyType == typeof(NormalKLineStrategy)
            || strategyType == typeof(SolidKLineStrategy)
            || strategyType == typeof(AmericanKLineStrategy)
            || strategyType == typeof(AverageKLineStrategy);
        if (!supportsHistoricalCache
            || context.HistoricalRevision is not { } historicalRevision)
        {
            _currentStrategy!.DrawRange(
                dc,
                candles,
                start,
                end,
                vp,
                scale,
                plotArea,
                context);
            return;
        }

        // The last two candles are left out of the cache. For example, with 100 candles and end at
        // 100 or more, the cached range stops at 98.
        var stableEnd = Math.Min(
            end,
            Math.Max(0, candles.Count - 2));
        // Anything that affects pixels is part of the key, including scale, layout, pixel grid and
        // brushes. Changing any of them rebuilds the cache on the next call.
        var signature = new HistoricalSignature(
            _currentStrategy,
            candles,
            historicalRevision,
            candles.Count,
            start,
            stableEnd,
            vp.StartIndex,
            vp.CandleWidth,
            vp.CandleUnitWidth,
            scale.MinPrice,
            scale.MaxPrice,
            scale.PlotHeight,
            scale.IsInverted,
            scale.CoordinateType,
            plotArea,
            context.PixelGrid,
            context.BodyUpBrush.ToImmutable(),
            context.BodyDownBrush.ToImmutable(),
            context.WickUpPen.Brush?.ToImmutable(),
            context.WickDownPen.Brush?.ToImmutable(),
            context.BorderUpPen.Brush?.ToImmutable(),
            context.BorderDownPen.Brush?.ToImmutable());

        if (_historicalDrawing is null
            || _historicalSignature != signature)
        {
            var drawing = new DrawingGroup();
            // Disposing the context closes the recording into the group before it is stored.
            using (var drawingContext = drawing.Open())
            {
                _currentStrategy.DrawRange(
                    drawingContext,
                    candles,
                    start,
                    stableEnd,
                    vp,
                    scale,
                    plotArea,
                    context);
            }

            _historicalDrawing = drawing;
            _historicalSignature = signature;
            if (_currentStrategy
                is AverageKLineStrategy averageHistorical)
            {
                _historicalAverageState =
                    averageHistorical.HistoricalState;
            }
        }

        // This runs on cache hits too, where the strategy drew nothing, so the live tail still
        // starts from the state saved at stableEnd.
        if (_currentStrategy
            is AverageKLineStrategy average)
        {
            average.HistoricalState = _historicalAverageState;
        }

        _historicalDrawing.Draw(dc);

        if (stableEnd < end)
        {
            if (_currentStrategy
                is AverageKLineStrategy averageRecent)
            {
                // The average style draws its own tail, receiving both stableEnd and start,
                // instead of using the shared geometry batch.
                averageRecent.DrawRecentRange(
                    dc,
                    candles,
                    stableEnd,
                    start,
                    end,
                    vp,
                    scale,
                    plotArea,
                    context);
                return;
            }

            // Starting at the later of start and stableEnd avoids drawing candles the cached group
            // already covers.
            CandleGeometryBatch.DrawRange(
                dc,
                candles,
                Math.Max(start, stableEnd),
                end,
                vp,
                scale,
                plotArea,
                context,
                _currentStrategy.DisplayType);
        }
    }

    /// <summary>
    /// 绘制单根K线
    /// </summary>
    public void DrawSingle(
        DrawingContext dc,
        CandleItem candle,
        int candleIndex,
        ViewPort vp,
        YAxis scale,
        Rect plotArea,
        CandleStyleContext context)
    {
        // Single candles are always drawn directly and never touch the historical cache.
        _currentStrategy?.DrawSingle(
            dc,
            candle,
            candleIndex,
            vp,
            scale,
            plotArea,
            context);
    }

    /// <summary>
    /// Record equality compares every member, which is why a single differing value is enough to
    /// invalidate the cached drawing.
    /// </summary>
    private readonly record struct HistoricalSignature(
        ICandleStyleStrategy Strategy,
        IReadOnlyList<CandleItem> Candles,
        long Revision,
        int DataCount,
        int Start,
        int End,
        double StartIndex,
        double Width,
        double UnitWidth,
        double MinPrice,
        double MaxPrice,
        double AxisHeight,
        bool Inverted,
        YAxisCoordinateType CoordinateType,
        Rect Plot,
        CandlePixelGrid PixelGrid,
        IImmutableBrush? BodyUp,
        IImmutableBrush? BodyDown,
        IImmutableBrush? WickUp,
        IImmutableBrush? WickDown,
        IImmutableBrush? BorderUp,
        IImmutableBrush? BorderDown);

    // ==================== 公共方法 ====================

    /// <summary>
    /// 动态注册新策略
    /// </summary>
    public static void RegisterStrategy(CandleDisplayType type, ICandleStyleStrategy strategy)
    {
        // The table is static, so this adds or replaces an entry for every renderer. A renderer
        // already using a replaced strategy keeps it until DisplayType is set again.
        _strategies[type] = strategy;
    }
}
