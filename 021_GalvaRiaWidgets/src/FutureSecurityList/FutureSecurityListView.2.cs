/*
 * Shows a scrollable, virtualised list of securities: a fixed header row of name, configurable
 * field columns and price, above a body canvas whose height covers every source row. The body
 * reuses a small pool of row presenters. ApplyWindow hands it a window of row states starting at
 * some source index, and each presenter is moved to that row's absolute position. Scrolling
 * reports the visible index range through VisibleRangeChanged so the owner can send a new window.
 * The view also handles single selection, arrow and page keys, row context menus and
 * drag-to-reorder with a ghost row, shifted neighbours and auto-scroll. The owner supplies the
 * menus and decides whether a reorder is applied.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Automation.Peers;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Widgets.FutureSecurityList;

internal sealed class FutureSecurityListView : Grid
{
    /// <summary>
    /// Height of a row's own content; the spacing between rows is added separately in ROW_HEIGHT.
    /// </summary>
    public const double ROW_ITEM_HEIGHT = 43;
    public const double HEADER_HEIGHT = 34;
    /// <summary>
    /// Read from the theme metric once, when the type is first used, and shared by every instance.
    /// </summary>
    private static readonly double RowVerticalSpace = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapXs);
    /// <summary>
    /// Vertical pitch from one row's top to the next. All index-to-offset maths in this class
    /// multiplies or divides by this value.
    /// </summary>
    public static double ROW_HEIGHT => ROW_ITEM_HEIGHT + ROW_VERTICAL_SPACE;
    public static double ROW_VERTICAL_SPACE => RowVerticalSpace;
    /// <summary>
    /// Distance in pixels, on either axis, that the pointer must move after a press before a
    /// pending drag becomes a real drag.
    /// </summary>
    private const double DragStartThreshold = 6;
    /// <summary>
    /// Height of the band inside each edge of the viewport where a dragged row makes the list
    /// scroll.
    /// </summary>
    private const double DragAutoScrollThreshold = 28;
    /// <summary>
    /// SetLayout writes a debug log line when it takes at least this many milliseconds, or whenever
    /// it rebuilt a row.
    /// </summary>
    private const double PerfLogThresholdMs = 8;
    private static double DragAutoScrollStep => ROW_HEIGHT;
    private static readonly Cursor DefaultCursor = new(StandardCursorType.Arrow);
    private static readonly Cursor RowDragCursor = new(StandardCursorType.Hand);

    /// <summary>
    /// Header and body controls are built once in the constructor. Only the field header columns
    /// are rebuilt later, in ApplyHeaderFieldSlots.
    /// </summary>
    private readonly Border _headerHost;
    private readonly Grid _headerGrid;
    private readonly TextBlock _tbkName;
    private readonly Grid _fieldHeaderGrid;
    private readonly TextBlock _tbkPrice;
    private readonly Button _settingsButton;
    private readonly ScrollViewer _scrollViewer;
    private readonly SecurityListRowStretchCanvas _bodyCanvas;
    private readonly Border _dragInsertIndicator;
    /// <summary>
    /// The field slots the header columns were last built from, kept so a layout with the same
    /// fields only updates the column widths.
    /// </summary>
    private IReadOnlyList<SecurityListFieldSlot> _headerFieldSlots = [];
    /// <summary>
    /// Parallel lists indexed by buffer position: _rows[i] shows source row _firstIndex + i, and
    /// _rowStates[i] is the last state applied to it. Both lists only grow.
    /// </summary>
    private readonly List<SecurityListRowPresenter> _rows = new();
    private readonly List<SecurityRowState> _rowStates = new();
    /// <summary>
    /// _visibleRowCount is how many buffer rows the current window uses, _sourceCount is the total
    /// number of source rows, and _firstIndex is the source index of buffer row 0.
    /// </summary>
    private int _visibleRowCount;
    private int _sourceCount;
    private int _firstIndex;
    /// <summary>
    /// Selection is held as a source index, not a buffer index, so it survives scrolling; -1 means
    /// nothing is selected.
    /// </summary>
    private int _selectedIndex = -1;
    private FxContextMenu? _activeRowContextMenu;
    /// <summary>
    /// A press on a draggable row sets _isDragPending. Moving past the threshold clears it and sets
    /// _isDraggingRow; ResetRowDragState clears both.
    /// </summary>
    private bool _isDragPending;
    private bool _isDraggingRow;
    /// <summary>
    /// Source index of the row being dragged and the insertion index under the pointer. The
    /// insertion index can equal _sourceCount, meaning after the last row.
    /// </summary>
    private int _dragSourceIndex = -1;
    private int _dragInsertIndex = -1;
    private Point _dragStartPoint;
    private IPointer? _dragPointer;
    private Control? _dragCaptureControl;
    private SecurityListRowPresenter? _dragGhost;
    /// <summary>
    /// Vertical distance from the top of the pressed row to the pointer, so the ghost keeps the
    /// same grip point while it follows the pointer.
    /// </summary>
    private double _dragPointerOffsetInRow;
    private SecurityListColumnLayout _currentLayout;
    /// <summary>
    /// Insertion index the row shifts were last computed for; -1 forces UpdateShiftedRowsVisual to
    /// recompute.
    /// </summary>
    private int _lastShiftedInsertIndex = -1;
    /// <summary>
    /// -1 until a width has been synced; any non-positive value makes callers fall back to
    /// Bounds.Width.
    /// </summary>
    private double _lastSyncedRowWidth = -1;
    private bool _hasVerticalScrollbar;
    /// <summary>
    /// Width taken off the content for the vertical scrollbar. It is -1 before the first toggle,
    /// which GetStableContentWidth treats as 0.
    /// </summary>
    private double _lastScrollbarPad = -1;

    // ── Events ──

    public event Action<int, int>? VisibleRangeChanged;
    public event Action<Control>? FieldSettingsRequested;
    public event Action<int>? SelectedIndexChanged;
    /// <summary>
    /// Given a row index and a callback that closes the active menu, returns the menu to show, or
    /// null to show none.
    /// </summary>
    public Func<int, Action, Task<FxContextMenu?>>? RowContextMenuProviderAsync { get; set; }
    /// <summary>
    /// Decides per source index whether a drag may start. With no provider set, no row can be
    /// dragged.
    /// </summary>
    public Func<int, bool>? RowDragAllowedProvider { get; set; }
    /// <summary>
    /// Called with source and insertion index when a drag is dropped. Returning false makes the
    /// view restore the selection to the source row.
    /// </summary>
    public Func<int, int, Task<bool>>? RowReorderRequestedAsync { get; set; }
    /// <summary>
    /// Width that rows receive, which is the control width minus any scrollbar compensation.
    /// </summary>
    public double ViewportWidth => GetStableContentWidth(Bounds.Width);

    // ── Constructor ──

    public FutureSecurityListView()
    {
        // Focusable so that OnKeyDown receives arrow and page keys. The row press handler calls
        // Focus() for the same reason.
        ClipToBounds = true;
        Focusable = true;
        this.SetControl("行情列表", "展示合约名称、代码、现价和涨跌幅", AutomationControlType.List);
        this.SetBackgroundKey("Brush.SurfaceSecondary");

        // Row 0 holds the header at its own height; row 1 gives the scroll viewer the rest.
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));

        _tbkName = MakeHeaderText("名称", HorizontalAlignment.Left);
        _tbkPrice = MakeHeaderText("现价", HorizontalAlignment.Right);
        _settingsButton = BuildSettingsButton();
        _tbkName.SetContent("名称列", "行情列表合约名称和代码列", AutomationControlType.Text);
        _tbkPrice.SetContent("现价列", "行情列表现价列", AutomationControlType.Text);

        _fieldHeaderGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };

        _headerGrid = new FxGrid
        {
            Margin = new Thickness(0),
            UseLayoutRounding = false
        };
        // Header columns: name (auto at first, fixed by SetLayout), field headers (star) and price
        // (auto at first, fixed by SetLayout).
        _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid nameContainer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        nameContainer.AddChild(_tbkName, 0);
        nameContainer.AddChild(_settingsButton, 1);
        _headerGrid.AddChild(nameContainer, 0);
        _headerGrid.AddChild(_fieldHeaderGrid, 1);
        _headerGrid.AddChild(_tbkPrice, 2);

        _headerHost = new FxBorder
        {
            Height = HEADER_HEIGHT,
            Child = _headerGrid,
            ClipToBounds = true,
            Background = Brushes.Transparent,
        };
        _headerHost.SetBackgroundKey("Brush.SurfaceSecondary");
        // Sets the initial padding with no scrollbar compensation. OnScrollViewerPropertyChanged
        // adds the compensation later, so the header columns line up with the narrower body.
        UpdateHeaderContentPadding();

        // Body canvas — full-width overflow clip container for absolute positioning
        _bodyCanvas = new SecurityListRowStretchCanvas
        {
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _bodyCanvas.SetBackgroundKey("Brush.SurfaceSecondary");
        _dragInsertIndicator = new FxBorder
        {
            Height = 2,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        _dragInsertIndicator.SetBackgroundKey("Brush.TextActive");
        // The indicator is the canvas's first child, so row presenters added later sit above it in
        // child order.
        _bodyCanvas.Children.Add(_dragInsertIndicator);

        // ScrollViewer — vertical only
        _scrollViewer = new FxScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = _bodyCanvas
        };
        _scrollViewer.SetBackgroundKey("Brush.SurfaceSecondary");
        // Offset changes drive NotifyVisibleRange, and viewport changes drive the scrollbar
        // compensation for header and row widths.
        _scrollViewer.ScrollChanged += OnScrollChanged;
        _scrollViewer.PropertyChanged += OnScrollViewerPropertyChanged;

        Children.Add(_headerHost);
        Children.Add(_scrollViewer);
        SetRow(_scrollViewer, 1);
    }

    // ── Public API ──

    public void ApplyWindow(SecurityListVisibleWindowState window)
    {
        // The totals and first index are stored before any row is updated, because UpdateRow
        // positions rows and checks selection using them.
        _sourceCount = window.SourceCount;
        _firstIndex = window.FirstIndex;
        // Sizes the canvas for the whole source list rather than the window, so the scroll extent
        // matches the full list while only a few presenters exist.
        _bodyCanvas.SetContentHeight(GetBodyCanvasHeight(window.SourceCount));
        UpdateDragIndicatorWidth(_lastSyncedRowWidth > 0 ? _lastSyncedRowWidth : Bounds.Width);
        int incomingRowCount = window.VisibleRowCount;
        // Also grows the row pool and pulls the selection back into range when the source has
        // shrunk.
        SetVisibleRowCount(incomingRowCount);

        for (int i = 0; i < incomingRowCount; i++)
        {
            UpdateRow(i, window.Rows[i]);
        }

        // Hide excess rows
        for (int i = incomingRowCount; i < _rows.Count; i++)
        {
            // Buffer rows beyond the window stay in the canvas but are hidden, so they can be
            // reused when a later window is larger.
            _rows[i].Root.IsVisible = false;
        }

        UpdateListAutomationMetadata();
        // After a new window arrives the buffer rows map to different source indices, so the
        // cached shift is cleared and the offsets are worked out again for the rows now shown.
        if (_isDraggingRow)
        {
            _lastShiftedInsertIndex = -1;
            UpdateShiftedRowsVisual();
        }
    }

    /// <summary>
    /// Marks each non-empty buffer row as Empty and blanks its display. Rows already Empty are
    /// skipped, and because the stored state changes, the next UpdateRow with real data applies it
    /// again.
    /// </summary>
    public void ClearRows()
    {
        for (int i = 0; i < _rows.Count; i++)
        {
            if (_rowStates[i] != SecurityRowState.Empty)
            {
                _rowStates[i] = SecurityRowState.Empty;
                _rows[i].Apply(SecurityRowDisplay.Empty);
            }
        }
    }

    /// <summary>
    /// Turns the scroll offset into a row range and raises VisibleRangeChanged.
    /// </summary>
    public void NotifyVisibleRange()
    {
        double offsetY = _scrollViewer.Offset.Y;
        double viewportH = _scrollViewer.Viewport.Height;
        double boundsH = _scrollViewer.Bounds.Height;

        // Before the first layout pass Viewport can be zero, so the scroll viewer's own height is
        // tried next; if that is also zero nothing is reported.
        if (viewportH <= 0)
        {
            viewportH = boundsH;
        }

        if (viewportH <= 0)
        {
            return;
        }

        // Example with a pitch of 50: offset 120 and viewport 300 give firstIdx 2 and count
        // (420/50)+1 = 9. The count is measured from row 0, not from firstIdx, and is one more
        // than the index of the row at the viewport bottom.
        int firstIdx = (int)(offsetY / ROW_HEIGHT);
        int count = (int)((offsetY + viewportH) / ROW_HEIGHT) + 1;
        VisibleRangeChanged?.Invoke(firstIdx, count);
    }

    public int SelectedIndex => _selectedIndex;

    /// <summary>
    /// A negative index clears the selection without raising SelectedIndexChanged, whatever
    /// notifySelectionChanged is.
    /// </summary>
    public void SetSelectedIndex(int rowIndex, bool notifySelectionChanged)
    {
        if (rowIndex < 0)
        {
            _selectedIndex = -1;
            RefreshSelectionVisuals();
            return;
        }
        // Clamped into the source range when the source is known; with no rows yet the index is
        // kept as given.
        int normalizedIndex = _sourceCount > 0
            ? Math.Clamp(rowIndex, 0, _sourceCount - 1)
            : rowIndex;
        bool changed = ApplySelectedIndex(normalizedIndex);
        // With notifySelectionChanged set, the event fires even if the index was already selected,
        // so callers can force a notification.
        if (!changed && !notifySelectionChanged)
        {
            return;
        }
        if (notifySelectionChanged)
        {
            SelectedIndexChanged?.Invoke(normalizedIndex);
        }
    }

    /// <summary>
    /// Scrolls by the least amount that brings the row's content into view: up to the row top if it
    /// is above, down so its bottom touches the viewport bottom if it is below.
    /// </summary>
    public void ScrollIntoView(int rowIndex)
    {
        if (rowIndex < 0)
        {
            return;
        }
        double viewportH = _scrollViewer.Viewport.Height > 0 ? _scrollViewer.Viewport.Height : _scrollViewer.Bounds.Height;
        if (viewportH <= 0)
        {
            return;
        }
        double rowTop = rowIndex * ROW_HEIGHT;
        // Uses ROW_ITEM_HEIGHT, so the row's trailing gap may stay outside the viewport. Example
        // with a pitch of 50: row 10 spans 500 to 543, and with offset 0 and viewport 300 the
        // target is 243.
        double rowBottom = rowTop + ROW_ITEM_HEIGHT;
        double currentOffset = _scrollViewer.Offset.Y;
        double viewBottom = currentOffset + viewportH;
        double targetOffset = currentOffset;
        if (rowTop < currentOffset)
        {
            targetOffset = rowTop;
        }
        else if (rowBottom > viewBottom)
        {
            targetOffset = Math.Max(0, rowBottom - viewportH);
        }
        // Moves smaller than half a pixel are ignored so rounding does not cause needless scroll
        // events.
        if (Math.Abs(targetOffset - currentOffset) > 0.5)
        {
            _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, targetOffset);
        }
    }

    /// <summary>
    /// Applies column widths to the header and to every pooled row. The quick path handles a layout
    /// whose column widths match the current layout and whose total differs by under half a pixel:
    /// it only updates the body row width and does not replace _currentLayout.
    /// </summary>
    public void SetLayout(SecurityListColumnLayout layout)
    {
        bool widthsChanged = !_currentLayout.HasSameColumnWidths(layout);

        if (!widthsChanged && Math.Abs(layout.TotalWidth - _currentLayout.TotalWidth) < 0.5)
        {
            SetBodyRowWidth(layout.TotalWidth);
            return;
        }

        long startTimestamp = Stopwatch.GetTimestamp();
        _currentLayout = layout;
        SetBodyRowWidth(layout.TotalWidth);

        // Only the total width changed here; the header and rows already have the right columns.
        if (!widthsChanged)
        {
            return;
        }
        _headerGrid.ColumnDefinitions[0].Width = new GridLength(layout.NameColumnWidth);
        _headerGrid.ColumnDefinitions[2].Width = new GridLength(layout.PriceColumnWidth);
        ApplyHeaderFieldSlots(layout);

        double contentWidth = layout.TotalWidth;
        int rebuiltRows = 0;
        for (int i = 0; i < _rows.Count; i++)
        {
            SecurityListRowPresenter row = _rows[i];
            // ApplyLayout reports whether the row was rebuilt. A rebuilt row with a non-Empty
            // state is given its display again, and the count feeds the log line.
            bool rebuilt = row.ApplyLayout(layout, ROW_ITEM_HEIGHT);
            if (rebuilt)
            {
                rebuiltRows += 1;
            }
            if (rebuilt && _rowStates[i] != SecurityRowState.Empty)
            {
                row.Apply(_rowStates[i].Display);
            }
        }
        // Recorded so the ghost row, the indicator and ApplyWindow use the layout width rather
        // than Bounds.Width.
        _lastSyncedRowWidth = contentWidth;
        UpdateDragIndicatorWidth(contentWidth);
        double elapsedMs = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
        if (rebuiltRows > 0 || elapsedMs >= PerfLogThresholdMs)
        {
            LogHelper.Quote.LogDebug(
                $"[FutureSecurityListPerf] View.SetLayout elapsedMs={elapsedMs:F2}, rows={_rows.Count}, rebuiltRows={rebuiltRows}, " +
                $"slots={layout.FieldSlots.Count}, totalWidth={layout.TotalWidth:F1}, fieldWidth={layout.FieldColumnWidth:F1}");
        }
    }

    /// <summary>
    /// Passes the compensated width to the canvas before the base arrange lays out the children,
    /// then records it once it is over half a pixel.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        double width = GetStableContentWidth(finalSize.Width);
        SetBodyRowWidth(width);
        Size result = base.ArrangeOverride(finalSize);
        if (width > 0.5)
        {
            SyncRowWidths(width);
        }
        return result;
    }

    // ── Height calculation ──

    private static double GetBodyCanvasHeight(int sourceCount)
    {
        if (sourceCount <= 0)
        {
            return 0;
        }
        // Rows are spaced by the gap between them, so the last row's trailing gap is left off.
        // Three rows give 3 * ROW_HEIGHT - ROW_VERTICAL_SPACE; no rows gives 0.
        return sourceCount * ROW_HEIGHT - ROW_VERTICAL_SPACE;
    }

    /// <summary>
    /// Changes under half a pixel are ignored, which stops arrange passes that repeat the same
    /// width from touching the canvas and indicator again.
    /// </summary>
    private void SyncRowWidths(double width)
    {
        if (Math.Abs(width - _lastSyncedRowWidth) < 0.5)
        {
            return;
        }
        _lastSyncedRowWidth = width;
        SetBodyRowWidth(width);
        UpdateDragIndicatorWidth(width);
    }

    // ── Events ──

    private void OnScrollViewerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only Viewport changes matter here; every other scroll viewer property is ignored.
        if (e.Property != ScrollViewer.ViewportProperty)
        {
            return;
        }
        double viewportWidth = _scrollViewer.Viewport.Width;
        if (viewportWidth <= 0)
        {
            return;
        }
        // The scrollbar counts as shown when the extent is taller than the viewport by more than
        // half a pixel. Work is done only when this differs from the last result.
        bool hasVScroll = _scrollViewer.Extent.Height > _scrollViewer.Viewport.Height + 0.5;
        if (hasVScroll != _hasVerticalScrollbar)
        {
            _hasVerticalScrollbar = hasVScroll;
            // Compensation is the control width minus the viewport width, the space the scrollbar
            // takes. It is stored so GetStableContentWidth keeps subtracting it, and the header
            // gets it as extra right padding.
            double comp = hasVScroll ? Math.Max(0d, Bounds.Width - viewportWidth) : 0d;
            _lastScrollbarPad = comp;
            UpdateHeaderContentPadding(comp);
            SetBodyRowWidth(GetStableContentWidth(Bounds.Width));
        }
    }

    private double GetStableContentWidth(double viewWidth)
    {
        // Before this control has a width, the viewport width is used as is, without compensation.
        if (viewWidth <= 0)
        {
            return Math.Max(0, _scrollViewer.Viewport.Width);
        }
        // Use smoothed scrollbar compensation instead of directly deducting
        // the scrollbar width from available width.  This avoids feedback
        // loops where the width change triggers relayout -> row rebuild ->
        // viewport change -> scrollbar toggle -> width change -> ...
        double comp = _lastScrollbarPad > 0 ? _lastScrollbarPad : 0d;
        return Math.Max(0, viewWidth - comp);
    }

    /// <summary>
    /// Zero or negative widths, which occur before layout, are not passed to the canvas.
    /// </summary>
    private void SetBodyRowWidth(double width)
    {
        if (width <= 0)
        {
            return;
        }
        _bodyCanvas.SetRowWidth(width);
    }

    private void UpdateHeaderContentPadding(double scrollbarPad = 0)
    {
        double horizontal = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingMd);
        // The vertical padding is the sum of two metrics, built as one expression string for the
        // theme evaluator.
        double vertical = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingSm + "+" + ComponentMetricKeys.PaddingXs);
        _headerHost.Padding = new Thickness(horizontal, vertical, horizontal + scrollbarPad, vertical);
    }

    /// <summary>
    /// Negative counts become 0. If the selection now points past the end of the source, it moves
    /// to the last row, or to -1 when the source is empty.
    /// </summary>
    private void SetVisibleRowCount(int count)
    {
        _visibleRowCount = Math.Max(0, count);
        EnsureRowBuffer(_visibleRowCount);
        if (_selectedIndex >= _sourceCount)
        {
            _selectedIndex = _sourceCount - 1;
        }
        UpdateListAutomationMetadata();
    }

    private void UpdateRow(int i, SecurityRowState rowState)
    {
        // Grows the pool when a window has more rows than any before.
        EnsureRowBuffer(i + 1);

        SecurityListRowPresenter row = _rows[i];
        int rowIndex = _firstIndex + i;
        // Rows sit at their absolute source position inside the full-height canvas, so scrolling
        // moves them with the content and they need no offset adjustment.
        Canvas.SetTop(row.Root, (_firstIndex + i) * ROW_HEIGHT);
        row.SetRowIndex(rowIndex);
        row.SetSelected(_selectedIndex == rowIndex);
        // During a drag the source row stays hidden, even after a new window reuses its presenter,
        // because the ghost stands in for it.
        bool shouldVisible = !IsDraggingSourceRow(rowIndex);
        if (row.Root.IsVisible != shouldVisible)
        {
            row.Root.IsVisible = shouldVisible;
        }

        // Position, index and selection are refreshed every time, but the display is applied only
        // when the state changed, which avoids work for rows that scroll without data changes.
        if (_rowStates[i] == rowState)
        {
            return;
        }
        _rowStates[i] = rowState;
        row.Apply(rowState.Display);
    }

    /// <summary>
    /// Creates presenters until the pool holds count rows. New rows get the current layout, start
    /// hidden and are added to the canvas once; UpdateRow makes them visible when used.
    /// </summary>
    private void EnsureRowBuffer(int count)
    {
        while (_rows.Count < count)
        {
            int bufferIndex = _rows.Count;
            var row = new SecurityListRowPresenter(OnRowPressed, OnRowContextRequested, OnRowLeftPointerPressed, OnRowPointerMoved, OnRowPointerReleased, OnRowPointerCaptureLost);
            row.ApplyLayout(_currentLayout, ROW_ITEM_HEIGHT);
            row.SetRowIndex(bufferIndex);
            row.Root.IsVisible = false;
            _rows.Add(row);
            _rowStates.Add(SecurityRowState.Empty);
            _bodyCanvas.Children.Add(row.Root);
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.OffsetDelta != default)
        {
            NotifyVisibleRange();
        }
    }

    /// <summary>
    /// Every left press first ends any previous drag and takes keyboard focus. A drag is set up
    /// only when RowDragAllowedProvider returns true for the row.
    /// </summary>
    private void OnRowLeftPointerPressed(int rowIndex, Control anchor, PointerPressedEventArgs e)
    {
        CancelPendingRowDrag();
        Focus();

        bool allowed = RowDragAllowedProvider?.Invoke(rowIndex) == true;
        if (!allowed)
        {
            return;
        }

        _isDragPending = true;
        _dragSourceIndex = rowIndex;
        _dragInsertIndex = rowIndex;
        // The start point is in canvas coordinates, the same space the insertion maths uses.
        _dragStartPoint = e.GetPosition(_bodyCanvas);
        // Example with a pitch of 50: a press at y 130 on row 2 gives an offset of 30 into the
        // row.
        _dragPointerOffsetInRow = _dragStartPoint.Y - (rowIndex * ROW_HEIGHT);
        _dragPointer = e.Pointer;
        _dragCaptureControl = anchor;
        // Captures the pointer on the pressed row so moves and the release keep arriving there
        // even when the pointer leaves that row.
        e.Pointer.Capture(anchor);
    }

    private void OnRowPointerMoved(int rowIndex, Control anchor, PointerEventArgs e)
    {
        if (!_isDragPending && !_isDraggingRow)
        {
            return;
        }
        // Events from other rows or from a second pointer are ignored; only the capturing row and
        // pointer drive the drag.
        if (!ReferenceEquals(anchor, _dragCaptureControl))
        {
            return;
        }
        if (_dragPointer is not null && !ReferenceEquals(e.Pointer, _dragPointer))
        {
            return;
        }

        PointerPointProperties properties = e.GetCurrentPoint(anchor).Properties;
        // If the left button is no longer down, for example after a release elsewhere that was
        // missed, the drag is abandoned.
        if (!properties.IsLeftButtonPressed)
        {
            CancelPendingRowDrag();
            return;
        }

        Point pointerPos = e.GetPosition(_bodyCanvas);

        if (!_isDraggingRow)
        {
            Vector delta = pointerPos - _dragStartPoint;
            // Both axes must stay under the threshold for the press to remain pending; moving 6
            // pixels on either axis starts the drag.
            if (Math.Abs(delta.X) < DragStartThreshold && Math.Abs(delta.Y) < DragStartThreshold)
            {
                return;
            }
            _isDragPending = false;
            _isDraggingRow = true;
            BeginRowDragVisual();
        }

        // Order: update the insertion index and row shifts, move the ghost, then auto-scroll.
        UpdateDragInsertIndex(pointerPos.Y);
        UpdateGhostPosition(pointerPos.Y);
        AutoScrollWhileDragging(pointerPos.Y);
        e.Handled = true;
    }

    /// <summary>
    /// async void because it is an event handler, so exceptions are caught and logged here instead
    /// of escaping.
    /// </summary>
    private async void OnRowPointerReleased(int rowIndex, Control anchor, PointerReleasedEventArgs e)
    {
        try
        {
            // A release from a different pointer cancels the drag without releasing the tracked
            // pointer's capture.
            if (_dragPointer is not null && !ReferenceEquals(e.Pointer, _dragPointer))
            {
                ResetRowDragState();
                return;
            }

            // The drag fields are copied first because ResetRowDragState clears them before the
            // reorder is evaluated.
            bool wasDragging = _isDraggingRow;
            int sourceIndex = _dragSourceIndex;
            int insertIndex = _dragInsertIndex;
            Control? captureControl = _dragCaptureControl;
            ReleaseDragPointer(e.Pointer);
            ResetRowDragState();

            if (!wasDragging)
            {
                return;
            }
            if (!ReferenceEquals(anchor, captureControl))
            {
                return;
            }
            // Drops on the source row or just below it would leave the order unchanged, so no
            // request is made.
            if (!IsMeaningfulReorder(sourceIndex, insertIndex))
            {
                return;
            }
            Func<int, int, Task<bool>>? reorderSigned = RowReorderRequestedAsync;
            if (reorderSigned is null)
            {
                return;
            }
            // The selection moves to the drop position before awaiting, so the moved row stays
            // selected when the new window arrives. If the owner rejects the reorder, the
            // selection goes back to the source row.
            _selectedIndex = ResolveDroppedIndex(sourceIndex, insertIndex);
            if (await reorderSigned(sourceIndex, insertIndex))
            {
                // Either way a fresh range is requested, so the owner sends rows in their current
                // order.
                NotifyVisibleRange();
                return;
            }
            _selectedIndex = sourceIndex;
            NotifyVisibleRange();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FutureSecurityListView] OnRowPointerReleased failed: {ex}");
            ResetRowDragState();
        }
    }

    /// <summary>
    /// Any capture loss, including one caused by releasing capture in this class, ends the drag and
    /// clears its visuals.
    /// </summary>
    private void OnRowPointerCaptureLost(int rowIndex, Control anchor, PointerCaptureLostEventArgs e)
    {
        ResetRowDragState();
    }

    /// <summary>
    /// SelectedIndexChanged is raised only when the selection actually changed.
    /// </summary>
    private void OnRowPressed(int rowIndex)
    {
        if (!ApplySelectedIndex(rowIndex))
        {
            return;
        }
        SelectedIndexChanged?.Invoke(rowIndex);
    }

    /// <summary>
    /// Returns true when the selection changed, and then refreshes row highlights and accessibility
    /// text.
    /// </summary>
    private bool ApplySelectedIndex(int rowIndex)
    {
        if (_selectedIndex == rowIndex)
        {
            return false;
        }
        _selectedIndex = rowIndex;
        RefreshSelectionVisuals();
        UpdateListAutomationMetadata();
        return true;
    }

    /// <summary>
    /// Clears every highlight and then marks only the buffer row that maps to the selected source
    /// index. When the selection is outside the current window, no row is highlighted.
    /// </summary>
    private void RefreshSelectionVisuals()
    {
        foreach (SecurityListRowPresenter row in _rows)
        {
            row.SetSelected(false);
        }
        for (int i = 0; i < _rows.Count; i++)
        {
            if ((_firstIndex + i) == _selectedIndex)
            {
                _rows[i].SetSelected(true);
                break;
            }
        }
        UpdateListAutomationMetadata();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While a drag is pending or running, navigation keys are consumed so the selection cannot
        // move under the drag.
        if (_isDragPending || _isDraggingRow)
        {
            if (IsRowNavigationKey(e.Key))
            {
                e.Handled = true;
                return;
            }
        }
        switch (e.Key)
        {
            case Key.Up:
                NavigateByDelta(-1);
                e.Handled = true;
                break;
            case Key.Down:
                NavigateByDelta(1);
                e.Handled = true;
                break;
            case Key.PageUp:
                // Page keys move by one row less than the visible count, so one row of context
                // stays on screen. Example: 10 visible rows move 9; with 0 or 1 rows they still
                // move 1.
                NavigateByDelta(-Math.Max(1, _visibleRowCount - 1));
                e.Handled = true;
                break;
            case Key.PageDown:
                NavigateByDelta(Math.Max(1, _visibleRowCount - 1));
                e.Handled = true;
                break;
            default:
                base.OnKeyDown(e);
                break;
        }
    }

    private static bool IsRowNavigationKey(Key key)
    {
        return key is Key.PageUp or Key.PageDown or Key.Up or Key.Down;
    }

    /// <summary>
    /// With no selection, moving down selects the first row and moving up selects the last.
    /// Otherwise the target is clamped to the source range, so nothing happens at either end.
    /// </summary>
    private void NavigateByDelta(int delta)
    {
        if (_sourceCount <= 0)
        {
            return;
        }
        int next = _selectedIndex < 0
            ? (delta > 0 ? 0 : _sourceCount - 1)
            : Math.Clamp(_selectedIndex + delta, 0, _sourceCount - 1);
        if (next == _selectedIndex)
        {
            return;
        }
        // Selects through the same path as a click, raising SelectedIndexChanged, then scrolls the
        // row into view.
        OnRowPressed(next);
        ScrollToVisible(next);
    }

    private void ScrollToVisible(int index)
    {
        double rowTop = index * ROW_HEIGHT;
        // Uses the full row pitch, gap included, for the bottom edge, unlike ScrollIntoView.
        double rowBottom = rowTop + ROW_HEIGHT;
        double offset = _scrollViewer.Offset.Y;
        double viewportH = _scrollViewer.Viewport.Height;
        if (viewportH <= 0)
        {
            return;
        }
        if (rowTop < offset)
        {
            _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, rowTop);
        }
        else if (rowBottom > offset + viewportH)
        {
            _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, rowBottom - viewportH);
        }
    }

    /// <summary>
    /// async void event handler: drag state is cancelled and the row is selected before the
    /// provider is awaited, and any exception is logged instead of escaping.
    /// </summary>
    private async void OnRowContextRequested(int rowIndex, Control anchor)
    {
        try
        {
            LogHelper.Quote.LogDebug($"[FutureSecurityListView] OnRowContextRequested enter row={rowIndex}");
            CancelPendingRowDrag();
            OnRowPressed(rowIndex);
            // Closes a menu that is still open from an earlier request before asking for the new
            // one.
            CloseActiveRowContextPopup();
            FxContextMenu? menu = RowContextMenuProviderAsync is null
                ? null
                : await RowContextMenuProviderAsync(rowIndex, CloseActiveRowContextPopup);
            LogHelper.Quote.LogDebug($"[FutureSecurityListView] OnRowContextRequested menu={(menu is not null)} row={rowIndex}");
            if (menu is null)
            {
                return;
            }
            menu.Placement = PlacementMode.Pointer;
            // The handler clears the field only if it still refers to this menu, so a menu that
            // closes late cannot clear a newer one.
            menu.Closed += (_, _) =>
            {
                LogHelper.Quote.LogDebug($"[FutureSecurityListView] menu closed row={rowIndex}");
                if (ReferenceEquals(_activeRowContextMenu, menu))
                {
                    _activeRowContextMenu = null;
                }
            };
            _activeRowContextMenu = menu;
            // PlacementMode.Pointer places the menu at the pointer; the menu is opened with this
            // view as its target.
            menu.Open(this);
            LogHelper.Quote.LogDebug($"[FutureSecurityListView] OnRowContextRequested menu opened row={rowIndex}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FutureSecurityListView] OnRowContextRequested failed: {ex}");
        }
    }

    private void UpdateDragInsertIndex(double pointerY)
    {
        int next = CalculateInsertIndex(pointerY);
        if (_dragInsertIndex == next)
        {
            return;
        }
        _dragInsertIndex = next;
        // The insertion line stays hidden; the gap opened by the shifted rows shows the drop
        // position.
        _dragInsertIndicator.IsVisible = false;
        UpdateShiftedRowsVisual();
    }

    /// <summary>
    /// Maps a canvas y to the gap nearest the pointer, from 0 to _sourceCount. Example with a pitch
    /// of 50: y 120 is 20 into row 2, under half a row, so it returns 2; y 140 is 40 into row 2 and
    /// returns 3.
    /// </summary>
    private int CalculateInsertIndex(double pointerY)
    {
        if (_sourceCount <= 0)
        {
            return 0;
        }
        double totalContentHeight = _sourceCount * ROW_HEIGHT;
        // Clamping to the content height lets a pointer dragged below the last row return
        // _sourceCount, meaning after the last row.
        double normalized = Math.Clamp(pointerY, 0, totalContentHeight);
        int baseIndex = (int)(normalized / ROW_HEIGHT);
        if (baseIndex >= _sourceCount)
        {
            return _sourceCount;
        }
        double offsetInRow = normalized - (baseIndex * ROW_HEIGHT);
        return offsetInRow > (ROW_HEIGHT * 0.5)
            ? baseIndex + 1
            : baseIndex;
    }

    /// <summary>
    /// Scrolls by one row per pointer move while the pointer is within 28 pixels of the top or
    /// bottom of the viewport. It stays still when all content fits or when the list is already at
    /// that end.
    /// </summary>
    private void AutoScrollWhileDragging(double pointerY)
    {
        double viewportH = _scrollViewer.Viewport.Height;
        if (viewportH <= 0)
        {
            return;
        }
        if (_bodyCanvas.ContentHeight <= viewportH)
        {
            return;
        }
        double offsetY = _scrollViewer.Offset.Y;
        double topZone = offsetY + DragAutoScrollThreshold;
        double bottomZone = offsetY + viewportH - DragAutoScrollThreshold;

        if (pointerY < topZone && offsetY > 0)
        {
            _scrollViewer.Offset = new Vector(
                _scrollViewer.Offset.X,
                Math.Max(0, offsetY - DragAutoScrollStep));
            return;
        }
        if (pointerY > bottomZone && offsetY + viewportH < _bodyCanvas.ContentHeight)
        {
            // Capped so the offset never goes past the last full viewport of content.
            double nextOffset = Math.Min(_bodyCanvas.ContentHeight - viewportH, offsetY + DragAutoScrollStep);
            _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, nextOffset);
        }
    }

    /// <summary>
    /// Releases any capture this class holds and clears the drag state. Callers use it before
    /// starting a new press or opening a menu.
    /// </summary>
    private void CancelPendingRowDrag()
    {
        ReleaseDragPointer(_dragPointer);
        ResetRowDragState();
    }

    private void ReleaseDragPointer(IPointer? pointer)
    {
        // Capture is released only when the pointer is still captured by the control this class
        // captured it to; another element's capture is left alone.
        if (pointer is null || _dragCaptureControl is null)
        {
            return;
        }
        try
        {
            if (ReferenceEquals(pointer.Captured, _dragCaptureControl))
            {
                pointer.Capture(null);
            }
        }
        catch
        {
            // RowPresenter may already be rebuilt; pointer release safety only.
        }
    }

    /// <summary>
    /// Puts the view back in its non-drag state and can be called more than once. It removes the
    /// ghost, shows only buffer rows inside the window, drops row transforms and opacity, restores
    /// cursors and clears every drag field.
    /// </summary>
    private void ResetRowDragState()
    {
        if (_dragGhost is not null)
        {
            _bodyCanvas.Children.Remove(_dragGhost.Root);
            _dragGhost = null;
        }
        for (int i = 0; i < _rows.Count; i++)
        {
            SecurityListRowPresenter row = _rows[i];
            row.Root.IsVisible = i < _visibleRowCount;
            // Setting the transform to null also drops its transitions; ApplyRowShift creates a
            // fresh transform next time.
            row.Root.RenderTransform = null;
            row.Root.Opacity = 1.0;
        }
        _lastShiftedInsertIndex = -1;
        _isDragPending = false;
        _isDraggingRow = false;
        _dragSourceIndex = -1;
        _dragInsertIndex = -1;
        _dragPointer = null;
        if (_dragCaptureControl is not null)
        {
            _dragCaptureControl.Cursor = DefaultCursor;
        }
        _dragCaptureControl = null;
        _bodyCanvas.Cursor = DefaultCursor;
        _dragInsertIndicator.IsVisible = false;
    }

    private void BeginRowDragVisual()
    {
        // The source row's buffer position is valid only while the source row lies inside the
        // current window; otherwise no row is hidden and the ghost gets no content.
        int sourceBufferIndex = _dragSourceIndex - _firstIndex;
        if (sourceBufferIndex >= 0 && sourceBufferIndex < _rows.Count)
        {
            _rows[sourceBufferIndex].Root.IsVisible = false;
        }
        if (_dragCaptureControl is not null)
        {
            _dragCaptureControl.Cursor = RowDragCursor;
        }
        _bodyCanvas.Cursor = RowDragCursor;

        // The ghost is a separate presenter with empty handlers, so it never reacts to input. It
        // is drawn selected, on top of the rows with ZIndex 100, and is not hit-testable, so
        // pointer events still reach the captured row.
        var ghost = new SecurityListRowPresenter(_ => { }, (_, _) => { }, null, null, null, null);
        ghost.ApplyLayout(_currentLayout, ROW_ITEM_HEIGHT);
        ghost.SetSelected(true);
        if (sourceBufferIndex >= 0 && sourceBufferIndex < _rowStates.Count)
        {
            ghost.Apply(_rowStates[sourceBufferIndex].Display);
        }
        ghost.Root.Width = _lastSyncedRowWidth > 0 ? _lastSyncedRowWidth : Bounds.Width;
        ghost.Root.IsHitTestVisible = false;
        ghost.Root.Opacity = 0.9;
        ghost.Root.ZIndex = 100;
        // The ghost starts exactly over the source row; UpdateGhostPosition then moves it with the
        // pointer.
        Canvas.SetTop(ghost.Root, _dragSourceIndex * ROW_HEIGHT);
        _dragGhost = ghost;
        _bodyCanvas.Children.Add(ghost.Root);
    }

    private void UpdateGhostPosition(double pointerY)
    {
        if (_dragGhost is null)
        {
            return;
        }
        double top = pointerY - _dragPointerOffsetInRow;
        // The ghost stays within the content, with its top no lower than the last row's top,
        // (_sourceCount - 1) * ROW_HEIGHT.
        double maxTop = (_sourceCount * ROW_HEIGHT) - ROW_HEIGHT;
        Canvas.SetTop(_dragGhost.Root, Math.Clamp(top, 0, maxTop));
    }

    private bool IsDraggingSourceRow(int sourceIndex)
    {
        return _isDraggingRow && sourceIndex == _dragSourceIndex;
    }

    /// <summary>
    /// Moves the rows between source and insertion point by one row pitch so a gap opens where the
    /// row would land, and resets every other row to 0.
    /// </summary>
    private void UpdateShiftedRowsVisual()
    {
        if (_lastShiftedInsertIndex == _dragInsertIndex)
        {
            return;
        }
        _lastShiftedInsertIndex = _dragInsertIndex;
        for (int i = 0; i < _rows.Count; i++)
        {
            int sourceIndex = _firstIndex + i;
            if (sourceIndex == _dragSourceIndex)
            {
                continue;
            }
            double shiftY = 0.0;
            // Example: dragging 2 to insertion 5 moves rows 3 and 4 up one pitch; dragging 5 to
            // insertion 2 moves rows 2, 3 and 4 down. Row 5, or insertion 6 for the first case,
            // leaves the others unshifted.
            if (_dragSourceIndex < _dragInsertIndex)
            {
                if (sourceIndex > _dragSourceIndex && sourceIndex < _dragInsertIndex)
                {
                    shiftY = -ROW_HEIGHT;
                }
            }
            else if (_dragSourceIndex > _dragInsertIndex)
            {
                if (sourceIndex >= _dragInsertIndex && sourceIndex < _dragSourceIndex)
                {
                    shiftY = ROW_HEIGHT;
                }
            }
            ApplyRowShift(_rows[i], shiftY);
        }
    }

    /// <summary>
    /// An existing TranslateTransform is reused so its transition animates the change. A new one
    /// gets its first Y in the constructor, before the 120 ms ease-out transition is attached.
    /// </summary>
    private static void ApplyRowShift(SecurityListRowPresenter row, double shiftY)
    {
        if (row.Root.RenderTransform is TranslateTransform existing)
        {
            existing.Y = shiftY;
            return;
        }

        var transform = new TranslateTransform(0, shiftY);
        transform.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = TranslateTransform.YProperty,
                Duration = TimeSpan.FromMilliseconds(120),
                Easing = new CubicEaseOut()
            }
        };
        row.Root.RenderTransform = transform;
    }

    /// <summary>
    /// A row dropped at its own index or at the index right after it stays in place. Example:
    /// source 3 with insertion 3 or 4 is not a reorder; insertion 5 or 1 is.
    /// </summary>
    private bool IsMeaningfulReorder(int sourceIndex, int insertIndex)
    {
        if (sourceIndex < 0 || insertIndex < 0)
        {
            return false;
        }
        if (insertIndex == sourceIndex)
        {
            return false;
        }
        return insertIndex != sourceIndex + 1;
    }

    /// <summary>
    /// Turns an insertion gap into the row's final index. Gaps after the source count one less
    /// because the source row leaves the list first. Example: source 2 to gap 5 lands at 4; source
    /// 5 to gap 2 lands at 2.
    /// </summary>
    private int ResolveDroppedIndex(int sourceIndex, int insertIndex)
    {
        if (insertIndex <= sourceIndex)
        {
            return insertIndex;
        }
        return insertIndex - 1;
    }

    private void UpdateDragIndicatorWidth(double width)
    {
        // The indicator is inset 8 pixels from each side of the row width and never becomes
        // negative.
        double indicatorWidth = Math.Max(0, width - 16);
        _dragInsertIndicator.Width = indicatorWidth;
        Canvas.SetLeft(_dragInsertIndicator, 8);
    }

    private void CloseActiveRowContextPopup()
    {
        if (_activeRowContextMenu is null)
        {
            return;
        }
        _activeRowContextMenu.Close();
        _activeRowContextMenu = null;
    }

    // ── Field header slots ──

    private void ApplyHeaderFieldSlots(SecurityListColumnLayout layout)
    {
        // Content-level identity check: same fields means only widths may have changed
        if (SameHeaderFieldIdentity(_headerFieldSlots, layout.FieldSlots))
        {
            // Same fields in the same order: only column widths are rewritten and the existing
            // header text blocks are kept.
            for (int i = 0; i < layout.FieldSlots.Count; i++)
            {
                _fieldHeaderGrid.ColumnDefinitions[i].Width = new GridLength(layout.FieldSlots[i].Width);
            }
            _headerFieldSlots = layout.FieldSlots;
            return;
        }

        // A different field set rebuilds the header columns from scratch, one fixed-width column
        // and one centred, ellipsis-trimmed text per slot.
        _fieldHeaderGrid.Children.Clear();
        _fieldHeaderGrid.ColumnDefinitions.Clear();
        foreach (SecurityListFieldSlot slot in layout.FieldSlots)
        {
            _fieldHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(slot.Width)));
            var tbkReserved = MakeHeaderText(slot.DisplayName, HorizontalAlignment.Center);
            tbkReserved.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            _fieldHeaderGrid.AddChild(tbkReserved, _fieldHeaderGrid.ColumnDefinitions.Count - 1);
        }
        _headerFieldSlots = layout.FieldSlots;
    }

    /// <summary>
    /// Compares slots by position, so the same fields in a different order count as different and
    /// trigger a rebuild.
    /// </summary>
    private static bool SameHeaderFieldIdentity(
        IReadOnlyList<SecurityListFieldSlot> left,
        IReadOnlyList<SecurityListFieldSlot> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (int i = 0; i < left.Count; i++)
        {
            if (!left[i].SameIdentity(right[i]))
            {
                return false;
            }
        }

        return true;
    }

    private Button BuildSettingsButton()
    {
        Button button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            IconKey = FigmaIconKeys.CommonSetting24,
            Width = 18,
            MinWidth = 18,
            Height = 18,
            MinHeight = 18,
            Padding = new Thickness(0),
            Margin = new Thickness(5, 0, 0, 0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.SetControl("行情列表字段设置", "调整行情列表展示字段", AutomationControlType.Button);
        // The button itself is passed as the anchor, so the owner can place its settings popup
        // next to it.
        button.Click += (_, _) => FieldSettingsRequested?.Invoke(button);
        return button;
    }

    private void UpdateListAutomationMetadata()
    {
        // The accessibility description gives the visible and total counts, plus the selected row
        // as a 1-based number when there is a selection.
        string currentRowText = _selectedIndex >= 0
            ? $"，当前第 {_selectedIndex + 1} 行"
            : string.Empty;
        this.SetControl(
            "行情列表",
            $"可见 {_visibleRowCount} 条，共 {_sourceCount} 条{currentRowText}",
            AutomationControlType.List);
    }


    /// <summary>
    /// Header labels share vertical centring and the secondary text brush; only the alignment
    /// differs per column.
    /// </summary>
    private static TextBlock MakeHeaderText(string text, HorizontalAlignment align)
    {
        TextBlock tb = new FxTextBlock { Text = text };
        tb.VerticalAlignment = VerticalAlignment.Center;
        tb.HorizontalAlignment = align;
        tb.SetForegroundKey("Brush.TextSecondary");
        return tb;
    }
}
