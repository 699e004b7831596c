using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Interface.Cbas;
using GalvaRia.Interface.Chart;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using Avalonia.Input.GestureRecognizers;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Model;
using GalvaRia.Widgets.Chart.Controls.Menus;
using Avalonia.Threading;
using Avalonia.Media.TextFormatting;

namespace GalvaRia.Widgets.Chart;

public class CandleDrawingControl : ChartDrawingControlBase, ICrosshairOverlayHost
{
    /// <summary>
    /// Horizontal room added to the widest measured price label when sizing the main axis column: a
    /// label 52 wide needs a 60-pixel column unless the default width is already larger.
    /// </summary>
    private const double PriceAxisLabelHorizontalPadding = 8;
    /// <summary>
    /// Gap between a main-axis label and the column edge it is aligned to; it is also used to pull
    /// a label back inside the column when it would overflow.
    /// </summary>
    private const double MainAxisLabelMargin = 4;
    /// <summary>
    /// Minimum vertical pixel gap between main price grid lines. It is also the divisor in
    /// GetAdaptiveMainYAxisTotalLabelCount and the spacing passed for sub-chart horizontal grids.
    /// </summary>
    private const double MainYAxisMinimumLabelSpacing = 10;
    /// <summary>
    /// Bounds for the adaptive main-axis label count: GetAdaptiveMainYAxisTotalLabelCount clamps
    /// floor(height / 10) + 1 into 3..9.
    /// </summary>
    private const int MainYAxisMinimumTotalLabels = 3;
    private const int MainYAxisMaximumTotalLabels = 9;
    /// <summary>
    /// Limits the extra layout passes UpdateDecorationLayout runs after widening the axis columns.
    /// Each pass narrows the plot, changes the visible count and can change the labels again.
    /// </summary>
    private const int MaxAxisWidthAdjustmentPasses = 2;
    /// <summary>
    /// Cap on cached main-axis TextLayouts. Reaching it disposes and clears the whole cache rather
    /// than evicting single entries.
    /// </summary>
    private const int MaxMainAxisLabelLayouts = 128;
    /// <summary>
    /// Candles kept between the keyboard crosshair and the left and right plot edges when
    /// EnsureVisible scrolls for arrow-key moves.
    /// </summary>
    private const int KeyboardCrosshairLeftPadding = 2;
    private const int KeyboardCrosshairRightPadding = 3;
    /// <summary>
    /// A left press becomes a pan only after the pointer moves more than 5 pixels horizontally or 2
    /// vertically from the press point. Smaller moves still count as a click, which toggles the
    /// crosshair on release.
    /// </summary>
    private const double DragStartThresholdX = 5;
    private const double DragStartThresholdY = 2;

    /// <summary>
    /// Target zoom level of a wheel zoom that is waiting for the next animation frame. Non-null
    /// means a frame callback is already queued, so further wheel events only replace the target
    /// and the focus point.
    /// </summary>
    private double? _pendingWheelZoom;
    private Point _pendingWheelFocus;
    /// <summary>
    /// Bumped by CancelWheelZoomFrame. A queued wheel callback keeps the old value and does nothing
    /// once the two differ.
    /// </summary>
    private int _wheelZoomFrameVersion;
    /// <summary>
    /// Set by ApplyWheelZoom so the next Render takes the damped price axis path; Render clears it
    /// after drawing.
    /// </summary>
    private bool _drawWheelZoomFrame;
    /// <summary>
    /// Stopwatch timestamp of the last frame in which the damped price axis was still moving toward
    /// its target. Zero means no settling is in progress, and the next frame interval is then taken
    /// as 16 ms.
    /// </summary>
    private long _lastPriceAxisDampingFrame;
    /// <summary>
    /// Prevents more than one pending animation-frame request for price-axis settling.
    /// </summary>
    private bool _priceAxisFrameQueued;
    /// <summary>
    /// Bumped on detach so that an animation-frame callback queued by QueuePriceAxisDampingFrame
    /// becomes a no-op.
    /// </summary>
    private int _priceAxisFrameGeneration;
    /// <summary>
    /// Exists only while attached. Every use is null-conditional, so diagnostics calls are skipped
    /// when the control is detached.
    /// </summary>
    private CandleGestureDiagnostics? _gestureDiagnostics;
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
    private static readonly Cursor DrawingToolCursor = new(StandardCursorType.Cross);

    /// <summary>
    /// Plugin-facing views over the same data source, viewport, axis and plot area;
    /// SyncPluginContexts pushes crosshair and visible-range state into them.
    /// </summary>
    private readonly CandleViewContext _viewContext;
    private readonly CandleDataContext _dataContext;
    /// <summary>
    /// Visible index window [start, end) set by UpdateDecorationLayout on each decoration pass and
    /// read by the drawing methods in the same frame.
    /// </summary>
    private int _cachedVisibleStart;
    private int _cachedVisibleEnd;
    /// <summary>
    /// Last pixel grid seen by PrepareRenderState. A change queues a crosshair state notification
    /// because CrosshairPosition snaps X through the grid. It is cleared when the display scaling
    /// changes.
    /// </summary>
    private CandlePixelGrid? _lastCandlePixelGrid;
    /// <summary>
    /// Top level the control is attached to. Besides event wiring, a non-null value is what lets
    /// wheel zoom and price-axis settling run through animation frames.
    /// </summary>
    private TopLevel? _pixelGridRoot;
    private bool _isDrawingToolCursorActive;
    /// <summary>
    /// Crosshair enabled and visible flags captured when cloud-warn drawing mode starts, and used
    /// to restore the crosshair when it ends.
    /// </summary>
    private bool _isCloudWarnDrawingModeActive;
    private bool _cloudWarnCrosshairWasEnabled;
    private bool _cloudWarnCrosshairWasVisible;
    /// <summary>
    /// Coalesces QueueCrosshairStateChangedAfterRender, so many requests in one dispatcher turn
    /// post a single notification.
    /// </summary>
    private bool _isCrosshairStateChangeQueued;
    private Point _lastMousePos;
    /// <summary>
    /// Point of the current left press, used for the drag threshold. A double click sets it to NaN,
    /// so no later move can exceed the threshold measured from it.
    /// </summary>
    private Point _pressedMousePos;
    private AdjustmentType _rightAdjustmentType;
    /// <summary>
    /// Candle index under the crosshair, null when no candle is hovered. A suppressed crosshair can
    /// keep its last index here while reporting null through CrosshairIndexChanged.
    /// </summary>
    private int? _hoveredCandleIndex;
    /// <summary>
    /// Cumulative pinch scale from the previous Pinch event; the gesture mapping turns the
    /// cumulative scale into a per-event change. It is reset to 1 when a pinch ends and whenever
    /// gesture state is reset.
    /// </summary>
    private double _lastPinchScale = 1;
    private readonly PinchGestureRecognizer _pinchGestureRecognizer = new();
    /// <summary>
    /// Filters raw wheel deltas across events. It is reset whenever another input path takes over:
    /// press, pinch, Ctrl+wheel, magnify, detach or reload.
    /// </summary>
    private readonly CandleWheelGestureSession _wheelGestureSession = new();
    private readonly CandleDataSource _dataSource = new();
    private readonly ViewPort _viewPort = new();
    private readonly TimeScale _timeScale = new();
    /// <summary>
    /// Creates the plugin contexts before any handler can run, wires the context menu events and
    /// registers pinch recognition. It then applies the persisted display settings so the axis,
    /// candle type and menu state start in sync.
    /// </summary>
    public CandleDrawingControl()
    {
        _viewContext = new CandleViewContext(_dataSource, _viewPort, _yPriceAxis, _plotArea, _timeScale);
        _dataContext = new CandleDataContext(_dataSource);
        _pluginHost.SetProviders(_dataContext, _viewContext);

        _dataSource.DataChanged += OnDataChanged;
        _contextMenuBuilder.CandleTypeChanged += OnCandleTypeChanged;
        _contextMenuBuilder.RightAdjustmentChanged += OnRightAdjustmentChanged;
        _contextMenuBuilder.OverlapRequested += OnOverlapRequested;
        _contextMenuBuilder.ChartSettingsRequested += OnChartSettingsRequested;
        _contextMenuBuilder.CoordinateFlipRequested += OnCoordinateFlipRequested;
        _contextMenuBuilder.CoordinateTypeChanged += OnCoordinateTypeChanged;
        _contextMenuBuilder.CandleLocateRequested += OnCandleLocateRequested;
        _contextMenuBuilder.NoteRequested += OnNoteRequested;
        _contextMenuBuilder.CloudWarnRequested += OnCloudWarnRequested;
        _contextMenuBuilder.DrawingCloudWarnRequested += OnDrawingCloudWarnRequested;
        _contextMenuBuilder.VerticalAxisRequested += OnVerticalAxisRequested;
        _contextMenuBuilder.AddRemoveOptionalRequested += OnAddRemoveOptionalRequested;
        _contextMenuBuilder.MenuClosed += OnMenuClosed;
        GestureRecognizers.Add(_pinchGestureRecognizer);
        ApplyDisplaySettings(ChartDisplaySettings.Instance);
    }

    protected override void OnAttachedCore()
    {
        // Each subscription made here is undone in OnDetachedCore.
        _pluginHost.ChartEventReceived += OnPluginHostEventReceived;
        Pinch += OnPinch;
        PinchEnded += OnPinchEnded;
        PointerTouchPadGestureMagnify += OnPointerTouchPadGestureMagnify;
        _gestureDiagnostics = new CandleGestureDiagnostics();
        _pixelGridRoot = TopLevel.GetTopLevel(this);
        if (_pixelGridRoot != null)
        {
            _pixelGridRoot.ScalingChanged += OnPixelGridScalingChanged;
            // Registered with handledEventsToo, so magnify events are observed for diagnostics
            // even after another element has handled them.
            _pixelGridRoot.AddHandler(
                InputElement.PointerTouchPadGestureMagnifyEvent,
                OnWindowMagnifyObserved,
                Avalonia.Interactivity.RoutingStrategies.Bubble,
                handledEventsToo: true);
        }
    }

    protected override void OnDetachedCore()
    {
        // Besides unsubscribing, this resets all gesture and settling state. It bumps the
        // price-axis generation so any animation-frame callback still in flight exits without
        // refreshing.
        _pluginHost.ChartEventReceived -= OnPluginHostEventReceived;
        Pinch -= OnPinch;
        PinchEnded -= OnPinchEnded;
        PointerTouchPadGestureMagnify -= OnPointerTouchPadGestureMagnify;
        _lastPinchScale = 1;
        _wheelGestureSession.Reset();
        CancelWheelZoomFrame();
        _lastPriceAxisDampingFrame = 0;
        _priceAxisFrameQueued = false;
        _priceAxisFrameGeneration++;
        // Cached TextLayouts are disposed here and rebuilt lazily on the next render.
        ClearMainAxisLabelLayouts();
        _gestureDiagnostics?.Dispose();
        _gestureDiagnostics = null;
        if (_pixelGridRoot != null)
        {
            _pixelGridRoot.ScalingChanged -= OnPixelGridScalingChanged;
            _pixelGridRoot.RemoveHandler(
                InputElement.PointerTouchPadGestureMagnifyEvent,
                OnWindowMagnifyObserved);
            _pixelGridRoot = null;
        }
    }

    private void OnPixelGridScalingChanged(object? sender, EventArgs e)
    {
        // Dropping the cached grid makes the next PrepareRenderState see a change and queue a
        // crosshair notification. All layers are redrawn with their geometry rebuilt.
        _lastCandlePixelGrid = null;
        InvalidateAllLayers(markGeometryDirty: true);
        QueueCrosshairStateChangedAfterRender();
    }

    protected override Security? GetCurrentSecurity() => _dataSource.Security;

    #region 重算

    public override int DataCount => _dataSource.Count;

    /// <summary>
    /// Full recalculation over every loaded candle.
    /// </summary>
    public override FormulaResult RecalculateEngine(FormulaEngine engine)
        => engine.Recalculate(_dataSource.Candles);

    protected override FormulaResult RecalculateMainIndicatorEngine(
        FormulaEngine engine,
        int changedStartIndex,
        bool useIncremental)
    {
        // The non-incremental path still receives the changed start index; the incremental path
        // serves the realtime updates issued by RecalculateIndicatorsForRealtime.
        if (!useIncremental)
            return engine.Recalculate(_dataSource.Candles, changedStartIndex);

        return engine.RecalculateIncremental(_dataSource.Candles, changedStartIndex);
    }

    protected override void OnMainIndicatorRemoved(string indicatorId, FormulaResult removedResult)
    {
        // Removal and replacement both drop the outgoing result from the formula renderer's
        // historical cache; the indicator id itself is not used.
        _formulaRenderer.InvalidateHistoricalCache(removedResult);
    }

    protected override void OnMainIndicatorReplaced(string indicatorId, FormulaResult oldResult)
    {
        _formulaRenderer.InvalidateHistoricalCache(oldResult);
    }

    #endregion

    #region 显示设置

    public override void ApplyDisplaySettings(ChartDisplaySettings settings)
    {
        // Applied first so that crosshair tracking and visibility follow the setting before the
        // state notification at the end.
        ApplyCrosshairDisplaySetting(settings.ShowCrosshair);

        _gridRenderer.ShowVerticalLines = settings.ShowCandleVerticalGridLines;
        _gridRenderer.ShowHorizontalLines = settings.ShowCandleHorizontalGridLines;
        _showTradingDayDivider = settings.ShowCandleTradingDayDivider;

        // The candle type is reassigned only when it differs, because the setter invalidates all
        // layers.
        if (CandleDisplayType != settings.CurrentCandleDisplayType)
        {
            CandleDisplayType = settings.CurrentCandleDisplayType;
            _contextMenuBuilder.CurrentCandleType = settings.CurrentCandleDisplayType;
        }

        var line = LastPriceLineSettings.FromDisplaySettings(settings);
        foreach (var plugin in _pluginHost.Plugins)
        {
            if (plugin is ILastPriceLineConfigurable lp)
                lp.ApplyLastPriceLineSettings(line);
        }

        // The coordinate type is set directly without saving. The axis position goes through
        // OnVerticalAxisRequested, which recalculates the plot area and saves only when the stored
        // value differs; here it does not.
        _yPriceAxis.CoordinateType = settings.KLineCoordType;
        _contextMenuBuilder.CurrentCoordinateType = settings.KLineCoordType;
        if (_yPriceAxis.Position != settings.KLineAxisPosition)
        {
            OnVerticalAxisRequested(settings.KLineAxisPosition);
        }

        // The flip is applied with persist false so the settings object being applied is not
        // written back. Because that path skips the sub-chart update, the sub-chart flip is
        // resolved below for both branches.
        if (_isAxisFlipped != settings.KLineAxisFlipped)
        {
            ApplyAxisFlippedInternal(settings.KLineAxisFlipped, broadcastFlipRequested: false, persist: false);
        }
        else
        {
            _contextMenuBuilder.CoordinateFlipped = _isAxisFlipped;
        }

        _contextMenuBuilder.CurrentAxisPosition = settings.KLineAxisPosition;
        _subChartManager.SetEffectiveSubChartAxisFlipped(
            ResolveSubChartAxisFlipped(settings.KLineAxisFlipped, settings.SubChartAxisFlipped));

        // The theme cache and every layer are rebuilt, since brushes, grid visibility and axis
        // geometry may all have changed.
        _theme.InvalidateCache();
        InvalidateAllLayers(markGeometryDirty: true);
        NotifyCrosshairStateChanged();
    }

    #endregion

    #region 显示内容

    private readonly CandleRenderer _candleRenderer = new();
    private IReadOnlyList<TimeLabel> _cachedTimeLabels = Array.Empty<TimeLabel>();
    private readonly Dictionary<(string Text, IBrush Brush, Typeface Typeface, double FontSize, CultureInfo Culture), TextLayout>
        _mainAxisLabelLayouts = new();
    private bool _showTradingDayDivider = true;
    private HashSet<int> _tradingDayDividerIndices = new();
    private readonly CandleContextMenu _contextMenuBuilder = new();

    private void DrawTradingDayDividers(DrawingContext dc, Rect plotArea)
    {
        // Dividers are drawn only for minute and second periods, and only at the indices
        // precomputed by RecomputeTradingDayDividerIndices.
        if (!_showTradingDayDivider)
            return;

        var period = _dataSource.Period;
        if (period == null || (!period.IsMinute && !period.IsSecond))
            return;

        if (_tradingDayDividerIndices.Count == 0)
            return;

        var penBrush = _theme.GridPen.Brush;
        var pen = new Pen(penBrush, 2);

        // Walks only the cached visible window, with one set lookup per visible candle. X is the
        // marked candle's IndexToX position shifted into control coordinates.
        int end = _cachedVisibleEnd;
        int start = Math.Max(0, _cachedVisibleStart);
        for (int i = start; i < end; i++)
        {
            if (!_tradingDayDividerIndices.Contains(i))
                continue;

            double x = _timeScale.IndexToX(i, _viewPort) + plotArea.Left;
            if (x < plotArea.Left || x > plotArea.Right) continue;

            dc.DrawLine(pen, new Point(x, plotArea.Top), new Point(x, plotArea.Bottom));
        }
    }

    private void RecomputeTradingDayDividerIndices()
    {
        // Rebuilt from scratch after a load, an append or a prepend, because insertions shift
        // every index.
        _tradingDayDividerIndices.Clear();

        var candles = _dataSource.Candles;
        var security = _dataSource.Security;
        var period = _dataSource.Period;

        if (candles == null || candles.Count < 2 || period == null)
            return;

        if (!period.IsMinute && !period.IsSecond)
            return;

        // First strategy: a candle whose time of day equals the stop time of the security's last
        // trading span closes a trading day. If any candle matches, the fallback below is skipped.
        var tradeSpanList = security is { } validSecurity && !Security.IsNullOrBad(validSecurity)
            ? SecurityTradeTimeManager.GetCurrentSecurityTradeTime(validSecurity, 0)
            : null;

        if (tradeSpanList != null && tradeSpanList.Count > 0)
        {
            var lastSpan = tradeSpanList[^1];
            var endTime = lastSpan.stop.TimeOfDay;

            for (int i = 0; i < candles.Count; i++)
            {
                if (candles[i].Time.TimeOfDay == endTime)
                    _tradingDayDividerIndices.Add(i);
            }

            if (_tradingDayDividerIndices.Count > 0)
                return;
        }

        // Fallback used when there is no usable trade time or no candle hits the session end.
        // Futures, options, precious metals and custom arbitrage markets are handled separately,
        // because for them a new calendar date does not mark the end of a trading day.
        bool isFuturesMarket = security != null && !Security.IsNullOrBad(security) &&
            (security.Market.IsFutureOrSpot() ||
             security.Market.IsOption() ||
             security.Market.IsOneOf(Markets.PreciousMetal) ||
             security.Market.IsDiyArbitrageMarket());

        for (int i = 1; i < candles.Count; i++)
        {
            if (isFuturesMarket)
            {
                // Marks candle i-1 when a gap of at least 3 minutes follows a candle whose hour is
                // 12 through 20. A 15:00 candle followed by one at 21:01 marks the 15:00 candle; a
                // 10:15 to 10:30 break does not.
                var gap = candles[i].Time - candles[i - 1].Time;
                var prevHour = candles[i - 1].Time.Hour;
                if (gap.TotalMinutes >= 3 && prevHour >= 12 && prevHour < 21)
                    _tradingDayDividerIndices.Add(i - 1);
            }
            else
            {
                // Other markets mark the last candle of each calendar date.
                if (candles[i].Time.Date != candles[i - 1].Time.Date)
                    _tradingDayDividerIndices.Add(i - 1);
            }
        }
    }

    private void OnCandleLocateRequested()
    {
        _pluginHost.BroadcastEvent(ChartEventType.LocateCandleRequested);
    }

