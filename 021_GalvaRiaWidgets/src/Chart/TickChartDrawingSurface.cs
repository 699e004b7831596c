/*
 * Draws an intraday tick chart: a price polyline and an average-price line in a main plot,
 * optional volume bars in a lower plot, price labels on both sides, and a status label on the time
 * axis. SetViewport stores the visible points and a horizontal anchor, marks the cached state
 * dirty and requests a redraw. Render and the hit-test methods call EnsureRenderState, which
 * rebuilds the layout, price range and per-point screen coordinates only when the state is dirty
 * or the control size has changed. The coordinate conversion members read that cached state.
 * Render also calls the external RenderLayer callback in a fixed layer order.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 分时走势图图形表面。
/// 该控件只负责绘制当前视口内的分时价、均价线和成交量。
/// 视口、滚轴、缩放逻辑由<see cref="TickChartView"/>控制；量柱宽度为价格主图点间距的70%，
/// 因此会随点间距联动，且不超过点间距和最大量柱宽度。
/// </summary>
internal sealed class TickChartDrawingSurface : Control, ICustomHitTest
{
    /// <summary>
    /// Width reserved on each side for price labels. ResolveMainPlotWidth subtracts it twice, so a
    /// 400-pixel-wide control leaves a 280-pixel plot.
    /// </summary>
    private const double PriceAxisWidth = 60d;
    private const double TimeAxisHeight = 24d;
    private const double PanelSplitterHeight = 1d;
    /// <summary>
    /// Share of the height left after two title bars and the splitter that goes to the price plot.
    /// The volume plot gets the remainder.
    /// </summary>
    private const double MainPanelRatio = 0.72d;
    private const double MinimumPanelPlotHeight = 12d;
    private const double MaximumVolumeBarWidth = 8d;
    private const double VolumeBarWidthRatio = 0.7d;
    /// <summary>
    /// Render state is built only when the control is strictly wider and taller than these two
    /// values. Otherwise nothing is drawn and hit tests fail.
    /// </summary>
    private const double MinimumRenderWidth = 140d;
    private const double MinimumRenderHeight = 80d;

    private TickChartViewport _viewport = TickChartViewport.Empty;
    private TickChartRenderPoint[] _renderPoints = Array.Empty<TickChartRenderPoint>();
    /// <summary>
    /// These cached results come from the last successful TryBuildRenderState. EnsureRenderState
    /// resets them to NaN or defaults when a build fails.
    /// </summary>
    private TickChartLayout _lastLayout;
    private double _lastMinPrice = double.NaN;
    private double _lastMaxPrice = double.NaN;
    private double _lastMaxVolume = double.NaN;
    private int _lastYAxisSegmentCount = 1;
    private int _lastCoveredMinuteCount;
    /// <summary>
    /// Set by SetViewport and cleared by EnsureRenderState. A change in Bounds also forces a
    /// rebuild while this is false.
    /// </summary>
    private bool _isRenderStateDirty = true;
    private Size _renderStateSize;
    /// <summary>
    /// Fallback point spacing, used until SetViewport supplies a finite positive width.
    /// </summary>
    private double _pointUnitWidth = TickChartDisplayPolicy.GetPointUnitWidth(6);
    /// <summary>
    /// Absolute index drawn at _anchorX. Any point's x is _anchorX + (absoluteIndex -
    /// _anchorAbsoluteIndex) * _pointUnitWidth.
    /// </summary>
    private double _anchorAbsoluteIndex;
    private double _anchorX;

    public TickChartDrawingSurface()
    {
        // Clipping keeps price and volume geometry that lies left or right of the visible range
        // from painting outside the control. The theme token binding is given InvalidateVisual as
        // its callback so it can request a redraw.
        ClipToBounds = true;
        this.BindThemeTokens(InvalidateVisual);
    }

    /// <summary>
    /// Used only to format price axis labels. A null or bad security falls back to
    /// invariant-culture number text.
    /// </summary>
    public Security Security { get; set; } = Security.BadSecurity;

    /// <summary>
    /// Called up to four times per Render, with the main plot rectangle and, in order, the
    /// Background, Indicator, Drawing and Annotation layers.
    /// </summary>
    internal Action<DrawingContext, Rect, ChartRenderLayer>? RenderLayer { get; set; }

    internal static double ResolveMainPlotWidth(double controlWidth) => Math.Max(0d, controlWidth - (PriceAxisWidth * 2d));

    internal static TickChartLayout CreateLayout(Size controlSize,
        bool isVolumeIndicatorVisible = true)
    {
        // The time axis takes the bottom 24 pixels. The title height is clamped so a very short
        // control never gets a title taller than the space above the axis.
        double axisBottom = controlSize.Height - TimeAxisHeight;
        double titleHeight = Math.Min(ChartHelpers.TitleBarHeight, Math.Max(0d, axisBottom));
        double mainPlotWidth = Math.Max(1d, ResolveMainPlotWidth(controlSize.Width));
        Rect titleBar = new(0d, 0d, controlSize.Width, titleHeight);
        // Minimum height needed to split into two panels: two title bars, the splitter and one
        // time-axis height.
        double compactHeight = (titleHeight * 2d) + PanelSplitterHeight + TimeAxisHeight;
        // The single-panel fallback leaves all four volume rectangles at default (zero size).
        // Render, DrawGrid, DrawVolume and DrawAxes detect this through VolumePlot.Height > 0.
        if (!isVolumeIndicatorVisible || axisBottom < compactHeight)
        {
            Rect singleMainPlot = new(PriceAxisWidth, titleBar.Bottom,
                mainPlotWidth, Math.Max(1d, axisBottom - titleBar.Bottom));
            return new TickChartLayout(titleBar, singleMainPlot,
                new Rect(0d, singleMainPlot.Top, PriceAxisWidth, singleMainPlot.Height),
                new Rect(singleMainPlot.Right, singleMainPlot.Top, PriceAxisWidth, singleMainPlot.Height),
                default, default, default, default,
                new Rect(singleMainPlot.Left, axisBottom, singleMainPlot.Width, TimeAxisHeight));
        }

        // For a 400-pixel control, axisBottom is 376. With title height T, dividedHeight = 376 -
        // 2T - 1 and the main plot gets 72% of it, but never less than 12 pixels. The volume plot
        // takes whatever remains above axisBottom.
        double dividedHeight = axisBottom - (titleHeight * 2d) - PanelSplitterHeight;
        double mainPlotHeight = Math.Max(MinimumPanelPlotHeight, dividedHeight * MainPanelRatio);
        Rect mainPlot = new(PriceAxisWidth, titleBar.Bottom, mainPlotWidth, mainPlotHeight);
        // The volume title bar sits one splitter pixel below the main plot, and the volume plot
        // follows it.
        Rect volumeTitleBar = new(0d, mainPlot.Bottom + PanelSplitterHeight, controlSize.Width, titleHeight);
        Rect volumePlot = new(PriceAxisWidth, volumeTitleBar.Bottom, mainPlotWidth,
            Math.Max(MinimumPanelPlotHeight, axisBottom - volumeTitleBar.Bottom));
        return new TickChartLayout(titleBar, mainPlot,
            new Rect(0d, mainPlot.Top, PriceAxisWidth, mainPlot.Height),
            new Rect(mainPlot.Right, mainPlot.Top, PriceAxisWidth, mainPlot.Height),
            volumeTitleBar, volumePlot,
            new Rect(0d, volumePlot.Top, PriceAxisWidth, volumePlot.Height),
            new Rect(volumePlot.Right, volumePlot.Top, PriceAxisWidth, volumePlot.Height),
            new Rect(volumePlot.Left, axisBottom, volumePlot.Width, TimeAxisHeight));
    }

    /// <summary>
    /// 设置完整分时坐标系的视口锚点。
    /// 已加载数据使用稳定绝对索引保持视觉宽度，本表面只绘制每一格唯一宽度。
    /// </summary>
    public void SetViewport(TickChartViewport viewport,
        double pointUnitWidth,
        double anchorAbsoluteIndex,
        double anchorX)
    {
        // Only stores values. The layout and point coordinates are recomputed lazily on the next
        // Render or hit test, after _isRenderStateDirty is set below.
        _viewport = viewport;
        _pointUnitWidth = double.IsFinite(pointUnitWidth) && pointUnitWidth > 0.0
            ? pointUnitWidth
            : TickChartDisplayPolicy.GetPointUnitWidth(6);
        // A non-finite anchor falls back to the last visible absolute index, or to StartIndex when
        // the viewport is empty, so the Math.Max never yields an index before the start.
        _anchorAbsoluteIndex = double.IsFinite(anchorAbsoluteIndex)
            ? anchorAbsoluteIndex
            : Math.Max(viewport.StartIndex, viewport.EndExclusive - 1);
        _anchorX = double.IsFinite(anchorX) ? anchorX : 0d;
        _isRenderStateDirty = true;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Returns false when there are no points or the control is too small. In that case only
        // the base control is drawn.
        if (!EnsureRenderState())
        {
            return;
        }

        // Grid and the background layer go first so the price line, volume bars and later layers
        // paint over them.
        DrawGrid(context, _lastLayout, _lastYAxisSegmentCount);
        RenderLayer?.Invoke(context, _lastLayout.MainPlot, ChartRenderLayer.Background);
        // Points can be positioned outside the plot horizontally by the anchor, so the clip keeps
        // the polylines inside the plot.
        using (context.PushClip(_lastLayout.MainPlot))
        {
            DrawPriceAndAverage(context, _renderPoints);
        }

        if (_lastLayout.VolumePlot.Height > 0d)
        {
            using (context.PushClip(_lastLayout.VolumePlot))
            {
                DrawVolume(context, _lastLayout, _renderPoints);
            }
        }
        // Indicator and drawing layers follow the series. The axis labels come after them, and the
        // annotation layer last, so annotations sit on top.
        RenderLayer?.Invoke(context, _lastLayout.MainPlot, ChartRenderLayer.Indicator);
        RenderLayer?.Invoke(context, _lastLayout.MainPlot, ChartRenderLayer.Drawing);

        DrawAxes(context, _lastLayout, _lastMinPrice, _lastMaxPrice, _lastMaxVolume,
            _lastYAxisSegmentCount, _lastCoveredMinuteCount, _viewport.Points.Count);
        RenderLayer?.Invoke(context, _lastLayout.MainPlot, ChartRenderLayer.Annotation);
    }

    /// <summary>
    /// 将指定屏幕坐标解析为当前可见点。
    /// </summary>
    public bool TryHitTest(Avalonia.Point position, out TickChartHit hit)
    {
        hit = default;
        // Only positions inside the main price plot count. Pointer positions over the volume plot,
        // axes or titles return false.
        if (!EnsureRenderState() || position.X < _lastLayout.MainPlot.Left
            || position.X > _lastLayout.MainPlot.Right
            || position.Y < _lastLayout.MainPlot.Top
            || position.Y > _lastLayout.MainPlot.Bottom)
        {
            return false;
        }

        // XToIndex rounds to the nearest point and clamps the result, so any x inside the plot
        // maps to a valid array index.
        int visibleIndex = XToIndex(position.X);
        TickChartRenderPoint renderPoint = _renderPoints[visibleIndex];
        // The crosshair takes its x from the snapped point and its y from the pointer.
        hit = new TickChartHit(renderPoint.Point, visibleIndex,
            ResolveCrosshairPosition(position, renderPoint.PriceScreenPoint), _lastLayout);
        return true;
    }

    /// <summary>按已知视口下标获取收盘点命中，供键盘光标和测试复用同一渲染状态。</summary>
    internal bool TryGetHitByVisibleIndex(int visibleIndex, out TickChartHit hit)
    {
        hit = default;
        if (!EnsureRenderState() || visibleIndex < 0 || visibleIndex >= _renderPoints.Length)
        {
            return false;
        }

        TickChartRenderPoint renderPoint = _renderPoints[visibleIndex];
        // Unlike TryHitTest, the screen point here is the price point itself, so a keyboard cursor
        // sits on the line.
        hit = new TickChartHit(renderPoint.Point, visibleIndex,
            renderPoint.PriceScreenPoint, _lastLayout);
        return true;
    }

    /// <summary>
    /// Lazily rebuilds the cached state. It returns true only when at least one render point
    /// exists, so callers can index _renderPoints after a true result.
    /// </summary>
    private bool EnsureRenderState()
    {
        Size currentSize = Bounds.Size;
        if (!_isRenderStateDirty && currentSize == _renderStateSize)
        {
            return _renderPoints.Length > 0;
        }

        // The flag is cleared before the build. A failed build is therefore not retried until
        // SetViewport is called again or the size changes.
        _isRenderStateDirty = false;
        _renderStateSize = currentSize;
        if (!TryBuildRenderState(out TickChartLayout layout,
                out TickChartRenderPoint[] renderPoints,
                out double minPrice,
                out double maxPrice,
                out double maxVolume,
                out int yAxisSegmentCount,
                out int coveredMinuteCount))
        {
            // Clearing every cached value lets PriceToY, YToPrice and the other conversions fall
            // back to their empty-case results instead of using stale coordinates.
            _renderPoints = Array.Empty<TickChartRenderPoint>();
            _lastLayout = default;
            _lastMinPrice = double.NaN;
            _lastMaxPrice = double.NaN;
            _lastMaxVolume = double.NaN;
            _lastYAxisSegmentCount = 1;
            _lastCoveredMinuteCount = 0;
            return false;
        }

        _lastLayout = layout;
        _lastMinPrice = minPrice;
        _lastMaxPrice = maxPrice;
        _lastMaxVolume = maxVolume;
        _lastYAxisSegmentCount = yAxisSegmentCount;
        _lastCoveredMinuteCount = coveredMinuteCount;
        _renderPoints = renderPoints;
        return true;
    }

    /// <summary>
    /// 根据当前视口和控件尺寸计算布局、价格范围、成交量上限以及每个点的屏幕坐标。
    /// </summary>
    private bool TryBuildRenderState(out TickChartLayout layout,
        out TickChartRenderPoint[] renderPoints,
        out double minPrice,
        out double maxPrice,
        out double maxVolume,
        out int yAxisSegmentCount,
        out int coveredMinuteCount)
    {
        layout = default;
        renderPoints = Array.Empty<TickChartRenderPoint>();
        minPrice = double.NaN;
        maxPrice = double.NaN;
        maxVolume = double.NaN;
        yAxisSegmentCount = 1;
        coveredMinuteCount = 0;
        if (_viewport.Points.Count == 0
            || Bounds.Width <= MinimumRenderWidth
            || Bounds.Height <= MinimumRenderHeight)
        {
            return false;
        }

        // The volume panel is requested here whenever possible. CreateLayout still drops it when
        // the control is too short.
        layout = CreateLayout(Bounds.Size, true);
        Rect mainPlot = layout.MainPlot;
        IReadOnlyList<TickChartPoint> points = _viewport.Points;
        coveredMinuteCount = _viewport.CoveredMinuteCount;
        minPrice = double.PositiveInfinity;
        maxPrice = double.NegativeInfinity;
        maxVolume = 0d;
        HashSet<double> distinctPrices = new();
        foreach (TickChartPoint point in points)
        {
            // The price range covers both the traded price and any finite average price, so
            // neither line leaves the plot vertically. Price itself is not checked for finiteness
            // here.
            minPrice = Math.Min(minPrice, point.Price);
            maxPrice = Math.Max(maxPrice, point.Price);
            if (double.IsFinite(point.AveragePrice))
            {
                minPrice = Math.Min(minPrice, point.AveragePrice);
                maxPrice = Math.Max(maxPrice, point.AveragePrice);
            }

            if (double.IsFinite(point.Volume))
            {
                maxVolume = Math.Max(maxVolume, point.Volume);
            }

            // Distinct prices only decide how many grid rows to draw: up to 2 gives 1 segment, 3
            // gives 2, and 4 or more give 3.
            distinctPrices.Add(point.Price);
        }

        yAxisSegmentCount = distinctPrices.Count switch
        {
            <= 2 => 1,
            3 => 2,
            _ => 3,
        };

        // A flat series would give a zero range. Padding is the larger of 1 and 0.1% of the price:
        // a price of 10 becomes 9..11, and 5000 becomes 4995..5005.
        if (maxPrice - minPrice <= double.Epsilon)
        {
            double padding = Math.Max(1d, Math.Abs(maxPrice) * 0.001d);
            minPrice -= padding;
            maxPrice += padding;
        }

        double priceRange = Math.Max(double.Epsilon, maxPrice - minPrice);
        renderPoints = new TickChartRenderPoint[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            TickChartPoint point = points[i];
            double absoluteIndex = _viewport.StartIndex + i;
            // With _anchorX 500, anchor index 240, spacing 2 and StartIndex 200, the first point
            // lands at 500 + (200 - 240) * 2 = 420.
            double x = _anchorX + ((absoluteIndex - _anchorAbsoluteIndex) * _pointUnitWidth);
            // The y axis is inverted. With min 9, max 11 and a plot whose bottom is at 300 and
            // height is 200, a price of 10 maps to 300 - 0.5 * 200 = 200.
            double priceY = mainPlot.Bottom - ((point.Price - minPrice) / priceRange * mainPlot.Height);
            double averageY = double.IsFinite(point.AveragePrice)
                ? mainPlot.Bottom - ((point.AveragePrice - minPrice) / priceRange * mainPlot.Height)
                : double.NaN;
            // A missing volume panel, a non-finite volume or an all-zero maximum puts the bar top
            // on the panel bottom, giving a zero-height bar.
            double volumeTopY = double.IsFinite(point.Volume) && layout.VolumePlot.Height > 0d && maxVolume > 0d
                ? layout.VolumePlot.Bottom - (point.Volume / maxVolume * layout.VolumePlot.Height)
                : layout.VolumePlot.Bottom;
            renderPoints[i] = new TickChartRenderPoint(point, new Point(x, priceY), averageY, volumeTopY);
        }

        return true;
    }

    /// <summary>
    /// The whole rectangle reports a hit, so pointer events reach the control even over undrawn
    /// areas.
    /// </summary>
    bool ICustomHitTest.HitTest(Point point) => new Rect(Bounds.Size).Contains(point);

    /// <summary>
    /// 十字光标为水平线加垂直线。
    /// 横线跟随鼠标真实Y坐标，竖线强制吸附到当前时间对应的价格主图点，以便与分时价对齐。
    /// </summary>
    internal static Point ResolveCrosshairPosition(Point pointerPosition, Point tickScreenPoint)
        => new(tickScreenPoint.X, pointerPosition.Y);

    /// <summary>
    /// These properties read the cached layout. They return default rectangles until a render state
    /// has been built successfully.
    /// </summary>
    internal int RenderPointCount => _renderPoints.Length;

    /// <summary>当前视口的像素点间隔，供图表容器驱动时间轴过渡。</summary>
    internal double PointUnitWidth => _pointUnitWidth;

    internal Rect MainPlotArea => _lastLayout.MainPlot;

    internal Rect RightPriceAxisArea => _lastLayout.RightPriceAxis;

    internal Rect VolumePlotArea => _lastLayout.VolumePlot;

    internal Rect RightVolumeAxisArea => _lastLayout.RightVolumeAxis;

    /// <summary>独立时间轴区域。</summary>
    internal Rect TimeAxisArea => _lastLayout.TimeAxis;

    internal double PriceToY(double price)
    {
        // Uses the same linear mapping as TryBuildRenderState. Invalid input or a degenerate range
        // maps to the plot bottom.
        double range = _lastMaxPrice - _lastMinPrice;
        if (!double.IsFinite(price) || !double.IsFinite(range) || range <= double.Epsilon)
        {
            return _lastLayout.MainPlot.Bottom;
        }

        return _lastLayout.MainPlot.Bottom - ((price - _lastMinPrice) / range * _lastLayout.MainPlot.Height);
    }

    internal double YToPrice(double y)
    {
        double range = _lastMaxPrice - _lastMinPrice;
        if (!double.IsFinite(range) || range <= double.Epsilon || _lastLayout.MainPlot.Height <= 0d)
        {
            return double.NaN;
        }

        // The ratio is clamped, so y above the plot returns the maximum price and y below it
        // returns the minimum. For example, with range 9..11 and plot bottom 300, height 200, y =
        // 250 gives 9 + 0.25 * 2 = 9.5.
        double ratio = Math.Clamp((_lastLayout.MainPlot.Bottom - y) / _lastLayout.MainPlot.Height, 0d, 1d);
        return _lastMinPrice + (ratio * range);
    }

    internal double IndexToX(int index)
    {
        if (_renderPoints.Length == 0)
        {
            return _lastLayout.MainPlot.Left;
        }

        // Out-of-range indices clamp to the first or last visible point instead of extrapolating.
        return _renderPoints[Math.Clamp(index, 0, _renderPoints.Length - 1)].PriceScreenPoint.X;
    }

    internal int XToIndex(double x)
    {
        if (_renderPoints.Length <= 1 || _pointUnitWidth <= 0.0)
        {
            return 0;
        }

        // Measures from the first point rather than from the anchor. With firstX 420 and spacing
        // 2, x = 425 gives 2.5, which rounds away from zero to 3 before clamping.
        double firstX = _renderPoints[0].PriceScreenPoint.X;
        double estimatedIndex = (x - firstX) / _pointUnitWidth;
        return Math.Clamp((int)Math.Round(estimatedIndex, MidpointRounding.AwayFromZero),
            0, _renderPoints.Length - 1);
    }

    /// <summary>
    /// 将图表容器传入的连续X坐标映射回完整分时坐标系的绝对索引，结果夹紧在当前视口内。
    /// </summary>
    internal double XToAbsoluteIndex(double x)
    {
        // Unlike XToIndex, the result is a continuous, unrounded absolute index.
        if (_viewport.Points.Count == 0 || _pointUnitWidth <= 0.0)
        {
            return _viewport.StartIndex;
        }

        // Recomputes the start x from the anchor so the result does not depend on the cached
        // render points. With start 200, anchor index 240, _anchorX 500 and spacing 2, x = 431
        // gives 200 + 11 / 2 = 205.5.
        double visibleStartX = _anchorX + (_viewport.StartIndex - _anchorAbsoluteIndex) * _pointUnitWidth;
        double absoluteIndex = _viewport.StartIndex + ((x - visibleStartX) / _pointUnitWidth);
        return Math.Clamp(absoluteIndex, _viewport.StartIndex,
            Math.Max(_viewport.StartIndex, _viewport.EndExclusive - 1));
    }

    internal double TimeToX(DateTime time)
    {
        if (_renderPoints.Length == 0)
        {
            return _lastLayout.MainPlot.Left;
        }

        int bestIndex = 0;
        long bestDelta = long.MaxValue;
        // A linear scan that does not assume sorted times. On equal distances the strict
        // comparison keeps the earlier point.
        for (int i = 0; i < _renderPoints.Length; i++)
        {
            long delta = Math.Abs((_renderPoints[i].Point.Time - time).Ticks);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                bestIndex = i;
            }
        }

        return _renderPoints[bestIndex].PriceScreenPoint.X;
    }

    internal DateTime XToTime(double x)
    {
        if (_renderPoints.Length == 0)
        {
            return default;
        }

        // Snaps to the nearest visible point through XToIndex, so any x inside the plot returns
        // that point's time.
        return _renderPoints[XToIndex(x)].Point.Time;
    }

    internal bool ContainsDisplayTime(DateTime time)
    {
        // Compares only against the first and last visible points, so the result is correct only
        // when the points are ordered by time.
        return _renderPoints.Length > 0
            && time >= _renderPoints[0].Point.Time
            && time <= _renderPoints[^1].Point.Time;
    }

    private static void DrawGrid(DrawingContext context, TickChartLayout layout, int yAxisSegmentCount)
    {
        // The grid is built as one geometry and drawn with a single call.
        Pen gridPen = new(Themes.Brushes["Brush.Divider08"], 1d);
        StreamGeometry gridGeometry = new();
        using (StreamGeometryContext geometryContext = gridGeometry.Open())
        {
            // Draws yAxisSegmentCount + 1 evenly spaced lines. Three segments give lines at 0,
            // 1/3, 2/3 and 1 of the height, matching the price labels in DrawAxes.
            for (int row = 0; row <= yAxisSegmentCount; row++)
            {
                double y = layout.MainPlot.Top + (layout.MainPlot.Height * row / yAxisSegmentCount);
                geometryContext.BeginFigure(new Point(layout.MainPlot.Left, y), false);
                geometryContext.LineTo(new Point(layout.MainPlot.Right, y));
                geometryContext.EndFigure(false);
            }

            // Only the left and right borders of the price plot are added here, because its top
            // and bottom come from the first and last grid rows.
            geometryContext.BeginFigure(layout.MainPlot.TopLeft, false);
            geometryContext.LineTo(layout.MainPlot.BottomLeft);
            geometryContext.EndFigure(false);
            geometryContext.BeginFigure(layout.MainPlot.TopRight, false);
            geometryContext.LineTo(layout.MainPlot.BottomRight);
            geometryContext.EndFigure(false);
            // The volume plot gets left, right and bottom borders. Its top border is left out.
            if (layout.VolumePlot.Height > 0d)
            {
                geometryContext.BeginFigure(layout.VolumePlot.TopLeft, false);
                geometryContext.LineTo(layout.VolumePlot.BottomLeft);
                geometryContext.EndFigure(false);
                geometryContext.BeginFigure(layout.VolumePlot.TopRight, false);
                geometryContext.LineTo(layout.VolumePlot.BottomRight);
                geometryContext.EndFigure(false);
                geometryContext.BeginFigure(layout.VolumePlot.BottomLeft, false);
                geometryContext.LineTo(layout.VolumePlot.BottomRight);
                geometryContext.EndFigure(false);
            }
        }
        context.DrawGeometry(null, gridPen, gridGeometry);
    }

    private static void DrawPriceAndAverage(DrawingContext context, IReadOnlyList<TickChartRenderPoint> points)
    {
        StreamGeometry pricePath = new();
        StreamGeometry averagePath = new();
        using (StreamGeometryContext priceContext = pricePath.Open())
        using (StreamGeometryContext averageContext = averagePath.Open())
        {
            bool averageFigureOpen = false;
            for (int i = 0; i < points.Count; i++)
            {
                TickChartRenderPoint point = points[i];
                if (i == 0)
                {
                    // The price path is one continuous figure across every point.
                    priceContext.BeginFigure(point.PriceScreenPoint, false);
                }
                else
                {
                    priceContext.LineTo(point.PriceScreenPoint);
                }

                // The average line breaks into separate figures across NaN averages, so no segment
                // bridges a gap. Finite, NaN, finite produces two one-point figures and no visible
                // segment.
                if (double.IsFinite(point.AverageY))
                {
                    Point averagePoint = new(point.PriceScreenPoint.X, point.AverageY);
                    if (!averageFigureOpen)
                    {
                        averageContext.BeginFigure(averagePoint, false);
                        averageFigureOpen = true;
                    }
                    else
                    {
                        averageContext.LineTo(averagePoint);
                    }
                }
                else if (averageFigureOpen)
                {
                    averageContext.EndFigure(false);
                    averageFigureOpen = false;
                }
            }

            if (averageFigureOpen)
            {
                averageContext.EndFigure(false);
            }
        }

        context.DrawGeometry(null, new Pen(Themes.Brushes["Brush.DataTrendLine"], 1d), pricePath);
        context.DrawGeometry(null, new Pen(Themes.Brushes["Brush.DataAveLine"], 1d), averagePath);
    }

    private void DrawVolume(DrawingContext context, TickChartLayout layout, IReadOnlyList<TickChartRenderPoint> points)
    {
        if (layout.VolumePlot.Height <= 0d || points.Count == 0)
        {
            return;
        }

        // Bar width follows the point spacing, so zooming rescales the bars with the price line.
        double actualWidth = ResolveVolumeBarWidth(_pointUnitWidth);
        // Bars are grouped by direction brush key so that each colour is filled with one geometry
        // and one draw call.
        Dictionary<string, StreamGeometry> geometries = new(StringComparer.Ordinal);
        Dictionary<string, StreamGeometryContext> contexts = new(StringComparer.Ordinal);
        try
        {
            foreach (TickChartRenderPoint point in points)
            {
                // Zero, negative and non-finite volumes produce no bar.
                if (!double.IsFinite(point.Point.Volume) || point.Point.Volume <= 0.0)
                {
                    continue;
                }

                double left = point.PriceScreenPoint.X - (actualWidth / 2d);
                double right = left + actualWidth;
                // Bars entirely left or right of the volume plot are skipped. Partly visible ones
                // are trimmed by the clip set in Render.
                if (right <= layout.VolumePlot.Left || left >= layout.VolumePlot.Right)
                {
                    continue;
                }

                string directionBrushKey = point.Point.DirectionBrushKey;
                if (!contexts.TryGetValue(directionBrushKey, out StreamGeometryContext? geometryContext))
                {
                    StreamGeometry geometry = new();
                    geometries.Add(directionBrushKey, geometry);
                    geometryContext = geometry.Open();
                    contexts.Add(directionBrushKey, geometryContext);
                }
                // The clamp keeps a bar top inside the plot even if the cached y falls outside it.
                double volumeTop = Math.Clamp(point.VolumeTopY, layout.VolumePlot.Top, layout.VolumePlot.Bottom);
                geometryContext.BeginFigure(new Point(left, volumeTop), true);
                geometryContext.LineTo(new Point(right, volumeTop));
                geometryContext.LineTo(new Point(right, layout.VolumePlot.Bottom));
                geometryContext.LineTo(new Point(left, layout.VolumePlot.Bottom));
                geometryContext.EndFigure(true);
            }
        }
        finally
        {
            // The geometry contexts are closed in finally so each geometry is completed before the
            // drawing loop below uses it, even if building a bar throws.
            foreach (StreamGeometryContext geometryContext in contexts.Values)
            {
                geometryContext.Dispose();
            }
        }

        foreach ((string directionBrushKey, StreamGeometry geometry) in geometries)
        {
            context.DrawGeometry(Themes.Brushes[directionBrushKey], null, geometry);
        }
    }

    /// <summary>
    /// The bar is 70% of the point spacing, capped at the spacing and at 8 pixels, and never under
    /// 0.5. A spacing of 10 gives 7, a spacing of 20 gives 14 capped to 8, and a spacing of 0.5
    /// gives 0.35 raised to 0.5.
    /// </summary>
    internal static double ResolveVolumeBarWidth(double pointUnitWidth)
    {
        if (!double.IsFinite(pointUnitWidth) || pointUnitWidth <= 0.0)
        {
            return 0.5d;
        }

        double minimumWidth = Math.Max(0.5d, Math.Min(pointUnitWidth, MaximumVolumeBarWidth));
        return Math.Clamp(pointUnitWidth * VolumeBarWidthRatio, 0.5d, minimumWidth);
    }

    private void DrawAxes(DrawingContext context,
        TickChartLayout layout,
        double minPrice,
        double maxPrice,
        double maxVolume,
        int yAxisSegmentCount,
        int coveredMinuteCount,
        int visiblePointCount)
    {
        IBrush axisBrush = Themes.Brushes["Brush.TextTertiary"];
        double fontSize = Themes.Fonts[FontKeys.Smallest];
        Typeface typeface = new(Themes.Fonts.DefaultFontFamily);
        // Labels run from the maximum price at the top row down to the minimum at the bottom,
        // using the same row count as the grid.
        for (int row = 0; row <= yAxisSegmentCount; row++)
        {
            double ratio = (double)row / yAxisSegmentCount;
            double value = maxPrice - ((maxPrice - minPrice) * ratio);
            FormattedText label = FormattedTextHelpers.MakeFormattedText(
                Model.Security.IsNullOrBad(Security) ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : Business.CodeDecimal.CodeDecimalHelper.FormatDisplayPrice(Security, value),
                axisBrush, fontSize, typeface);
            // Each label is centred on its grid line, then clamped so the top and bottom labels
            // stay inside the plot.
            double centerY = Math.Clamp(layout.MainPlot.Top + layout.MainPlot.Height * ratio - label.Height / 2d,
                layout.MainPlot.Top, Math.Max(layout.MainPlot.Top, layout.MainPlot.Bottom - label.Height));
            // The left label is right-aligned 4 pixels inside the left axis, but never starts
            // before x = 2. The right label starts 4 pixels into the right axis.
            context.DrawText(label, new Point(Math.Max(2d, layout.LeftPriceAxis.Right - label.Width - 4d), centerY));
            context.DrawText(label, new Point(layout.RightPriceAxis.Left + 4d, centerY));
        }

        if (layout.VolumePlot.Height > 0d)
        {
            // The volume panel shows only its maximum, at the panel top. A NaN or negative maximum
            // is shown as 0.
            FormattedText volume = FormattedTextHelpers.MakeFormattedText(
                AxisRenderer.FormatIndicator(Math.Max(0d, maxVolume), -1), axisBrush, fontSize, typeface);
            context.DrawText(volume, new Point(Math.Max(2d, layout.LeftVolumeAxis.Right - volume.Width - 4d), layout.VolumePlot.Top));
            context.DrawText(volume, new Point(layout.RightVolumeAxis.Left + 4d, layout.VolumePlot.Top));
        }

        FormattedText coverage = FormattedTextHelpers.MakeFormattedText(
            FormatViewportStatus(coveredMinuteCount, visiblePointCount), axisBrush, fontSize, typeface);
        // The viewport status text is vertically centred at the left of the time axis.
        context.DrawText(coverage, new Point(layout.TimeAxis.Left + 4d,
            layout.TimeAxis.Top + (layout.TimeAxis.Height - coverage.Height) / 2d));
    }

    /// <summary>
    /// 时间轴左侧显示视口内已加载的真实分钟数和可见成交笔数。
    /// </summary>
    internal static string FormatViewportStatus(int coveredMinuteCount, int visiblePointCount)
        => $"{Math.Max(0, coveredMinuteCount)}分钟 · {Math.Max(0, visiblePointCount)}笔";
}

/// <summary>
/// Layout is a copy of the layout used to compute the hit. ScreenPoint is the crosshair position
/// for pointer hits and the price point for index hits.
/// </summary>
internal readonly record struct TickChartHit(TickChartPoint Point, int VisibleIndex,
    Avalonia.Point ScreenPoint, TickChartLayout Layout);
