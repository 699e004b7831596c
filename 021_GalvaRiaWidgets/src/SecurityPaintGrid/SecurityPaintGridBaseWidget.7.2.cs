/*
 * Handles the scrolling and selection side of the security grid widget. Scrollbar range and
 * visibility come from the total row count and the content width, and offsets are clamped before
 * they are written to `_dataProvider`. The visible slice of securities can be cut from a locally
 * held order, so a scroll snapshot can be requested before server data arrives. Selection is kept
 * consistent as rows scroll, get reordered or are refiltered, using the shared fields
 * `_selectedFirstSecurity`, `_selectedIndex` and the pending keyboard-scroll fields. A keyboard
 * scroll first stores a pending target; the next preview frame or displayed-data pass for the same
 * `OrderBegin` consumes that target exactly once.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Theme;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.CompositeControl.BusinessObjects;
using GalvaRia.CompositeControl.Customizations;
using GalvaRia.CompositeControl.Headers;
using GalvaRia.CompositeControl.Settings.Global;
using GalvaRia.Http.RestfulApi.Datasource.Quotation;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Widget;
using GalvaRia.Interface.DataProvider.Quote;
using GalvaRia.Widgets.Utils;
using GalvaRia.Util.Constants;
using Avalonia.Media.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using GalvaRia.UI;
using GalvaRia.CompositeControl.Settings.Chart;
using ComparisonResult = GalvaRia.Http.RestfulApi.Datasource.Quotation.ComparisonResult;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver, ISecurityGridSelectionInterface,
        ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig
    {
        #region Fields
        /// <summary>
        /// Cuts the rows for the current viewport out of the local or cached security order,
        /// without waiting for server data. It returns false while disposing, when snapshots are
        /// unsupported, when the provider holds `RowDataByIndex`, or when sorting is by a field
        /// that the local order does not follow. Example: 100 ordered securities, `OrderBegin` 95
        /// and `RowCount` 10 give `countToCopy` = min(10, 5) = 5, which copies items 95 to 99.
        /// </summary>
        private bool TryBuildActiveScrollSnapshotSecurities(out List<Security> visibleSecurities)
        {
            // The out list is set before any early return, so a caller that gets false still
            // receives an empty list, never null.
            visibleSecurities = new List<Security>();

            if (_isDisposing
                || !SupportsActiveScrollSnapshotFromCachedOrder
                || _dataProvider.RowDataByIndex != null)
            {
                return false;
            }

            // Only the unsorted state (`FieldID` 0) and the two code fields keep the server order
            // in step with the local list. Any other sort field makes the local slice wrong, so no
            // snapshot is built.
            if (ColumnSortable
                && _dataProvider.SortField.FieldID != 0
                && !_dataProvider.SortField.Equals(QuoteFields.full_code)
                && !_dataProvider.SortField.Equals(QuoteFields.original_code))
            {
                return false;
            }

            // A non-empty local list wins. Otherwise the cached full list is used, which may be
            // null and is checked below.
            List<Security> orderedSecurities = _localSecurities.Count > 0
                ? _localSecurities
                : _cachedFullSecurityList;
            // The larger of the provider row count and the displayed count is taken, so the
            // snapshot also covers rows already shown when `RowCount` is smaller.
            int rowCount = Math.Max(_dataProvider.RowCount, DisplayedSecurities?.Count ?? 0);
            int offset = _dataProvider.OrderBegin;

            // `offset >= Count` is rejected here because `GetRange` would throw for a start index
            // past the end.
            if (orderedSecurities == null || rowCount <= 0 || offset < 0 || offset >= orderedSecurities.Count)
            {
                return false;
            }

            int countToCopy = Math.Min(rowCount, orderedSecurities.Count - offset);
            // `GetRange` returns a new shallow list, so later edits to the ordered list do not
            // change the returned slice.
            visibleSecurities = orderedSecurities.GetRange(offset, countToCopy);
            return true;
        }

        /// <summary>
        /// Sends the snapshot request through the shared core request with the Active snapshot
        /// phase. Any exception is logged and swallowed. The finally block always runs completion,
        /// so the in-flight flag can never stay stuck at true.
        /// </summary>
        private async Task RequestActiveScrollSnapshotAsync(List<Security> visibleSecurities)
        {
            try
            {
                await RequestDisplayedDataCoreAsync(
                    visibleSecurities,
                    RequestFields,
                    false,
                    false,
                    false,
                    ScrollSnapshotPhase.Active);
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, $"{nameof(SecurityPaintGridBaseWidget)}.{nameof(RequestActiveScrollSnapshotAsync)}", "");
            }
            finally
            {
                // Completion reads and writes flags that the UI thread uses, so when the await
                // resumed on another thread the work is marshalled back first.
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
        /// Clears the in-flight flag, then reschedules if another snapshot was asked for while this
        /// one ran. This turns any burst of requests made during a fetch into one follow-up
        /// request, and none is made while the widget is disposing.
        /// </summary>
        private void CompleteActiveScrollSnapshotRequest()
        {
            _activeScrollSnapshotRequestInFlight = false;

            if (_activeScrollSnapshotPending && !_isDisposing)
            {
                ScheduleActiveScrollSnapshotRequest();
            }
        }

        private void VerticalScrollBar_PreviewMouseUp(object sender, PointerEventArgs e)
        {
        }

        /// <summary>
        /// Returns scrolling to its initial state: it cancels the pending settle action and the
        /// snapshot schedule, ends the gesture and clears snapshot coverage. The provider may not
        /// exist yet, so its `OrderBegin` is reset to row 0 only when it is present.
        /// </summary>
        private void ResetScrollViewState()
        {
            _scrollSettleAction.Cancel();
            CancelActiveScrollSnapshotSchedule();
            _isScrollGestureActive = false;
            _activeScrollSnapshotCoverage.Reset();

            if (_dataProvider != null)
            {
                _dataProvider.OrderBegin = 0;
            }
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Handlers are attached only when the vertical scrollbar is configured visible. Otherwise
        /// the bar is just hidden, and its `ValueChanged` never reaches
        /// `VerticalScrollBar_ValueChanged`.
        /// </summary>
        private void InitVerticalScrollBar()
        {
            if (VerticalScrollbarIsVisible)
            {
                _verticalScrollBar.Orientation = Orientation.Vertical;
                // Both handlers are attached in the tunnelling phase, so they run before the
                // scrollbar's own pointer handling.
                _verticalScrollBar.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>((_, _) => VerticalScrollBar_PreviewMouseDown()), RoutingStrategies.Tunnel);
                // Unlike the two pointer handlers, value changes use an ordinary event
                // subscription.
                _verticalScrollBar.ValueChanged += VerticalScrollBar_ValueChanged;
                _verticalScrollBar.AddHandler(InputElement.PointerReleasedEvent, new EventHandler<PointerReleasedEventArgs>(VerticalScrollBar_PreviewMouseUp), RoutingStrategies.Tunnel);
            }
            else
            {
                _verticalScrollBar.IsVisible = false;
            }
        }

        /// <summary>
        /// Pushes the scrollbar down by the header height so it starts below the header row. It
        /// uses 0 when the header is hidden.
        /// </summary>
        private void UpdateVerticalScrollBarMargin()
        {
            double headerHeight = _gridHeaderIsHide ? 0 : _gridHeaderHeight;
            _verticalScrollBar.Margin = new Thickness(0, headerHeight, 0, 0);
        }

        private void InitHorizontalScrollBar()
        {
            _horizontalScrollBar.Orientation = Orientation.Horizontal;
            _horizontalScrollBar.SizeChanged += HorizontalScrollBar_SizeChanged;
            _horizontalScrollBar.ValueChanged += HorizontalScrollBar_ValueChanged;
        }

        /// <summary>
        /// A non-positive size is ignored so that a collapsed layout cannot zero out the bar.
        /// `SmallChange` equals the viewport, so one small step moves a whole view. The vertical
        /// case also recomputes the mouse-wheel step.
        /// </summary>
        private void SetScrollBarViewPortSize(int size, bool isHorizontal)
        {
            if (size <= 0) return;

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
        /// `max` is the content width in the horizontal case and the total row count in the
        /// vertical case. The work is queued to the UI thread and is not awaited, so the caller
        /// returns before any scrollbar value changes.
        /// </summary>
        public void SetScrollbarMaxValue(int max, bool isHorizontalBar)
        {
            //父控件没有加载出来的时候不要设置进度条 Max值
            if (this.Bounds.Width <= 0 || this.Bounds.Height <= 0)
            {
                return;

            }

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (isHorizontalBar)
                {
                    if (!HorizontalScrollbarIsVisible)
                    {
                        HideInternalHorizontalScrollBar();
                        HorizontalContentSizeChanged?.Invoke(max, GetHorizontalViewportWidth());
                        return;
                    }

                    SetScrollBarViewPortSize((int)GetHorizontalViewportWidth(), true);
                    // The horizontal maximum is the content width minus the viewport. Example:
                    // width 1200 with viewport 800 gives `Maximum` 400 and shows the bar; width
                    // 700 gives -100, so `Maximum` becomes 0 and the bar is hidden.
                    var maximum = max - GetHorizontalViewportWidth();
                    if (maximum > 0)
                    {
                        _horizontalScrollBar.Maximum = maximum;
                        SetScrollBarVisibility(true, true);
                    }
                    else
                    {
                        _horizontalScrollBar.Maximum = 0;
                        SetScrollBarVisibility(false, true);
                    }

                    // Listeners receive the content and viewport widths in every horizontal case,
                    // including when the internal bar is disabled.
                    HorizontalContentSizeChanged?.Invoke(max, GetHorizontalViewportWidth());
                    return;
                }

                // In the vertical case `max` is the total row count and is stored as the provider
                // total.
                _dataProvider.TotalCount = max;
                // Auto-height mode shows every row from the top, so the visible row count becomes
                // the total.
                if (IsAutoHeightMode)
                {
                    _dataProvider.OrderBegin = 0;
                    _dataProvider.RowCount = max;
                }

                if (HorizontalScrollbarIsVisible)
                {
                    SetScrollBarViewPortSize((int)GetHorizontalViewportWidth(), true);
                }

                // The horizontal range is recomputed from the panel's total width in the same
                // pass. That call runs the size check again and queues its own UI-thread work.
                SetScrollbarMaxValue(_dataGridPanel.TotalWidth, true);

                if (!VerticalScrollbarIsVisible)
                {
                    // A disabled vertical bar still updates the drawing area. In auto-height mode
                    // it also remeasures, and it replots only when data is already present.
                    HideInternalVerticalScrollBar();

                    SetDrawingArea();
                    if (IsAutoHeightMode)
                    {
                        InvalidateMeasure();

                        if (_dataProvider.AllDisplayedData.Count > 0)
                        {
                            ReplotDataGrid();
                        }
                    }
                    return;
                }

                SetDrawingArea();

                // `rowCount` is the number of visible rows. Example: total 50 with 20 rows gives
                // `Maximum` 30, so value 30 shows rows 30 to 49. A total of 15 fits within 20
                // rows, so the view snaps to the top and the bar is hidden.
                var rowCount = _dataProvider.RowCount;

                if (max <= rowCount)
                {
                    _dataProvider.OrderBegin = 0;
                    SetScrollBarVisibility(false, false);
                    _verticalScrollBar.Value = 0;
                    _verticalScrollBar.Maximum = 0;
                }
                else
                {
                    _verticalScrollBar.Maximum = Math.Max(0, max - rowCount);
                    SetScrollBarVisibility(true, false);
                }

                // In auto-height mode the widget height depends on the row count, so layout is
                // invalidated. It replots only if there is data to draw.
                if (IsAutoHeightMode)
                {
                    InvalidateMeasure();

                    if (_dataProvider.AllDisplayedData.Count > 0)
                    {
                        ReplotDataGrid();
                    }
                }
            });
        }

        /// <summary>
        /// A horizontal value is clamped and skipped when both the provider offset and the bar
        /// already match. The bar comparison allows a 0.1 tolerance because the bar stores a
        /// double. A vertical value only moves the bar, which raises its `ValueChanged` when the
        /// value differs.
        /// </summary>
        public void SetScrollbarValue(int value, bool isHorizontalBar)
        {
            if (isHorizontalBar)
            {
                value = ClampHorizontalOffset(value);
                if ((int)_dataProvider.HorizontalOffset == value
                    && Math.Abs(_horizontalScrollBar.Value - value) < 0.1)
                {
                    return;
                }

                ApplyHorizontalOffsetForRendering(value);
                SyncInternalHorizontalScrollValue(value);
                return;
            }

            // The vertical top row is clamped to [0, TotalCount - max(1, RowCount)]. Example:
            // total 50 with 20 rows allows at most 30, so 45 becomes 30. Total 10 with 20 rows
            // gives -10, which is raised to 0.
            var localMax = _dataProvider.TotalCount - Math.Max(1, _dataProvider.RowCount);
            if (localMax < 0)
            {
                localMax = 0;
            }
            value = Math.Min(value, localMax);
            value = Math.Max(value, 0);

            _verticalScrollBar.Value = value;
        }

        public void SetHorizontalOffset(int value)
        {
            SetHorizontalOffset(value, true);
        }

        /// <summary>
        /// After a real offset change, with `requestData` set and the control loaded, data for the
        /// displayed securities is requested again. The returned task is discarded and not awaited.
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

            if (requestData && this.IsLoaded)
            {
                _ = RequestDisplayedDataAsync(DisplayedSecurities, RequestFields, false);
            }
        }

        /// <summary>
        /// Moves the provider's horizontal offset, marks the request list for recalculation and
        /// queues a repaint. It does not touch the scrollbar.
        /// </summary>
        private void ApplyHorizontalOffsetForRendering(int value)
        {
            _dataProvider.HorizontalOffset = value;
            _isNeedCalcRequestList = true;
            QueueScrollDataRepaint();
        }

        /// <summary>
        /// Clamps to [0, HorizontalScrollMaximum]. Example: with a maximum of 400, -5 becomes 0 and
        /// 500 becomes 400.
        /// </summary>
        private int ClampHorizontalOffset(int value)
        {
            return Math.Max(0, Math.Min(value, HorizontalScrollMaximum));
        }

        /// <summary>
        /// Records only whether there is content to scroll; the bar actually shows through
        /// `UpdateScrollBarVisibility`. When the configuration disables a bar, its flag is forced
        /// to false.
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
        /// A bar shows only while it has scrollable content and the pointer is over the host or a
        /// bar is pressed. A bar disabled by configuration is fully reset instead.
        /// </summary>
        private void UpdateScrollBarVisibility()
        {
            var isActive = _isPointerOverScrollHost || _isScrollBarPointerPressed;

            if (HorizontalScrollbarIsVisible)
            {
                _horizontalScrollBar.IsVisible = _horizontalScrollBarHasScrollableContent && isActive;
            }
            else
            {
                HideInternalHorizontalScrollBar();
            }

            if (VerticalScrollbarIsVisible)
            {
                _verticalScrollBar.IsVisible = _verticalScrollBarHasScrollableContent && isActive;
            }
            else
            {
                HideInternalVerticalScrollBar();
            }
        }

        /// <summary>
        /// The suppress flag is raised only around the value assignment, and the finally clears it
        /// even if setting `Value` throws. A disabled bar is reset instead of moved.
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
        /// Resets the bar to an empty range and clears its content flag. A later
        /// `UpdateScrollBarVisibility` therefore keeps it hidden until
        /// `SetScrollBarVisibility(true, true)` sets the flag again. The suppress flag covers every
        /// property change here.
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
        /// In rows-scroll mode one wheel step moves a whole viewport of rows; in every other case
        /// it moves a fixed 3. Example: a viewport of 18 rows gives 18 in rows-scroll mode and 3 in
        /// any other mode, and a viewport of 0 always falls back to 3.
        /// </summary>
        private void ApplyConfiguredScrollStepCount(int viewportStepSize)
        {
            bool rowsScrollMode =
                ChartDisplaySettings.Instance.QuoteGridScrollMode == QuoteGridScrollMode.RowsScroll;

            // 和原版一致：鼠标滚轮滚动固定行数
            _dataProvider.StepCount =
                rowsScrollMode && viewportStepSize > 0 ? viewportStepSize : 3;
        }

        /// <summary>
        /// Rounds the double viewport to whole rows and floors the result at 0. Example: 17.6
        /// becomes 18.
        /// </summary>
        private int GetViewportStepSize()
        {
            // ViewportSize is the current visible row count used by the scrollbar.
            return Math.Max(0, (int)Math.Round(_verticalScrollBar.ViewportSize));
        }

        #endregion Private Method

        #region Public Method

        /// <summary>
        /// An index of -1 means the index is looked up in the displayed list.
        /// </summary>
        public void SetSelectedSecurity(Security security, int index = -1)
        {
            SetSelectedSecurity(security, index, SecuritySelectionSource.Internal);
        }

        /// <summary>
        /// A valid security with index -1 is looked up in the displayed list. When it is found, the
        /// panel row is selected before `_selectedIndex` is updated. When it is absent, or when the
        /// security is null or bad, it is only remembered in `_selectedFirstSecurity` so that
        /// `CheckSelectedSecurity` can restore it once it is displayed.
        /// </summary>
        public void SetSelectedSecurity(Security security, int index, SecuritySelectionSource selectionSource)
        {
            if (!Security.IsNullOrBad(security))
            {
                if (index == -1 && null != DisplayedSecurities && DisplayedSecurities.Count > 0)
                {
                    index = DisplayedSecurities.IndexOf(security);
                }

                if (index >= 0)
                {
                    TraceOptionTSelection($"SetSelectedSecurity security={security} index={index} displayed={DisplayedSecurities?.Count ?? 0}");
                    SetSelectedRowIndexWithSource(index, true, selectionSource);
                    _selectedIndex = index;
                    return;
                }
            }

            TraceOptionTSelection($"SetSelectedSecurity fallback security={security} index={index}");
            _selectedFirstSecurity = security;
        }


        /// <summary>
        /// A trace is written only when something was selected. The remembered security becomes
        /// `BadSecurity`, the index goes to 0, and the panel highlight is cleared.
        /// </summary>
        public void ClearSelection()
        {
            if (_dataProvider.SelectedRowIndexes.Count > 0 || _dataProvider.SelectedSecurities.Count > 0)
            {
                TraceOptionTSelection(
                    $"ClearSelection beforeSelected={_selectedFirstSecurity} selectedIndex={_selectedIndex} " +
                    $"rowIndexes={_dataProvider.SelectedRowIndexes.Count} securities={_dataProvider.SelectedSecurities.Count}");
            }

            _selectedFirstSecurity = Security.BadSecurity;
            _selectedIndex = 0;
            _dataGridPanel.ClearSelectedColor();
        }

        protected void SyncSelectionState(IReadOnlyList<int> rowIndexes, IReadOnlyList<Security> selectedSecurities, bool needReplot)
        {
            _dataGridPanel.SyncSelectionState(rowIndexes, selectedSecurities, needReplot);
        }

        /// <summary>
        /// Exceptions must not escape an async void method, so the whole body is wrapped. A reorder
        /// is sent only for a reorderable list, while the grid is unsorted and the security is
        /// valid. `ConfigureAwait(true)` resumes on the captured context before the local order is
        /// updated. `sourceIndex` is used only in the log message.
        /// </summary>
        private async void OnRowReorderRequested(Security security, int sourceIndex, int targetIndex)
        {
            try
            {
                var watchListService = _watchListService;
                var watchListType = CurrentSecurityGridConfig?.CurrentWatchListType ?? default(WatchListType);
                if (watchListService == null ||
                    !CanReorderCurrentWatchList(watchListType) ||
                    !_dataProvider.SortField.Equals(QuoteFields.zero) ||
                    Security.IsNullOrBad(security))
                {
                    return;
                }

                var result = await watchListService.MoveToIndexAsync(security, watchListType, targetIndex).ConfigureAwait(true);
                if (!result.IsSuccess)
                {
                    LogHelper.Quote.LogWarn($"[{GetType().Name}] Row reorder failed: security={security}, source={sourceIndex}, target={targetIndex}, status={result.Status}, message={result.ErrorMessage}");
                    return;
                }

                if (result.HasChanges && result.Securities.Count > 0)
                {
                    OutUpdateLocalSecurityOrder(result.Securities.ToList());
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, $"[{GetType().Name}] Row reorder failed: {ex}", "");
            }
        }

        /// <summary>
        /// Applies the same list-type and unsorted-grid checks as `OnRowReorderRequested`. Dragging
        /// is therefore offered only where the reorder handler would act on it.
        /// </summary>
        private void UpdateRowReorderCapability()
        {
            var watchListType = CurrentSecurityGridConfig?.CurrentWatchListType ?? default(WatchListType);
            _dataProvider.RowReorderEnabled =
                CanReorderCurrentWatchList(watchListType) &&
                _dataProvider.SortField.Equals(QuoteFields.zero);
        }

        /// <summary>
        /// Only the Self and AllStocks list types are eligible, and the service must also allow
        /// mutation of that type.
        /// </summary>
        private bool CanReorderCurrentWatchList(WatchListType watchListType)
        {
            return _watchListService != null &&
                   (watchListType == WatchListType.Self || watchListType == WatchListType.AllStocks) &&
                   _watchListService.CanMutate(watchListType);
        }

        /// <summary>
        /// Keeps the selection valid after a new local list is applied. A security still present
        /// leaves everything unchanged, and an empty list clears the selection. With no prior
        /// selection only the index is clamped. Otherwise the security at the clamped old index
        /// becomes selected and is cast. Example: index 7 with 5 new items selects item 4.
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

            bool hadSelection = !Security.IsNullOrBad(_selectedFirstSecurity);
            int fallbackIndex = Math.Min(Math.Max(_selectedIndex, 0), securities.Count - 1);
            if (!hadSelection)
            {
                _selectedIndex = fallbackIndex;
                return;
            }

            var fallback = securities[fallbackIndex];
            _selectedFirstSecurity = fallback;
            _selectedIndex = fallbackIndex;
            CheckCastSecurity(fallback, SecuritySelectionSource.Internal);
        }

        /// <summary>
        /// Keeps only the selected securities that still exist after the reorder. Row numbers come
        /// from `DisplayedDataOrder`, so a selected security outside the visible rows stays
        /// selected without a row. If none survive, the selection is cleared and the index becomes
        /// -1.
        /// </summary>
        private void RestoreSelectionAfterLocalReorder(IReadOnlyList<Security> reorderedSecurities)
        {
            if (_dataGridPanel == null || _dataProvider.SelectedSecurities == null || _dataProvider.SelectedSecurities.Count == 0)
            {
                return;
            }

            var selectedSecurities = new List<Security>();
            var rowIndexes = new List<int>();
            foreach (var security in _dataProvider.SelectedSecurities)
            {
                if (Security.IsNullOrBad(security) || FindSecurityIndex(reorderedSecurities, security) < 0)
                {
                    continue;
                }

                selectedSecurities.Add(security);
                var rowIndex = FindSecurityIndex(_dataProvider.DisplayedDataOrder, security);
                if (rowIndex >= 0)
                {
                    rowIndexes.Add(rowIndex);
                }
            }

            if (selectedSecurities.Count == 0)
            {
                _selectedFirstSecurity = Security.BadSecurity;
                _selectedIndex = -1;
                _dataGridPanel.SyncSelectionState(new List<int>(), new List<Security>(), true);
                return;
            }

            _selectedFirstSecurity = selectedSecurities[0];
            // This index is the position in the full reordered list, not the visible row.
            _selectedIndex = FindSecurityIndex(reorderedSecurities, _selectedFirstSecurity);
            _dataGridPanel.SyncSelectionState(rowIndexes, selectedSecurities, true);
        }

        /// <summary>
        /// In the base class this hook only syncs the selection without a replot and reports the
        /// frame as not handled.
        /// </summary>
        protected virtual bool TryHandleScrollPreviewFrame(int orderBegin)
        {
            SyncSelectionForScrollPreview(orderBegin, false);
            return false;
        }

        /// <summary>
        /// Maps the selected securities to visible rows for the given top row, and a matching
        /// pending keyboard selection takes precedence. Example: a security at absolute position 42
        /// with `orderBegin` 30 and 20 rows lands on row 12. With `orderBegin` 45 it would be -3,
        /// so it gets no row.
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

            var selectedSecurities = _dataProvider.SelectedSecurities
                .Where(security => !Security.IsNullOrBad(security))
                .ToList();

            if (selectedSecurities.Count == 0)
            {
                if (_dataProvider.SelectedRowIndexes.Count > 0)
                {
                    _dataGridPanel.SyncSelectionState(Array.Empty<int>(), Array.Empty<Security>(), needReplot);
                }

                return;
            }

            var scrollSourceList = ResolveScrollPreviewSelectionSourceList();
            if (scrollSourceList == null || scrollSourceList.Count == 0)
            {
                // Without a source list the selected securities are kept but no row is
                // highlighted.
                _dataGridPanel.SyncSelectionState(Array.Empty<int>(), selectedSecurities, needReplot);
                return;
            }

            int visibleRowCount = Math.Max(0, _dataProvider.RowCount);
            var rowIndexes = new List<int>();
            foreach (var security in selectedSecurities)
            {
                var absoluteIndex = FindSecurityIndex(scrollSourceList, security);
                if (absoluteIndex < 0)
                {
                    continue;
                }

                var visibleRowIndex = absoluteIndex - orderBegin;
                // Only the first selected security updates `_selectedFirstSecurity` and
                // `_selectedIndex`. The index is set to -1 when that security is scrolled out of
                // view.
                if (security.Equals(selectedSecurities[0]))
                {
                    _selectedFirstSecurity = security;
                    _selectedIndex = visibleRowIndex >= 0 && visibleRowIndex < visibleRowCount
                        ? visibleRowIndex
                        : -1;
                }

                if (visibleRowIndex >= 0 && visibleRowIndex < visibleRowCount)
                {
                    rowIndexes.Add(visibleRowIndex);
                }
            }

            _dataGridPanel.SyncSelectionState(rowIndexes, selectedSecurities, needReplot);
        }

        /// <summary>
        /// The pending selection applies only to the `orderBegin` it was prepared for. It is
        /// cleared before use, so it takes effect once.
        /// </summary>
        private bool TryApplyPendingKeyboardScrollSelection(int orderBegin, bool needReplot)
        {
            if (_pendingKeyboardScrollOrderBegin != orderBegin
                || Security.IsNullOrBad(_pendingKeyboardScrollSelection)
                || _pendingKeyboardScrollVisibleIndex < 0)
            {
                return false;
            }

            var targetSecurity = _pendingKeyboardScrollSelection;
            var visibleIndex = _pendingKeyboardScrollVisibleIndex;
            ClearPendingKeyboardScrollSelection();

            _selectedFirstSecurity = targetSecurity;
            _selectedIndex = visibleIndex;
            _dataGridPanel.SyncSelectionState(
                new[] { visibleIndex },
                new[] { targetSecurity },
                needReplot);

            return true;
        }

        private void ClearPendingKeyboardScrollSelection()
        {
            _pendingKeyboardScrollSelection = null;
            _pendingKeyboardScrollOrderBegin = -1;
            _pendingKeyboardScrollVisibleIndex = -1;
        }

        /// <summary>
        /// Looks in the local list first, then the cached full list, and returns null when both are
        /// empty. The snapshot builder uses the same order.
        /// </summary>
        private IReadOnlyList<Security> ResolveScrollPreviewSelectionSourceList()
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
        /// Does a linear search using `Equals`. It returns -1 for a null list, a null or bad
        /// target, or no match.
        /// </summary>
        private static int FindSecurityIndex(IReadOnlyList<Security> securities, Security target)
        {
            if (securities == null || Security.IsNullOrBad(target))
            {
                return -1;
            }

            for (int i = 0; i < securities.Count; i++)
            {
                if (securities[i].Equals(target))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// 检查是否存在选中的证券,有则重新选中
        /// </summary>
        private bool CheckSelectedSecurity()
        {
            // A restore marks the selection with the `FilterRestore` source. The method reports
            // false when there is nothing to restore.
            if (!Security.IsNullOrBad(_selectedFirstSecurity) && DisplayedSecurities != null && DisplayedSecurities.Contains(_selectedFirstSecurity))
            {
                int i = DisplayedSecurities.IndexOf(_selectedFirstSecurity);
                if (i >= 0)
                {
                    TraceOptionTSelection($"CheckSelectedSecurity restore security={_selectedFirstSecurity} index={i}");
                    SetSelectedRowIndexWithSource(i, true, SecuritySelectionSource.FilterRestore);
                    return true;
                }

                return false;
            }

            return false;
        }

        private void SetSelectedRowIndexWithSource(int rowIndex, bool needReplot, SecuritySelectionSource selectionSource)
        {
            _dataGridPanel.SetSelectedRowIndex(rowIndex, needReplot, selectionSource);
        }

        /// <summary>
        /// For a keyboard scroll, the security at the target row is resolved from the local order
        /// before data arrives. It is stored as pending for the preview frame and published at
        /// once. If it cannot be resolved, the pending entry is dropped and the selection is reset
        /// while the row index is kept.
        /// </summary>
        private void PrepareKeyboardScrollSelection(int targetOrderBegin, int targetVisibleRowIndex)
        {
            var visibleIndex = Math.Max(0, targetVisibleRowIndex);
            var targetSecurity = ResolveKeyboardScrollTargetSecurity(targetOrderBegin, visibleIndex);

            if (Security.IsNullOrBad(targetSecurity))
            {
                ClearPendingKeyboardScrollSelection();
                _selectedFirstSecurity = Security.BadSecurity;
                _selectedIndex = visibleIndex;
                return;
            }

            _pendingKeyboardScrollSelection = targetSecurity;
            _pendingKeyboardScrollOrderBegin = targetOrderBegin;
            _pendingKeyboardScrollVisibleIndex = visibleIndex;
            _selectedFirstSecurity = targetSecurity;
            _selectedIndex = visibleIndex;
            PublishKeyboardScrollSelection(targetSecurity, visibleIndex);
        }

        /// <summary>
        /// The selection must wait for data when a local list exists but the grid is sorted by a
        /// field outside `LocalSortFields`. In that case the local order does not predict which
        /// security will land on the target row.
        /// </summary>
        private bool RequiresDeferredKeyboardScrollSelection()
        {
            return LocalSecurities != null
                   && LocalSecurities.Count > 0
                   && ColumnSortable
                   && _dataProvider.SortField.FieldID != 0
                   && !_dataProvider.LocalSortFields.Contains(_dataProvider.SortField);
        }

        /// <summary>
        /// Stores only the target position and leaves the security null.
        /// `TryResolveDeferredKeyboardScrollSelection` later selects whatever security arrives at
        /// that row.
        /// </summary>
        private void PrepareDeferredKeyboardScrollSelection(int targetOrderBegin, int targetVisibleRowIndex)
        {
            _pendingKeyboardScrollSelection = null;
            _pendingKeyboardScrollOrderBegin = targetOrderBegin;
            _pendingKeyboardScrollVisibleIndex = Math.Max(0, targetVisibleRowIndex);
        }

        /// <summary>
        /// Acts only on a deferred entry, meaning one with no security, for the current
        /// `OrderBegin` and only once data exists. The entry is cleared before the range check, so
        /// an out-of-range row simply drops it.
        /// </summary>
        private bool TryResolveDeferredKeyboardScrollSelection(List<Security> displayedSecurities)
        {
            if (!Security.IsNullOrBad(_pendingKeyboardScrollSelection)
                || _pendingKeyboardScrollOrderBegin < 0
                || _pendingKeyboardScrollVisibleIndex < 0
                || _pendingKeyboardScrollOrderBegin != _dataProvider.OrderBegin
                || displayedSecurities == null
                || displayedSecurities.Count == 0)
            {
                return false;
            }

            var visibleIndex = _pendingKeyboardScrollVisibleIndex;
            ClearPendingKeyboardScrollSelection();

            if (visibleIndex >= displayedSecurities.Count || Security.IsNullOrBad(displayedSecurities[visibleIndex]))
            {
                return false;
            }

            SetSelectedRowIndexWithSource(visibleIndex, true, SecuritySelectionSource.Internal);
            return true;
        }

        /// <summary>
        /// Updates the panel without a replot, raises `SecuritySelectionChanged` with the Internal
        /// source, then casts the security, in that order.
        /// </summary>
        private void PublishKeyboardScrollSelection(Security targetSecurity, int targetVisibleRowIndex)
        {
            if (Security.IsNullOrBad(targetSecurity))
            {
                return;
            }

            var selectedSecurities = new[] { targetSecurity };

            SyncSelectionState(new[] { targetVisibleRowIndex }, selectedSecurities, false);

            SecuritySelectionChanged?.Invoke(this,
                new SelectedSecuritiesArgs(
                    selectedSecurities.ToList(),
                    targetVisibleRowIndex,
                    SecuritySelectionSource.Internal));
            CheckCastSecurity(targetSecurity, SecuritySelectionSource.Internal);
        }
        #endregion

        #region ISecurityGridViewInterface


        /// <summary>
        /// The absolute position is the top row plus the visible row. Example: 40 + 5 selects item
        /// 45. A position outside the list returns null.
        /// </summary>
        private Security ResolveKeyboardScrollTargetSecurity(int targetOrderBegin, int targetVisibleRowIndex)
        {
            var sourceList = ResolveKeyboardScrollSourceList();
            if (sourceList == null || sourceList.Count <= 0)
            {
                return null;
            }

            var absoluteIndex = targetOrderBegin + Math.Max(0, targetVisibleRowIndex);
            if (absoluteIndex < 0 || absoluteIndex >= sourceList.Count)
            {
                return null;
            }

            return sourceList[absoluteIndex];
        }

        /// <summary>
        /// Unlike the preview lookup, this returns the cached list even when it is empty or null,
        /// and the caller checks for that.
        /// </summary>
        private IReadOnlyList<Security> ResolveKeyboardScrollSourceList()
        {
            if (LocalSecurities != null && LocalSecurities.Count > 0)
            {
                return LocalSecurities;
            }

            return _cachedFullSecurityList;
        }

        /// <summary>
        /// Writes a log line only for grids whose display name starts with the fixed prefix; every
        /// other grid returns without logging.
        /// </summary>
        private void TraceOptionTSelection(string message)
        {
            if (string.IsNullOrEmpty(DisplayName) ||
                !DisplayName.StartsWith("T形报价", StringComparison.Ordinal))
            {
                return;
            }

            GalvaRia.Logging.LogHelper.Quote.LogInfo("[SPG-Selection][" + DisplayName + "] " + message);
        }

        #endregion


    }
}
