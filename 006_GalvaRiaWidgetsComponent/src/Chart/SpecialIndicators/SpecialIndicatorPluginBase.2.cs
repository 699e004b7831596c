/*
 * Base for special indicator chart plugins. Subclasses supply the id, name, main-or-sub flag, Y
 * range and Render. From IsMainIndicator the base works out the plugin type and render scope, and
 * AssignedSubChartIndex selects the sub-panel slot. Data, view and config events set IsDirty. The
 * base also offers drawing helpers. Bars go through BarDrawBatch: a render pass creates a batch,
 * adds bars, and disposes it. On dispose, all bars with the same brush are drawn as one geometry,
 * filled bars before stroked ones.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Interface.Chart;
using System.Linq;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators;

/// <summary>
/// 特殊指标图表插件基类。每个具体指标实现 ISpecialIndicatorPlugin 的
/// GetYAxisRange 与 Render，基类统一处理 DataProvider 注入、事件标记重绘与绘制辅助。
/// </summary>
public abstract class SpecialIndicatorPluginBase : ISpecialIndicatorPlugin, IPanelBoundPlugin
{
    public abstract string IndicatorId { get; }
    public abstract string IndicatorName { get; }
    public abstract bool IsMainIndicator { get; }

    /// <summary>
    /// 插件类型由 IsMainIndicator 派生：主图特殊指标归入主视图，
    /// 其余特殊指标归入副指标窗口。
    /// </summary>
    public ChartPluginType PluginType => IsMainIndicator ? ChartPluginType.Special : ChartPluginType.SubWindow;
    public IChartDataProvider DataProvider { get; set; }
    public IChartViewContext ViewContext { get; set; }
    public IOverlayUIContainer OverlayUIContainer { get; set; }

    /// <summary>
    /// Base value is null; a subclass overrides this to list the host event types it wants.
    /// </summary>
    public virtual IReadOnlyList<ChartEventType> NeededEvents { get; } = default!;

    public event ChartNotifyHostHandler NotifyHost;

    /// <summary>
    /// 特殊指标插件统一绘制在特殊指标层。
    /// </summary>
    public ChartRenderLayer RenderLayer => ChartRenderLayer.SpecialIndicator;

    /// <summary>
    /// 主视图特殊指标绘制在主视图层；底部特殊指标
    /// 统一绘制在底部群组层，由 AssignedSubChartIndex 选择对应副指标槽。
    /// </summary>
    public ChartRenderScope RenderScope => IsMainIndicator ? ChartRenderScope.Main : ChartRenderScope.BottomGroup;

    public int AssignedSubChartIndex { get; set; }

    /// <summary>
    /// Explicit interface member: panel binding reads the same slot that is set through
    /// AssignedSubChartIndex.
    /// </summary>
    int IPanelBoundPlugin.TargetSubIndex => AssignedSubChartIndex;

    public abstract void GetYAxisRange(
        int visibleStart,
        int visibleCount,
        out double min,
        out double max);

    public abstract void Render(DrawingContext dc, ChartRenderContext ctx);

    /// <summary>
    /// Set to true by ReceiveHostEvent and OnDataChanged; the base never sets it back to false, so
    /// a subclass clears it after it recomputes.
    /// </summary>
    protected bool IsDirty { get; set; }

    /// <summary>
    /// <c>IChartPlugin.OnAttached()</c> 默认空实现，供子类重写。
    /// </summary>
    public virtual void OnAttached()
    {
    }

    /// <summary>
    /// <c>IChartPlugin.OnDetached()</c> 默认空实现；子类释放资源时应调用 <c>base.OnDetached()</c> 保持扩展方式一致。
    /// </summary>
    public virtual void OnDetached()
    {
    }

    /// <summary>
    /// 默认仅根据数据、视图、配置相关事件标记重绘；子类需要额外处理时先调用基类实现。
    /// </summary>
    public virtual void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
    {
        // Every other event type leaves IsDirty unchanged.
        switch (type)
        {
            case ChartEventType.ChartDataChanged:
            case ChartEventType.ViewStateChanged:
            case ChartEventType.IndicatorConfigChanged:
                IsDirty = true;
                break;
        }
    }

    public virtual void OnDataChanged()
    {
        IsDirty = true;
    }

    /// <summary>
    /// 特殊指标的标题行。返回 null 表示该特殊指标没有标题行。
    /// </summary>
    public virtual System.Collections.Generic.IReadOnlyList<SpecialIndicatorTitleLine> GetTitleLines() => null;

    /// <summary>
    /// 返回该特殊指标在没有足够数据时应在标题层显示的提示文本；返回 null 表示不显示。
    /// </summary>
    public virtual string GetEmptyTitleText() => null;

    /// <summary>
    /// Each access indexes the theme brush dictionary again, so the brush is whatever that
    /// dictionary holds at that moment.
    /// </summary>
    protected static IBrush RiseBrush => GalvaRia.UI.Themes.Brushes["Brush.CandleRise"];
    protected static IBrush FallBrush => GalvaRia.UI.Themes.Brushes["Brush.CandleFall"];
    protected static IBrush FlatBrush => GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"];

    protected static BarDrawBatch CreateBarDrawBatch(DrawingContext dc)
    {
        return new BarDrawBatch(dc);
    }

    /// <summary>
    /// Absolute Y of the axis minimum, used as the base of bars that rise from the bottom of the
    /// axis; e.g. plot top 20 and PriceToY(MinPrice) 180 give 200.
    /// </summary>
    internal static double ResolvePositiveBarBaseY(IYAxisConverter yAxis, Rect plotArea)
    {
        return plotArea.Top + yAxis.PriceToY(yAxis.MinPrice);
    }

    protected static void DrawBar(BarDrawBatch batch, double x, double width, double topY, double baseY, IBrush brush)
    {
        batch.AddBar(x, width, topY, baseY, brush);
    }

    /// <summary>
    /// Single-bar overload: it makes a batch and disposes it straight away, so each call issues its
    /// own draw call; for many bars, one shared batch merges them.
    /// </summary>
    protected static void DrawBar(DrawingContext dc, double x, double width, double topY, double baseY, IBrush brush)
    {
        using (var batch = CreateBarDrawBatch(dc))
        {
            batch.AddBar(x, width, topY, baseY, brush);
        }
    }

    /// <summary>
    /// IndexToX is relative to the plot area, so the plot's left edge is added; e.g. Left 50 and
    /// IndexToX 12 give 62.
    /// </summary>
    protected static double IndexToPlotX(ChartRenderContext ctx, IChartViewContext viewContext, int index)
    {
        return ctx.PlotArea.Left + viewContext.IndexToX(index);
    }

    private static void AppendBarFigure(StreamGeometryContext context, double x, double top, double width, double bottom, bool filled)
    {
        // Same width threshold that AddBar uses to choose the fill or the stroke bucket, so filled
        // rectangles land in fill geometry and 1-pixel lines land in stroked geometry.
        if (width > 2.0)
        {
            var left = x;
            var right = x + width;
            context.BeginFigure(new Point(left, top), filled);
            context.LineTo(new Point(right, top), true);
            context.LineTo(new Point(right, bottom), true);
            context.LineTo(new Point(left, bottom), true);
            context.EndFigure(true);
            return;
        }

        // Narrow bars become a vertical line at the bar's center; e.g. x 10 and width 1.5 give a
        // line at 10.75.
        var centerX = x + width / 2;
        context.BeginFigure(new Point(centerX, top), false);
        context.LineTo(new Point(centerX, bottom), true);
        context.EndFigure(false);
    }

    protected static void DrawPolyline(DrawingContext dc, IReadOnlyList<Point> points, IPen pen)
    {
        // Fewer than two points draws nothing; otherwise one open figure is stroked with the pen
        // and not filled.
        if (points.Count < 2) return;
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            geometryContext.BeginFigure(points[0], false);
            for (var i = 1; i < points.Count; i++)
                geometryContext.LineTo(points[i], true);
            geometryContext.EndFigure(false);
        }
        // DrawingContext.DrawGeometry 参数顺序是 (brush, pen, geometry) — 不要传反了
        dc.DrawGeometry(null, pen, geometry);
    }

    // 特殊指标文本绘制使用的 FormattedText 辅助
    protected static FormattedText CreateText(
        string text,
        double fontSize,
        IBrush brush)
    {
        // Text uses the current culture, left-to-right flow and the theme font at normal style,
        // weight and stretch.
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                GalvaRia.UI.Themes.Fonts.JALSAVANJinRongTi,
                FontStyle.Normal,
                FontWeight.Normal,
                FontStretch.Normal),
            fontSize,
            brush);
    }

    protected void RaiseNotifyHost(ChartEventType type, ChartEventArgs args)
    {
        // Null-conditional, so raising with no subscribers does nothing.
        NotifyHost?.Invoke(this, type, args);
    }

    /// <summary>
    /// 按画刷合并柱体几何，释放时统一绘制。
    /// </summary>
    protected sealed class BarDrawBatch : IDisposable
    {
        private readonly DrawingContext _dc;
        private bool _disposed;
        /// <summary>
        /// Buckets are keyed by brush reference identity, so two distinct brush objects with the
        /// same color still get separate geometries and separate draw calls.
        /// </summary>
        private readonly Dictionary<IBrush, GeometryBucket> _fillBuckets = new Dictionary<IBrush, GeometryBucket>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<IBrush, GeometryBucket> _lineBuckets = new Dictionary<IBrush, GeometryBucket>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// One 1-pixel pen per stroke brush, built lazily at flush time and reused for that brush.
        /// </summary>
        private readonly Dictionary<IBrush, IPen> _linePens = new Dictionary<IBrush, IPen>(ReferenceEqualityComparer.Instance);

        public BarDrawBatch(DrawingContext dc)
        {
            _dc = dc;
        }

        public void AddBar(double x, double width, double topY, double baseY, IBrush brush)
        {
            // Width is clamped to at least 1 pixel. Top and bottom are sorted, so bars that extend
            // downward (topY below baseY) work too.
            var barWidth = Math.Max(1.0, width);
            var top = Math.Min(topY, baseY);
            var bottom = Math.Max(topY, baseY);
            // Height is forced to at least 1 pixel; e.g. topY 100.4 and baseY 100 give top 100 and
            // bottom 101, so zero-height bars stay visible.
            if (bottom - top < 1.0)
            {
                bottom = top + 1.0;
            }

            // Decided from the clamped width; a width of 2.0 or less goes to the stroked line
            // bucket.
            var filled = barWidth > 2.0;
            var bucket = GetOrCreateBucket(filled ? _fillBuckets : _lineBuckets, brush);
            AppendBarFigure(bucket.Context, x, top, barWidth, bottom, filled);
            // Marks the bucket non-empty so FlushBuckets draws it.
            bucket.HasFigure = true;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so nothing is drawn twice.
            if (_disposed)
            {
                return;
            }

            // Fills are drawn before strokes, so thin line bars paint over the rectangles.
            FlushBuckets(_fillBuckets, true);
            FlushBuckets(_lineBuckets, false);
            _disposed = true;
        }

        private static GeometryBucket GetOrCreateBucket(Dictionary<IBrush, GeometryBucket> buckets, IBrush brush)
        {
            if (!buckets.TryGetValue(brush, out var bucket))
            {
                bucket = new GeometryBucket();
                buckets[brush] = bucket;
            }
            return bucket;
        }

        private void FlushBuckets(Dictionary<IBrush, GeometryBucket> buckets, bool filled)
        {
            foreach (var (brush, bucket) in buckets)
            {
                // A StreamGeometry's content is finalized only when its context is disposed, so
                // every bucket, even an empty one, is closed before its geometry is used.
                bucket.Complete();
                if (!bucket.HasFigure)
                {
                    continue;
                }

                if (filled)
                {
                    _dc.DrawGeometry(brush, null, bucket.Geometry);
                }
                else
                {
                    _dc.DrawGeometry(null, GetOrCreateLinePen(brush), bucket.Geometry);
                }
            }
        }

        private IPen GetOrCreateLinePen(IBrush brush)
        {
            if (!_linePens.TryGetValue(brush, out var pen))
            {
                // Stroke for narrow bars: width 1.0, flat caps, miter joins, miter limit 10.
                pen = new Pen(brush, 1.0, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
                _linePens[brush] = pen;
            }
            return pen;
        }

        /// <summary>
        /// Holds one geometry per brush; its context stays open from construction until Complete,
        /// and Complete runs only once.
        /// </summary>
        private sealed class GeometryBucket
        {
            public GeometryBucket()
            {
                Geometry = new StreamGeometry();
                Context = Geometry.Open();
            }

            public StreamGeometry Geometry { get; }

            public StreamGeometryContext Context { get; }

            public bool HasFigure { get; set; }

            public bool IsCompleted { get; private set; }

            public void Complete()
            {
                if (IsCompleted)
                {
                    return;
                }

                Context.Dispose();
                IsCompleted = true;
            }
        }
    }
}
