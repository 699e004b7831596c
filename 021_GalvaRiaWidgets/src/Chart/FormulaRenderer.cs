/*
 * Draws indicator formula results into an Avalonia DrawingContext. Render first passes the result
 * to a RenderIrRenderer, then draws each remaining visible line itself according to its draw type:
 * curve, volume stick, color stick, column, little column or stick line. Each line is split at a
 * history boundary. Bars before the boundary are recorded once into a DrawingGroup and reused
 * while a signature of coordinates, revision and brushes stays equal. Bars after it are redrawn on
 * every call. Pens and historical drawings live in per-instance dictionaries, and SetTheme and
 * InvalidateHistoricalCache clear them.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 指标公式渲染器；按数组渲染指标线，历史段使用缓存图元。
/// </summary>
public class FormulaRenderer
{
    // 历史图元缓存要有硬上限；超过上限时丢弃一批条目，保留当前条目继续可复用。
    private const int MaxHistoricalDrawingCacheEntries = 1024;
    /// <summary>
    /// When the entry count goes past 1024, up to this many entries are removed, skipping the one
    /// just stored. For example, 1025 entries drop to 897.
    /// </summary>
    private const int HistoricalDrawingCacheTrimCount = 128;

    /// <summary>
    /// 渲染坐标映射参数。
    /// </summary>
    private readonly record struct RenderMapping(
        ViewPort? ViewPort,
        Func<int, double>? IndexToCenterX,
        Func<int, double>? IndexToLeftX,
        Func<double>? GetBarWidth,
        Func<int, bool?>? GetBarRiseState);

    // === Pen 缓存 ===
    private readonly Dictionary<(string ColorKey, int LineIndex, int LineWidth), IPen> _penCache = [];

    /// <summary>
    /// 历史图元缓存条目。键包含指标 id、缓存作用域与线序号，避免不同指标或不同视图串用缓存。
    /// 签名涵盖结果版本和坐标。
    /// </summary>
    private sealed class HistoricalDrawingCache
    {
        /// <summary>
        /// The signature is a record struct, so the != in DrawHistoricalRange compares every
        /// member. A difference in any single field forces a rebuild.
        /// </summary>
        public HistoricalDrawingSignature Signature { get; set; }

        /// <summary>
        /// A null drawing is treated as a cache miss in DrawHistoricalRange.
        /// </summary>
        public DrawingGroup? Drawing { get; set; }
    }

    /// <summary>
    /// 坐标、数据结果和视觉资源都属于签名；任一项变化即丢弃对应图元。
    /// </summary>
    private readonly record struct HistoricalDrawingSignature(
        IndicatorDrawType DrawType,
        string? ColorKey,
        int LineWidth,
        long Revision,
        object ResultIdentity,
        IImmutableBrush LineBrush,
        IImmutableBrush RiseBrush,
        IImmutableBrush FallBrush,
        int DataCount,
        int VisibleStart,
        int VisibleEnd,
        double PlotLeft,
        double PlotTop,
        double PlotWidth,
        double PlotHeight,
        double AxisMin,
        double AxisMax,
        double AxisHeight,
        bool AxisInverted,
        YAxisCoordinateType CoordinateType,
        double BarWidth,
        double StartCenterX,
        double EndCenterX,
        double StartLeftX,
        double EndLeftX);

    /// <summary>
    /// The first key element is filled from result.IndicatorId, and the scope key is an empty
    /// string when none is given. The signature separately holds result.DrawingIdentity.
    /// </summary>
    private readonly Dictionary<(string ResultIdentity, string ScopeKey, int LineIndex), HistoricalDrawingCache> _historicalDrawingCache = [];

    /// <summary>
    /// Draws the series that the render IR covers and reports their source indexes. It also
    /// receives theme changes, cache invalidation and the image cache from this class.
    /// </summary>
    private readonly RenderIrRenderer _renderIrRenderer = new();

    // === 主题画刷（替换后需清理相关缓存） ===
    private IBrush _riseBrush = GalvaRia.UI.Themes.Brushes["Brush.DataRise"];
    /// <summary>
    /// SetTheme replaces these. They fill thick volume bars and supply the rise and fall brushes in
    /// the signature for every draw type except ColorStick.
    /// </summary>
    private IBrush _fallBrush = GalvaRia.UI.Themes.Brushes["Brush.DataFall"];

    // ColorStick 绘制状态色（上涨/下跌），来自主题资源
    private readonly IBrush _colorStickRiseBrush = GalvaRia.UI.Themes.Brushes["Brush.DataRise"];
    /// <summary>
    /// These are readonly and SetTheme never touches them, so color sticks keep the theme colors
    /// read when the instance was built.
    /// </summary>
    private readonly IBrush _colorStickFallBrush = GalvaRia.UI.Themes.Brushes["Brush.DataFall"];
    /// <summary>
    /// Color sticks always use these 1-pixel pens, because their fixed 1.0 width never reaches the
    /// fill threshold.
    /// </summary>
    private readonly IPen _colorStickRisePen = new Pen(GalvaRia.UI.Themes.Brushes["Brush.DataRise"], 1.0);
    private readonly IPen _colorStickFallPen = new Pen(GalvaRia.UI.Themes.Brushes["Brush.DataFall"], 1.0);

    // 成交量柱的状态色画笔。
    private IPen _risePen = new Pen(GalvaRia.UI.Themes.Brushes["Brush.DataRise"], 1.0);

    private IPen _fallPen = new Pen(GalvaRia.UI.Themes.Brushes["Brush.DataFall"], 1.0);

    /// <summary>
    /// The width stays below the 2.0 threshold in AppendBarFigure, so color sticks are always
    /// vertical lines centred in their bar slot.
    /// </summary>
    private const double ColorStickBarWidth = 1.0;

    /// <summary>
    /// 设置主题画刷与画笔（涨跌二态柱）；有变化时清理相关的 Pen 与历史图元缓存。
    /// </summary>
    public void SetTheme(IBrush riseBrush, IBrush fallBrush, IPen risePen, IPen fallPen)
    {
        // The comparison is by equivalence rather than reference, so fresh solid brushes with the
        // same color and opacity keep both caches intact. Non-solid brushes that are different
        // instances always count as a change.
        if (AreBrushesEquivalent(_riseBrush, riseBrush) && AreBrushesEquivalent(_fallBrush, fallBrush)
        && ArePensEquivalent(_risePen, risePen) && ArePensEquivalent(_fallPen, fallPen))
        {
            return;
        }

        _riseBrush = riseBrush;
        _fallBrush = fallBrush;
        _risePen = risePen;
        _fallPen = fallPen;
        // Only the brushes go to the IR renderer. The pens are used by this class alone.
        _renderIrRenderer.SetTheme(riseBrush, fallBrush);
        // Cached pens and recorded drawings hold the previous brush objects, so both caches are
        // emptied.
        _penCache.Clear();
        _historicalDrawingCache.Clear();
    }

    /// <summary>
    /// Pen 比较：考虑粗细和画刷。
    /// </summary>
    private static bool ArePensEquivalent(IPen? left, IPen? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null)
        {
            return false;
        }

        // Only thickness, within 0.001, and brush equivalence are compared. Other pen properties
        // are ignored.
        return Math.Abs(left.Thickness - right.Thickness) < 0.001
            && (AreBrushesEquivalent(left.Brush, right.Brush));
    }

    /// <summary>
    /// 画刷比较：纯色画刷按颜色和不透明度判等。
    /// </summary>
    private static bool AreBrushesEquivalent(IBrush? left, IBrush? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        // 两侧都是 ISolidColorBrush 时按颜色和 Opacity 判等。
        if (left is ISolidColorBrush leftSolid && right is ISolidColorBrush rightSolid)
        {
            // Opacities within 0.001 count as equal. For example, 0.5 and 0.5004 match, while 0.5
            // and 0.502 do not.
            return leftSolid.Color == rightSolid.Color
            && (Math.Abs(left.Opacity - right.Opacity) < 0.001);
        }

        // 其它画刷实现视为不等价。
        return false;
    }

    /// <summary>
    /// 渲染指标公式结果。
    /// </summary>
    public void Render(DrawingContext dc, FormulaResult result
        , int visibleStart, int visibleEnd, ViewPort viewPort
        , YAxis yAxis, Rect plotArea
        , Func<int, double>? indexToCenterX = null, Func<int, double>? indexToLeftX = null
        , Func<double>? getBarWidth = null
        , Func<int, bool?>? getBarRiseState = null, string? cacheScopeKey = null
        , Func<int, (double Low, double High)?>? getBarPriceRange = null)
    {
        using ChartPerfScope _ = ChartPerfScope.Begin("FormulaRenderer.Render:" + result.IndicatorId);
        // IR content alone is enough to continue even when there are no plain lines.
        var hasIrContent = result.RenderIrState is not null && result.RenderIrState.HasContent();
        if (!result.IsValid || (result.Lines.Count == 0 && !hasIrContent))
        {
            return;
        }

        var lines = result.Lines;
        // 先由 RenderIR 渲染器绘制其覆盖的系列。
        var usedRenderIr = _renderIrRenderer.Render(
            dc, result, visibleStart, visibleEnd, viewPort, yAxis, plotArea, indexToCenterX, indexToLeftX, getBarWidth, result.LineFieldDrawTypes, cacheScopeKey, getBarPriceRange);
        // The empty set is never read, because the IR-skipping loop runs only when usedRenderIr is
        // true.
        var renderedSeriesSourceIndexes = usedRenderIr ? _renderIrRenderer.RenderedSeriesSourceIndexes : new HashSet<int>();
        // At this point the IR renderer has already drawn everything there is.
        if (lines.Count == 0)
        {
            return;
        }

        var mapping = new RenderMapping(viewPort, indexToCenterX, indexToLeftX, getBarWidth, getBarRiseState);
        // The width is resolved once for all lines and is at least 1 pixel. Each bar method
        // resolves it again from the same mapping.
        var barWidth = ResolveBarWidth(mapping);
        // A null scope and an empty scope share the same cache entries.
        var signatureScopeKey = string.IsNullOrEmpty(cacheScopeKey) ? string.Empty : cacheScopeKey;
        // A LastUpdatedStartIndex of zero or less treats only the last visible bar as live. With
        // visibleStart 100 and visibleEnd 200, the history is [100,199). A value of 150 gives
        // history [100,150). A value of 300 clamps to 200, so the whole range is history with no
        // tail. A value of 50 gives history end max(100,50)=100, so there is no history and
        // everything is drawn immediately.
        var lastUpdatedStartIndex = result.LastUpdatedStartIndex <= 0 ? visibleEnd - 1 : Math.Min(visibleEnd, result.LastUpdatedStartIndex);
        var historyEndExclusive = Math.Max(visibleStart, lastUpdatedStartIndex);
        if (usedRenderIr)
        {
            // The counter advances for every line, including skipped ones. It therefore equals the
            // line's position in the list and keeps colors and cache keys stable when other lines
            // are hidden or drawn by the IR renderer.
            var ordinalWhenIrUsed = 0;
            foreach (var l in lines)
            {
                // A negative SourceIndex falls back to the line's position in the list.
                var sourceIndex = l.SourceIndex >= 0 ? l.SourceIndex : ordinalWhenIrUsed;
                // 只跳过 RenderIR 已渲染的系列。
                if (renderedSeriesSourceIndexes.Contains(sourceIndex))
                {
                    ordinalWhenIrUsed++;
                    continue;
                }

                if (!IndicatorRenderVisibility.IsLineVisible(l.DrawType))
                {
                    ordinalWhenIrUsed++;
                    continue;
                }

                var irLineIndex = ordinalWhenIrUsed++;
                RenderLine(dc, result, l, irLineIndex, visibleStart, visibleEnd, historyEndExclusive, mapping, yAxis, plotArea, barWidth, signatureScopeKey);
            }

            // Returning here stops the IR path from also running the plain loop below.
            return;
        }

        // On the plain path, the line index is the position in the list, and invisible lines still
        // consume one.
        var lineIndex = 0;
        foreach (var line in lines)
        {
            if (!IndicatorRenderVisibility.IsLineVisible(line.DrawType))
            {
                lineIndex++;
                continue;
            }

            RenderLine(dc, result, line, lineIndex, visibleStart, visibleEnd, historyEndExclusive, mapping, yAxis, plotArea, barWidth, signatureScopeKey);
            lineIndex++;
        }
    }

    /// <summary>
    /// 渲染一条线：历史段走缓存图元，尾段即时绘制。
    /// </summary>
    private void RenderLine(DrawingContext dc, FormulaResult result, IndicatorLine line, int lineIndex
        , int visibleStart, int visibleEnd, int historyEndExclusive
        , RenderMapping mapping, YAxis yAxis, Rect plotArea, double barWidth, string cacheScopeKey)
    {
        // An empty history range is skipped so no empty drawing is cached.
        if (historyEndExclusive > visibleStart)
        {
            DrawHistoricalRange(dc, result, line, lineIndex, visibleStart, historyEndExclusive, mapping, yAxis, plotArea, barWidth, cacheScopeKey);
        }

        // When the history reaches visibleEnd, nothing remains to draw live.
        if (historyEndExclusive >= visibleEnd)
        {
            return;
        }

        // Curves start one bar early so the tail joins the last history point. Bar types start
        // exactly at the boundary.
        var tailStart = GetTailStart(line.DrawType, visibleStart, historyEndExclusive);
        DrawImmediateRange(dc, line, lineIndex, tailStart, visibleEnd, mapping, yAxis, plotArea);
    }

    private void DrawHistoricalRange(DrawingContext dc, FormulaResult result, IndicatorLine line, int lineIndex
        , int visibleStart, int historyEndExclusive
        , RenderMapping mapping, YAxis yAxis, Rect plotArea, double barWidth, string cacheScopeKey)
    {
        var cacheKey = (result.IndicatorId, cacheScopeKey, lineIndex);
        var signature = CreateHistoricalSignature(result, line, lineIndex, visibleStart, historyEndExclusive, mapping, yAxis, plotArea, barWidth);
        // The drawing is rebuilt on a missing key, a null drawing or any signature difference. The
        // old group is replaced rather than updated.
        if (!_historicalDrawingCache.TryGetValue(cacheKey, out var cached) || cached.Drawing == null || cached.Signature != signature)
        {
            var drawingGroup = BuildHistoricalDrawing(line, lineIndex, visibleStart, historyEndExclusive, mapping, yAxis, plotArea);
            cached = new HistoricalDrawingCache
            {
                Signature = signature,
                Drawing = drawingGroup
            };
            _historicalDrawingCache[cacheKey] = cached;
            // Trimming happens after the insert and protects the new key, so the drawing drawn
            // below is always still stored.
            if (_historicalDrawingCache.Count > MaxHistoricalDrawingCacheEntries)
            {
                TrimHistoricalDrawingCache(cacheKey);
            }
        }

        // The group is drawn on every call, whether it was a cache hit or a fresh build.
        cached?.Drawing?.Draw(dc);
    }

    private void TrimHistoricalDrawingCache((string ResultIdentity, string ScopeKey, int LineIndex) protectedKey)
    {
        // Keys are collected first and removed afterwards, because removing from a Dictionary
        // while enumerating it throws.
        var removalKeys = new List<(string ResultIdentity, string ScopeKey, int LineIndex)>(HistoricalDrawingCacheTrimCount);
        foreach (var key in _historicalDrawingCache.Keys)
        {
            if (key == protectedKey)
            {
                continue;
            }

            removalKeys.Add(key);
            // The entries removed follow dictionary enumeration order, not recency of use.
            if (removalKeys.Count >= HistoricalDrawingCacheTrimCount)
            {
                break;
            }
        }

        foreach (var key in removalKeys)
        {
            _historicalDrawingCache.Remove(key);
        }
    }

    private DrawingGroup BuildHistoricalDrawing(IndicatorLine line, int lineIndex
        , int visibleStart, int historyEndExclusive
        , RenderMapping mapping, YAxis yAxis, Rect plotArea)
    {
        var drawingGroup = new DrawingGroup();
        // The drawing context records into the group until it is disposed at the end of the
        // method. Using DrawImmediateRange makes cached output identical to live output.
        using var context = drawingGroup.Open();
        DrawImmediateRange(context, line, lineIndex, visibleStart, historyEndExclusive, mapping, yAxis, plotArea);
        return drawingGroup;
    }

    private void DrawImmediateRange(DrawingContext dc, IndicatorLine line, int lineIndex
        , int visibleStart, int visibleEnd
        , RenderMapping mapping, YAxis yAxis, Rect plotArea)
    {
        // Draw types without a case draw nothing.
        switch (line.DrawType)
        {
            case IndicatorDrawType.Curve:
                DrawCurve(dc, line, visibleStart, visibleEnd, mapping, yAxis, plotArea, lineIndex);
                break;
            case IndicatorDrawType.VolStick:
                DrawVolStick(dc, line, visibleStart, visibleEnd, mapping, yAxis, plotArea);
                break;
            case IndicatorDrawType.ColorStick:
                DrawColorStick(dc, line, visibleStart, visibleEnd, mapping, yAxis, plotArea);
                break;
            case IndicatorDrawType.Column:
                DrawColumn(dc, line, visibleStart, visibleEnd, mapping, yAxis, plotArea, isLittle: false);
                break;
            case IndicatorDrawType.LittleColumn:
                DrawColumn(dc, line, visibleStart, visibleEnd, mapping, yAxis, plotArea, isLittle: true);
                break;
            case IndicatorDrawType.StickLine:
                DrawStickLine(dc, line, visibleStart, visibleEnd, mapping, yAxis, plotArea);
                break;
        }
    }

    private HistoricalDrawingSignature CreateHistoricalSignature(FormulaResult result, IndicatorLine line
        , int lineIndex, int visibleStart, int historyEndExclusive
        , RenderMapping mapping, YAxis yAxis, Rect plotArea, double barWidth)
    {
        // This is the last history bar, clamped to visibleStart. The x positions of the first and
        // last history bars change on scroll or zoom even when indexes stay the same.
        var historyLastIndex = Math.Max(visibleStart, historyEndExclusive - 1);
        var startCenterX = IndexToCenterX(visibleStart, mapping, plotArea);
        var endCenterX = IndexToCenterX(historyLastIndex, mapping, plotArea);
        var startLeftX = IndexToLeftX(visibleStart, mapping, plotArea, barWidth);
        var endLeftX = IndexToLeftX(historyLastIndex, mapping, plotArea, barWidth);
        // The color key is resolved with line index 0, while the line brush uses the real
        // lineIndex.
        return new HistoricalDrawingSignature(
            line.DrawType,
            GetRenderColorKey(line, 0),
            line.LineWidth,
            ResolveHistoricalSignatureRevision(result, historyEndExclusive),
            result.DrawingIdentity,
            GetLineBrush(line.ColorKey, lineIndex).ToImmutable(),
            (line.DrawType == IndicatorDrawType.ColorStick ? _colorStickRiseBrush : _riseBrush).ToImmutable(),
            (line.DrawType == IndicatorDrawType.ColorStick ? _colorStickFallBrush : _fallBrush).ToImmutable(),
            result.DataCount,
            visibleStart,
            historyEndExclusive,
            NormalizeSignatureValue(plotArea.Left),
            NormalizeSignatureValue(plotArea.Top),
            NormalizeSignatureValue(plotArea.Width),
            NormalizeSignatureValue(plotArea.Height),
            NormalizeSignatureValue(yAxis.MinPrice),
            NormalizeSignatureValue(yAxis.MaxPrice),
            NormalizeSignatureValue(yAxis.PlotHeight),
            yAxis.IsInverted,
            yAxis.CoordinateType,
            NormalizeSignatureValue(barWidth),
            NormalizeSignatureValue(startCenterX),
            NormalizeSignatureValue(endCenterX),
            NormalizeSignatureValue(startLeftX),
            NormalizeSignatureValue(endLeftX));
    }

    /// <summary>
    /// Positive volume bars run from the y of the axis minimum to the y of the value.
    /// </summary>
    internal static double ResolvePositiveBarBaseY(YAxis yAxis, Rect plotArea)
    {
        // 正值柱以坐标轴最小值为底。
        return plotArea.Top + yAxis.PriceToY(yAxis.MinPrice);
    }

    /// <summary>
    /// When the update start lies inside the history, every revision bump rebuilds the drawing. For
    /// example, LastUpdatedStartIndex 0 with history end 199 uses Revision, while 150 with history
    /// end 150 uses HistoricalRevision.
    /// </summary>
    private static long ResolveHistoricalSignatureRevision(FormulaResult result, int historyEndExclusive)
    {
        // 更新起点落在历史段内时，历史段随当前版本变化；否则使用历史版本。
        if (result.LastUpdatedStartIndex < historyEndExclusive)
        {
            return result.Revision;
        }

        return result.HistoricalRevision;
    }

    private static double NormalizeSignatureValue(double value)
    {
        // Rounding to three decimals keeps tiny floating-point noise from invalidating the cache.
        // For example, 12.34549 becomes 12.345 and 12.3455 becomes 12.346.
        return Math.Round(value, 3, MidpointRounding.AwayFromZero);
    }

    private static int GetTailStart(IndicatorDrawType drawType, int visibleStart, int historyEndExclusive)
    {
        // 折线尾段从历史段最后一点开始，使两段相连。
        return drawType == IndicatorDrawType.Curve ? Math.Max(visibleStart, historyEndExclusive - 1) : historyEndExclusive;
    }

    private static double IndexToCenterX(int index, RenderMapping mapping, Rect plotArea)
    {
        if (mapping.IndexToCenterX != null)
        {
            // Mapping delegates return x relative to the plot area, so plotArea.Left is added
            // here.
            return mapping.IndexToCenterX(index) + plotArea.Left;
        }

        // 没有外部映射时按视口计算。
        var viewPort = mapping.ViewPort ?? throw new InvalidOperationException("FormulaRenderer 缺少可用的 X 坐标映射。");
        // With StartIndex 100, CandleUnitWidth 8, CandleWidth 6 and a left edge of 40, index 103
        // gives 3*8+3+40=67.
        return (index - viewPort.StartIndex) * viewPort.CandleUnitWidth + viewPort.CandleWidth / 2.0 + plotArea.Left;
    }

    /// <summary>
    /// The sources are tried in order: the left delegate, then the centre delegate minus half the
    /// bar width, then the viewport. With the same numbers as in IndexToCenterX, index 103 gives
    /// 3*8+40=64.
    /// </summary>
    private static double IndexToLeftX(int index, RenderMapping mapping, Rect plotArea, double barWidth)
    {
        if (mapping.IndexToLeftX != null)
        {
            return mapping.IndexToLeftX(index) + plotArea.Left;
        }

        if (mapping.IndexToCenterX != null)
        {
            return mapping.IndexToCenterX(index) - barWidth / 2.0 + plotArea.Left;
        }

        var viewPort = mapping.ViewPort ?? throw new InvalidOperationException("FormulaRenderer 缺少可用的 X 坐标映射。");
        return (index - viewPort.StartIndex) * viewPort.CandleUnitWidth + plotArea.Left;
    }

    private static double ResolveBarWidth(RenderMapping mapping)
    {
        if (mapping.GetBarWidth != null)
        {
            // The width is clamped to at least 1 pixel, so a callback returning 0.4 yields 1.0.
            return Math.Max(1.0, mapping.GetBarWidth());
        }

        var viewPort = mapping.ViewPort ?? throw new InvalidOperationException("FormulaRenderer 缺少可用的柱宽映射。");
        return Math.Max(1.0, viewPort.CandleWidth);
    }

    /// <summary>
    /// 绘制折线
    /// </summary>
    private void DrawCurve(DrawingContext dc, IndicatorLine line, int visibleStart, int visibleEnd
    , RenderMapping mapping, YAxis yAxis, Rect plotArea, int lineIndex)
    {
        // The real line index and the line opacity both go into the color key, so pens differ per
        // line.
        var pen = GetOrCreatePen(GetRenderColorKey(line, lineIndex), lineIndex, line.LineWidth);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var isFirst = true;
            // The loop is bounded by both visibleEnd and the array length, so short value arrays
            // end early.
            for (var i = visibleStart; i < visibleEnd && i < line.Values.Length; i++)
            {
                var value = line.Values[i];
                // An invalid value breaks the polyline. The next valid value starts a new figure,
                // so gaps are left open rather than bridged.
                if (!IndicatorLine.IsValidValue(value))
                {
                    isFirst = true;
                    continue;
                }

                var x = IndexToCenterX(i, mapping, plotArea);
                var y = yAxis.PriceToY(value) + plotArea.Top;

                if (isFirst)
                {
                    ctx.BeginFigure(new Point(x, y), false);
                    isFirst = false;
                }
                else
                {
                    ctx.LineTo(new Point(x, y));
                }
            }
        }

        // The curve is stroked only, with no fill.
        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// 向几何上下文添加一根柱：宽度大于 2 时为矩形，否则为竖线。
    /// </summary>
    private static void AppendBarFigure(StreamGeometryContext ctx, double x, double top, double width, double bottom, bool filled)
    {
        // Above 2 pixels the bar is a closed rectangle. Otherwise it is a vertical line at the
        // slot centre, so width 2 at x 10 draws at x 11.
        if (width > 2.0)
        {
            ctx.BeginFigure(new Point(x, top), filled);
            ctx.LineTo(new Point(x + width, top));
            ctx.LineTo(new Point(x + width, bottom));
            ctx.LineTo(new Point(x, bottom));
            ctx.EndFigure(true);
        }
        else
        {
            var centerX = x + width / 2.0;
            ctx.BeginFigure(new Point(centerX, top), false);
            ctx.LineTo(new Point(centerX, bottom));
            ctx.EndFigure(false);
        }
    }

    /// <summary>
    /// 绘制成交量柱状图
    /// </summary>
    private void DrawVolStick(DrawingContext dc, IndicatorLine line, int visibleStart, int visibleEnd
    , RenderMapping mapping, YAxis yAxis, Rect plotArea)
    {
        var barWidth = ResolveBarWidth(mapping);
        var baseY = ResolvePositiveBarBaseY(yAxis, plotArea);

        // 按涨跌分两批几何绘制。
        bool filled = barWidth > 2.0;
        var upGeometry = new StreamGeometry();
        var downGeometry = new StreamGeometry();
        var hasUp = false;
        var hasDown = false;

        using (var upContext = upGeometry.Open())
        using (var downContext = downGeometry.Open())
        {
            for (var i = visibleStart; i < visibleEnd && i < line.Values.Length; i++)
            {
                var value = line.Values[i];
                // Zero, negative and invalid volumes draw nothing.
                if (!IndicatorLine.IsValidValue(value) || value <= 0)
                {
                    continue;
                }

                var x = IndexToLeftX(i, mapping, plotArea, barWidth);
                var valueY = yAxis.PriceToY(value) + plotArea.Top;
                var top = Math.Min(valueY, baseY);
                var bottom = Math.Max(valueY, baseY);
                // Each bar is at least 1 pixel tall, so very small volumes stay visible.
                if (bottom - top < 1.0)
                {
                    bottom = top + 1.0;
                }

                var rise = mapping.GetBarRiseState?.Invoke(i);
                // A null rise state falls back to comparing the line's own values. For example,
                // 500 followed by 400 is down. The first bar counts as up.
                var isUp = rise ?? (i > 0 ? line.Values[i] >= line.Values[i - 1] : true);
                if (isUp)
                {
                    AppendBarFigure(upContext, x, top, barWidth, bottom, filled);
                    hasUp = true;
                }
                else
                {
                    AppendBarFigure(downContext, x, top, barWidth, bottom, filled);
                    hasDown = true;
                }
            }
        }

        // Each color is drawn with one DrawGeometry call for all its bars.
        if (hasUp)
        {
            if (filled)
            {
                dc.DrawGeometry(_riseBrush, null, upGeometry);
            }
            else
            {
                dc.DrawGeometry(null, _risePen, upGeometry);
            }
        }

        if (hasDown)
        {
            if (filled)
            {
                dc.DrawGeometry(_fallBrush, null, downGeometry);
            }
            else
            {
                dc.DrawGeometry(null, _fallPen, downGeometry);
            }
        }
    }

    /// <summary>
    /// 绘制彩色柱状图
    /// </summary>
    private void DrawColorStick(DrawingContext dc, IndicatorLine line, int visibleStart, int visibleEnd
    , RenderMapping mapping, YAxis yAxis, Rect plotArea)
    {
        var barWidth = ResolveBarWidth(mapping);
        var stubWidth = ColorStickBarWidth;
        // Color sticks grow from the y of value 0 in either direction.
        var zeroY = yAxis.PriceToY(0) + plotArea.Top;

        var upGeometry = new StreamGeometry();
        var downGeometry = new StreamGeometry();
        var hasUp = false;
        var hasDown = false;
        var filled = stubWidth > 2.0;

        using (var upContext = upGeometry.Open())
        using (var downContext = downGeometry.Open())
        {
            for (var i = visibleStart; i < visibleEnd && i < line.Values.Length; i++)
            {
                var value = line.Values[i];
                if (!IndicatorLine.IsValidValue(value))
                {
                    continue;
                }

                // The stick is centred in the bar slot. A bar width of 7 offsets the 1-pixel stick
                // by 3.
                var x = IndexToLeftX(i, mapping, plotArea, barWidth) + (barWidth - stubWidth) / 2.0;
                var valueY = yAxis.PriceToY(value) + plotArea.Top;
                var top = Math.Min(valueY, zeroY);
                var bottom = Math.Max(valueY, zeroY);
                if (bottom - top < 1.0)
                {
                    bottom = top + 1.0;
                }

                // The sign of the value picks the color, and zero counts as up.
                if (value >= 0)
                {
                    AppendBarFigure(upContext, x, top, stubWidth, bottom, filled);
                    hasUp = true;
                }
                else
                {
                    AppendBarFigure(downContext, x, top, stubWidth, bottom, filled);
                    hasDown = true;
                }
            }
        }

        if (hasUp)
        {
            if (filled)
            {
                dc.DrawGeometry(_colorStickRiseBrush, null, upGeometry);
            }
            else
            {
                dc.DrawGeometry(null, _colorStickRisePen, upGeometry);
            }
        }

        if (hasDown)
        {
            if (filled)
            {
                dc.DrawGeometry(_colorStickFallBrush, null, downGeometry);
            }
            else
            {
                dc.DrawGeometry(null, _colorStickFallPen, downGeometry);
            }
        }
    }

    /// <summary>
    /// 绘制柱状图（Column / ColumnLittle）
    /// </summary>
    private void DrawColumn(DrawingContext dc, IndicatorLine line, int visibleStart, int visibleEnd
    , RenderMapping mapping, YAxis yAxis, Rect plotArea, bool isLittle)
    {
        var barWidth = ResolveBarWidth(mapping);
        // A little column is half the bar width, but at least 1 pixel. A bar width of 9 gives 4.5,
        // which is filled, while 3 gives 1.5, which is drawn as a line.
        var stubWidth = Math.Max(1.0, isLittle ? barWidth * 0.5 : barWidth);
        var zeroY = yAxis.PriceToY(0) + plotArea.Top;
        // Index 0 is used for both the color key and the brush, whatever the line's position.
        var brush = GetLineBrush(GetRenderColorKey(line, 0), 0);
        var filled = stubWidth > 2.0;

        var geometry = new StreamGeometry();
        var any = false;
        using (var ctx = geometry.Open())
        {
            for (var i = visibleStart; i < visibleEnd && i < line.Values.Length; i++)
            {
                var value = line.Values[i];
                if (!IndicatorLine.IsValidValue(value))
                {
                    continue;
                }

                var x = IndexToLeftX(i, mapping, plotArea, barWidth) + (barWidth - stubWidth) / 2.0;
                var valueY = yAxis.PriceToY(value) + plotArea.Top;
                var top = Math.Min(valueY, zeroY);
                var bottom = Math.Max(valueY, zeroY);
                if (bottom - top < 1.0)
                {
                    bottom = top + 1.0;
                }

                AppendBarFigure(ctx, x, top, stubWidth, bottom, filled);
                any = true;
            }
        }

        if (!any)
        {
            return;
        }

        if (filled)
        {
            dc.DrawGeometry(brush, null, geometry);
        }
        else
        {
            // The pen width is at least 1 even when LineWidth is smaller.
            dc.DrawGeometry(null, GetOrCreatePen(GetRenderColorKey(line, 0), 0, Math.Max(1, line.LineWidth)), geometry);
        }
    }

    /// <summary>
    /// 绘制柱状线（StickLine）
    /// </summary>
    private void DrawStickLine(DrawingContext dc, IndicatorLine line, int visibleStart, int visibleEnd
    , RenderMapping mapping, YAxis yAxis, Rect plotArea)
    {
        // Stick lines use line index 0 for their pen, like columns.
        var pen = GetOrCreatePen(GetRenderColorKey(line, 0), 0, line.LineWidth);
        var zeroY = yAxis.PriceToY(0) + plotArea.Top;
        var geometry = new StreamGeometry();

        using (var ctx = geometry.Open())
        {
            for (var i = visibleStart; i < visibleEnd && i < line.Values.Length; i++)
            {
                var value = line.Values[i];
                if (!IndicatorLine.IsValidValue(value))
                {
                    continue;
                }

                var x = IndexToCenterX(i, mapping, plotArea);
                var valueY = yAxis.PriceToY(value) + plotArea.Top;
                // Each stick runs from the zero line to the value at the bar centre, with no
                // minimum length.
                ctx.BeginFigure(new Point(x, zeroY), false);
                ctx.LineTo(new Point(x, valueY));
                ctx.EndFigure(false);
            }
        }

        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// 按颜色键与线序号解析线条画刷。
    /// </summary>
    public static IBrush ResolveLineBrush(string? colorKey, int lineIndex)
    {
        // Public entry point to the same resolver that GetLineBrush uses.
        return IndicatorBrushResolver.ResolveLineBrush(colorKey, lineIndex);
    }

    private static IBrush GetLineBrush(string? colorKey, int lineIndex)
    {
        return IndicatorBrushResolver.ResolveLineBrush(colorKey, lineIndex);
    }

    private static string GetRenderColorKey(IndicatorLine line, int lineIndex)
    {
        return IndicatorBrushResolver.ResolveRenderColorKey(line.ColorKey, lineIndex, line.Opacity);
    }

    /// <summary>
    /// 获取或创建缓存的 Pen
    /// </summary>
    private IPen GetOrCreatePen(string colorKey, int lineIndex, int lineWidth)
    {
        // One pen exists per color key, line index and width, and it is reused across frames until
        // SetTheme clears the cache.
        var cacheKey = (colorKey, lineIndex, lineWidth);
        if (!_penCache.TryGetValue(cacheKey, out var pen))
        {
            pen = new Pen(GetLineBrush(colorKey, lineIndex), lineWidth);
            _penCache[cacheKey] = pen;
        }

        return pen;
    }

    /// <summary>
    /// 清除历史图元缓存；传 result 时只清该指标 id 的条目，否则全部清空。
    /// </summary>
    public void InvalidateHistoricalCache(FormulaResult? result = null)
    {
        // The IR renderer receives DrawingIdentity, which is null when no result is given. The
        // entries here are filtered by IndicatorId.
        _renderIrRenderer.InvalidateHistoricalCache(result?.DrawingIdentity);

        if (result == null)
        {
            _historicalDrawingCache.Clear();
            return;
        }

        var removalKeys = new List<(string ResultIdentity, string ScopeKey, int LineIndex)>();
        foreach (var key in _historicalDrawingCache.Keys)
        {
            // Ordinal comparison against the key's first element, which holds IndicatorId. Entries
            // from every scope and line of that indicator are removed.
            if (string.Equals(key.ResultIdentity, result.IndicatorId, StringComparison.Ordinal))
            {
                removalKeys.Add(key);
            }
        }

        foreach (var key in removalKeys)
        {
            _historicalDrawingCache.Remove(key);
        }
    }

    internal void SetImageCache(IndicatorImageCache cache)
    {
        // The image cache is only passed through to the IR renderer.
        _renderIrRenderer.SetImageCache(cache);
    }
}