    private void OnPluginHostEventReceived(ChartEventType type, ChartEventArgs args)
    {
        // Only two plugin events matter here, cloud-warn drawing mode and drawing tool changes;
        // every other event is ignored.
        if (type == ChartEventType.DrawingCloudWarnModeChanged &&
            args is DrawingCloudWarnModeChangedEventArgs cloudWarnModeArgs)
        {
            SetCloudWarnDrawingMode(cloudWarnModeArgs.IsActive);
            return;
        }

        if (type != ChartEventType.DrawingToolChanged)
            return;

        if (args is not DrawingEventArgs drawingArgs)
            return;

        // A non-empty payload names the active drawing tool. It switches to the cross cursor and
        // turns the crosshair off. An empty payload restores the arrow cursor but does not
        // re-enable the crosshair.
        _isDrawingToolCursorActive = !string.IsNullOrEmpty(drawingArgs.StringPayload);
        Cursor = _isDrawingToolCursorActive ? DrawingToolCursor : ArrowCursor;
        if (!string.IsNullOrEmpty(drawingArgs.StringPayload) && IsCrosshairEnabled)
        {
            SetCrosshairVisibility(visible: false, clearHoverIndex: true, notifyStateChanged: true);
            DisableCrosshairTracking();
        }
    }

    private void SetCloudWarnDrawingMode(bool isActive)
    {
        // Repeated calls with the same state do nothing, so entering twice cannot overwrite the
        // saved crosshair state with the already hidden one.
        if (_isCloudWarnDrawingModeActive == isActive)
            return;

        if (isActive)
        {
            _cloudWarnCrosshairWasEnabled = IsCrosshairEnabled;
            _cloudWarnCrosshairWasVisible = HasRenderableCrosshair;
            _isCloudWarnDrawingModeActive = true;
            if (IsCrosshairEnabled)
            {
                SetCrosshairVisibility(visible: false, clearHoverIndex: true, notifyStateChanged: true);
                DisableCrosshairTracking();
            }
            return;
        }

        _isCloudWarnDrawingModeActive = false;
        // If the crosshair was disabled on entry, it stays disabled. Otherwise tracking is
        // re-enabled and visibility restored, and the hover index is cleared only when the
        // crosshair was hidden.
        if (!_cloudWarnCrosshairWasEnabled)
            return;

        EnableCrosshairTracking();
        SetCrosshairVisibility(
            _cloudWarnCrosshairWasVisible,
            clearHoverIndex: !_cloudWarnCrosshairWasVisible,
            notifyStateChanged: true);
    }

    internal void ApplyDrawingPluginPressedCursor()
    {
        // Cursor helpers for drawing plugins: the cross stays while a drawing tool is active;
        // otherwise the cursor is a hand while pressed and an arrow after release.
        Cursor = _isDrawingToolCursorActive ? DrawingToolCursor : HandCursor;
    }

    internal void ApplyDrawingPluginPressedCursor(IPointerInputInterceptor interceptor, PointerPressedEventArgs e)
    {
        ApplyDrawingPluginPressedCursorCore(
            interceptor,
            e,
            _isDrawingToolCursorActive ? DrawingToolCursor : HandCursor);
    }

    internal void RestoreDrawingPluginReleasedCursor()
    {
        RestoreDrawingPluginMovedCursor();
        Cursor = _isDrawingToolCursorActive ? DrawingToolCursor : ArrowCursor;
    }

    private void OnVerticalAxisRequested(AxisPosition position)
    {
        _yPriceAxis.Position = position;
        _contextMenuBuilder.CurrentAxisPosition = position;
        // Plot area widths start from the default left width; ExpandAxisWidthForLabels fits them
        // to the measured labels on the next decoration pass.
        _plotArea.UpdateAxisWidths(position, GalvaRia.Widgets.Chart.ChartHelpers.LeftAxisWidth);
        _plotArea.RecalculateWithSize(Bounds.Size);

        // Settings are saved only on an actual change, so calling this from ApplyDisplaySettings
        // does not rewrite them.
        var settings = ChartDisplaySettings.Instance;
        if (settings.KLineAxisPosition != position)
        {
            settings.KLineAxisPosition = position;
            settings.Save();
        }

        InvalidateAllLayers(markGeometryDirty: true);
    }

    private bool _isAxisFlipped = false;
    public bool IsAxisFlipped
    {
        get => _isAxisFlipped;
        set
        {
            // Setting the same value is a no-op; any other value is persisted and broadcast to
            // plugins.
            if (_isAxisFlipped == value)
                return;

            ApplyAxisFlippedInternal(value);
        }
    }

    /// <summary>
    /// 统一设置并广播 K 线坐标翻转状态，保持右键菜单入口和快捷键入口一致。
    /// </summary>
    private void ApplyAxisFlippedInternal(bool flipped, bool broadcastFlipRequested = true, bool persist = true)
    {
        // Shared by the property setter, the menu's flip command and ApplyDisplaySettings. With
        // persist false, the sub-chart flip and the saved setting are left to the caller. With
        // broadcastFlipRequested false, plugins are not told of a flip request.
        _isAxisFlipped = flipped;
        _yPriceAxis.IsInverted = flipped;
        _contextMenuBuilder.CoordinateFlipped = flipped;

        if (persist)
        {
            var settings = ChartDisplaySettings.Instance;
            _subChartManager.SetEffectiveSubChartAxisFlipped(
                ResolveSubChartAxisFlipped(flipped, settings.SubChartAxisFlipped));
            if (settings.KLineAxisFlipped != flipped)
            {
                settings.KLineAxisFlipped = flipped;
                settings.Save();
            }
        }
        
        InvalidateAllLayers(markGeometryDirty: true);
        if (broadcastFlipRequested)
            _pluginHost.BroadcastEvent(ChartEventType.CoordinateFlipRequested);
    }

    /// <summary>
    /// Sub-charts flip only when the main chart is flipped and sub-chart syncing is on; a flipped
    /// main chart with syncing off gives false.
    /// </summary>
    internal static bool ResolveSubChartAxisFlipped(bool klineAxisFlipped, bool subChartSyncEnabled)
        => klineAxisFlipped && subChartSyncEnabled;

    private void OnCoordinateFlipRequested()
    {
        // The menu command toggles through the property, so persistence and broadcast still
        // happen.
        IsAxisFlipped = !IsAxisFlipped;
    }

    private void OnCoordinateTypeChanged(YAxisCoordinateType coordinateType)
    {
        // Clearing the settling timestamp makes the next layout start without damping. Damping
        // applies only to the ordinary coordinate type.
        _lastPriceAxisDampingFrame = 0;
        _yPriceAxis.CoordinateType = coordinateType;
        _contextMenuBuilder.CurrentCoordinateType = coordinateType;

        var settings = ChartDisplaySettings.Instance;
        if (settings.KLineCoordType != coordinateType)
        {
            settings.KLineCoordType = coordinateType;
            settings.Save();
        }

        InvalidateAllLayers(markGeometryDirty: true);
    }

    private void ResetCoordinateTypeFromUserChoice()
    {
        // Runs at the start of every decoration pass, so the axis coordinate type always returns
        // to the persisted choice, even if something else changed it.
        var settings = ChartDisplaySettings.Instance;
        var configured = settings.KLineCoordType;
        if (_yPriceAxis.CoordinateType != configured)
            _yPriceAxis.CoordinateType = configured;
    }

    private void OnCandleTypeChanged(CandleDisplayType type)
    {
        CandleDisplayType = type;
        _contextMenuBuilder.CurrentCandleType = type;

        var settings = ChartDisplaySettings.Instance;
        if (settings.CurrentCandleDisplayType != type)
        {
            settings.CurrentCandleDisplayType = type;
            settings.Save();
        }
    }

    public void SetRightAdjustmentType(AdjustmentType type)
    {
        // Host-driven setter: it updates state and the menu but broadcasts nothing.
        // OnRightAdjustmentChanged is the menu path and notifies plugins with RightChanged.
        _rightAdjustmentType = type;
        _dataContext.CurrentRightStatus = ToRightStatus(type);
        _contextMenuBuilder.CurrentAdjustmentType = type;
    }

    public void SetRightAdjustmentVisible(bool isVisible)
    {
        _contextMenuBuilder.IsRightAdjustmentVisible = isVisible;
    }

    private void OnRightAdjustmentChanged(AdjustmentType type)
    {
        _rightAdjustmentType = type;
        var rightStatus = ToRightStatus(type);
        _dataContext.CurrentRightStatus = rightStatus;
        _pluginHost.BroadcastEvent(ChartEventType.RightChanged, new RightChangedEventArgs
        {
            Status = rightStatus,
            IsVolumeExclude = false
        });
    }

    /// <summary>
    /// AdjustmentType.None and any unlisted value map to Exclude.
    /// </summary>
    private static RightStatus ToRightStatus(AdjustmentType type) => type switch
    {
        AdjustmentType.Forward => RightStatus.Forward,
        AdjustmentType.Backward => RightStatus.Backward,
        _ => RightStatus.Exclude
    };

    /// <summary>
    /// Only the logarithmic coordinate type gets a base price. It is the display reference price when
    /// positive, otherwise the first candle's close. Every other type, and an empty series, gives
    /// NaN.
    /// </summary>
    private double GetBasePriceForCoordinateType()
    {
        var coordinateType = _yPriceAxis.CoordinateType;
        if (coordinateType != YAxisCoordinateType.Percent && coordinateType != YAxisCoordinateType.Logarithmic)
            return double.NaN;

        if (coordinateType == YAxisCoordinateType.Percent)
            return double.NaN;

        // A reference price of 12.5 wins over a first close of 10; with a reference of 0 the first
        // close of 10 is used.
        if (_dataSource.DisplayReferencePrice > 0)
            return _dataSource.DisplayReferencePrice;

        if (_dataSource.Count > 0 && _dataSource[0] is { } first)
            return first.Close;

        return double.NaN;
    }

    #endregion

    #region 数据层

    public CandleDataSource DataSource => _dataSource;
    public PlotArea PlotArea => _plotArea;
    public int? HoveredCandleIndex => _hoveredCandleIndex;
    public bool HasUsablePlotWidth => GetCurrentPlotWidth() > 0;
    public Point CrosshairPosition
    {
        get
        {
            // When candles are drawn on the pixel grid, X is replaced by the grid centre of the
            // hovered candle, so consumers get the x the candle was drawn at. Otherwise the stored
            // crosshair point is returned.
            int? hovered = _hoveredCandleIndex;
            if (UsesCandlePixelGrid && hovered is { } index)
            {
                var pixelGrid = CandlePixelGrid.FromVisual(this);
                return _crosshairPos.WithX(
                    pixelGrid.CenterX(index, _viewPort, _plotArea.MainPlotArea.Left));
            }

            return _crosshairPos;
        }
    }
    /// <summary>
    /// Pixel-grid snapping applies to the four bar-like display types listed in
    /// ShouldSplitLastCandleForRealtime; other types use unsnapped positions.
    /// </summary>
    internal bool UsesCandlePixelGrid => ShouldSplitLastCandleForRealtime(CandleDisplayType);
    public bool IsCrosshairVisible => HasRenderableCrosshair;
    public YAxis YPriceAxis => _yPriceAxis;
    public ChartThemeAdapter Theme => _theme;

    internal object? GetAIVisibleRange(bool includeTime)
    {
        // Returns null instead of a partial answer when there is no layout or data, when the
        // visible window is inconsistent, when a time is unset or out of order, or when any
        // visible candle has a non-finite or inverted low/high.
        int candleCount = _dataSource.Count;
        double plotWidth = _plotArea.MainPlotArea.Width;
        if (candleCount == 0 || !double.IsFinite(plotWidth) || plotWidth <= 0)
        {
            return null;
        }

        int visibleStart = _viewPort.VisibleStartIndex;
        int visibleEnd = _viewPort.GetVisibleEndIndex(plotWidth, candleCount);
        if (visibleStart < 0 || visibleStart >= visibleEnd || visibleEnd > candleCount)
        {
            return null;
        }

        var firstTime = _dataSource.Candles[visibleStart].Time;
        var lastTime = _dataSource.Candles[visibleEnd - 1].Time;
        if (firstTime == DateTime.MinValue || lastTime == DateTime.MinValue || firstTime > lastTime)
        {
            return null;
        }

        double minPrice = double.PositiveInfinity;
        double maxPrice = double.NegativeInfinity;
        for (int i = visibleStart; i < visibleEnd; i++)
        {
            var item = _dataSource.Candles[i];
            if (!double.IsFinite(item.Low) || !double.IsFinite(item.High) || item.Low > item.High)
            {
                return null;
            }

            minPrice = Math.Min(minPrice, item.Low);
            maxPrice = Math.Max(maxPrice, item.High);
        }

        // Times use invariant culture as yyyyMMdd, with HH:mm appended when includeTime is true.
        // Min and max span the lows and highs of the visible candles.
        string format = includeTime ? "yyyyMMdd HH:mm" : "yyyyMMdd";
        return new
        {
            start = firstTime.ToString(format, CultureInfo.InvariantCulture),
            end = lastTime.ToString(format, CultureInfo.InvariantCulture),
            min = minPrice,
            max = maxPrice,
        };
    }

    public CandleDisplayType CandleDisplayType
    {
        get => _candleRenderer.DisplayType;
        set
        {
            // A change invalidates all layers with geometry marked dirty. Pixel-grid mode also
            // depends on this value through UsesCandlePixelGrid.
            if (_candleRenderer.DisplayType != value)
            {
                _candleRenderer.DisplayType = value;
                InvalidateAllLayers(markGeometryDirty: true);
            }
        }
    }
    private bool IsDragging => _pointerState == ChartPointerState.Dragging;

    public event EventHandler<ViewPortChangedEventArgs>? ViewPortChanged;
    /// <summary>
    /// 十字线视图状态已变化，需要让外层脚本刷新 WebView 上下文。
    /// </summary>
    public event EventHandler? CrosshairStateChanged;

    /// <summary>
    /// 十字线“价格时间读数”对应的 K 线索引已变化；为 null 表示读数当前不可见或未定位到 K 线。
    /// 这个事件服务于主图+副图同屏展示；crosshairPos/hoveredIndex 头部监听覆盖整图联动仍然保留。
    /// </summary>
    public event Action<int?>? CrosshairIndexChanged;

    #endregion

    #region Y轴范围（委托给ChartRenderer）

    /// <summary>
    /// 将主图并排指标的数值范围扩展到Y轴，避免指标超出视可见范围
    /// 仅当指标值超出当前K线可见范围时才扩展Y轴
    /// </summary>
    private void ExpandYAxisForMainIndicators(int startIndex, int count,
        double plotHeight, ref double visibleLow, ref double visibleHigh)
    {
        // Runs after AutoScale in UpdateDecorationLayout. visibleLow and visibleHigh are widened
        // to every included indicator range. The axis itself is reset only when an indicator goes
        // past the current axis range: with an axis of 10..20 and an indicator of 9..15, it calls
        // SetRange(9, 20) with 5% padding.
        if (_mainIndicators.Count == 0 && _mainSpecialIndicators.Count == 0) return;

        // 检查各指标值域
        double indicatorMinPrice = _yPriceAxis.MinPrice;
        double indicatorMaxPrice = _yPriceAxis.MaxPrice;
        bool needsExtend = false;

        foreach (var (name, (engine, result)) in _mainIndicators)
        {
            // Indicators excluded from the price axis, or lacking a valid result or range, do not
            // affect the axis.
            if (!ShouldIncludeMainIndicatorInPriceAxis(name)) continue;
            if (result == null || !result.IsValid) continue;

            if (!TryGetMainIndicatorPriceAxisRange(result, startIndex, count,
                    out double indicatorLow, out double indicatorHigh))
                continue;

            // 检查是否超出当前K线可见范围
            if (indicatorLow < visibleLow) visibleLow = indicatorLow;
            if (indicatorHigh > visibleHigh) visibleHigh = indicatorHigh;

            // 检查是否需要扩展Y轴
            if (indicatorLow < indicatorMinPrice)
            {
                indicatorMinPrice = indicatorLow;
                needsExtend = true;
            }

            if (indicatorHigh > indicatorMaxPrice)
            {
                indicatorMaxPrice = indicatorHigh;
                needsExtend = true;
            }
        }

        // 并排主图指标插件（如 BOLL、宝塔线、布林带信号等）也需要参与主图 Y 轴范围计算。
        // 否则指标虽然渲染出来了，但会因为 Y 轴没有覆盖到指标区间而被裁剪掉。
        foreach (var (name, plugin) in _mainSpecialIndicators)
        {
            if (!ShouldIncludeMainIndicatorInPriceAxis(name)) continue;
            plugin.GetYAxisRange(startIndex, count, out double pluginLow, out double pluginHigh);
            // Plugin ranges that contain NaN or are empty (low >= high) are ignored.
            if (double.IsNaN(pluginLow) || double.IsNaN(pluginHigh) || pluginLow >= pluginHigh)
                continue;

            if (pluginLow < visibleLow) visibleLow = pluginLow;
            if (pluginHigh > visibleHigh) visibleHigh = pluginHigh;

            if (pluginLow < indicatorMinPrice)
            {
                indicatorMinPrice = pluginLow;
                needsExtend = true;
            }

            if (pluginHigh > indicatorMaxPrice)
            {
                indicatorMaxPrice = pluginHigh;
                needsExtend = true;
            }
        }

        if (needsExtend)
        {
            // A single SetRange call covers the union of the axis and all overflowing indicators,
            // so the padding is applied once.
            _yPriceAxis.SetRange(indicatorMinPrice, indicatorMaxPrice, plotHeight, 0.05);
        }
    }

    /// <summary>
    /// 若存在叠加品种K线，将其纳入Y轴范围计算。
    /// 叠加品种按比例 referenceClose / visibleOverlayClose 缩放（保持与渲染逻辑一致），
    /// 使缩放后的叠加K线范围（含影线最高/最低）能被主图Y轴容纳。
    /// </summary>
    private void ExpandYAxisForOverlays(int startIndex, int count,
        double plotHeight, ref double visibleLow, ref double visibleHigh)
    {
        // Overlays are scaled to line up with the main series at the first visible candle where
        // both have a positive close. DrawOverlayCandles uses the same rule, so the axis covers
        // what is drawn.
        if (_dataSource.Overlays.Count == 0) return;

        var candles = _dataSource.Candles;
        if (candles.Count == 0) return;

        int endIndex = startIndex + count;
        double globalMinPrice = _yPriceAxis.MinPrice;
        double globalMaxPrice = _yPriceAxis.MaxPrice;
        bool needsExtend = false;

        foreach (var overlay in _dataSource.Overlays)
        {
            var overlayCandles = overlay.Candles;
            if (overlayCandles.Count == 0) continue;

            // The interval is the smallest positive gap among visible main candles. It lets
            // FindOverlayCandleIndexByTime match overlay candles whose times are near but not
            // equal.
            var visibleCandleInterval = InferCandleInterval(candles, startIndex, endIndex);

            double referenceClose = double.NaN;
            double visibleOverlayClose = double.NaN;
            for (int i = startIndex; i < endIndex; i++)
            {
                var sourceCandle = candles[i];
                int overlayIndex = FindOverlayCandleIndexByTime(overlayCandles, sourceCandle.Time, visibleCandleInterval);
                if (overlayIndex >= 0)
                {
                    if (overlayCandles[overlayIndex].Close <= 0 || sourceCandle.Close <= 0)
                        continue;

                    referenceClose = sourceCandle.Close;
                    visibleOverlayClose = overlayCandles[overlayIndex].Close;
                    break;
                }
            }

            // An overlay with no matching positive-close candle in view is skipped entirely.
            if (double.IsNaN(referenceClose) || visibleOverlayClose == 0)
                continue;

            // A main close of 50 and an overlay close of 200 give a scale of 0.25, so an overlay
            // high of 220 counts as 55 on this axis.
            double priceScale = referenceClose / visibleOverlayClose;

            for (int i = startIndex; i < endIndex; i++)
            {
                var sourceCandle = candles[i];
                int overlayIndex = FindOverlayCandleIndexByTime(overlayCandles, sourceCandle.Time, visibleCandleInterval);

                if (overlayIndex < 0)
                    continue;

                var oc = overlayCandles[overlayIndex];
                double scaledHigh = oc.High * priceScale;
                double scaledLow = oc.Low * priceScale;

                if (scaledLow < visibleLow) visibleLow = scaledLow;
                if (scaledHigh > visibleHigh) visibleHigh = scaledHigh;

                if (scaledLow < globalMinPrice)
                {
                    globalMinPrice = scaledLow;
                    needsExtend = true;
                }

                if (scaledHigh > globalMaxPrice)
                {
                    globalMaxPrice = scaledHigh;
                    needsExtend = true;
                }
            }
        }

        if (needsExtend)
        {
            _yPriceAxis.SetRange(globalMinPrice, globalMaxPrice, plotHeight, 0.05);
        }
    }

