/*
 * Abstract base for special-indicator plugins: it supplies the plugin members the host sets and
 * reads, a dirty flag and drawing helpers, while derived classes give the id, name, main-or-sub
 * flag, Y range and rendering. IsMainIndicator drives both PluginType and RenderScope, so a plugin
 * is either a main indicator on the main panel or a sub indicator bound to the sub-panel numbered
 * by AssignedSubChartIndex. BarDrawBatch groups bars by brush into one geometry per brush and only
 * draws them when disposed, so a batch must be disposed while its DrawingContext is still usable.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators;

/// <summary>
/// 特殊指标插件抽象基类。
/// </summary>
public abstract class SpecialIndicatorPluginBase : ISpecialIndicatorPlugin, IPanelBoundPlugin
{
    public abstract string IndicatorId { get; }
    public abstract string IndicatorName { get; }

    // --- IChartPlugin constants ---
    public ChartPluginType PluginType => IsMainIndicator ? ChartPluginType.MainIndicator : ChartPluginType.ViceIndicator;
    public IChartDataProvider? DataProvider { get; set; }
    public IChartViewContext? ViewContext { get; set; }
    public IOverlayUIContainer? OverlayUIContainer { get; set; }
    public virtual IReadOnlyList<ChartEventType> NeededEvents { get; } = [ChartEventType.DataLoaded, ChartEventType.ViewPortChanged, ChartEventType.ReplotAll];
    public event ChartNotifyHostHandler? NotifyHost;
    public ChartRenderLayer RenderLayer => ChartRenderLayer.Indicator;
    public ChartRenderScope RenderScope => IsMainIndicator ? ChartRenderScope.MainPanel : ChartRenderScope.SpecificSubPanel;

    public int AssignedSubChartIndex { get; set; }
    /// <summary>
    /// The panel binding reported to the host is the same value as AssignedSubChartIndex.
    /// </summary>
    int IPanelBoundPlugin.TargetSubIndex => AssignedSubChartIndex;

    /// <summary>
    /// This class only ever sets the flag to true, from ReceiveHostEvent and OnDataChanged.
    /// </summary>
    protected bool IsDirty { get; set; }

    public virtual void OnAttached() { }
    public virtual void OnDetached() { }

    public virtual void ReceiveHostEvent(ChartEventType type, ChartEventArgs? args)
    {
        // Other event types leave the flag as it is, even if a derived class adds them to
        // NeededEvents without overriding this method.
        if (type is ChartEventType.DataLoaded or ChartEventType.ViewPortChanged
            or ChartEventType.ReplotAll)
        {
            IsDirty = true;
        }
    }

    public virtual void OnDataChanged() => IsDirty = true;

    // --- Abstract members ---
    public abstract bool IsMainIndicator { get; }
    public abstract void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max);
    public abstract void Render(DrawingContext dc, ChartRenderContext ctx);

    /// <summary>获取标题行，默认返回 null。</summary>
    public virtual IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines() => null;

    /// <summary>空值时标题显示文本。</summary>
    public virtual string? GetEmptyTitleText() => null;

    // --- Protected drawing helpers ---
    protected static IBrush RiseBrush => Themes.Brushes["Brush.CandleRise"];
    protected static IBrush FallBrush => Themes.Brushes["Brush.CandleFall"];
    protected static IBrush FlatBrush => Themes.Brushes["Brush.TextPrimary"];

    protected static BarDrawBatch CreateBarDrawBatch(DrawingContext dc) => new(dc);

    /// <summary>
    /// 返回正值柱底部（Y 轴最小价位）在绘图区中的 Y 坐标。
    /// </summary>
    internal static double ResolvePositiveBarBaseY(IYAxisConverter yAxis, Rect plotArea)
        => plotArea.Top + yAxis.PriceToY(yAxis.MinPrice);

    /// <summary>
    /// 绘制正值柱段，最小宽度为 1px。
    /// </summary>
    protected static void DrawBar(BarDrawBatch batch, double x, double width, double topY, double baseY, IBrush brush)
    {
        // Only queues the bar; nothing is drawn until the batch is disposed.
        batch.AddBar(x, width, topY, baseY, brush);
    }

    protected static void DrawBar(DrawingContext dc, double x, double width, double topY, double baseY, IBrush brush)
    {
        // A single-use batch: disposing at the end of the method draws this one bar at once, with
        // its own geometry.
        using var batch = CreateBarDrawBatch(dc);
        batch.AddBar(x, width, topY, baseY, brush);
    }

    protected static double IndexToPlotX(ChartRenderContext ctx, IChartViewContext viewContext, int index)
    {
        // IndexToX gives an X relative to the plot area, so the plot's left edge is added to get a
        // drawing-surface X.
        return ctx.PlotArea.Left + viewContext.IndexToX(index);
    }

    /// <summary>
    /// Bars wider than 2 become closed rectangles; narrower ones become an open vertical line
    /// through the centre, drawn later with a 1px pen. For x=10, width=2 the line runs at x=11.
    /// </summary>
    private static void AppendBarFigure(StreamGeometryContext context, double x, double top, double width, double bottom, bool filled)
    {
        if (width > 2)
        {
            context.BeginFigure(new Point(x, top), filled);
            context.LineTo(new Point(x + width, top));
            context.LineTo(new Point(x + width, bottom));
            context.LineTo(new Point(x, bottom));
            context.EndFigure(isClosed: true);
            return;
        }

        var centerX = x + width / 2.0;
        context.BeginFigure(new Point(centerX, top), false);
        context.LineTo(new Point(centerX, bottom));
        context.EndFigure(isClosed: false);
    }

    /// <summary>
    /// 绘制折线。
    /// </summary>
    protected static void DrawPolyline(DrawingContext dc, IReadOnlyList<Point> points, IPen pen)
    {
        // An empty list or a single point draws nothing.
        if (points.Count < 2) return;

        var geo = new StreamGeometry();
        using (var sgc = geo.Open())
        {
            sgc.BeginFigure(points[0], false);
            for (var i = 1; i < points.Count; i++)
                sgc.LineTo(points[i]);
            sgc.EndFigure(false);
        }
        // A null brush means only the open outline is stroked, with no fill.
        dc.DrawGeometry(null, pen, geo);
    }

    /// <summary>
    /// 创建用于绘制的文字。
    /// </summary>
    protected static FormattedText CreateText(string text, double fontSize, IBrush brush)
    {
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(Themes.Fonts.JALSAVANJinRongTi), fontSize, brush);
    }

    // --- Helper ---
    protected void RaiseNotifyHost(ChartEventType type, ChartEventArgs args) => NotifyHost?.Invoke(this, type, args);

    /// <summary>
    /// Collects bars per brush so many bars of one colour cost one DrawGeometry call. If it is
    /// never disposed, the geometry contexts stay open and nothing is drawn.
    /// </summary>
    protected sealed class BarDrawBatch : IDisposable
    {
        private readonly DrawingContext _dc;
        /// <summary>
        /// Brushes are keyed by reference, so two distinct brush objects with the same colour get
        /// separate buckets.
        /// </summary>
        private readonly Dictionary<IBrush, GeometryBucket> _fillBuckets = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<IBrush, GeometryBucket> _lineBuckets = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<IBrush, IPen> _linePens = new(ReferenceEqualityComparer.Instance);
        private bool _disposed;

        public BarDrawBatch(DrawingContext dc)
        {
            _dc = dc;
        }

        public void AddBar(double x, double width, double topY, double baseY, IBrush brush)
        {
            // Example: width=0.4, topY=100.3, baseY=100 gives safeWidth=1, top=100, bottom=101
            // after the 1px height floor, and since 1 is not above 2 it goes to the line bucket.
            var safeWidth = Math.Max(1, width);
            // Taking min and max makes the order of topY and baseY irrelevant, so bars that extend
            // below the base draw as well.
            var top = Math.Min(topY, baseY);
            var bottom = Math.Max(topY, baseY);
            if (bottom - top < 1)
                bottom = top + 1;

            var filled = safeWidth > 2;
            // The same brush can own both a fill bucket and a line bucket, because filled bars are
            // painted with the brush and thin bars are stroked with a pen.
            var bucket = GetOrCreateBucket(filled ? _fillBuckets : _lineBuckets, brush);
            AppendBarFigure(bucket.Context, x, top, safeWidth, bottom, filled);
            bucket.HasFigure = true;
        }

        public void Dispose()
        {
            // A second Dispose is a no-op, so the geometry is not drawn twice.
            if (_disposed)
                return;

            // Fills are drawn before lines, so thin bars paint over filled ones where they
            // overlap.
            FlushBuckets(_fillBuckets, filled: true);
            FlushBuckets(_lineBuckets, filled: false);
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
                // Complete runs before the HasFigure check, so every opened context is closed,
                // even for a bucket that ends up without a figure.
                bucket.Complete();
                if (!bucket.HasFigure)
                    continue;

                if (filled)
                {
                    // Filled bars get the brush as fill and no outline pen.
                    _dc.DrawGeometry(brush, null, bucket.Geometry);
                    continue;
                }

                _dc.DrawGeometry(null, GetOrCreateLinePen(brush), bucket.Geometry);
            }
        }

        /// <summary>
        /// 为细柱几何体复用 Pen（同一批次内同一 Brush 只创建一个 Pen）。
        /// </summary>
        private IPen GetOrCreateLinePen(IBrush brush)
        {
            if (!_linePens.TryGetValue(brush, out var pen))
            {
                // Thin bars are stroked 1px wide whatever their nominal width.
                pen = new Pen(brush, 1);
                _linePens[brush] = pen;
            }

            return pen;
        }

        /// <summary>
        /// The geometry context is opened in the constructor and stays open until Complete, so
        /// figures can be appended across many AddBar calls.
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
                    return;

                // Disposing the context finishes the geometry; it must happen before the geometry
                // is drawn.
                Context.Dispose();
                IsCompleted = true;
            }
        }
    }
}
