/*
 * Turns pointer input on a painted security grid into selection, hover, column sort, column move,
 * column resize and row reorder actions. Hovering decides what lies under the pointer and records
 * it in _selectedType. A press copies that into _dragOperation. Moves past a 4-pixel threshold
 * turn the press into a drag. Release commits or cancels the drag. The handler writes its results
 * into the GridDataProvider's selection, hover and reorder fields, then invalidates the background
 * or column-drag control so they redraw. The host learns of changes, including cursor changes,
 * only through events raised on the owner grid.
 */
using Avalonia.Input;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Threading;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 网格交互处理器
    /// 封装所有鼠标/键盘交互逻辑
    /// </summary>
    internal sealed class GridInteractionHandler
    {
        #region 光标
        /// <summary>
        /// Shared static cursor instances; SetCursor only passes one of these to the host inside an
        /// event and never assigns it to a control itself.
        /// </summary>
        private static readonly Cursor ArrowCursor = new Cursor(StandardCursorType.Arrow);
        private static readonly Cursor HandCursor = new Cursor(StandardCursorType.Hand);
        private static readonly Cursor ColumnMoveCursor = new Cursor(StandardCursorType.SizeAll);
        private static readonly Cursor ColumnResizeCursor = new Cursor(StandardCursorType.SizeWestEast);
        #endregion

        #region 构造函数
        /// <summary>
        /// Stores the grid and its collaborators. Every later change to selection, hover or reorder
        /// state goes through the provider and is made visible by invalidating one of the two
        /// controls.
        /// </summary>
        public GridInteractionHandler(
            DrawingGrid owner,
            GridDataProvider dataProvider,
            BackgroundControl backgroundControl,
            ColumnDragControl columnDragControl)
        {
            _owner = owner;
            _dataProvider = dataProvider;
            _backgroundControl = backgroundControl;
            _columnDragControl = columnDragControl;
        }
        #endregion

        #region 鼠标事件处理
        /// <summary>
        /// 鼠标离开事件
        /// </summary>
        public void HandlePointerExited(PointerEventArgs e)
        {
            // The position is read, but only the MouseOut notification follows, and it carries no
            // arguments.
            Point point = e.GetPosition(_owner);

            _owner.RaiseNotifyHostEvent(PaintGridEventType.MouseOut, _owner, null);
        }

        /// <summary>
        /// 鼠标按下事件
        /// </summary>
        public void HandlePointerPressed(PointerPressedEventArgs e)
        {
            Point point = e.GetPosition(_owner);
            // Uses the update kind rather than the button state, so only the press that starts
            // this event counts as a left press for double-click detection.
            bool isLeftButtonPressed = e.GetCurrentPoint(_owner).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed;

            // 双击检测
            if (e.ClickCount == 2 && isLeftButtonPressed)
            {
                // A left double-click is consumed here and never reaches MouseDownHandler, so it
                // neither changes the selection nor arms a drag.
                MouseDoubleClickHandler(point);
                e.Handled = true;
                return;
            }

            MouseDownHandler(point, e);
        }

        /// <summary>
        /// 鼠标释放事件
        /// </summary>
        public void HandlePointerReleased(PointerReleasedEventArgs e)
        {
            Point point = e.GetPosition(_owner);
            // All release handling, including committing drags, happens in MouseUpHandler.
            MouseUpHandler(point);
        }

        /// <summary>
        /// 鼠标移动事件
        /// </summary>
        public void HandlePointerMoved(PointerEventArgs e)
        {
            Point point = e.GetPosition(_owner);
            // The left button state decides whether the move is a drag or a hover, so right-button
            // moves count as hovers.
            bool isPressed = e.GetCurrentPoint(_owner).Properties.IsLeftButtonPressed;
            MouseMoveHandler(point, isPressed, e);
        }

        /// <summary>
        /// 设置选中行索引（内部使用）
        /// </summary>
        public void SetSelectedRowIndex(int rowIndex, bool needReplot, SecuritySelectionSource selectionSource)
        {
            // A negative index clears the selection at once, without raising a selection-changed
            // event.
            if (rowIndex < 0)
            {
                _selectedStartIndex = -1;
                _dataProvider.SelectedRowIndexes.Clear();
                _dataProvider.SelectedSecurities.Clear();
                if (needReplot)
                {
                    // The redraw is posted to the UI thread, so this method can be called from
                    // another thread.
                    Dispatcher.UIThread.InvokeAsync(() => _backgroundControl.InvalidateVisual());
                }
            }
            else if (_selectedStartIndex != rowIndex || !_dataProvider.SelectedRowIndexes.Contains(rowIndex))
            {
                // The anchor updates at once, but the selection lists are rebuilt later by the
                // posted SelectedRowsChanged, which selects just this one row.
                _selectedStartIndex = rowIndex;
                Dispatcher.UIThread.InvokeAsync(() =>
                    SelectedRowsChanged(rowIndex, rowIndex + 1, needReplot, selectionSource));
            }
        }

        /// <summary>
        /// 根据框架任务同步状态同步交互层状态
        /// </summary>
        public void SyncSelectionState(IReadOnlyList<int> rowIndexes, IReadOnlyList<Security> selectedSecurities, bool needReplot)
        {
            // Rebuilds the anchor state from an outside selection without raising any event. The
            // anchor becomes the smallest index and the end becomes the largest; for example [5,
            // 2, 9] gives start 2 and end 9.
            _selectedStartIndex = -1;
            _selectedEndIndex = -1;
            _dataProvider.SelectedRowIndexes.Clear();
            _dataProvider.SelectedSecurities.Clear();

            if (rowIndexes != null)
            {
                foreach (var rowIndex in rowIndexes)
                {
                    // Negative indexes are skipped, so they affect neither the lists nor the
                    // bounds.
                    if (rowIndex < 0) continue;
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
                foreach (var security in selectedSecurities)
                {
                    // Null or bad securities are dropped, so the two lists can differ in length
                    // from the input.
                    if (!Security.IsNullOrBad(security))
                    {
                        _dataProvider.SelectedSecurities.Add(security);
                    }
                }
            }

            if (needReplot)
            {
                // Unlike SetSelectedRowIndex, this invalidates synchronously and expects to be
                // called on the UI thread.
                _backgroundControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// 清除鼠标悬停颜色
        /// </summary>
        public void ClearMouseOverColor()
        {
            int oldIndex = _dataProvider.MouseEnterRowIndex;

            // Redraws only when a row was actually highlighted, so repeated calls on empty space
            // cost nothing.
            if (oldIndex != -1)
            {
                _dataProvider.MouseEnterRowIndex = -1;
                _backgroundControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// 清除选中行颜色
        /// </summary>
        public void ClearSelectedColor()
        {
            // The anchors are reset even when nothing is selected, so a later Shift-click starts a
            // new single selection instead of a range.
            _selectedStartIndex = -1;
            _selectedEndIndex = -1;

            // Invalidates only when there was something to clear.
            if (_dataProvider.SelectedRowIndexes.Count > 0 || _dataProvider.SelectedSecurities.Count > 0)
            {
                _dataProvider.SelectedRowIndexes.Clear();
                _dataProvider.SelectedSecurities.Clear();
                _backgroundControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// 重置列拖拽指示器状态
        /// </summary>
        public void ResetColumnDragIndicator(bool invalidateVisual)
        {
            // Hides both the move ghost and the resize line. IsClear is set so the control can
            // wipe what it last drew.
            _columnDragControl.IsDragVisible = false;
            _columnDragControl.IsResizeIndicatorVisible = false;
            _columnDragControl.IsClear = true;
            if (invalidateVisual)
            {
                _columnDragControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// 重置行移动指示器状态
        /// </summary>
        public void ResetRowReorderIndicator(bool invalidateVisual)
        {
            // Clears both the handler's private copy and the provider's copy. The provider's copy
            // is what drawing reads; -1 means no reorder is shown.
            _rowReorderSourceIndex = -1;
            _rowReorderInsertIndex = -1;
            _rowReorderPointerOffsetY = 0;
            _dataProvider.RowReorderInsertIndex = -1;
            _dataProvider.RowReorderSourceIndex = -1;
            _dataProvider.RowReorderGhostTop = -1;

            if (invalidateVisual)
            {
                // Both the background and the specific-rows layer are redrawn, because the reorder
                // ghost and insert marker are painted through both.
                _backgroundControl.InvalidateVisual();
                _owner.ReplotSpecificRows(null);
            }
        }
        #endregion

        #region 私有方法

        /// <summary>
        /// 鼠标双击事件处理
        /// </summary>
        private void MouseDoubleClickHandler(Point point)
        {
            // Uses the same pixel-to-row mapping as single clicks. Clicks on the header or below
            // the last row raise nothing.
            int rowIndex = CalculateRowIndex(point);
            if (rowIndex >= 0 && rowIndex < _dataProvider.DisplayedDataOrder.Count)
            {
                _owner.RaiseNotifyHostEvent(
                    PaintGridEventType.MouseDoubleClick,
                    _owner,
                    new QuotationPageSecurityArgs(_dataProvider.DisplayedDataOrder[rowIndex]));
            }

        }

        /// <summary>
        /// 鼠标按下事件处理
        /// </summary>
        private void MouseDownHandler(Point point, PointerPressedEventArgs e)
        {
            // Left is the button state, while right uses the update kind, so a right press is
            // recognised only on the event that started it.
            var pointerProps = e.GetCurrentPoint(_owner).Properties;
            bool isLeftButtonPressed = pointerProps.IsLeftButtonPressed;
            bool isRightButtonPressed = pointerProps.PointerUpdateKind == PointerUpdateKind.RightButtonPressed;

            // 记录拖拽起始信息，所有能力都先进入“待判定”状态
            if (isLeftButtonPressed)
            {
                // Captures the press point and the hovered column's width and right edge. Later
                // drag maths is relative to these values, not to the live hover fields that keep
                // changing.
                _lastMouseX = point.X;
                _dragStartPoint = point;
                _dragStartMouseX = point.X;
                _isDragging = false;
                // The drag kind is fixed from the last hover classification. Hover stops updating
                // while the button is held, so it cannot change mid-drag.
                _dragOperation = _selectedType;

                _dragStartFieldWidth = _selectedFieldWidth;
                _dragStartFieldRight = _selectedFieldRight;
            }
            else
            {
                // Other buttons never start a drag, so a later move with the left button held does
                // nothing until a new left press.
                _isDragging = false;
                _dragOperation = MouseSelectedType.None;
            }

            // 处理行选中逻辑
            if (_selectedType == MouseSelectedType.SecurityRow)
            {
                // The hover highlight is dropped on press so the row shows as selected, not
                // hovered.
                _dataProvider.MouseEnterRowIndex = -1;

                int rowIndex = CalculateRowIndex(point);
                // Presses on the empty area below the data, beyond RowCount, or on reference rows
                // leave the selection unchanged.
                if (!IsInteractiveDataRow(rowIndex))
                {
                    ResetRowReorderIndicator(false);
                    return;
                }

                if (isLeftButtonPressed && CanStartRowReorder(rowIndex))
                {
                    // With Ctrl or Shift held the press is a selection gesture, so reorder is not
                    // armed and a drag extends the range selection instead.
                    if (IsRangeSelectionGesture(e.KeyModifiers))
                    {
                        ResetRowReorderIndicator(false);
                    }
                    else
                    {
                        // Reorder is only armed here. The provider fields stay -1, so nothing is
                        // drawn until the drag passes the threshold and HandleRowReorderDrag runs.
                        _rowReorderSourceIndex = rowIndex;
                        _rowReorderInsertIndex = rowIndex;
                        // Remembers where inside the row the pointer grabbed, so the ghost keeps
                        // that offset. For example, content Y 46 on row 2 with a row height of 20
                        // gives 46 - 40 = 6, clamped to between 0 and the row height.
                        _rowReorderPointerOffsetY = System.Math.Clamp(GetContentAreaY(point) - (rowIndex * _dataProvider.RowHeight), 0d, _dataProvider.RowHeight);
                        _dataProvider.RowReorderInsertIndex = -1;
                        _dataProvider.RowReorderSourceIndex = -1;
                        _dataProvider.RowReorderGhostTop = -1;
                    }
                }
                else
                {
                    ResetRowReorderIndicator(false);
                }

                // Selection is applied on the press itself, so a later reorder drag moves the row
                // that has just been selected.
                ApplyRowClickSelection(rowIndex, isLeftButtonPressed, isRightButtonPressed, e.KeyModifiers);
                return;
            }

            // 处理拖动列头逻辑
            if (_selectedType == MouseSelectedType.HeaderColumn && isLeftButtonPressed)
            {
                // Marks the next header drag as the first move of this gesture, so
                // HandleColumnHeaderDrag raises its one-time ColumnDragged event.
                _isFirstColumnOrderChange = true;
            }
        }

        /// <summary>
        /// True only when the row is in the index set and its security is also in the security
        /// list, so a stale index whose security has changed does not count.
        /// </summary>
        private bool IsCurrentRowSelectedForContextMenu(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _dataProvider.DisplayedDataOrder.Count)
            {
                return false;
            }

            if (!_dataProvider.SelectedRowIndexes.Contains(rowIndex))
            {
                return false;
            }

            Security security = _dataProvider.DisplayedDataOrder[rowIndex];
            return !Security.IsNullOrBad(security) && _dataProvider.SelectedSecurities.Contains(security);
        }

        private void ApplyRowClickSelection(int rowIndex, bool isLeftButtonPressed, bool isRightButtonPressed, KeyModifiers keyModifiers)
        {
            // Right-clicking a row that is already selected keeps a multi-row selection intact for
            // a context menu. Right-clicking any other row falls through to the plain single
            // selection at the end.
            if (isRightButtonPressed && IsCurrentRowSelectedForContextMenu(rowIndex))
            {
                return;
            }

            if (isLeftButtonPressed && keyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Ctrl-click toggles the row and makes it the anchor for both ends, so a following
                // Shift-click extends from it.
                ToggleRowSelection(rowIndex, true);
                _selectedStartIndex = rowIndex;
                _selectedEndIndex = rowIndex;
                return;
            }

            // Shift-click needs an existing anchor. Without one it falls through to a plain single
            // selection.
            if (isLeftButtonPressed && keyModifiers.HasFlag(KeyModifiers.Shift) && _selectedStartIndex >= 0)
            {
                // The range is rebuilt between the anchor and the clicked row in either direction.
                // With anchor 5 and a click on 2 the range is begin 2, end 6 (exclusive), so rows
                // 2 to 5. The anchor stays put, so repeated Shift-clicks pivot around it.
                int begin = System.Math.Min(_selectedStartIndex, rowIndex);
                int end = System.Math.Max(_selectedStartIndex, rowIndex);
                SelectedRowsChanged(begin, end + 1, true, SecuritySelectionSource.Pointer);
                _selectedEndIndex = rowIndex;
                return;
            }

            _selectedStartIndex = rowIndex;
            _selectedEndIndex = rowIndex;
            SelectedRowsChanged(rowIndex, rowIndex + 1, true, SecuritySelectionSource.Pointer);
        }

        /// <summary>
        /// Both Ctrl and Shift count, because either one makes the press a selection gesture that
        /// must not arm a row reorder.
        /// </summary>
        private static bool IsRangeSelectionGesture(KeyModifiers keyModifiers)
        {
            return keyModifiers.HasFlag(KeyModifiers.Control) || keyModifiers.HasFlag(KeyModifiers.Shift);
        }

        /// <summary>
        /// 鼠标弹起事件处理
        /// </summary>
        private void MouseUpHandler(Point point)
        {
            // Read before any reset, so the indicator is cleared at the end even though the
            // branches below change drag state.
            bool wasColumnIndicatorVisible = _columnDragControl.IsDragVisible || _columnDragControl.IsResizeIndicatorVisible;

            // The column width has already been pushed step by step during the drag; this event
            // only marks that the resize has finished.
            if (_isDragging && _dragOperation == MouseSelectedType.ColumnSplitter)
            {
                _owner.RaiseNotifyHostEvent(PaintGridEventType.ColumnChangedCompleted, null, null);
            }

            if (_isDragging && _dragOperation == MouseSelectedType.SecurityRow)
            {
                // The reorder is committed only when the drag actually started. A press that armed
                // a reorder but never moved just discards it without a redraw.
                TryCommitRowReorder();
                ResetRowReorderIndicator(true);
            }
            else if (_dragOperation == MouseSelectedType.SecurityRow)
            {
                ResetRowReorderIndicator(false);
            }

            // 处理列移动或排序
            if (_selectedType == MouseSelectedType.HeaderColumn && _selectedField != null)
            {
                // Whether the move ghost is visible, not _isDragging, decides that the release
                // completes a column move.
                if (_columnDragControl.IsDragVisible)
                {
                    // 列移动
                    _isFirstColumnOrderChange = false;

                    if (_targetFeild != null && !_targetFeild.Equals(QuoteFields.zero))
                    {
                        // The target index is read before removal. Moving A onto C in [A, B, C, D]
                        // gives index 2, then removes A to get [B, C, D], then inserts to get [B,
                        // C, A, D], so A lands after C.
                        int targetIndex = _dataProvider.HeaderOrderedColumns.IndexOf(_targetFeild);
                        _dataProvider.HeaderOrderedColumns.Remove(_selectedField);
                        _dataProvider.HeaderOrderedColumns.Insert(targetIndex, _selectedField);
                    }

                    _owner.RaiseNotifyHostEvent(
                        PaintGridEventType.ColumnDragged,
                        _owner,
                        new ColumnArgs(_selectedField, _selectedFieldIndex) { DragFinished = true });

                    // Clears the hover selection so the next hover starts fresh.
                    _selectedEndIndex = -1;
                    _selectedField = null;
                    _selectedType = MouseSelectedType.None;
                    SetCursor(ArrowCursor);
                }
                else if (IsHeaderSortRestoreField(_selectedField)
                    && !_isDragging
                    && System.Math.Abs(point.X - _lastMouseX) < 0.1)
                {
                    _owner.RaiseNotifyHostEvent(
                        PaintGridEventType.ColumnSort,
                        _owner,
                        new ColumnSortArgs(_dataProvider.DefaultSortField, false, true, true));
                }
                else if (IsSortableHeaderField(_selectedField)
                    && !_isDragging
                    && System.Math.Abs(point.X - _lastMouseX) < 0.1)
                {
                    // 列排序
                    _owner.RaiseNotifyHostEvent(
                        PaintGridEventType.ColumnSort,
                        _owner,
                        new ColumnSortArgs(_selectedField, true, true, false));
                }
            }

            // 清除拖动状态
            if (wasColumnIndicatorVisible)
            {
                ResetColumnDragIndicator(true);
            }

            // Always clears the move target and drag state, whatever branch ran, so the next press
            // starts clean.
            _targetFeild = null;
            _isDragging = false;
            _dragOperation = MouseSelectedType.None;
        }

        /// <summary>
        /// 鼠标移动事件处理
        /// </summary>
        private void MouseMoveHandler(Point point, bool isPressed, PointerEventArgs e)
        {
            // The row is computed for every move, even in the header, where it is negative.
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

        /// <summary>
        /// 处理鼠标拖拽操作
        /// </summary>
        private void HandleMouseDrag(Point point, int rowIndex, PointerEventArgs e)
        {
            // 启动拖拽
            if (!_isDragging && ShouldStartDrag(point))
            {
                // Capturing the pointer keeps move and release events coming to the grid when the
                // pointer leaves it mid-drag.
                _isDragging = true;
                e.Pointer.Capture(_owner);
            }

            if (_isDragging)
            {
                // The cursor is refreshed on every drag move, not only when the drag starts.
                UpdateActiveDragCursor();
                ProcessDragOperation(point, rowIndex);
            }
        }

        /// <summary>
        /// 检查是否应该开始拖拽
        /// </summary>
        private bool ShouldStartDrag(Point point)
        {
            // More than 4 pixels on either axis starts a drag. Smaller jitter stays a click, so
            // header clicks can still sort.
            double dx = System.Math.Abs(point.X - _dragStartPoint.X);
            double dy = System.Math.Abs(point.Y - _dragStartPoint.Y);
            return dx > 4 || dy > 4;
        }

        /// <summary>
        /// 处理具体的拖拽操作
        /// </summary>
        private void ProcessDragOperation(Point point, int rowIndex)
        {
            // Horizontal travel since the press, truncated to whole pixels. Row drags ignore it.
            int offset = (int)(point.X - _dragStartMouseX);

            switch (_dragOperation)
            {
                case MouseSelectedType.HeaderColumn:
                    HandleColumnHeaderDrag(offset, point);
                    break;

                case MouseSelectedType.SecurityRow:
                    // A row drag reorders only if the press armed a reorder and reordering is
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

        /// <summary>
        /// 处理列拆分器拖拽
        /// </summary>
        private void HandleColumnSplitterDrag(int offset)
        {
            // Ignores sub-pixel travel. For example, a start width of 80 dragged by -60 gives 20,
            // which is raised to the minimum set on hover (36 for ordinary columns).
            if (System.Math.Abs(offset) >= 1)
            {
                int newWidth = _dragStartFieldWidth + offset;
                if (newWidth < _columnMinWidth) newWidth = _columnMinWidth;
                ColumnWidthChanged(newWidth);
                UpdateColumnResizeIndicator(newWidth);
            }
        }

        /// <summary>
        /// 更新列宽调整指示线
        /// </summary>
        private void UpdateColumnResizeIndicator(int newWidth)
        {
            _columnDragControl.IsResizeIndicatorVisible = true;
            // The line follows the column's right edge as recorded at the press: a right edge of
            // 300 with a start width of 80 and a new width of 36 gives 256.
            _columnDragControl.ResizeLinePointX = _dragStartFieldRight + newWidth - _dragStartFieldWidth;
            _columnDragControl.InvalidateVisual();
        }

        /// <summary>
        /// 处理列头拖拽
        /// </summary>
        private void HandleColumnHeaderDrag(int offset, Point point)
        {
            // The drag must travel more than _hitWidth, the column must be a real visible one, and
            // column dragging must be enabled before the move ghost appears.
            if (System.Math.Abs(offset) <= _hitWidth || !_dataProvider.ColumnDraggable || 
                _selectedField == null || _selectedField.Equals(QuoteFields.zero) ||
                !_dataProvider.DisplayedColumnOrder.ContainsKey(_selectedFieldIndex))
            {
                return;
            }

            _columnDragControl.IsDragVisible = true;
            _columnDragControl.IsClear = false;

            if (_isFirstColumnOrderChange)
            {
                _isFirstColumnOrderChange = false;

                // The one-time ColumnDragged event without DragFinished is raised only when the
                // grid is scrolled horizontally.
                if (_dataProvider.HorizontalOffset > 0)
                {
                    _owner.RaiseNotifyHostEvent(
                        PaintGridEventType.ColumnDragged,
                        _owner,
                        new ColumnArgs(_selectedField, _selectedFieldIndex));
                }
            }

            // Starts at the scrolled left edge of the scrollable area. Each visible column then
            // adds its width, so inside the loop left is that column's right edge.
            double left = _owner.GetScrollableContentLeadingInset(_owner.FrozonColumnWidth) - _dataProvider.HorizontalOffset;
            double x = point.X;
            _targetFeild = null;

            QuoteField currentField = null;

            try
            {
                double middleX = 0;
                for (int i = 0; i < _dataProvider.HeaderOrderedColumns.Count; i++)
                {
                    QuoteField field = _dataProvider.HeaderOrderedColumns[i];
                    if (!_dataProvider.HiddenColumns.Contains(field.FieldID) &&
                        _dataProvider.ColumnDefinitions.ContainsKey(field))
                    {
                        var columnDef = _dataProvider.ColumnDefinitions[field];
                        left += columnDef.width;
                        middleX = left - columnDef.width / 2;
                        currentField = field;

                        // The first column whose midpoint lies right of the pointer decides the
                        // target. Moving right targets the column before it, so after the
                        // remove-then-insert in MouseUpHandler the dragged column lands just left
                        // of that midpoint.
                        if (x < middleX)
                        {
                            if (_selectedFieldIndex < i && i > 0)
                            {
                                _targetFeild = _dataProvider.HeaderOrderedColumns[i - 1];
                            }
                            else
                            {
                                _targetFeild = _dataProvider.HeaderOrderedColumns[i];
                            }
                            break;
                        }
                    }
                }

                // Past the middle of the last visible column, the target is that last column.
                if (_targetFeild == null && currentField != null)
                {
                    _targetFeild = currentField;
                }

                if (_targetFeild != null && currentField != null && 
                    !currentField.Equals(QuoteFields.zero) && !_targetFeild.Equals(QuoteFields.zero))
                {
                    // The ghost rectangle is centred on the pointer and has the dragged column's
                    // width.
                    var colRect = new Rect(
                        x - _selectedFieldWidth / 2,
                        1,
                        _selectedFieldWidth,
                        _owner.Bounds.Height - 1);

                    _columnDragControl.ColumnRect = colRect;
                    // The insert line is drawn at the current column's left edge when the pointer
                    // is left of its midpoint, otherwise at its right edge.
                    _columnDragControl.LinePointX = x < middleX ? left - _dataProvider.ColumnDefinitions[currentField].width : left;
                    _columnDragControl.SelectedFieldIndex = _selectedFieldIndex;
                    _columnDragControl.SelectedFieldField = _selectedField;
                    _columnDragControl.InvalidateVisual();
                }
            }
            catch (System.Exception)
            {
                // 忽略异常
            }
        }

        /// <summary>
        /// 处理行选择拖拽
        /// </summary>
        private void HandleRowSelectionDrag(int rowIndex)
        {
            // Dragging over the header, empty space or reference rows leaves the range as it is.
            if (!IsInteractiveDataRow(rowIndex))
            {
                return;
            }

            // The range is rebuilt only when the pointer enters a new row, which avoids a
            // notification on every move within a row.
            if (rowIndex != _selectedEndIndex)
            {
                _selectedEndIndex = rowIndex;

                // The anchor comes from the press. The range grows or shrinks in either direction,
                // and its end is exclusive.
                int begin = System.Math.Min(_selectedStartIndex, _selectedEndIndex);
                int end = System.Math.Max(_selectedStartIndex, _selectedEndIndex);

                SelectedRowsChanged(begin, end + 1, true, SecuritySelectionSource.Pointer);
            }
        }

        /// <summary>
        /// 处理行移动拖拽
        /// </summary>
        private void HandleRowReorderDrag(Point point)
        {
            int insertIndex = CalculateRowInsertIndex(point);
            double ghostTop = CalculateRowGhostTop(point);

            // Skips the redraw when the insert slot and the ghost position are both unchanged, the
            // ghost within 0.1 pixel.
            if (insertIndex == _rowReorderInsertIndex &&
                _dataProvider.RowReorderInsertIndex == insertIndex &&
                _dataProvider.RowReorderSourceIndex == _rowReorderSourceIndex &&
                System.Math.Abs(_dataProvider.RowReorderGhostTop - ghostTop) < 0.1)
            {
                return;
            }

            _rowReorderInsertIndex = insertIndex;
            _dataProvider.RowReorderInsertIndex = insertIndex;
            _dataProvider.RowReorderSourceIndex = _rowReorderSourceIndex;
            _dataProvider.RowReorderGhostTop = ghostTop;
            _backgroundControl.InvalidateVisual();

            // Both layers are redrawn because the ghost row moves across rows painted by both.
            _owner.ReplotSpecificRows(null);
        }

        /// <summary>
        /// 尝试提交行重排
        /// </summary>
        private bool TryCommitRowReorder()
        {
            // Re-checks the source against the current row count and the enable flag, because
            // either can change between press and release.
            if (_rowReorderSourceIndex < 0 || 
                _rowReorderSourceIndex >= _dataProvider.DisplayedDataOrder.Count ||
                !_dataProvider.RowReorderEnabled)
            {
                return false;
            }

            int insertIndex = _rowReorderInsertIndex;
            if (!IsMeaningfulRowReorder(_rowReorderSourceIndex, insertIndex))
            {
                return false;
            }

            Security security = _dataProvider.DisplayedDataOrder[_rowReorderSourceIndex];
            // Indexes are shifted by OrderBegin to give positions in the full ordering. For
            // example, OrderBegin 100, source 2 and insert 5 give 102 and 105.
            int oldIndex = _dataProvider.OrderBegin + _rowReorderSourceIndex;
            int newIndex = _dataProvider.OrderBegin + insertIndex;

            // Only a request is raised; the rows are not reordered here.
            _owner.RaiseRowReorderRequested(security, oldIndex, newIndex);
            return true;
        }

        /// <summary>
        /// 判断是否有意义的行重排
        /// </summary>
        private bool IsMeaningfulRowReorder(int sourceIndex, int insertIndex)
        {
            // An insert slot equal to the source or one past it would leave the row where it is.
            // For source 3, slots 3 and 4 are rejected.
            return insertIndex >= 0 &&
                   insertIndex <= _dataProvider.DisplayedDataOrder.Count &&
                   insertIndex != sourceIndex &&
                   insertIndex != sourceIndex + 1;
        }

        /// <summary>
        /// 处理悬停操作
        /// </summary>
        private void HandleMouseHover(Point point, int rowIndex)
        {
            if (IsPointInHeaderArea(point))
            {
                // Remembered so that the first content-area hover afterwards resets the cursor the
                // header set.
                _previousPointIsInHeader = true;
                HandleHeaderAreaHover(point);
            }
            else
            {
                HandleContentAreaHover(point, rowIndex);
                _previousPointIsInHeader = false;
            }
        }

        /// <summary>
        /// 检查点是否在表头区域
        /// </summary>
        private bool IsPointInHeaderArea(Point point)
        {
            // Only a fixed band between 0 and 23 pixels counts as header, and only while the
            // header is shown.
            return point.Y > 0 && point.Y < 23 && !_dataProvider.GridHeaderIsHide;
        }

        /// <summary>
        /// 处理表头区域悬停
        /// </summary>
        private void HandleHeaderAreaHover(Point point)
        {
            // Header hover does nothing when the header allows no sorting, resizing or moving, so
            // _selectedType keeps its previous value.
            if (_dataProvider.ColumnSortable || _dataProvider.ColumnWidthChangeable || _dataProvider.ColumnDraggable)
            {
                ProcessHeaderColumnHover(point);
                // A header move is reported with no security or cell.
                NotifyMouseMoveInHeader(point, null, null);
            }
        }

        /// <summary>
        /// 处理表头列悬停逻辑
        /// </summary>
        private void ProcessHeaderColumnHover(Point point)
        {
            // left accumulates column right edges from 0 across the frozen columns. It is rebased
            // for scrolling when the scrollable part begins.
            double left = 0d;
            int i = -1;
            double frozenWidth = 0d;

            foreach (QuoteField field in _dataProvider.HeaderOrderedColumns)
            {
                i++;

                // IsAtFrozenColumnBoundary only updates left and frozenWidth at the first
                // scrollable column and returns false in every case, so just hidden or undefined
                // columns are skipped here.
                if (ShouldSkipColumn(field) || IsAtFrozenColumnBoundary(i, ref left, ref frozenWidth))
                    continue;

                var columnDef = _dataProvider.ColumnDefinitions[field];
                left += columnDef.width;

                // Scrollable columns hidden under the frozen area, or outside the drawing area by
                // more than _hitWidth, are never hit.
                if (ShouldSkipColumnByPosition(left, frozenWidth, columnDef))
                    continue;

                // Each column reached is recorded before the hit test, so when nothing is hit the
                // fields describe the last column examined.
                SetColumnSelection(field, i, columnDef.width, left);

                // Columns are tested left to right against their right edges, so the first column
                // whose edge, plus the splitter band, passes the pointer wins.
                if (ProcessColumnHoverAction(point, left, field))
                    break;
            }
        }

        private bool ShouldSkipColumn(QuoteField field)
        {
            return _dataProvider.HiddenColumns.Contains(field.FieldID) || 
                   !_dataProvider.ColumnDefinitions.ContainsKey(field);
        }

        private bool IsAtFrozenColumnBoundary(int columnIndex, ref double left, ref double frozenWidth)
        {
            // When the scrollable columns begin, the frozen width is captured and left moves to
            // screen coordinates: the frozen width, minus the horizontal scroll, plus the leading
            // inset.
            if (columnIndex == _dataProvider.FrozenColumnCount)
            {
                frozenWidth = left;
                left = frozenWidth - _dataProvider.HorizontalOffset + _owner.GetScrollableContentLeadingInset(frozenWidth);
            }
            return false;
        }

        private bool ShouldSkipColumnByPosition(double left, double frozenWidth, 
            Business.SecurityGrid.Definitions.RelatedQuotationDefinition columnDef)
        {
            // left is the column's right edge, so this skips a scrolled column whose edge has not
            // yet cleared the frozen area by _hitWidth.
            if (left < frozenWidth + _hitWidth) return true;
            if (left + columnDef.width < _owner.DrawingArea.Left - _hitWidth) return true;
            if (left - columnDef.width > _owner.DrawingArea.Right + _hitWidth) return true;
            return false;
        }

        private void SetColumnSelection(QuoteField field, int columnIndex, int width, double right)
        {
            // _selectedFieldIndex indexes HeaderOrderedColumns, hidden columns included, matching
            // the index used by HandleColumnHeaderDrag.
            _selectedFieldIndex = columnIndex;
            _selectedFieldWidth = width;
            _selectedFieldRight = right;
            _selectedField = field;
        }

        private bool ProcessColumnHoverAction(Point point, double left, QuoteField field)
        {
            // The body test comes first. With _hitWidth 3 and a right edge of 200, X below 197 is
            // the header body and X from 197 up to 203 is the splitter.
            if (IsInColumnHeaderArea(point, left))
            {
                HandleColumnHeaderHover(field, left);
                return true;
            }

            if (IsInColumnSplitterArea(point, left))
            {
                HandleColumnSplitterHover(field);
                return true;
            }

            return false;
        }

        private bool IsInColumnHeaderArea(Point point, double left)
        {
            return point.X < left - _hitWidth;
        }

        private bool IsInColumnSplitterArea(Point point, double left)
        {
            return point.X < left + _hitWidth;
        }

        /// <summary>
        /// 处理列头悬停
        /// </summary>
        private void HandleColumnHeaderHover(QuoteField field, double left)
        {
            bool isSortableField = IsSortableHeaderField(field);

            // The MiniTrend column never sorts or moves.
            if (field.Equals(QuoteFields.MiniTrend))
            {
                SetCursorAndType(ArrowCursor, MouseSelectedType.None);
            }
            else if (IsHeaderSortRestoreField(field))
            {
                SetCursorAndType(HandCursor, MouseSelectedType.HeaderColumn);
            }
            else if (field.FieldID != 0 && (isSortableField || _dataProvider.ColumnDraggable))
            {
                SetCursorAndType(
                    isSortableField ? HandCursor : ColumnMoveCursor,
                    MouseSelectedType.HeaderColumn);
                _draggedHeadMiddlePointX = left - _selectedFieldWidth / 2;
            }
            else
            {
                SetCursorAndType(ArrowCursor, MouseSelectedType.None);
            }
        }

        private bool IsSortableHeaderField(QuoteField field)
        {
            // ID 0 fields never sort. A null or empty CanSortFileds means every other field may
            // sort.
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
            // No header acts as a restore button when restoring is off or the sort is already the
            // default.
            if (!_dataProvider.HeaderSortRestoreEnabled || IsCurrentSortDefault())
            {
                return false;
            }

            return field.Equals(GetHeaderSortRestoreField());
        }

        /// <summary>
        /// Both the field and the order must match the defaults.
        /// </summary>
        private bool IsCurrentSortDefault()
        {
            return _dataProvider.SortField.Equals(_dataProvider.DefaultSortField)
                && _dataProvider.SortOrderType == _dataProvider.DefaultSortOrderType;
        }

        /// <summary>
        /// The restore field is the first visible column that is the zero field, the name or one of
        /// the code fields. If there is none the result is QuoteFields.zero.
        /// </summary>
        private QuoteField GetHeaderSortRestoreField()
        {
            foreach (QuoteField field in _dataProvider.HeaderOrderedColumns)
            {
                if (_dataProvider.HiddenColumns.Contains(field.FieldID))
                {
                    continue;
                }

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

        /// <summary>
        /// 处理列拆分线悬停
        /// </summary>
        private void HandleColumnSplitterHover(QuoteField field)
        {
            // The splitter is active only when widths can change. Its minimum width is fixed here
            // on hover, not during the drag.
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

        /// <summary>
        /// 处理内容区域悬停
        /// </summary>
        private void HandleContentAreaHover(Point point, int rowIndex)
        {
            // Only the right and bottom edges of the drawing area are checked, so the header band
            // falls through to this test when the header is hidden.
            if (IsPointInDrawingArea(point))
            {
                if (!IsInteractiveDataRow(rowIndex))
                {
                    // Empty space and reference rows get no highlight and no row press handling.
                    _selectedType = MouseSelectedType.None;
                    SetCursor(ArrowCursor);
                    ClearMouseOverColor();
                    return;
                }

                _selectedType = MouseSelectedType.SecurityRow;

                // The arrow is reset coming from the header, where a column cursor may still be
                // showing, and always when reordering is enabled.
                if (_previousPointIsInHeader)
                {
                    SetCursor(ArrowCursor);
                }
                else if (_dataProvider.RowReorderEnabled)
                {
                    SetCursor(ArrowCursor);
                }
                // Hover and row moves are reported only for valid data rows, with the point given
                // in content coordinates.
                if (IsValidRowIndex(rowIndex))
                {
                    NotifyRowMouseMove(point, rowIndex);
                }

                UpdateRowHoverEffect(rowIndex);
            }
        }

        /// <summary>
        /// 检查点是否在绘图区域
        /// </summary>
        private bool IsPointInDrawingArea(Point point)
        {
            return point.X < _owner.DrawingArea.Right && point.Y < _owner.DrawingArea.Bottom;
        }

        /// <summary>
        /// 更新行悬停效果
        /// </summary>
        private void UpdateRowHoverEffect(int rowIndex)
        {
            // Non-interactive rows clear the hover instead of highlighting.
            if (!IsInteractiveDataRow(rowIndex))
            {
                ClearMouseOverColor();
                return;
            }

            int oldMouseEnterIndex = _dataProvider.MouseEnterRowIndex;
            // Redraws only when the hovered row changes.
            if (rowIndex != oldMouseEnterIndex)
            {
                _dataProvider.MouseEnterRowIndex = rowIndex;
                _backgroundControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// 检查行索引是否有效
        /// </summary>
        private bool IsValidRowIndex(int rowIndex)
        {
            return rowIndex >= 0 && rowIndex < _dataProvider.DisplayedDataOrder.Count;
        }

        /// <summary>
        /// 检查是否可参与常规交互
        /// </summary>
        private bool IsInteractiveDataRow(int rowIndex)
        {
            // A valid index, below RowCount, and not a reference row. This gate applies to click,
            // hover and drag selection.
            return IsValidRowIndex(rowIndex) && rowIndex < _dataProvider.RowCount && !_dataProvider.ReferenceRowIndexes.Contains(rowIndex);
        }

        /// <summary>
        /// 计算行索引
        /// </summary>
        private int CalculateRowIndex(Point point)
        {
            // Subtracts the header height when the header is shown. With a header of 24 and a row
            // height of 20, Y 70 gives 46 and row 2; Y above the content gives -1.
            double contentAreaY = GetContentAreaY(point);

            if (contentAreaY >= 0)
            {
                // Results past the last row are not capped here; callers check them with
                // IsValidRowIndex or IsInteractiveDataRow.
                return (int)(contentAreaY / _dataProvider.RowHeight);
            }
            return -1;
        }

        /// <summary>
        /// 将绘制坐标转换为内容坐标
        /// </summary>
        private double GetContentAreaY(Point point)
        {
            // Same header rule as CalculateRowIndex, so row math and ghost math agree.
            double headerOffset = _dataProvider.GridHeaderIsHide ? 0 : _dataProvider.HeaderHeight;
            return point.Y - headerOffset;
        }

        /// <summary>
        /// 将绘制点转换为内容区坐标点
        /// </summary>
        private Point ToContentAreaPoint(Point point)
        {
            return new Point(point.X, GetContentAreaY(point));
        }

        /// <summary>
        /// 计算拖拽时的目标插入索引
        /// </summary>
        private int CalculateRowInsertIndex(Point point)
        {
            // The pointer picks the nearest boundary between rows. Content Y 46 with rows of 20
            // gives 2.3, so slot 2; 50 gives 2.5, rounded away from zero to slot 3. The result is
            // clamped to 0 through the row count, so a drop below the last row means after it.
            double contentAreaY = GetContentAreaY(point);
            if (contentAreaY <= 0)
            {
                return 0;
            }

            return System.Math.Clamp(
                (int)System.Math.Round(contentAreaY / _dataProvider.RowHeight, System.MidpointRounding.AwayFromZero),
                0,
                _dataProvider.DisplayedDataOrder.Count);
        }

        /// <summary>
        /// 计算拖拽虚拟行顶边绘制位置
        /// </summary>
        private double CalculateRowGhostTop(Point point)
        {
            double contentAreaY = GetContentAreaY(point);
            // Keeps the grab offset, then clamps the ghost between the first and last row tops.
            // For example, Y 46 with offset 6 gives 40.
            double ghostTop = contentAreaY - _rowReorderPointerOffsetY;
            double maxTop = System.Math.Max(0d, _dataProvider.RowHeight * System.Math.Max(0, _dataProvider.DisplayedDataOrder.Count - 1));
            return System.Math.Clamp(ghostTop, 0d, maxTop);
        }

        /// <summary>
        /// 判断是否可进入行移动拖拽
        /// </summary>
        private bool CanStartRowReorder(int rowIndex)
        {
            // Checks the enable flag, a valid index and that the row is not a reference row.
            return _dataProvider.RowReorderEnabled && IsValidRowIndex(rowIndex) && !_dataProvider.ReferenceRowIndexes.Contains(rowIndex);
        }

        /// <summary>
        /// 根据当前拖拽类型更新光标
        /// </summary>
        private void UpdateActiveDragCursor()
        {
            switch (_dragOperation)
            {
                case MouseSelectedType.HeaderColumn:
                    // The header cursor matches what a header drag can do right now.
                    SetCursor(_dataProvider.ColumnDraggable ? ColumnMoveCursor : ArrowCursor);
                    break;
                case MouseSelectedType.SecurityRow:
                    SetCursor((_rowReorderSourceIndex >= 0 && _dataProvider.RowReorderEnabled) ? HandCursor : ArrowCursor);
                    break;
                case MouseSelectedType.ColumnSplitter:
                    SetCursor(ColumnResizeCursor);
                    break;
                default:
                    SetCursor(ArrowCursor);
                    break;
            }
        }

        /// <summary>
        /// 切换行选择状态（Ctrl多选）
        /// </summary>
        private void ToggleRowSelection(int rowIndex, bool needReplot)
        {
            if (!IsInteractiveDataRow(rowIndex))
            {
                return;
            }

            // A snapshot taken so that an event is raised only when the security list actually
            // changes.
            var beforeSelection = new List<Security>(_dataProvider.SelectedSecurities);
            var rowSecurity = _dataProvider.DisplayedDataOrder[rowIndex];

            if (_dataProvider.SelectedRowIndexes.Contains(rowIndex))
            {
                // 取消选中
                _dataProvider.SelectedRowIndexes.Remove(rowIndex);
                // Removes every entry equal to the row's security under ==, so duplicates go too.
                _dataProvider.SelectedSecurities.RemoveAll(security => security == rowSecurity);
            }
            else
            {
                // 添加选中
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

            // The compare is in order, so reordering alone also counts as a change.
            if (!_dataProvider.SelectedSecurities.SequenceEqual(beforeSelection))
            {
                _owner.RaiseNotifyHostEvent(
                    PaintGridEventType.SecTablSelChged,
                    _owner,
                    new SelectedSecuritiesArgs(_dataProvider.SelectedSecurities, rowIndex, SecuritySelectionSource.Pointer)
                );
            }
        }

        /// <summary>
        /// 行选择变化处理
        /// </summary>
        private void SelectedRowsChanged(int begin, int end, bool needReplot, SecuritySelectionSource selectionSource = SecuritySelectionSource.Pointer)
        {
            // The old lists are copied because they are cleared and refilled in place below.
            var beforeRowIndexes = new HashSet<int>(_dataProvider.SelectedRowIndexes);
            var beforeSecurities = new List<Security>(_dataProvider.SelectedSecurities);

            _dataProvider.SelectedRowIndexes.Clear();
            _dataProvider.SelectedSecurities.Clear();

            // 添加新范围内的行
            for (int i = begin; i < end; i++)
            {
                // Indexes outside the displayed rows are skipped, so a range running past the end
                // selects only what exists.
                if (i < _dataProvider.DisplayedDataOrder.Count && i >= 0)
                {
                    _dataProvider.SelectedRowIndexes.Add(i);
                    beforeRowIndexes.Add(i);
                    _dataProvider.SelectedSecurities.Add(_dataProvider.DisplayedDataOrder[i]);
                }
            }

            if (needReplot)
            {
                _backgroundControl.InvalidateVisual();
            }

            // 发送通知
            if (!_dataProvider.SelectedSecurities.SequenceEqual(beforeSecurities))
            {
                _owner.RaiseNotifyHostEvent(
                    PaintGridEventType.SecTablSelChged,
                    _owner,
                    new SelectedSecuritiesArgs(_dataProvider.SelectedSecurities, begin, selectionSource)
                );
            }
        }

        /// <summary>
        /// 设置光标
        /// </summary>
        private void SetCursor(Cursor cursor)
        {
            // The cursor is not applied here; a GridCursorChanged event carries it to the host.
            _owner.RaiseNotifyHostEvent(
                PaintGridEventType.GridCursorChanged,
                _owner,
                new GridCursorArgs(cursor));
        }

        /// <summary>
        /// 设置光标和选中类型
        /// </summary>
        private void SetCursorAndType(Cursor cursor, MouseSelectedType selectedType)
        {
            SetCursor(cursor);
            // The cursor is raised before the type is set, but both follow from the same hover
            // result.
            _selectedType = selectedType;
        }

        /// <summary>
        /// 设置列的最小宽度
        /// </summary>
        private void SetColumnMinWidth(QuoteField field)
        {
            // The name column and a zero-ID column whose display name equals _filterFieldName get
            // their own minimums. All others use _otherFieldMinWidth.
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

        /// <summary>
        /// 列宽变化处理
        /// </summary>
        private void ColumnWidthChanged(int width)
        {
            // Raised on every drag step that changes the width, with the width already clamped.
            if (_selectedField != null)
            {
                var e = new ColumnArgs(_selectedField, _selectedFieldIndex) { ColumnWidth = width };
                _owner.RaiseNotifyHostEvent(PaintGridEventType.ColumnWidthChanged, _owner, e);
            }
        }

        /// <summary>
        /// 通知表头区域鼠标移动
        /// </summary>
        private void NotifyMouseMoveInHeader(Point point, Security security, IPaintGridCellModel securityNameCellModel)
        {
            // Shared by header and row moves; the header passes null for the security and cell.
            var e = new MouseMoveArgs(security, point, securityNameCellModel);
            _owner.RaiseNotifyHostEvent(PaintGridEventType.MouseMove, _owner, e);
        }

        /// <summary>
        /// 通知行区域鼠标移动
        /// </summary>
        private void NotifyRowMouseMove(Point point, int rowIndex)
        {
            var security = _dataProvider.DisplayedDataOrder[rowIndex];
            IPaintGridCellModel securityNameCellModel = null;
            // The name cell is included only if the provider returns row data with a security_name
            // entry; otherwise null is sent.
            if (_dataProvider.TryGetRowData(rowIndex, security, out var rowData))
            {
                if (rowData.TryGetValue(QuoteFields.security_name.FieldID, out var securityNameCell))
                {
                    securityNameCellModel = securityNameCell;
                }
            }

            NotifyMouseMoveInHeader(ToContentAreaPoint(point), security, securityNameCellModel);
        }

        #endregion

        #region 字段
        /// <summary>
        /// The result of the last hover: what a press would act on.
        /// </summary>
        private MouseSelectedType _selectedType = MouseSelectedType.None;
        /// <summary>
        /// X at the last left press, used to tell a header click from a drag.
        /// </summary>
        private double _lastMouseX;
        private int _selectedFieldWidth;
        /// <summary>
        /// Right edge in screen coordinates of the column last hit on hover.
        /// </summary>
        private double _selectedFieldRight;
        private QuoteField _selectedField;
        private bool _isFirstColumnOrderChange;
        private double _draggedHeadMiddlePointX;
        /// <summary>
        /// Column before which, in list order, the dragged column is inserted on release; null when
        /// no move is pending.
        /// </summary>
        private QuoteField _targetFeild;

        // 拖拽状态字段
        private bool _isDragging;
        private Point _dragStartPoint;
        /// <summary>
        /// The kind of drag fixed at press time, which stays the same until release even if hover
        /// would change.
        /// </summary>
        private MouseSelectedType _dragOperation;
        private int _dragStartFieldWidth;
        private double _dragStartFieldRight;
        private double _dragStartMouseX;
        
        // 行选择相关
        private int _selectedStartIndex = -1;
        /// <summary>
        /// The anchor and the moving end of range selection; -1 means none.
        /// </summary>
        private int _selectedEndIndex = -1;
        /// <summary>
        /// The row armed for reorder at press time; -1 means no reorder is pending.
        /// </summary>
        private int _rowReorderSourceIndex = -1;
        private int _rowReorderInsertIndex = -1;
        
        // 字段索引
        private int _selectedFieldIndex = -1;
        
        // 上一个悬停点是否在表头
        private bool _previousPointIsInHeader;
        
        // 列最小宽度
        private int _columnMinWidth;
        /// <summary>
        /// Pixel offset of the pointer within the grabbed row, between 0 and the row height.
        /// </summary>
        private double _rowReorderPointerOffsetY;

        /// <summary>
        /// Minimum column widths in pixels that a splitter drag can reach, chosen per field by
        /// SetColumnMinWidth.
        /// </summary>
        private readonly int _nameFieldMinWidth = 70;
        private readonly int _otherFieldMinWidth = 36;
        private readonly int _filterFieldMinWidth = 60;
        private readonly string _filterFieldName = "筛选";
        /// <summary>
        /// Tolerance in pixels around column edges for splitter hits and for the column-move start.
        /// </summary>
        private readonly int _hitWidth = 3;

        // 依赖的父控件和数据提供者
        private readonly DrawingGrid _owner;
        /// <summary>
        /// The grid's shared state: the rows, the columns and the selection, hover and reorder
        /// fields that this handler writes.
        /// </summary>
        private readonly GridDataProvider _dataProvider;
        private readonly BackgroundControl _backgroundControl;
        private readonly ColumnDragControl _columnDragControl;
        #endregion
    }
}