    #endregion

    #region 实时数据更新

    /// <summary>
    /// Returned by OnRealtimeUpdate. The default value (all false, index 0) means nothing changed.
    /// </summary>
    public readonly record struct CandleRealtimeUpdateInfo(
        bool HasChanges,
        bool HasNewCandle,
        int ChangedStartIndex);

    public CandleRealtimeUpdateInfo OnRealtimeUpdate(IEnumerable<CandleItem> latest, bool invalidateVisual = true)
    {
        // The input is materialized once because it is enumerated several times below.
        var latestCandles = latest as IReadOnlyList<CandleItem> ?? latest.ToList();
        if (latestCandles.Count == 0)
            return default;

        int previousTotalCount = _dataSource.Count;
        var mergeResult = _dataSource.ProcessRealtimeUpdate(latestCandles);
        if (!mergeResult.HasChanges)
            return default;
        _gestureDiagnostics?.RecordPush();

        // The viewport follows the latest candle before geometry is marked dirty, so the shift and
        // the new candle are handled in the same redraw.
        if (mergeResult.HasNewCandle)
        {
            FollowLatestCandleAfterAppend(previousTotalCount);
        }

        // Geometry is rebuilt when a candle was appended or when the updated candles leave the
        // current price range. A tick inside the range redraws without rebuilding geometry.
        if (mergeResult.HasNewCandle || LatestCandlesOverflowYAxis(latestCandles))
        {
            MarkGeometryDirty();
        }

        if (mergeResult.HasNewCandle)
        {
            RecomputeTradingDayDividerIndices();
        }

        // Plugins receive the last candle after every change, whether it was appended or updated
        // in place.
        if (_dataSource.Count > 0)
        {
            int lastIndex = _dataSource.Count - 1;
            _pluginHost.DispatchEvent(ChartEventType.CandlePushed,
                new CandleUpdatedEventArgs
                {
                    Candle = _dataSource[lastIndex],
                    Index = lastIndex
                });
        }

        // Callers that batch several updates pass false and invalidate once themselves.
        if (invalidateVisual)
            InvalidateAllLayers(markGeometryDirty: false);

        // Marks where indicator recalculation should start: 500 candles after an update carrying 2
        // gives 498. It is clamped at zero when the update is longer than the series.
        int changedStartIndex = Math.Max(0, _dataSource.Count - latestCandles.Count);
        return new CandleRealtimeUpdateInfo(
            HasChanges: true,
            HasNewCandle: mergeResult.HasNewCandle,
            ChangedStartIndex: changedStartIndex);
    }

    private void FollowLatestCandleAfterAppend(int previousTotalCount)
    {
        // The viewport follows a new candle only if the previous last candle was on screen, so a
        // user looking at history stays where they are.
        double plotWidth = GetCurrentPlotWidth();
        int visibleCandleCount = _viewPort.GetVisibleCount(plotWidth);
        int oldVisibleStart = _viewPort.VisibleStartIndex;
        int oldVisibleEnd = _viewPort.GetVisibleEndIndex(plotWidth, previousTotalCount);
        int previousLastIndex = previousTotalCount - 1;
        // Measured with the previous total count, because the visible end depends on how many
        // candles existed before the append.
        bool wasTrackingLatestCandle = previousLastIndex >= oldVisibleStart &&
                                       previousLastIndex < oldVisibleEnd;
        double previousStartIndex = _viewPort.StartIndex;

        int latestCandleIndex = _dataSource.Count - 1;
        if (wasTrackingLatestCandle)
            _viewPort.EnsureVisible(
                latestCandleIndex,
                plotWidth,
                _dataSource.Count,
                leftPadding: 0,
                rightPadding: 0);

        int latestVisibleStart = _viewPort.VisibleStartIndex;
        bool isLatestVisibleAfterFollow = latestCandleIndex >= latestVisibleStart &&
                                          latestCandleIndex < _viewPort.GetVisibleEndIndex(plotWidth, _dataSource.Count);
        // Returns quietly when the viewport did not move and the latest candle is visible. Every
        // other case is logged with a reason code.
        bool changedViewport = Math.Abs(previousStartIndex - _viewPort.StartIndex) > double.Epsilon;
        if (!changedViewport && isLatestVisibleAfterFollow)
            return;

        string security = _dataSource.Security?.Code.ToString() ?? "<none>";
        // Reason order: no visible slots means layout has not run; not tracking means a history
        // view; a moved viewport means it shifted; otherwise the follow still left the latest
        // candle off screen.
        string reason = visibleCandleCount <= 0
            ? "layout-not-ready"
            : !wasTrackingLatestCandle
                ? "history-view"
                : changedViewport
                    ? "shifted"
                    : "not-visible-after-follow";

        LogHelper.Quote.LogInfo(
            $"[CandleViewportFollow] security={security}, period={_dataSource.Period}, " +
            $"previousCount={previousTotalCount}, totalCount={_dataSource.Count}, plotWidth={plotWidth:F2}, " +
            $"startBefore={previousStartIndex:F3}, startAfter={_viewPort.StartIndex:F3}, visibleCount={visibleCandleCount}, " +
            $"previousLastIndex={previousLastIndex}, latestIndex={latestCandleIndex}, shifted={changedViewport}, " +
            $"latestVisibleAfter={isLatestVisibleAfterFollow}, reason={reason}");
    }

    #endregion

    #region 渲染

    /// <summary>
    /// Frame flow: PrepareRenderState fixes the plot layout, dirty geometry is dropped from the
    /// candle renderer, the decoration layout is refreshed when needed, and DrawFullChart paints
    /// everything. Timing is measured only while diagnostics are active.
    /// </summary>
    public override void Render(DrawingContext dc)
    {
        long perfStart = _gestureDiagnostics?.IsActive == true ? Stopwatch.GetTimestamp() : 0;
        using var perf = ChartPerfScope.Begin("CandleDrawingControl.Render");
        if (!PrepareRenderState(out var bounds, out var mainPlot, out bool sizeChanged))
            return;

        if (_isGeometryDirty)
        {
            _candleRenderer.Invalidate();
            _isGeometryDirty = false;
        }

        // A frame is damped right after a wheel zoom or while an earlier settle is still moving.
        // In damped frames the background and chrome are drawn straight to dc each frame, not into
        // the cached drawing groups, because the axis changes every frame.
        bool useDampedPriceAxis = _drawWheelZoomFrame || _lastPriceAxisDampingFrame != 0;
        IReadOnlyList<GridLineInfo>? mainGridLines = null;
        if (useDampedPriceAxis || _isDecorationDirty || _backgroundLayerCache == null || _overlayLayerCache == null)
        {
            mainGridLines = UpdateDecorationLayout(ref mainPlot);
            if (!useDampedPriceAxis)
            {
                _backgroundLayerCache = new DrawingGroup();
                using (var backgroundDc = _backgroundLayerCache.Open())
                    DrawChartBackground(backgroundDc, bounds, mainPlot, mainGridLines);

                _overlayLayerCache = new DrawingGroup();
                using var overlayDc = _overlayLayerCache.Open();
                DrawChartChrome(overlayDc, bounds, mainPlot, mainGridLines);
            }
            // Stays dirty while damping, so the first undamped frame rebuilds the caches from the
            // settled axis.
            _isDecorationDirty = useDampedPriceAxis;
        }

        if (useDampedPriceAxis)
            DrawChartBackground(dc, bounds, mainPlot, mainGridLines);
        DrawFullChart(dc, bounds, mainPlot, useDampedPriceAxis, mainGridLines);
        // The wheel flag lasts one frame; further damped frames continue only through the settling
        // timestamp.
        _drawWheelZoomFrame = false;
        if (perfStart != 0)
            _gestureDiagnostics?.RecordRender(_viewPort.ZoomLevel, Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds);

        if (sizeChanged && HasRenderableCrosshair)
        {
            // 窗口切换、缩放或全屏进入时会重新布局绘图区。
            // CrosshairPosition.X 是布局派生值，脚本上下文也只在普通状态事件里刷新。
            // 这里通知 WebView 使用同一份布局后的坐标重建画线上下文，避免保存点位偏移。
            QueueCrosshairStateChangedAfterRender();
        }

        // Keeps requesting frames until the axis reaches its target.
        if (useDampedPriceAxis)
            QueuePriceAxisDampingFrame();
    }

    public override void RenderInteractionLayer(DrawingContext dc)
    {
        // Uses the same layout preparation and then draws only the interaction plugins, so this
        // layer can refresh without redrawing the full chart.
        if (!PrepareRenderState(out var bounds, out var mainPlot, out _))
            return;

        RenderInteractionPlugins(dc, mainPlot);
    }

    private IReadOnlyList<GridLineInfo>? UpdateDecorationLayout(ref Rect mainPlot)
    {
        // Computes, in order: the visible window, the price axis with indicators and overlays, the
        // axis column widths with re-layout, sub-chart scales and time labels.
        int totalCount = _dataSource.Count;
        _cachedVisibleStart = _viewPort.VisibleStartIndex;
        int visibleEnd = _viewPort.GetVisibleEndIndex(mainPlot.Width, totalCount);

        int visibleCount = Math.Max(0, visibleEnd - _cachedVisibleStart);
        double previousMin = _yPriceAxis.MinPrice;
        double previousMax = _yPriceAxis.MaxPrice;

        ResetCoordinateTypeFromUserChoice();
        double basePrice = GetBasePriceForCoordinateType();

        // Damping needs an attached top level for animation frames, the ordinary coordinate type,
        // and either a fresh wheel zoom or a settle already in progress.
        bool dampPriceAxis = _pixelGridRoot != null &&
                             _yPriceAxis.CoordinateType == YAxisCoordinateType.Ordinary &&
                             (_drawWheelZoomFrame || _lastPriceAxisDampingFrame != 0);
        long frameTimestamp = dampPriceAxis ? Stopwatch.GetTimestamp() : 0;
        // The elapsed time feeds the damping step; the first frame of a settle assumes 16 ms.
        double elapsed = _lastPriceAxisDampingFrame == 0 || frameTimestamp == 0
            ? 16
            : Stopwatch.GetElapsedTime(_lastPriceAxisDampingFrame, frameTimestamp).TotalMilliseconds;
        // Local helper that returns true while the damped axis is still short of its target. It
        // always autoscales and expands first. When damping, it then steps from the previous
        // frame's range toward that target and applies the stepped range instead.
        bool UpdatePriceAxis(int count, double plotHeight)
        {
            _yPriceAxis.AutoScale(_dataSource.Candles, _cachedVisibleStart, count,
                plotHeight, 0.05,
                basePrice: basePrice,
                out var visibleLow,
                out var visibleHigh);
            ExpandYAxisForMainIndicators(_cachedVisibleStart, count, plotHeight,
                ref visibleLow, ref visibleHigh);
            ExpandYAxisForOverlays(_cachedVisibleStart, count, plotHeight,
                ref visibleLow, ref visibleHigh);

            if (!dampPriceAxis || count <= 0)
                return false;

            double targetMin = _yPriceAxis.MinPrice;
            double targetMax = _yPriceAxis.MaxPrice;
            (double min, double max) = CandlePriceAxisDamping.Step(
                previousMin, previousMax, targetMin, targetMax, visibleLow, visibleHigh, plotHeight, elapsed);
            // When the step reaches the target within double.Epsilon, the range set by autoscaling
            // stays and settling ends.
            if (Math.Abs(min - targetMin) <= double.Epsilon &&
                Math.Abs(max - targetMax) <= double.Epsilon)
            {
                return false;
            }

            _yPriceAxis.SetOrdinaryCandleDisplayRange(min, max);
            return true;
        }

        bool settlingPriceAxis = UpdatePriceAxis(visibleCount, mainPlot.Height);
        // Widening a label column shrinks the plot, which can change the visible count and price
        // range. Each pass therefore re-reads the plot and recomputes the axis, for at most two
        // extra passes.
        for (int pass = 0; pass < MaxAxisWidthAdjustmentPasses && ExpandAxisWidthForLabels(); pass++)
        {
            mainPlot = _plotArea.MainPlotArea;
            visibleEnd = _viewPort.GetVisibleEndIndex(mainPlot.Width, totalCount);
            visibleCount = Math.Max(0, visibleEnd - _cachedVisibleStart);
            settlingPriceAxis = UpdatePriceAxis(visibleCount, mainPlot.Height);
        }

        // A moved axis changes the price readout under a visible crosshair, so observers are
        // notified after this render.
        if (dampPriceAxis &&
            (_yPriceAxis.MinPrice != previousMin || _yPriceAxis.MaxPrice != previousMax) &&
            HasRenderableCrosshair)
        {
            QueueCrosshairStateChangedAfterRender();
        }
        // Stored only while the axis is still settling; zero ends the damping loop in
        // QueuePriceAxisDampingFrame.
        _lastPriceAxisDampingFrame = settlingPriceAxis ? frameTimestamp : 0;
        _cachedVisibleEnd = visibleEnd;

        // Sub-charts scale over the same visible window and receive the candle price-range lookup.
        _subChartManager.AutoScaleAllSubCharts(_cachedVisibleStart, visibleCount, _plotArea,
            GetCandlePriceRange);
        _cachedTimeLabels = _timeScale.GetGridLabels(
            _viewPort, _dataSource.Candles, mainPlot.Width, 8, _dataSource.Period);

        // Main grid line info exists for the ordinary axis or when a display reference price is
        // set. Otherwise null makes DrawChartBackground fall back to the grid renderer's own
        // horizontal lines.
        if (_yPriceAxis.CoordinateType == YAxisCoordinateType.Ordinary || _dataSource.DisplayReferencePrice > 0)
            return GetMainGridLineInfos();
        else
            return null;
    }

    private void QueuePriceAxisDampingFrame()
    {
        // Nothing is queued when settling has ended, a frame is already pending, or the control is
        // detached.
        if (_lastPriceAxisDampingFrame == 0 || _priceAxisFrameQueued ||
            _pixelGridRoot is not { } root)
        {
            return;
        }

        _priceAxisFrameQueued = true;
        int generation = _priceAxisFrameGeneration;
        // The callback compares the generation captured here, so a detach in between discards it.
        // It requests a full refresh only if the axis is still settling.
        root.RequestAnimationFrame(_ =>
        {
            if (generation != _priceAxisFrameGeneration)
                return;

            _priceAxisFrameQueued = false;
            if (_lastPriceAxisDampingFrame != 0)
                RequestRefresh(ChartInvalidationKind.Full);
        });
    }

    private void DrawChartBackground(DrawingContext dc, Rect bounds, Rect mainPlot,
        IReadOnlyList<GridLineInfo>? mainGridLines)
    {
        // Draws the background fill; then vertical and horizontal grids, dividers and limit lines
        // clipped to the main plot; then grids for each sub-chart that has a Y axis.
        dc.DrawRectangle(_theme.Background, null, bounds);

        using (dc.PushClip(mainPlot))
        {
            _gridRenderer.DrawVertical(dc, _cachedTimeLabels, mainPlot, _theme.GridPen);
            if (mainGridLines != null)
                DrawAlignedMainGridLines(dc, _yPriceAxis, mainPlot, mainGridLines);
            else
                _gridRenderer.DrawHorizontal(dc, _yPriceAxis, mainPlot, _theme.GridPen,
                    minPixelSpacing: MainYAxisMinimumLabelSpacing, maxLines: 6);
            DrawTradingDayDividers(dc, mainPlot);
            DrawLimitPriceLines(dc, mainPlot);
        }

        for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
        {
            var subArea = _plotArea.SubPlotAreas[i];
            var subYAxis = _subChartManager.GetYAxisForSubIndex(i);
            if (subYAxis is null) continue;

            using (dc.PushClip(subArea))
            {
                _gridRenderer.DrawVertical(dc, _cachedTimeLabels, subArea, _theme.GridPen);
                _gridRenderer.DrawHorizontal(dc, subYAxis, subArea, _theme.GridPen,
                    minPixelSpacing: MainYAxisMinimumLabelSpacing, maxLines: 6);
            }
        }
    }

    private void DrawChartChrome(DrawingContext dc, Rect bounds, Rect mainPlot,
        IReadOnlyList<GridLineInfo>? mainGridLines)
    {
        var axisPosition = _yPriceAxis.Position;
        // Price labels appear only when there is data and the axis position includes that side;
        // DoubleSide shows both.
        bool showLeftMain = _dataSource.Count > 0 &&
                            (axisPosition == AxisPosition.Left || axisPosition == AxisPosition.DoubleSide);
        bool showRightMain = _dataSource.Count > 0 &&
                             (axisPosition == AxisPosition.Right || axisPosition == AxisPosition.DoubleSide);
        var axisLabelGridLines = showLeftMain || showRightMain
            ? GetMainAxisLabelGridLineInfos(mainGridLines)
            : Array.Empty<GridLineInfo>();

        if (showLeftMain)
            DrawMainAxisPriceLabels(dc, axisLabelGridLines, _plotArea.LeftAxisArea,
                _theme.Typeface, _theme.FontSize, _dataSource.Security, isRightAligned: true);

        for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
        {
            var yAxis = _subChartManager.GetYAxisForSubIndex(i);
            if (yAxis is null) continue;
            var secondaryYAxis = _subChartManager.GetSecondaryYAxisForSubIndex(i);
            // A sub-chart with a secondary axis shows both side axes even when the main axis is on
            // one side only; the right side then uses the secondary axis.
            bool showDualLeft = secondaryYAxis != null;

            bool showSubLeft = _dataSource.Count > 0 &&
                (showLeftMain || showDualLeft);
            bool showSubRight = _dataSource.Count > 0 &&
                (showRightMain || showDualLeft);
            // The index checks cover sub axis area lists that are shorter than the sub plot list.
            if (showSubLeft && i < _plotArea.SubLeftAxisAreas.Count)
            {
                _axisRenderer.DrawYAxisIndicatorLeft(dc, yAxis, _plotArea.SubLeftAxisAreas[i],
                    _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, maxLines: 3);
            }
            if (showSubRight && i < _plotArea.SubRightAxisAreas.Count)
            {
                var rightYAxis = secondaryYAxis ?? yAxis;
                _axisRenderer.DrawYAxisIndicatorRight(dc, rightYAxis, _plotArea.SubRightAxisAreas[i],
                    _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, maxLines: 3);
            }
        }

        if (showRightMain)
            DrawMainAxisPriceLabels(dc, axisLabelGridLines, _plotArea.RightAxisArea,
                _theme.Typeface, _theme.FontSize, _dataSource.Security, isRightAligned: false);

        // Chrome is painted above the candles: main and sub axis labels, panel splitters and the
        // time axis.
        DrawPanelSplitters(dc, bounds);

        _axisRenderer.DrawXAxis(dc, _cachedTimeLabels, _plotArea.BottomAxisArea,
            _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, mainPlot.Left);
    }

