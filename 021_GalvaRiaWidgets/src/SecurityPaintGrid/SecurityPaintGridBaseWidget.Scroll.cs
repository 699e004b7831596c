/*
 * Drives scrolling for the security grid. It keeps the internal scroll bars' range, viewport and
 * visibility in step with the row total and content width, turns scroll positions into a row
 * window (OrderBegin and RowCount) and a horizontal offset, and batches repaints through a
 * render-frame scheduler on the UI thread. While a scroll is in progress, rows can be previewed
 * straight from the cached security list. A timer-throttled loop meanwhile requests quote
 * snapshots for the visible slice, keeps at most one request in flight, and re-arms itself when
 * more scrolling arrives during a request. The selection members keep the primary selected
 * security and its index consistent across scroll previews, keyboard scrolling, local list updates
 * and watch-list row reordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Model;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public partial class SecurityPaintGridBaseWidget
    {
        /// <summary>
        /// Fills the displayed order for the current window from a cached list, so a scroll frame
        /// can be drawn before server data arrives. It returns true only when at least one row was
        /// copied. When row data is keyed by index, preview mode is switched off and the cache is
        /// not used.
        /// </summary>
        private bool TryPrepareScrollPreviewFromCache()
        {
            if (_dataProvider.RowDataByIndex != null)
            {
                _dataProvider.IsScrollPreviewMode = false;
                return false;
            }

            // A non-empty full cached list wins; otherwise LocalSecurities is used.
            // ResolveScrollPreviewSelectionSourceList checks these two in the opposite order.
            List<Security>? cachedSource = _cachedFullSecurityList != null && _cachedFullSecurityList.Count > 0
                ? _cachedFullSecurityList
                : LocalSecurities;
            if (cachedSource == null || cachedSource.Count == 0)
            {
                return false;
            }

            bool cachedSourceUsed = ReferenceEquals(cachedSource, _cachedFullSecurityList)
                || (LocalSecurities != null && ReferenceEquals(cachedSource, LocalSecurities));
            // A column sort on a field that is not sorted locally and is not a code field would
            // make the cached order differ from the server order. The preview is refused in that
            // case unless the chosen source is reference-identical to one of the two known lists.
            if (ColumnSortable && _dataProvider.SortField.FieldID != 0
                && !_dataProvider.LocalSortFields.Contains(_dataProvider.SortField)
                && !_dataProvider.SortField.Equals(QuoteFields.full_code)
                && !_dataProvider.SortField.Equals(QuoteFields.original_code)
                && !cachedSourceUsed)
            {
                return false;
            }

            int orderBegin = _dataProvider.OrderBegin;
            int visibleRowCount = _dataProvider.RowCount;
            if (visibleRowCount <= 0)
            {
                return false;
            }

            // Copies the rows from OrderBegin up to the visible row count, cut short at the end of
            // the list. For example, 100 cached rows with OrderBegin 95 and 20 visible rows copy
            // 5. With OrderBegin 100 or more the result is 0 and no preview is made.
            int copyCount = Math.Max(0, Math.Min(cachedSource.Count - orderBegin, visibleRowCount));
            if (copyCount <= 0)
            {
                return false;
            }

            bool isNightBlock = GridBlock.isNightBlock();
            SetDisplayedDataOrderAndAliases(cachedSource, orderBegin, copyCount, isNightBlock);

            // The identity cache is warmed from the new displayed order only outside the night
            // block.
            if (!isNightBlock)
            {
                _dataProvider.WarmPreviewIdentityCache(_dataProvider.DisplayedDataOrder);
            }

            return true;
        }

        /// <summary>
        /// Asks for a repaint of the scrolled data. Calls from other threads are re-posted to the
        /// UI thread at Render priority, so the scheduler is only touched on the UI thread.
        /// </summary>
        private void QueueScrollDataRepaint()
        {
            if (_isDisposing)
            {
                return;
            }

            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(QueueScrollDataRepaint, DispatcherPriority.Render);
                return;
            }

            // An animation frame is requested only when the scheduler's QueueRepaint returns true.
            if (_scrollRenderFrameScheduler.QueueRepaint())
            {
                RequestScrollAnimationFrame();
            }
        }

        /// <summary>
        /// Clears the scheduler's pending repaint before redrawing, so the queued frame does not
        /// draw the same settled data a second time.
        /// </summary>
        private void ReplotSettledScrollData()
        {
            _scrollRenderFrameScheduler.ConsumePendingRepaint();
            ReplotDataOnly();
        }

        /// <summary>
        /// When an override returns false, TryBuildActiveScrollSnapshotSecurities always fails, so
        /// no active-scroll snapshot is requested.
        /// </summary>
        protected virtual bool SupportsActiveScrollSnapshotFromCachedOrder => true;

        /// <summary>
        /// Marks a snapshot as wanted and arms the throttle timer. If a timer is already armed or a
        /// request is in flight, only the pending flag is set. ExecuteActiveScrollSnapshotRequest
        /// or CompleteActiveScrollSnapshotRequest picks that flag up later, which merges a burst of
        /// scroll events into one request per interval.
        /// </summary>
        private void ScheduleActiveScrollSnapshotRequest()
        {
            if (_isDisposing)
            {
                return;
            }

            _activeScrollSnapshotPending = true;
            if (_activeScrollSnapshotScheduled || _activeScrollSnapshotRequestInFlight)
            {
                return;
            }

            _activeScrollSnapshotScheduled = true;
            // The delay is worked out from the tick of the last request and the configured
            // interval, then floored at 1 ms before it becomes the timer interval.
            int delay = ScrollSnapshotRequestScheduler.CalculateDelayMilliseconds(
                _lastActiveScrollSnapshotTick,
                Environment.TickCount64,
                ActiveScrollSnapshotIntervalMilliseconds);
            _activeScrollSnapshotTimer.Stop();
            _activeScrollSnapshotTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, delay));
            _activeScrollSnapshotTimer.Start();
        }

        /// <summary>
        /// The timer is stopped first so each schedule fires only once;
        /// ScheduleActiveScrollSnapshotRequest restarts it when needed.
        /// </summary>
        private void ActiveScrollSnapshotTimer_Tick(object? sender, EventArgs e)
        {
            _activeScrollSnapshotTimer.Stop();
            ExecuteActiveScrollSnapshotRequest();
        }

        /// <summary>
        /// Runs one throttled snapshot. It clears the scheduled flag and takes the pending flag,
        /// then records the request time before building the visible list. If the list cannot be
        /// built, the pending work is dropped and no request goes in flight.
        /// </summary>
        private void ExecuteActiveScrollSnapshotRequest()
        {
            _activeScrollSnapshotScheduled = false;
            if (!_activeScrollSnapshotPending || _isDisposing)
            {
                return;
            }

            _activeScrollSnapshotPending = false;
            _lastActiveScrollSnapshotTick = Environment.TickCount64;
            if (!TryBuildActiveScrollSnapshotSecurities(out List<Security> visibleSecurities))
            {
                return;
            }

            // During a horizontal-only gesture the rows do not change. If the fields already shown
            // equal RequestFields and no column retry is outstanding, nothing new would be
            // fetched, so the request is skipped.
            if (_isHorizontalOnlyScrollGesture && !_displayedColumnsNeedRetry)
            {
                List<QuoteField> displayedFields = _displayedSnapshotFields;
                if (displayedFields != null && displayedFields.SequenceEqual(RequestFields))
                {
                    return;
                }
            }

            // The in-flight flag is set before the task starts. New schedule calls then only mark
            // pending work until CompleteActiveScrollSnapshotRequest clears it. Only a
            // horizontal-only gesture passes the reply coverage.
            _activeScrollSnapshotRequestInFlight = true;
            _activeScrollSnapshotTask = RequestActiveScrollSnapshotAsync(
                visibleSecurities,
                _isHorizontalOnlyScrollGesture ? (ActiveScrollSnapshotCoverage?)_activeScrollReplyCoverage : null);
        }

        /// <summary>
        /// Drops any pending or armed snapshot. A request already in flight is left running; its
        /// completion finds nothing pending and does not reschedule.
        /// </summary>
        private void CancelActiveScrollSnapshotSchedule()
        {
            _activeScrollSnapshotPending = false;
            _activeScrollSnapshotScheduled = false;
            _activeScrollSnapshotTimer.Stop();
        }

        /// <summary>
        /// Returns the slice of the cached order for the current window. It fails, with an empty
        /// list, when disposing, when the subclass opts out, when the grid uses local quote
        /// snapshots, when row data is keyed by index, or when a non-code column sort is active. A
        /// sort is still allowed in the night block when a full cached list exists.
        /// </summary>
        private bool TryBuildActiveScrollSnapshotSecurities(out List<Security> visibleSecurities)
        {
            visibleSecurities = new List<Security>();
            if (_isDisposing
                || !SupportsActiveScrollSnapshotFromCachedOrder
                || (CurrentSecurityGridConfig?.UseLocalQuoteSnapshot ?? false)
                || _dataProvider.RowDataByIndex != null
                || (ColumnSortable && _dataProvider.SortField.FieldID != 0
                    && !_dataProvider.SortField.Equals(QuoteFields.full_code)
                    && !_dataProvider.SortField.Equals(QuoteFields.original_code)
                    && !(GridBlock.isNightBlock() && _cachedFullSecurityList != null)))
            {
                return false;
            }

            List<Security>? cachedSource = _cachedFullSecurityList != null && _cachedFullSecurityList.Count > 0
                ? _cachedFullSecurityList
                : _localSecurities;
            // Takes the larger of the provider's RowCount and the displayed count, so the slice
            // covers every row currently shown.
            int visibleRowCount = Math.Max(_dataProvider.RowCount, DisplayedSecurities?.Count ?? 0);
            int orderBegin = _dataProvider.OrderBegin;
            if (cachedSource == null || visibleRowCount <= 0 || orderBegin < 0 || orderBegin >= cachedSource.Count)
            {
                return false;
            }

            // For example, 50 cached rows, OrderBegin 40 and 20 visible rows give GetRange(40,
            // 10). An OrderBegin outside the list was already rejected above, so GetRange stays
            // within bounds.
            int copyCount = Math.Min(visibleRowCount, cachedSource.Count - orderBegin);
            visibleSecurities = cachedSource.GetRange(orderBegin, copyCount);
            return true;
        }

        /// <summary>
        /// Sends a quote request for the visible slice in the Active scroll-snapshot phase, without
        /// forcing realtime data, extra data or a subscription rebuild.
        /// </summary>
        private async Task RequestActiveScrollSnapshotAsync(List<Security> visibleSecurities, ActiveScrollSnapshotCoverage? columnCoverage)
        {
            try
            {
                await RequestDisplayedDataCoreAsync(
                    visibleSecurities,
                    RequestFields,
                    forceRealtimeRequest: false,
                    requestOtherData: false,
                    rebuildSubscription: false,
                    scrollSnapshotPhase: ScrollSnapshotPhase.Active,
                    columnCoverage: columnCoverage).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so the finally block always releases the
                // in-flight flag.
                APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintGridBaseWidget.RequestActiveScrollSnapshotAsync", "");
            }
            finally
            {
                // Completion touches flags and may restart the UI timer, so it runs on the UI
                // thread. It is called directly when already there and awaited through the
                // dispatcher otherwise.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    CompleteActiveScrollSnapshotRequest();
                }
                else
                {
                    await Dispatcher.UIThread.InvokeAsync(CompleteActiveScrollSnapshotRequest);
                }
            }
        }

        /// <summary>
        /// Ends the in-flight request. If scrolling marked new work during the request, another
        /// throttled request is scheduled.
        /// </summary>
        private void CompleteActiveScrollSnapshotRequest()
        {
            _activeScrollSnapshotRequestInFlight = false;
            if (_activeScrollSnapshotPending && !_isDisposing)
            {
                ScheduleActiveScrollSnapshotRequest();
            }
        }

        /// <summary>
        /// Registered as the tunnelling pointer-released handler in InitVerticalScrollBar; it takes
        /// no action.
        /// </summary>
        private void VerticalScrollBar_PreviewMouseUp(object? sender, PointerEventArgs e)
        {
        }

        /// <summary>
        /// Puts scrolling back to the top with no gesture, preview, coverage or scheduled work left
        /// over.
        /// </summary>
        private void ResetScrollViewState()
        {
            _scrollSettleAction.Cancel();
            CancelActiveScrollSnapshotSchedule();
            _scrollRenderFrameScheduler.ResetPendingWork();
            _isScrollGestureActive = false;
            _isHorizontalOnlyScrollGesture = false;
            _activeScrollSnapshotCoverage.Reset();
            _activeScrollReplyCoverage.Reset();
            _dataProvider.OrderBegin = 0;
            _dataProvider.IsScrollPreviewMode = false;
            try
            {
                // The suppress flag is raised around the assignment and cleared in finally even if
                // the setter throws. This lets the value-changed path tell a reset apart from a
                // user scroll.
                _suppressVerticalScrollValueChanged = true;
                _verticalScrollBar.Value = 0;
            }
            finally
            {
                _suppressVerticalScrollValueChanged = false;
            }
        }

        /// <summary>
        /// Handlers are wired only when the vertical bar is configured visible; otherwise the bar
        /// is just hidden.
        /// </summary>
        private void InitVerticalScrollBar()
        {
            if (VerticalScrollbarIsVisible)
            {
                _verticalScrollBar.Orientation = Orientation.Vertical;
                // Tunnel routing delivers the press to the scroll bar before its inner parts, such
                // as the thumb and buttons, handle it.
                _verticalScrollBar.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>((_, _) => VerticalScrollBar_PreviewMouseDown()), RoutingStrategies.Tunnel);
                _verticalScrollBar.ValueChanged += VerticalScrollBar_ValueChanged;
                _verticalScrollBar.AddHandler(InputElement.PointerReleasedEvent, new EventHandler<PointerReleasedEventArgs>(VerticalScrollBar_PreviewMouseUp), RoutingStrategies.Tunnel);
            }
            else
            {
                _verticalScrollBar.IsVisible = false;
            }
        }

        private void UpdateVerticalScrollBarMargin()
        {
            // The bar starts below the header row unless the header is hidden.
            double margin = _gridHeaderIsHide ? 0 : _gridHeaderHeight;
            _verticalScrollBar.Margin = new Avalonia.Thickness(0, margin, 0, 0);
        }

        private void InitHorizontalScrollBar()
        {
            _horizontalScrollBar.Orientation = Orientation.Horizontal;
            _horizontalScrollBar.SizeChanged += HorizontalScrollBar_SizeChanged;
            _horizontalScrollBar.ValueChanged += HorizontalScrollBar_ValueChanged;
        }

        /// <summary>
        /// Sizes of zero or less are ignored. SmallChange equals the viewport, so one small step
        /// moves a full viewport. On the vertical bar this size also sets the row step count.
        /// </summary>
        private void SetScrollBarViewPortSize(int size, bool isHorizontal = false)
        {
            if (size <= 0)
                return;

            if (isHorizontal)
            {
                _horizontalScrollBar.ViewportSize = size;
                _horizontalScrollBar.SmallChange = size;

            }
            else
            {
                _verticalScrollBar.ViewportSize = size;
                _verticalScrollBar.SmallChange = size;

                ApplyConfiguredScrollStepCount(size);
            }
        }

        /// <summary>
        /// Sets the scroll range for either bar. The work runs through an InvokeAsync call that is
        /// not awaited, so the range is applied on the UI thread after this method returns.
        /// </summary>
        public void SetScrollbarMaxValue(int max, bool isHorizontalBar = false)
        {
            // 컨트롤이 로드되지 않았으면 처리하지 않음
            if (Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (isHorizontalBar)
                {
                    // When the horizontal bar is configured hidden, listeners still get the
                    // content width and viewport width so they can scroll by other means.
                    if (!HorizontalScrollbarIsVisible)
                    {
                        HideInternalHorizontalScrollBar();
                        HorizontalContentSizeChanged?.Invoke(max, GetHorizontalViewportWidth());
                        return;
                    }

                    SetScrollBarViewPortSize((int)GetHorizontalViewportWidth(), true);
                    // The range is the content width minus the viewport. For example, 1200 wide
                    // content in an 800 viewport gives Maximum 400 and the bar is shown; 700 wide
                    // content gives 0 and the bar is hidden.
                    double againMax = max - GetHorizontalViewportWidth();
                    if (againMax > 0)
                    {
                        _horizontalScrollBar.Maximum = againMax;
                        SetScrollBarVisibility(true, true);
                    }
                    else
                    {
                        _horizontalScrollBar.Maximum = 0;
                        SetScrollBarVisibility(false, true);
                    }

                    HorizontalContentSizeChanged?.Invoke(max, GetHorizontalViewportWidth());
                }
                else
                {
                    // For the vertical bar, max is a row count, not a pixel size.
                    _dataProvider.TotalCount = max;

                    // AutoHeight 모드에서는 항상 동적으로 RowCount 조정
                    if (IsAutoHeightMode)
                    {
                        _dataProvider.OrderBegin = 0;
                        // Auto-height mode shows every row from the top, so the window is the
                        // whole list.
                        _dataProvider.RowCount = max;
                    }

                    if (HorizontalScrollbarIsVisible)
                    {
                        SetScrollBarViewPortSize((int)GetHorizontalViewportWidth(), true);
                    }

                    // A row-count change can change the panel's total width, so the horizontal
                    // range is recomputed as well. This call dispatches its own UI work.
                    SetScrollbarMaxValue(_dataGridPanel.TotalWidth, true);

                    // 만약 수직 스크롤바가 보여지지 않아야 한다면: 숨긴 다음 리턴
                    if (!VerticalScrollbarIsVisible)
                    {
                        HideInternalVerticalScrollBar();
                        SetDrawingArea();

                        // AutoHeight 모드에서는 전체 행을 보여줘야 함
                        if (IsAutoHeightMode)
                        {
                            InvalidateMeasure(); // 크기 재조정

                            // DisplayedSecurities는 RequestFields(컬럼) 기준이라 AllDisplayedData 기준으로 판단해야 한다
                            if (_dataProvider.AllDisplayedData.Count > 0)
                            {
                                ReplotDataGrid();
                            }
                        }
                        return;
                    }

                    SetDrawingArea();


                    int rowCount = _dataProvider.RowCount;

                    // When every row fits, the list is pinned to the top and the bar is hidden
                    // with a zero range.
                    if (max <= rowCount)
                    {
                        _dataProvider.OrderBegin = 0;
                        SetScrollBarVisibility(false, false);
                        _verticalScrollBar.Value = 0;
                        _verticalScrollBar.Maximum = 0;
                    }
                    else
                    {
                        // The bar's value is the first visible row. For example, 250 rows with 20
                        // visible give Maximum 230.
                        _verticalScrollBar.Maximum = Math.Max(0d, max - rowCount);
                        SetScrollBarVisibility(true, false);
                    }

                    // AutoHeight 모드에서는 스크롤바 상태 변경 후 크기 재조정
                    if (IsAutoHeightMode)
                    {
                        InvalidateMeasure(); // 크기 재조정 강제

                        // DisplayedSecurities는 RequestFields(컬럼) 기준이라 AllDisplayedData 기준으로 판단해야 한다
                        if (_dataProvider.AllDisplayedData.Count > 0)
                        {
                            ReplotDataGrid();
                        }
                    }
                }
            }
            );
        }

        /// <summary>
        /// A RowCount of 0 counts as 1. For example, 100 rows with RowCount 0 give 99, and 100 rows
        /// with RowCount 20 give 80.
        /// </summary>
        public int MaxFirstRowIndex => Math.Max(0, _dataProvider.TotalCount - Math.Max(1, _dataProvider.RowCount));

        /// <summary>
        /// The scroll bar value is truncated toward zero to give the first row.
        /// </summary>
        public int FirstRowIndex => (int)_verticalScrollBar.Value;

        public void ScrollToFirstRow(int index)
        {
            SetScrollbarValue(index, false);
        }

        /// <summary>
        /// Horizontal values are clamped and skipped when both the rendered offset and the bar
        /// value already match. Vertical values are clamped to the same range as MaxFirstRowIndex.
        /// The vertical assignment is not wrapped in the suppress flag, so it goes through the
        /// normal value-changed path.
        /// </summary>
        public void SetScrollbarValue(int value, bool isHorizontalBar = false)
        {
            if (isHorizontalBar)
            {
                value = ClampHorizontalOffset(value);
                if ((int)_dataProvider.HorizontalOffset == value && Math.Abs(_horizontalScrollBar.Value - value) < 0.1)
                {
                    return;
                }
                ApplyHorizontalOffsetForRendering(value);
                SyncInternalHorizontalScrollValue(value);
            }
            else
            {
                // 실제 스와이핑 가능한 행 수 계산
                int maxScrollableIndex = Math.Max(0, _dataProvider.TotalCount - Math.Max(1, _dataProvider.RowCount));
                
                // value를 0과 maxScrollableIndex 사이로 제한
                value = Math.Min(value, maxScrollableIndex);
                value = Math.Max(value, 0);
                
                _verticalScrollBar.Value = value;
            }
        }
        public void SetHorizontalOffset(int value)
        {
            SetHorizontalOffset(value, true);
        }

        /// <summary>
        /// Skips the call when the clamped value equals the current offset; the bar value is not
        /// compared here. Data is requested again only when asked for and once the control is
        /// loaded.
        /// </summary>
        private void SetHorizontalOffset(int value, bool requestData)
        {
            value = ClampHorizontalOffset(value);
            if ((int)_dataProvider.HorizontalOffset == value)
            {
                return;
            }

            ApplyHorizontalOffsetForRendering(value);
            SyncInternalHorizontalScrollValue(value);

            if (requestData && IsLoaded)
            {
                RequestDisplayedDataAsync(DisplayedSecurities, RequestFields, false, true, true, false);
            }
        }

        /// <summary>
        /// Stores the offset and marks the request list for recalculation before queueing the
        /// repaint, so the next frame draws and requests with the new columns.
        /// </summary>
        private void ApplyHorizontalOffsetForRendering(int value)
        {
            _dataProvider.HorizontalOffset = value;
            _isNeedCalcRequestList = true;
            QueueScrollDataRepaint();
        }

        /// <summary>
        /// Clamps to the range 0 through HorizontalScrollMaximum; a negative maximum gives 0.
        /// </summary>
        private int ClampHorizontalOffset(int value)
        {
            return Math.Max(0, Math.Min(value, HorizontalScrollMaximum));
        }

        /// <summary>
        /// Records only whether the content overflows, combined with the configured visibility.
        /// UpdateScrollBarVisibility then decides what is actually shown.
        /// </summary>
        private void SetScrollBarVisibility(bool isShow, bool isHorizontal)
        {
            if (isHorizontal)
            {
                _horizontalScrollBarHasScrollableContent = isShow && HorizontalScrollbarIsVisible;
            }
            else
            {
                _verticalScrollBarHasScrollableContent = isShow && VerticalScrollbarIsVisible;
            }

            UpdateScrollBarVisibility();
        }

        /// <summary>
        /// A bar is shown only while the pointer is over the scroll host or a bar is pressed, and
        /// only if its content overflows. Bars configured hidden are fully reset instead.
        /// </summary>
        private void UpdateScrollBarVisibility()
        {
            bool shouldDisplay = _isPointerOverScrollHost || _isScrollBarPointerPressed;

            if (HorizontalScrollbarIsVisible)
            {
                _horizontalScrollBar.IsVisible = _horizontalScrollBarHasScrollableContent && shouldDisplay;
            }
            else
            {
                HideInternalHorizontalScrollBar();
            }

            if (VerticalScrollbarIsVisible)
            {
                _verticalScrollBar.IsVisible = _verticalScrollBarHasScrollableContent && shouldDisplay;
            }
            else
            {
                HideInternalVerticalScrollBar();
            }
        }

        /// <summary>
        /// Moves the bar to match an offset set in code, under the suppress flag, so the bar's own
        /// value-changed handling is not started again.
        /// </summary>
        private void SyncInternalHorizontalScrollValue(int value)
        {
            if (!HorizontalScrollbarIsVisible)
            {
                HideInternalHorizontalScrollBar();
                return;
            }

            try
            {
                _suppressHorizontalScrollValueChanged = true;
                _horizontalScrollBar.Value = value;
            }
            finally
            {
                _suppressHorizontalScrollValueChanged = false;
            }
        }

        private void HideInternalHorizontalScrollBarIfNeeded()
        {
            if (!HorizontalScrollbarIsVisible)
            {
                HideInternalHorizontalScrollBar();
            }
        }

        /// <summary>
        /// Clears the overflow flag and zeroes value, range, viewport and step under the suppress
        /// flag, so a later show begins from an empty range.
        /// </summary>
        private void HideInternalHorizontalScrollBar()
        {
            _horizontalScrollBarHasScrollableContent = false;
            try
            {
                _suppressHorizontalScrollValueChanged = true;
                _horizontalScrollBar.IsVisible = false;
                _horizontalScrollBar.Value = 0;
                _horizontalScrollBar.Maximum = 0;
                _horizontalScrollBar.ViewportSize = 0;
                _horizontalScrollBar.SmallChange = 0;
                _horizontalScrollBar.InvalidateVisual();
            }
            finally
            {
                _suppressHorizontalScrollValueChanged = false;
            }
        }

        private void HideInternalVerticalScrollBar()
        {
            _verticalScrollBarHasScrollableContent = false;
            try
            {
                _suppressVerticalScrollValueChanged = true;
                _verticalScrollBar.IsVisible = false;
                _verticalScrollBar.Value = 0;
                _verticalScrollBar.Maximum = 0;
                _verticalScrollBar.ViewportSize = 0;
                _verticalScrollBar.SmallChange = 0;
                _verticalScrollBar.InvalidateVisual();
            }
            finally
            {
                _suppressVerticalScrollValueChanged = false;
            }
        }

        /// <summary>
        /// In OnePage scroll mode a step moves one viewport of rows; otherwise, or when the size is
        /// 0, it moves 3 rows. For example, a 25-row viewport gives a step of 25 in OnePage mode
        /// and 3 otherwise.
        /// </summary>
        private void ApplyConfiguredScrollStepCount(int viewportStepSize)
        {
            bool gridsUseViewportPaging = ChartDisplaySettings.Instance.QuoteGridScrollMode == QuoteGridScrollMode.OnePage;
            _dataProvider.StepCount = gridsUseViewportPaging && viewportStepSize > 0 ? viewportStepSize : 3;
        }

        private int GetViewportStepSize()
        {
            // The viewport is rounded to whole rows and never negative.
            return Math.Max(0, (int)Math.Round(_verticalScrollBar.ViewportSize));
        }
        #region ISecurityGridSelectionInterface 구현

        /// <summary>
        /// 선택 된 종목 설정
        /// <para>index값이 음수인 경우 내부에서 알아서 계산함</para>
        /// </summary>
        public void SetSelectedSecurity(Security security, int index = -1)
        {
            // Selections made through this overload are tagged as page-internal.
            SetSelectedSecurity(security, index, SecuritySelectionSource.PageInternalSelection);
        }

        /// <summary>
        /// A valid security with index -1 is looked up in DisplayedSecurities. Any other index is
        /// used as given. If the security is bad, is not displayed, or the index stays negative,
        /// the security is only remembered as the pending first selection; no row is highlighted
        /// and _selectedIndex is left unchanged.
        /// </summary>
        public void SetSelectedSecurity(Security security, int index, SecuritySelectionSource selectionSource)
        {
            if (!Security.IsNullOrBad(security))
            {
                if (index == -1 && DisplayedSecurities != null && DisplayedSecurities.Count > 0)
                {
                    index = DisplayedSecurities.IndexOf(security);
                }

                // index값이 들어온 경우 없을 수 있으니 방어 코드
                if (index >= 0)
                {
                    TraceOptionTSelection($"SetSelectedSecurity security={security} index={index} displayed={DisplayedSecurities?.Count ?? 0}");
                    SetSelectedRowIndexWithSource(index, needReplot: true, selectionSource);
                    _selectedIndex = index;
                    return;
                }
            }
            TraceOptionTSelection($"SetSelectedSecurity fallback security={security} index={index}");
            _selectedFirstSecurity = security;
        }

        /// <summary>
        /// 현재 선택을 명시적으로 해제 (빈영역 클릭, 기본종목 초기화 등)
        /// </summary>
        public void ClearSelection()
        {
            // The trace is written only when something was actually selected.
            if (_dataProvider.SelectedRowIndexes.Count > 0 || _dataProvider.SelectedSecurities.Count > 0)
            {
                TraceOptionTSelection($"ClearSelection beforeSelected={_selectedFirstSecurity} selectedIndex={_selectedIndex} " +
                                      $"rowIndexes={_dataProvider.SelectedRowIndexes.Count} securities={_dataProvider.SelectedSecurities.Count}");
            }
            // The reset stores BadSecurity and index 0; RestoreSelectionAfterLocalReorder uses -1
            // instead.
            _selectedFirstSecurity = Security.BadSecurity;
            _selectedIndex = 0;
            _dataGridPanel.ClearSelectedColor();
        }
        protected void SyncSelectionState(IReadOnlyList<int> rowIndexes, IReadOnlyList<Security> selectedSecurities, bool needReplot)
        {
            _dataGridPanel.SyncSelectionState(rowIndexes, selectedSecurities, needReplot);
        }
        /// <summary>
        /// The handler is async void, so every failure is caught and logged here. Nothing is sent
        /// unless the current list is a mutable stock watch list, the sort field equals
        /// QuoteFields.zero and the security is valid.
        /// </summary>
        private async void OnRowReorderRequested(Security security, int sourceIndex, int targetIndex)
        {
            try
            {
                var watchListService = _watchListService;
                WatchListType watchListType = CurrentSecurityGridConfig?.CurrentWatchListType ?? WatchListType.None;
                if (watchListService == null || !CanReorderCurrentWatchList(watchListType) || !_dataProvider.SortField.Equals(QuoteFields.zero) || Security.IsNullOrBad(security))
                {
                    return;
                }

                var result = await watchListService.MoveToIndexAsync(security, watchListType, targetIndex).ConfigureAwait(true);
                if (!result.IsSuccess)
                {
                    LogHelper.Quote.LogWarn($"[{GetType().Name}] Row reorder failed: security={security}, source={sourceIndex}, target={targetIndex}, status={result.Status}, message={result.ErrorMessage}");
                    return;
                }

                // The local order is replaced only when the service reports changes and returns a
                // non-empty list; a success with no changes leaves the grid as it is.
                if (result.HasChanges && result.Securities.Count > 0)
                {
                    OutUpdateLocalSecurityOrder(result.Securities.ToList());
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "[" + GetType().Name + "] Row reorder failed: " + ex, "");
            }
        }


        /// <summary>
        /// Uses the same watch-list and sort-field conditions as OnRowReorderRequested, so row
        /// reordering is enabled only when that handler would send the move.
        /// </summary>
        private void UpdateRowReorderCapability()
        {
            WatchListType watchListType = CurrentSecurityGridConfig?.CurrentWatchListType ?? WatchListType.None;
            _dataProvider.RowReorderEnabled = CanReorderCurrentWatchList(watchListType)
                && _dataProvider.SortField.Equals(QuoteFields.zero);
        }

        private bool CanReorderCurrentWatchList(WatchListType watchListType)
        {
            return _watchListService != null
                && watchListType == WatchListType.StockWatchList
                && _watchListService.CanMutate(watchListType);
        }
        /// <summary>
        /// Keeps the selection valid after a new list is applied locally. A still-present selection
        /// is kept. An empty list clears everything. Otherwise the old index is clamped into the
        /// new list: with no prior security only the index is kept; with one, the security at that
        /// index becomes the new selection.
        /// </summary>
        private void PreserveSelectionForLocalApply(List<Security> securities)
        {
            if (!Security.IsNullOrBad(_selectedFirstSecurity) && securities.Contains(_selectedFirstSecurity))
            {
                return;
            }

            if (securities.Count <= 0)
            {
                _selectedFirstSecurity = Security.BadSecurity;
                _selectedIndex = 0;
                _dataGridPanel.ClearSelectedColor();
                return;
            }

            bool hasExistingSelection = !Security.IsNullOrBad(_selectedFirstSecurity);
            // For example, a stored index 7 in a 5-item list becomes 4, and -2 becomes 0.
            int selectedIndex = Math.Min(Math.Max(_selectedIndex, 0), securities.Count - 1);

            if (!hasExistingSelection)
            {
                _selectedIndex = selectedIndex;
                return;
            }

            var restoredSecurity = securities[selectedIndex];
            _selectedFirstSecurity = restoredSecurity;
            _selectedIndex = selectedIndex;
            // Selecting the replacement is tagged RestoreSelection.
            CheckCastSecurity(restoredSecurity, SecuritySelectionSource.RestoreSelection);
        }
        /// <summary>
        /// Keeps only the selected securities that still exist after a reorder. Each one gets a
        /// highlight row only if it is in the displayed order. _selectedIndex is set to the first
        /// survivor's position in the reordered list, not its visible row.
        /// </summary>
        private void RestoreSelectionAfterLocalReorder(IReadOnlyList<Security> reorderedSecurities)
        {
            if (_dataGridPanel == null || _dataProvider.SelectedSecurities == null || _dataProvider.SelectedSecurities.Count == 0)
            {
                return;
            }

            List<Security> survivingSecurities = new();
            List<int> survivingIndexes = new();

            foreach (var security in _dataProvider.SelectedSecurities)
            {
                if (Security.IsNullOrBad(security))
                {
                    continue;
                }

                int newIndex = FindSecurityIndex(reorderedSecurities, security);
                if (newIndex < 0)
                {
                    continue;
                }

                survivingSecurities.Add(security);
                int visibleIndex = FindSecurityIndex(_dataProvider.DisplayedDataOrder, security);
                if (visibleIndex >= 0)
                {
                    survivingIndexes.Add(visibleIndex);
                }
            }

            // When no selection survives, the primary selection is cleared with index -1 and the
            // panel is given empty selection lists.
            if (survivingSecurities.Count == 0)
            {
                _selectedFirstSecurity = Security.BadSecurity;
                _selectedIndex = -1;
                _dataGridPanel.SyncSelectionState(new List<int>(), new List<Security>(), true);
                return;
            }

            _selectedFirstSecurity = survivingSecurities[0];
            _selectedIndex = FindSecurityIndex(reorderedSecurities, _selectedFirstSecurity);
            _dataGridPanel.SyncSelectionState(survivingIndexes, survivingSecurities, true);
        }

        /// <summary>
        /// The base implementation only maps the selection onto the preview window, without
        /// replotting, and returns false.
        /// </summary>
        protected virtual bool TryHandleScrollPreviewFrame(int orderBegin)
        {
            SyncSelectionForScrollPreview(orderBegin, needReplot: false);
            return false;
        }

        /// <summary>
        /// Maps the selected securities onto the rows of a preview window that starts at
        /// orderBegin. A pending keyboard selection for the same window takes priority. Securities
        /// outside the window stay selected but get no row.
        /// </summary>
        protected void SyncSelectionForScrollPreview(int orderBegin, bool needReplot)
        {
            if (_dataGridPanel == null)
            {
                return;
            }

            if (TryApplyPendingKeyboardScrollSelection(orderBegin, needReplot))
            {
                return;
            }

            var selectedSecurities = _dataProvider.SelectedSecurities.Where(security => !Security.IsNullOrBad(security)).ToList();
            if (selectedSecurities.Count == 0)
            {
                // With no valid selected security, stale row highlights are cleared, and only if
                // any exist.
                if (_dataProvider.SelectedRowIndexes.Count > 0)
                {
                    _dataGridPanel.SyncSelectionState(Array.Empty<int>(), Array.Empty<Security>(), needReplot);
                }
                return;
            }

            IReadOnlyList<Security>? cachedSource = ResolveScrollPreviewSelectionSourceList();
            if (cachedSource == null || cachedSource.Count == 0)
            {
                // Without a source list no rows can be placed, but the selected securities are
                // kept.
                _dataGridPanel.SyncSelectionState(Array.Empty<int>(), selectedSecurities, needReplot);
                return;
            }

            int visibleRowCount = Math.Max(0, _dataProvider.RowCount);

            var rowIndexes = new List<int>();
            foreach (var security in selectedSecurities)
            {
                int absoluteIndex = FindSecurityIndex(cachedSource, security);
                if (absoluteIndex < 0)
                {
                    continue;
                }

                // For example, absolute index 130 with orderBegin 120 and 20 visible rows gives
                // row 10. Index 150 gives 30, which is past the window, so no row is added and the
                // primary index becomes -1.
                int previewRelativeIndex = absoluteIndex - orderBegin;
                if (security.Equals(selectedSecurities[0]))
                {
                    _selectedFirstSecurity = security;
                    _selectedIndex = previewRelativeIndex >= 0 && previewRelativeIndex < visibleRowCount
                        ? previewRelativeIndex
                        : -1;
                }

                if (previewRelativeIndex >= 0 && previewRelativeIndex < visibleRowCount)
                {
                    rowIndexes.Add(previewRelativeIndex);
                }
            }

            _dataGridPanel.SyncSelectionState(rowIndexes, selectedSecurities, needReplot);
        }

        /// <summary>
        /// Applies a keyboard-driven selection only on the frame whose OrderBegin matches the one
        /// recorded for it. The pending state is cleared before it is applied, so it takes effect
        /// once.
        /// </summary>
        private bool TryApplyPendingKeyboardScrollSelection(int orderBegin, bool needReplot)
        {
            if (_pendingKeyboardScrollOrderBegin != orderBegin
                || Security.IsNullOrBad(_pendingKeyboardScrollSelection)
                || _pendingKeyboardScrollVisibleIndex < 0)
            {
                return false;
            }

            var pendingSecurity = _pendingKeyboardScrollSelection;
            int visibleIndex = _pendingKeyboardScrollVisibleIndex;
            ClearPendingKeyboardScrollSelection();

            _selectedFirstSecurity = pendingSecurity;
            _selectedIndex = visibleIndex;
            _dataGridPanel.SyncSelectionState(new[] { visibleIndex }, new[] { pendingSecurity }, needReplot);
            return true;
        }

        private void ClearPendingKeyboardScrollSelection()
        {
            // -1 marks that no keyboard scroll selection is pending.
            _pendingKeyboardScrollSelection = null;
            _pendingKeyboardScrollOrderBegin = -1;
            _pendingKeyboardScrollVisibleIndex = -1;
        }

        private IReadOnlyList<Security>? ResolveScrollPreviewSelectionSourceList()
        {
            if (LocalSecurities != null && LocalSecurities.Count > 0)
            {
                return LocalSecurities;
            }
            if (_cachedFullSecurityList != null && _cachedFullSecurityList.Count > 0)
            {
                return _cachedFullSecurityList;
            }

            return null;
        }

        /// <summary>
        /// Linear search using Equals that returns the first match, or -1 for a null list or a bad
        /// target.
        /// </summary>
        private static int FindSecurityIndex(IReadOnlyList<Security>? securities, Security? target)
        {
            if (securities == null || Security.IsNullOrBad(target))
                return -1;

            for (int i = 0; i < securities.Count; i++)
            {
                if (securities[i].Equals(target))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// 선택된 종목이 화면에 있을 경우 하이라이트 색상 개체 설정
        /// </summary>
        private bool CheckSelectedSecurity()
        {
            //Unity 데이터(종목 목록)갱신으로 인해 기존 선택 종목이 제거되었는지 검사
            // 제거되지 않았다면 해당 종목의 데이터 인덱스 값 조회 및 셋팅
            if (!Security.IsNullOrBad(_selectedFirstSecurity) && DisplayedSecurities != null && DisplayedSecurities.Contains(_selectedFirstSecurity))
            {
                //올바른 선택종목
                //데이터의 인덱스 값 가져오기
                int down = DisplayedSecurities.IndexOf(_selectedFirstSecurity);

                //해당 인덱스 값 설정 및 true리턴
                if (down >= 0)
                {
                    // Unlike SetSelectedSecurity, _selectedIndex is not updated here; only the row
                    // highlight is restored.
                    TraceOptionTSelection($"CheckSelectedSecurity restore security={_selectedFirstSecurity} index={down}");
                    SetSelectedRowIndexWithSource(down, true, SecuritySelectionSource.RestoreSelection);
                    return true;
                }
            }

            // Returns false when there is no valid selection or it is no longer displayed; the
            // stored selection is left untouched.
            return false;
        }

        #endregion
    }
}
