/*
 * Turns pointer input on the grid into row selection, row reordering, column sorting, column
 * drag-reordering and column resizing, and reports each result to the host through the owner's
 * RaiseNotifyHostEvent. A press sorts the hit target into a MouseSelectedType and records the drag
 * baseline. Later moves run hover handling while the left button is up, and drag handling once the
 * pointer has moved past a 4-pixel threshold. The release commits a row move, a column move or a
 * header sort click. Selection, hover row and reorder-indicator state live in GridDataProvider,
 * where rendering reads them, so each change is followed by InvalidateVisual on the background or
 * the ColumnDragControl overlay. Drag fields are only meaningful after a press has set them, and
 * the release resets them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 网格交互处理器 - 整合所有鼠标交互逻辑
    /// </summary>
    internal sealed class GridInteractionHandler
    {
        /// <summary>
        /// Cursor instances are static, so every handler shares them; they are only passed to the
        /// host in SetCursor events.
        /// </summary>
        private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
        private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
        private static readonly Cursor ColumnMoveCursor = new(StandardCursorType.SizeAll);
        private static readonly Cursor ColumnResizeCursor = new(StandardCursorType.SizeWestEast);
        /// <summary>
        /// The handler keeps references to these collaborators and mutates their state directly; it
        /// does not create them.
        /// </summary>
        private readonly GridDataProvider _dataProvider;
        private readonly BackgroundControl _backgroundControl;
        private readonly ColumnDragControl _columnDragControl;
        private readonly DrawingGrid _owner;

        /// <summary>
        /// Minimum column widths in pixels for splitter drags; SetColumnMinWidth picks one of them
        /// when the pointer hovers a splitter.
        /// </summary>
        private readonly int _nameFieldMinWidth = 70;
        private readonly int _otherFieldMinWidth = 36;
        private readonly int _filterFieldMinWidth = 60;
        /// <summary>
        /// Compared with DisplayName only for fields whose FieldID equals QuoteFields.zero's, to
        /// give that column the filter minimum width.
        /// </summary>
        private readonly string _filterFieldName = "筛选";

        // 交互状态
        private MouseSelectedType _selectedType = MouseSelectedType.None;
        /// <summary>
        /// X position of the last left press; the release counts a header sort click only when the
        /// pointer X is still within 0.1 of this value.
        /// </summary>
        private double _lastMouseX;
        /// <summary>
        /// Anchor and far end of the row range, -1 when unset. Shift-click and row-drag selection
        /// both extend from _selectedStartIndex.
        /// </summary>
        private int _selectedStartIndex = -1;
        private int _selectedEndIndex = -1;
        /// <summary>
        /// Header column under the pointer, filled by SetColumnSelection during hover or press
        /// hit-testing; its width and screen right edge are the baseline for a resize drag.
        /// </summary>
        private int _selectedFieldIndex = -1;
        private int _selectedFieldWidth;
        private double _selectedFieldRight;
        private QuoteField? _selectedField;
        /// <summary>
        /// Set on a left press of a column header so that the first qualifying drag move can notify
        /// the host once.
        /// </summary>
        private bool _isFirstColumnOrderChange;
        /// <summary>
        /// Pixel tolerance around column edges for header hit-testing; a header drag also needs a
        /// horizontal offset larger than this before the drag ghost appears.
        /// </summary>
        private readonly int _hitWidth = 3;
        private double _draggedHeadMiddlePointX;
        /// <summary>
        /// Drop target for a column move, recomputed on every header drag move and read on release,
        /// which then clears it.
        /// </summary>
        private QuoteField? _targetFeild;

        // 拖拽状态
        private bool _isDragging;
        /// <summary>
        /// Press position; a drag starts only once the pointer moves more than 4 pixels from it on
        /// either axis.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Snapshot of _selectedType taken at press time, so the kind of drag stays fixed for the
        /// whole gesture; it is reset on release.
        /// </summary>
        private MouseSelectedType _dragOperation = MouseSelectedType.None;
        private int _dragStartFieldWidth;
        private double _dragStartFieldRight;
        private double _dragStartMouseX;
        /// <summary>
        /// Tracks whether the previous hover was over the header, so the cursor is reset to an
        /// arrow when the pointer moves down into the rows.
        /// </summary>
        private bool _previousPointIsInHeader;
        /// <summary>
        /// Lower bound for splitter drags, set by SetColumnMinWidth when a splitter is hovered.
        /// </summary>
        private int _columnMinWidth;
        /// <summary>
        /// Row reorder state: the source row, the insertion slot (slot k means before row k, so it
        /// ranges from 0 to Count), and the grab offset inside the source row that keeps the ghost
        /// from jumping. -1 means no reorder is armed.
        /// </summary>
        private int _rowReorderSourceIndex = -1;
        private int _rowReorderInsertIndex = -1;
        private double _rowReorderPointerOffsetY;

        public GridInteractionHandler(DrawingGrid owner, GridDataProvider dataProvider, BackgroundControl backgroundControl, ColumnDragControl columnDragControl)
        {
            _owner = owner;
            _dataProvider = dataProvider;
            _backgroundControl = backgroundControl;
            _columnDragControl = columnDragControl;
        }

        #region 公开方法

        /// <summary>
        /// Only notifies the host; hover highlight and drag state are left as they are.
        /// </summary>
        public void HandlePointerExited(PointerEventArgs e)
        {
            var point = e.GetPosition(_owner);
            _owner.RaiseNotifyHostEvent(PaintGridEventType.MouseLeave, _owner, null);
        }

        public void HandlePointerPressed(PointerPressedEventArgs e)
        {
            var point = e.GetPosition(_owner);
            // Double-click handling applies only to the left button; a right-button double press
            // goes through MouseDownHandler like any other press.
            bool isFirstPress = e.GetCurrentPoint(_owner).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed;
            if (e.ClickCount == 2 && isFirstPress)
            {
                // The second press of a double-click skips MouseDownHandler, so the selection made
                // by the first press stays in place.
                MouseDoubleClickHandler(point);
                e.Handled = true;
            }
            else
            {
                MouseDownHandler(point, e);
            }
        }

        public void HandlePointerReleased(PointerReleasedEventArgs e)
        {
            var point = e.GetPosition(_owner);

            MouseUpHandler(point);
        }

        public void HandlePointerMoved(PointerEventArgs e)
        {
            var point = e.GetPosition(_owner);
            // The left button state decides between drag handling and hover handling for this
            // move.
            var isPressed = e.GetCurrentPoint(_owner).Properties.IsLeftButtonPressed;
            MouseMoveHandler(point, isPressed, e);
        }

        public void SetSelectedRowIndex(int rowIndex, bool needReplot, SecuritySelectionSource selectionSource, bool applyImmediately = false)
        {
            // A negative index clears the selection without raising an event; _selectedEndIndex is
            // left untouched on this path.
            if (rowIndex < 0)
            {
                _selectedStartIndex = -1;
                _dataProvider.SelectedRowIndexes.Clear();
                _dataProvider.SelectedSecurities.Clear();
                if (needReplot)
                {
                    // The repaint is queued on the UI thread dispatcher, not done inline.
                    Dispatcher.UIThread.InvokeAsync(() => _backgroundControl.InvalidateVisual());
                }
                return;
            }

            // Nothing happens when the row is already the anchor and is still selected; e.g.
            // rowIndex 5 with anchor 5 and 5 in SelectedRowIndexes raises no second selection
            // event.
            if (_selectedStartIndex != rowIndex || !_dataProvider.SelectedRowIndexes.Contains(rowIndex))
            {
                _selectedStartIndex = rowIndex;
                // The anchor is updated at once even when the selection itself is deferred to the
                // dispatcher.
                if (applyImmediately)
                {
                    SelectedRowsChanged(rowIndex, rowIndex + 1, needReplot, selectionSource);
                }
                else
                {
                    Dispatcher.UIThread.InvokeAsync(() => SelectedRowsChanged(rowIndex, rowIndex + 1, needReplot, selectionSource));
                }
            }
        }

        /// <summary>
        /// Replaces the selection with externally supplied lists and raises no event. The anchor
        /// and end become the minimum and maximum non-negative index, e.g. [7, 2, 9] gives 2 and 9.
        /// Securities are filtered only by IsNullOrBad and are not checked against the row indexes;
        /// the repaint here is synchronous.
        /// </summary>
        public void SyncSelectionState(IReadOnlyList<int>? rowIndexes, IReadOnlyList<Model.Security>? selectedSecurities, bool needReplot)
        {
            _selectedStartIndex = -1;
            _selectedEndIndex = -1;
            _dataProvider.SelectedRowIndexes.Clear();
            _dataProvider.SelectedSecurities.Clear();

            if (rowIndexes != null)
            {
                foreach (var rowIndex in rowIndexes)
                {
                    if (rowIndex < 0)
                    {
                        continue;
                    }

                    _dataProvider.SelectedRowIndexes.Add(rowIndex);
                    if (_selectedStartIndex < 0 || rowIndex < _selectedStartIndex)
                    {
                        _selectedStartIndex = rowIndex;
                    }

                    if (_selectedEndIndex < 0 || rowIndex > _selectedEndIndex)
                    {
                        _selectedEndIndex = rowIndex;
                    }
                }
            }

            if (selectedSecurities != null)
            {
                foreach (var selectedSecurity in selectedSecurities)
                {
                    if (!Model.Security.IsNullOrBad(selectedSecurity))
                    {
                        _dataProvider.SelectedSecurities.Add(selectedSecurity);
                    }
                }
            }

            if (needReplot)
            {
                _backgroundControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// Invalidates only when a hover row was actually set, which avoids needless repaints on
        /// every move.
        /// </summary>
        public void ClearMouseOverColor()
        {
            if (_dataProvider.MouseEnterRowIndex != -1)
            {
                _dataProvider.MouseEnterRowIndex = -1;
                _backgroundControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// Anchors are always reset, but the repaint happens only when something was selected; no
        /// selection event is raised.
        /// </summary>
        public void ClearSelectedColor()
        {
            _selectedStartIndex = -1;
            _selectedEndIndex = -1;
            if (_dataProvider.SelectedRowIndexes.Count > 0 || _dataProvider.SelectedSecurities.Count > 0)
            {
                _dataProvider.SelectedRowIndexes.Clear();
                _dataProvider.SelectedSecurities.Clear();
                _backgroundControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// Hides both the column drag ghost and the resize line. Invalidation is optional so that
        /// callers which repaint anyway can skip it.
        /// </summary>
        public void ResetColumnDragIndicator(bool invalidateVisual)
        {
            _columnDragControl.IsDragVisible = false;
            _columnDragControl.IsResizeIndicatorVisible = false;
            _columnDragControl.IsClear = true;
            if (invalidateVisual)
            {
                _columnDragControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// Clears both the local reorder state and the copies in the data provider that rendering
        /// reads; with invalidation, both the background and the rows are repainted.
        /// </summary>
        public void ResetRowReorderIndicator(bool invalidateVisual)
        {
            _rowReorderSourceIndex = -1;
            _rowReorderInsertIndex = -1;
            _rowReorderPointerOffsetY = 0;
            _dataProvider.RowReorderInsertIndex = -1;
            _dataProvider.RowReorderSourceIndex = -1;
            _dataProvider.RowReorderGhostTop = -1;

            if (invalidateVisual)
            {
                _backgroundControl.InvalidateVisual();
                _owner.ReplotSpecificRows(null);
            }
        }

        #endregion

        #region 私有方法

        private void MouseDoubleClickHandler(Point point)
        {
            // Uses a plain range check, so reference rows also open the quotation page, while
            // header points (index -1) and points below the data do nothing.
            int rowIndex = CalculateRowIndex(point);
            if (rowIndex >= 0 && rowIndex < _dataProvider.DisplayedDataOrder.Count)
            {
                _owner.RaiseNotifyHostEvent(PaintGridEventType.GoToQuotationPage, _owner, new QuotationPageSecurityArgs(_dataProvider.DisplayedDataOrder[rowIndex]));
            }
        }

        /// <summary>
        /// Clears the previous column hit, then classifies the press: header points get the header
        /// hit-test, and interactive data rows become Row. Everything else stays None, which turns
        /// the press into a no-op for drags.
        /// </summary>
        private void MouseDownHandler(Point point, PointerPressedEventArgs e)
        {
            _selectedFieldIndex = -1;
            _selectedFieldWidth = 0;
            _selectedFieldRight = 0;
            _selectedField = null;
            SetCursorAndType(ArrowCursor, MouseSelectedType.None);
            if (IsPointInHeaderArea(point))
            {
                ProcessHeaderColumnHover(point);
            }
            else if (IsPointInDrawingArea(point) && IsInteractiveDataRow(CalculateRowIndex(point)))
            {
                SetCursorAndType(ArrowCursor, MouseSelectedType.Row);
            }

            // Left uses the current button state, while right requires this event to be the
            // right-button press itself.
            var pointer = e.GetCurrentPoint(_owner);
            var isLeftButtonPressed = pointer.Properties.IsLeftButtonPressed;
            var isRightButtonPressed = pointer.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed;

            // A left press records the drag baseline and freezes the operation kind; any other
            // button cancels a pending drag.
            if (isLeftButtonPressed)
            {
                _lastMouseX = point.X;
                _dragStartPoint = point;
                _dragStartMouseX = point.X;
                _isDragging = false;
                _dragOperation = _selectedType;
                _dragStartFieldWidth = _selectedFieldWidth;
                _dragStartFieldRight = _selectedFieldRight;
            }
            else
            {
                _isDragging = false;
                _dragOperation = MouseSelectedType.None;
            }

            if (_selectedType == MouseSelectedType.Row)
            {
                // The hover highlight is dropped as soon as a row is pressed.
                _dataProvider.MouseEnterRowIndex = -1;
                int selectedRowIndex = CalculateRowIndex(point);
                if (!IsInteractiveDataRow(selectedRowIndex))
                {
                    ResetRowReorderIndicator(false);
                    return;
                }

                // Reordering is armed only by a plain left press on an enabled, non-reference row.
                // A Ctrl or Shift press clears it, so dragging then extends the selection, because
                // ProcessDragOperation checks _rowReorderSourceIndex.
                if (isLeftButtonPressed && CanStartRowReorder(selectedRowIndex))
                {
                    if (IsRangeSelectionGesture(e.KeyModifiers))
                    {
                        ResetRowReorderIndicator(false);
                    }
                    else
                    {
                        _rowReorderSourceIndex = selectedRowIndex;
                        _rowReorderInsertIndex = selectedRowIndex;
                        // Grab offset from the row's top, clamped to [0, RowHeight]; e.g. header
                        // 30, RowHeight 24, Y 80 gives content Y 50 and row 2, so the offset is 50
                        // - 48 = 2. The provider fields stay cleared so that no indicator shows
                        // until the pointer really drags.
                        _rowReorderPointerOffsetY = Math.Clamp(GetContentAreaY(point) - selectedRowIndex * _dataProvider.RowHeight, 0, _dataProvider.RowHeight);
                        _dataProvider.RowReorderInsertIndex = -1;
                        _dataProvider.RowReorderSourceIndex = -1;
                        _dataProvider.RowReorderGhostTop = -1;
                    }
                }
                else
                {
                    ResetRowReorderIndicator(false);
                }
                // The click selection is applied whether or not a reorder was armed, so the
                // pressed row becomes selected before any move.
                ApplyRowClickSelection(selectedRowIndex, isLeftButtonPressed, isRightButtonPressed, e.KeyModifiers);
            }
            else if (_selectedType == MouseSelectedType.ColumnHeader && isLeftButtonPressed)
            {
                // Consumed by the first HandleColumnHeaderDrag of this press.
                _isFirstColumnOrderChange = true;
            }
        }

        /// <summary>
        /// True only when the row is in range, its index is selected, and its security is also in
        /// the selected securities list.
        /// </summary>
        private bool IsCurrentRowSelectedForContextMenu(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _dataProvider.DisplayedDataOrder.Count ||
                !_dataProvider.SelectedRowIndexes.Contains(rowIndex))
            {
                return false;
            }

            var security = _dataProvider.DisplayedDataOrder[rowIndex];
            return !Model.Security.IsNullOrBad(security) && _dataProvider.SelectedSecurities.Contains(security);
        }

        private void ApplyRowClickSelection(int rowIndex, bool isLeftButtonPressed, bool isRightButtonPressed, KeyModifiers keyModifiers)
        {
            // Right-clicking an already selected row keeps a multi-row selection intact for a
            // context menu; a right click on an unselected row falls through to single selection.
            if (isRightButtonPressed && IsCurrentRowSelectedForContextMenu(rowIndex))
            {
                return;
            }

            // Ctrl+left toggles only this row and makes it both anchor and end.
            if (isLeftButtonPressed && (keyModifiers & KeyModifiers.Control) == KeyModifiers.Control)
            {
                ToggleRowSelection(rowIndex, true);
                _selectedStartIndex = rowIndex;
                _selectedEndIndex = rowIndex;
                return;
            }

            // Shift+left selects the inclusive range from the anchor, e.g. anchor 3 and click 7
            // call SelectedRowsChanged(3, 8) for rows 3..7 and keep 3 as the anchor. Without an
            // anchor, the click falls through to single selection.
            if (isLeftButtonPressed && (keyModifiers & KeyModifiers.Shift) == KeyModifiers.Shift && _selectedStartIndex >= 0)
            {
                int start = Math.Min(_selectedStartIndex, rowIndex);
                int end = Math.Max(_selectedStartIndex, rowIndex);
                SelectedRowsChanged(start, end + 1, true, SecuritySelectionSource.UserInteraction);
                _selectedEndIndex = rowIndex;
                return;
            }

            _selectedStartIndex = rowIndex;
            _selectedEndIndex = rowIndex;
            SelectedRowsChanged(rowIndex, rowIndex + 1, true, SecuritySelectionSource.UserInteraction);
        }

        private static bool IsRangeSelectionGesture(KeyModifiers keyModifiers)
        {
            return (keyModifiers & KeyModifiers.Control) == KeyModifiers.Control ||
                   (keyModifiers & KeyModifiers.Shift) == KeyModifiers.Shift;
        }

        private void MouseUpHandler(Point point)
        {
            // Taken before any state changes so the indicators can be hidden at the end whichever
            // branch runs.
            bool hasIndicatorShown = _columnDragControl.IsDragVisible || _columnDragControl.IsResizeIndicatorVisible;

            if (_isDragging && _dragOperation == MouseSelectedType.ColumnSplitter)
            {
                // Intermediate widths were already sent during the drag with ColumnArgs; this
                // event, with null sender and arguments, marks the end of the resize.
                _owner.RaiseNotifyHostEvent(PaintGridEventType.ColumnWidthChanged, null, null);
            }

            // A completed row drag tries to commit and then repaints to remove the ghost; a press
            // without a drag only disarms the reorder, with no repaint.
            if (_isDragging && _dragOperation == MouseSelectedType.Row)
            {
                TryCommitRowReorder();
                ResetRowReorderIndicator(true);
            }
            else if (_dragOperation == MouseSelectedType.Row)
            {
                ResetRowReorderIndicator(false);
            }

            // _selectedType still holds the press classification here, because moves with the
            // button down do not run hover handling.
            if (_selectedType == MouseSelectedType.ColumnHeader && _selectedField != null)
            {
                // A visible drag ghost means a column move. The target index is read before the
                // selected field is removed; e.g. [A,B,C,D] dragging B onto D gives index 3 and
                // [A,C,D,B], and dragging D onto B gives index 1 and [A,D,B,C].
                if (_columnDragControl.IsDragVisible)
                {
                    _isFirstColumnOrderChange = false;
                    if (_targetFeild != null && !_targetFeild.Equals(QuoteFields.zero))
                    {
                        int index = _dataProvider.HeaderOrderedColumns.IndexOf(_targetFeild);
                        _dataProvider.HeaderOrderedColumns.Remove(_selectedField);
                        _dataProvider.HeaderOrderedColumns.Insert(index, _selectedField);
                    }

                    // The host gets DragFinished even when no valid target was found and the order
                    // is unchanged.
                    _owner.RaiseNotifyHostEvent(PaintGridEventType.ColumnDragged, _owner, new ColumnArgs(_selectedField, _selectedFieldIndex) { DragFinished = true });
                    _selectedEndIndex = -1;
                    _selectedField = null;
                    _selectedType = MouseSelectedType.None;
                    SetCursor(ArrowCursor);
                }
                else if (IsHeaderSortRestoreField(_selectedField) &&
                         !_isDragging &&
                         Math.Abs(point.X - _lastMouseX) < 0.1)
                {
                    // Clicking the restore column asks the host to sort by the default sort field.
                    // It counts as a click only when there was no drag and the X position barely
                    // moved.
                    _owner.RaiseNotifyHostEvent(
                        PaintGridEventType.ColumnSort,
                        _owner,
                        new ColumnSortArgs(_dataProvider.DefaultSortField, false, true, true));
                }
                else if (IsSortableHeaderField(_selectedField) && !_isDragging && Math.Abs(point.X - _lastMouseX) < 0.1)
                {
                    // A click on any other sortable header requests a sort on that field.
                    _owner.RaiseNotifyHostEvent(PaintGridEventType.ColumnSort, _owner, new ColumnSortArgs(_selectedField, true, true, false));
                }
            }

            if (hasIndicatorShown)
            {
                ResetColumnDragIndicator(true);
            }

            // Drag state is always cleared here, while _selectedType and the column hit survive
            // except in the column-move branch.
            _targetFeild = null;
            _isDragging = false;
            _dragOperation = MouseSelectedType.None;
        }

        private void MouseMoveHandler(Point point, bool isPressed, PointerEventArgs e)
        {
            int rowIndex = CalculateRowIndex(point);

            if (isPressed)
            {
                HandleMouseDrag(point, rowIndex, e);
            }
            else
            {
                HandleMouseHover(point, rowIndex);
            }
        }

        private void HandleMouseDrag(Point point, int rowIndex, PointerEventArgs e)
        {
            // Once the threshold is crossed, the pointer is captured so that moves outside the
            // control keep arriving during the drag.
            if (!_isDragging && ShouldStartDrag(point))
            {
                _isDragging = true;
                e.Pointer.Capture(_owner);
            }

            if (_isDragging)
            {
                UpdateActiveDragCursor();
                ProcessDragOperation(point, rowIndex);
            }
        }

        private bool ShouldStartDrag(Point point)
        {
            // Strictly more than 4 pixels is needed: a 4-pixel move does not start a drag, a
            // 5-pixel move does.
            double xDiff = Math.Abs(point.X - _dragStartPoint.X);
            double yDiff = Math.Abs(point.Y - _dragStartPoint.Y);

            // 拖拽阈值：4像素
            return xDiff > 4 || yDiff > 4;
        }

        private void ProcessDragOperation(Point point, int rowIndex)
        {
            // Horizontal offset from the press, truncated to an int; column drags use it, row
            // drags ignore it.
            int offset = (int)(point.X - _dragStartMouseX);

            switch (_dragOperation)
            {
                case MouseSelectedType.ColumnHeader:
                    HandleColumnHeaderDrag(offset, point);
                    break;
                case MouseSelectedType.Row:
                    // A row drag moves the row only when a reorder was armed at press time and is
                    // still enabled; otherwise it extends the selection.
                    if (_rowReorderSourceIndex >= 0 && _dataProvider.RowReorderEnabled)
                    {
                        HandleRowReorderDrag(point);
                    }
                    else
                    {
                        HandleRowSelectionDrag(rowIndex);
                    }
                    break;
                case MouseSelectedType.ColumnSplitter:
                    HandleColumnSplitterDrag(offset);
                    break;
            }
        }

        private void HandleColumnSplitterDrag(int offset)
        {
            // New width is start width plus offset, raised to the minimum with no upper bound;
            // e.g. start 80, offset -60 gives 20, clamped to 36 for an ordinary column. Each move
            // reports the width and moves the indicator.
            if (Math.Abs(offset) >= 1)
            {
                int newWidth = _dragStartFieldWidth + offset;

                // 限制最小宽度
                if (newWidth < _columnMinWidth)
                {
                    newWidth = _columnMinWidth;
                }

                ColumnWidthChanged(newWidth);
                UpdateColumnResizeIndicator(newWidth);
            }
        }

        private void UpdateColumnResizeIndicator(int newWidth)
        {
            _columnDragControl.IsResizeIndicatorVisible = true;
            // Line position is the start right edge shifted by the applied change, e.g. right 300,
            // start width 80, new width 36 gives 256.
            double resizeLinePointX = _dragStartFieldRight + newWidth - _dragStartFieldWidth;
            VisibleColumnLayout layout = _owner.GetVisibleColumnLayout();
            foreach (VisibleColumnLayoutEntry entry in layout.Columns)
            {
                if (entry.Field.Equals(_selectedField))
                {
                    // The line is kept from crossing left of its panel: frozen columns clamp to
                    // the drawing area, scrollable ones to the scrollable viewport.
                    double panelLeft = entry.IsFrozen
                        ? _owner.DrawingArea.Left
                        : layout.ScrollableViewport.Left;
                    resizeLinePointX = Math.Max(resizeLinePointX, panelLeft);
                    break;
                }
            }

            _columnDragControl.ResizeLinePointX = resizeLinePointX;
            _columnDragControl.InvalidateVisual();
        }

        private void HandleColumnHeaderDrag(int offset, Point point)
        {
            // The ghost appears only after the pointer moves more than _hitWidth horizontally,
            // with column dragging enabled and a real, displayed column selected.
            if (Math.Abs(offset) <= _hitWidth ||
                !_dataProvider.ColumnDraggable || _selectedField == null || _selectedField.Equals(QuoteFields.zero) ||
                !_dataProvider.DisplayedColumnOrder.ContainsKey(_selectedFieldIndex))
            {
                return;
            }

            _columnDragControl.IsDragVisible = true;
            _columnDragControl.IsClear = false;

            // 处理首次调序滚动条的刷新问题
            if (_isFirstColumnOrderChange)
            {
                // Runs once per press, and only notifies the host early when the grid is scrolled
                // horizontally.
                _isFirstColumnOrderChange = false;
                if (_dataProvider.HorizontalOffset > 0)
                {
                    _owner.RaiseNotifyHostEvent(PaintGridEventType.ColumnDragged, _owner, new ColumnArgs(_selectedField, _selectedFieldIndex));
                }
            }

            double currentX = point.X;
            _targetFeild = null;
            QuoteField? previousField = null;

            try
            {
                VisibleColumnLayout layout = _owner.GetVisibleColumnLayout();
                IReadOnlyList<VisibleColumnLayoutEntry> orderedColumns = layout.Columns;
                double previousRight = 0, previousLeft = 0;

                // Scans visible columns left to right; the first one whose middle lies right of
                // the pointer decides the target. When that entry's ColumnIndex is above the
                // dragged one, the previous column is the target. E.g. A(0-100), B(100-200),
                // C(200-300), dragging A (index 0) to X 180 stops at C and targets B; release then
                // gives [B,A,C].
                for (int i = 0; i < orderedColumns.Count; i++)
                {
                    VisibleColumnLayoutEntry entry = orderedColumns[i];
                    double middlePoint = entry.DrawableLeft + (entry.DrawableRight - entry.DrawableLeft) / 2;

                    // These record the entry last examined, so after a break they describe the
                    // stopping entry, and after a full scan they describe the last column.
                    previousRight = entry.DrawableRight;
                    previousLeft = entry.DrawableLeft;
                    previousField = entry.Field;

                    if (currentX >= middlePoint)
                    {
                        continue;
                    }

                    if (_selectedFieldIndex < entry.ColumnIndex && i > 0)
                    {
                        _targetFeild = orderedColumns[i - 1].Field;
                    }
                    else
                    {
                        _targetFeild = entry.Field;
                    }

                    break;
                }

                // Past the middle of the last visible column, the target is that last column.
                if (_targetFeild == null && previousField != null)
                {
                    _targetFeild = previousField;
                }

                // 展示线逻辑处理
                if (_targetFeild != null && previousField != null &&
                    !previousField.Equals(QuoteFields.zero) && !_targetFeild.Equals(QuoteFields.zero))
                {
                    // Clamp edge for the ghost and drop line: the drawing area's left, or the
                    // scrollable viewport's left when the dragged column is not frozen.
                    double panelLeft = _owner.DrawingArea.Left;
                    foreach (VisibleColumnLayoutEntry entry in orderedColumns)
                    {
                        if (entry.ColumnIndex == _selectedFieldIndex && !entry.IsFrozen)
                        {
                            panelLeft = layout.ScrollableViewport.Left;
                            break;
                        }
                    }

                    // 拖拽的列矩形区域
                    var columnRect = new Rect(Math.Max(panelLeft, currentX - _selectedFieldWidth / 2), 1,
                        _selectedFieldWidth, _owner.Bounds.Height - 1);

                    _columnDragControl.ColumnRect = columnRect;

                    // After a break the pointer is left of that entry's middle, so the line sits
                    // on its left edge; past the last middle it sits on that column's right edge.
                    double linePointX = currentX >= previousLeft + (previousRight - previousLeft) / 2 ? previousRight : previousLeft;
                    _columnDragControl.LinePointX = Math.Max(panelLeft, linePointX);
                    _columnDragControl.SelectedFieldIndex = _selectedFieldIndex;
                    _columnDragControl.SelectedFieldField = _selectedField;
                    _columnDragControl.InvalidateVisual();
                }
            }
            catch (Exception)
            {
            }
        }

        private void HandleRowSelectionDrag(int rowIndex)
        {
            // Reference rows and rows past the data are ignored, so the range keeps its last valid
            // end.
            if (!IsInteractiveDataRow(rowIndex))
            {
                return;
            }

            // Nothing is recomputed while the pointer stays on the current end row (the anchor
            // row right after the press), which avoids repeated selection events.
            if (rowIndex != _selectedEndIndex)
            {
                _selectedEndIndex = rowIndex;
                // The range always includes the anchor, e.g. anchor 4 and pointer on row 2 select
                // rows 2..4.
                int begin = Math.Min(_selectedStartIndex, _selectedEndIndex);
                int end = Math.Max(_selectedStartIndex, _selectedEndIndex);
                SelectedRowsChanged(begin, end + 1, true, SecuritySelectionSource.UserInteraction);
            }
        }

        private void HandleRowReorderDrag(Point point)
        {
            // Recomputes the insertion slot and ghost position on every move; the repaint is
            // skipped when neither changed by 0.1 pixel or more.
            int insertIndex = CalculateRowInsertIndex(point);
            double ghostTop = CalculateRowGhostTop(point);

            if (insertIndex == _rowReorderInsertIndex &&
                _dataProvider.RowReorderInsertIndex == insertIndex &&
                _dataProvider.RowReorderSourceIndex == _rowReorderSourceIndex &&
                Math.Abs(_dataProvider.RowReorderGhostTop - ghostTop) < 0.1)
            {
                return;
            }

            // Rendering reads the provider copies, so they are published before the background and
            // rows are repainted.
            _rowReorderInsertIndex = insertIndex;
            _dataProvider.RowReorderInsertIndex = insertIndex;
            _dataProvider.RowReorderSourceIndex = _rowReorderSourceIndex;
            _dataProvider.RowReorderGhostTop = ghostTop;
            _backgroundControl.InvalidateVisual();
            _owner.ReplotSpecificRows(null);
        }

        private bool TryCommitRowReorder()
        {
            // A move is requested only for an in-range source with reordering still enabled and a
            // slot that actually moves the row.
            if (_rowReorderSourceIndex < 0 || _rowReorderSourceIndex >= _dataProvider.DisplayedDataOrder.Count || !_dataProvider.RowReorderEnabled)
            {
                return false;
            }

            int insertIndex = _rowReorderInsertIndex;
            if (!IsMeaningfulRowReorder(_rowReorderSourceIndex, insertIndex))
            {
                return false;
            }

            var security = _dataProvider.DisplayedDataOrder[_rowReorderSourceIndex];
            // Displayed indexes are turned into absolute ones by adding OrderBegin, e.g.
            // OrderBegin 100, source 2, slot 5 gives 102 to 105. The host performs the move;
            // newIndex is a slot counted before the row is removed.
            int oldIndex = _dataProvider.OrderBegin + _rowReorderSourceIndex;
            int newIndex = _dataProvider.OrderBegin + insertIndex;
            _owner.RaiseRowReorderRequested(security, oldIndex, newIndex);
            return true;
        }

        private bool IsMeaningfulRowReorder(int sourceIndex, int insertIndex)
        {
            // Slots equal to the source or one past it leave the row in place, e.g. source 3 makes
            // slots 3 and 4 no-ops.
            return insertIndex >= 0 &&
                   insertIndex <= _dataProvider.DisplayedDataOrder.Count &&
                   insertIndex != sourceIndex &&
                   insertIndex != sourceIndex + 1;
        }

        private void HandleMouseHover(Point point, int rowIndex)
        {
            if (IsPointInHeaderArea(point))
            {
                // Records which area the pointer was in, so content hover can restore the arrow
                // cursor after leaving the header.
                _previousPointIsInHeader = true;
                HandleHeaderAreaHover(point);
            }
            else
            {
                HandleContentAreaHover(point, rowIndex);
                _previousPointIsInHeader = false;
            }
        }

        private bool IsPointInHeaderArea(Point point)
        {
            // Exclusive on both ends, and always false while the header is hidden.
            return point.Y > 0 && point.Y < _dataProvider.HeaderHeight && !_dataProvider.GridHeaderIsHide;
        }

        private void HandleHeaderAreaHover(Point point)
        {
            // 当可排序 或者 可调整列宽 或者 可拖动时
            if (_dataProvider.ColumnSortable || _dataProvider.ColumnWidthChangeable || _dataProvider.ColumnDraggable)
            {
                ProcessHeaderColumnHover(point);
                NotifyMouseMoveInHeader(point, null, null);
            }
        }

        private void ProcessHeaderColumnHover(Point point)
        {
            // Hit zones are each column's visible header span widened by _hitWidth on both sides,
            // clipped to the drawing area (and the viewport for scrollable columns). Neighbouring
            // zones overlap, and the first matching column in layout order wins, so near a
            // boundary the earlier column's splitter is found.
            VisibleColumnLayout layout = _owner.GetVisibleColumnLayout();
            foreach (VisibleColumnLayoutEntry entry in layout.Columns)
            {
                if (!_dataProvider.HeadersDrawArea.TryGetValue(entry.Field, out Rect headerArea))
                {
                    continue;
                }

                double columnLeft = Math.Max(headerArea.Left, entry.DrawableLeft);
                double columnRight = Math.Min(headerArea.Right, entry.DrawableRight);
                double hitLeft = Math.Max(_owner.DrawingArea.Left, columnLeft - _hitWidth);
                if (!entry.IsFrozen)
                {
                    hitLeft = Math.Max(hitLeft, layout.ScrollableViewport.Left);
                }
                double hitRight = Math.Min(_owner.DrawingArea.Right, columnRight + _hitWidth);
                // Fully clipped columns (empty span) are skipped.
                if (columnRight <= columnLeft || point.X < hitLeft || point.X > hitRight)
                {
                    continue;
                }

                SetColumnSelection(entry.Field, entry.ColumnIndex, (int)entry.Width, entry.ScreenRight);

                // The splitter zone is the last _hitWidth pixels before the column's screen right
                // edge plus the widened margin, and only when that edge lies inside the drawing
                // area.
                if (entry.ScreenRight <= _owner.DrawingArea.Right && point.X >= entry.ScreenRight - _hitWidth)
                {
                    HandleColumnSplitterHover(entry.Field);
                }
                else
                {
                    HandleColumnHeaderHover(entry.Field, columnLeft + (columnRight - columnLeft) / 2);
                }

                return;
            }

            // No column was hit, so the column hit state and type are cleared.
            _selectedFieldIndex = -1;
            _selectedFieldWidth = 0;
            _selectedFieldRight = 0;
            _selectedField = null;
            SetCursorAndType(ArrowCursor, MouseSelectedType.None);
        }

        private void SetColumnSelection(QuoteField field, int columnIndex, int width, double right)
        {
            _selectedFieldIndex = columnIndex;
            _selectedFieldWidth = width;
            _selectedFieldRight = right;
            _selectedField = field;
        }

        private void HandleColumnHeaderHover(QuoteField field, double dragCenter)
        {
            // MiniTrend is never interactive. The restore column gets a hand cursor, other
            // non-zero fields get a hand if sortable or a move cursor if only draggable, and
            // everything else gets an arrow.
            bool canSort = IsSortableHeaderField(field);

            if (field.Equals(QuoteFields.MiniTrend))
            {
                SetCursorAndType(ArrowCursor, MouseSelectedType.None);
            }
            else if (IsHeaderSortRestoreField(field))
            {
                SetCursorAndType(HandCursor, MouseSelectedType.ColumnHeader);
            }
            else if (field.FieldID != 0 && (canSort || _dataProvider.ColumnDraggable))
            {
                SetCursorAndType(canSort ? HandCursor : ColumnMoveCursor, MouseSelectedType.ColumnHeader);
                _draggedHeadMiddlePointX = dragCenter;
            }
            else
            {
                SetCursorAndType(ArrowCursor, MouseSelectedType.None);
            }
        }

        private bool IsSortableHeaderField(QuoteField field)
        {
            // A null or empty CanSortFileds list makes every non-zero field sortable when sorting
            // is on.
            if (field.FieldID == 0 || !_dataProvider.ColumnSortable)
            {
                return false;
            }

            return _dataProvider.CanSortFileds == null ||
                   _dataProvider.CanSortFileds.Count == 0 ||
                   _dataProvider.CanSortFileds.Contains(field);
        }

        private bool IsHeaderSortRestoreField(QuoteField field)
        {
            // A restore column exists only while restoring is enabled and the current sort differs
            // from the default field or order.
            if (!_dataProvider.HeaderSortRestoreEnabled || IsCurrentSortDefault())
            {
                return false;
            }

            return field.Equals(GetHeaderSortRestoreField());
        }

        private bool IsCurrentSortDefault()
        {
            return _dataProvider.SortField.Equals(_dataProvider.DefaultSortField) &&
                   _dataProvider.SortOrderType == _dataProvider.DefaultSortOrderType;
        }

        private QuoteField GetHeaderSortRestoreField()
        {
            // Returns the first visible column that is the zero field or a name or code field, or
            // QuoteFields.zero when none is shown.
            foreach (VisibleColumnLayoutEntry entry in _owner.GetVisibleColumnLayout().Columns)
            {
                QuoteField field = entry.Field;
                if (field.Equals(QuoteFields.zero) ||
                    field.Equals(QuoteFields.security_name) ||
                    field.Equals(QuoteFields.full_code) ||
                    field.Equals(QuoteFields.original_code))
                {
                    return field;
                }
            }

            return QuoteFields.zero;
        }

        private void HandleColumnSplitterHover(QuoteField field)
        {
            // With resizing disabled, the splitter zone behaves like empty space.
            if (_dataProvider.ColumnWidthChangeable)
            {
                SetCursorAndType(ColumnResizeCursor, MouseSelectedType.ColumnSplitter);
                SetColumnMinWidth(field);
            }
            else
            {
                SetCursorAndType(ArrowCursor, MouseSelectedType.None);
            }
        }

        private void HandleContentAreaHover(Point point, int rowIndex)
        {
            // Points right of or below the drawing area do nothing, so the previous hover row
            // stays highlighted.
            if (IsPointInDrawingArea(point))
            {
                if (!IsInteractiveDataRow(rowIndex))
                {
                    _selectedType = MouseSelectedType.None;
                    SetCursor(ArrowCursor);
                    ClearMouseOverColor();
                    return;
                }

                // The cursor is reset only when arriving from the header or when reordering is
                // enabled; otherwise it is left as it was.
                _selectedType = MouseSelectedType.Row;
                if (_previousPointIsInHeader)
                {
                    SetCursor(ArrowCursor);
                }
                else if (_dataProvider.RowReorderEnabled)
                {
                    SetCursor(ArrowCursor);
                }

                if (IsValidRowIndex(rowIndex))
                {
                    NotifyRowMouseMove(point, rowIndex);
                }

                UpdateRowHoverEffect(rowIndex);
            }
        }

        private bool IsPointInDrawingArea(Point point)
        {
            // Checks only the right and bottom edges.
            return point.X < _owner.DrawingArea.Right && point.Y < _owner.DrawingArea.Bottom;
        }

        private void UpdateRowHoverEffect(int rowIndex)
        {
            if (!IsInteractiveDataRow(rowIndex))
            {
                ClearMouseOverColor();
                return;
            }

            int lastRowIndex = _dataProvider.MouseEnterRowIndex;
            // Repaints only when the hover row changes.
            if (rowIndex != lastRowIndex)
            {
                _dataProvider.MouseEnterRowIndex = rowIndex;
                _backgroundControl.InvalidateVisual();
            }
        }

        private bool IsValidRowIndex(int rowIndex)
        {
            // 检查显示数据的总索引数，而不是当前可见行数
            return rowIndex >= 0 && rowIndex < _dataProvider.DisplayedDataOrder.Count;
        }

        private bool IsInteractiveDataRow(int rowIndex)
        {
            // Interactive rows must be inside the displayed data, below RowCount, and not
            // reference rows.
            return IsValidRowIndex(rowIndex) &&
                   rowIndex < _dataProvider.RowCount &&
                   !_dataProvider.ReferenceRowIndexes.Contains(rowIndex);
        }

        private int CalculateRowIndex(Point point)
        {
            double contentAreaY = GetContentAreaY(point);
            // Floor division by RowHeight; e.g. header 30, RowHeight 24, Y 77 gives content Y 47
            // and row 1. Header points give -1.
            return contentAreaY >= 0 ? (int)(contentAreaY / _dataProvider.RowHeight) : -1;
        }

        private double GetContentAreaY(Point point)
        {
            // Content coordinates start below the header unless the header is hidden.
            return point.Y - (_dataProvider.GridHeaderIsHide ? 0 : _dataProvider.HeaderHeight);
        }

        private Point ToContentAreaPoint(Point point)
        {
            return new Point(point.X, GetContentAreaY(point));
        }

        private int CalculateRowInsertIndex(Point point)
        {
            // Rounds to the nearest row boundary: with RowHeight 24, content Y 47 gives 1.96, so
            // slot 2, and Y 35 gives slot 1. The result is clamped to 0..Count.
            double contentAreaY = GetContentAreaY(point);
            if (contentAreaY <= 0)
            {
                return 0;
            }

            return Math.Clamp((int)Math.Round(contentAreaY / _dataProvider.RowHeight, MidpointRounding.AwayFromZero), 0, _dataProvider.DisplayedDataOrder.Count);
        }

        private double CalculateRowGhostTop(Point point)
        {
            // Ghost top follows the pointer minus the grab offset, clamped between the first and
            // last row tops; e.g. 10 rows of 24 give a maximum of 216.
            double ghostTop = GetContentAreaY(point) - _rowReorderPointerOffsetY;
            double maxTop = Math.Max(0, _dataProvider.RowHeight * Math.Max(0, _dataProvider.DisplayedDataOrder.Count - 1));
            return Math.Clamp(ghostTop, 0, maxTop);
        }

        private bool CanStartRowReorder(int rowIndex)
        {
            return _dataProvider.RowReorderEnabled &&
                   IsValidRowIndex(rowIndex) &&
                   !_dataProvider.ReferenceRowIndexes.Contains(rowIndex);
        }

        private void UpdateActiveDragCursor()
        {
            switch (_dragOperation)
            {
                case MouseSelectedType.ColumnHeader:
                    SetCursor(_dataProvider.ColumnDraggable ? ColumnMoveCursor : ArrowCursor);
                    break;
                case MouseSelectedType.Row:
                    // During a row drag, a hand shows a reorder and an arrow shows range
                    // selection.
                    SetCursor(_rowReorderSourceIndex >= 0 && _dataProvider.RowReorderEnabled ? HandCursor : ArrowCursor);
                    break;
                case MouseSelectedType.ColumnSplitter:
                    SetCursor(ColumnResizeCursor);
                    break;
                default:
                    SetCursor(ArrowCursor);
                    break;
            }
        }

        private void ToggleRowSelection(int rowIndex, bool needReplot)
        {
            // Toggles both the row index and its security. The old list is copied so the event
            // fires only when the security list actually changed, with this row as the event's row
            // index.
            if (!IsInteractiveDataRow(rowIndex))
            {
                return;
            }

            var oldSecurities = new List<Model.Security>(_dataProvider.SelectedSecurities);
            var rowSecurity = _dataProvider.DisplayedDataOrder[rowIndex];
            if (_dataProvider.SelectedRowIndexes.Remove(rowIndex))
            {
                // Removes every entry equal to the row's security under ==.
                _dataProvider.SelectedSecurities.RemoveAll(security => security == rowSecurity);
            }
            else
            {
                _dataProvider.SelectedRowIndexes.Add(rowIndex);
                if (!_dataProvider.SelectedSecurities.Contains(rowSecurity))
                {
                    _dataProvider.SelectedSecurities.Add(rowSecurity);
                }
            }

            if (needReplot)
            {
                _backgroundControl.InvalidateVisual();
            }

            if (!_dataProvider.SelectedSecurities.SequenceEqual(oldSecurities))
            {
                _owner.RaiseNotifyHostEvent(PaintGridEventType.SelectedSecuritiesChanged, _owner, new SelectedSecuritiesArgs(_dataProvider.SelectedSecurities, rowIndex, SecuritySelectionSource.UserInteraction));
            }
        }

        private void SelectedRowsChanged(int begin, int end, bool needReplot, SecuritySelectionSource selectionSource = SecuritySelectionSource.UserInteraction)
        {
            // Replaces the selection with rows [begin, end) clipped to the displayed data, e.g.
            // (3, 8) selects rows 3..7.
            var oldRowIndexes = new HashSet<int>(_dataProvider.SelectedRowIndexes);
            var oldSecurities = new List<Model.Security>(_dataProvider.SelectedSecurities);

            _dataProvider.SelectedRowIndexes.Clear();
            _dataProvider.SelectedSecurities.Clear();

            for (int i = begin; i < end; i++)
            {
                if (i < _dataProvider.DisplayedDataOrder.Count && i >= 0)
                {
                    _dataProvider.SelectedRowIndexes.Add(i);
                    oldRowIndexes.Add(i);
                    _dataProvider.SelectedSecurities.Add(_dataProvider.DisplayedDataOrder[i]);
                }
            }


            if (needReplot)
            {
                _backgroundControl.InvalidateVisual();
            }

            // 仅当选择的证券内容发生变化时才触发事件（避免不必要的更新）
            if (!_dataProvider.SelectedSecurities.SequenceEqual(oldSecurities))
            {
                // The event carries begin as its row index and the given source.
                _owner.RaiseNotifyHostEvent(PaintGridEventType.SelectedSecuritiesChanged, _owner, new SelectedSecuritiesArgs(_dataProvider.SelectedSecurities, begin, selectionSource));
            }
        }

        private void SetCursor(Cursor cursor)
        {
            // The cursor is applied by the host through this event, not set on the control here.
            _owner.RaiseNotifyHostEvent(PaintGridEventType.SetCursor, _owner, new GridCursorArgs(cursor));
        }

        private void SetCursorAndType(Cursor cursor, MouseSelectedType selectedType)
        {
            SetCursor(cursor);
            // The cursor is sent before the type changes; both always change together through this
            // helper.
            _selectedType = selectedType;
        }

        private void SetColumnMinWidth(QuoteField field)
        {
            // Name column 70, the filter column (zero field ID with the filter display name) 60,
            // all others 36.
            if (field.FieldID == QuoteFields.security_name.FieldID)
            {
                _columnMinWidth = _nameFieldMinWidth;
            }
            else if (field.FieldID == QuoteFields.zero.FieldID && field.DisplayName == _filterFieldName)
            {
                _columnMinWidth = _filterFieldMinWidth;
            }
            else
            {
                _columnMinWidth = _otherFieldMinWidth;
            }
        }

        private void ColumnWidthChanged(int width)
        {
            // Sends the live width on each drag step; nothing is sent without a selected column.
            if (_selectedField != null)
            {
                _owner.RaiseNotifyHostEvent(PaintGridEventType.ColumnWidthChanged, _owner, new ColumnArgs(_selectedField, _selectedFieldIndex) { ColumnWidth = width });
            }
        }

        private void NotifyMouseMoveInHeader(Point point, Model.Security? security, IPaintGridCellModel? securityNameCellModel)
        {
            // Used for both header and row moves; header moves pass no security and the raw point.
            _owner.RaiseNotifyHostEvent(PaintGridEventType.MouseMove, _owner, new MouseMoveArgs(security, point, securityNameCellModel, null));
        }

        private void NotifyRowMouseMove(Point point, int rowIndex)
        {
            // Row moves send the point in content coordinates, with the header height subtracted,
            // plus the row's security-name cell when row data is available.
            var security = _dataProvider.DisplayedDataOrder[rowIndex];
            IPaintGridCellModel? securityNameCellModel = null;
            if (_dataProvider.TryGetRowData(rowIndex, security, out var rowData))
            {
                rowData.TryGetValue(QuoteFields.security_name.FieldID, out var model);
                securityNameCellModel = model;
            }

            NotifyMouseMoveInHeader(ToContentAreaPoint(point), security, securityNameCellModel);
        }

        #endregion
    }
}