    private bool ExpandAxisWidthForLabels()
    {
        // Returns true when the widths changed, which tells UpdateDecorationLayout to run another
        // pass.
        var axisPosition = _yPriceAxis.Position;
        bool showLeftMain = axisPosition == AxisPosition.Left || axisPosition == AxisPosition.DoubleSide;
        bool showRightMain = axisPosition == AxisPosition.Right || axisPosition == AxisPosition.DoubleSide;
        if (!showLeftMain && !showRightMain)
        {
            // With no main price axis, AxisPosition.Hide uses NoneAxisWidth on both sides, and any
            // other position uses 0.
            double noAxisWidth = axisPosition == AxisPosition.Hide ? ChartHelpers.NoneAxisWidth : 0;
            return ApplyAxisWidthsIfChanged(noAxisWidth, noAxisWidth);
        }

        // With a widest label of 52 px plus 8 of padding, 60 is needed: a smaller default grows to
        // 60, a larger default is kept. A hidden side gets NoneAxisWidth.
        double requiredPriceAxisWidth = CalculateRequiredPriceAxisWidth();
        double leftWidth = showLeftMain ? Math.Max(ChartHelpers.LeftAxisWidth, requiredPriceAxisWidth) : ChartHelpers.NoneAxisWidth;
        double rightWidth = showRightMain ? Math.Max(ChartHelpers.RightAxisWidth, requiredPriceAxisWidth) : ChartHelpers.NoneAxisWidth;
        return ApplyAxisWidthsIfChanged(leftWidth, rightWidth);
    }

    private double CalculateRequiredPriceAxisWidth()
    {
        double width = 0;
        // Uses the same label list, formatting and layout cache as DrawMainAxisPriceLabels, so
        // measured and drawn widths agree.
        foreach (var gridLine in GetMainAxisLabelGridLineInfos())
        {
            string text = AxisRenderer.FormatPrice(gridLine.Price, _dataSource.Security,
                _yPriceAxis.CoordinateType, _yPriceAxis.PercentBasePrice);
            var layout = GetMainAxisLabelLayout(text, gridLine.LabelBrush ?? _theme.AxisLabelBrush,
                _theme.Typeface, _theme.FontSize);
            width = Math.Max(width, layout.Width + PriceAxisLabelHorizontalPadding);
        }
        return width;
    }

    private void DrawAlignedMainGridLines(DrawingContext dc, YAxis yAxis, Rect plotArea,
        IReadOnlyList<GridLineInfo> gridLineInfos)
    {
        // Draws at the same prices the axis labels use, so grid lines and labels line up.
        if (!_gridRenderer.ShowHorizontalLines)
            return;

        double topBoundary = ChartHelpers.fix_delta_value(plotArea.Top);
        double bottomBoundary = ChartHelpers.fix_delta_value(plotArea.Bottom);
        foreach (var gridLine in gridLineInfos)
        {
            double y = ChartHelpers.fix_delta_value(yAxis.PriceToY(gridLine.Price) + plotArea.Top);
            if (y < plotArea.Top || y > plotArea.Bottom)
                continue;
            // Lines outside the plot, or within 0.1 px of its top or bottom edge, are left out.
            if (Math.Abs(y - topBoundary) < 0.1 || Math.Abs(y - bottomBoundary) < 0.1)
                continue;

            dc.DrawLine(_theme.GridPen, new Point(plotArea.Left, y), new Point(plotArea.Right, y));
        }
    }

    private IReadOnlyList<GridLineInfo> GetMainGridLineInfos()
    {
        // Ordinary axes take a total label count; other coordinate types take a count of lines on
        // each side of the reference price. Both get rise, fall and neutral brushes for the
        // labels.
        if (_yPriceAxis.CoordinateType == YAxisCoordinateType.Ordinary)
        {
            double displayReference = _dataSource.DisplayReferencePrice;
            return _yPriceAxis.GetOrdinaryCandleGridLines(
                displayReference > 0 ? displayReference : double.NaN,
                _theme.RiseFill,
                _theme.FallFill,
                _theme.AxisLabelBrush,
                GetAdaptiveMainYAxisTotalLabelCount(),
                MainYAxisMinimumLabelSpacing);
        }

        return _yPriceAxis.GetGridLineInfos(
            _dataSource.DisplayReferencePrice,
            _theme.RiseFill,
            _theme.FallFill,
            _theme.AxisLabelBrush,
            GetAdaptiveMainYAxisSideLineCount(),
            MainYAxisMinimumLabelSpacing);
    }

    private IReadOnlyList<GridLineInfo> GetMainAxisLabelGridLineInfos(
        IReadOnlyList<GridLineInfo>? mainGridLines = null)
    {
        // Without ordinary coordinates or a reference price, the labels come from plain grid
        // prices (up to 6), all drawn with the neutral label brush.
        mainGridLines ??= _yPriceAxis.CoordinateType != YAxisCoordinateType.Ordinary &&
                          _dataSource.DisplayReferencePrice <= 0
            ? _yPriceAxis.GetGridPrices(maxLines: 6, MainYAxisMinimumLabelSpacing)
                .Select(price => new GridLineInfo(price, _theme.AxisLabelBrush))
                .ToList()
            : GetMainGridLineInfos();

        // Grid labels that coincide with a shown limit-up or limit-down price are dropped, so that
        // value is not labelled twice.
        var settings = ChartDisplaySettings.Instance;
        return FilterLimitPriceAxisLabels(
            mainGridLines,
            _dataSource.UpperLimit,
            _dataSource.LowerLimit,
            settings.ShowLimitUpLine,
            settings.ShowLimitDownLine);
    }

    private static IReadOnlyList<GridLineInfo> FilterLimitPriceAxisLabels(
        IReadOnlyList<GridLineInfo> gridLines,
        double upperLimit,
        double lowerLimit,
        bool showUpper,
        bool showLower)
    {
        // Copy on first drop: the input list is returned as is when nothing matches. At the first
        // match the preceding items are copied and later non-matching items appended; grid prices
        // 9, 10, 11 with a shown upper limit of 11 return 9 and 10.
        List<GridLineInfo>? filtered = null;
        for (int i = 0; i < gridLines.Count; i++)
        {
            var gridLine = gridLines[i];
            bool duplicateLimit =
                (showUpper && IsSameReferencePrice(gridLine.Price, upperLimit)) ||
                (showLower && IsSameReferencePrice(gridLine.Price, lowerLimit));
            if (duplicateLimit)
            {
                filtered ??= gridLines.Take(i).ToList();
                continue;
            }

            filtered?.Add(gridLine);
        }

        return filtered ?? gridLines;
    }

    /// <summary>
    /// The tolerance scales with the reference: 1e-10 for prices up to 1, 1e-8 around 100. A
    /// non-finite reference never matches.
    /// </summary>
    private static bool IsSameReferencePrice(double price, double reference) =>
        double.IsFinite(reference) &&
        Math.Abs(price - reference) <= Math.Max(1, Math.Abs(reference)) * 1e-10;

    private void DrawLimitPriceLines(DrawingContext context, Rect plotArea)
    {
        var settings = ChartDisplaySettings.Instance;
        // Passing NaN for a hidden line makes DrawLimitPriceLine return at its range check.
        DrawLimitPriceLine(context, plotArea,
            settings.ShowLimitUpLine ? _dataSource.UpperLimit : double.NaN, _theme.RiseFill);
        DrawLimitPriceLine(context, plotArea,
            settings.ShowLimitDownLine ? _dataSource.LowerLimit : double.NaN, _theme.FallFill);
    }

    private void DrawLimitPriceLine(DrawingContext context, Rect plotArea, double price, IBrush brush)
    {
        // 默认产品在涨跌停价真正进入当前主价格范围时才绘制涨跌停价线。
        if (!IsLimitPriceWithinAxisRange(price, _yPriceAxis.MinPrice, _yPriceAxis.MaxPrice))
            return;

        // PriceToY gives a plot-relative y, which is shifted here into control coordinates.
        double y = _yPriceAxis.PriceToY(price) + plotArea.Top;
        // 通用原点坐标可以使默认平移与自动缩放产生非有限映光；在使用该浮点值排序或绘制前
        // 拒绝它，避免 NaN/Infinity 变成异常或绘制范围之外的幻影线条。
        if (!double.IsFinite(y) || y < plotArea.Top - 0.5 || y > plotArea.Bottom + 0.5)
            return;

        // The half-pixel tolerance above accepts lines on the edge. The adjusted y is then clamped
        // into the plot so such lines stay visible.
        double drawY = Math.Clamp(ChartHelpers.fix_delta_value(y), plotArea.Top, plotArea.Bottom);
        // Dashed 4 on and 3 off, one pixel wide, in the rise or fall fill colour.
        var pen = new Pen(brush, 1.0, new DashStyle([4d, 3d], 0));
        context.DrawLine(pen, new Point(plotArea.Left, drawY), new Point(plotArea.Right, drawY));
    }

    /// <summary>
    /// Rejects non-finite values and an inverted axis range before comparing.
    /// </summary>
    private static bool IsLimitPriceWithinAxisRange(double price, double min, double max) =>
        double.IsFinite(price) && double.IsFinite(min) && double.IsFinite(max) &&
        min <= max && price >= min && price <= max;

    private int GetAdaptiveMainYAxisTotalLabelCount()
    {
        // A 45 px plot gives floor(4.5) + 1 = 5 labels; 200 px gives 21, clamped to 9; a zero
        // height gives the minimum of 3.
        double plotHeight = _plotArea.MainPlotArea.Height;
        if (plotHeight <= 0)
            return MainYAxisMinimumTotalLabels;

        int count = (int)Math.Floor(plotHeight / MainYAxisMinimumLabelSpacing) + 1;
        return Math.Clamp(count, MainYAxisMinimumTotalLabels, MainYAxisMaximumTotalLabels);
    }

    private int GetAdaptiveMainYAxisSideLineCount()
    {
        // Lines on each side of the reference are (total - 1) / 2 clamped to 1..4, so 9 total
        // gives 4 per side and 3 total gives 1.
        int totalCount = GetAdaptiveMainYAxisTotalLabelCount();
        return Math.Clamp((totalCount - 1) / 2, 1, 4);
    }

    private void DrawMainAxisPriceLabels(DrawingContext dc, IReadOnlyList<GridLineInfo> gridLineInfos,
        Rect axisArea, Typeface typeface, double fontSize, Security? security, bool isRightAligned)
    {
        // PriceToY yields a plot-relative y, offset here by the axis area's top.
        double y = axisArea.Top;
        foreach (var gridLine in gridLineInfos)
        {
            var brush = gridLine.LabelBrush;
            // Grid lines with no label brush get no label.
            if (brush == null) continue;

            double plotY = _yPriceAxis.PriceToY(gridLine.Price) + y;
            if (plotY < axisArea.Top || plotY > axisArea.Bottom)
                continue;

            string text = AxisRenderer.FormatPrice(gridLine.Price, security,
                _yPriceAxis.CoordinateType, _yPriceAxis.PercentBasePrice);
            var layout = GetMainAxisLabelLayout(text, brush, typeface, fontSize);
            // Each label is centred on its price line; labels whose centre falls outside the axis
            // area are skipped.
            double textY = plotY - layout.Height / 2;
            double x = isRightAligned
                ? axisArea.Right - layout.Width - MainAxisLabelMargin
                : axisArea.Left + MainAxisLabelMargin;

            // The margin-based x is corrected when a label wider than the column would spill past
            // either edge.
            if (x < axisArea.Left)
                x = axisArea.Left + MainAxisLabelMargin;
            else if (x + layout.Width > axisArea.Right)
                x = axisArea.Right - layout.Width - MainAxisLabelMargin;

            layout.Draw(dc, new Point(x, textY));
        }
    }

    private TextLayout GetMainAxisLabelLayout(string text, IBrush brush, Typeface typeface, double fontSize)
    {
        // Keyed by text, brush, typeface, size and current culture, so a change in any of these
        // yields a new layout.
        var key = (text, brush, typeface, fontSize, CultureInfo.CurrentCulture);
        if (_mainAxisLabelLayouts.TryGetValue(key, out var cached))
            return cached;

        // At the cap every cached layout is disposed and the cache restarts empty.
        if (_mainAxisLabelLayouts.Count >= MaxMainAxisLabelLayouts)
            ClearMainAxisLabelLayouts();

        var layout = new TextLayout(
            text,
            typeface,
            fontSize,
            brush,
            textAlignment: Avalonia.Media.TextAlignment.Left,
            textWrapping: TextWrapping.NoWrap);
        _mainAxisLabelLayouts.Add(key, layout);
        return layout;
    }

    private void ClearMainAxisLabelLayouts()
    {
        foreach (var layout in _mainAxisLabelLayouts.Values)
            layout.Dispose();
        _mainAxisLabelLayouts.Clear();
    }

    private bool ApplyAxisWidthsIfChanged(double leftWidth, double rightWidth)
    {
        // Changes under half a pixel are ignored, which also keeps rounding noise from repeating
        // the layout passes.
        if (Math.Abs(_plotArea.LeftAxisWidth - leftWidth) < 0.5 &&
            Math.Abs(_plotArea.RightAxisWidth - rightWidth) < 0.5)
        {
            return false;
        }

        _plotArea.LeftAxisWidth = leftWidth;
        _plotArea.RightAxisWidth = rightWidth;
        _plotArea.RecalculateWithSize(Bounds.Size);
        // After the plot resizes, the crosshair X is clamped into the new plot and plugins are
        // resynced if it moved. The state notification is queued and candle geometry rebuilt
        // because x positions changed.
        if (ClampCrosshairXToMainPlot())
            SyncPluginContexts();
        QueueCrosshairStateChangedAfterRender();
        _candleRenderer.Invalidate();
        return true;
    }

    private void DrawFullChart(DrawingContext dc, Rect bounds, Rect mainPlot,
        bool drawDecorationsDirectly, IReadOnlyList<GridLineInfo>? mainGridLines)
    {
        // Layer order: background (cached or already drawn), Background plugins, then candles,
        // overlays and main indicators clipped to the plot, sub-chart indicators, Indicator and
        // Drawing plugins, chrome, and finally Annotation plugins.
        if (!drawDecorationsDirectly)
            _backgroundLayerCache?.Draw(dc);


        RenderRegularPlugins(dc, mainPlot, ChartRenderLayer.Background);

        var context = GetCandleStyleContext(CandleDisplayType);
        context.PixelGrid = CandlePixelGrid.FromVisual(this);
        // Damped frames pass no historical revision; other frames pass the data source's current
        // revision.
        context.HistoricalRevision = drawDecorationsDirectly ? null : _dataSource.HistoricalRevision;
        using (dc.PushClip(mainPlot))
        {
            // Strategies that draw relative to the previous close receive it before drawing.
            if (_candleRenderer.CurrentStrategy is IPreCloseInitializable preCloseStrategy)
                preCloseStrategy.Initialize(_dataSource.PreClose);

            // HollowBlock is drawn even when the visible window is empty; other types need at
            // least one visible candle.
            if (_cachedVisibleEnd > _cachedVisibleStart || CandleDisplayType == CandleDisplayType.HollowBlock)
            {
                _candleRenderer.DrawRange(dc, _dataSource.Candles,
                    _cachedVisibleStart, _cachedVisibleEnd, _viewPort, _yPriceAxis, mainPlot, context);
            }

            if (_dataSource.Overlays.Count > 0)
                DrawOverlayCandles(dc, mainPlot, context);

            foreach (var (name, (engine, result)) in _mainIndicators)
            {
                if (result == null || !result.IsValid) continue;
                _formulaRenderer.Render(dc, result, _cachedVisibleStart, _cachedVisibleEnd,
                    _viewPort, _yPriceAxis, mainPlot,
                    getBarPriceRange: GetCandlePriceRange);
            }
        }

        for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
        {
            var subArea = _plotArea.SubPlotAreas[i];
            using (dc.PushClip(subArea))
            {
                var subYAxis = _subChartManager.GetYAxisForSubIndex(i);
                // Sub-charts whose special plugin provides dual Y axes are drawn through the
                // plugin layers, so formula rendering is skipped for them.
                if (_subChartManager.GetSpecialPlugin(i) is IDualYAxisProvider)
                    continue;

                var subResult = _subChartManager.GetFormulaResultForSubIndex(i);
                if (subYAxis != null && subResult != null)
                {
                    _formulaRenderer.Render(dc, subResult, _cachedVisibleStart, _cachedVisibleEnd,
                        _viewPort, subYAxis, subArea,
                        getBarRiseState: (index) =>
                        {
                            var candle = _dataSource[index];
                            return candle?.IsUp;
                        });
                }
            }
        }

        RenderRegularPlugins(dc, mainPlot, ChartRenderLayer.Indicator);
        RenderRegularPlugins(dc, mainPlot, ChartRenderLayer.Drawing);
        if (drawDecorationsDirectly)
            DrawChartChrome(dc, bounds, mainPlot, mainGridLines);
        else
            _overlayLayerCache?.Draw(dc);
        RenderRegularPlugins(dc, mainPlot, ChartRenderLayer.Annotation);

    }

    private (double low, double high)? GetCandlePriceRange(int index)
    {
        // Null for indices outside the series or for a missing candle.
        if (index < 0 || index >= _dataSource.Count || _dataSource[index] is not { } candle)
            return null;

        return (candle.High, candle.Low);
    }

    private static bool ShouldSplitLastCandleForRealtime(CandleDisplayType displayType)
    {
        // The bar-like display types that are drawn on the candle pixel grid; see
        // UsesCandlePixelGrid.
        return displayType is CandleDisplayType.Candle
            or CandleDisplayType.Solid
            or CandleDisplayType.SimpleColumnar
            or CandleDisplayType.HollowBlock;
    }

