/*
 * Loads trend (intraday) data into the chart, merges realtime pushes, handles pointer and keyboard
 * input, and draws the pre-close and limit-price lines. All public LoadAndDisplay overloads end in
 * one internal overload. It may reorder items by the trade timeline, fills _dataSource,
 * invalidates every layer, then places or hides the crosshair. OnRealtimeUpdate first normalizes
 * pushed items: it filters them, aligns them to timeline slots and fills skipped slots. It then
 * merges them one by one and decides whether geometry must be rebuilt. Pointer handlers give the
 * panel splitter first chance, then each IPointerInputInterceptor plugin in order, and only then
 * run the control's own crosshair and context-menu logic.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Buffers;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using GalvaRia.Interface.Chart;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Logging;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.Controls.Menus;
using System.Runtime.CompilerServices;
using System.Collections.Immutable;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 分时图画控件
    /// </summary>
    public partial class TrendDrawingControl : ChartDrawingControlBase
    {
        /// <summary>
        /// 根据左右轴实际标签宽度扩展绘图区。
        /// 分时图需要同时容纳价格和百分比两种坐标文本，布局阶段必须先扩展轴宽。
        /// </summary>
        private bool ExpandAxisWidthForLabels()
        {
            // Measures every grid-line label twice. The left width uses plain price text and the
            // right width uses percent text when a percentage can be computed. The plot area is
            // rebuilt only when either width really changes. A true result means the layout
            // changed; false means the base price was invalid or the widths already matched.
            var position = _yPriceAxis.Position;
            var showLeftAxis = position == AxisPosition.Left || position == AxisPosition.DoubleSide;
            var showRightAxis = position == AxisPosition.Right || position == AxisPosition.DoubleSide;
            // Every measured label width gets these 4 units of padding added before it is
            // compared.
            var labelPadding = 4.0;
            var leftLabelWidth = 0.0;
            var rightLabelWidth = 0.0;
            var basePrice = GetMainTrendAxisBasePrice();

            // With no usable reference price, the grid lines and labels cannot be computed, so the
            // existing axis widths are kept.
            if (!IsValidTrendReferencePrice(basePrice))
            {
                return false;
            }

            var gridLineInfos = _yPriceAxis.GetGridLineInfos(
                basePrice,
                _theme.RiseFill,
                _theme.FallFill,
                _theme.AxisLabelBrush,
                GetAdaptiveMainYAxisSideLineCount(),
                MainYAxisMinimumLabelSpacing);

            foreach (var info in gridLineInfos)
            {
                // The right-hand label uses percent text only when the base price allows a
                // percentage. Otherwise it falls back to the same plain price text as the left
                // side.
                var yCoordType = CanCalculateTrendPercentage(basePrice)
                    ? YAxisCoordinateType.Percent
                    : YAxisCoordinateType.Ordinary;

                var labelText = AxisRenderer.FormatPrice(info.Price, _dataSource.Security, YAxisCoordinateType.Ordinary, basePrice);
                var yLabelText = AxisRenderer.FormatPrice(info.Price, _dataSource.Security, yCoordType, basePrice);

                var ft = new FormattedText(labelText, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _theme.Typeface, _theme.FontSize, info.LabelBrush ?? _theme.AxisLabelBrush);
                var w = ft.Width + labelPadding;
                // Non-finite widths are ignored, and only the widest label on each side is kept.
                if (double.IsFinite(w) && w > leftLabelWidth)
                    leftLabelWidth = w;

                var yFt = new FormattedText(yLabelText, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _theme.Typeface, _theme.FontSize, info.LabelBrush ?? _theme.AxisLabelBrush);
                var yW = yFt.Width + labelPadding;
                if (double.IsFinite(yW) && yW > rightLabelWidth)
                    rightLabelWidth = yW;
            }

            // A visible side never shrinks below its default axis width. For example, a widest
            // left label measuring 52 becomes 56 with padding, and the result is
            // max(LeftAxisWidth, 56). A hidden side gets NoneAxisWidth.
            var expLeftWidth = showLeftAxis ? Math.Max(ChartHelpers.LeftAxisWidth, leftLabelWidth) : ChartHelpers.NoneAxisWidth;
            var expRightWidth = showRightAxis ? Math.Max(ChartHelpers.RightAxisWidth, rightLabelWidth) : ChartHelpers.NoneAxisWidth;

            // The 0.5 tolerance stops sub-pixel measurement differences from triggering a relayout
            // on every pass.
            if (Math.Abs(_plotArea.LeftAxisWidth - expLeftWidth) < 0.5 && Math.Abs(_plotArea.RightAxisWidth - expRightWidth) < 0.5)
            {
                return false;
            }

            _plotArea.LeftAxisWidth = expLeftWidth;
            _plotArea.RightAxisWidth = expRightWidth;
            // The plot rectangles are recomputed at the current control size, so the new axis
            // widths take effect before drawing.
            _plotArea.RecalculateWithSize(Bounds.Size);
            return true;
        }

        // ====== 数据加载与加载并展示 ======

        /// <summary>
        /// 加载并展示 (Load & Display) 一个分时图分时数据序列
        /// </summary>
        public void LoadAndDisplay(IEnumerable<TrendItem> items, double preClose)
        {
            // With a single price, preClose serves both as the trend denominator and as the price
            // of the reference line.
            LoadAndDisplay(items, preClose, preClose, null);
        }

        public void LoadAndDisplay(IEnumerable<TrendItem> items, double preClose, double previousCloseLinePrice)
        {
            LoadAndDisplay(items, preClose, previousCloseLinePrice, null);
        }

        public void LoadAndDisplay(IEnumerable<TrendItem> items, double preClose, DateTime? currentTrendDate)
        {
            // The reference line price defaults to preClose, and the date is passed through.
            LoadAndDisplay(items, preClose, preClose, currentTrendDate);
        }

        public void LoadAndDisplay(IEnumerable<TrendItem> items, double preClose, double previousCloseLinePrice, DateTime? currentTrendDate)
        {
            // The public overloads never supply a previous trade date, so only internal callers
            // can limit the crosshair range in historical mode.
            LoadAndDisplay(items, preClose, previousCloseLinePrice, currentTrendDate, null);
        }

        /// <summary>
        /// 加载并展示分时数据。票面昨收用于分时线分母，结算参考价决定主图基准轴和均价黄线。
        /// historicalPreviousTradeDate 仅用于历史分时按前一交易日时间限制首尾十字线可选范围。
        /// </summary>
        internal void LoadAndDisplay(IEnumerable<TrendItem> items, double preClose, double previousCloseLinePrice, DateTime? currentTrendDate, DateTime? historicalPreviousTradeDate)
        {
            // The previous trade date is kept, reduced to its date part, only in historical mode.
            // In every other case it is reset to null, so a value from an earlier load does not
            // linger.
            _historicalPreviousTradeDate = IsHistoricalMode && historicalPreviousTradeDate.HasValue
                ? historicalPreviousTradeDate.Value.Date
                : null;
            var loadItems = items;

            // 实时单日视图使用业务侧提供的交易时间线，避免跨午休或数据源日期异常造成锯齿。
            // 历史模式保留原始日期优先级；多日模式保留原始逐笔时间戳。
            if (!IsHistoricalMode
                && !_dataSource.IsMultipleTrendMode
                && TryGetTradeTimeline(out var timeline, out _))
            {
                // Items are reordered against the business timeline only for a realtime single-day
                // view.
                loadItems = OrderTrendItemsByTimeline(items, timeline);
            }

            // This price is used later by DrawSpecialGridLines as the pre-close line price,
            // separately from preClose.
            _previousCloseLinePrice = previousCloseLinePrice;
            // preClose goes into the data source as the denominator for trend values.
            _dataSource.LoadItems(loadItems, preClose, currentTrendDate);

            // 一次 UI 任务内合并主图、副图和浮层刷新，避免加载过程重复请求。
            InvalidateAllLayers(markGeometryDirty: true);

            // 如果启用了十字光标，将其初始化到最后一根显示点
            if (IsCrosshairEnabled && _dataSource.Count > 0)
            {
                // After a load with crosshair enabled and data present, the crosshair sits on the
                // last point, index Count - 1. Otherwise it is hidden.
                UpdateCrosshairFromIndex(_dataSource.Count - 1, false, null, null, null);
            }
            else
            {
                SetCrosshairVisibility(false, true);
            }

            // Plugins are told the point count after loading, in the CandleCount field.
            _pluginHost.DispatchEvent(ChartEventType.DataLoaded, new DataLoadedEventArgs { CandleCount = _dataSource.Count });
        }

        /// <summary>
        /// 支持多日/历史模式的实时更新，包含去重和跨交易日时间线
        /// </summary>
        public TrendRealtimeUpdateInfo OnRealtimeUpdate(IEnumerable<TrendItem> latestItems, bool invalidateImmediately = true)
        {
            // 统一去重排序后再进入 ring buffer，保证稳定点位原地更新、新点尾部追加。
            var normalizedItems = NormalizeRealtimeItems(latestItems);
            // When nothing survives normalization, the default info is returned and no events or
            // redraws happen.
            if (normalizedItems.Count == 0)
                return default;

            bool anyChanges = false;
            bool hasNewPoints = false;
            int firstUpdatedIndex = int.MaxValue;
            foreach (var item in normalizedItems)
            {
                // Each merge reports three things: whether anything changed, whether a point was
                // appended, and which index it touched.
                var mergeResult = _dataSource.ProcessRealtimeUpdate(item);
                if (!mergeResult.HasChanges)
                    continue;

                anyChanges = true;
                hasNewPoints |= mergeResult.HasNewPoint;
                // The smallest touched index is kept, with negative values clamped to 0. For
                // example, updates at 238 and 239 report 238.
                firstUpdatedIndex = Math.Min(firstUpdatedIndex, Math.Max(0, mergeResult.UpdatedIndex));
            }

            if (!anyChanges)
                return default;

            // Special indicators are notified before any redraw, so they can recompute from the
            // merged data.
            NotifySpecialIndicatorsDataChanged();
            var effectiveUpdatedIndex = firstUpdatedIndex == int.MaxValue
                ? 0
                : firstUpdatedIndex;

            // The Y axis can stay as it is only when no point was appended and the latest point's
            // low and high fit inside the current price range. In that case geometry is not marked
            // dirty.
            GetTrendItemPriceRange(_dataSource[^1], out var latestLow, out var latestHigh);
            var canSkipYAxisUpdate = !hasNewPoints && _yPriceAxis.IsPriceWithinCurrentRange(latestLow, latestHigh);

            // 分时场景里“当前技术点”通常指最新一值点。
            var latestIndex = _dataSource.Count - 1;
            if (latestIndex >= 0)
            {
                // Plugins always receive the newest point, even when the merge only changed an
                // earlier index.
                _pluginHost.DispatchEvent(ChartEventType.CandlePushed, new CandleUpdatedEventArgs
                {
                    Candle = _dataSource.PluginCandles[latestIndex],
                    Index = latestIndex
                });
            }

            // 跟踪板块会把多个股票的实时分时批量推进，允许调用方推迟每只股票的即时重绘。
            if (invalidateImmediately)
            {
                // When the redraw is deferred, the caller must invalidate later. The returned info
                // still reports the changes.
                InvalidateAllLayers(markGeometryDirty: !canSkipYAxisUpdate);
            }

            return new TrendRealtimeUpdateInfo(true, hasNewPoints, effectiveUpdatedIndex);
        }

        private void NotifySpecialIndicatorsDataChanged()
        {
            // Main-chart special indicators are notified first, then the sub-chart plugins.
            foreach (var specialIndicator in _mainSpecialIndicators.Values)
            {
                specialIndicator.OnDataChanged();
            }

            _subChartManager.NotifySpecialPluginsDataChanged();
        }

        private List<TrendItem> NormalizeRealtimeItems(IEnumerable<TrendItem> latestItems)
        {
            // Keying by time removes duplicate timestamps, with the later item winning, and yields
            // the values in ascending time order.
            var normalizedItems = new SortedDictionary<DateTime, TrendItem>();
            // Items with a default time, a NaN price or a double.MinValue price are dropped.
            // OrderBy is stable, so among equal times the last input item ends up stored.
            var inputItems = latestItems
                .Where(item => item.Time != default && !double.IsNaN(item.Price) && item.Price != double.MinValue)
                .OrderBy(item => item.Time)
                .ToList();
            if (inputItems.Count == 0)
                return [];

            // Without a timeline, items keep their raw timestamps and no gap filling happens.
            var timeline = TryBuildTradeTimelineAxis(out var timelineAxis) ? timelineAxis : null;
            // The last loaded point seeds the comparison, so pushed items older than existing data
            // are rejected and gaps can be filled from it.
            var previousBaseItem = _dataSource.Count > 0 ? _dataSource[_dataSource.Count - 1] : null;

            foreach (var sourceItem in inputItems)
            {
                var item = sourceItem;
                if (timeline != null && timeline.Points.Count > 0)
                {
                    // An exact timeline slot is used when one matches; otherwise the time is
                    // snapped with AlignToTimeline.
                    var alignedTime = TryGetTimelineIndex(item.Time, timeline, out var alignedIndex)
                        ? timeline.Points[alignedIndex]
                        : AlignToTimeline(item.Time, timeline.Points);
                    item = item with { Time = alignedTime };

                    // 午休/集合竞价造成的跨槽推送先补齐中间空槽，避免交易时间线被压缩。
                    if (previousBaseItem != null
                        && TryGetTimelineIndex(previousBaseItem.Time, timeline, out var previousIndex)
                        && TryGetTimelineIndex(alignedTime, timeline, out var currentIndex)
                        && currentIndex > previousIndex + 1)
                    {
                        // Each skipped slot is filled with a copy of the previous point with zero
                        // volume and an unchanged cumulative volume. For example, a previous point
                        // at slot 119 and a new one at slot 121 create a flat point at slot 120.
                        for (var index = previousIndex + 1; index < currentIndex; index++)
                        {
                            var gapItem = previousBaseItem with
                            {
                                Time = timeline.Points[index],
                                Volume = 0d,
                                CumulativeVolume = previousBaseItem.CumulativeVolume,
                            };
                            // Gap points also become the new previous point, so a following item
                            // in the same batch continues from the filled slot.
                            normalizedItems[gapItem.Time] = gapItem;
                            previousBaseItem = gapItem;
                        }
                    }
                }

                // Items older than the last accepted time are skipped. An equal time is allowed,
                // so it replaces that point in place.
                if (previousBaseItem != null && item.Time < previousBaseItem.Time)
                    continue;

                normalizedItems[item.Time] = item;
                previousBaseItem = item;
            }

            return normalizedItems.Values.ToList();
        }

        // ====== 指针事件处理 ======

        protected override async void OnPointerPressed(PointerPressedEventArgs e)
        {
            // The handler is async void, so every exception is caught and logged here instead of
            // escaping to the UI loop.
            try
            {
                base.OnPointerPressed(e);
                // A splitter drag takes priority over plugins and the crosshair.
                if (TryHandlePanelSplitterPressed(e))
                {
                    return;
                }

                // The first interceptor that handles the press stops the loop, and later plugins
                // are not consulted. Interceptors that decline still get to apply their requested
                // cursor.
                foreach (var plugin in _pluginHost.Plugins)
                {
                    if (plugin is IPointerInputInterceptor interceptor && interceptor.TryHandlePressed(e))
                    {
                        ApplyPluginRequestedCursor(interceptor);
                        e.Handled = true;
                        return;
                    }

                    if (plugin is IPointerInputInterceptor headerInterceptor)
                    {
                        ApplyPluginRequestedCursor(headerInterceptor);
                    }
                }

                // Taking focus lets later key presses reach OnKeyDown.
                Focus();
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    // A double click is reported and then still goes on to record the press.
                    if (e.ClickCount == 2)
                    {
                        Business.Cbas.ReportMouseAction(
                            "分时图",
                            GalvaRia.Interface.Cbas.CbasMouseInput.DoubleClick,
                            new[] { "主图区域", "双击" });
                    }
                    // The press state and position are kept for OnPointerReleased, which decides
                    // whether the press was a click.
                    _pointerState = ChartPointerState.Pressed;
                    _pressedPoint = e.GetPosition(this);
                    e.Handled = true;
                }
                else if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed
                         && !IsHistoricalMode)
                {
                    // The watch-list state is awaited before the menu is built, so the menu
                    // reflects it.
                    _contextMenuBuilder.IsInWatchList = await CheckIsInWatchListAsync();
                    _contextMenuBuilder.CurrentTrendCoordType = _trendCoordType;
                    var menu = _contextMenuBuilder.Build();
                    // Any menu that is already open is closed before being replaced, so only one
                    // stays open.
                    _contextMenu?.Close();
                    _contextMenu = menu;
                    _contextMenu.Placement = PlacementMode.Pointer;
                    _contextMenu.Open(this);
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[TrendDrawingControl] OnPointerPressed failed: {ex}");
            }
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            // The drawing-plugin cursor is reset first, so the splitter or an interceptor can set
            // a new one for this move.
            RestoreDrawingPluginMovedCursor();
            if (TryHandlePanelSplitterMoved(e))
            {
                return;
            }

            foreach (var plugin in _pluginHost.Plugins)
            {
                if (plugin is IPointerInputInterceptor interceptor)
                {
                    var handled = interceptor.TryHandleMoved(e);
                    ApplyPluginRequestedCursor(interceptor);
                    if (handled)
                    {
                        e.Handled = true;
                        ApplyDrawingPluginMovedCursor(interceptor, e);
                        return;
                    }

                    // A hand cursor requested by an interceptor that did not handle the move is
                    // still applied, and the loop goes on.
                    if (interceptor.RequestedCursorType == StandardCursorType.Hand)
                    {
                        ApplyDrawingPluginMovedCursor(interceptor, e);
                    }
                }
            }

            // While the crosshair is enabled, it follows the pointer on each move that nothing
            // above consumed.
            if (IsCrosshairEnabled)
            {
                SetCrosshairVisibility(visible: true);
                UpdateCrosshair(e.GetPosition(this));
                RequestRefresh(ChartInvalidationKind.Interaction);
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (TryHandlePanelSplitterReleased(e))
            {
                return;
            }

            // Interceptors are asked in the same order as for the press, and the first one that
            // handles the release ends processing.
            foreach (var plugin in _pluginHost.Plugins)
            {
                if (plugin is IPointerInputInterceptor interceptor && interceptor.TryHandleReleased(e))
                {
                    ApplyPluginRequestedCursor(interceptor);
                    e.Handled = true;
                    return;
                }

                if (plugin is IPointerInputInterceptor headerInterceptor)
                {
                    ApplyPluginRequestedCursor(headerInterceptor);
                }
            }

            // Only a press recorded by OnPointerPressed goes on to the click check.
            if (!IsPointerPressed)
                return;

            _pointerState = ChartPointerState.Idle;

            var releasePoint = e.GetPosition(this);

            // The press counts as a click only when both X and Y moved no more than
            // CrosshairToggleMoveThreshold. Larger drags leave the crosshair unchanged.
            if (Math.Abs(releasePoint.X - _pressedPoint.X) <= CrosshairToggleMoveThreshold && Math.Abs(releasePoint.Y - _pressedPoint.Y) <= CrosshairToggleMoveThreshold) // 轻微移动作为点击
            {
                ToggleCrosshair(releasePoint);
                RequestRefresh(ChartInvalidationKind.Interaction);
            }

            // The release is marked handled whether or not it toggled the crosshair.
            e.Handled = true;
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // Leaving the control clears the splitter hover and logs diagnostics, but does not
            // hide the crosshair.
            HandlePanelSplitterPointerExited();
            LogCrosshairDiagnostic(
                "control-pointer-exited",
                $"source={e.Source?.GetType().Name ?? "null"}; {DescribeCrosshairDiagnosticState()}");
        }

        private bool IsPointerInCrosshairHeaderArea(Point pointerPosition)
        {
            // The main header area is checked first, then each sub-chart header area.
            if (_plotArea.MainHeaderArea.Contains(pointerPosition))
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
            // Header pointer positions move the crosshair only while it is enabled and the pointer
            // lies inside a header area.
            if (!IsCrosshairEnabled
                || !IsPointerInCrosshairHeaderArea(pointerPosition))
            {
                return;
            }

            SyncCrosshairFromHostPointer(pointerPosition);
        }

        internal void SyncCrosshairFromHostPointer(Point pointerPosition)
        {
            if (!IsCrosshairEnabled)
                return;

            UpdateCrosshair(pointerPosition);
            RequestRefresh(ChartInvalidationKind.Interaction);
        }

        internal void HideCrosshairFromHostExit()
        {
            LogCrosshairDiagnostic(
                "host-exit-hide-request",
                $"hasVisible={HasVisibleCrosshair}; {DescribeCrosshairDiagnosticState()}");
            // There is nothing to hide when no crosshair is visible.
            if (!HasVisibleCrosshair)
                return;

            // The display is suppressed rather than disabled, and hover state is cleared only when
            // a single-day index or a multi-day item is hovered.
            SetCrosshairDisplaySuppressed(suppressed: true, clearDisplayedHover: _hoveredIndex.HasValue || _multiDayHoveredItem != null);
            RequestRefresh(ChartInvalidationKind.Interaction);
        }

        private void LogCrosshairDiagnostic(string eventName, string details)
        {
            // No output unless quote debug logging is on. Callers still build the detail string
            // before calling.
            if (!LogHelper.Quote.EnableDebugLog)
            {
                return;
            }

            LogHelper.Quote.LogDebug($"[TrendChartWidget][CrosshairDiag][Control] event={eventName}; {details}");
        }

        private string DescribeCrosshairDiagnosticState()
        {
            var position = _crosshairPos;
            var plotBounds = _plotArea.MainPlotArea;
            return $"enabled={IsCrosshairEnabled}; visible={HasVisibleCrosshair}; renderable={HasRenderableCrosshair}; "
                + $"suppressed={_crosshairVM.IsDisplaySuppressed}; mode={_crosshairMode}; position=({position.X:F1},{position.Y:F1}); "
                + $"mainPlot=({plotBounds.Left:F1},{plotBounds.Top:F1},{plotBounds.Width:F1},{plotBounds.Height:F1}); "
                + $"dataCount={_dataSource.Count}; hoveredIndex={_hoveredIndex?.ToString() ?? "null"}";
        }

        private void LogCrosshairDrawGate(bool shouldDraw, string branch)
        {
            // Only changes in the draw decision are logged. The first call always logs because no
            // previous value is stored yet.
            if (_crosshairDiagnosticDrawGate.HasValue
                && _crosshairDiagnosticDrawGate.Value == shouldDraw)
            {
                return;
            }

            _crosshairDiagnosticDrawGate = shouldDraw;
            LogCrosshairDiagnostic(
                "render-gate",
                $"shouldDraw={shouldDraw}; branch={branch}; {DescribeCrosshairDiagnosticState()}");
        }

        // ====== 键盘事件处理 ======

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Ctrl+Z undoes and Ctrl+Y redoes through the drawing plugin. If that plugin is
            // missing, the key falls through to the checks below.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                if (e.Key == Key.Z || e.Key == Key.Y)
                {
                    var drawingFeature = _pluginHost.GetPlugin(ChartPluginType.DrawLine) as IDrawingFeatureUi;
                    if (drawingFeature != null)
                    {
                        if (e.Key == Key.Z) drawingFeature.Undo();
                        else drawingFeature.Redo();
                        RequestRefresh(ChartInvalidationKind.Full);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Delete and Backspace broadcast a delete request to all plugins and are always marked
            // handled.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                _pluginHost.BroadcastEvent(ChartEventType.DrawingDeleteSelected);
                RequestRefresh(ChartInvalidationKind.Full);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Escape cancels the active drawing session, leaves drawing mode and restores the
                // arrow cursor. It is handled even when no drawing plugin exists.
                var drawingFeature = _pluginHost.GetPlugin(ChartPluginType.DrawLine) as IDrawingFeatureUi;
                if (drawingFeature != null)
                {
                    drawingFeature.CancelActiveSession();
                    drawingFeature.ExitDrawingMode();
                    Cursor = ArrowCursor;
                }
                RequestRefresh(ChartInvalidationKind.Full);
                e.Handled = true;
                return;
            }

            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key == Key.P)
            {
                _pluginHost.BroadcastEvent(ChartEventType.SubmitDrawings);
                e.Handled = true;
                return;
            }

            switch (e.Key)
            {
                case Key.Left:
                    // Left and Right are marked handled only when the crosshair actually has data
                    // to move over.
                    if (MoveCrosshairBy(-1))
                    {
                        Business.Cbas.ReportKeyAction(
                            "分时图",
                            Business.CbasVirtualKey.Left,
                            new[] { "十字线移动", "左键" });
                        e.Handled = true;
                    }
                    break;
                case Key.Right:
                    if (MoveCrosshairBy(1))
                    {
                        Business.Cbas.ReportKeyAction(
                            "分时图",
                            Business.CbasVirtualKey.Right,
                            new[] { "十字线移动", "右键" });
                        e.Handled = true;
                    }
                    break;
                case Key.Up:
                    // Up and Down are passed on as requests to remove or add a day in the
                    // multi-day trend view.
                    KeyboardRemoveMultipleTrendRequested?.Invoke();
                    e.Handled = true;
                    break;
                case Key.Down:
                    KeyboardAddMultipleTrendRequested?.Invoke();
                    e.Handled = true;
                    break;
            }
        }

        private bool MoveCrosshairBy(int offset)
        {
            // The multi-day view with a timeline moves over the flattened multi-day points instead
            // of data source indices.
            if (_dataSource.IsMultipleTrendMode
                && TryGetTradeTimeline(out _, out _))
            {
                return MoveMultiDayCrosshairBy(offset);
            }

            if (_dataSource.Count == 0)
                return false;

            // With no hovered point, the move starts from the last point. For example, with Count
            // 240 and offset -1, the current index is 239 and the target is 238.
            var currentIndex = _hoveredIndex ?? (_dataSource.Count - 1);
            var targetIndex = Math.Clamp(currentIndex + offset, 0, _dataSource.Count - 1);
            // At an edge with the crosshair already there, nothing is redrawn, but true is still
            // returned. If nothing is hovered, offset +1 targets 239, which equals the current
            // index, yet the crosshair is still shown on the last point because _hoveredIndex is
            // null.
            if (targetIndex == currentIndex && _hoveredIndex == targetIndex)
                return true;

            EnableCrosshairTracking();
            SetCrosshairVisibility(visible: true);
            UpdateCrosshairFromIndex(targetIndex, false, null, null, null);
            RequestRefresh(ChartInvalidationKind.Interaction);
            return true;
        }

        private bool MoveMultiDayCrosshairBy(int offset)
        {
            // Each flat entry pairs an item (Item1) with its X offset inside the main plot
            // (Item2).
            var flat = GetOrBuildMultiDayFlat();
            if (flat.Count == 0)
                return false;

            // The current position is looked up in turn: by the hovered multi-day item's time,
            // then by the hovered index's item, then by the point nearest the crosshair X.
            var currentIndex = -1;
            if (_multiDayHoveredItem != null)
                currentIndex = flat.FindIndex(e => e.Item1.Time == _multiDayHoveredItem.Time);

            if (currentIndex < 0 && _hoveredIndex is int hi)
            {
                var anchorItem = _dataSource[hi];
                if (anchorItem != null)
                    currentIndex = flat.FindIndex(e => e.Item1.Time == anchorItem.Time);
            }

            if (currentIndex < 0)
            {
                var pointerRelativeX = _crosshairPos.X - _plotArea.MainPlotArea.Left;
                var nearest = FindNearestMultiDayEntry(pointerRelativeX);
                if (nearest != null)
                    currentIndex = flat.FindIndex(e => e.Item1.Time == nearest.Value.Item1.Time);
            }

            // With no match, the start lies just outside the list, so the first step lands on an
            // edge. Offset +1 from -1 gives 0, and offset -1 from Count gives Count - 1.
            if (currentIndex < 0)
                currentIndex = offset > 0 ? -1 : flat.Count;

            var targetIndex = Math.Clamp(currentIndex + offset, 0, flat.Count - 1);
            // Already at an edge: nothing changes, and true is returned.
            if (targetIndex == currentIndex)
                return true;

            var targetEntry = flat[targetIndex];
            _multiDayHoveredItem = targetEntry.Item1;

            EnableCrosshairTracking();
            SetCrosshairVisibility(visible: true);

            var mainArea = _plotArea.MainPlotArea;
            var targetAbsoluteX = targetEntry.Item2 + mainArea.Left;
            // The Y position comes from the target price and is clamped to the main plot, so
            // off-axis prices keep the crosshair inside it.
            var targetAbsoluteY = _yPriceAxis.PriceToY(targetEntry.Item1.Price) + mainArea.Top;
            targetAbsoluteY = Math.Clamp(targetAbsoluteY, mainArea.Top, mainArea.Bottom);
            _crosshairPos = new Point(targetAbsoluteX, targetAbsoluteY);

            // The time is set before plugin contexts are synced, so the hover context and events
            // read the new target.
            _currentCrosshairTime = targetEntry.Item1.Time;
            SyncPluginContexts();
            var hoverInfo = GetMultiDayHoverContext();
            // Listeners receive the hover context's index, which may be null. The event uses -1
            // when there is none.
            CrosshairIndexChanged?.Invoke(hoverInfo?.Item2);

            _pluginHost.DispatchEvent(ChartEventType.CrosshairMoved, new CrosshairMovedEventArgs
            {
                Position = _crosshairPos,
                HoveredCandleIndex = hoverInfo?.Item2 ?? -1,
                CurrentDateTime = targetEntry.Item1.Time,
            });

            NotifyCrosshairStateChanged();
            RequestRefresh(ChartInvalidationKind.Interaction);
            return true;
        }

        private void DrawSpecialGridLines(DrawingContext dc, Rect plotArea)
        {
            // The pre-close line is placed at _previousCloseLinePrice, not at the load's
            // denominator price.
            var specialLines = _yPriceAxis.GetSpecialGridLines(
                _theme.RiseFill,
                _theme.FallFill,
                _theme.PreClosePen.Brush ?? _theme.AxisLabelBrush,
                _previousCloseLinePrice);
            var displaySettings = ChartDisplaySettings.Instance;

            foreach (var line in specialLines)
            {
                // Each line type is skipped when its display setting is turned off.
                if ((line.LineType == SpecialGridLineType.PreClose && !displaySettings.ShowPreCloseLine)
                    || (line.LineType == SpecialGridLineType.LimitUp && !displaySettings.ShowLimitUpLine)
                    || (line.LineType == SpecialGridLineType.LimitDown && !displaySettings.ShowLimitDownLine))
                {
                    continue;
                }

                var y = _yPriceAxis.PriceToY(line.Price) + plotArea.Top;
                // 超出可见范围则跳过
                if (y < plotArea.Top - 0.5 || y > plotArea.Bottom + 0.5) continue;

                var py = Math.Clamp(ChartHelpers.fix_delta_value(y), plotArea.Top, plotArea.Bottom);

                var pen = _theme.PreClosePen;

                // The pre-close line uses BasePreClosePen. Limit lines are dashed (4 on, 3 off,
                // width 1) in the line's brush, falling back to the rise or fall fill. Any other
                // line type is not drawn.
                if (line.LineType == SpecialGridLineType.PreClose)
                {
                    pen = _theme.BasePreClosePen;
                }
                else if (line.LineType == SpecialGridLineType.LimitUp)
                {
                    pen = new Pen(line.Brush ?? _theme.RiseFill, 1, new DashStyle(new double[] { 4, 3 }, 0), PenLineCap.Flat, PenLineJoin.Miter, 10);
                }
                else if (line.LineType == SpecialGridLineType.LimitDown)
                {
                    pen = new Pen(line.Brush ?? _theme.FallFill, 1, new DashStyle(new double[] { 4, 3 }, 0), PenLineCap.Flat, PenLineJoin.Miter, 10);
                }
                else
                {
                    continue;
                }

                dc.DrawLine(pen, new Point(plotArea.Left, py), new Point(plotArea.Right, py));
            }
        }
    }
}
