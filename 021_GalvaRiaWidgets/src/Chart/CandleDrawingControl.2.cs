/*
 * Draws an interactive candlestick chart and drives its input handling. Candles live in
 * `_dataSource`. The scroll and zoom window lives in `_viewPort`, and `_timeScale` maps a candle
 * index to an x position. `Render` rebuilds two cached `DrawingGroup` layers whenever decorations
 * are dirty: the background and grid, and the axis labels. That rebuild autoscales the price axis,
 * widens it for main indicators and overlays, and may widen the axis columns. It then draws
 * candles, overlays, indicator lines and plugin layers between the two caches. Pointer, wheel,
 * pinch and key input is offered first to panel splitters and `IPointerInputInterceptor` plugins,
 * then pans or zooms the viewport or moves the crosshair. Crosshair and viewport state reach
 * plugins through `SyncPluginContexts` and `_pluginHost` events, and reach the host through
 * `CrosshairStateChanged`, `CrosshairIndexChanged` and `ViewPortChanged`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart.Controls.Menus;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// K线图主控件。
/// </summary>
public class CandleDrawingControl : ChartDrawingControlBase, ICrosshairOverlayHost
{
    /// <summary>右侧坐标标签左右内边距（与 YAxis.PaddingX 保持一致）。</summary>
    private const double PriceAxisLabelHorizontalPadding = 8;
    /// <summary>
    /// Gap in pixels between a main-axis price label and the edge of its axis column, used when
    /// placing text in `DrawMainAxisPriceLabels`.
    /// </summary>
    private const double MainAxisLabelMargin = 4;
    /// <summary>
    /// Smallest vertical pixel distance between horizontal grid lines or labels; also sets the
    /// adaptive label count, e.g. a 55 px plot gives floor(55 / 10) + 1 = 6 labels.
    /// </summary>
    private const double MainYAxisMinimumLabelSpacing = 10;
    /// <summary>
    /// Lower clamp on the total number of main-axis labels; also returned as-is when the plot
    /// height is not yet positive.
    /// </summary>
    private const int MainYAxisMinimumTotalLabels = 3;
    /// <summary>
    /// Upper clamp on the total label count; with `GetAdaptiveMainYAxisSideLineCount` it gives at
    /// most (9 - 1) / 2 = 4 lines on each side of the reference price.
    /// </summary>
    private const int MainYAxisMaximumTotalLabels = 9;

    /// <summary>左右价格轴宽度调整后最多再重算两次，避免标签宽度反复波动导致布局抖动。</summary>
    private const int MaxAxisWidthAdjustmentPasses = 2;

    /// <summary>键盘移动十字线时保留的数据可视边界。</summary>
    private const int KeyboardCrosshairLeftPadding = 2;
    /// <summary>
    /// Left and right padding are the candle margins passed to `_viewPort.EnsureVisible` by
    /// `MoveCrosshairBy`, so keyboard navigation scrolls before the crosshair reaches the very
    /// edge.
    /// </summary>
    private const int KeyboardCrosshairRightPadding = 3;

    /// <summary>
    /// 区分轻微点击抖动和真正拖拽。
    /// 阈值保持较小，保证点击类操作不会被误判成图表平移。
    /// </summary>
    private const double DragStartThresholdX = 5;
    /// <summary>
    /// `HasExceededDragThreshold` combines the two thresholds with OR, so a 3 px vertical move with
    /// no horizontal move already starts a drag, while horizontal jitter of up to 5 px stays a
    /// click.
    /// </summary>
    private const double DragStartThresholdY = 2;

    /// <summary>手势与渲染的调试诊断器，控件挂载期间有效。</summary>
    private CandleGestureDiagnostics? _gestureDiagnostics;
    /// <summary>
    /// Built once in the constructor over the same data source, viewport, price axis, plot area and
    /// time scale, then handed to the plugin host; `SyncPluginContexts` writes the crosshair
    /// visibility and position into it.
    /// </summary>
    private readonly CandleViewContext _viewContext;
    /// <summary>
    /// Plugin-facing data view; `SyncPluginContexts` keeps its hovered index, visible start and
    /// display type current, and the right-adjustment handlers set its `CurrentRightStatus`.
    /// </summary>
    private readonly CandleDataContext _dataContext;
    /// <summary>
    /// Visible start index captured by the last decoration rebuild; candle drawing and trading-day
    /// dividers use it until the next rebuild, so they stay consistent with the cached grid and
    /// labels.
    /// </summary>
    private int _cachedVisibleStart;
    /// <summary>
    /// End of the cached drawing range: the last candle index when the last candle is split out and
    /// visible, otherwise the exclusive visible end from the viewport.
    /// </summary>
    private int _cachedCacheEnd;
    /// <summary>
    /// Last pixel grid seen by `PrepareRenderState`; a change queues a crosshair notification, and
    /// it is set to null on a scaling change so the next render always counts as a change.
    /// </summary>
    private CandlePixelGrid? _lastCandlePixelGrid;
    /// <summary>
    /// Top-level root captured on attach so the scaling and magnify handlers added there can be
    /// removed from the same object on detach.
    /// </summary>
    private TopLevel? _pixelGridRoot;
    /// <summary>
    /// True only when the display type splits the last candle for realtime updates and that candle
    /// lies inside the visible range at the last rebuild.
    /// </summary>
    private bool _cachedLastCandleVisible;

    /// <summary>
    /// 当前是否处于画线模式。
    /// 该状态只影响主图鼠标光标。
    /// </summary>
    private bool _isDrawingToolCursorActive;

    /// <summary>标线墙预警是主图唯一鼠标交互模式；进入时保存现有十字线状态，退出时恢复。</summary>
    private bool _isCloudWarnDrawingModeActive;
    /// <summary>
    /// Crosshair enabled state saved on entering cloud-warn drawing mode and restored when the mode
    /// ends.
    /// </summary>
    private bool _cloudWarnCrosshairWasEnabled;
    /// <summary>
    /// Whether the crosshair was actually rendered at entry; on exit it decides whether the
    /// crosshair is shown again or kept hidden with its hover cleared.
    /// </summary>
    private bool _cloudWarnCrosshairWasVisible;
    /// <summary>
    /// Guards `QueueCrosshairStateChangedAfterRender` so that several requests within one
    /// dispatcher cycle post a single notification.
    /// </summary>
    private bool _isCrosshairStateChangeQueued;

    /// <summary>
    /// Pointer position at the previous drag step; each move pans by the x difference from it and
    /// then replaces it, so pan deltas are incremental.
    /// </summary>
    private Point _lastMousePos;
    /// <summary>
    /// Press origin for the drag threshold; after a double click it is set to NaN, and because
    /// every comparison with NaN is false, the threshold can never be crossed from that stale
    /// press.
    /// </summary>
    private Point _pressedMousePos;
    /// <summary>
    /// Current price-adjustment choice; it feeds the context menu and the `IsRightsOff` flag of
    /// history-trend requests.
    /// </summary>
    private AdjustmentType _rightAdjustmentType = AdjustmentType.None;
    private int? _hoveredCandleIndex; // null = 无悬停

    // ===== 横坐标轴整体翻转 =====
    private bool _isAxisFlipped;

    /// <summary>
    /// Previous scale reported by the pinch recognizer, from which `GetPinchScale` derives the step
    /// to apply; it returns to 1.0 on pinch end, detach and data reload.
    /// </summary>
    private double _lastPinchScale = 1.0;
    /// <summary>
    /// Added to `GestureRecognizers` in the constructor, so `Pinch` and `PinchEnded` events only
    /// reach the handlers subscribed in `OnAttachedCore`.
    /// </summary>
    private readonly PinchGestureRecognizer _pinchGestureRecognizer = new();
    /// <summary>
    /// Filters raw wheel deltas into pan or zoom steps; reset whenever a press, modified wheel,
    /// pinch, magnify, detach or reload begins, so old wheel history does not leak into a new
    /// gesture.
    /// </summary>
    private readonly CandleWheelGestureSession _wheelGestureSession = new();

    /// <summary>
    /// The only store of candle data for this control; the view and data contexts and every drawing
    /// pass read from it.
    /// </summary>
    private readonly CandleDataSource _dataSource = new();
    /// <summary>
    /// Scroll and zoom state; its `StartIndex` is fractional while `VisibleStartIndex` is the
    /// integer first visible candle, and `ApplyPan` relies on that difference.
    /// </summary>
    private readonly ViewPort _viewPort = new();
    private readonly TimeScale _timeScale = new();
    private readonly CandleRenderer _candleRenderer = new();
    /// <summary>
    /// Time labels computed in the decoration rebuild and shared by the vertical grid lines and the
    /// bottom axis, so both always use the same positions.
    /// </summary>
    private IReadOnlyList<TimeLabel> _cachedTimeLabels = Array.Empty<TimeLabel>();
    /// <summary>
    /// Last candle index at the last rebuild, -1 when there is no data.
    /// </summary>
    private int _cachedLastIndex = -1;
    /// <summary>
    /// Mirrors the display setting; `DrawTradingDayDividers` returns early when it is false.
    /// </summary>
    private bool _showTradingDayDivider = true;
    /// <summary>
    /// Index of the last candle of each trading day, rebuilt by
    /// `RecomputeTradingDayDividerIndices`; a divider is drawn at the x position of each of these
    /// candles.
    /// </summary>
    private HashSet<int> _tradingDayDividerIndices = new();
    /// <summary>
    /// Builds the context menu and raises its choices as events; its Current* properties are kept
    /// in step with the control so the menu reopens showing the live state.
    /// </summary>
    private readonly CandleContextMenu _contextMenuBuilder = new();

    /// <summary>
    /// Cursor instances are static and shared by every chart control, since they carry no
    /// per-control state.
    /// </summary>
    private static readonly Cursor HandCursor = new Cursor(StandardCursorType.Hand);
    private static readonly Cursor ArrowCursor = new Cursor(StandardCursorType.Arrow);
    private static readonly Cursor DrawingToolCursor = new Cursor(StandardCursorType.Cross);

    /// <summary>
    /// Construction order matters: both contexts must exist before `SetProviders` hands them to the
    /// plugin host, and `ApplyDisplaySettings` runs last because it touches the menu, plugins and
    /// axes already wired here.
    /// </summary>
    public CandleDrawingControl()
    {
        // 构建视图/数据上下文
        _viewContext = new CandleViewContext(_dataSource, _viewPort, _yPriceAxis, _plotArea, _timeScale);
        _dataContext = new CandleDataContext(_dataSource);
        _pluginHost.SetProviders(_dataContext, _viewContext);

        // Data changes from the source reach `OnDataChanged` for the whole lifetime of the
        // control, not only while it is attached.
        _dataSource.DataChanged += OnDataChanged;

        // 右键菜单事件绑定
        _contextMenuBuilder.CandleTypeChanged += OnCandleTypeChanged;
        // Each menu item is routed to a handler in this control; several of those handlers also
        // persist their choice through `ChartDisplaySettings.Instance`.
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

        // The pinch recognizer is the source of the `Pinch` and `PinchEnded` events subscribed on
        // attach.
        GestureRecognizers.Add(_pinchGestureRecognizer);

        // Applies the saved settings at construction; the axis flip takes the non-broadcasting,
        // non-persisting path here.
        ApplyDisplaySettings(ChartDisplaySettings.Instance);
    }

    /// <summary>
    /// Attach-time subscriptions, each undone in `OnDetachedCore`; a fresh diagnostics object is
    /// created for every attach.
    /// </summary>
    protected override void OnAttachedCore()
    {
        _pluginHost.ChartEventReceived += OnPluginHostEventReceived;
        Pinch += OnPinch;
        PinchEnded += OnPinchEnded;
        PointerTouchPadGestureMagnify += OnPointerTouchPadGestureMagnify;
        // Diagnostics exist only while attached, and every use of them is null-conditional.
        _gestureDiagnostics = new CandleGestureDiagnostics();

        // The top level can be null, in which case neither the scaling handler nor the window-wide
        // magnify observer is registered.
        _pixelGridRoot = TopLevel.GetTopLevel(this);
        if (_pixelGridRoot is not null)
        {
            // Display scaling changes the pixel grid, so candles and crosshair must be re-laid
            // out.
            _pixelGridRoot.ScalingChanged += OnPixelGridScalingChanged;
            // 窗口级观测入口：不吞事件，不改变现有命中路由。
            _pixelGridRoot.AddHandler(
                InputElement.PointerTouchPadGestureMagnifyEvent,
                OnWindowMagnifyObserved,
                RoutingStrategies.Bubble,
                handledEventsToo: true);
        }
    }

    /// <summary>
    /// Mirrors `OnAttachedCore` and resets pinch and wheel gesture state, so a later re-attach does
    /// not continue a half-finished gesture.
    /// </summary>
    protected override void OnDetachedCore()
    {
        _pluginHost.ChartEventReceived -= OnPluginHostEventReceived;

        Pinch -= OnPinch;
        PinchEnded -= OnPinchEnded;
        PointerTouchPadGestureMagnify -= OnPointerTouchPadGestureMagnify;
        _lastPinchScale = 1.0;
        _wheelGestureSession.Reset();
        // Disposed and set to null so that renders and gestures after detach skip diagnostics
        // entirely.
        _gestureDiagnostics?.Dispose();
        _gestureDiagnostics = null;

        // Removes the handlers from the same root captured on attach, not from whatever top level
        // the control might have now.
        if (_pixelGridRoot is not null)
        {
            _pixelGridRoot.ScalingChanged -= OnPixelGridScalingChanged;
            _pixelGridRoot.RemoveHandler(
                InputElement.PointerTouchPadGestureMagnifyEvent,
                OnWindowMagnifyObserved);
            _pixelGridRoot = null;
        }
    }

    /// <summary>
    /// Forces full geometry and layout to be recomputed for the new scaling; clearing the cached
    /// grid makes the next `PrepareRenderState` treat the grid as changed.
    /// </summary>
    private void OnPixelGridScalingChanged(object? sender, EventArgs e)
    {
        _lastCandlePixelGrid = null;
        InvalidateAllLayers(markGeometryDirty: true);
        QueueCrosshairStateChangedAfterRender();
    }

    protected override GalvaRia.Model.Security? GetCurrentSecurity()
    {
        return _dataSource.Security;
    }

    public override int DataCount => _dataSource.Count;
    /// <summary>
    /// Full recalculation from index 0 over all loaded candles.
    /// </summary>
    public override FormulaResult RecalculateEngine(FormulaEngine engine)
    {
        return engine.Recalculate(_dataSource.Candles, 0);
    }

    /// <summary>
    /// The incremental path recomputes from `changedStartIndex` using the engine's incremental
    /// entry point; otherwise a normal recalculation starts at that index.
    /// </summary>
    protected override FormulaResult RecalculateMainIndicatorEngine(
        FormulaEngine engine,
        int changedStartIndex,
        bool useIncremental)
    {
        return useIncremental
            ? engine.RecalculateIncremental(_dataSource.Candles, changedStartIndex)
            : engine.Recalculate(_dataSource.Candles, changedStartIndex);
    }

    /// <summary>
    /// Drops any historical render cache the formula renderer keeps for the removed result.
    /// </summary>
    protected override void OnMainIndicatorRemoved(string indicatorId, FormulaResult removedResult)
    {
        _formulaRenderer.InvalidateHistoricalCache(removedResult);
    }

    /// <summary>
    /// Invalidates the cache of the replaced result so stale geometry is not reused for the new
    /// one.
    /// </summary>
    protected override void OnMainIndicatorReplaced(string indicatorId, FormulaResult oldResult)
    {
        _formulaRenderer.InvalidateHistoricalCache(oldResult);
    }

    /// <summary>
    /// 应用图表显示设置（十字线开关、网格线开关、K线类型、坐标类型与位置等）。
    /// </summary>
    public override void ApplyDisplaySettings(ChartDisplaySettings settings)
    {
        // The crosshair setting is applied first; when turned off it hides the crosshair, clears
        // the hover index and disables tracking before any other state changes.
        ApplyCrosshairDisplaySetting(settings.ShowCrosshair);
        // 应用网格线显示开关
        _gridRenderer.ShowVerticalLines = settings.ShowCandleVerticalGridLines;
        _gridRenderer.ShowHorizontalLines = settings.ShowCandleHorizontalGridLines;
        _showTradingDayDivider = settings.ShowCandleTradingDayDivider;

        // The renderer and menu are touched only when the type actually differs; the
        // `CandleDisplayType` setter also invalidates the layers only on change.
        if (CandleDisplayType != settings.CurrentCandleDisplayType)
        {
            CandleDisplayType = settings.CurrentCandleDisplayType;
            _contextMenuBuilder.CurrentCandleType = settings.CurrentCandleDisplayType;
        }

        // One settings object is built and pushed to every plugin that implements
        // `ILastPriceLineConfigurable`; other plugins are skipped.
        LastPriceLineSettings lastPriceLineSettings = LastPriceLineSettings.FromDisplaySettings(settings);
        foreach (IChartPlugin plugin in _pluginHost.Plugins)
        {
            if (plugin is ILastPriceLineConfigurable configurable)
            {
                configurable.ApplyLastPriceLineSettings(lastPriceLineSettings);
            }
        }

        // 应用坐标类型设置
        _yPriceAxis.CoordinateType = settings.KLineCoordType;
        // The coordinate type is applied here without saving, because it comes from the settings
        // object itself.
        _contextMenuBuilder.CurrentCoordinateType = settings.KLineCoordType;

        // 应用坐标轴位置设置（左/右/双侧/隐藏）
        if (_yPriceAxis.Position != settings.KLineAxisPosition)
        {
            // `OnVerticalAxisRequested` would save the settings only when they differ, and here
            // they already hold this position, so this call only updates layout.
            OnVerticalAxisRequested(settings.KLineAxisPosition);
        }

        // 应用坐标系翻转设置；初始化时不广播、不持久化。
        if (_isAxisFlipped != settings.KLineAxisFlipped)
        {
            // Initial and refresh application must neither broadcast nor save; the sub-chart flip
            // is set a few lines below instead of inside `ApplyAxisFlippedInternal`.
            ApplyAxisFlippedInternal(settings.KLineAxisFlipped, broadcastFlipRequested: false, persist: false);
        }
        else
        {
            // With no change in flip state, the menu is still refreshed so its check mark matches.
            _contextMenuBuilder.CoordinateFlipped = _isAxisFlipped;
        }

        // Set unconditionally, even when the position did not change and `OnVerticalAxisRequested`
        // was not called.
        _contextMenuBuilder.CurrentAxisPosition = settings.KLineAxisPosition;

        // 子图 Y 轴翻转跟随主图翻转与同步开关。
        _subChartManager.SetEffectiveSubChartAxisFlipped(
            ResolveSubChartAxisFlipped(settings.KLineAxisFlipped, settings.SubChartAxisFlipped));

        // Theme caches are dropped and every layer is marked dirty, so colours and grid switches
        // take effect on the next render.
        _theme.InvalidateCache();
        InvalidateAllLayers(markGeometryDirty: true);
        // The host is notified synchronously after all settings are applied.
        NotifyCrosshairStateChanged();
    }

    /// <summary>
    /// 绘制交易日分割虚线（仅分钟/秒周期）。
    /// </summary>
    private void DrawTradingDayDividers(DrawingContext dc, Rect plotArea)
    {
        // Dividers are drawn only when the setting is on, the period is minute or second based,
        // and at least one divider index exists.
        if (!_showTradingDayDivider)
        {
            return;
        }

        Period period = _dataSource.Period;
        if (period == null || (!period.IsMinute && !period.IsSecond))
        {
            return;
        }

        if (_tradingDayDividerIndices.Count == 0)
        {
            return;
        }

        // A new 2 px pen is built from the grid brush on each call, so theme changes show at the
        // next decoration rebuild.
        var dividerPen = new Pen(_theme.GridPen.Brush, 2);

        // The loop end is one past the cached end and is capped at the count, e.g. visible start
        // 100, cached end 160 and count 500 scan indices 100 to 160 inclusive.
        int end = Math.Min(_dataSource.Count, _cachedCacheEnd + 1);
        int start = Math.Max(0, _cachedVisibleStart);
        for (int i = start; i < end; i++)
        {
            if (!_tradingDayDividerIndices.Contains(i))
            {
                continue;
            }

            // `IndexToX` is relative to the plot, so the plot's left edge is added before the
            // bounds check.
            double x = _timeScale.IndexToX(i, _viewPort) + plotArea.Left;
            // Candles scrolled partly out of view can map outside the plot; their dividers are
            // skipped instead of being drawn over the axes.
            if (x >= plotArea.Left && x <= plotArea.Right)
            {
                dc.DrawLine(dividerPen, new Point(x, plotArea.Top), new Point(x, plotArea.Bottom));
            }
        }
    }

    /// <summary>
    /// Rebuilds the divider set from scratch. When the security has trading-session times, candles
    /// stamped at the last session's end time mark day ends. Otherwise a gap rule is used for
    /// futures-like markets and a calendar-date change for all other markets.
    /// </summary>
    private void RecomputeTradingDayDividerIndices()
    {
        _tradingDayDividerIndices.Clear();

        var all = _dataSource.Candles;
        var security = _dataSource.Security;
        var period = _dataSource.Period;
        // With fewer than two candles there is no boundary to detect; the set was already cleared
        // above.
        if (all == null || all.Count < 2 || period == null)
        {
            return;
        }

        bool isMinuteOrSecond = period.IsMinute || period.IsSecond;
        if (!isMinuteOrSecond)
        {
            return;
        }

        // Session times are looked up only for a usable security; a null or bad security goes
        // straight to the fallback rules.
        var tradeTimes = Security.IsNullOrBad(security)
            ? null
            : SecurityTradeTimeManager.GetCurrentSecurityTradeTime(security, 0);
        if (tradeTimes != null && tradeTimes.Count > 0)
        {
            // Only the time of day of the last session's stop matters; any candle whose time of
            // day equals it is marked, whatever its date.
            TimeSpan lastSessionEndTime = tradeTimes[tradeTimes.Count - 1].stop.TimeOfDay;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Time.TimeOfDay == lastSessionEndTime)
                {
                    _tradingDayDividerIndices.Add(i);
                }
            }

            // A session-based match ends the search; the fallback rules run only when no candle
            // matched the session end exactly.
            if (_tradingDayDividerIndices.Count > 0)
            {
                return;
            }
        }

        // Futures, spot, options, precious metals and custom arbitrage markets take the gap rule
        // below.
        bool isFutureMarket = security != null && !Security.IsNullOrBad(security)
            && (security.Market.IsFutureOrSpot() || security.Market.IsOption() || security.Market.IsOneOf(new[] { Markets.PreciousMetal }) || security.Market.IsDiyArbitrageMarket());

        for (int i = 1; i < all.Count; i++)
        {
            if (isFutureMarket)
            {
                TimeSpan gap = all[i].Time - all[i - 1].Time;
                int previousHour = all[i - 1].Time.Hour;

                // A gap of at least 3 minutes after a candle stamped between 12:00 and 20:59 ends
                // a trading day, e.g. a 15:00 candle followed by 21:01 marks the 15:00 candle.
                if (gap.TotalMinutes >= 3 && previousHour >= 12 && previousHour < 21)
                {
                    _tradingDayDividerIndices.Add(i - 1);
                }
            }
            else
            {
                // Other markets mark the last candle before each change of calendar date.
                if (all[i].Time.Date != all[i - 1].Time.Date)
                {
                    _tradingDayDividerIndices.Add(i - 1);
                }
            }
        }
    }

    private void OnCandleLocateRequested()
    {
        // The locate request is only broadcast; the control changes nothing itself.
        _pluginHost.BroadcastEvent(ChartEventType.LocateCandleRequested);
    }

    private void OnPluginHostEventReceived(ChartEventType type, ChartEventArgs args)
    {
        // The cloud-warn mode event is handled on its own and stops here, even when its arguments
        // are not of the expected type.
        if (type == ChartEventType.DrawingCloudWarnModeChanged)
        {
            if (args is DrawingCloudWarnModeChangedEventArgs modeArgs)
            {
                SetCloudWarnDrawingMode(modeArgs.IsActive);
            }
            return;
        }

        // Every other event type is ignored except a drawing-mode change carrying
        // `DrawingEventArgs`.
        if (type != ChartEventType.DrawingModeStateChanged || args is not DrawingEventArgs drawingArgs)
        {
            return;
        }

        // 进入画线模式时切换画线光标并隐藏、停用十字线。
        _isDrawingToolCursorActive = !string.IsNullOrEmpty(drawingArgs.StringPayload);
        // A non-empty payload means a drawing tool is active; an empty or null payload restores
        // the arrow.
        Cursor = _isDrawingToolCursorActive ? DrawingToolCursor : ArrowCursor;

        bool isEnteringDrawingMode = !string.IsNullOrEmpty(drawingArgs.StringPayload);
        // Entering drawing mode hides the crosshair and disables tracking. Leaving it does not
        // re-enable tracking; that waits for a click or another explicit action.
        if (isEnteringDrawingMode && IsCrosshairEnabled)
        {
            SetCrosshairVisibility(false, clearHoverIndex: true);
            DisableCrosshairTracking();
        }
    }

    /// <summary>
    /// 切换标线墙预警独立鼠标模式。
    /// </summary>
    private void SetCloudWarnDrawingMode(bool isActive)
    {
        // Repeated requests for the current mode return at once, so the saved crosshair state is
        // not overwritten by an already hidden state.
        if (_isCloudWarnDrawingModeActive == isActive)
        {
            return;
        }

        if (isActive)
        {
            // The state is captured before hiding, so it can be restored when the mode ends.
            _cloudWarnCrosshairWasEnabled = IsCrosshairEnabled;
            _cloudWarnCrosshairWasVisible = HasRenderableCrosshair;
            _isCloudWarnDrawingModeActive = true;
            if (IsCrosshairEnabled)
            {
                SetCrosshairVisibility(false, clearHoverIndex: true);
                DisableCrosshairTracking();
            }
            return;
        }

        // When the crosshair was disabled before the mode began, leaving the mode leaves it
        // disabled.
        _isCloudWarnDrawingModeActive = false;
        if (!_cloudWarnCrosshairWasEnabled)
        {
            return;
        }

        EnableCrosshairTracking();
        // It is shown again only if it had been rendered; otherwise it stays hidden and its hover
        // index is cleared.
        SetCrosshairVisibility(_cloudWarnCrosshairWasVisible, clearHoverIndex: !_cloudWarnCrosshairWasVisible);
    }

    /// <summary>
    /// 鼠标按下命中可拖拽画线时切换到 Hand；画线模式中保持画线光标。
    /// </summary>
    internal void ApplyDrawingPluginPressedCursor()
    {
        // While a drawing tool is active, its cross cursor wins over the hand cursor for draggable
        // drawings.
        Cursor = _isDrawingToolCursorActive ? DrawingToolCursor : HandCursor;
    }

    /// <summary>
    /// 把主图宿主状态传入编排层，按下时除光标外还需处理具体事件参数。
    /// </summary>
    internal void ApplyDrawingPluginPressedCursor(IPointerInputInterceptor interceptor, PointerPressedEventArgs e)
    {
        // Same cursor choice as the parameterless overload, passed on together with the
        // interceptor and event to the base-class handling.
        ApplyDrawingPluginPressedCursorCore(
            interceptor,
            e,
            _isDrawingToolCursorActive ? DrawingToolCursor : HandCursor);
    }

    internal void RestoreDrawingPluginReleasedCursor()
    {
        // 先恢复拖拽视觉样式，再恢复普通/画线光标。
        RestoreDrawingPluginMovedCursor();
        // Runs after `RestoreDrawingPluginMovedCursor`, so this cursor choice is the final one.
        Cursor = _isDrawingToolCursorActive ? DrawingToolCursor : ArrowCursor;
    }

    /// <summary>价格轴位置切换：更新坐标轴宽度并持久化设置。</summary>
    private void OnVerticalAxisRequested(AxisPosition position)
    {
        // Default widths are applied first; the next decoration rebuild may still widen the
        // columns through `AdjustAxisWidthForLabels` to fit the labels.
        _yPriceAxis.Position = position;
        _contextMenuBuilder.CurrentAxisPosition = position;
        _plotArea.UpdateAxisWidths(position, ChartHelpers.LeftAxisWidth);
        // The plot area is recomputed at once from the current size, so plot width queries before
        // the next render already see the new layout.
        _plotArea.RecalculateWithSize(Bounds.Size);

        var settings = ChartDisplaySettings.Instance;
        // Saves only on a real change, which keeps calls from `ApplyDisplaySettings` from writing
        // the settings file.
        if (settings.KLineAxisPosition != position)
        {
            settings.KLineAxisPosition = position;
            settings.Save();
        }

        InvalidateAllLayers(markGeometryDirty: true);
    }

    /// <summary>坐标轴翻转状态，便于子图 Y 轴跟随。</summary>
    public bool IsAxisFlipped
    {
        // Setting the property always broadcasts and persists; `ApplyDisplaySettings` instead
        // calls `ApplyAxisFlippedInternal` directly to avoid both.
        get => _isAxisFlipped;
        set
        {
            if (_isAxisFlipped == value)
            {
                return;
            }
            ApplyAxisFlippedInternal(value, broadcastFlipRequested: true, persist: true);
        }
    }

    private void ApplyAxisFlippedInternal(bool flipped, bool broadcastFlipRequested, bool persist)
    {
        // The flag, the inverted price axis and the menu check state are always updated together.
        _isAxisFlipped = flipped;

        _yPriceAxis.IsInverted = flipped;
        _contextMenuBuilder.CoordinateFlipped = flipped;

        // The sub-chart flip is updated only on the persisting path; the non-persisting caller
        // sets it itself right after.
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

        // Inverting the axis moves every price-based y coordinate, so geometry is marked dirty.
        InvalidateAllLayers(markGeometryDirty: true);
        // Only user-driven changes broadcast, so plugins are not told about a flip during settings
        // application.
        if (broadcastFlipRequested)
        {
            // 广播坐标轴方向已变更，供插件同步；ApplyDisplaySettings 自身不触发广播
            _pluginHost.BroadcastEvent(ChartEventType.KLineAxisFlipRequested);
        }
    }

    /// <summary>
    /// Sub-charts flip only when the main chart is flipped and sync is on, e.g. (true, false) gives
    /// false and (false, true) gives false.
    /// </summary>
    internal static bool ResolveSubChartAxisFlipped(bool klineAxisFlipped, bool subChartSyncEnabled)
    {
        return klineAxisFlipped && subChartSyncEnabled;
    }
    private void OnCoordinateFlipRequested()
    {
        // The property setter persists and broadcasts the toggled value.
        IsAxisFlipped = !IsAxisFlipped;
    }

    private void OnCoordinateTypeChanged(YAxisCoordinateType coordinateType)
    {
        // Unlike `ApplyDisplaySettings`, a menu choice is saved, which matters because each
        // decoration rebuild resets the axis type to the saved value.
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

    /// <summary>
    /// Runs at every decoration rebuild: any coordinate type set on the axis but not saved is
    /// replaced by the saved value before autoscaling.
    /// </summary>
    private void ResetCoordinateTypeFromUserChoice()
    {
        YAxisCoordinateType persistedType = ChartDisplaySettings.Instance.KLineCoordType;
        if (_yPriceAxis.CoordinateType != persistedType)
        {
            _yPriceAxis.CoordinateType = persistedType;
        }
    }

    private void OnCandleTypeChanged(CandleDisplayType type)
    {
        // The setter invalidates the layers only on change; the settings are saved only when they
        // differ.
        CandleDisplayType = type;
        _contextMenuBuilder.CurrentCandleType = type;

        var s = ChartDisplaySettings.Instance;
        if (s.CurrentCandleDisplayType != type)
        {
            s.CurrentCandleDisplayType = type;
            s.Save();
        }
    }

    /// <summary>
    /// Programmatic setter: updates state, data context and menu without broadcasting
    /// `RightChanged`, unlike the menu path in `OnRightAdjustmentChanged`.
    /// </summary>
    public void SetRightAdjustmentType(AdjustmentType type)
    {
        _rightAdjustmentType = type;
        _dataContext.CurrentRightStatus = ToRightStatus(type);
        _contextMenuBuilder.CurrentAdjustmentType = type;
    }

    /// <summary>
    /// Only controls whether the menu offers the adjustment items.
    /// </summary>
    public void SetRightAdjustmentVisible(bool isVisible)
    {
        _contextMenuBuilder.IsRightAdjustmentVisible = isVisible;
    }

    private void OnRightAdjustmentChanged(AdjustmentType type)
    {
        // The menu path broadcasts the new status to plugins; the volume-exclusion flag is always
        // false from here.
        _rightAdjustmentType = type;

        var rightStatus = ToRightStatus(type);
        _dataContext.CurrentRightStatus = rightStatus;

        _pluginHost.BroadcastEvent(
            ChartEventType.RightChanged,
            new RightChangedEventArgs
            {
                Status = rightStatus,
                IsVolumeExclude = false
            });
    }

    /// <summary>
    /// `None` and any other value map to `NoRight`.
    /// </summary>
    private static RightStatus ToRightStatus(AdjustmentType type) => type switch
    {
        AdjustmentType.Forward => RightStatus.Forward,
        AdjustmentType.Backward => RightStatus.Backward,
        _ => RightStatus.NoRight
    };

    /// <summary>
    /// 获取百分比类坐标模式的基准价格：优先参考价，其次首根 K 线收盘价。
    /// </summary>
    private double GetBasePriceForCoordinateType()
    {
        // Only `ReversePercentage` gets a base price. `Percentage` and every other type return
        // NaN, which is then passed to `AutoScale`.
        var type = _yPriceAxis.CoordinateType;
        if (type != YAxisCoordinateType.Percentage
            && type != YAxisCoordinateType.ReversePercentage)
        {
            return double.NaN;
        }

        if (type == YAxisCoordinateType.Percentage)
        {
            return double.NaN;
        }

        // A positive display reference price wins, e.g. 10.5; otherwise the first loaded candle's
        // close is used, and NaN is returned when there is neither.
        if (_dataSource.DisplayReferencePrice > 0)
        {
            return _dataSource.DisplayReferencePrice;
        }

        if (_dataSource.Count > 0)
        {
            var firstCandle = _dataSource[0];
            if (firstCandle != null)
            {
                return firstCandle.Close;
            }
        }

        return double.NaN;
    }

    /// <summary>
    /// Exposes the live source object, so callers see later changes to it.
    /// </summary>
    public CandleDataSource DataSource => _dataSource;
    public PlotArea PlotArea => _plotArea;
    public int? HoveredCandleIndex => _hoveredCandleIndex;
    /// <summary>
    /// Uses the layout fallback in `GetCurrentPlotWidth`, so it can be true before the first render
    /// has laid out the plot.
    /// </summary>
    public bool HasUsablePlotWidth => GetCurrentPlotWidth() > 0;
    /// <summary>
    /// With pixel-grid display types and a hovered candle, X is recomputed from the grid's candle
    /// centre; otherwise the stored crosshair point is returned as-is.
    /// </summary>
    public Point CrosshairPosition => UsesCandlePixelGrid && _hoveredCandleIndex.HasValue
        ? _crosshairPos.WithX(
            CandlePixelGrid.FromVisual(this).CenterX(
                _hoveredCandleIndex.Value,
                _viewPort,
                _plotArea.MainPlotArea.Left))
        : _crosshairPos;

    /// <summary>
    /// True for Hollow, Candle, Ohlc and Tradepoint, the display types that draw the last candle
    /// separately for realtime updates.
    /// </summary>
    internal bool UsesCandlePixelGrid => ShouldSplitLastCandleForRealtime(CandleDisplayType);
    /// <summary>
    /// Reports the crosshair as actually rendered, which is false while its display is suppressed
    /// even if tracking is on.
    /// </summary>
    public bool IsCrosshairVisible => HasRenderableCrosshair;

    /// <summary>
    /// 主图纵坐标转换器。
    /// </summary>
    public YAxis YPriceAxis => _yPriceAxis;

    public ChartThemeAdapter Theme => _theme;

    public CandleDisplayType CandleDisplayType
    {
        // The value lives in the renderer; the control keeps no copy of its own.
        get => _candleRenderer.DisplayType;
        set
        {
            if (_candleRenderer.DisplayType != value)
            {
                _candleRenderer.DisplayType = value;
                InvalidateAllLayers(markGeometryDirty: true);
            }
        }
    }
    /// <summary>
    /// 统一指针交互状态中是否处于真实拖拽。
    /// </summary>
    private bool IsDragging => _pointerState == ChartPointerState.Dragging;
    /// <summary>
    /// Raised by `RaiseViewPortChanged` with the same arguments sent to plugins as
    /// `ViewPortChanged`.
    /// </summary>
    public event EventHandler<ViewPortChangedEventArgs>? ViewPortChanged;
    /// <summary>
    /// Carries no data; listeners read `CrosshairPosition`, `HoveredCandleIndex` and
    /// `IsCrosshairVisible` when it fires.
    /// </summary>
    public event EventHandler? CrosshairStateChanged;

    /// <summary>
    /// 十字线命中 K 线后广播索引；隐藏或离开时广播 null。
    /// </summary>
    public event Action<int?>? CrosshairIndexChanged;

    /// <summary>
    /// 扩展主图 Y 轴范围以包含主图指标值域。
    /// </summary>
    private void ExpandYAxisForMainIndicators(int startIndex, int count, double plotHeight)
    {
        // Must run after `AutoScale`, because it starts from the axis's current range and can only
        // widen it, never narrow it.
        if (_mainIndicators.Count == 0 && _mainSpecialIndicators.Count == 0)
        {
            return;
        }

        double min = _yPriceAxis.MinPrice;
        double max = _yPriceAxis.MaxPrice;
        bool expanded = false;

        // Regular indicators contribute only when included in the price axis, valid, and able to
        // produce a range for the window.
        foreach (var pair in _mainIndicators)
        {
            if (!ShouldIncludeMainIndicatorInPriceAxis(pair.Key))
            {
                continue;
            }

            var result = pair.Value.Item2;
            if (result == null || !result.IsValid)
            {
                continue;
            }

            if (!TryGetMainIndicatorPriceAxisRange(result, startIndex, count, out double indicatorMin, out double indicatorMax))
            {
                continue;
            }

            if (indicatorMin < min)
            {
                min = indicatorMin;
                expanded = true;
            }

            if (indicatorMax > max)
            {
                max = indicatorMax;
                expanded = true;
            }
        }

        // Special indicators report their own range; NaN or empty ranges (min >= max) are ignored.
        foreach (var pair in _mainSpecialIndicators)
        {
            if (!ShouldIncludeMainIndicatorInPriceAxis(pair.Key))
            {
                continue;
            }

            pair.Value.GetYAxisRange(startIndex, count, out double indicatorMin, out double indicatorMax);
            if (double.IsNaN(indicatorMin) || double.IsNaN(indicatorMax) || indicatorMin >= indicatorMax)
            {
                continue;
            }

            if (indicatorMin < min)
            {
                min = indicatorMin;
                expanded = true;
            }

            if (indicatorMax > max)
            {
                max = indicatorMax;
                expanded = true;
            }
        }

        // The range is reset with 5 % padding only when something widened it, e.g. candles span 10
        // to 12 and a moving average reaches 12.6, so the new maximum becomes 12.6 before padding.
        if (expanded)
        {
            _yPriceAxis.SetRange(min, max, plotHeight, 0.05);
        }
    }

    /// <summary>
    /// 指数对比扩展 Y 轴：按比率折算后的副标的高低价参与 Y 轴范围计算。
    /// </summary>
    private void ExpandYAxisForOverlays(int startIndex, int count, double plotHeight)
    {
        // Returns with no change when there are no overlays or no main candles.
        if (_dataSource.Overlays.Count == 0) return;

        var mainCandles = _dataSource.Candles;
        if (mainCandles.Count == 0) return;

        // `endIndex` is exclusive, matching `startIndex + count` from the caller.
        int endIndex = startIndex + count;
        double min = _yPriceAxis.MinPrice;
        double max = _yPriceAxis.MaxPrice;
        bool expanded = false;

        foreach (var overlay in _dataSource.Overlays)
        {
            if (overlay.Candles.Count == 0) continue;

            // The interval is inferred from the main candles in the same window and used to match
            // overlay candles by time.
            var candleInterval = InferCandleInterval(mainCandles, startIndex, endIndex);

            // 在可见区间内寻找第一个主标的和副标的同时有效的 K 线，计算比率
            double refMain = double.NaN;
            double refOverlay = double.NaN;
            // The scale ratio comes from the first visible candle where both series have a
            // positive close; overlays with no such pair are skipped.
            for (int i = startIndex; i < endIndex; i++)
            {
                var mainC = mainCandles[i];
                int overlayIdx = FindOverlayCandleIndexByTime(overlay.Candles, mainC.Time, candleInterval);
                if (overlayIdx >= 0 && overlay.Candles[overlayIdx].Close > 0 && mainC.Close > 0)
                {
                    refMain = mainC.Close;
                    refOverlay = overlay.Candles[overlayIdx].Close;
                    break;
                }
            }

            if (double.IsNaN(refMain) || refOverlay == 0) continue;
            // With a main close of 20 and an overlay close of 10 the ratio is 2, so an overlay
            // high of 12 counts as 24 on the main axis.
            double ratio = refMain / refOverlay;

            for (int i = startIndex; i < endIndex; i++)
            {
                var mainC = mainCandles[i];
                int overlayIdx = FindOverlayCandleIndexByTime(overlay.Candles, mainC.Time, candleInterval);
                if (overlayIdx < 0) continue;

                var overlayC = overlay.Candles[overlayIdx];
                double adjustedHigh = overlayC.High * ratio;
                double adjustedLow = overlayC.Low * ratio;

                if (adjustedLow < min) { min = adjustedLow; expanded = true; }
                if (adjustedHigh > max) { max = adjustedHigh; expanded = true; }
            }
        }

        // Applies the same 5 % padding as `AutoScale`, only when some scaled overlay price fell
        // outside the range.
        if (expanded)
        {
            _yPriceAxis.SetRange(min, max, plotHeight, 0.05);
        }
    }

    /// <summary>实时推送的处理结果，用于精确刷新。</summary>
    public readonly record struct CandleRealtimeUpdateInfo(
        bool HasChanges,
        bool HasNewCandle,
        int ChangedStartIndex);

    public CandleRealtimeUpdateInfo OnRealtimeUpdate(IEnumerable<CandleItem> latest, bool invalidateVisual = true)
    {
        // The input is enumerated at most once; a list-like input is used directly.
        var latestList = latest as IReadOnlyList<CandleItem> ?? latest.ToList();
        if (latestList.Count == 0)
        {
            // An empty push returns the default info, in which `HasChanges` is false.
            return default;
        }

        // The count before merging is needed to tell whether the previous newest candle was on
        // screen.
        int previousTotalCount = _dataSource.Count;
        var result = _dataSource.ProcessRealtimeUpdate(latestList);
        // A push that changes nothing skips every refresh and event below.
        if (!result.HasChanges)
        {
            return default;
        }

        _gestureDiagnostics?.RecordPush();

        if (result.HasNewCandle)
        {
            // Following happens before geometry is dirtied, so the next rebuild already uses the
            // moved viewport.
            FollowLatestCandleAfterAppend(previousTotalCount);
        }

        // The whole geometry is marked dirty only for a new candle or a price outside the current
        // axis range; an in-range tick on the last candle keeps the cached layers.
        if (result.HasNewCandle || LatestCandlesOverflowYAxis(latestList))
        {
            MarkGeometryDirty();
        }

        if (result.HasNewCandle)
        {
            RecomputeTradingDayDividerIndices();
        }

        // `CandleInserted` is dispatched with the last candle for every changed push, even when
        // the push only updated that candle.
        if (_dataSource.Count > 0)
        {
            int lastIdx = _dataSource.Count - 1;
            _pluginHost.DispatchEvent(ChartEventType.CandleInserted, new CandleUpdatedEventArgs
            {
                Candle = _dataSource[lastIdx],
                Index = lastIdx
            });
        }

        if (invalidateVisual)
        {
            // The layers are invalidated without dirtying geometry here; geometry was already
            // marked dirty above when needed.
            InvalidateAllLayers(markGeometryDirty: false);
        }

        // E.g. 500 candles after a push of 2 gives a changed start of 498, never below 0.
        int changedStartIndex = Math.Max(0, _dataSource.Count - latestList.Count);
        return new CandleRealtimeUpdateInfo(true, result.HasNewCandle, changedStartIndex);
    }

    /// <summary>
    /// 新 K 线进入时保持最新数据的可视性。
    /// 只有上一根最新 K 线原本位于显示窗口内时才跟随，避免用户回看历史后被实时推送拉回。
    /// 未能跟随到最新 K 线时记录诊断日志。
    /// </summary>
    private void FollowLatestCandleAfterAppend(int previousTotalCount)
    {
        double plotWidth = GetCurrentPlotWidth();
        // `visibleEnd` below is exclusive.
        int visibleCount = _viewPort.GetVisibleCount(plotWidth);
        int visibleStart = _viewPort.VisibleStartIndex;
        int visibleEnd = visibleStart + visibleCount;
        int previousLastIndex = previousTotalCount - 1;
        // The chart follows new candles only if the newest candle before the push was visible, so
        // a user looking at history is not pulled back.
        bool previousLastVisible = previousLastIndex >= visibleStart && previousLastIndex < visibleEnd;
        double startBefore = _viewPort.StartIndex;
        int latestIndex = _dataSource.Count - 1;

        if (previousLastVisible)
        {
            // Zero padding brings the new last candle just inside the right edge.
            _viewPort.EnsureVisible(latestIndex, plotWidth, _dataSource.Count, 0, 0);
        }

        int visibleStartAfter = _viewPort.VisibleStartIndex;
        bool latestVisibleAfter = latestIndex >= visibleStartAfter
            && latestIndex < visibleStartAfter + visibleCount;
        // A move smaller than `double.Epsilon` counts as no move at all.
        bool startAdvanced = Math.Abs(startBefore - _viewPort.StartIndex) > double.Epsilon;
        // Returns without logging only when the viewport did not move and the newest candle is
        // visible; a successful scroll is still logged, with reason "shifted".
        if (!startAdvanced && latestVisibleAfter)
        {
            return;
        }

        var security = _dataSource.Security;
        string securityText = security != null ? security.Code.ToString() : "<none>";
        // The reason is the first matching case: no visible slots, history view, viewport shifted,
        // and finally newest candle still off screen.
        string reason = visibleCount <= 0
            ? "layout-not-ready"
            : !previousLastVisible
                ? "history-view"
                : startAdvanced
                    ? "shifted"
                    : "not-visible-after-follow";
        LogHelper.Quote.LogInfo(
            $"[CandleViewportFollow] security={securityText}, period={_dataSource.Period}, " +
            $"previousCount={previousTotalCount}, totalCount={_dataSource.Count}, plotWidth={plotWidth:F2}, " +
            $"startBefore={startBefore:F3}, startAfter={_viewPort.StartIndex:F3}, visibleCount={visibleCount}, " +
            $"previousLastIndex={previousLastIndex}, latestIndex={latestIndex}, shifted={startAdvanced}, " +
            $"latestVisibleAfter={latestVisibleAfter}, reason={reason}");
    }

    public override void Render(DrawingContext dc)
    {
        // 仅在诊断激活时记录渲染耗时。
        long renderDiagnosticTimestamp = _gestureDiagnostics is { IsActive: true }
            ? Stopwatch.GetTimestamp()
            : 0L;
        using var perfScope = ChartPerfScope.Begin("CandleDrawingControl.Render");

        // A zero-size control draws nothing and leaves all dirty flags for a later render.
        if (!PrepareRenderState(out var bounds, out var mainPlot, out bool sizeChanged))
        {
            return;
        }

        // Clearing the renderer's cached geometry here makes `DrawFullChart` rebuild candle
        // geometry for the current viewport.
        if (_isGeometryDirty)
        {
            _candleRenderer.Invalidate();
            _isGeometryDirty = false;
        }

        // 装饰层失效或缓存缺失时重建背景层与覆盖层。
        if (_isDecorationDirty || _backgroundLayerCache == null || _overlayLayerCache == null)
        {
            RebuildDecorationLayers(bounds, mainPlot);
            // 坐标轴宽度可能在重建时调整，重新读取主图绘制区。
            mainPlot = _plotArea.MainPlotArea;
            _isDecorationDirty = false;
        }

        // Candles and plugins are drawn on every render, including renders that reuse the cached
        // layers.
        DrawFullChart(dc, mainPlot);

        if (renderDiagnosticTimestamp != 0)
        {
            _gestureDiagnostics?.RecordRender(
                _viewPort.ZoomLevel,
                Stopwatch.GetElapsedTime(renderDiagnosticTimestamp).TotalMilliseconds);
        }

        // After a resize the crosshair's pixel position may shift; the notification is queued so
        // listeners read positions after the layout has settled.
        if (sizeChanged && HasRenderableCrosshair)
        {
            QueueCrosshairStateChangedAfterRender();
        }
    }

    /// <summary>
    /// 鼠标交互图层渲染方法，只绘制交互层插件。
    /// </summary>
    public override void RenderInteractionLayer(DrawingContext dc)
    {
        // Shares the size and plot preparation with `Render`, but draws only plugins registered
        // for the interaction layer.
        if (!PrepareRenderState(out var bounds, out var mainPlot, out _))
        {
            return;
        }

        RenderInteractionPlugins(dc, mainPlot);
    }

    private void RebuildDecorationLayers(Rect bounds, Rect mainPlot)
    {
        // The rebuild runs in a fixed order: visible range, axis autoscale, indicator and overlay
        // widening, label-width adjustment, sub-chart scaling, time labels, then the two cached
        // layers.
        int totalCount = _dataSource.Count;
        _cachedVisibleStart = _viewPort.VisibleStartIndex;
        int visibleEnd = _viewPort.GetVisibleEndIndex(mainPlot.Width, totalCount);
        bool shouldSplitLastCandle = ShouldSplitLastCandleForRealtime(CandleDisplayType);
        _cachedLastIndex = totalCount - 1;
        // The last candle counts as visible only when it splits for realtime and lies inside
        // [visible start, visible end).
        _cachedLastCandleVisible = shouldSplitLastCandle && totalCount > 0
            && _cachedLastIndex >= _cachedVisibleStart
            && _cachedLastIndex < visibleEnd;
        // E.g. 500 candles with visible range [440, 500) and a split last candle give a cached end
        // of 499; otherwise it stays 500.
        _cachedCacheEnd = _cachedLastCandleVisible ? _cachedLastIndex : visibleEnd;
        int visibleCount = Math.Max(0, visibleEnd - _cachedVisibleStart);

        // The axis type is restored from the saved settings before `GetBasePriceForCoordinateType`
        // reads it.
        ResetCoordinateTypeFromUserChoice();
        double basePrice = GetBasePriceForCoordinateType();
        // Autoscale uses only the visible candles and 5 % padding; the indicator and overlay
        // widening below can only widen the result.
        _yPriceAxis.AutoScale(_dataSource.Candles, _cachedVisibleStart, visibleCount, mainPlot.Height, 0.05, basePrice);

        // 主图指标值域扩展：必须在 AutoScale 之后调用。
        ExpandYAxisForMainIndicators(_cachedVisibleStart, visibleCount, mainPlot.Height);
        ExpandYAxisForOverlays(_cachedVisibleStart, visibleCount, mainPlot.Height);

        // 在刷新缓存前调整坐标轴宽度，确保刻度标签有足够空间。
        AdjustAxisWidthForLabels(totalCount, basePrice, ref mainPlot, ref visibleEnd, ref visibleCount);

        // Sub-charts are scaled after the main axis is final and use the same visible window;
        // `GetCandlePriceRange` lets them read candle highs and lows.
        _subChartManager.AutoScaleAllSubCharts(
            _cachedVisibleStart,
            visibleCount,
            _plotArea,
            GetCandlePriceRange);
        // The labels use the final main plot width, so they match the adjusted axis columns.
        _cachedTimeLabels = _timeScale.GetGridLabels(_viewPort, _dataSource.Candles, mainPlot.Width, 8, _dataSource.Period);
        // Layer 1: 背景 + 网格线
        _backgroundLayerCache = new DrawingGroup();
        using (var bgCtx = _backgroundLayerCache.Open())
        {
            // The background fills the whole control, not just the plot, so axis and header areas
            // get the theme colour too.
            bgCtx.DrawRectangle(_theme.Background, null, bounds);

            using (bgCtx.PushClip(mainPlot))
            {
                _gridRenderer.DrawVertical(bgCtx, _cachedTimeLabels, mainPlot, _theme.GridPen, true);
                // With a reference price, grid lines follow the reference-based
                // `GetMainGridLineInfos`; otherwise a plain grid with a target of 6 lines is
                // drawn.
                if (_dataSource.DisplayReferencePrice > 0)
                {
                    DrawAlignedMainGridLines(bgCtx, _yPriceAxis, mainPlot);
                }
                else
                {
                    _gridRenderer.DrawHorizontal(bgCtx, _yPriceAxis, mainPlot, _theme.GridPen, 6, MainYAxisMinimumLabelSpacing, true);
                }

                // Dividers and limit lines are drawn inside the main plot clip, so they never
                // spill into the axes.
                DrawTradingDayDividers(bgCtx, mainPlot);
                DrawLimitPriceLines(bgCtx, mainPlot);
            }

            // 副图区域网格线（裁剪到各副图绘图区）
            for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
            {
                Rect subArea = _plotArea.SubPlotAreas[i];
                var subYAxis = _subChartManager.GetYAxisForSubIndex(i);
                // A sub-chart without a Y axis gets no grid at all.
                if (subYAxis == null)
                {
                    continue;
                }

                using (bgCtx.PushClip(subArea))
                {
                    _gridRenderer.DrawVertical(bgCtx, _cachedTimeLabels, subArea, _theme.GridPen, true);
                    _gridRenderer.DrawHorizontal(bgCtx, subYAxis, subArea, _theme.GridPen, 6, MainYAxisMinimumLabelSpacing, true);
                }
            }
        }

        // Layer 2: Y轴价格标签 + 副图坐标标签 + 分割线 + X 轴时间标签
        _overlayLayerCache = new DrawingGroup();
        using (var overlayCtx = _overlayLayerCache.Open())
        {
            AxisPosition pos = _yPriceAxis.Position;
            // `Both` draws labels on both sides; `None` and any other position draw none.
            bool shouldDrawLeftAxisLabel = pos == AxisPosition.Left || pos == AxisPosition.Both;
            bool shouldDrawRightAxisLabel = pos == AxisPosition.Right || pos == AxisPosition.Both;

            // 主图左侧价格标签
            if (shouldDrawLeftAxisLabel)
                DrawMainAxisPriceLabels(overlayCtx, GetMainAxisLabelGridLineInfos(), _plotArea.LeftAxisArea, _theme.Typeface, _theme.FontSize, _dataSource.Security, isRightAligned: true);

            for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
            {
                YAxis? subYAxis = _subChartManager.GetYAxisForSubIndex(i);
                if (subYAxis == null)
                {
                    continue;
                }

                // 副图跟随主图标签位置；存在第二 Y 轴时左右两侧都绘制。
                YAxis? subSecondaryYAxis = _subChartManager.GetSecondaryYAxisForSubIndex(i);
                bool hasSecondaryYAxis = subSecondaryYAxis != null;
                // A sub-chart with a secondary axis always shows both sides: the primary axis on
                // the left and the secondary on the right.
                bool drawSubLeftLabel = shouldDrawLeftAxisLabel || hasSecondaryYAxis;
                bool drawSubRightLabel = shouldDrawRightAxisLabel || hasSecondaryYAxis;

                if (drawSubLeftLabel && i < _plotArea.SubLeftAxisAreas.Count)
                {
                    _axisRenderer.DrawYAxisIndicatorLeft(
                        overlayCtx,
                        subYAxis,
                        _plotArea.SubLeftAxisAreas[i],
                        _theme.AxisLabelBrush,
                        _theme.Typeface,
                        _theme.FontSize,
                        3);
                }

                if (drawSubRightLabel && i < _plotArea.SubRightAxisAreas.Count)
                {
                    // Without a secondary axis the right side repeats the primary axis.
                    _axisRenderer.DrawYAxisIndicatorRight(
                        overlayCtx,
                        subSecondaryYAxis ?? subYAxis,
                        _plotArea.SubRightAxisAreas[i],
                        _theme.AxisLabelBrush,
                        _theme.Typeface,
                        _theme.FontSize,
                        3);
                }
            }

            // 主图右侧价格标签
            if (shouldDrawRightAxisLabel)
                DrawMainAxisPriceLabels(overlayCtx, GetMainAxisLabelGridLineInfos(), _plotArea.RightAxisArea, _theme.Typeface, _theme.FontSize, _dataSource.Security, isRightAligned: false);

            // 副图区域间分割线
            DrawPanelSplitters(overlayCtx, bounds);

            // X 轴
            _axisRenderer.DrawXAxis(overlayCtx, _cachedTimeLabels, _plotArea.BottomAxisArea, _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, mainPlot.Left);
        }
    }
    /// <summary>
    /// Each pass re-measures the labels; when the widths no longer change by 0.5 px or more it
    /// stops at once. Otherwise it re-scales the axis for the narrower plot, because the new range
    /// can change the labels and so their width again.
    /// </summary>
    private void AdjustAxisWidthForLabels(int totalCount, double basePrice, ref Rect mainPlot, ref int visibleEnd, ref int visibleCount)
    {
        // 按价格标签实际宽度调整左右坐标轴宽度；宽度变化后重新计算主图区域和 Y 轴范围。
        for (int pass = 0; pass < MaxAxisWidthAdjustmentPasses; pass++)
        {
            if (!ExpandAxisWidthForLabels())
            {
                return;
            }

            // Visible range and price axis are recomputed for the narrower or wider plot before
            // the next measurement.
            RecalculateMainAxisAfterAxisWidthChanged(totalCount, basePrice, ref mainPlot, ref visibleEnd, ref visibleCount);
        }
    }

    /// <summary>
    /// 取主图当前价格标签的最大文本宽度（含左右内边距）。
    /// </summary>
    private double CalculateRequiredPriceAxisWidth()
    {
        // Returns 0 when there are no labels; otherwise the widest formatted label plus 8 px
        // padding.
        double requiredWidth = 0;
        // Measures the same label set that will be drawn, so filtered limit-price labels do not
        // widen the axis.
        foreach (double price in GetMainAxisLabelGridLineInfos().Select(x => x.Price))
        {
            var text = new FormattedText(
                AxisRenderer.FormatPrice(price, _dataSource.Security, _yPriceAxis.CoordinateType, _yPriceAxis.PercentBasePrice),
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                _theme.Typeface,
                _theme.FontSize,
                _theme.AxisLabelBrush);
            requiredWidth = Math.Max(requiredWidth, text.Width + PriceAxisLabelHorizontalPadding);
        }

        return requiredWidth;
    }

    private bool ExpandAxisWidthForLabels()
    {
        // Positions with no labels get fixed widths: `None` uses `NoneAxisWidth` on both sides,
        // any other such value uses 0.
        AxisPosition position = _yPriceAxis.Position;
        bool shouldDrawLeftLabel = position == AxisPosition.Left || position == AxisPosition.Both;
        bool shouldDrawRightLabel = position == AxisPosition.Right || position == AxisPosition.Both;
        if (!shouldDrawLeftLabel && !shouldDrawRightLabel)
        {
            double blankSideWidth = position == AxisPosition.None ? ChartHelpers.NoneAxisWidth : 0;
            return ApplyAxisWidthsIfChanged(blankSideWidth, blankSideWidth);
        }

        double requiredWidth = CalculateRequiredPriceAxisWidth();
        // A labelled side never shrinks below its default width, e.g. labels needing 70 px widen
        // it only when the default is smaller.
        double leftAxisWidth = shouldDrawLeftLabel
            ? Math.Max(ChartHelpers.LeftAxisWidth, requiredWidth)
            : ChartHelpers.NoneAxisWidth;
        double rightAxisWidth = shouldDrawRightLabel
            ? Math.Max(ChartHelpers.RightAxisWidth, requiredWidth)
            : ChartHelpers.NoneAxisWidth;

        return ApplyAxisWidthsIfChanged(leftAxisWidth, rightAxisWidth);
    }

    /// <summary>
    /// Repeats the opening steps of `RecalculateMainAxisAfterAxisWidthChanged`'s caller,
    /// `RebuildDecorationLayers`, so the cached visible range, last-candle flags and axis range all
    /// match the new plot width.
    /// </summary>
    private void RecalculateMainAxisAfterAxisWidthChanged(int totalCount, double basePrice, ref Rect mainPlot, ref int visibleEnd, ref int visibleCount)
    {
        mainPlot = _plotArea.MainPlotArea;
        visibleEnd = _viewPort.GetVisibleEndIndex(mainPlot.Width, totalCount);
        _cachedLastIndex = totalCount - 1;
        bool shouldSplitLastCandle = ShouldSplitLastCandleForRealtime(CandleDisplayType);
        _cachedLastCandleVisible = shouldSplitLastCandle && totalCount > 0
            && _cachedLastIndex >= _cachedVisibleStart
            && _cachedLastIndex < visibleEnd;
        _cachedCacheEnd = _cachedLastCandleVisible ? _cachedLastIndex : visibleEnd;
        visibleCount = Math.Max(0, visibleEnd - _cachedVisibleStart);
        _yPriceAxis.AutoScale(_dataSource.Candles, _cachedVisibleStart, visibleCount, mainPlot.Height, 0.05, basePrice);
        ExpandYAxisForMainIndicators(_cachedVisibleStart, visibleCount, mainPlot.Height);
        ExpandYAxisForOverlays(_cachedVisibleStart, visibleCount, mainPlot.Height);
    }

    private void DrawAlignedMainGridLines(
        DrawingContext dc,
        YAxis yAxis,
        Rect plotArea)
    {
        // Obeys the horizontal-grid switch, which the plain grid path checks inside the grid
        // renderer.
        if (!_gridRenderer.ShowHorizontalLines)
        {
            return;
        }

        var infos = GetMainGridLineInfos();
        double topY = ChartHelpers.fix_delta_value(plotArea.Top);
        double bottomY = ChartHelpers.fix_delta_value(plotArea.Bottom);
        foreach (var item in infos)
        {
            double y = ChartHelpers.fix_delta_value(yAxis.PriceToY(item.Price) + plotArea.Top);
            // Lines outside the plot or within 0.1 px of its top or bottom edge are skipped, so
            // they do not double the plot border.
            if (y < plotArea.Top || y > plotArea.Bottom ||
                Math.Abs(y - topY) < 0.1 ||
                Math.Abs(y - bottomY) < 0.1)
            {
                continue;
            }

            dc.DrawLine(_theme.GridPen, new Point(plotArea.Left, y), new Point(plotArea.Right, y));
        }
    }

    private IReadOnlyList<GridLineInfo> GetMainGridLineInfos()
    {
        // The colours and side-line count feed the reference-based layout; the count adapts to
        // plot height.
        return _yPriceAxis.GetGridLineInfos(
            _dataSource.DisplayReferencePrice,
            _theme.RiseFill,
            _theme.FallFill,
            _theme.AxisLabelBrush,
            GetAdaptiveMainYAxisSideLineCount(),
            MainYAxisMinimumLabelSpacing);
    }

    private IReadOnlyList<GridLineInfo> GetMainAxisLabelGridLineInfos()
    {
        // Labels reuse the grid-line layout when a reference price exists; otherwise they use the
        // same 6-line price grid as the plain horizontal grid, all in the axis label brush.
        IReadOnlyList<GridLineInfo> axisLabelGridLines =
            _dataSource.DisplayReferencePrice > 0
                ? GetMainGridLineInfos()
                : _yPriceAxis.GetGridPrices(6, MainYAxisMinimumLabelSpacing)
                    .Select(price => new GridLineInfo(price, _theme.AxisLabelBrush))
                    .ToList();

        // 显示涨跌停线时，与涨跌停价相同的坐标标签不再重复绘制。
        ChartDisplaySettings settings = ChartDisplaySettings.Instance;
        // Labels equal to a shown limit price are dropped, since the limit line marks that price.
        return FilterLimitPriceAxisLabels(
            axisLabelGridLines,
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
        // The list is copied only on the first removal, so the common case returns the input list
        // unchanged.
        List<GridLineInfo>? filtered = null;
        for (int i = 0; i < gridLines.Count; i++)
        {
            GridLineInfo item = gridLines[i];
            if ((showUpper && IsSameReferencePrice(item.Price, upperLimit))
                || (showLower && IsSameReferencePrice(item.Price, lowerLimit)))
            {
                // On the first match the items before it are copied, e.g. labels [9, 10, 11] with
                // an upper limit of 11 shown give [9, 10].
                filtered ??= gridLines.Take(i).ToList();
                continue;
            }

            filtered?.Add(item);
        }

        return filtered ?? gridLines;
    }

    private static bool IsSameReferencePrice(double price, double reference)
    {
        // The tolerance is relative, 1e-10 times max(1, |reference|); a NaN or infinite reference
        // never matches.
        return double.IsFinite(reference)
               && Math.Abs(price - reference) <= Math.Max(1.0, Math.Abs(reference)) * 1e-10;
    }

    /// <summary>
    /// 主图涨跌停价虚线：价格落在当前 Y 轴范围内时绘制。
    /// </summary>
    private void DrawLimitPriceLines(DrawingContext context, Rect plotArea)
    {
        // A hidden limit is passed in as NaN, which `IsLimitPriceWithinAxisRange` rejects.
        void DrawLimitLine(double price, IBrush brush)
        {
            if (!IsLimitPriceWithinAxisRange(price, _yPriceAxis.MinPrice, _yPriceAxis.MaxPrice))
            {
                return;
            }

            double y = _yPriceAxis.PriceToY(price) + plotArea.Top;
            // Half a pixel of tolerance keeps a limit sitting exactly on the plot edge drawable
            // after rounding.
            if (!double.IsFinite(y) || y < plotArea.Top - 0.5 || y > plotArea.Bottom + 0.5)
            {
                return;
            }

            // The y value goes through `ChartHelpers.fix_delta_value` and is then clamped into the
            // plot.
            double drawY = Math.Clamp(ChartHelpers.fix_delta_value(y), plotArea.Top, plotArea.Bottom);
            // 4 px dashes with 3 px gaps, starting at the line's left end.
            var pen = new Pen(
                brush,
                1,
                new DashStyle(new[] { 4d, 3d }, 0));
            context.DrawLine(pen, new Point(plotArea.Left, drawY), new Point(plotArea.Right, drawY));
        }

        var settings = ChartDisplaySettings.Instance;
        DrawLimitLine(settings.ShowLimitUpLine ? _dataSource.UpperLimit : double.NaN, _theme.RiseFill);
        DrawLimitLine(settings.ShowLimitDownLine ? _dataSource.LowerLimit : double.NaN, _theme.FallFill);
    }

    private static bool IsLimitPriceWithinAxisRange(double price, double min, double max)
    {
        // Rejects NaN or infinite values and inverted axis ranges, so a missing limit draws
        // nothing.
        return double.IsFinite(price)
               && double.IsFinite(min)
               && double.IsFinite(max)
               && min <= max
               && price >= min
               && price <= max;
    }

    private int GetAdaptiveMainYAxisTotalLabelCount()
    {
        double plotHeight = _plotArea.MainPlotArea.Height;
        if (plotHeight <= 0)
        {
            return MainYAxisMinimumTotalLabels;
        }

        // E.g. a 100 px plot allows floor(100 / 10) + 1 = 11 labels, clamped to 9.
        int availableTotal = (int)Math.Floor(plotHeight / MainYAxisMinimumLabelSpacing) + 1;
        return Math.Clamp(availableTotal, MainYAxisMinimumTotalLabels, MainYAxisMaximumTotalLabels);
    }

    private int GetAdaptiveMainYAxisSideLineCount()
    {
        // The count excludes the centre line and is halved per side: 9 gives 4, 3 gives 1, and the
        // result stays within 1 to 4.
        int adaptiveSideLines = (GetAdaptiveMainYAxisTotalLabelCount() - 1) / 2;
        return Math.Clamp(adaptiveSideLines, 1, 4);
    }

    private void DrawMainAxisPriceLabels(
        DrawingContext dc,
        IReadOnlyList<GridLineInfo> gridLineInfos,
        Rect axisArea,
        Typeface typeface,
        double fontSize,
        Security security,
        bool isRightAligned)
    {
        double yOffset = axisArea.Top;
        foreach (var gridLineInfo in gridLineInfos)
        {
            // Entries without a label brush draw a grid line but no text.
            if (gridLineInfo.LabelBrush == null)
            {
                continue;
            }

            // The axis area shares the plot's vertical span, so its top is the y offset.
            double y = _yPriceAxis.PriceToY(gridLineInfo.Price) + yOffset;
            // Labels whose centre lies outside the axis area are skipped.
            if (y < axisArea.Top || y > axisArea.Bottom)
            {
                continue;
            }

            var text = new FormattedText(
                AxisRenderer.FormatPrice(gridLineInfo.Price, security, _yPriceAxis.CoordinateType, _yPriceAxis.PercentBasePrice),
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                gridLineInfo.LabelBrush);

            // Text is centred vertically on the grid line.
            double textY = y - text.Height / 2;
            // On the left axis `isRightAligned` is true, so text sits against the plot; the right
            // axis aligns it to its left edge.
            double textX = isRightAligned
                ? axisArea.Right - text.Width - MainAxisLabelMargin
                : axisArea.Left + MainAxisLabelMargin;
            // Text wider than the column is moved back inside from whichever side it overflows.
            if (textX < axisArea.Left)
            {
                textX = axisArea.Left + MainAxisLabelMargin;
            }
            else if (textX + text.Width > axisArea.Right)
            {
                textX = axisArea.Right - text.Width - MainAxisLabelMargin;
            }

            dc.DrawText(text, new Point(textX, textY));
        }
    }

    private bool ApplyAxisWidthsIfChanged(double leftWidth, double rightWidth)
    {
        // Changes under 0.5 px are ignored, so tiny measuring differences do not trigger a new
        // layout.
        if (Math.Abs(_plotArea.LeftAxisWidth - leftWidth) < 0.5
            && Math.Abs(_plotArea.RightAxisWidth - rightWidth) < 0.5)
        {
            return false;
        }

        // Once the widths change, the plot is recomputed, the crosshair X is clamped into the new
        // plot, a notification is queued, and the renderer's geometry is dropped.
        _plotArea.LeftAxisWidth = leftWidth;
        _plotArea.RightAxisWidth = rightWidth;
        _plotArea.RecalculateWithSize(Bounds.Size);
        if (ClampCrosshairXToMainPlot())
        {
            SyncPluginContexts();
        }
        QueueCrosshairStateChangedAfterRender();
        _candleRenderer.Invalidate();
        // True tells `AdjustAxisWidthForLabels` to recompute the axis for the new plot.
        return true;
    }

    private void DrawFullChart(DrawingContext dc, Rect mainPlot)
    {
        // Computed on each call from the current plot width, which can differ from the cached end
        // captured at the decoration rebuild.
        int visibleEnd()
        {
            int totalCount = _dataSource.Count;
            return _viewPort.GetVisibleEndIndex(_plotArea.MainPlotArea.Width, totalCount);
        }

        // Drawing order: background cache, underlay plugins, candles, overlays and main
        // indicators, sub-chart indicators, recorded and shared plugin layers, label cache,
        // top-overlay plugins.
        _backgroundLayerCache?.Draw(dc);
        RenderRegularPlugins(dc, mainPlot, ChartRenderLayer.BackgroundUnderlay);

        var styleContext = GetCandleStyleContext(CandleDisplayType);
        // The pixel grid and historical revision are set for each render.
        styleContext.PixelGrid = CandlePixelGrid.FromVisual(this);
        styleContext.HistoricalRevision = _dataSource.HistoricalRevision;

        using (dc.PushClip(mainPlot))
        {
            // Strategies that need the previous close are initialised before drawing.
            if (_candleRenderer.CurrentStrategy is IPreCloseInitializable preCloseInitializableStrategy)
            {
                preCloseInitializableStrategy.Initialize(_dataSource.PreClose);
            }

            // The range ends after the last candle when it is visible and split; otherwise at the
            // cached exclusive end.
            int renderEnd = _cachedLastCandleVisible
                ? _cachedLastIndex + 1
                : _cachedCacheEnd;
            // Tradepoint is drawn even when the range is empty.
            if (renderEnd > _cachedVisibleStart
                || CandleDisplayType == CandleDisplayType.Tradepoint)
            {
                _candleRenderer.DrawRange(
                    dc,
                    _dataSource.Candles,
                    _cachedVisibleStart,
                    renderEnd,
                    _viewPort,
                    _yPriceAxis,
                    mainPlot,
                    styleContext);
            }

            if (_dataSource.Overlays.Count > 0)
            {
                DrawOverlayCandles(dc, mainPlot, styleContext);
            }

            int visibleEndEx = visibleEnd();
            foreach (var (engine, result) in _mainIndicators.Values)
            {
                if (result != null && result.IsValid)
                {
                    // Main indicators are clipped to the main plot and end at the current visible
                    // end, capped at the data count.
                    _formulaRenderer.Render(dc, result, _cachedVisibleStart, Math.Min(visibleEndEx, _dataSource.Count),
                        _viewPort, _yPriceAxis, mainPlot, getCandlePriceRange: GetCandlePriceRange);
                }
            }
        }

        // 子图区域逐图裁剪渲染
        for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
        {
            Rect subArea = _plotArea.SubPlotAreas[i];
            using (dc.PushClip(subArea))
            {
                var rightAxis = _subChartManager.GetYAxisForSubIndex(i);
                // Sub-charts whose special plugin provides two Y axes are skipped here.
                if (_subChartManager.GetSpecialPlugin(i) is IDualYAxisProvider)
                {
                    continue;
                }

                var result = _subChartManager.GetFormulaResultForSubIndex(i);
                if (rightAxis != null && result != null)
                {
                    // Sub-chart formulas get a rise/fall callback per index and the candle price
                    // range lookup.
                    _formulaRenderer.Render(dc, result, _cachedVisibleStart, Math.Min(visibleEnd(), _dataSource.Count),
                        _viewPort, rightAxis, subArea, candleIsUp: index => _dataSource[index]?.IsUp, getCandlePriceRange: GetCandlePriceRange);
                }
            }
        }

        RenderRegularPlugins(dc, mainPlot, ChartRenderLayer.RecordedOutputPass);
        RenderRegularPlugins(dc, mainPlot, ChartRenderLayer.SharedOverlay);
        // The label cache goes on top of candles and indicators, but below `SharedTopOverlay`
        // plugins.
        _overlayLayerCache?.Draw(dc);
        RenderRegularPlugins(dc, mainPlot, ChartRenderLayer.SharedTopOverlay);
    }

    /// <summary>
    /// 渲染层专用的价格区间查询回调：将 index 映射到 (High, Low)。
    /// </summary>
    private (double High, double Low)? GetCandlePriceRange(int index)
    {
        // Returns null for out-of-range indices and missing candles, so renderers can skip them.
        if (index < 0 || index >= _dataSource.Count)
        {
            return null;
        }

        var candle = _dataSource[index];
        if (candle == null)
        {
            return null;
        }

        return (candle.High, candle.Low);
    }

    private static bool ShouldSplitLastCandleForRealtime(CandleDisplayType displayType)
    {
        return displayType is CandleDisplayType.Hollow
            or CandleDisplayType.Candle
            or CandleDisplayType.Ohlc
            or CandleDisplayType.Tradepoint;
    }

    /// <summary>
    /// 绘制指数对比（Overlap）的 K 线：
    /// 计算副标的与主标的的价格比率，将副标的 K 线按比例缩放后绘制在主图上。
    /// 采用时间对齐方式匹配 K 线，用副标的颜色绘制影线和实体。
    /// </summary>
    private void DrawOverlayCandles(DrawingContext dc, Rect mainPlot, CandleStyleContext context)
    {
        // Uses the same first-matching-close ratio as `ExpandYAxisForOverlays`, so scaled overlay
        // candles fall inside the widened axis.
        var overlays = _dataSource.Overlays;
        if (overlays.Count == 0) return;

        var mainCandles = _dataSource.Candles;
        if (mainCandles.Count == 0) return;

        int visibleStart = _viewPort.VisibleStartIndex;
        // The range comes from the live viewport rather than the cached rebuild values.
        int visibleEnd = _viewPort.GetVisibleEndIndex(mainPlot.Width, mainCandles.Count);

        // 从主图可见 K 线推断 K 线间隔
        var candleInterval = GetVisibleCandleInterval();

        foreach (var overlay in overlays)
        {
            if (overlay.Candles.Count == 0) continue;

            // 在可见区间内寻找第一个主标的和副标的同时有效的 K 线，计算线性比率：
            // 线性比率 = refMain.Close / refOverlay.Close
            double refMain = double.NaN;
            double refOverlay = double.NaN;
            for (int i = visibleStart; i < visibleEnd; i++)
            {
                var mainC = mainCandles[i];
                int overlayIdx = FindOverlayCandleIndexByTime(overlay.Candles, mainC.Time, candleInterval);
                if (overlayIdx >= 0 && overlay.Candles[overlayIdx].Close > 0 && mainC.Close > 0)
                {
                    refMain = mainC.Close;
                    refOverlay = overlay.Candles[overlayIdx].Close;
                    break;
                }
            }

            if (double.IsNaN(refMain) || refOverlay == 0) continue;
            double ratio = refMain / refOverlay;

            // The overlay's colour comes from the theme brush table by its colour key and is used
            // for wick, body and outline.
            var col = Themes.Brushes[overlay.ColorKey];
            var pen = new Pen(col, 1);

            for (int i = visibleStart; i < visibleEnd; i++)
            {
                var mainC = mainCandles[i];
                int overlayIdx = FindOverlayCandleIndexByTime(overlay.Candles, mainC.Time, candleInterval);
                if (overlayIdx < 0) continue;

                var overlayC = overlay.Candles[overlayIdx];
                double xLeft = _timeScale.IndexToX(i, _viewPort) + mainPlot.Left;
                double candleWidth = _viewPort.CandleWidth;
                // The wick is centred on the slot, e.g. a 5 px candle at left 100 gets its wick at
                // x = 102.
                double xLine = xLeft + (candleWidth - 1) / 2;

                // 竖线：最高价 — 最低价
                double yHigh = _yPriceAxis.PriceToY(overlayC.High * ratio) + mainPlot.Top;
                double yLow = _yPriceAxis.PriceToY(overlayC.Low * ratio) + mainPlot.Top;
                dc.DrawLine(pen, new Point(xLine, yHigh), new Point(xLine, yLow));

                // 实体
                if (candleWidth > 1)
                {
                    double bTop = _yPriceAxis.PriceToY(overlayC.BodyTop * ratio) + mainPlot.Top;
                    double bBottom = _yPriceAxis.PriceToY(overlayC.BodyBottom * ratio) + mainPlot.Top;
                    // A minimum height of 1 px keeps flat candles visible.
                    double bodyH = Math.Max(1, bBottom - bTop);

                    var topLeft = new Point(xLeft, bTop);
                    var bottomRight = new Point(xLeft + candleWidth, bTop + bodyH);
                    // The corners go through the `ChartHelpers.fix_delta_value` and
                    // `fix_delta_x_value` helpers before the rectangle is built.
                    topLeft = topLeft.WithX(ChartHelpers.fix_delta_value(topLeft.X));
                    topLeft = topLeft.WithY(ChartHelpers.fix_delta_value(topLeft.Y));
                    bottomRight = bottomRight.WithX(ChartHelpers.fix_delta_x_value(bottomRight.X));
                    bottomRight = bottomRight.WithY(ChartHelpers.fix_delta_value(bottomRight.Y));
                    dc.DrawRectangle(col, pen, new Rect(topLeft, bottomRight));
                }
            }
        }
    }

    /// <summary>
    /// 二分查找（CandleItem.Time 有序）。找不到或候选超出当前周期范围时返回 -1。
    /// </summary>
    internal static int FindOverlayCandleIndexByTime(IReadOnlyList<CandleItem> candles, DateTime time, TimeSpan? candleInterval)
    {
        // Needs `candles` sorted by time. An exact match returns at once. Otherwise `start` ends
        // at the insertion point for `time`.
        int start = 0;
        int end = candles.Count - 1;

        while (start <= end)
        {
            int mid = start + (end - start) / 2;
            var c = candles[mid];
            if (c.Time == time) return mid;
            if (c.Time < time) start = mid + 1;
            else end = mid - 1;
        }

        // Without a positive interval, only exact time matches count.
        if (!candleInterval.HasValue || candleInterval.GetValueOrDefault().Ticks <= 0)
        {
            return -1;
        }

        TimeSpan interval = candleInterval.GetValueOrDefault();

        // Daily or longer periods match by calendar date, first at the insertion point and then at
        // the candle before it.
        if (interval >= TimeSpan.FromDays(1))
        {
            if (start < candles.Count)
            {
                var nextC = candles[start];
                if (nextC.Time.Date == time.Date) return start;
            }
            int prevIdx = start - 1;
            if (prevIdx >= 0)
            {
                var prevC = candles[prevIdx];
                if (prevC.Time.Date == time.Date) return prevIdx;
            }
            return -1;
        }

        int bestIndex = -1;
        long bestDeltaTicks = long.MaxValue;

        void TryUseCandidate(int index)
        {
            if (index < 0 || index >= candles.Count)
            {
                return;
            }

            // For intraday periods the nearer of the two neighbours wins, and a tie keeps the
            // later candle because the comparison is strict; e.g. 10:00:30 between 10:00 and 10:01
            // picks 10:01.
            long deltaTicks = Math.Abs(candles[index].Time.Ticks - time.Ticks);
            if (deltaTicks < bestDeltaTicks)
            {
                bestDeltaTicks = deltaTicks;
                bestIndex = index;
            }
        }

        TryUseCandidate(start);
        TryUseCandidate(start - 1);

        // A match farther away than one interval is rejected, e.g. more than 60 s away on a
        // 1-minute chart.
        return bestDeltaTicks <= interval.Ticks ? bestIndex : -1;
    }

    /// <summary>
    /// 从当前主图可见 K 线推断 K 线间隔（最小时间差）。
    /// </summary>
    internal TimeSpan? GetVisibleCandleInterval()
    {
        var mainCandles = _dataSource.Candles;
        // Returns null with no data; otherwise the smallest positive gap in the visible range.
        if (mainCandles.Count == 0) return null;

        int visibleStart = _viewPort.VisibleStartIndex;
        int visibleEnd = _viewPort.GetVisibleEndIndex(_plotArea.MainPlotArea.Width, mainCandles.Count);

        return InferCandleInterval(mainCandles, visibleStart, visibleEnd);
    }

    internal static TimeSpan? InferCandleInterval(IReadOnlyList<CandleItem> candles, int startIndex, int endIndex)
    {
        int safeStart = Math.Max(0, startIndex);
        // The end is clamped to the data and kept at least one past the start; fewer than two
        // candles yield null.
        int safeEnd = Math.Min(candles.Count, Math.Max(safeStart + 1, endIndex));
        TimeSpan? minGap = null;
        for (int i = safeStart + 1; i < safeEnd; i++)
        {
            var gap = candles[i].Time - candles[i - 1].Time;
            // Zero or negative gaps from duplicate or unordered times are ignored.
            if (gap <= TimeSpan.Zero)
            {
                continue;
            }

            if (!minGap.HasValue || gap < minGap.Value)
            {
                // E.g. 9:30, 9:31 and 9:33 give 1 minute.
                minGap = gap;
            }
        }

        return minGap;
    }

    /// <summary>
    /// The handler is `async void`, so everything sits in a try/catch and failures are logged
    /// instead of escaping the awaited menu call.
    /// </summary>
    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        try
        {
            base.OnPointerPressed(e);
            // A new press ends any wheel gesture in progress.
            _wheelGestureSession.Reset();

            // Dragging a splitter between panels takes priority over plugins and chart
            // interaction.
            if (TryHandlePanelSplitterPressed(e))
            {
                return;
            }

            foreach (var componentOfItem in _pluginHost.Plugins)
            {
                if (componentOfItem is not IPointerInputInterceptor pointerInputInterceptor)
                {
                    continue;
                }

                bool handled = pointerInputInterceptor.TryHandlePressed(e);
                // The plugin's requested cursor is applied even when it does not handle the press,
                // so hover feedback stays current.
                ApplyPluginRequestedCursor(pointerInputInterceptor);
                if (handled)
                {
                    e.Handled = true;
                    return;
                }
            }

            // 让键盘事件落到控件上（十字线移动、缩放、画线快捷键）
            Focus();

            var pos = e.GetPosition(this);
            bool isLeftButtonPressed = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;

            if (isLeftButtonPressed)
            {
                // A double click requests the history trend for the clicked candle instead of
                // starting a drag.
                bool shouldOpenHistoryTrend = e.ClickCount == 2;
                if (shouldOpenHistoryTrend)
                {
                    Business.Cbas.ReportMouseAction("K线图", Interface.Cbas.CbasMouseInput.DoubleClick, "主图区域", "双击");

                    TryOpenHistoryTrend(pos, e);
                    // Press state is reset and the press origin becomes NaN, so later moves cannot
                    // start a drag from this click.
                    _pointerState = ChartPointerState.Idle;
                    _pressedMousePos = new Point(double.NaN, double.NaN);
                    EnableCrosshairTracking();
                    SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
                    RequestRefresh(ChartInvalidationKind.Interaction);
                    e.Handled = true;
                    // Tracking was just turned on above, so whenever the display setting allows a
                    // crosshair it is hidden and disabled again here, and the hand cursor is left.
                    if (IsCrosshairEnabled)
                    {
                        SetCrosshairVisibility(false, clearHoverIndex: true);
                        DisableCrosshairTracking();
                    }
                    Cursor = HandCursor;
                    return;
                }
                _pointerState = ChartPointerState.Pressed;
                _lastMousePos = pos;
                _pressedMousePos = pos;

                // Capturing the pointer keeps move and release events coming while the drag leaves
                // the control.
                e.Pointer.Capture(this);
                e.Handled = true;

                return;
            }

            bool isRightButtonPressed = e.GetCurrentPoint(this).Properties.IsRightButtonPressed;
            if (isRightButtonPressed)
            {
                // The right mouse button opens the menu on press; `OnRightTapped` ignores mouse
                // input so the menu does not open twice.
                await OpenContextMenuAsync();
                e.Handled = true;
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

        // The moved cursor is reset at every move, before plugins can request the hand again.
        RestoreDrawingPluginMovedCursor();

        if (TryHandlePanelSplitterMoved(e))
        {
            return;
        }

        foreach (var componentOfItem in _pluginHost.Plugins)
        {
            if (componentOfItem is not IPointerInputInterceptor pointerInputInterceptor)
            {
                continue;
            }

            bool handled = pointerInputInterceptor.TryHandleMoved(e);
            ApplyPluginRequestedCursor(pointerInputInterceptor);
            // A plugin that requests the hand without handling the move still gets the moved
            // cursor, for hover feedback.
            if (!handled && pointerInputInterceptor.RequestedCursorType == StandardCursorType.Hand)
            {
                ApplyDrawingPluginMovedCursor(pointerInputInterceptor, e);
            }
            if (handled)
            {
                e.Handled = true;
                ApplyDrawingPluginMovedCursor(pointerInputInterceptor, e);
                return;
            }
        }

        // 获取相对于控件的坐标
        var pos = e.GetPosition(this);
        ChartInvalidationKind invalidation = ChartInvalidationKind.None;

        if (IsPointerPressed)
        {
            var isLeftButtonPressed = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
            // Press turns into drag only after the threshold is crossed with the left button still
            // down.
            if (isLeftButtonPressed && !IsDragging && HasExceededDragThreshold(pos))
            {
                _pointerState = ChartPointerState.Dragging;
            }
        }

        if (IsDragging)
        {
            // 计算鼠标在 X 轴上的偏移量
            double deltaX = pos.X - _lastMousePos.X;
            _lastMousePos = pos;

            // Panning uses the incremental x delta; the crosshair is not updated during a drag.
            ApplyPan(deltaX, pos);
            return; // 拖拽时不需要触发十字线的绘画
        }

        // --- 处理十字线逻辑 ---
        if (IsCrosshairEnabled)
        {
            SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
            // Pointer movement alone requests an interaction refresh only when the hovered candle
            // changed.
            invalidation |= UpdateCrosshair(pos).Invalidation;
        }
        RequestRefresh(invalidation);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (TryHandlePanelSplitterReleased(e))
        {
            return;
        }

        foreach (var componentOfItem in _pluginHost.Plugins)
        {
            if (componentOfItem is not IPointerInputInterceptor pointerInputInterceptor)
            {
                continue;
            }

            bool handled = pointerInputInterceptor.TryHandleReleased(e);
            ApplyPluginRequestedCursor(pointerInputInterceptor);
            if (handled)
            {
                e.Handled = true;
                return;
            }
        }

        // A release without a press on this control, e.g. after a plugin handled the press, does
        // nothing more.
        if (!IsPointerPressed)
        {
            return;
        }

        // 记录操作前是否处于拖拽状态
        bool wasDragging = IsDragging;

        _pointerState = ChartPointerState.Idle;

        var pos = e.GetPosition(this);
        // Releases the capture taken on press.
        e.Pointer.Capture(null); // 释放鼠标捕获

        // After a drag the crosshair is only refreshed at the release point; a plain click toggles
        // it instead.
        if (wasDragging)
        {
            // 释放鼠标时，不主动关闭/开启十字线，仅根据当前坐标刷新十字线。
            if (IsCrosshairEnabled)
            {
                SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
                UpdateCrosshair(pos);
            }
        }
        else
        {
            // 单击：恢复默认箭头后切换十字线。
            base.Cursor = ArrowCursor;
            ToggleCrosshair(pos);
        }

        RequestRefresh(ChartInvalidationKind.Interaction);
        e.Handled = true;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Wheel events already handled by the base or a child are ignored.
        if (e.Handled)
        {
            return;
        }

        var focusPoint = e.GetPosition(this);
        bool modifiedWheel = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Control+wheel zooms by a scale factor around the pointer and clears the wheel session.
        if (modifiedWheel)
        {
            // Control+滚轮按比例缩放。
            _wheelGestureSession.Reset();
            ApplyGestureScale(
                CandleTouchpadGestureMapping.GetModifiedWheelScale(e.Delta.Y),
                focusPoint);
            e.Handled = true;
            return;
        }

        // The session turns raw deltas into normalised steps; horizontal movement wins over
        // vertical.
        var normalizedDelta = _wheelGestureSession.Filter(e.Delta, e.Timestamp);
        if (normalizedDelta.X != 0)
        {
            // Each horizontal step pans 60 px.
            ApplyPan(normalizedDelta.X * 60, focusPoint);
        }
        else if (normalizedDelta.Y != 0)
        {
            // A positive vertical step zooms in, a negative one zooms out, matching the reports
            // below.
            ApplyZoom(normalizedDelta.Y, focusPoint);
        }

        if (normalizedDelta.Y > 0)
        {
            Business.Cbas.ReportMouseActionOnce("candle_roll_big", "K线图", Interface.Cbas.CbasMouseInput.WheelUp, "滚轮缩放", "放大");
        }
        else if (normalizedDelta.Y < 0)
        {
            Business.Cbas.ReportMouseActionOnce("candle_roll_small", "K线图", Interface.Cbas.CbasMouseInput.WheelDown, "滚轮缩放", "缩小");
        }

        e.Handled = true;
    }

    private void OnPinch(object? sender, PinchEventArgs e)
    {
        // Already-handled events and invalid scales are ignored, so the last scale is not updated
        // from them.
        if (e.Handled || !CandleTouchpadGestureMapping.IsValidScale(e.Scale))
        {
            return;
        }

        // The step is derived from the previous scale, which is then stored for the next event.
        double scale = CandleTouchpadGestureMapping.GetPinchScale(e.Scale, _lastPinchScale);
        _lastPinchScale = e.Scale;
        _wheelGestureSession.Reset();
        // A pinch ends any pending press, so the fingers' movement is not read as a drag.
        _pointerState = ChartPointerState.Idle;
        ApplyGestureScale(scale, e.ScaleOrigin);
        e.Handled = true;
    }

    private void OnPinchEnded(object? sender, PinchEndedEventArgs e)
    {
        _lastPinchScale = 1.0;
    }

    private void OnPointerTouchPadGestureMagnify(
        object? sender,
        PointerDeltaEventArgs e)
    {
        // Every magnify event reaching the control is recorded, even already-handled ones.
        _gestureDiagnostics?.RecordChartEvent();

        if (e.Handled)
        {
            return;
        }

        _wheelGestureSession.Reset();
        ApplyGestureScale(
            CandleTouchpadGestureMapping.GetMagnifyScale(e.Delta),
            e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// 窗口级手势观测：控件可见且指针位于控件范围内时记录事件来源。
    /// </summary>
    private void OnWindowMagnifyObserved(object? sender, PointerDeltaEventArgs e)
    {
        if (!IsEffectivelyVisible)
        {
            return;
        }

        var bounds = Bounds;
        // The bounds size at the origin gives the control's own rectangle in local coordinates.
        var visibleArea = new Rect(bounds.Size);
        if (visibleArea.Contains(e.GetPosition(this)))
        {
            // Records the event source only for events inside the control; the event itself is
            // never marked handled here.
            _gestureDiagnostics?.RecordWindowEvent(e.Source?.GetType().Name ?? "null");
        }
    }

    protected override async void OnRightTapped(TappedEventArgs e)
    {
        try
        {
            base.OnRightTapped(e);

            // Mouse right clicks are ignored, so only touch or pen right-taps open the menu here.
            if (e.Handled || e.Pointer.Type == PointerType.Mouse)
            {
                return;
            }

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

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Undo and redo run only when a drawing plugin exposing `IDrawingFeatureUi` exists;
            // otherwise Control+Z or Y falls through to the key switches below.
            if ((e.Key == Key.Z || e.Key == Key.Y)
                && _pluginHost.GetPlugin(ChartPluginType.DrawingObject) is IDrawingFeatureUi drawingFeatureUi)
            {
                if (e.Key == Key.Z)
                {
                    drawingFeatureUi.Undo();
                }
                else
                {
                    drawingFeatureUi.Redo();
                }

                RequestRefresh(ChartInvalidationKind.Full);
                e.Handled = true;
                return;
            }
        }

        switch (e.Key)
        {
            case Key.Back:
            case Key.Delete:
                // Backspace and Delete both broadcast deletion of the selected drawing.
                _pluginHost.BroadcastEvent(ChartEventType.DeleteSelectedDrawing);
                RequestRefresh(ChartInvalidationKind.Full);
                e.Handled = true;
                return;
            case Key.P when e.KeyModifiers.HasFlag(KeyModifiers.Alt):
                _pluginHost.BroadcastEvent(ChartEventType.SetMaxMinChanged);
                e.Handled = true;
                return;
            // Escape cancels the active drawing session and leaves drawing mode; the layers are
            // refreshed even without a drawing plugin.
            case Key.Escape:
                if (_pluginHost.GetPlugin(ChartPluginType.DrawingObject) is IDrawingFeatureUi activeDrawingFeature)
                {
                    activeDrawingFeature.CancelActiveSession();
                    activeDrawingFeature.ExitDrawingMode();
                    Cursor = ArrowCursor;
                }

                RequestRefresh(ChartInvalidationKind.Full);
                e.Handled = true;
                return;
        }

        // 方向键：左右移动十字线，上下缩放
        switch (e.Key)
        {
            // Arrow keys are marked handled only when the action ran, which fails when there is no
            // data or, for zoom, no plot width.
            case Key.Left:
                if (MoveCrosshairBy(-1))
                {
                    Business.Cbas.ReportKeyAction("K线图", CbasVirtualKey.LEFT, "十字线移动", "左键");
                    e.Handled = true;
                }
                break;
            case Key.Right:
                if (MoveCrosshairBy(1))
                {
                    Business.Cbas.ReportKeyAction("K线图", CbasVirtualKey.RIGHT, "十字线移动", "右键");
                    e.Handled = true;
                }
                break;
            case Key.Up:
                if (ZoomAroundCrosshair(1))
                {
                    Business.Cbas.ReportKeyAction("K线图", CbasVirtualKey.UP, "键盘缩放", "放大");
                    e.Handled = true;
                }
                break;
            case Key.Down:
                if (ZoomAroundCrosshair(-1))
                {
                    Business.Cbas.ReportKeyAction("K线图", CbasVirtualKey.DOWN, "键盘缩放", "缩小");
                    e.Handled = true;
                }
                break;
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);

        // Leaving the control lets the splitter logic reset its hover state.
        HandlePanelSplitterPointerExited();
    }

    /// <summary>
    /// 判断指针是否位于主图或副图的标题区域。
    /// </summary>
    private bool IsPointerInCrosshairHeaderArea(Point pointerPosition)
    {
        var mainHeaderArea = _plotArea.MainHeaderArea;
        if (mainHeaderArea.Contains(pointerPosition))
        {
            return true;
        }

        foreach (var subHeaderArea in _plotArea.SubHeaderAreas)
        {
            if (subHeaderArea.Contains(pointerPosition))
            {
                return true;
            }
        }

        return false;
    }

    internal void SyncCrosshairFromHeaderPointer(Point pointerPosition)
    {
        // Only acts when tracking is enabled and the pointer lies over a main or sub-chart header.
        if (!IsCrosshairEnabled || !IsPointerInCrosshairHeaderArea(pointerPosition))
        {
            return;
        }

        var mainPlot = _plotArea.MainPlotArea;
        double x = pointerPosition.X - mainPlot.Left;
        int idx = _timeScale.XToIndex(x, _viewPort);
        // The candle index comes from the pointer X; the pointer Y is passed as the requested
        // crosshair Y.
        UpdateCrosshairFromIndex(idx, pointerPosition.Y);
        RequestRefresh(ChartInvalidationKind.Interaction);
    }

    internal void HideCrosshairFromHostExit()
    {
        // Does nothing when the crosshair is not in visible mode.
        if (!HasVisibleCrosshair)
        {
            return;
        }

        // Only the display is suppressed; mode and hover index are kept, so the crosshair can
        // reappear at the same candle.
        SetCrosshairDisplaySuppressed(
            suppressed: true,
            clearDisplayedHover: _hoveredCandleIndex.HasValue);
        RequestRefresh(ChartInvalidationKind.Interaction);
    }

    private void TryOpenHistoryTrend(Point pos, PointerPressedEventArgs e)
    {
        var mainPlot = _plotArea.MainPlotArea;
        double x = pos.X - mainPlot.Left;
        int idx = _timeScale.XToIndex(x, _viewPort);
        // The clicked index must be inside the data and inside the visible range.
        if (idx < 0 || idx >= _dataSource.Count)
        {
            return;
        }

        int visibleEnd = _viewPort.GetVisibleEndIndex(mainPlot.Width, _dataSource.Count);
        if (idx < _viewPort.VisibleStartIndex || idx >= visibleEnd)
        {
            return;
        }

        var candle = _dataSource[idx];
        if (candle == null)
        {
            return;
        }

        // The event carries the candle's date, whether it is the newest candle, and whether no
        // price adjustment is active.
        _pluginHost.BroadcastEvent(
            ChartEventType.HistoryTrendRequested,
            new HistoryTrendEventArgs
            {
                Security = _dataSource.Security,
                HistoryDate = candle.Time.Date,
                IsFromDoubleClick = true,
                IsLatestCandle = idx == _dataSource.Count - 1,
                IsRightsOff = _rightAdjustmentType == AdjustmentType.None
            });
    }

    private async Task OpenContextMenuAsync()
    {
        // The menu state is refreshed before building, and the watch-list check is awaited, so the
        // menu reflects current state.
        _contextMenuBuilder.CurrentCandleType = CandleDisplayType;
        _contextMenuBuilder.CurrentAdjustmentType = _rightAdjustmentType;
        _contextMenuBuilder.IsInWatchList = await CheckIsInWatchListAsync();
        var contextMenu = _contextMenuBuilder.Build();

        // A previously opened menu is closed before the new one replaces it.
        if (_contextMenu != null)
        {
            _contextMenu.Close();
        }

        _contextMenu = contextMenu;
        _contextMenu.Placement = PlacementMode.Pointer;
        _contextMenu.Open(this);
    }

    /// <summary>
    /// 十字线更新结果：位置是否变化、悬停 K 线是否变化。
    /// </summary>
    private readonly record struct CrosshairUpdateResult(
        bool PositionChanged,
        bool HoverChanged)
    {
        /// <summary>
        /// Position-only changes need no interaction refresh; a hover change or visibility change
        /// does.
        /// </summary>
        public ChartInvalidationKind Invalidation =>
            HoverChanged
                ? ChartInvalidationKind.Interaction
                : ChartInvalidationKind.None;
    }

    /// <summary>
    /// 鼠标位置改变时，吸附到附近的 K 线，并驱动十字线信息浮层刷新。
    /// </summary>
    private CrosshairUpdateResult UpdateCrosshair(Point pos)
    {
        // Outside the crosshair area the display is suppressed but the hover index is kept; the
        // result reports whether suppression changed and whether a hover was displayed.
        if (!IsPointerInCrosshairXRange(pos) || !IsPointerInCrosshairVerticalRange(pos))
        {
            bool hadHoverIndex = _hoveredCandleIndex.HasValue;
            return new CrosshairUpdateResult(
                SetCrosshairDisplaySuppressed(
                    suppressed: true,
                    clearDisplayedHover: hadHoverIndex),
                hadHoverIndex);
        }

        // 鼠标在主图 X 轴上的相对偏移
        var mainPlot = _plotArea.MainPlotArea;
        double x = pos.X - mainPlot.Left;
        int idx = _timeScale.XToIndex(x, _viewPort);
        var oldCrosshairPos = _crosshairPos;
        var oldHoveredIndex = _hoveredCandleIndex;

        // 仅当索引落在可见范围内才吸附到 K 线
        int visibleEnd = _viewPort.GetVisibleEndIndex(_plotArea.MainPlotArea.Width, _dataSource.Count);
        // Inside the visible candle range the crosshair snaps to the candle's x.
        if (idx >= _viewPort.VisibleStartIndex && idx < visibleEnd)
        {
            bool visibilityChanged = SetCrosshairDisplaySuppressed(false, notifyStateChanged: false);
            // 十字线竖线始终吸附 K 线
            double cx = _timeScale.IndexToX(idx, _viewPort) + mainPlot.Left;
            double cy = ResolveCrosshairYToNearestPlotEdge(pos.Y);
            var newCrosshairPos = new Point(cx, cy);
            bool positionChanged = !ArePointsClose(oldCrosshairPos, newCrosshairPos);
            bool hoverChanged = oldHoveredIndex != idx;

            _hoveredCandleIndex = idx;
            _crosshairPos = newCrosshairPos;
            // Plugin contexts are synced before any event is raised, so listeners read the new
            // state.
            SyncPluginContexts();

            // Same candle as before: only visibility and position notifications are raised, and no
            // plugin `CrosshairMoved` event.
            if (!hoverChanged)
            {
                if (visibilityChanged)
                {
                    CrosshairIndexChanged?.Invoke(idx);
                }

                if (positionChanged)
                {
                    NotifyCrosshairStateChanged();
                }
                else if (visibilityChanged)
                {
                    NotifyCrosshairStateChanged();
                }

                // Reports a hover change when the crosshair became visible again, so an
                // interaction refresh is requested.
                return new CrosshairUpdateResult(positionChanged || visibilityChanged, visibilityChanged);
            }

            // 通知插件系统（悬停 K 线已变化）
            _pluginHost.DispatchEvent(ChartEventType.CrosshairMoved, new CrosshairMovedEventArgs
            {
                Position = _crosshairPos,
                HoveredCandleIndex = idx
            });
            // A new candle dispatches `CrosshairMoved` to plugins, then raises the index and state
            // events.
            CrosshairIndexChanged?.Invoke(idx);
            NotifyCrosshairStateChanged();

            return new CrosshairUpdateResult(true, true);
        }

        // Over the plot but outside visible candles, the hover index is cleared and the crosshair
        // follows the raw pointer x.
        bool clearHoverIndex = oldHoveredIndex.HasValue;
        if (clearHoverIndex)
        {
            _hoveredCandleIndex = null;
            CrosshairIndexChanged?.Invoke(null);
        }

        bool displayChanged = SetCrosshairDisplaySuppressed(false, notifyStateChanged: false);
        double defaultY = ResolveCrosshairYToNearestPlotEdge(pos.Y);

        var nextPos = new Point(pos.X, defaultY);
        bool passivePositionChanged = !ArePointsClose(oldCrosshairPos, nextPos);
        _crosshairPos = nextPos;
        SyncPluginContexts();

        // 无有效 K 线时通知插件
        if (passivePositionChanged)
        {
            // Plugins get index -1 when no candle is under the crosshair.
            _pluginHost.DispatchEvent(ChartEventType.CrosshairMoved, new CrosshairMovedEventArgs
            {
                Position = _crosshairPos,
                HoveredCandleIndex = -1
            });
        }

        if (passivePositionChanged || displayChanged || clearHoverIndex)
        {
            NotifyCrosshairStateChanged();
        }

        return new CrosshairUpdateResult(passivePositionChanged || displayChanged, clearHoverIndex || displayChanged);
    }

    public void LoadAndDisplay(IEnumerable<CandleItem> candles, DateTime lastRawCandleTime)
    {
        // Gesture state is reset because the old viewport no longer matches the new data.
        _wheelGestureSession.Reset();
        _lastPinchScale = 1.0;
        _dataSource.LoadCandles(candles, lastRawCandleTime);
        RecomputeTradingDayDividerIndices();
        // Scrolls to the newest candle, then tells plugins how many candles were loaded.
        ScrollToEnd();
        _pluginHost.DispatchEvent(ChartEventType.DataLoaded, new DataLoadedEventArgs
        {
            CandleCount = _dataSource.Count
        });
    }

    /// <summary>
    /// 在头部插入历史 K 线，视口与十字线索引同步平移，返回实际插入数量。
    /// </summary>
    public int PrependHistoricalCandles(IReadOnlyList<CandleItem> candles, bool invalidateVisual = true)
    {
        // Returns 0 without touching the viewport when nothing was inserted.
        int prependedCount = _dataSource.PrependCandles(candles, invalidateVisual);
        if (prependedCount <= 0)
        {
            return 0;
        }

        RecomputeTradingDayDividerIndices();
        // The viewport and hover index shift by the inserted count so the same candles stay on
        // screen, e.g. hovered index 10 becomes 110 after 100 older candles.
        _viewPort.ShiftForPrependedData(prependedCount);
        if (_hoveredCandleIndex.HasValue)
        {
            _hoveredCandleIndex += prependedCount;
            UpdateCrosshairFromIndex(_hoveredCandleIndex.Value);
        }

        RaiseViewPortChanged();
        return prependedCount;
    }

    public int GetRecommendedInitialRequestCount()
    {
        return GetRecommendedInitialRequestCount(ChartHelpers.KDefaultAdditionCount);
    }

    public int GetRecommendedInitialRequestCount(int extraCount)
    {
        double plotWidth = GetCurrentPlotWidth();
        // Before layout, the count comes from the table for the current zoom index plus any
        // non-negative extra.
        if (plotWidth <= 0)
        {
            return ChartHelpers.RequestCounts[_viewPort.ZoomIndex] + Math.Max(0, extraCount);
        }

        return _viewPort.GetRecommendedRequestCount(plotWidth, extraCount);
    }

    public CandleItem? GetFirstCandle()
    {
        return _dataSource[0];
    }

    public (DateTime, DateTime, int)? GetLoadedCandleRange()
    {
        // Returns (first time, last time, count), or null when there is no data or an end candle
        // is missing.
        if (_dataSource.Count <= 0)
        {
            return null;
        }

        var first = _dataSource[0];
        var last = _dataSource[_dataSource.Count - 1];
        if (first == null || last == null)
        {
            return null;
        }

        return (first.Time, last.Time, _dataSource.Count);
    }

    public void ScrollToEnd()
    {
        // Scrolls with the current plot width, which falls back to the bounds estimate before the
        // first layout.
        _viewPort.ScrollToEnd(_dataSource.Count, GetCurrentPlotWidth());
        InvalidateAllLayers(markGeometryDirty: true);
        RaiseViewPortChanged();
    }

    public void ZoomIn()
    {
        // ZoomIn passes -1, which `ApplyStepZoom` turns into a zoom delta of +1, the same sign a
        // wheel-up step uses.
        ApplyStepZoom(-1);
    }

    public void ZoomOut()
    {
        ApplyStepZoom(1);
    }

    public void ResetZoom()
    {
        // Resets the zoom index and then scrolls to the newest candle.
        _viewPort.ZoomIndex = ChartHelpers.DefaultZoomIndex;
        _viewPort.ScrollToEnd(_dataSource.Count, GetCurrentPlotWidth());
        InvalidateAllLayers(markGeometryDirty: true);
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
        if (_dataSource.Count == 0)
        {
            return false;
        }

        return Math.Abs(_viewPort.ZoomLevel - ChartHelpers.DefaultZoomIndex) > double.Epsilon;
    }

    /// <summary>
    /// 恢复保存的缩放级别与可见起点；无法恢复起点时滚动到最新。
    /// </summary>
    public void ApplySavedViewState(double zoomLevel, int firstVisibleInverseIndex)
    {
        _viewPort.ZoomLevel = zoomLevel;
        // When the saved start cannot be restored for the current data and width, it scrolls to
        // the end instead.
        if (!_viewPort.TryRestoreFromVisibleStartInverseIndex(_dataSource.Count, GetCurrentPlotWidth(), firstVisibleInverseIndex))
        {
            _viewPort.ScrollToEnd(_dataSource.Count, GetCurrentPlotWidth());
        }

        InvalidateAllLayers(markGeometryDirty: true);
        RaiseViewPortChanged();
    }

    /// <summary>
    /// 调整缩放与起点，使指定时间区间内的 K 线尽量完整显示。
    /// </summary>
    public bool TryShowDateRange(DateTime startTime, DateTime endTime)
    {
        if (_dataSource.Count == 0)
        {
            return false;
        }

        // A reversed range is swapped rather than rejected.
        if (endTime < startTime)
        {
            (startTime, endTime) = (endTime, startTime);
        }

        int startIndex = FindFirstCandleIndexAtOrAfter(startTime);
        int endIndex = FindLastCandleIndexAtOrBefore(endTime);
        // Fails when no candle lies inside the range.
        if (startIndex < 0 || endIndex < startIndex)
        {
            return false;
        }

        double plotWidth = GetCurrentPlotWidth();
        if (plotWidth <= 0)
        {
            return false;
        }

        int requiredCount = Math.Max(1, endIndex - startIndex + 1);
        // Picks the first zoom index whose visible count holds the range, e.g. 120 candles needing
        // index 1 when index 0 shows 80; if none fits, the loop ends at the last index.
        for (int zoomIndex = 0; zoomIndex <= _viewPort.MaxZoomIndex; zoomIndex++)
        {
            _viewPort.ZoomIndex = zoomIndex;
            if (_viewPort.GetVisibleCount(plotWidth) >= requiredCount)
            {
                break;
            }
        }

        // The start is set to the range's first candle.
        _viewPort.StartIndex = startIndex;
        InvalidateAllLayers(markGeometryDirty: true);
        RaiseViewPortChanged();
        return true;
    }

    public void RefreshLocateHighlight()
    {
        RequestRefresh(ChartInvalidationKind.AllLayers);
    }

    private void ApplyStepZoom(int direction)
    {
        if (_dataSource.Count == 0)
        {
            return;
        }

        double plotWidth = GetCurrentPlotWidth();
        if (plotWidth <= 0)
        {
            return;
        }

        // Direction > 0 (zoom out) gives delta -1, anything else +1.
        double delta = direction > 0 ? -1 : 1;
        // Zooms around the crosshair candle when one is shown, otherwise around the rightmost
        // visible candle.
        if (!TryApplyCrosshairAnchoredZoom(delta, plotWidth))
        {
            ApplyRightVisibleCandleAnchoredZoom(delta, plotWidth);
        }

        InvalidateAllLayers(markGeometryDirty: true);
        RaiseViewPortChanged();
    }

    private int FindFirstCandleIndexAtOrAfter(DateTime time)
    {
        // Binary search for the first candle at or after `time`; -1 when every candle is earlier,
        // e.g. times [9:30, 9:31, 9:32] and 9:30:30 give 1.
        int low = 0;
        int high = _dataSource.Count - 1;
        int result = -1;
        while (low <= high)
        {
            int mid = low + (high - low) / 2;
            if (_dataSource[mid].Time >= time)
            {
                result = mid;
                high = mid - 1;
            }
            else
            {
                low = mid + 1;
            }
        }

        return result;
    }

    private int FindLastCandleIndexAtOrBefore(DateTime time)
    {
        // Binary search for the last candle at or before `time`; -1 when every candle is later.
        int low = 0;
        int high = _dataSource.Count - 1;
        int result = -1;
        while (low <= high)
        {
            int mid = low + (high - low) / 2;
            if (_dataSource[mid].Time <= time)
            {
                result = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return result;
    }

    public void RecalculateAllIndicators()
    {
        // Sub-chart and main indicators are both recalculated in full from index 0.
        _subChartManager.RecalculateAll(_dataSource.Candles, 0, false);
        RecalculateMainIndicators(0, false);
        InvalidateAllLayers(markGeometryDirty: true);
    }

    public void RecalculateIndicatorsForRealtime(int recentCandleCount = 2)
    {
        // At least the last candle is recalculated, e.g. 500 candles with a count of 2 start at
        // 498.
        int changedStartIndex = Math.Max(0, _dataSource.Count - Math.Max(1, recentCandleCount));
        _subChartManager.RecalculateAll(_dataSource.Candles, changedStartIndex, true);
        RecalculateMainIndicators(changedStartIndex, true);
        // Geometry is marked dirty only if recent indicator values fall outside a current axis.
        InvalidateAllLayers(RecentIndicatorOverflowAxes(recentCandleCount));
    }

    public void ApplyCalculatedFormulaResults(
        IReadOnlyList<(string, FormulaEngine, FormulaResult)> mainResults,
        IReadOnlyList<(string, FormulaEngine, FormulaResult)> subResults,
        bool markGeometryDirty = true)
    {
        // Only results whose engine is still current are applied.
        ApplyFormulaResults(mainResults, subResults);
        InvalidateAllLayers(markGeometryDirty);
    }

    public void ApplyRealtimeFormulaResults(
        IReadOnlyList<(string, FormulaEngine, FormulaResult)> mainResults,
        IReadOnlyList<(string, FormulaEngine, FormulaResult)> subResults,
        int recentCandleCount)
    {
        ApplyFormulaResults(mainResults, subResults);
        InvalidateAllLayers(RecentIndicatorOverflowAxes(recentCandleCount));
    }

    private bool LatestCandlesOverflowYAxis(IReadOnlyList<CandleItem> latestCandles)
    {
        foreach (var candle in latestCandles)
        {
            // Returns true as soon as any pushed candle's high or low falls outside the price axis
            // range.
            if (!_yPriceAxis.IsPriceWithinCurrentRange(candle.High, candle.Low))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 最近几根 K 线的指标值是否超出当前主图或副图 Y 轴范围。
    /// </summary>
    private bool RecentIndicatorOverflowAxes(int recentCandleCount)
    {
        if (_dataSource.Count == 0)
        {
            return false;
        }

        // Checks the last `recentCandleCount` candles, at least one.
        int startIndex = Math.Max(0, _dataSource.Count - Math.Max(1, recentCandleCount));
        int count = _dataSource.Count - startIndex;
        if (count <= 0)
        {
            return false;
        }

        return RecentMainIndicatorOverflowAxes(startIndex, count) || RecentSubChartOverflowAxes(startIndex, count);
    }

    private bool RecentMainIndicatorOverflowAxes(int startIndex, int count)
    {
        foreach (var pair in _mainIndicators)
        {
            if (!ShouldIncludeMainIndicatorInPriceAxis(pair.Key))
            {
                continue;
            }

            var result = pair.Value.Item2;
            // Uses the same inclusion rule and range extraction as `ExpandYAxisForMainIndicators`.
            if (result != null
                && result.IsValid
                && TryGetMainIndicatorPriceAxisRange(result, startIndex, count, out double indicatorMin, out double indicatorMax)
                && !_yPriceAxis.IsPriceWithinCurrentRange(indicatorMax, indicatorMin))
            {
                return true;
            }
        }

        return false;
    }

    private bool RecentSubChartOverflowAxes(int startIndex, int count)
    {
        // Special plugins are checked over the visible range; formula results are checked over the
        // recent range.
        var (visibleStart, visibleCount) = GetCurrentVisibleRange();
        for (int i = 0; i < _subChartManager.Count; i++)
        {
            YAxis? subYAxis = _subChartManager.GetYAxisForSubIndex(i);
            if (subYAxis == null)
            {
                continue;
            }

            var specialPlugin = _subChartManager.GetSpecialPlugin(i);
            if (specialPlugin != null)
            {
                if (visibleCount <= 0)
                {
                    continue;
                }

                if (specialPlugin is IDualYAxisProvider dualAxisProvider)
                {
                    YAxis? secondaryYAxis = _subChartManager.GetSecondaryYAxisForSubIndex(i);
                    // Dual-axis plugins overflow if either valid range leaves its axis; the
                    // secondary range is checked only when a secondary axis exists.
                    dualAxisProvider.GetDualYAxisRanges(
                        visibleStart,
                        visibleCount,
                        out double primaryMin,
                        out double primaryMax,
                        out double secondaryMin,
                        out double secondaryMax);
                    bool primaryOverflow = primaryMin < primaryMax && !subYAxis.IsPriceWithinCurrentRange(primaryMax, primaryMin);
                    bool secondaryOverflow = secondaryYAxis != null
                        && secondaryMin < secondaryMax
                        && !secondaryYAxis.IsPriceWithinCurrentRange(secondaryMax, secondaryMin);
                    if (primaryOverflow || secondaryOverflow)
                    {
                        return true;
                    }
                }
                else
                {
                    // Single-axis special plugins are checked only when their range is non-empty.
                    specialPlugin.GetYAxisRange(visibleStart, visibleCount, out double pluginMin, out double pluginMax);
                    if (pluginMin < pluginMax && !subYAxis.IsPriceWithinCurrentRange(pluginMax, pluginMin))
                    {
                        return true;
                    }
                }

                continue;
            }

            var result = _subChartManager.GetFormulaResultForSubIndex(i);
            if (result != null && result.IsValid)
            {
                // Formula sub-charts check their value range for the recent candles only.
                var (valueMin, valueMax) = result.GetValueRange(startIndex, count);
                if (FormulaResult.IsValidValueRange(valueMin, valueMax)
                    && !subYAxis.IsPriceWithinCurrentRange(valueMax, valueMin))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private (int, int) GetCurrentVisibleRange()
    {
        int visibleStart = _viewPort.VisibleStartIndex;
        int visibleEnd = _viewPort.GetVisibleEndIndex(GetCurrentPlotWidth(), _dataSource.Count);
        // The count is never negative.
        return (visibleStart, Math.Max(0, visibleEnd - visibleStart));
    }

    /// <summary>
    /// 应用后台计算好的指标结果；仅当引擎仍是当前引擎时替换结果。
    /// </summary>
    private void ApplyFormulaResults(
        IReadOnlyList<(string, FormulaEngine, FormulaResult)> mainResults,
        IReadOnlyList<(string, FormulaEngine, FormulaResult)> subResults)
    {
        foreach (var (indicatorId, engine, result) in mainResults)
        {
            // The reference check drops results computed by an engine that has since been
            // replaced.
            if (_mainIndicators.TryGetValue(indicatorId, out var existing)
                && ReferenceEquals(existing.Item1, engine))
            {
                // The render state is committed before the result is stored and used by rendering.
                result.CommitRenderIrState();
                _mainIndicators[indicatorId] = (engine, result);
            }
        }

        foreach (var (indicatorId, engine, result) in subResults)
        {
            if (ReferenceEquals(_subChartManager.GetEngine(indicatorId), engine))
            {
                // Sub-chart results are applied the same way, through the sub-chart manager.
                _subChartManager.UpdateResult(indicatorId, result, true);
            }
        }
    }

    private void RenderRegularPlugins(DrawingContext dc, Rect mainPlot, ChartRenderLayer layer)
    {
        RenderPlugins(dc, mainPlot, layer);
    }

    private void RenderInteractionPlugins(DrawingContext dc, Rect mainPlot)
    {
        RenderPlugins(dc, mainPlot, ChartRenderLayer.Interaction);
    }

    /// <summary>
    /// 按图层渲染主图与各副图插件；自定义裁剪的插件在默认裁剪之后单独按其裁剪区绘制。
    /// </summary>
    private void RenderPlugins(DrawingContext dc, Rect mainPlot, ChartRenderLayer layer)
    {
        bool isInteractionLayer = layer == ChartRenderLayer.Interaction;
        // Returns early when the host reports no plugins for this layer.
        bool hasPlugins = isInteractionLayer
            ? _pluginHost.HasInteractionRenderPluginsIn(layer)
            : _pluginHost.HasRegularRenderPluginsIn(layer);
        if (!hasPlugins)
        {
            return;
        }

        var mainContext = new ChartRenderContext
        {
            PlotArea = mainPlot,
            IsMainChart = true,
            SubChartIndex = -1,
            DrawingIndicatorKey = string.Empty,
            YAxisConverter = _yPriceAxis
        };
        IEnumerable<IChartPlugin> mainPlugins = isInteractionLayer
            ? _pluginHost.GetMainInteractionPlugins(layer)
            : _pluginHost.GetMainRenderPlugins(layer);
        // Plugins with custom clips are collected and drawn after the default clip is popped, each
        // inside its own resolved clip.
        List<IChartPlugin>? mainCustomClipPlugins = null;
        using (dc.PushClip(mainPlot))
        {
            foreach (var plugin in mainPlugins)
            {
                if (plugin is IChartCustomClipProvider)
                {
                    mainCustomClipPlugins ??= new List<IChartPlugin>();
                    mainCustomClipPlugins.Add(plugin);
                }
                else
                {
                    plugin.Render(dc, mainContext);
                }
            }
        }

        if (mainCustomClipPlugins != null)
        {
            foreach (var plugin in mainCustomClipPlugins)
            {
                Rect clip = ChartPluginClipResolver.Resolve(plugin, mainContext);
                using (dc.PushClip(clip))
                {
                    plugin.Render(dc, mainContext);
                }
            }
        }

        for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
        {
            Rect subArea = _plotArea.SubPlotAreas[i];
            YAxis? subYAxis = _subChartManager.GetYAxisForSubIndex(i);
            // The style context is rebuilt for each sub-chart to supply indicator rise and fall
            // brushes.
            var styleContext = GetCandleStyleContext(CandleDisplayType);
            var indicatorBarTheme = ResolveIndicatorBarTheme(styleContext, CandleDisplayType);
            var subContext = new ChartRenderContext
            {
                PlotArea = subArea,
                IsMainChart = false,
                SubChartIndex = i,
                DrawingIndicatorId = _subChartManager.GetIndicatorId(i) ?? string.Empty,
                DrawingIndicatorKey = _subChartManager.GetIndicatorName(i) ?? _subChartManager.GetIndicatorId(i) ?? string.Empty,
                YAxisConverter = subYAxis,
                SecondaryYAxisConverter = _subChartManager.GetSecondaryYAxisForSubIndex(i),
                IndicatorRiseBrush = indicatorBarTheme.RiseBrush,
                IndicatorFallBrush = indicatorBarTheme.FallBrush
            };
            IEnumerable<IChartPlugin> subPlugins = isInteractionLayer
                ? _pluginHost.GetSubInteractionPlugins(layer, i)
                : _pluginHost.GetSubRenderPlugins(layer, i);
            List<IChartPlugin>? subCustomClipPlugins = null;
            using (dc.PushClip(subArea))
            {
                foreach (var plugin in subPlugins)
                {
                    if (plugin is IChartCustomClipProvider)
                    {
                        subCustomClipPlugins ??= new List<IChartPlugin>();
                        subCustomClipPlugins.Add(plugin);
                    }
                    else
                    {
                        plugin.Render(dc, subContext);
                    }
                }
            }

            if (subCustomClipPlugins != null)
            {
                foreach (var plugin in subCustomClipPlugins)
                {
                    Rect clip = ChartPluginClipResolver.Resolve(plugin, subContext);
                    using (dc.PushClip(clip))
                    {
                        plugin.Render(dc, subContext);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 十字线按键盘左右箭头移动：
    /// - 无十字线时从最右侧可见 K 线开始
    /// - 目标 K 线不可见时滚动视口
    /// </summary>
    private bool MoveCrosshairBy(int offset)
    {
        if (_dataSource.Count == 0)
        {
            return false;
        }

        // Creates a crosshair at the rightmost visible candle when none exists.
        int currentIndex = EnsureKeyboardCrosshair();
        int targetIndex = Math.Clamp(currentIndex + offset, 0, _dataSource.Count - 1);

        // 已在数据边界且十字线已就位时无需处理。
        if (targetIndex == currentIndex && _hoveredCandleIndex == targetIndex)
        {
            // At the data edge with the crosshair already there it still returns true, so the key
            // counts as handled.
            return true;
        }

        double previousStart = _viewPort.StartIndex;
        double plotWidth = GetCurrentPlotWidth();
        _viewPort.EnsureVisible(
            targetIndex,
            plotWidth,
            _dataSource.Count,
            KeyboardCrosshairLeftPadding,
            KeyboardCrosshairRightPadding);
        UpdateCrosshairFromIndex(targetIndex);

        // A scrolled viewport needs a full refresh; otherwise only the interaction layer is
        // refreshed.
        if (Math.Abs(previousStart - _viewPort.StartIndex) > double.Epsilon)
        {
            RaiseViewPortChanged();
            RequestRefresh(ChartInvalidationKind.Full);
            return true;
        }

        RequestRefresh(ChartInvalidationKind.Interaction);
        return true;
    }

    /// <summary>
    /// 以十字线对应的 K 线为中心缩放。
    /// </summary>
    private bool ZoomAroundCrosshair(int zoomDirection)
    {
        if (_dataSource.Count == 0)
        {
            return false;
        }

        // The anchor is the crosshair candle, or the rightmost visible one created here.
        int anchorCandleIndex = EnsureKeyboardCrosshair();
        double plotWidth = GetCurrentPlotWidth();
        if (plotWidth <= 0)
        {
            return false;
        }

        ApplyCandleAnchoredZoom(zoomDirection, anchorCandleIndex, plotWidth);
        // The crosshair is re-snapped to the anchor, whose x the zoom kept fixed.
        UpdateCrosshairFromIndex(anchorCandleIndex);
        MarkGeometryDirty();
        InvalidateAllLayers(markGeometryDirty: false);
        RaiseViewPortChanged();
        return true;
    }

    /// <summary>
    /// 返回当前十字线索引；没有十字线时在最右侧可见 K 线创建一条。
    /// </summary>
    private int EnsureKeyboardCrosshair()
    {
        if (_hoveredCandleIndex.HasValue)
        {
            return _hoveredCandleIndex.Value;
        }

        // Picks the last visible candle, clamped into the data.
        int visibleEnd = _viewPort.GetVisibleEndIndex(GetCurrentPlotWidth(), _dataSource.Count);
        int rightIndex = Math.Clamp(
            visibleEnd - 1,
            0,
            Math.Max(0, _dataSource.Count - 1));
        UpdateCrosshairFromIndex(rightIndex);
        return rightIndex;
    }

    /// <summary>按比例缩放（手势/Control+滚轮），比例真正变化后刷新视图。</summary>
    private void ApplyGestureScale(double scale, Point focusPoint)
    {
        long diagnosticTimestamp = _gestureDiagnostics is { IsActive: true }
            ? Stopwatch.GetTimestamp()
            : 0L;
        var mainPlot = _plotArea.MainPlotArea;
        // `ZoomByScale` keeps the candle under the focus x in place; when it reports no change,
        // nothing is refreshed.
        if (!_viewPort.ZoomByScale(
                scale,
                focusPoint.X - mainPlot.Left,
                mainPlot.Width,
                _dataSource.Count))
        {
            if (diagnosticTimestamp != 0)
            {
                _gestureDiagnostics?.RecordScale(
                    succeeded: false,
                    _viewPort.ZoomLevel,
                    Stopwatch.GetElapsedTime(diagnosticTimestamp).TotalMilliseconds);
            }

            return;
        }

        // After a real zoom the crosshair follows the focus point.
        if (IsCrosshairEnabled)
        {
            SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
            UpdateCrosshair(focusPoint);
        }
        RaiseViewPortChanged();
        RequestRefresh(ChartInvalidationKind.Full);
        if (diagnosticTimestamp != 0)
        {
            _gestureDiagnostics?.RecordScale(
                succeeded: true,
                _viewPort.ZoomLevel,
                Stopwatch.GetElapsedTime(diagnosticTimestamp).TotalMilliseconds);
        }
    }

    private void ApplyZoom(double delta, Point focusPoint)
    {
        if (_dataSource.Count == 0) return;
        var mainPlot = _plotArea.MainPlotArea;
        double plotWidth = mainPlot.Width;
        if (plotWidth <= 0) return;

        // The anchor is the crosshair candle if shown, else the rightmost visible candle.
        bool zoomedOnCrosshair = TryApplyCrosshairAnchoredZoom(delta, plotWidth);
        if (!zoomedOnCrosshair)
        {
            ApplyRightVisibleCandleAnchoredZoom(delta, plotWidth);
        }
        // The crosshair is re-evaluated from the pointer only when the fallback path was used.
        if (IsCrosshairEnabled && !zoomedOnCrosshair)
        {
            SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
            UpdateCrosshair(focusPoint);
        }
        RaiseViewPortChanged();
        RequestRefresh(ChartInvalidationKind.Full);
    }

    private void ApplyPan(double deltaPixels, Point focusPoint)
    {
        // Non-finite deltas and an empty data source are ignored.
        if (_dataSource.Count == 0 || !double.IsFinite(deltaPixels)) return;
        var mainPlot = _plotArea.MainPlotArea;
        double plotWidth = mainPlot.Width;
        if (plotWidth <= 0) return;

        double startBefore = _viewPort.StartIndex;
        int visibleStartBefore = _viewPort.VisibleStartIndex;
        _viewPort.Pan(deltaPixels, _dataSource.Count, plotWidth);

        ChartInvalidationKind invalidation = ChartInvalidationKind.None;
        if (Math.Abs(startBefore - _viewPort.StartIndex) > double.Epsilon)
        {
            // If only the fractional start moved, only a visual refresh is needed; when the
            // integer first visible candle changes, viewport events fire and main geometry is
            // rebuilt.
            if (visibleStartBefore != _viewPort.VisibleStartIndex)
            {
                // 只有可见 K 线真正移入或移出时才重算几何。
                RaiseViewPortChanged();
                invalidation |= ChartInvalidationKind.MainGeometry;
            }
            else
            {
                invalidation |= ChartInvalidationKind.Visual;
            }
        }
        if (IsCrosshairEnabled)
        {
            SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
            invalidation |= UpdateCrosshair(focusPoint).Invalidation;
        }
        RequestRefresh(invalidation);
    }

    private void ApplyRightVisibleCandleAnchoredZoom(double delta, double plotWidth)
    {
        int anchorCandleIndex = GetRightVisibleCandleIndex(plotWidth);
        ApplyCandleAnchoredZoom(delta, anchorCandleIndex, plotWidth);
    }

    private bool TryApplyCrosshairAnchoredZoom(double delta, double plotWidth)
    {
        // Needs a rendered crosshair with a hovered index.
        if (!HasRenderableCrosshair || !_hoveredCandleIndex.HasValue)
        {
            return false;
        }

        int anchorCandleIndex = Math.Clamp(
            _hoveredCandleIndex.Value,
            0,
            Math.Max(0, _dataSource.Count - 1));
        ApplyCandleAnchoredZoom(delta, anchorCandleIndex, plotWidth);
        UpdateCrosshairFromIndex(anchorCandleIndex);
        return true;
    }

    private void ApplyCandleAnchoredZoom(double delta, int anchorCandleIndex, double plotWidth)
    {
        // The anchor is clamped into the data so a stale index cannot be used.
        int safeAnchorIndex = Math.Clamp(
            anchorCandleIndex,
            0,
            Math.Max(0, _dataSource.Count - 1));
        double anchorX = _timeScale.IndexToX(safeAnchorIndex, _viewPort);
        // The zoom keeps the anchor candle at its current x.
        _viewPort.ZoomKeepingCandleAtX(
            delta,
            safeAnchorIndex,
            anchorX,
            plotWidth,
            _dataSource.Count);
    }

    private int GetRightVisibleCandleIndex(double plotWidth)
    {
        int visibleEnd = _viewPort.GetVisibleEndIndex(plotWidth, _dataSource.Count);
        // Clamped into the data, so it returns 0 for an empty source.
        return Math.Clamp(visibleEnd - 1, 0, Math.Max(0, _dataSource.Count - 1));
    }

    /// <summary>
    /// 视口变化后发布 <see cref="ViewPortChanged"/> 事件并通知插件。
    /// </summary>
    private void RaiseViewPortChanged()
    {
        // The count is measured with the current plot width.
        var args = new ViewPortChangedEventArgs
        {
            VisibleStartIndex = _viewPort.VisibleStartIndex,
            VisibleCount = _viewPort.GetVisibleCount(GetCurrentPlotWidth())
        };
        ViewPortChanged?.Invoke(this, args);
        _pluginHost.DispatchEvent(ChartEventType.ViewPortChanged, args);
    }

    /// <summary>
    /// 十字线吸附到指定索引的 K 线（用于键盘导航）。越界索引直接忽略。
    /// </summary>
    private void UpdateCrosshairFromIndex(int candleIndex, double? requestedY = null)
    {
        // Out-of-range indices are ignored.
        if (candleIndex < 0 || candleIndex >= _dataSource.Count) return;

        EnableCrosshairTracking();
        SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
        _hoveredCandleIndex = candleIndex;

        // The current Y is kept while the crosshair is visible and set; otherwise the Y of the
        // candle's close is used.
        double crossY = HasVisibleCrosshair && _crosshairPos != default
            ? ResolveCrosshairYToNearestPlotEdge(requestedY ?? _crosshairPos.Y)
            : GetDefaultCrosshairY(candleIndex);
        var mainPlot = _plotArea.MainPlotArea;
        double cx = _timeScale.IndexToX(candleIndex, _viewPort) + mainPlot.Left;
        _crosshairPos = new Point(cx, crossY);
        SyncPluginContexts();

        _pluginHost.DispatchEvent(ChartEventType.CrosshairMoved, new CrosshairMovedEventArgs
        {
            Position = _crosshairPos,
            HoveredCandleIndex = candleIndex
        });

        CrosshairIndexChanged?.Invoke(candleIndex);
        NotifyCrosshairStateChanged();
    }

    /// <summary>
    /// 切换十字线可见性：
    /// - 若启用：按设置在点击数据区时隐藏十字线；点击未渲染 K 线的空白处时保留显示
    /// - 若未启用：启动追踪并显示十字线
    /// </summary>
    private void ToggleCrosshair(Point pos)
    {
        if (IsCrosshairEnabled)
        {
            // With hide-on-click on, a click on candles hides and disables the crosshair, while a
            // click on the blank area beyond the candles keeps it.
            var hideCrosshairOnChartClick = ChartDisplaySettings.Instance.HideCrosshairOnChartClick;
            bool keepCrosshairInBlankArea = IsPointerInUnrenderedCandleArea(
                pos,
                out int blankIndex,
                out int blankVisibleStartIndex,
                out int blankVisibleEndIndex);

            LogCrosshairDiagnostic(
                "toggle-click",
                $"point=({pos.X:F1},{pos.Y:F1}); hideOnChartClick={hideCrosshairOnChartClick}; " +
                $"keepBlankArea={keepCrosshairInBlankArea}; index={blankIndex}; " +
                $"visibleRange=[{blankVisibleStartIndex},{blankVisibleEndIndex}); " +
                $"enabled={IsCrosshairEnabled}; visible={HasVisibleCrosshair}; " +
                $"renderable={HasRenderableCrosshair}; mode={_crosshairMode}");

            if (hideCrosshairOnChartClick && !keepCrosshairInBlankArea)
            {
                SetCrosshairVisibility(false, clearHoverIndex: true);
                // 禁用追踪，确保后续鼠标移动不再显示十字线
                DisableCrosshairTracking();
            }
            else
            {
                SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
                UpdateCrosshair(pos);
            }
        }
        else
        {
            // 用户显式点击 = 启动追踪
            EnableCrosshairTracking();
            SetCrosshairVisibility(true, clearHoverIndex: false, notifyStateChanged: false);
            UpdateCrosshair(pos);
        }
    }

    /// <summary>
    /// 判断指针是否位于主图内、但对应索引不在可见 K 线范围内的空白区域。
    /// </summary>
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
        // Outside the plot or with no data it returns false, with index -1.
        if (!mainPlot.Contains(pos) || _dataSource.Count == 0)
        {
            return false;
        }

        double x = pos.X - mainPlot.Left;
        index = _timeScale.XToIndex(x, _viewPort);
        visibleStartIndex = _viewPort.VisibleStartIndex;
        visibleEndIndex = _viewPort.GetVisibleEndIndex(mainPlot.Width, _dataSource.Count);

        // True when the index falls before or after the visible candles.
        return index < visibleStartIndex || index >= visibleEndIndex;
    }

    private void LogCrosshairDiagnostic(string eventName, string details)
    {
        // Builds nothing beyond this check unless debug logging is on.
        if (!LogHelper.Quote.EnableDebugLog)
        {
            return;
        }

        LogHelper.Quote.LogDebug(
            $"[CandleChartWidget][CrosshairDiag][Control] event={eventName}; {details}");
    }

    /// <summary>
    /// 设置十字线可见性。
    /// </summary>
    /// <param name="visible">true 进入可见模式；false 切换到隐藏模式</param>
    /// <param name="clearHoverIndex">隐藏时是否同步清除 _hoveredCandleIndex</param>
    /// <param name="notifyStateChanged">状态变化时是否发布 CrosshairStateChanged</param>
    private void SetCrosshairVisibility(bool visible, bool clearHoverIndex = false, bool notifyStateChanged = true)
    {
        // The display setting masks any request to show.
        visible &= IsCrosshairDisplayEnabled;
        bool visibleChanged = HasVisibleCrosshair != visible;
        bool hoverChanged = false;

        if (visible)
        {
            _crosshairMode = CrosshairDisplayMode.Visible;
            _crosshairVM.IsDisplaySuppressed = false;
        }
        else if (IsCrosshairEnabled)
        {
            // A disabled crosshair stays disabled rather than becoming hidden.
            _crosshairMode = CrosshairDisplayMode.Hidden;
        }
        // 已禁用时保持 Disabled，不覆盖为 Hidden

        if (!visible && clearHoverIndex)
        {
            if (_hoveredCandleIndex.HasValue)
            {
                _hoveredCandleIndex = null;
                hoverChanged = true;
                CrosshairIndexChanged?.Invoke(null);
            }
        }

        SyncPluginContexts();

        // Plugins are told when visibility changes; the host only when `notifyStateChanged` is
        // set.
        if (visibleChanged)
        {
            // 通知插件系统（十字线状态变化）
            _pluginHost.DispatchEvent(ChartEventType.CrosshairStateChanged, new ChartEventArgs());
        }

        if (notifyStateChanged && (visibleChanged || hoverChanged))
        {
            NotifyCrosshairStateChanged();
        }
    }

    private bool SetCrosshairDisplaySuppressed(
        bool suppressed,
        bool clearDisplayedHover = false,
        bool notifyStateChanged = true)
    {
        // Computed before the flag changes: whether the rendered state will differ.
        bool displayStateChanged = HasRenderableCrosshair != (HasVisibleCrosshair && !suppressed);
        // An unchanged flag returns false, but a requested hover clear still raises the index
        // event.
        if (_crosshairVM.IsDisplaySuppressed == suppressed)
        {
            if (clearDisplayedHover && _hoveredCandleIndex.HasValue)
            {
                CrosshairIndexChanged?.Invoke(null);
                if (notifyStateChanged)
                {
                    NotifyCrosshairStateChanged();
                }
            }

            return false;
        }

        _crosshairVM.IsDisplaySuppressed = suppressed;
        SyncPluginContexts();
        if (displayStateChanged)
        {
            _pluginHost.DispatchEvent(ChartEventType.CrosshairStateChanged, new ChartEventArgs());
        }

        if (clearDisplayedHover && _hoveredCandleIndex.HasValue)
        {
            CrosshairIndexChanged?.Invoke(null);
        }

        if (notifyStateChanged)
        {
            NotifyCrosshairStateChanged();
        }

        // True means the suppression flag changed.
        return true;
    }

    /// <summary>
    /// 判断当前鼠标位置是否已经超过拖拽起点阈值。
    /// </summary>
    private bool HasExceededDragThreshold(Point current)
    {
        // The press origin is NaN after a double click, so this returns false.
        return Math.Abs(current.X - _pressedMousePos.X) > DragStartThresholdX ||
               Math.Abs(current.Y - _pressedMousePos.Y) > DragStartThresholdY;
    }

    /// <summary>
    /// 允许十字线再次被交互触发；显示设置关闭时保持禁用。
    /// </summary>
    private void EnableCrosshairTracking()
    {
        // With the display setting off, tracking is forced to disabled.
        if (!IsCrosshairDisplayEnabled)
        {
            DisableCrosshairTracking();
            return;
        }

        // Only a disabled crosshair moves to hidden; a visible one is left as is.
        if (_crosshairMode == CrosshairDisplayMode.Disabled)
        {
            _crosshairMode = CrosshairDisplayMode.Hidden;
        }
    }

    /// <summary>
    /// 禁用十字线追踪。
    /// </summary>
    private void DisableCrosshairTracking()
    {
        _crosshairMode = CrosshairDisplayMode.Disabled;
    }

    private void ApplyCrosshairDisplaySetting(bool enabled)
    {
        IsCrosshairDisplayEnabled = enabled;

        if (enabled)
        {
            EnableCrosshairTracking();
            return;
        }

        // Turning the setting off hides the crosshair, clears its hover index, then disables
        // tracking.
        SetCrosshairVisibility(false, clearHoverIndex: true);

        // 关闭设置后禁用后续交互命中
        DisableCrosshairTracking();
    }

    /// <summary>
    /// 返回十字线默认纵坐标：
    /// - 可读取收盘价时：对应 K 线收盘价位置；
    /// - 其余情况：主图竖直中心。
    /// </summary>
    private double GetDefaultCrosshairY(int candleIndex)
    {
        var c = _dataSource[candleIndex];
        var mainPlot = _plotArea.MainPlotArea;
        // A missing candle puts the crosshair at the vertical middle of the plot.
        return c != null ? _yPriceAxis.PriceToY(c.Close) + mainPlot.Top : mainPlot.Top + mainPlot.Height / 2;
    }

    private double GetCurrentPlotWidth()
    {
        double width = _plotArea.MainPlotArea.Width;
        if (width > 0)
        {
            return width;
        }

        // Before layout, the width is estimated from the bounds minus both axis columns, e.g. 800
        // - 60 - 60 = 680, never below 0.
        return Math.Max(0, Bounds.Width - _plotArea.LeftAxisWidth - _plotArea.RightAxisWidth);
    }

    private bool PrepareRenderState(out Rect bounds, out Rect mainPlot, out bool sizeChanged)
    {
        bounds = Bounds;
        mainPlot = default;
        sizeChanged = false;
        // Zero-size bounds stop both render passes.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        // A new size dirties geometry once and is remembered.
        if (bounds.Size != _lastRenderSize)
        {
            sizeChanged = true;
            _lastRenderSize = bounds.Size;
            MarkGeometryDirty();
        }

        // The plot area is recomputed on every render pass.
        _plotArea.Calculate(bounds.Size);
        mainPlot = _plotArea.MainPlotArea;
        var pixelGrid = CandlePixelGrid.FromVisual(this);
        if (_lastCandlePixelGrid != pixelGrid)
        {
            _lastCandlePixelGrid = pixelGrid;
            QueueCrosshairStateChangedAfterRender();
        }
        var styleContext = GetCandleStyleContext(CandleDisplayType);
        var indicatorBarTheme = ResolveIndicatorBarTheme(styleContext, CandleDisplayType);
        // Indicator bar colours follow the current candle style.
        _formulaRenderer.SetTheme(
            indicatorBarTheme.RiseBrush,
            indicatorBarTheme.FallBrush,
            indicatorBarTheme.RisePen,
            indicatorBarTheme.FallPen);
        // Plugins see current crosshair and viewport state before drawing.
        SyncPluginContexts();
        return true;
    }

    private void SyncPluginContexts()
    {
        _viewContext.IsCrosshairVisible = HasRenderableCrosshair;
        // Position and hover are null while the crosshair is not rendered.
        _viewContext.CrosshairPosition =
            HasRenderableCrosshair ? _crosshairPos : null;
        _dataContext.HoveredIndex =
            HasRenderableCrosshair ? _hoveredCandleIndex : null;
        _dataContext.VisibleStartIndex = _viewPort.VisibleStartIndex;
        _dataContext.DisplayType = CandleDisplayType;
    }

    private void NotifyCrosshairStateChanged()
    {
        CrosshairStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void QueueCrosshairStateChangedAfterRender()
    {
        if (_isCrosshairStateChangeQueued)
        {
            return;
        }

        // Posted at Background priority, which runs after rendering; it notifies only if the
        // crosshair is still rendered then.
        _isCrosshairStateChangeQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _isCrosshairStateChangeQueued = false;
            if (HasRenderableCrosshair)
            {
                NotifyCrosshairStateChanged();
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private static bool ArePointsClose(Point left, Point right)
    {
        // Differences under 0.001 px count as equal.
        return Math.Abs(left.X - right.X) < 0.001 &&
               Math.Abs(left.Y - right.Y) < 0.001;
    }

    private CandleStyleContext GetCandleStyleContext(CandleDisplayType type)
    {
        var settings = ChartDisplaySettings.Instance;
        // A display type without saved style settings falls back to theme defaults for every
        // brush.
        var setting = settings.CandleStyles.GetValueOrDefault(type);
        IBrush defaultRiseBrush = GetThemeDefaultBrush("Brush.DataRise", _theme.RiseFill);
        IBrush defaultFallBrush = GetThemeDefaultBrush("Brush.DataFall", _theme.FallFill);
        IBrush defaultLineBrush = GetThemeDefaultBrush(
            "Brush.DataTrendLine",
            _theme.TrendPen.Brush ?? _theme.RisePen.Brush ?? _theme.RiseFill);
        IBrush defaultReferenceBrush = GetThemeDefaultBrush("Brush.TextTertiary", _theme.AxisLabelBrush);

        // 空心类型的阳线实体固定使用空心填充色
        bool isHollowUpBody = type is CandleDisplayType.Hollow or CandleDisplayType.HollowCandle;
        // Hollow types ignore the up-body colour setting and use the hollow fill.
        var context = new CandleStyleContext
        {
            BodyUpBrush = ResolveBrushChoiceOrDefault(
                isHollowUpBody ? null : setting?.BodyUpColor,
                isHollowUpBody ? _theme.HollowFill : _theme.RiseFill),
            BodyDownBrush = ResolveBrushChoiceOrDefault(setting?.BodyDownColor, defaultFallBrush),
            BorderUpPen = new Pen(ResolveBrushChoiceOrDefault(setting?.BorderUpColor, defaultRiseBrush), _theme.RisePen.Thickness),
            BorderDownPen = new Pen(ResolveBrushChoiceOrDefault(setting?.BorderDownColor, defaultFallBrush), _theme.FallPen.Thickness),
            WickUpPen = new Pen(ResolveBrushChoiceOrDefault(setting?.WickUpColor, defaultRiseBrush), _theme.RisePen.Thickness),
            WickDownPen = new Pen(ResolveBrushChoiceOrDefault(setting?.WickDownColor, defaultFallBrush), _theme.FallPen.Thickness)
        };

        switch (type)
        {
            // OHLC wicks fall back to the border colour when no wick colour is set.
            case CandleDisplayType.Ohlc:
                // 影线未单独设置时沿用边线颜色
                context.WickUpPen = new Pen(
                    ResolveBrushChoiceOrDefault(setting?.WickUpColor ?? setting?.BorderUpColor, defaultRiseBrush),
                    _theme.RisePen.Thickness);
                context.WickDownPen = new Pen(
                    ResolveBrushChoiceOrDefault(setting?.WickDownColor ?? setting?.BorderDownColor, defaultFallBrush),
                    _theme.FallPen.Thickness);
                break;
            // Hollow-candle wicks share the border pens.
            case CandleDisplayType.HollowCandle:
                context.WickUpPen = context.BorderUpPen;
                context.WickDownPen = context.BorderDownPen;
                break;
            // Line and area types use one line pen for both borders.
            case CandleDisplayType.Line:
                context.SingleLinePen = new Pen(ResolveBrushChoiceOrDefault(setting?.LineColor, defaultLineBrush), _theme.RisePen.Thickness);
                context.BorderUpPen = context.SingleLinePen;
                context.BorderDownPen = context.SingleLinePen;
                break;
            case CandleDisplayType.AreaMap:
                context.SingleLinePen = new Pen(ResolveBrushChoiceOrDefault(setting?.LineColor, defaultLineBrush), _theme.RisePen.Thickness);
                context.AreaFillBrush = ResolveBrushChoiceOrDefault(setting?.AreaFillColor, defaultLineBrush);
                context.BorderUpPen = context.SingleLinePen;
                context.BorderDownPen = context.SingleLinePen;
                break;
            // Baseline uses separate top and bottom line and fill colours plus a reference line.
            case CandleDisplayType.BaseLine:
                context.BorderUpPen = new Pen(
                    ResolveBrushChoiceOrDefault(setting?.BaseLineTopLineColor, defaultRiseBrush),
                    _theme.RisePen.Thickness);
                context.BorderDownPen = new Pen(
                    ResolveBrushChoiceOrDefault(setting?.BaseLineBottomLineColor, defaultFallBrush),
                    _theme.FallPen.Thickness);
                context.BaseLineTopFillBrush = ResolveBrushChoiceOrDefault(
                    setting?.BaseLineTopFillColor,
                    defaultRiseBrush);
                context.BaseLineBottomFillBrush = ResolveBrushChoiceOrDefault(
                    setting?.BaseLineBottomFillColor,
                    defaultFallBrush);
                context.BaseLineReferencePen = new Pen(
                    ResolveBrushChoiceOrDefault(setting?.BaseLineReferenceColor, defaultReferenceBrush),
                    _theme.RisePen.Thickness);
                break;
        }

        return context;
    }

    private IndicatorBarTheme ResolveIndicatorBarTheme(
        CandleStyleContext context,
        CandleDisplayType type)
    {
        // Indicator rise uses the body fill only for Candle, since hollow up bodies have no useful
        // fill; other types use the border brush.
        IBrush riseBrush = type == CandleDisplayType.Candle
            ? context.BodyUpBrush
            : context.BorderUpPen.Brush ?? _theme.RiseFill;

        // Fall uses the body fill for Hollow and Candle.
        IBrush fallBrush = type is CandleDisplayType.Hollow or CandleDisplayType.Candle
            ? context.BodyDownBrush
            : context.BorderDownPen.Brush ?? _theme.FallFill;

        return new IndicatorBarTheme(
            riseBrush,
            fallBrush,
            new Pen(riseBrush, _theme.RisePen.Thickness),
            new Pen(fallBrush, _theme.FallPen.Thickness));
    }

    /// <summary>
    /// 从全局主题字典提取 key 对应的默认画刷，若字典不含该 key 则使用内置默认值。
    /// </summary>
    private static IBrush GetThemeDefaultBrush(string brushKey, IBrush fallbackBrush)
    {
        // A missing key falls back to the given brush.
        return GalvaRia.UI.Themes.Brushes[brushKey] ?? fallbackBrush;
    }

    /// <summary>
    /// 解析颜色设置：以 # 开头时按颜色值解析，否则按主题画刷 key 查找；无效时返回默认画刷。
    /// </summary>
    internal static IBrush ResolveBrushChoiceOrDefault(string? colorKey, IBrush defaultBrush)
    {
        // Null or empty returns the default.
        if (string.IsNullOrEmpty(colorKey))
        {
            return defaultBrush;
        }

        // Values starting with "#" are parsed as a colour; any other value is looked up as a theme
        // brush key; anything that fails returns the default.
        if (colorKey.StartsWith("#"))
        {
            if (Color.TryParse(colorKey, out Color color))
            {
                return new SolidColorBrush(color);
            }
        }
        else
        {
            IBrush? brush = GalvaRia.UI.Themes.Brushes[colorKey];
            if (brush != null)
            {
                return brush;
            }
        }

        return defaultBrush;
    }

    /// <summary>
    /// Brushes and pens for indicator bars, derived from the candle style so indicator colours
    /// match the candles.
    /// </summary>
    private readonly record struct IndicatorBarTheme(
        IBrush RiseBrush,
        IBrush FallBrush,
        IPen RisePen,
        IPen FallPen);
}