    /// <summary>
    /// Draws each overlay as wick lines plus bodies, scaled by the same first-visible-match rule as
    /// ExpandYAxisForOverlays. The visible window is read straight from the viewport.
    /// </summary>
    private void DrawOverlayCandles(DrawingContext dc, Rect mainPlot, CandleStyleContext context)
    {
        if (_dataSource.Overlays.Count == 0)
            return;

        var sourceCandles = _dataSource.Candles;
        if (sourceCandles.Count == 0)
            return;

        int visibleStart = _viewPort.VisibleStartIndex;
        int visibleEnd = _viewPort.GetVisibleEndIndex(mainPlot.Width, sourceCandles.Count);
        TimeSpan? visibleCandleInterval = GetVisibleCandleInterval();

        foreach (var overlay in _dataSource.Overlays)
        {
            var overlayCandles = overlay.Candles;
            if (overlayCandles.Count == 0)
                continue;

            // 只取当前可见窗口第一根匹配K线的收盘价用于对齐。
            // 可见窗口 ≥1 根时可所见即所得（此路径）；窗口为 0（未 Layout）或 EnsureThreeScreenHistory
            // 预加载模式下走 OverlayManager.AlignAllOverlaysToAllVisibleAnchor 全量对齐。
            double referenceClose = double.NaN;
            double visibleOverlayClose = double.NaN;
            for (int i = visibleStart; i < visibleEnd; i++)
            {
                var sourceCandle = sourceCandles[i];
                int overlayIndex = FindOverlayCandleIndexByTime(overlayCandles, sourceCandle.Time, visibleCandleInterval);
                if (overlayIndex >= 0)
                {
                    if (overlayCandles[overlayIndex].Close <= 0 || sourceCandle.Close <= 0)
                        continue;

                    referenceClose = sourceCandle.Close;
                    visibleOverlayClose = overlayCandles[overlayIndex].Close;
                    break;
                }
            }

            if (double.IsNaN(referenceClose) || visibleOverlayClose == 0)
                continue;

            double priceScale = referenceClose / visibleOverlayClose;

            var brush = Themes.Brushes[overlay.ColorKey];
            var pen = new Pen(brush, 1);
            var lineGeometry = new StreamGeometry();
            var fillGeometry = new StreamGeometry();
            bool hasLineGeometry = false;
            bool hasFillGeometry = false;
            using (var lineCtx = lineGeometry.Open())
            using (var fillCtx = fillGeometry.Open())
            {
                // All bodies of one overlay go into one filled geometry and all wicks into one
                // line geometry, so each overlay costs at most two draw calls.
                fillCtx.SetFillRule(FillRule.EvenOdd);
                for (int i = visibleStart; i < visibleEnd; i++)
                {
                    var sourceCandle = sourceCandles[i];
                    int ovIndex = FindOverlayCandleIndexByTime(
                        overlayCandles,
                        sourceCandle.Time,
                        visibleCandleInterval);
                    if (ovIndex < 0)
                        continue;

                    var oc = overlayCandles[ovIndex];
                    double x = _timeScale.IndexToX(i, _viewPort) + mainPlot.Left;
                    double barW = _viewPort.CandleWidth;
                    // The wick sits at x + (width - 1) / 2: a 7 px candle at x = 100 has its wick
                    // at 103.
                    double centerX = x + (barW - 1) / 2;

                    double highY = _yPriceAxis.PriceToY(oc.High * priceScale);
                    double lowY = _yPriceAxis.PriceToY(oc.Low * priceScale);

                    lineCtx.BeginFigure(new Point(centerX, highY), false);
                    lineCtx.LineTo(new Point(centerX, lowY), true);
                    lineCtx.EndFigure(false);
                    hasLineGeometry = true;

                    // Bodies are added only for candles wider than one pixel. Each body is at
                    // least 1 px tall, so an open equal to the close still shows.
                    if (barW > 1)
                    {
                        double openTopY = _yPriceAxis.PriceToY(oc.BodyTop * priceScale);
                        double openBottomY = _yPriceAxis.PriceToY(oc.BodyBottom * priceScale);
                        double bodyH = Math.Max(1, openBottomY - openTopY);

                        var topLeft = new Point(x, openTopY);
                        var topRight = new Point(x + barW, openTopY + bodyH);
                        // The body corners go through ChartHelpers pixel helpers before the
                        // rectangle is built.
                        topLeft = topLeft.WithX(ChartHelpers.fix_delta_value(topLeft.X)).WithY(ChartHelpers.fix_delta_value(topLeft.Y));
                        topRight = topRight.WithX(ChartHelpers.fix_delta_x_value(topRight.X)).WithY(ChartHelpers.fix_delta_value(topRight.Y));

                        var rect = new Rect(topLeft, topRight);
                        fillCtx.BeginFigure(rect.TopLeft, true);
                        fillCtx.LineTo(rect.TopRight, true);
                        fillCtx.LineTo(rect.BottomRight, true);
                        fillCtx.LineTo(rect.BottomLeft, true);
                        fillCtx.EndFigure(true);
                        hasFillGeometry = true;
                    }
                }
            }

            // Each geometry is drawn only if it received a figure. Bodies are filled with the
            // overlay brush and outlined with the same pen as the wicks.
            if (hasLineGeometry)
                dc.DrawGeometry(null, pen, lineGeometry);
            if (hasFillGeometry)
                dc.DrawGeometry(brush, pen, fillGeometry);
        }
    }

    internal static int FindOverlayCandleIndexByTime(
        IReadOnlyList<CandleItem> candles,
        DateTime time,
        TimeSpan? candleInterval)
    {
        // Expects overlay candles sorted ascending by time. An exact time match wins; otherwise
        // left ends at the insertion point, the first candle later than the time.
        int left = 0;
        int right = candles.Count - 1;
        while (left <= right)
        {
            int mid = left + (right - left) / 2;
            if (candles[mid].Time == time)
                return mid;

            if (candles[mid].Time < time)
                left = mid + 1;
            else
                right = mid - 1;
        }

        // Without a positive interval there is no tolerance, so only exact matches count.
        if (candleInterval is not { Ticks: > 0 } interval)
            return -1;

        // Daily or longer periods match by calendar date, trying the insertion point first and
        // then its predecessor.
        if (interval >= TimeSpan.FromDays(1))
        {
            if (left < candles.Count && candles[left].Time.Date == time.Date)
                return left;

            int rightIndex = left - 1;
            if (rightIndex >= 0 && candles[rightIndex].Time.Date == time.Date)
                return rightIndex;

            return -1;
        }

        // Intraday, the nearer of the two neighbours wins if it is within one interval. With a
        // 5-minute interval, overlay candles at 10:00 and 10:05 and a query at 10:03, the
        // distances are 3 and 2 minutes, so 10:05 is returned. A query at 10:20 with the last
        // candle at 10:05 is 15 minutes off and returns -1.
        int bestIndex = -1;
        long bestDeltaTicks = long.MaxValue;
        void TryUseCandidate(int index)
        {
            if (index < 0 || index >= candles.Count)
                return;

            long deltaTicks = Math.Abs(candles[index].Time.Ticks - time.Ticks);
            // On a tie the first candidate tried, the later neighbour, is kept.
            if (deltaTicks >= bestDeltaTicks)
                return;

            bestDeltaTicks = deltaTicks;
            bestIndex = index;
        }

        TryUseCandidate(left);
        TryUseCandidate(left - 1);

        return bestDeltaTicks <= interval.Ticks ? bestIndex : -1;
    }

    internal TimeSpan? GetVisibleCandleInterval()
    {
        // Null for an empty series; otherwise the smallest positive gap in the visible window.
        var candles = _dataSource.Candles;
        if (candles.Count == 0)
            return null;

        int start = _viewPort.VisibleStartIndex;
        int end = _viewPort.GetVisibleEndIndex(_plotArea.MainPlotArea.Width, candles.Count);
        return InferCandleInterval(candles, start, end);
    }

    internal static TimeSpan? InferCandleInterval(IReadOnlyList<CandleItem> candles, int startIndex, int endIndex)
    {
        // Returns the smallest positive gap between neighbours in [startIndex, endIndex); times
        // 9:30, 9:31, 9:33 give 1 minute. Non-positive gaps are skipped, and fewer than two
        // candles give null. The end is raised to at least begin + 1 and capped at the count.
        int begin = Math.Max(0, startIndex);
        int end = Math.Min(candles.Count, Math.Max(begin + 1, endIndex));
        TimeSpan? interval = null;

        for (int i = begin + 1; i < end; i++)
        {
            var delta = candles[i].Time - candles[i - 1].Time;
            if (delta <= TimeSpan.Zero)
                continue;

            if (interval == null || delta < interval.Value)
                interval = delta;
        }

        return interval;
    }
    #endregion

    #region 输入事件

    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Declared async void because it awaits the context menu; the catch logs failures so they
        // do not reach the dispatcher.
        try
        {
            base.OnPointerPressed(e);
            // Any press ends a wheel gesture and drops a queued wheel zoom before anything else.
            _wheelGestureSession.Reset();
            CancelWheelZoomFrame();
            // Panel splitters take the press first, then each pointer-intercepting plugin in
            // order. The first plugin that handles it stops the chain.
            if (TryHandlePanelSplitterPressed(e))
                return;
            foreach (var plugin in _pluginHost.Plugins)
            {
                if (plugin is not IPointerInputInterceptor interceptor) continue;
                bool handled = interceptor.TryHandlePressed(e);
                // 插件声明了自定义光标，立即应用——不等 OnPointerMoved，
                // 否则 Pressed → Released 同一帧会被 Released 的恢复逻辑覆盖掉。
                ApplyPluginRequestedCursor(interceptor);
                if (handled)
                {
                    e.Handled = true;
                    return;
                }
            }

            // Focus is taken so arrow keys and shortcuts reach OnKeyDown.
            Focus();

            var pos = e.GetPosition(this);
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // A double click reports the action and tries to open the history trend for the
                // clicked candle. It then resets the press so no drag follows, leaves the hand
                // cursor and consumes the event.
                if (e.ClickCount == 2)
                {
                    Cbas.ReportMouseAction("K线图", CbasMouseInput.DoubleClick, "主图区域", "双击");
                    TryOpenHistoryTrend(pos, e);

                    // 双击启用十字线
                    _pointerState = ChartPointerState.Idle;
                    _pressedMousePos = new Point(double.NaN, double.NaN);
                    EnableCrosshairTracking();
                    SetCrosshairVisibility(visible: true, clearHoverIndex: false, notifyStateChanged: false);
                    RequestRefresh(ChartInvalidationKind.Interaction);
                    e.Handled = true;

                    // 双击手动控制十字线，这里不使用 cursor 的鼠标标识
                    if (IsCrosshairEnabled)
                    {
                        SetCrosshairVisibility(visible: false, clearHoverIndex: true, notifyStateChanged: true);
                        DisableCrosshairTracking();
                    }
                    Cursor = HandCursor;
                    return;
                }

                // A single left press only arms a possible drag. Capturing the pointer keeps move
                // and release events arriving after the pointer leaves the control.
                _pointerState = ChartPointerState.Pressed;
                _lastMousePos = pos;
                _pressedMousePos = pos;
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }

            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            {
                // The mouse right button opens the menu here; other pointer types use
                // OnRightTapped.
                await OpenContextMenuAsync();
                e.Handled = true;
                return;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CandleDrawingControl] OnPointerPressed failed: {ex}");
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // The drawing-plugin cursor is reset on every move; plugins may set it again below.
        RestoreDrawingPluginMovedCursor();
        if (TryHandlePanelSplitterMoved(e))
            return;
        foreach (var plugin in _pluginHost.Plugins)
        {
            if (plugin is not IPointerInputInterceptor interceptor) continue;
            bool handled = interceptor.TryHandleMoved(e);
            ApplyPluginRequestedCursor(interceptor);
            // ApplyDrawingPluginMovedCursor also runs for an unhandled move when the plugin asks
            // for the hand cursor, so hover feedback works before a press.
            if (!handled && interceptor.RequestedCursorType == StandardCursorType.Hand)
            {
                ApplyDrawingPluginMovedCursor(interceptor, e);
            }
            if (handled)
            {
                e.Handled = true;
                ApplyDrawingPluginMovedCursor(interceptor, e);
                return;
            }
        }

        var pos = e.GetPosition(this);
        var invalidation = ChartInvalidationKind.None;

        if (IsPointerPressed)
        {
            // Pressed becomes Dragging once the pointer passes the threshold with the left button
            // held. From then on every move pans by its horizontal delta and skips crosshair work.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && !IsDragging &&
                HasExceededDragThreshold(pos))
            {
                _pointerState = ChartPointerState.Dragging;
            }
        }

        if (IsDragging)
        {
            double deltaX = pos.X - _lastMousePos.X;
            _lastMousePos = pos;
            ApplyPan(deltaX, pos);
            return;
        }

        if (IsCrosshairEnabled)
        {
            // PreClose3 的十字线创建/移动不依赖原生鼠标左键，尤其 Mac Trackpad 的拖动路径
            // 不一定表现为 left pressed。所以只要用户点击了十字线按钮，就应该恢复显示并
            // 跟随当前指针位置，不能继续要求鼠标左键处于按下状态。
            SetCrosshairVisibility(visible: true, notifyStateChanged: false);
            // Only a change of hovered candle forces an interaction redraw; a pure position change
            // yields None here.
            invalidation = UpdateCrosshair(pos).Invalidation;
        }

        RequestRefresh(invalidation);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (TryHandlePanelSplitterReleased(e))
            return;
        foreach (var plugin in _pluginHost.Plugins)
        {
            if (plugin is not IPointerInputInterceptor interceptor) continue;
            bool handled = interceptor.TryHandleReleased(e);
            ApplyPluginRequestedCursor(interceptor);
            if (handled)
            {
                e.Handled = true;
                return;
            }
        }

        // Plugin and splitter checks run even without a press; the chart's own release logic
        // applies only to a press that started here.
        if (!IsPointerPressed)
            return;

        // Read before the state is reset, since IsDragging derives from it.
        bool wasDragging = IsDragging;
        _pointerState = ChartPointerState.Idle;
        var pos = e.GetPosition(this);
        e.Pointer.Capture(null);

        // The end of a drag refreshes the crosshair at the release point; a click without a drag
        // toggles the crosshair.
        if (wasDragging)
        {
            if (IsCrosshairEnabled)
            {
                // 保持 pressed 作为创建/拖动触发状态，但十字线跟随时不能依赖 left-pressed 标记。
                // 触控板拖动在部分系统上不会表现为原生的鼠标左键按住移动事件。
                SetCrosshairVisibility(visible: true, notifyStateChanged: false);
                UpdateCrosshair(pos);
            }
        }
        else
        {
            Cursor = ArrowCursor;
            ToggleCrosshair(pos);
        }

        RequestRefresh(ChartInvalidationKind.Interaction);
        e.Handled = true;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        // Skipped when a child or class handler already consumed the wheel.
        if (e.Handled)
            return;

        var pos = e.GetPosition(this);

        // Ctrl+wheel zooms at once through the gesture path, bypassing both the wheel filter and
        // the frame coalescing.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            _wheelGestureSession.Reset();
            ApplyGestureScale(
                CandleTouchpadGestureMapping.GetModifiedWheelScale(e.Delta.Y),
                pos);
            e.Handled = true;
            return;
        }

        // For the filtered delta, a horizontal component pans and takes precedence; only a
        // vertical-only delta zooms.
        var filteredDelta = _wheelGestureSession.Filter(e.Delta, e.Timestamp);
        if (filteredDelta.X != 0)
        {
            // macOS Trackpad 的横向浏览在原生窗口下会转换为横向滚轮消息。
            // 60 像素保持与控件升级前的默认平移距离一致，避免另开一条速度设置路径。
            ApplyPan(filteredDelta.X * 60, pos);
        }
        else if (filteredDelta.Y != 0)
        {
            QueueWheelZoom(filteredDelta.Y, pos);
        }

        if (filteredDelta.Y > 0)
            Cbas.ReportMouseActionOnce("candle_roll_big", "K线图", CbasMouseInput.WheelUp, "滚轮缩放", "放大");
        else if (filteredDelta.Y < 0)
            Cbas.ReportMouseActionOnce("candle_roll_small", "K线图", CbasMouseInput.WheelDown, "滚轮缩放", "缩小");
        // The wheel is always consumed here, even when the filter returns zero.
        e.Handled = true;
    }

    private void OnPinch(object? sender, PinchEventArgs e)
    {
        // Invalid scales and already handled events are ignored.
        if (e.Handled || !CandleTouchpadGestureMapping.IsValidScale(e.Scale))
            return;

        // The pinch scale is cumulative over the gesture; the mapping turns it into the change
        // since the previous event, which is applied like any other gesture zoom. A pinch also
        // cancels a pending press or drag.
        double scaleChange = CandleTouchpadGestureMapping.GetPinchScale(e.Scale, _lastPinchScale);
        _lastPinchScale = e.Scale;
        _wheelGestureSession.Reset();
        _pointerState = ChartPointerState.Idle;
        ApplyGestureScale(scaleChange, e.ScaleOrigin);
        e.Handled = true;
    }

    private void OnPinchEnded(object? sender, PinchEndedEventArgs e)
    {
        _lastPinchScale = 1;
    }

    private void OnPointerTouchPadGestureMagnify(object? sender, PointerDeltaEventArgs e)
    {
        // Diagnostics count every magnify event that reaches the chart, handled or not, before the
        // early return.
        _gestureDiagnostics?.RecordChartEvent();
        if (e.Handled)
            return;

        _wheelGestureSession.Reset();
        ApplyGestureScale(
            CandleTouchpadGestureMapping.GetMagnifyScale(e.Delta),
            e.GetPosition(this));
        e.Handled = true;
    }

    private void OnWindowMagnifyObserved(object? sender, PointerDeltaEventArgs e)
    {
        // Observer only: records window-level magnify events landing inside this control's bounds
        // for diagnostics and never handles them.
        if (!IsEffectivelyVisible)
            return;

        if (Bounds is var bounds &&
            new Rect(bounds.Size).Contains(e.GetPosition(this)))
        {
            _gestureDiagnostics?.RecordWindowEvent(
                e.Source?.GetType().Name ?? "null");
        }
    }

    protected override async void OnRightTapped(TappedEventArgs e)
    {
        try
        {
            base.OnRightTapped(e);
            // Mouse right clicks are already handled in OnPointerPressed, so this opens the menu
            // only for other pointer types.
            if (e.Handled || e.Pointer.Type == PointerType.Mouse)
                return;

            await OpenContextMenuAsync();
            e.Handled = true;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CandleDrawingControl] OnRightTapped failed: {ex}");
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Ctrl+Z 撤销 / Ctrl+Y 重做 当前选中绘图工具（仅当工具支持该特性时）。不依赖菜单上下文。
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if ((e.Key == Key.Z || e.Key == Key.Y) &&
                _pluginHost.GetPlugin(ChartPluginType.DrawLine) is IDrawingFeatureUi featureUi)
            {
                if (e.Key == Key.Z) featureUi.Undo();
                else featureUi.Redo();
                RequestRefresh(ChartInvalidationKind.Full);
                e.Handled = true;
                return;
            }
        }

        // Key handling order is drawing undo/redo, delete selected drawings, the Alt+P ratio
        // shortcut, Escape to leave drawing mode, then arrows; each earlier branch returns. Back
        // and Delete are consumed even when nothing is selected.
        if (e.Key is Key.Back or Key.Delete)
        {
            _pluginHost.BroadcastEvent(ChartEventType.DrawingDeleteSelected);
            RequestRefresh(ChartInvalidationKind.Full);
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key == Key.P)
        {
            _pluginHost.BroadcastEvent(ChartEventType.ShortcutCandleShowRatio);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            if (_pluginHost.GetPlugin(ChartPluginType.DrawLine) is IDrawingFeatureUi drawingCancelUi)
            {
                drawingCancelUi.CancelActiveSession();
                drawingCancelUi.ExitDrawingMode();
                Cursor = ArrowCursor;
            }
            // Escape is consumed and requests a full refresh even when no drawing plugin is
            // present.
            RequestRefresh(ChartInvalidationKind.Full);
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            // Arrow keys are marked handled only when the move or zoom ran, which needs at least
            // one candle and, for zoom, a positive plot width.
            case Key.Left:
                if (MoveCrosshairBy(-1))
                {
                    Cbas.ReportKeyAction("K线图", CbasVirtualKey.Left, "十字线移动", "左键");
                    e.Handled = true;
                }
                break;
            case Key.Right:
                if (MoveCrosshairBy(1))
                {
                    Cbas.ReportKeyAction("K线图", CbasVirtualKey.Right, "十字线移动", "右键");
                    e.Handled = true;
                }
                break;
            case Key.Up:
                if (ZoomAroundCrosshair(1))
                {
                    Cbas.ReportKeyAction("K线图", CbasVirtualKey.Up, "键盘缩放", "放大");
                    e.Handled = true;
                }
                break;
            case Key.Down:
                if (ZoomAroundCrosshair(-1))
                {
                    Cbas.ReportKeyAction("K线图", CbasVirtualKey.Down, "键盘缩放", "缩小");
                    e.Handled = true;
                }
                break;
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        HandlePanelSplitterPointerExited();
    }

    private bool IsPointerInCrosshairHeaderArea(Point pointerPosition)
    {
        // The main and sub-chart header strips count as crosshair areas, so the crosshair can
        // follow a pointer hovering over the indicator headers.
        var mainHeaderArea = _plotArea.MainHeaderArea;
        if (mainHeaderArea.Contains(pointerPosition))
            return true;

        foreach (var subHeaderArea in _plotArea.SubHeaderAreas)
        {
            if (subHeaderArea.Contains(pointerPosition))
                return true;
        }

        return false;
    }

    internal void SyncCrosshairFromHeaderPointer(Point pointerPosition)
    {
        if (!IsCrosshairEnabled || !IsPointerInCrosshairHeaderArea(pointerPosition))
            return;

        // X maps to a candle index the same way as in the plot, and the pointer Y is passed on as
        // the requested crosshair Y.
        double mainLocalX = pointerPosition.X - _plotArea.MainPlotArea.Left;
        int index = _timeScale.XToIndex(mainLocalX, _viewPort);
        UpdateCrosshairFromIndex(index, pointerPosition.Y);
        RequestRefresh(ChartInvalidationKind.Interaction);
    }

    internal void HideCrosshairFromHostExit()
    {
        // Hides by suppressing the display, not by disabling tracking, so the crosshair comes back
        // with the pointer. The hover is reported as cleared only if one was set.
        if (!HasVisibleCrosshair)
            return;

        SetCrosshairDisplaySuppressed(
            suppressed: true,
            clearDisplayedHover: _hoveredCandleIndex is not null,
            notifyStateChanged: true);
        RequestRefresh(ChartInvalidationKind.Interaction);
    }

    internal void ResetCrosshairForSecurityChange()
    {
        // Clears the position, the hover and the pointer-tracking flag so nothing from the
        // previous security is shown or reported.
        CancelWheelZoomFrame();
        SetCrosshairVisibility(visible: false, clearHoverIndex: true, notifyStateChanged: true);
        _crosshairPos = default;
        _crosshairVM.IsTrackingPointer = false;
        RequestRefresh(ChartInvalidationKind.Interaction);
    }

    #endregion

    #region 交互动作

    private void TryOpenHistoryTrend(Point pos, PointerPressedEventArgs e)
    {
        // Only a double click on an existing, currently visible candle opens the history trend.
        // The event carries that candle's date, whether it is the last candle, and whether rights
        // adjustment is off.
        double mainLocalX = pos.X - _plotArea.MainPlotArea.Left;
        int clickedIndex = _timeScale.XToIndex(mainLocalX, _viewPort);
        if (clickedIndex < 0 || clickedIndex >= _dataSource.Count)
            return;

        int visibleEnd = _viewPort.GetVisibleEndIndex(_plotArea.MainPlotArea.Width, _dataSource.Count);
        if (clickedIndex < _viewPort.VisibleStartIndex || clickedIndex >= visibleEnd)
            return;

        var candle = _dataSource[clickedIndex];
        if (candle == null)
            return;

        _pluginHost.BroadcastEvent(ChartEventType.OpenHistoryTrend, new HistoryTrendEventArgs
        {
            Security = _dataSource.Security,
            HistoryDate = candle.Time.Date,
            IsFromDoubleClick = true,
            IsLatestCandle = clickedIndex == _dataSource.Count - 1,
            IsRightsOff = _rightAdjustmentType == AdjustmentType.None
        });
    }

    private async Task OpenContextMenuAsync()
    {
        // Menu state is copied from the control right before building. The watch list check is
        // awaited, so the menu opens only after it completes.
        _contextMenuBuilder.CurrentCandleType = CandleDisplayType;
        _contextMenuBuilder.CurrentAdjustmentType = _rightAdjustmentType;
        _contextMenuBuilder.IsInWatchList = await CheckIsInWatchListAsync();
        var menu = _contextMenuBuilder.Build();

        // Only one context menu is open at a time; an earlier one is closed.
        if (_contextMenu != null)
            _contextMenu.Close();

        _contextMenu = menu;
        _contextMenu.Placement = PlacementMode.Pointer;
        _contextMenu.Open(this);
    }

    private CrosshairUpdateResult UpdateCrosshair(Point pos)
    {
        // Outside the crosshair X range or vertical range, the display is suppressed rather than
        // hidden, and the hover is reported as cleared when one existed.
        if (!IsPointerInCrosshairXRange(pos) || !IsPointerInCrosshairVerticalRange(pos))
        {
            bool? cleared = _hoveredCandleIndex != null;
            return new CrosshairUpdateResult(
                SetCrosshairDisplaySuppressed(suppressed: true, clearDisplayedHover: cleared == true, notifyStateChanged: true),
                cleared == true);
        }

        double mainLocalX = pos.X - _plotArea.MainPlotArea.Left;
        int index = _timeScale.XToIndex(mainLocalX, _viewPort);
        var previousPos = _crosshairPos;
        var previousHover = _hoveredCandleIndex;
        int visibleEnd = _viewPort.GetVisibleEndIndex(_plotArea.MainPlotArea.Width, _dataSource.Count);

        // Over a visible candle, x snaps to that candle, y goes to the resolved plot position, and
        // the hover index is set.
        if (index >= _viewPort.VisibleStartIndex && index < visibleEnd)
        {
            bool wasSuppressed = SetCrosshairDisplaySuppressed(suppressed: false, notifyStateChanged: false);
            double x = _timeScale.IndexToX(index, _viewPort) + _plotArea.MainPlotArea.Left;
            double y = ResolveCrosshairYToNearestPlotEdge(pos.Y);
            var newPos = new Point(x, y);
            var newHover = index;

            bool hoverChanged = previousHover != newHover;
            bool positionChanged = !ArePointsClose(previousPos, newPos);
            _hoveredCandleIndex = index;
            _crosshairPos = newPos;
            SyncPluginContexts();

            // Same candle as before: only a moved point or the end of suppression triggers
            // notifications. The index is re-announced after suppression, and only then is the
            // interaction layer redrawn.
            if (!hoverChanged)
            {
                if (wasSuppressed)
                    CrosshairIndexChanged?.Invoke(index);
                if (positionChanged)
                    NotifyCrosshairStateChanged();
                else if (wasSuppressed)
                    NotifyCrosshairStateChanged();

                return new CrosshairUpdateResult(
                    PositionChanged: positionChanged || wasSuppressed,
                    HoverChanged: wasSuppressed);
            }

            // A newly hovered candle dispatches CrosshairMoved to plugins and raises
            // CrosshairIndexChanged and the state event.
            _pluginHost.DispatchEvent(ChartEventType.CrosshairMoved,
                new CrosshairMovedEventArgs
                {
                    Position = _crosshairPos,
                    HoveredCandleIndex = index
                });
            CrosshairIndexChanged?.Invoke(index);
            NotifyCrosshairStateChanged();
            return new CrosshairUpdateResult(true, true);
        }

        // Off the candle window, for example right of the last candle, the hover is cleared and
        // the crosshair follows the pointer's unsnapped x; plugins see index -1.
        if (previousHover != null)
        {
            _hoveredCandleIndex = null;
            CrosshairIndexChanged?.Invoke(null);
        }

        bool wasSuppressedHorizontalOnly = SetCrosshairDisplaySuppressed(suppressed: false, notifyStateChanged: false);
        double plotCenterY = ResolveCrosshairYToNearestPlotEdge(pos.Y);
        var horizontalOnlyPos = new Point(pos.X, plotCenterY);
        bool xPositionChanged = !ArePointsClose(previousPos, horizontalOnlyPos);
        _crosshairPos = horizontalOnlyPos;
        SyncPluginContexts();
        if (xPositionChanged)
        {
            _pluginHost.DispatchEvent(ChartEventType.CrosshairMoved,
                new CrosshairMovedEventArgs
                {
                    Position = _crosshairPos,
                    HoveredCandleIndex = -1
                });
        }

        if (xPositionChanged || wasSuppressedHorizontalOnly || previousHover != null)
            NotifyCrosshairStateChanged();

        // HoverChanged is true when a previous hover was cleared or the display came back, and
        // that drives the Interaction invalidation.
        return new CrosshairUpdateResult(
            xPositionChanged || wasSuppressedHorizontalOnly,
            previousHover != null || wasSuppressedHorizontalOnly);
    }

    public void LoadAndDisplay(IEnumerable<CandleItem> candles, DateTime lastRawCandleTime)
    {
        // Loading first resets all gesture state so a pending wheel zoom cannot act on the new
        // series. The view then jumps to the end, and plugins learn the new count.
        _wheelGestureSession.Reset();
        CancelWheelZoomFrame();
        _lastPinchScale = 1;
        _dataSource.LoadCandles(candles, lastRawCandleTime);
        RecomputeTradingDayDividerIndices();
        ScrollToEnd();
        _pluginHost.DispatchEvent(ChartEventType.DataLoaded,
            new DataLoadedEventArgs { CandleCount = _dataSource.Count });
    }

    public int PrependHistoricalCandles(IReadOnlyList<CandleItem> candles, bool invalidateVisual = true)
    {
        // Returns 0 with no further work when nothing was inserted.
        int insertedCount = _dataSource.PrependCandles(candles, invalidateVisual);
        if (insertedCount <= 0)
            return 0;

        RecomputeTradingDayDividerIndices();
        // The viewport start shifts by the inserted count so the same candles stay on screen. A
        // hovered index moves with them (10 becomes 110 after 100 candles are prepended), and the
        // crosshair is redrawn there.
        _viewPort.ShiftForPrependedData(insertedCount);
        if (_hoveredCandleIndex is { } hoveredIndex)
        {
            _hoveredCandleIndex = hoveredIndex + insertedCount;
            UpdateCrosshairFromIndex(_hoveredCandleIndex.Value);
        }

        RaiseViewPortChanged();
        return insertedCount;
    }

    /// <summary>
    /// 计算初始加载建议的请求数量（可见K线数 + 默认扩展K线数量）
    /// </summary>
    public int GetRecommendedInitialRequestCount()
    {
        // Uses the default extra count from ChartHelpers.
        return GetRecommendedInitialRequestCount(ChartHelpers.KDefaultAdditionCount);
    }

    /// <summary>
    /// 计算初始加载建议的请求数量（可见K线数 + 指定扩展K线数量）
    /// </summary>
    public int GetRecommendedInitialRequestCount(int extraCount)
    {
        // Before layout gives a width, falls back to the request count table at the current zoom
        // index plus the extra count, with a negative extra treated as zero.
        double candlePlotWidth = GetCurrentPlotWidth();
        if (candlePlotWidth <= 0)
            return ChartHelpers.RequestCounts[_viewPort.ZoomIndex] + Math.Max(0, extraCount); // 回退到默认值

        return _viewPort.GetRecommendedRequestCount(candlePlotWidth, extraCount);
    }

    public CandleItem GetFirstCandle()
    {
        return _dataSource[0];
    }

    public (DateTime start, DateTime end, int count)? GetLoadedCandleRange()
    {
        // Null for an empty series or a missing first or last candle; otherwise the first time,
        // the last time and the count.
        if (_dataSource.Count <= 0)
            return null;

        var firstCandle = _dataSource[0];
        var lastCandle = _dataSource[^1];
        if (firstCandle == null || lastCandle == null)
            return null;

        return (firstCandle.Time, lastCandle.Time, _dataSource.Count);
    }

    #endregion

    #region 程序控制滚动/缩放

    public void ScrollToEnd()
    {
        // Programmatic view changes first drop any pending wheel zoom and settling, so the axis
        // snaps straight to the new range.
        CancelWheelZoomFrame();
        _lastPriceAxisDampingFrame = 0;
        _viewPort.ScrollToEnd(_dataSource.Count, GetCurrentPlotWidth());
        InvalidateAllLayers();
        RaiseViewPortChanged();
    }

    public void ZoomIn()
    {
        // ZoomIn passes -1 and ZoomOut passes 1; ApplyStepZoom inverts the sign when computing the
        // wheel target.
        ApplyStepZoom(-1);
    }

    public void ZoomOut()
    {
        ApplyStepZoom(1);
    }

    public void ResetZoom()
    {
        CancelWheelZoomFrame();
        _lastPriceAxisDampingFrame = 0;
        _viewPort.ZoomIndex = ChartHelpers.DefaultZoomIndex;
        _viewPort.ScrollToEnd(_dataSource.Count, GetCurrentPlotWidth());
        // A reset also hides the crosshair.
        HideCrosshairFromHostExit();
        InvalidateAllLayers();
        RaiseViewPortChanged();
    }

    public int GetZoomIndex()
    {
        return _viewPort.ZoomIndex;
    }

    public double GetZoomLevel()
    {
        return _viewPort.ZoomLevel;
    }

    public int GetVisibleStartInverseIndex()
    {
        return _viewPort.GetVisibleStartInverseIndex(_dataSource.Count);
    }

    public bool CanResetZoom()
    {
        // Reset is offered for a non-empty series when the zoom differs from the default or the
        // view is not at the end.
        if (_dataSource.Count == 0)
            return false;

        bool zoomChanged = Math.Abs(_viewPort.ZoomLevel - ChartHelpers.DefaultZoomIndex) > double.Epsilon;
        bool positionChanged = !_viewPort.IsAtEnd(_dataSource.Count, GetCurrentPlotWidth());
        return zoomChanged || positionChanged;
    }

    public void ApplySavedViewState(double zoomLevel, int firstVisibleInverseIndex)
    {
        CancelWheelZoomFrame();
        _lastPriceAxisDampingFrame = 0;
        // The zoom is restored first because the visible count, and so the start index, depends on
        // it. The start is restored by counting back from the end, so appended candles do not
        // shift the saved view; if that fails, the view scrolls to the end.
        _viewPort.ZoomLevel = zoomLevel;
        if (!_viewPort.TryRestoreFromVisibleStartInverseIndex(
                _dataSource.Count,
                GetCurrentPlotWidth(),
                firstVisibleInverseIndex))
        {
            _viewPort.ScrollToEnd(_dataSource.Count, GetCurrentPlotWidth());
        }

        InvalidateAllLayers();
        RaiseViewPortChanged();
    }

    public bool TryShowDateRange(DateTime startTime, DateTime endTime)
    {
        if (_dataSource.Count == 0)
            return false;

        // Reversed bounds are swapped. The range maps to the first candle at or after the start
        // and the last at or before the end; a range that contains no candles fails.
        if (endTime < startTime)
        {
            (startTime, endTime) = (endTime, startTime);
        }

        int startIndex = FindFirstCandleIndexAtOrAfter(startTime);
        int endIndex = FindLastCandleIndexAtOrBefore(endTime);
        if (startIndex < 0 || endIndex < startIndex)
            return false;

        double plotWidth = GetCurrentPlotWidth();
        if (plotWidth <= 0)
            return false;

        int targetVisibleCount = Math.Max(1, endIndex - startIndex + 1);
        CancelWheelZoomFrame();
        // Picks the first zoom index, scanning up from 0, whose visible count covers the range; if
        // none does, the loop ends at MaxZoomIndex. The view then starts at the range's first
        // candle.
        for (int zoomIndex = 0; zoomIndex <= _viewPort.MaxZoomIndex; zoomIndex++)
        {
            _viewPort.ZoomIndex = zoomIndex;
            if (_viewPort.GetVisibleCount(plotWidth) >= targetVisibleCount)
                break;
        }

        _viewPort.StartIndex = startIndex;
        InvalidateAllLayers();
        RaiseViewPortChanged();
        return true;
    }

    public void RefreshLocateHighlight()
    {
        RequestRefresh(ChartInvalidationKind.AllLayers);
    }

    private void ApplyStepZoom(int direction)
    {
        if (_dataSource.Count == 0) return;

        double plotWidth = GetCurrentPlotWidth();
        if (plotWidth <= 0) return;

        // Step zoom anchors on the hovered candle when the crosshair is shown, otherwise on the
        // rightmost visible candle, and keeps that candle's screen x.
        CancelWheelZoomFrame();
        // 菜单和动画都表示用户手动缩放，因此使用一档真实交易软件步进，不使用滚轮连续比例。
        double zoomLevel = _viewPort.GetWheelZoomTarget(_viewPort.ZoomLevel, direction > 0 ? -1 : 1);
        if (!TryApplyCrosshairAnchoredZoom(zoomLevel, plotWidth))
        {
            ApplyRightVisibleCandleAnchoredZoom(zoomLevel, plotWidth);
        }

        InvalidateAllLayers();
        RaiseViewPortChanged();
    }

    private int FindFirstCandleIndexAtOrAfter(DateTime time)
    {
        // Lower-bound binary search over ascending times: for 9:30, 9:31, 9:33 and a query of 9:32
        // it returns index 2, and -1 when every candle is earlier.
        int left = 0;
        int right = _dataSource.Count - 1;
        int result = -1;

        while (left <= right)
        {
            int middle = left + (right - left) / 2;
            if (_dataSource[middle].Time >= time)
            {
                result = middle;
                right = middle - 1;
            }
            else
            {
                left = middle + 1;
            }
        }

        return result;
    }

    private int FindLastCandleIndexAtOrBefore(DateTime time)
    {
        // Upper-bound counterpart: for the same times and 9:32 it returns index 1, and -1 when
        // every candle is later.
        int left = 0;
        int right = _dataSource.Count - 1;
        int result = -1;

        while (left <= right)
        {
            int middle = left + (right - left) / 2;
            if (_dataSource[middle].Time <= time)
            {
                result = middle;
                left = middle + 1;
            }
            else
            {
                right = middle - 1;
            }
        }

        return result;
    }

    #endregion

    #region 叠加与重算

    public void RecalculateAllIndicators()
    {
        // Full recalculation of sub-charts and main indicators over the whole series, then all
        // layers are redrawn.
        _subChartManager.RecalculateAll(_dataSource.Candles);
        RecalculateMainIndicators();
        InvalidateAllLayers();
    }

    public void RecalculateIndicatorsForRealtime(int recentCandleCount = 2)
    {
        // Recalculation starts recentCandleCount candles from the end, at least one: 500 candles
        // with the default of 2 start at 498. Geometry is rebuilt only if the new values overflow
        // an axis.
        int newStartIndex = Math.Max(0, _dataSource.Count - Math.Max(1, recentCandleCount));
        _subChartManager.RecalculateAll(_dataSource.Candles, newStartIndex, true);
        RecalculateMainIndicators(newStartIndex, useIncremental: true);
        InvalidateAllLayers(RecentIndicatorOverflowAxes(recentCandleCount));
    }

    public void ApplyCalculatedFormulaResults(
        IReadOnlyList<(string IndicatorName, FormulaEngine Engine, FormulaResult Result)> mainResults,
        IReadOnlyList<(string IndicatorName, FormulaEngine Engine, FormulaResult Result)> subResults,
        bool markGeometryDirty = true)
    {
        // For results computed elsewhere. ApplyFormulaResults keeps only those whose engine is
        // still the registered one.
        ApplyFormulaResults(mainResults, subResults);
        InvalidateAllLayers(markGeometryDirty);
    }

    public void ApplyRealtimeFormulaResults(
        IReadOnlyList<(string IndicatorName, FormulaEngine Engine, FormulaResult Result)> mainResults,
        IReadOnlyList<(string IndicatorName, FormulaEngine Engine, FormulaResult Result)> subResults,
        int recentCandleCount)
    {
        ApplyFormulaResults(mainResults, subResults);
        InvalidateAllLayers(RecentIndicatorOverflowAxes(recentCandleCount));
    }

    private bool LatestCandlesOverflowYAxis(IReadOnlyList<CandleItem> latestCandles)
    {
        // True as soon as one candle's high or low falls outside the current axis range.
        foreach (var candle in latestCandles)
        {
            if (!_yPriceAxis.IsPriceWithinCurrentRange(candle.High, candle.Low))
                return true;
        }

        return false;
    }

    private bool RecentIndicatorOverflowAxes(int recentCandleCount)
    {
        if (_dataSource.Count == 0)
            return false;

        // Same recent window as RecalculateIndicatorsForRealtime. Main indicators are checked
        // first, and the sub-chart check is skipped when they already overflow.
        int startIndex = Math.Max(0, _dataSource.Count - Math.Max(1, recentCandleCount));
        int count = _dataSource.Count - startIndex;
        if (count <= 0)
            return false;

        return RecentMainIndicatorOverflowAxes(startIndex, count)
            || RecentSubChartOverflowAxes(startIndex, count);
    }

    private bool RecentMainIndicatorOverflowAxes(int startIndex, int count)
    {
        foreach (var (name, (engine, result)) in _mainIndicators)
        {
            if (!ShouldIncludeMainIndicatorInPriceAxis(name)) continue;
            if (result == null || !result.IsValid) continue;

            if (!TryGetMainIndicatorPriceAxisRange(result, startIndex, count,
                    out double indicatorLow, out double indicatorHigh))
            {
                continue;
            }

            if (!_yPriceAxis.IsPriceWithinCurrentRange(indicatorHigh, indicatorLow))
                return true;
        }

        return false;
    }

    private bool RecentSubChartOverflowAxes(int startIndex, int count)
    {
        // Special sub-chart plugins are checked over the visible window, since they report their
        // ranges for it; formula results use the recent window.
        var (visibleStart, visibleCount) = GetCurrentVisibleRange();
        for (int i = 0; i < _subChartManager.Count; i++)
        {
            var yAxis = _subChartManager.GetYAxisForSubIndex(i);
            if (yAxis == null) continue;

            var special = _subChartManager.GetSpecialPlugin(i);
            if (special is { })
            {
                if (visibleCount <= 0) continue;

                if (special is IDualYAxisProvider dual)
                {
                    var secondaryYAxis = _subChartManager.GetSecondaryYAxisForSubIndex(i);
                    dual.GetDualYAxisRanges(visibleStart, visibleCount,
                        out double leftLow, out double leftHigh,
                        out double rightLow, out double rightHigh);

                    // For dual-axis plugins, each side overflows only with a non-empty range
                    // outside its own axis, and the right side also needs a secondary axis.
                    bool leftOverflow = leftLow < leftHigh && !yAxis.IsPriceWithinCurrentRange(leftHigh, leftLow);
                    bool rightOverflow = secondaryYAxis != null && rightLow < rightHigh &&
                                         !secondaryYAxis.IsPriceWithinCurrentRange(rightHigh, rightLow);
                    if (leftOverflow || rightOverflow)
                        return true;
                    continue;
                }

                special.GetYAxisRange(visibleStart, visibleCount, out double specialMin, out double specialMax);
                if (specialMin < specialMax && !yAxis.IsPriceWithinCurrentRange(specialMax, specialMin))
                    return true;

                continue;
            }

            var result = _subChartManager.GetFormulaResultForSubIndex(i);
            if (result == null || !result.IsValid)
                continue;

            var (minValue, maxValue) = result.GetValueRange(startIndex, count);
            if (!FormulaResult.IsValidValueRange(minValue, maxValue))
                continue;

            if (!yAxis.IsPriceWithinCurrentRange(maxValue, minValue))
                return true;
        }

        return false;
    }

    private (int start, int count) GetCurrentVisibleRange()
    {
        int start = _viewPort.VisibleStartIndex;
        // The visible count is never negative.
        int end = _viewPort.GetVisibleEndIndex(GetCurrentPlotWidth(), _dataSource.Count);
        return (start, Math.Max(0, end - start));
    }

    private void ApplyFormulaResults(
        IReadOnlyList<(string IndicatorName, FormulaEngine Engine, FormulaResult Result)> mainResults,
        IReadOnlyList<(string IndicatorName, FormulaEngine Engine, FormulaResult Result)> subResults)
    {
        foreach (var (name, engine, result) in mainResults)
        {
            // Stale results are dropped: a main result is stored only when the indicator still
            // exists with the same engine instance, and its render state is committed first.
            // Sub-chart results follow the same engine identity rule.
            if (_mainIndicators.TryGetValue(name, out var current) &&
                ReferenceEquals(current.Engine, engine))
            {
                result.CommitRenderIrState();
                _mainIndicators[name] = (engine, result);
            }
        }

        foreach (var (name, engine, result) in subResults)
        {
            if (ReferenceEquals(_subChartManager.GetEngine(name), engine))
                _subChartManager.UpdateResult(name, result);
        }
    }

    #endregion

    #region 插件渲染

    private void RenderRegularPlugins(DrawingContext dc, Rect mainPlot, ChartRenderLayer layer)
    {
        // Regular layers draw from the regular render lists; the interaction layer has its own
        // lists, so it can redraw alone.
        RenderPlugins(dc, mainPlot, layer);
    }

    private void RenderInteractionPlugins(DrawingContext dc, Rect mainPlot)
    {
        RenderPlugins(dc, mainPlot, ChartRenderLayer.Interaction);
    }

    private void RenderPlugins(DrawingContext dc, Rect mainPlot, ChartRenderLayer layer)
    {
        bool interactionFrame = layer == ChartRenderLayer.Interaction;
        bool hasPlugins = interactionFrame
            ? _pluginHost.HasInteractionRenderPluginsIn(layer)
            : _pluginHost.HasRegularRenderPluginsIn(layer);
        if (!hasPlugins) return;

        // Main-chart plugins render with the price axis as converter and no indicator key.
        var mainContext = new ChartRenderContext
        {
            PlotArea = mainPlot, IsMainChart = true, SubChartIndex = -1,
            DrawingIndicatorKey = string.Empty,
            YAxisConverter = _yPriceAxis
        };

        var mainPlugins = interactionFrame
            ? _pluginHost.GetMainInteractionPlugins(layer)
            : _pluginHost.GetMainRenderPlugins(layer);
        List<IChartPlugin>? customClipPlugins = null;
        // Plugins that supply their own clip are deferred until the main clip is popped, then each
        // is drawn under the clip resolved for it. They therefore draw after the normally clipped
        // plugins.
        using (dc.PushClip(mainPlot))
        {
            foreach (var plugin in mainPlugins)
            {
                if (plugin is IChartCustomClipProvider)
                {
                    customClipPlugins ??= [];
                    customClipPlugins.Add(plugin);
                    continue;
                }

                plugin.Render(dc, mainContext);
            }
        }

        if (customClipPlugins is not null)
        {
            foreach (var plugin in customClipPlugins)
            {
                var clip = ChartPluginClipResolver.Resolve(plugin, mainContext);
                using var pluginClip = dc.PushClip(clip);
                plugin.Render(dc, mainContext);
            }
        }

        for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
        {
            var subArea = _plotArea.SubPlotAreas[i];
            var yAxis = _subChartManager.GetYAxisForSubIndex(i);
            // Sub-chart contexts carry the indicator id and key, the primary and secondary axes,
            // and bar brushes derived from the current candle style.
            var candleContext = GetCandleStyleContext(CandleDisplayType);
            var subBarTheme = ResolveIndicatorBarTheme(candleContext, CandleDisplayType);

            var subContext = new ChartRenderContext
            {
                PlotArea = subArea, IsMainChart = false, SubChartIndex = i,
                DrawingIndicatorId = _subChartManager.GetIndicatorId(i) ?? string.Empty,
                DrawingIndicatorKey = _subChartManager.GetIndicatorName(i)
                    ?? _subChartManager.GetIndicatorId(i)
                    ?? string.Empty,
                YAxisConverter = yAxis,
                SecondaryYAxisConverter = _subChartManager.GetSecondaryYAxisForSubIndex(i),
                IndicatorRiseBrush = subBarTheme.RiseBrush,
                IndicatorFallBrush = subBarTheme.FallBrush
            };

            var subPlugins = interactionFrame
                ? _pluginHost.GetSubInteractionPlugins(layer, i)
                : _pluginHost.GetSubRenderPlugins(layer, i);
            List<IChartPlugin>? subCustomClipPlugins = null;
            using (dc.PushClip(subArea))
            {
                foreach (var plugin in subPlugins)
                {
                    if (plugin is IChartCustomClipProvider)
                    {
                        subCustomClipPlugins ??= [];
                        subCustomClipPlugins.Add(plugin);
                        continue;
                    }

                    plugin.Render(dc, subContext);
                }
            }

            if (subCustomClipPlugins is not null)
            {
                foreach (var plugin in subCustomClipPlugins)
                {
                    var clip = ChartPluginClipResolver.Resolve(plugin, subContext);
                    using var pluginClip = dc.PushClip(clip);
                    plugin.Render(dc, subContext);
                }
            }
        }
    }

    #endregion

    #region 十字线

    private bool MoveCrosshairBy(int offset)
    {
        // Returns false only for an empty series; otherwise the key is consumed even at the first
        // or last candle.
        if (_dataSource.Count == 0)
            return false;

        int selectedIndex = EnsureKeyboardCrosshair();
        // The target is clamped to the series. When it equals the current hovered index, nothing
        // moves.
        int newIndex = Math.Clamp(selectedIndex + offset, 0, _dataSource.Count - 1);
        if (newIndex == selectedIndex && _hoveredCandleIndex == newIndex)
            return true;

        double previousStartIndex = _viewPort.StartIndex;
        double plotWidth = GetCurrentPlotWidth();
        // Scrolls so the target keeps 2 candles to its left and 3 to its right where possible. A
        // full refresh is requested only if the viewport actually moved.
        _viewPort.EnsureVisible(
            newIndex,
            plotWidth,
            _dataSource.Count,
            KeyboardCrosshairLeftPadding,
            KeyboardCrosshairRightPadding);
        UpdateCrosshairFromIndex(newIndex);

        bool viewChanged = Math.Abs(previousStartIndex - _viewPort.StartIndex) > double.Epsilon;
        if (viewChanged)
        {
            RaiseViewPortChanged();
            RequestRefresh(ChartInvalidationKind.Full);
        }
        else
        {
            RequestRefresh(ChartInvalidationKind.Interaction);
        }

        return true;
    }

    private bool ZoomAroundCrosshair(int zoomDirection)
    {
        // The zoom keeps the crosshair candle at its screen x; geometry is rebuilt and the
        // crosshair redrawn on the same candle.
        if (_dataSource.Count == 0)
            return false;

        int crosshairIndex = EnsureKeyboardCrosshair();
        double plotWidth = GetCurrentPlotWidth();
        if (plotWidth <= 0)
            return false;

        CancelWheelZoomFrame();
        // 方向键同样代表一次主动缩放；它绕十字线保持同一根 K 线的原屏幕位置。
        double newZoomLevel = _viewPort.GetWheelZoomTarget(_viewPort.ZoomLevel, zoomDirection);
        ApplyCandleAnchoredZoom(newZoomLevel, crosshairIndex, plotWidth);
        UpdateCrosshairFromIndex(crosshairIndex);
        MarkGeometryDirty();
        InvalidateAllLayers(markGeometryDirty: false);
        RaiseViewPortChanged();
        return true;
    }

    private int EnsureKeyboardCrosshair()
    {
        // With no hovered candle, the keyboard crosshair starts at the rightmost visible candle,
        // clamped into the series.
        if (_hoveredCandleIndex is { } existingIndex)
            return existingIndex;

        int rightVisible = _viewPort.GetVisibleEndIndex(GetCurrentPlotWidth(), _dataSource.Count) - 1;
        int keyboardIndex = Math.Clamp(rightVisible, 0, Math.Max(0, _dataSource.Count - 1));
        UpdateCrosshairFromIndex(keyboardIndex);
        return keyboardIndex;
    }

    private void ApplyGestureScale(double scale, Point focusPoint)
    {
        // Gesture zoom runs synchronously: a pending wheel zoom and price-axis settling are
        // cancelled, so gesture frames draw with an undamped axis.
        CancelWheelZoomFrame();
        _lastPriceAxisDampingFrame = 0;
        // 单个 Pinch/Tap 会同步完成视口缩放和一次整图刷新；只有真实
        // 渲染事件纳入统计，不能把鼠标唤起或窗口转发也计算为渲染。
        long perfStart = _gestureDiagnostics?.IsActive == true ? Stopwatch.GetTimestamp() : 0;
        var mainPlot = _plotArea.MainPlotArea;
        // 手势震荡会把 start 推过右边界；优先恢复成完整可用窗口，
        // 以保持右侧最新 K 线不被裁切。
        if (!_viewPort.ZoomByScale(
                scale,
                focusPoint.X - mainPlot.Left,
                mainPlot.Width,
                _dataSource.Count))
        {
            // When the viewport rejects the scale, nothing happens apart from diagnostics.
            if (perfStart != 0)
                _gestureDiagnostics?.RecordScale(false, _viewPort.ZoomLevel, Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds);
            return;
        }

        // With the crosshair enabled, it follows the gesture focus point after the zoom.
        if (IsCrosshairEnabled)
        {
            SetCrosshairVisibility(visible: true, notifyStateChanged: false);
            UpdateCrosshair(focusPoint);
        }

        RaiseViewPortChanged();
        RequestRefresh(ChartInvalidationKind.Full);
        if (perfStart != 0)
            _gestureDiagnostics?.RecordScale(true, _viewPort.ZoomLevel, Stopwatch.GetElapsedTime(perfStart).TotalMilliseconds);
    }

    private void QueueWheelZoom(double delta, Point focusPoint)
    {
        // Wheel zoom is coalesced per animation frame. Each event steps from the pending target
        // rather than the applied zoom, so several events in one frame still advance one by one,
        // but only the final target is applied.
        if (_dataSource.Count == 0 || _plotArea.MainPlotArea.Width <= 0)
            return;

        double baseZoom = _pendingWheelZoom ?? _viewPort.ZoomLevel;
        double zoomLevel = _viewPort.GetWheelZoomTarget(baseZoom, delta);
        // A delta that leaves the zoom target unchanged is dropped.
        if (zoomLevel == baseZoom)
            return;

        // Trackpad 滚轮可能在一帧内收到多条事件。渲染开销仍按帧合并，
        // 但缩放取样会逐条推进，确保自动化和真实手势都能看到受控的中间状态。
        _pendingWheelFocus = focusPoint;
        if (_pendingWheelZoom != null)
        {
            _pendingWheelZoom = zoomLevel;
            return;
        }

        // Without a top level there is no frame to wait for, so the zoom applies at once.
        if (_pixelGridRoot is not { } root)
        {
            ApplyWheelZoom(zoomLevel, focusPoint);
            return;
        }

        _pendingWheelZoom = zoomLevel;
        int version = _wheelZoomFrameVersion;
        root.RequestAnimationFrame(_ =>
        {
            // The captured version lets CancelWheelZoomFrame discard this callback; the latest
            // focus point is used.
            if (version == _wheelZoomFrameVersion && _pendingWheelZoom is { } pendingZoom)
            {
                _pendingWheelZoom = null;
                ApplyWheelZoom(pendingZoom, _pendingWheelFocus);
            }
        });
    }

    private void CancelWheelZoomFrame()
    {
        // The version is bumped only when something is pending.
        if (_pendingWheelZoom == null)
            return;

        _pendingWheelZoom = null;
        _wheelZoomFrameVersion++;
    }

    private void ApplyWheelZoom(double zoomLevel, Point focusPoint)
    {
        // A zoom to the current level, or on empty data, does nothing.
        if (_dataSource.Count == 0 || zoomLevel == _viewPort.ZoomLevel)
            return;

        double plotWidth = _plotArea.MainPlotArea.Width;
        if (plotWidth <= 0)
            return;

        // Anchors on the hovered candle when the crosshair is shown, else on the rightmost visible
        // candle. The crosshair moves to the pointer only in the second case; in the first it
        // stays on its candle.
        bool hasCrosshairAnchor = TryApplyCrosshairAnchoredZoom(zoomLevel, plotWidth);
        if (!hasCrosshairAnchor)
        {
            ApplyRightVisibleCandleAnchoredZoom(zoomLevel, plotWidth);
        }

        if (IsCrosshairEnabled && !hasCrosshairAnchor)
        {
            SetCrosshairVisibility(visible: true, notifyStateChanged: false);
            UpdateCrosshair(focusPoint);
        }

        RaiseViewPortChanged();
        // Marks the next render as damped so the price axis eases into its new range.
        _drawWheelZoomFrame = true;
        RequestRefresh(ChartInvalidationKind.Full);
    }

    private void ApplyPan(double deltaPixels, Point focusPoint)
    {
        // Panning cancels wheel zoom and settling first, so the axis jumps to its new range.
        CancelWheelZoomFrame();
        _lastPriceAxisDampingFrame = 0;
        if (_dataSource.Count == 0 || !double.IsFinite(deltaPixels))
            return;

        double plotWidth = _plotArea.MainPlotArea.Width;
        if (plotWidth <= 0)
            return;

        double oldStartIndex = _viewPort.StartIndex;
        int oldVisibleStart = _viewPort.VisibleStartIndex;
        int oldVisibleEnd = _viewPort.GetVisibleEndIndex(plotWidth, _dataSource.Count);
        _viewPort.Pan(deltaPixels, _dataSource.Count, plotWidth);
        bool viewChanged = Math.Abs(oldStartIndex - _viewPort.StartIndex) > double.Epsilon;
        var invalidation = ChartInvalidationKind.None;
        if (viewChanged)
        {
            // If the integer visible window is unchanged after the pan, only a visual refresh is
            // needed and no viewport event is raised. Otherwise geometry is rebuilt and listeners
            // are notified.
            bool windowChanged = oldVisibleStart != _viewPort.VisibleStartIndex ||
                                 oldVisibleEnd != _viewPort.GetVisibleEndIndex(plotWidth, _dataSource.Count);
            if (windowChanged)
            {
                RaiseViewPortChanged();
                invalidation |= ChartInvalidationKind.MainGeometry;
            }
            else
            {
                // 横向拖动被 PixelGrid 量化到同一列窗口时，指标缓存仍然有效。
                // Full 也会跳过重叠十字刷新，表现为拖动到最右侧停顿。
                invalidation |= ChartInvalidationKind.Visual;
            }
        }

        if (IsCrosshairEnabled)
        {
            SetCrosshairVisibility(visible: true, notifyStateChanged: false);
            invalidation |= UpdateCrosshair(focusPoint).Invalidation;
        }

        RequestRefresh(invalidation);
    }

    private void ApplyRightVisibleCandleAnchoredZoom(double zoomLevel, double plotWidth)
    {
        int anchorIndex = GetRightVisibleCandleIndex(plotWidth);
        ApplyCandleAnchoredZoom(zoomLevel, anchorIndex, plotWidth);
    }

    private bool TryApplyCrosshairAnchoredZoom(double zoomLevel, double plotWidth)
    {
        // Needs a renderable crosshair on a candle. The index is clamped into the series, and the
        // crosshair is redrawn on it after zooming.
        if (!HasRenderableCrosshair || _hoveredCandleIndex == null)
            return false;

        int anchorIndex = Math.Clamp(
            _hoveredCandleIndex.Value,
            0,
            Math.Max(0, _dataSource.Count - 1));
        ApplyCandleAnchoredZoom(zoomLevel, anchorIndex, plotWidth);
        UpdateCrosshairFromIndex(anchorIndex);
        return true;
    }

    private void ApplyCandleAnchoredZoom(double zoomLevel, int anchorIndex, double plotWidth)
    {
        // The anchor's x is measured before zooming; the viewport then picks a start so the same
        // candle sits at that x at the new zoom.
        int clampedIndex = Math.Clamp(anchorIndex, 0, Math.Max(0, _dataSource.Count - 1));
        double anchorX = _timeScale.IndexToX(clampedIndex, _viewPort);
        _viewPort.SetZoomKeepingCandleAtX(zoomLevel, clampedIndex, anchorX, plotWidth, _dataSource.Count);
    }

    private int GetRightVisibleCandleIndex(double plotWidth)
    {
        // Rightmost visible index clamped into the series; 0 for an empty series.
        int visibleEnd = _viewPort.GetVisibleEndIndex(plotWidth, _dataSource.Count);
        return Math.Clamp(visibleEnd - 1, 0, Math.Max(0, _dataSource.Count - 1));
    }

    private void RaiseViewPortChanged()
    {
        // The same args go to external listeners and to plugin host listeners.
        var args = new ViewPortChangedEventArgs
        {
            VisibleStartIndex = _viewPort.VisibleStartIndex,
            VisibleCount = _viewPort.GetVisibleCount(GetCurrentPlotWidth())
        };
        ViewPortChanged?.Invoke(this, args);
        _pluginHost.DispatchEvent(ChartEventType.ViewPortChanged, args);
    }

    private void UpdateCrosshairFromIndex(int candleIndex, double? requestedY = null)
    {
        // Out-of-range indices are ignored. Otherwise tracking is enabled, the crosshair shown,
        // and every crosshair notification raised.
        if (candleIndex < 0 || candleIndex >= _dataSource.Count)
            return;

        EnableCrosshairTracking();
        SetCrosshairVisibility(visible: true, notifyStateChanged: false);

        _hoveredCandleIndex = candleIndex;

        // Y stays where a visible crosshair already was, resolved into the plot; otherwise the
        // crosshair starts at the candle's close price.
        double adjustedY = HasVisibleCrosshair && _crosshairPos != default
            ? ResolveCrosshairYToNearestPlotEdge(requestedY ?? _crosshairPos.Y)
            : GetDefaultCrosshairY(candleIndex);

        var mainPlot = _plotArea.MainPlotArea;
        double x = _timeScale.IndexToX(candleIndex, _viewPort) + mainPlot.Left;

        _crosshairPos = new Point(x, adjustedY);
        SyncPluginContexts();

        _pluginHost.DispatchEvent(ChartEventType.CrosshairMoved,
            new CrosshairMovedEventArgs
            {
                Position = _crosshairPos,
                HoveredCandleIndex = candleIndex
            });
        CrosshairIndexChanged?.Invoke(candleIndex);
        NotifyCrosshairStateChanged();
    }

    #endregion

    #region 提示线（Crosshair 十字线启停）



    private void ToggleCrosshair(Point pos)
    {
        // A click while the crosshair is enabled hides it when the setting says so, unless the
        // click lands on empty plot area outside the candle window; otherwise the crosshair moves
        // to the click. When tracking is off, a click enables and places it.
        if (IsCrosshairEnabled)
        {
            bool hideOnChartClick = ChartDisplaySettings.Instance.HideCrosshairOnChartClick;
            bool keepCrosshairForBlankArea = IsPointerInUnrenderedCandleArea(
                pos,
                out int hitIndex,
                out int visibleStartIndex,
                out int visibleEndIndex);
            LogCrosshairDiagnostic(
                "toggle-click",
                $"point=({pos.X:F1},{pos.Y:F1}); hideOnChartClick={hideOnChartClick}; " +
                $"keepBlankArea={keepCrosshairForBlankArea}; index={hitIndex}; " +
                $"visibleRange=[{visibleStartIndex},{visibleEndIndex}); enabled={IsCrosshairEnabled}; " +
                $"visible={HasVisibleCrosshair}; renderable={HasRenderableCrosshair}; mode={_crosshairMode}");

            if (hideOnChartClick && !keepCrosshairForBlankArea)
            {
                SetCrosshairVisibility(visible: false, clearHoverIndex: true, notifyStateChanged: true);
                DisableCrosshairTracking();
            }
            else
            {
                SetCrosshairVisibility(visible: true, notifyStateChanged: false);
                UpdateCrosshair(pos);
            }
        }
        else
        {
            EnableCrosshairTracking();
            SetCrosshairVisibility(visible: true, notifyStateChanged: false);
            UpdateCrosshair(pos);
        }
    }

    private bool IsPointerInUnrenderedCandleArea(
        Point pos,
        out int index,
        out int visibleStartIndex,
        out int visibleEndIndex)
    {
        index = -1;
        visibleStartIndex = 0;
        visibleEndIndex = 0;

        var mainPlot = _plotArea.MainPlotArea;
        // False outside the main plot or with no data; otherwise true when the clicked index is
        // outside the visible candle window. The out values are filled for logging.
        if (!mainPlot.Contains(pos) || _dataSource.Count == 0)
            return false;

        double mainLocalX = pos.X - mainPlot.Left;
        index = _timeScale.XToIndex(mainLocalX, _viewPort);
        visibleStartIndex = _viewPort.VisibleStartIndex;
        visibleEndIndex = _viewPort.GetVisibleEndIndex(mainPlot.Width, _dataSource.Count);

        return index < visibleStartIndex || index >= visibleEndIndex;
    }

    private void LogCrosshairDiagnostic(string eventName, string details)
    {
        // Skipped entirely unless debug logging is on.
        if (!LogHelper.Quote.EnableDebugLog)
            return;

        LogHelper.Quote.LogDebug(
            $"[CandleChartWidget][CrosshairDiag][Control] event={eventName}; {details}");
    }

    private void SetCrosshairVisibility(bool visible, bool clearHoverIndex = false, bool notifyStateChanged = true)
    {
        // 显示开关的唯一宿主是常规渲染层。顶层公开宿主可以暂时遮罩同一份状态，
        // 但保存的用户意图不会改变。
        visible &= IsCrosshairDisplayEnabled;
        // The requested visibility is masked by the display setting first, so nothing shows while
        // the setting is off. Hiding sets Hidden only while tracking is enabled, so a Disabled
        // mode stays Disabled.
        bool visibilityChanged = HasVisibleCrosshair != visible;
        bool hoverCleared = false;

        if (visible)
        {
            _crosshairMode = CrosshairDisplayMode.Visible;
            _crosshairVM.IsDisplaySuppressed = false;
        }
        else if (IsCrosshairEnabled)
        {
            _crosshairMode = CrosshairDisplayMode.Hidden;
        }

        // Clearing the hover index is optional; it raises CrosshairIndexChanged(null) and counts
        // as a state change.
        if (!visible && clearHoverIndex && _hoveredCandleIndex != null)
        {
            _hoveredCandleIndex = null;
            hoverCleared = true;
            CrosshairIndexChanged?.Invoke(null);
        }

        SyncPluginContexts();

        if (visibilityChanged)
        {
            _pluginHost.DispatchEvent(
                ChartEventType.CrosshairVisibilityChanged,
                new ChartEventArgs());
        }

        // The state event fires only when asked for and something changed.
        if (notifyStateChanged && (visibilityChanged || hoverCleared))
            NotifyCrosshairStateChanged();
    }

    private bool SetCrosshairDisplaySuppressed(
        bool suppressed,
        bool clearDisplayedHover = false,
        bool notifyStateChanged = true)
    {
        // Suppression hides the display without changing the mode. Returns true only when the
        // suppression flag itself changed. Plugins hear of a visibility change only when
        // renderability flips.
        bool oldDisplayable = HasRenderableCrosshair;
        bool newDisplayable = HasVisibleCrosshair && !suppressed;
        bool displayableChanged = oldDisplayable != newDisplayable;

        if (_crosshairVM.IsDisplaySuppressed == suppressed)
        {
            // With the flag unchanged, a requested hover clear is still reported, but the stored
            // index is left untouched.
            if (clearDisplayedHover && _hoveredCandleIndex != null)
            {
                CrosshairIndexChanged?.Invoke(null);
                if (notifyStateChanged)
                    NotifyCrosshairStateChanged();
            }

            return false;
        }

        _crosshairVM.IsDisplaySuppressed = suppressed;
        SyncPluginContexts();
        if (displayableChanged)
        {
            _pluginHost.DispatchEvent(
                ChartEventType.CrosshairVisibilityChanged,
                new ChartEventArgs());
        }

        if (clearDisplayedHover && _hoveredCandleIndex != null)
            CrosshairIndexChanged?.Invoke(null);

        if (notifyStateChanged)
            NotifyCrosshairStateChanged();
        return true;
    }

    private bool HasExceededDragThreshold(Point current)
    {
        // Passing the threshold on either axis starts a drag.
        return Math.Abs(current.X - _pressedMousePos.X) > DragStartThresholdX ||
               Math.Abs(current.Y - _pressedMousePos.Y) > DragStartThresholdY;
    }

    private void EnableCrosshairTracking()
    {
        // Tracking cannot be enabled while the display setting is off. Disabled becomes Hidden,
        // and a Visible mode is left as it is.
        if (!IsCrosshairDisplayEnabled)
        {
            DisableCrosshairTracking();
            return;
        }

        if (_crosshairMode == CrosshairDisplayMode.Disabled)
            _crosshairMode = CrosshairDisplayMode.Hidden;
    }

    private void DisableCrosshairTracking()
    {
        _crosshairMode = CrosshairDisplayMode.Disabled;
    }

    private void ApplyCrosshairDisplaySetting(bool enabled)
    {
        // Turning the setting off hides the crosshair, clears the hover and disables tracking.
        IsCrosshairDisplayEnabled = enabled;

        if (enabled)
        {
            EnableCrosshairTracking();
            return;
        }

        SetCrosshairVisibility(visible: false, clearHoverIndex: true, notifyStateChanged: true);
        DisableCrosshairTracking();
    }

    private double GetDefaultCrosshairY(int candleIndex)
    {
        // A missing candle falls back to the vertical middle of the main plot.
        var candle = _dataSource[candleIndex];
        if (candle == null)
            return _plotArea.MainPlotArea.Top + _plotArea.MainPlotArea.Height / 2;

        return _yPriceAxis.PriceToY(candle.Close) + _plotArea.MainPlotArea.Top;
    }

    private double GetCurrentPlotWidth()
    {
        // Before the plot area is calculated its width can be zero; the width is then estimated
        // from the bounds minus both axis columns, and is never negative.
        var mainPlot = _plotArea.MainPlotArea;
        if (mainPlot.Width > 0)
            return mainPlot.Width;

        return Math.Max(0, Bounds.Width - _plotArea.LeftAxisWidth - _plotArea.RightAxisWidth);
    }

    private bool PrepareRenderState(out Rect bounds, out Rect mainPlot, out bool sizeChanged)
    {
        // Zero-size bounds skip the frame. A size change marks geometry dirty and reports
        // sizeChanged, so Render can notify about crosshair coordinates.
        bounds = Bounds;
        mainPlot = default;
        sizeChanged = false;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return false;

        if (bounds.Size != _lastRenderSize)
        {
            sizeChanged = true;
            _lastRenderSize = bounds.Size;
            MarkGeometryDirty();
        }

        _plotArea.Calculate(bounds.Size);

        mainPlot = _plotArea.MainPlotArea;
        var pixelGrid = CandlePixelGrid.FromVisual(this);
        if (_lastCandlePixelGrid != pixelGrid)
        {
            _lastCandlePixelGrid = pixelGrid;
            QueueCrosshairStateChangedAfterRender();
        }
        var context = GetCandleStyleContext(CandleDisplayType);
        var theme = ResolveIndicatorBarTheme(context, CandleDisplayType);
        // The formula renderer's bar colours follow the current candle style on every frame.
        _formulaRenderer.SetTheme(theme.RiseBrush, theme.FallBrush, theme.RisePen, theme.FallPen);
        SyncPluginContexts();
        return true;
    }

    private void SyncPluginContexts()
    {
        // Plugins see the crosshair position and hover only while the crosshair is renderable;
        // otherwise they see null.
        _viewContext.IsCrosshairVisible = HasRenderableCrosshair;
        _viewContext.CrosshairPosition = HasRenderableCrosshair ? _crosshairPos : null;
        _dataContext.HoveredIndex = HasRenderableCrosshair ? _hoveredCandleIndex : null;
        _dataContext.VisibleStartIndex = _viewPort.VisibleStartIndex;
        _dataContext.DisplayType = CandleDisplayType;
    }

    private void NotifyCrosshairStateChanged()
    {
        CrosshairStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void QueueCrosshairStateChangedAfterRender()
    {
        // Posted at Background priority so it runs after the current render; it is dropped if the
        // crosshair is no longer renderable by then.
        if (_isCrosshairStateChangeQueued)
            return;

        _isCrosshairStateChangeQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _isCrosshairStateChangeQueued = false;
            if (!HasRenderableCrosshair)
                return;

            NotifyCrosshairStateChanged();
        }, DispatcherPriority.Background);
    }

    private static bool ArePointsClose(Point left, Point right)
    {
        // Points within 0.001 on both axes count as unchanged.
        return Math.Abs(left.X - right.X) < 0.001 &&
               Math.Abs(left.Y - right.Y) < 0.001;
    }

    #endregion

    #region K线类型

    private CandleStyleContext GetCandleStyleContext(CandleDisplayType type)
    {
        var settings = ChartDisplaySettings.Instance;
        // Per-type style settings may be missing. Each brush then falls back to a theme resource
        // and finally to a theme adapter field.
        var setting = settings.CandleStyles.GetValueOrDefault(type);

        // 1. 获取 Theme 中注册的真实颜色（如果 Theme 中没有，提供一个基于常识的默认后备色）
        var themeRiseBrush = GetThemeDefaultBrush("Brush.DataRise", _theme.RiseFill);
        // Registered theme resources take precedence over the adapter's fields.
        var themeFallBrush = GetThemeDefaultBrush("Brush.DataFall", _theme.FallFill);
        var themeTrendBrush = GetThemeDefaultBrush("Brush.DataTrendLine",
            _theme.TrendPen.Brush ?? _theme.RisePen.Brush ?? _theme.RiseFill);
        // 只影响单根基线 K 线的中性参考线，不影响红绿主线，也不回出现在 K 线类型区背景设置上。
        var baseLineReferenceFallback = GetThemeDefaultBrush("Brush.TextTertiary", _theme.AxisLabelBrush);

        // 2. 语义化回退逻辑：根据业务类型定义“上涨”和“下跌”的规范颜色
        // 预定义的基础红绿逻辑
        string? defaultUpKey = type switch
        {
            CandleDisplayType.Candle => null,
            CandleDisplayType.Hollow => null,
            _ => setting?.BodyUpColor                              // 其余按水位回退
        };

        // Candle and Hollow always fill rising bodies with the hollow fill and ignore a configured
        // up colour; other types use the configured up colour or the rise fill.
        IBrush defaultUpBrush = type switch
        {
            CandleDisplayType.Candle => _theme.HollowFill,
            CandleDisplayType.Hollow => _theme.HollowFill,
            _ => _theme.RiseFill
        };

        // Base context: bodies, borders and wicks come from settings with theme fallbacks, and the
        // switch below overrides them per type.
        var modernContext = new CandleStyleContext
        {
            // 实体颜色
            BodyUpBrush = ResolveBrush(defaultUpKey, defaultUpBrush),
            BodyDownBrush = ResolveBrush(setting?.BodyDownColor, themeFallBrush),

            // 边框颜色
            BorderUpPen = new Pen(ResolveBrush(setting?.BorderUpColor, themeRiseBrush), _theme.RisePen.Thickness),
            BorderDownPen = new Pen(ResolveBrush(setting?.BorderDownColor, themeFallBrush), _theme.FallPen.Thickness),

            // 影线颜色
            WickUpPen = new Pen(ResolveBrush(setting?.WickUpColor, themeRiseBrush), _theme.RisePen.Thickness),
            WickDownPen = new Pen(ResolveBrush(setting?.WickDownColor, themeFallBrush), _theme.FallPen.Thickness),
        };

        switch (type)
        {
            case CandleDisplayType.SimpleColumnar:
                // Simple columnar wicks fall back to the border colour before the theme colour.
                modernContext.WickUpPen = new Pen(
                    ResolveBrush(setting?.WickUpColor ?? setting?.BorderUpColor, themeRiseBrush),
                    _theme.RisePen.Thickness);
                modernContext.WickDownPen = new Pen(
                    ResolveBrush(setting?.WickDownColor ?? setting?.BorderDownColor, themeFallBrush),
                    _theme.FallPen.Thickness);
                break;

            case CandleDisplayType.Hollow:
                // 空心柱体会使用底色或背景作为填充，边框颜色合并一致
                modernContext.WickUpPen = modernContext.BorderUpPen;
                modernContext.WickDownPen = modernContext.BorderDownPen;
                break;

            case CandleDisplayType.American:
                // OHLC 会使用外部传入的单线条颜色（原来的 _theme.TrendPen）
                var ohlcLineBrush = ResolveBrush(setting?.LineColor, themeTrendBrush);
                // American and area types draw both directions with one line pen.
                modernContext.SingleLinePen = new Pen(ohlcLineBrush, _theme.RisePen.Thickness);
                modernContext.BorderUpPen = modernContext.SingleLinePen;
                modernContext.BorderDownPen = modernContext.SingleLinePen;
                break;

            case CandleDisplayType.AreaMap:
                var areaLineBrush = ResolveBrush(setting?.LineColor, themeTrendBrush);
                modernContext.SingleLinePen = new Pen(areaLineBrush, _theme.RisePen.Thickness);
                modernContext.AreaFillBrush = ResolveBrush(setting?.AreaFillColor, themeTrendBrush);
                modernContext.BorderUpPen = modernContext.SingleLinePen;
                modernContext.BorderDownPen = modernContext.SingleLinePen;
                break;

            case CandleDisplayType.BaseLine:
                // Baseline uses separate top and bottom line and fill colours, plus a neutral
                // reference line pen.
                var baseLineTopBrush = ResolveBrush(setting?.BaseLineTopLineColor, themeRiseBrush);
                var baseLineBottomBrush = ResolveBrush(setting?.BaseLineBottomLineColor, themeFallBrush);
                modernContext.BorderUpPen = new Pen(baseLineTopBrush, _theme.RisePen.Thickness);
                modernContext.BorderDownPen = new Pen(baseLineBottomBrush, _theme.FallPen.Thickness);
                modernContext.BaseLineTopFillBrush = ResolveBrush(setting?.BaseLineTopFillColor, themeRiseBrush);
                modernContext.BaseLineBottomFillBrush = ResolveBrush(setting?.BaseLineBottomFillColor, themeFallBrush);
                modernContext.BaseLineReferencePen = new Pen(
                    ResolveBrush(setting?.BaseLineReferenceColor, baseLineReferenceFallback),
                    _theme.RisePen.Thickness);
                break;
        }

        return modernContext;
    }

    private CandleDrawingControl.IndicatorBarTheme ResolveIndicatorBarTheme(
        CandleStyleContext context,
        CandleDisplayType type)
    {
        // Sub-chart indicator bars match the candle look. Solid uses body fills for both
        // directions; Candle uses the border for up and the body fill for down; other types use
        // border colours, falling back to the rise and fall fills.
        var upBrush = type == CandleDisplayType.Solid
            ? context.BodyUpBrush
            : context.BorderUpPen.Brush ?? _theme.RiseFill;
        var downBrush = type is CandleDisplayType.Candle or CandleDisplayType.Solid
            ? context.BodyDownBrush
            : context.BorderDownPen.Brush ?? _theme.FallFill;

        return new CandleDrawingControl.IndicatorBarTheme(
            upBrush,
            downBrush,
            new Pen(upBrush, _theme.RisePen.Thickness),
            new Pen(downBrush, _theme.FallPen.Thickness));
    }


    // ================= 帮助方法 =================

    internal static IBrush ResolveBrush(string? colorKey, IBrush defaultBrush)
    {
        // Null or empty keys use the default. A key starting with '#' is parsed as a colour; any
        // other key is looked up as a theme brush. Failed parses and missing resources also use
        // the default.
        if (string.IsNullOrEmpty(colorKey)) return defaultBrush;

        // 如果 colorKey 本身是类似于 "#FF0000" 的硬编码颜色
        if (colorKey.StartsWith('#'))
        {
            if (Color.TryParse(colorKey, out var c))
                return new SolidColorBrush(c);
        }
        else
        {
            // 从 UI 资源中动态获取已注册的样式
            if (Themes.Brushes[colorKey] is { } dynamicBrush)
                return dynamicBrush;
        }

        return defaultBrush;
    }

    private readonly record struct CrosshairUpdateResult(bool PositionChanged, bool HoverChanged)
    {
        /// <summary>
        /// Only a change of hovered candle requires redrawing the interaction layer.
        /// </summary>
        public ChartInvalidationKind Invalidation =>
            HoverChanged ? ChartInvalidationKind.Interaction : ChartInvalidationKind.None;
    }

    private readonly record struct IndicatorBarTheme(
        IBrush RiseBrush,
        IBrush FallBrush,
        IPen RisePen,
        IPen FallPen);

    private static IBrush GetThemeDefaultBrush(string brushKey, IBrush fallbackBrush)
    {
        // The theme resource with this key, or the fallback when none is registered.
        return Themes.Brushes[brushKey] ?? fallbackBrush;
    }

    private bool? GetCandleRiseColor(int index)
    {
        if (_dataSource[index] is not { } candle)
            return null;
        return candle.IsUp;
    }
    #endregion
}
