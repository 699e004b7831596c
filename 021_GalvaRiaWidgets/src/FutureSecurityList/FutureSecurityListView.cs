/*
 * A virtualized quote list: a fixed header sits over a scroll viewer whose canvas is sized for
 * every source row, but only a growing buffer of reusable row presenters exists, each placed at
 * the absolute top of the source row it shows. Scrolling raises VisibleRangeChanged, and the owner
 * answers with ApplyWindow, passing the row states for that window; each buffer slot caches its
 * state so unchanged rows are not redrawn. Width flows the other way. Arrange and viewport changes
 * work out the width left beside the vertical scrollbar, pad the header by the scrollbar width,
 * stretch the rows and raise ViewportWidthChanged so the owner can call SetLayout. Selection,
 * keyboard paging, the row context menu and drag-to-reorder all use source indexes, and the
 * owner's delegates decide whether a drag may start, which menu opens and whether a reorder
 * succeeds.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using GalvaRia.UI;
using GalvaRia.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;

namespace GalvaRia.Widgets.FutureSecurityList;

internal sealed class FutureSecurityListView : Grid
{
    /// <summary>
    /// Height of one row's visible content; ROW_HEIGHT adds the themed gap, so source row n always
    /// has its top at n * ROW_HEIGHT.
    /// </summary>
    public const double ROW_ITEM_HEIGHT = 43;
    public const double HEADER_HEIGHT = 34;
    /// <summary>
    /// The pointer must move at least this many pixels on one axis before a pending drag turns into
    /// a real drag, so a plain click still only selects.
    /// </summary>
    private const double DragStartThreshold = 6;
    /// <summary>
    /// While dragging, a pointer this close to the top or bottom edge of the viewport scrolls the
    /// list by DragAutoScrollStep on each move event.
    /// </summary>
    private const double DragAutoScrollThreshold = 28;
    /// <summary>
    /// SetLayout logs timing when it takes at least this many milliseconds, or whenever any row had
    /// to rebuild.
    /// </summary>
    private const double PerfLogThresholdMs = 8;

    /// <summary>
    /// For example, with a 4-pixel gap ROW_HEIGHT is 47, so row 3 starts at 141 and its content
    /// ends at 184.
    /// </summary>
    public static double ROW_HEIGHT => ROW_ITEM_HEIGHT + ROW_VERTICAL_SPACE;
    /// <summary>
    /// This is evaluated once, when the type initializes, so later changes to this theme metric do
    /// not move rows already laid out.
    /// </summary>
    private static readonly double RowVerticalSpace = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapXs);
    public static double ROW_VERTICAL_SPACE => RowVerticalSpace;
    private static readonly Cursor DefaultCursor = new(StandardCursorType.Arrow);
    private static readonly Cursor RowDragCursor = new(StandardCursorType.Hand);
    private static double DragAutoScrollStep => ROW_HEIGHT;

    private readonly Border _headerHost;
    private readonly Grid _headerGrid;
    private readonly TextBlock _tbkName;
    private readonly TextBlock _tbkPrice;
    private readonly Button _settingsButton;
    private readonly Grid _fieldHeaderGrid;
    private readonly ScrollViewer _scrollViewer;
    private readonly SecurityListRowStretchCanvas _bodyCanvas;
    private readonly Border _dragInsertIndicator;
    /// <summary>
    /// Header field slots currently built. They are compared by identity so that a width-only
    /// change resizes the columns without recreating the header text blocks.
    /// </summary>
    private IReadOnlyList<SecurityListFieldSlot> _headerFieldSlots = [];
    /// <summary>
    /// _rows and _rowStates are parallel lists indexed by buffer slot, which is a source index
    /// minus _firstIndex. EnsureRowBuffer grows both together and neither ever shrinks.
    /// </summary>
    private readonly List<SecurityListRowPresenter> _rows = [];
    private readonly List<SecurityRowState> _rowStates = [];

    private int _visibleRowCount;
    private int _sourceCount;
    /// <summary>
    /// Source index shown by buffer slot 0.
    /// </summary>
    private int _firstIndex;
    /// <summary>
    /// A source index, not a buffer slot. -1 means nothing is selected.
    /// </summary>
    private int _selectedIndex = -1;
    private int _dragSourceIndex = -1;
    /// <summary>
    /// A gap position from 0 to _sourceCount: k means "before source row k", and _sourceCount means
    /// after the last row. -1 means no drag is active.
    /// </summary>
    private int _dragInsertIndex = -1;
    /// <summary>
    /// Insert index the row shifts were last computed for. Setting it to -1 forces
    /// UpdateShiftedRowsVisual to recompute every slot.
    /// </summary>
    private int _lastShiftedInsertIndex = -1;
    /// <summary>
    /// Starts at -1 so the first real width always gets through the half-pixel change check.
    /// </summary>
    private double _lastSyncedRowWidth = -1;
    /// <summary>
    /// Offset and row to restore at the next arrange whose viewport has a height.
    /// </summary>
    private (double, int)? _pendingHandoffScroll;
    /// <summary>
    /// -1 until a pad is first applied. GetKnownScrollbarPad also uses this value as its estimate
    /// of the scrollbar width.
    /// </summary>
    private double _lastAppliedHeaderScrollbarPad = -1;
    /// <summary>
    /// Starts at -1 so the first effective width is always reported.
    /// </summary>
    private double _lastReportedViewportWidth = -1;
    private FxContextMenu? _activeRowContextMenu;
    private bool _isDragPending;
    private bool _isDraggingRow;
    private Point _dragStartPoint;
    private IPointer? _dragPointer;
    private Control? _dragCaptureControl;
    private SecurityListRowPresenter? _dragGhost;
    private double _dragPointerOffsetInRow;
    private SecurityListColumnLayout _currentLayout;

    public event Action<int, int>? VisibleRangeChanged;
    public event Action<double>? ViewportWidthChanged;
    public event Action<Control>? FieldSettingsRequested;
    public event Action<int>? SelectedIndexChanged;
    /// <summary>
    /// Receives the row index and a callback that closes the active menu. A null result means no
    /// menu is shown.
    /// </summary>
    public Func<int, Action, Task<FxContextMenu?>>? RowContextMenuProviderAsync { get; set; }
    public Func<int, bool>? RowDragAllowedProvider { get; set; }
    /// <summary>
    /// Receives the source index and the insert gap index, and returns whether the reorder was
    /// applied.
    /// </summary>
    public Func<int, int, Task<bool>>? RowReorderRequestedAsync { get; set; }
    /// <summary>
    /// Same width calculation that the rows use, with this control's own width as the fallback.
    /// </summary>
    public double ViewportWidth => GetEffectiveViewportWidth(Bounds.Width);

    public FutureSecurityListView()
    {
        ClipToBounds = true;
        Focusable = true;
        GalvaRiaAutomation.SetControl(this, "行情列表", "展示合约名称、代码、现价和涨跌幅", AutomationControlType.List);
        PanelExtension.SetBackgroundKey(this, "Brush.SurfaceSecondary");
        // The header row sizes to its content; the body row takes the remaining height.
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));

        _tbkName = MakeHeaderText("名称", HorizontalAlignment.Left);
        _tbkPrice = MakeHeaderText("现价", HorizontalAlignment.Right);
        _settingsButton = BuildSettingsButton();
        GalvaRiaAutomation.SetContent(_tbkName, "名称列", "行情列表合约名称和代码列", AutomationControlType.Text);
        GalvaRiaAutomation.SetContent(_tbkPrice, "现价列", "行情列表现价列", AutomationControlType.Text);
        _fieldHeaderGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };

        _headerGrid = new FxGrid
        {
            Margin = new Thickness(0),
            UseLayoutRounding = false,
        };
        // Three header columns: name plus settings button, the star-sized field area, and price.
        // SetLayout sets the outer two widths.
        _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var nameContainer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        GridExtension.AddElement(nameContainer, _tbkName, 0, 0);
        GridExtension.AddElement(nameContainer, _settingsButton, 1, 0);
        GridExtension.AddElement(_headerGrid, nameContainer, 0, 0);
        GridExtension.AddElement(_headerGrid, _fieldHeaderGrid, 1, 0);
        GridExtension.AddElement(_headerGrid, _tbkPrice, 2, 0);

        _headerHost = new FxBorder
        {
            Height = HEADER_HEIGHT,
            Child = _headerGrid,
            ClipToBounds = true,
            Background = Brushes.Transparent,
        };
        BorderExtension.SetBackgroundKey(_headerHost, "Brush.SurfaceSecondary");
        // Starts with no scrollbar pad; RefreshViewportLayout adds one once a vertical scrollbar
        // appears.
        UpdateHeaderContentPadding();

        _bodyCanvas = new SecurityListRowStretchCanvas
        {
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        PanelExtension.SetBackgroundKey(_bodyCanvas, "Brush.SurfaceSecondary");
        // A 2-pixel bar that is not hit-testable, so it never takes pointer events from rows
        // beneath it. UpdateDragIndicatorWidth keeps it inset from both sides.
        _dragInsertIndicator = new FxBorder
        {
            Height = 2,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        BorderExtension.SetBackgroundKey(_dragInsertIndicator, "Brush.TextActive");
        _bodyCanvas.Children.Add(_dragInsertIndicator);

        _scrollViewer = new FxScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = _bodyCanvas,
        };
        ScrollViewerExtension.SetBackgroundKey(_scrollViewer, "Brush.SurfaceSecondary");
        // Offset changes drive VisibleRangeChanged; viewport property changes drive the width and
        // header-pad recalculation.
        _scrollViewer.ScrollChanged += OnScrollChanged;
        _scrollViewer.PropertyChanged += OnScrollViewerPropertyChanged;

        Children.Add(_headerHost);
        Children.Add(_scrollViewer);
        SetRow(_scrollViewer, 1);
    }

    /// <summary>
    /// Sets the canvas height for all source rows, so the scroll extent is right even though only
    /// window rows exist. Then it fills slots 0..VisibleRowCount-1 from window.Rows and hides spare
    /// slots. window.Rows needs at least VisibleRowCount entries.
    /// </summary>
    public void ApplyWindow(SecurityListVisibleWindowState window)
    {
        _sourceCount = window.SourceCount;
        _firstIndex = window.FirstIndex;
        _bodyCanvas.SetContentHeight(GetBodyCanvasHeight(window.SourceCount));
        // Before any width sync, the control's own bounds stand in for the row width.
        UpdateDragIndicatorWidth(_lastSyncedRowWidth > 0 ? _lastSyncedRowWidth : Bounds.Width);

        var visibleRowCount = window.VisibleRowCount;
        SetVisibleRowCount(visibleRowCount);
        for (var i = 0; i < visibleRowCount; i++)
            UpdateRow(i, window.Rows[i]);
        // Spare slots beyond the window are hidden but kept for reuse.
        for (var i = visibleRowCount; i < _rows.Count; i++)
            _rows[i].Root.IsVisible = false;

        UpdateListAutomationMetadata();

        // The new window can put different source rows in each slot. Clearing the remembered
        // insert index makes the shift offsets get recomputed for every slot.
        if (_isDraggingRow)
        {
            _lastShiftedInsertIndex = -1;
            UpdateShiftedRowsVisual();
        }
    }

    /// <summary>
    /// Blanks the content of every slot that is not already Empty. Positions, visibility and
    /// selection are left as they are.
    /// </summary>
    public void ClearRows()
    {
        for (int i = 0; i < _rows.Count; i++)
        {
            if (_rowStates[i] == SecurityRowState.Empty)
                continue;

            _rowStates[i] = SecurityRowState.Empty;
            _rows[i].Apply(SecurityRowDisplay.Empty);
        }
    }

    /// <summary>
    /// Sends the row at the top edge and one past the row index at the bottom edge. With offset
    /// 100, visible height 200 and ROW_HEIGHT 47, first is 2 and the second value is
    /// floor(300/47)+1 = 7.
    /// </summary>
    public void NotifyVisibleRange()
    {
        var verticalOffset = _scrollViewer.Offset.Y;
        var visibleHeight = _scrollViewer.Viewport.Height;
        var boundsHeight = _scrollViewer.Bounds.Height;
        // Falls back to the scroll viewer's bounds before the viewport is measured. Nothing is
        // sent while both are zero.
        if (visibleHeight <= 0)
            visibleHeight = boundsHeight;
        if (visibleHeight <= 0)
            return;

        int first = (int)(verticalOffset / ROW_HEIGHT);
        int count = (int)((verticalOffset + visibleHeight) / ROW_HEIGHT) + 1;
        VisibleRangeChanged?.Invoke(first, count);
    }

    public int SelectedIndex => _selectedIndex;
    internal double VerticalOffset => _scrollViewer.Offset.Y;

    /// <summary>
    /// The restore is deferred to ArrangeOverride, which applies it only once the viewport has a
    /// height. Restoring against an unmeasured viewport would make ScrollIntoView bail out.
    /// </summary>
    internal void PrepareHandoffScroll(double offset, int rowIndex)
    {
        _pendingHandoffScroll = (offset, rowIndex);
        InvalidateArrange();
    }

    /// <summary>
    /// Sets the offset first. ScrollIntoView may then move it again so that rowIndex is fully
    /// visible.
    /// </summary>
    internal void RestoreVerticalOffset(double offset, int rowIndex)
    {
        _scrollViewer.Offset = _scrollViewer.Offset.WithY(offset);
        ScrollIntoView(rowIndex);
    }

    /// <summary>
    /// A negative index clears the selection without raising SelectedIndexChanged. Otherwise
    /// visuals update only on a change, and the event fires whenever notifySelectionChanged is
    /// true, even if the index did not change.
    /// </summary>
    public void SetSelectedIndex(int rowIndex, bool notifySelectionChanged)
    {
        if (rowIndex < 0)
        {
            _selectedIndex = -1;
            RefreshSelectionVisuals();
            return;
        }

        var changed = ApplySelectedIndex(rowIndex);
        if (!changed && !notifySelectionChanged)
            return;

        if (notifySelectionChanged)
            SelectedIndexChanged?.Invoke(rowIndex);
    }

    /// <summary>
    /// Scrolls as little as possible. The bottom edge uses ROW_ITEM_HEIGHT, so the trailing gap
    /// need not be visible. With ROW_HEIGHT 47, viewport 200, offset 0 and row 5: the row spans
    /// 235..278, so the offset becomes 78. Moves under half a pixel are skipped.
    /// </summary>
    public void ScrollIntoView(int rowIndex)
    {
        if (rowIndex < 0)
            return;

        var viewport = _scrollViewer.Viewport.Height > 0
            ? _scrollViewer.Viewport.Height
            : _scrollViewer.Bounds.Height;
        if (viewport <= 0)
            return;

        double rowTop = rowIndex * (double)ROW_HEIGHT;
        double rowBottom = rowTop + ROW_ITEM_HEIGHT;
        var currentOffset = _scrollViewer.Offset.Y;
        var viewportBottom = currentOffset + viewport;

        var targetOffset = currentOffset;
        if (rowTop < currentOffset)
            targetOffset = rowTop;
        else if (rowBottom > viewportBottom)
            targetOffset = Math.Max(0, rowBottom - viewport);

        if (Math.Abs(targetOffset - currentOffset) > 0.5)
            _scrollViewer.Offset = _scrollViewer.Offset.WithY(targetOffset);
    }

    /// <summary>
    /// Handles three cases. Same column widths and a total within half a pixel: only the row width
    /// is reasserted. Same widths but a new total: the layout is stored and the rows stretched.
    /// Changed widths: the header is also rebuilt and every row is relaid out.
    /// </summary>
    public void SetLayout(SecurityListColumnLayout layout)
    {
        var layoutChanged = !_currentLayout.HasSameColumnWidths(layout);
        if (!layoutChanged && Math.Abs(layout.TotalWidth - _currentLayout.TotalWidth) < 0.5)
        {
            SetBodyRowWidth(layout.TotalWidth);
            return;
        }

        long startTs = global::System.Diagnostics.Stopwatch.GetTimestamp();
        _currentLayout = layout;
        SetBodyRowWidth(layout.TotalWidth);

        if (!layoutChanged)
            return;

        _headerGrid.ColumnDefinitions[0].Width = new GridLength(layout.NameColumnWidth);
        _headerGrid.ColumnDefinitions[2].Width = new GridLength(layout.PriceColumnWidth);
        // The price header hides when the layout gives the price column zero width.
        _tbkPrice.IsVisible = layout.PriceColumnWidth > 0;
        ApplyHeaderFieldSlots(layout);

        var widthToSync = layout.TotalWidth;
        var rebuiltRows = 0;
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            bool rowRebuilt = row.ApplyLayout(layout, ROW_ITEM_HEIGHT);
            if (rowRebuilt)
                rebuiltRows++;
            // Rows that did not rebuild keep their content. Rebuilt rows get their cached display
            // reapplied, unless the slot is Empty.
            if (!rowRebuilt || _rowStates[i] == SecurityRowState.Empty)
                continue;
            row.Apply(_rowStates[i].Display);
        }

        _lastSyncedRowWidth = widthToSync;
        UpdateDragIndicatorWidth(widthToSync);

        double elapsedMs = global::System.Diagnostics.Stopwatch.GetElapsedTime(startTs).TotalMilliseconds;
        if (rebuiltRows > 0 || elapsedMs >= PerfLogThresholdMs)
        {
            LogHelper.Quote.LogDebug(
                $"[FutureSecurityListPerf] View.SetLayout elapsedMs={elapsedMs:F2}, rows={_rows.Count}, rebuiltRows={rebuiltRows}, " +
                $"slots={layout.FieldSlots.Count}, totalWidth={layout.TotalWidth:F1}, fieldWidth={layout.FieldColumnWidth:F1}");
        }
    }

    /// <summary>
    /// Rows are stretched before the base arrange so the canvas lays them out at the new width. A
    /// pending handoff scroll is used once, and only when the viewport has a height. After that,
    /// the header pad and the width report are refreshed.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        double rowWidth = GetEffectiveViewportWidth(finalSize.Width);
        if (rowWidth <= 0.5)
            rowWidth = NormalizeFiniteWidth(finalSize.Width);
        SetBodyRowWidth(rowWidth);
        var size = base.ArrangeOverride(finalSize);
        if (_pendingHandoffScroll is { } pending && _scrollViewer.Viewport.Height > 0)
        {
            _pendingHandoffScroll = null;
            RestoreVerticalOffset(pending.Item1, pending.Item2);
        }

        RefreshViewportLayout(finalSize.Width);
        return size;
    }

    /// <summary>
    /// The last row has no trailing gap. Three rows with ROW_HEIGHT 47 and a gap of 4 give 141 - 4
    /// = 137.
    /// </summary>
    private static double GetBodyCanvasHeight(int sourceCount)
    {
        return sourceCount > 0
            ? sourceCount * (double)ROW_HEIGHT - (double)ROW_VERTICAL_SPACE
            : 0;
    }

    /// <summary>
    /// Ignores changes under half a pixel, which stops repeated arrange passes from re-stretching
    /// rows that have the same width.
    /// </summary>
    private void SyncRowWidths(double width)
    {
        if (Math.Abs(width - _lastSyncedRowWidth) < 0.5)
            return;

        _lastSyncedRowWidth = width;
        SetBodyRowWidth(width);
        UpdateDragIndicatorWidth(width);
    }

    private void OnScrollViewerPropertyChanged(
        object? sender,
        AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != ScrollViewer.ViewportProperty)
            return;

        RefreshViewportLayout(Bounds.Width);
    }

    /// <summary>
    /// With no scrollbar, the header pad drops to 0. With a scrollbar, the pad is the scroll viewer
    /// width minus the viewport width (300 and 288 give 12), so header columns line up with the
    /// narrower rows. If the viewport reads wider than the scroll viewer, the previous pad is kept.
    /// </summary>
    private void RefreshViewportLayout(double fallbackWidth)
    {
        double effectiveWidth = GetEffectiveViewportWidth(fallbackWidth);
        if (effectiveWidth <= 0.5)
            return;

        double scrollViewerWidth = NormalizeFiniteWidth(_scrollViewer.Bounds.Width);
        double rawViewportWidth = GetRawViewportWidth();
        double pad;
        if (!HasVerticalScrollbar())
        {
            if (_lastAppliedHeaderScrollbarPad != 0)
            {
                _lastAppliedHeaderScrollbarPad = 0;
                UpdateHeaderContentPadding(0);
            }
        }
        else if (scrollViewerWidth > 0.5 && rawViewportWidth > 0.5 && rawViewportWidth <= scrollViewerWidth + 0.5)
        {
            pad = Math.Max(0, scrollViewerWidth - rawViewportWidth);
            if (
                _lastAppliedHeaderScrollbarPad < 0 ||
                Math.Abs(pad - _lastAppliedHeaderScrollbarPad) >= 0.5)
            {
                _lastAppliedHeaderScrollbarPad = pad;
                UpdateHeaderContentPadding(pad);
            }
        }

        SyncRowWidths(effectiveWidth);

        if (
            _lastReportedViewportWidth < 0 ||
            Math.Abs(effectiveWidth - _lastReportedViewportWidth) >= 0.5)
        {
            _lastReportedViewportWidth = effectiveWidth;
            ViewportWidthChanged?.Invoke(effectiveWidth);
        }
    }

    private double GetRawViewportWidth()
        => NormalizeFiniteWidth(_scrollViewer.Viewport.Width);

    /// <summary>
    /// The base is the smaller of the fallback and the scroll viewer width when both are positive.
    /// With no scrollbar the base is returned. With one, the viewport width is used, unless it is
    /// unmeasured or wider than the base; then the base minus the last pad is used. For example,
    /// base 300 with pad 12 gives 288.
    /// </summary>
    private double GetEffectiveViewportWidth(double fallbackWidth)
    {
        double rawViewportWidth = GetRawViewportWidth();
        double baseWidth = NormalizeFiniteWidth(fallbackWidth);
        double scrollViewerWidth = NormalizeFiniteWidth(_scrollViewer.Bounds.Width);
        if (scrollViewerWidth > 0.5)
            baseWidth = baseWidth > 0.5 ? Math.Min(baseWidth, scrollViewerWidth) : scrollViewerWidth;

        if (baseWidth <= 0.5)
            return rawViewportWidth;

        if (!HasVerticalScrollbar())
            return baseWidth;

        if (rawViewportWidth <= 0.5)
            return Math.Max(0, baseWidth - GetKnownScrollbarPad());

        if (rawViewportWidth > baseWidth + 0.5)
            return Math.Max(0, baseWidth - GetKnownScrollbarPad());

        return rawViewportWidth;
    }

    private double GetKnownScrollbarPad()
        => _lastAppliedHeaderScrollbarPad >= 0 ? _lastAppliedHeaderScrollbarPad : 0;

    /// <summary>
    /// Scrollbar presence is inferred from the extent exceeding the viewport by more than half a
    /// pixel, not from the scroll bar control itself.
    /// </summary>
    private bool HasVerticalScrollbar()
        => _scrollViewer.Extent.Height > _scrollViewer.Viewport.Height + 0.5;

    /// <summary>
    /// NaN and infinite widths, such as an unconstrained measure, become 0, and negative widths
    /// clamp to 0.
    /// </summary>
    private static double NormalizeFiniteWidth(double width)
        => double.IsFinite(width) ? Math.Max(0, width) : 0;

    /// <summary>
    /// A zero width from an unmeasured pass is ignored, so rows keep their last width instead of
    /// collapsing.
    /// </summary>
    private void SetBodyRowWidth(double width)
    {
        if (width <= 0)
            return;

        _bodyCanvas.SetRowWidth(width);
    }

    /// <summary>
    /// The right padding mirrors the left and adds the scrollbar pad. The vertical padding is the
    /// sum of two metrics, evaluated from an expression string.
    /// </summary>
    private void UpdateHeaderContentPadding(double scrollbarPad = 0)
    {
        double padLeft = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingMd);
        double padV = ThemeMetricExtension.EvaluateMetricExpression(
            ComponentMetricKeys.PaddingSm + "+" + ComponentMetricKeys.PaddingXs);
        _headerHost.Padding = new Thickness(padLeft, padV, padLeft + scrollbarPad, padV);
    }

    /// <summary>
    /// Keeps the selection within the source. If the source becomes empty, _sourceCount - 1 makes
    /// the selection -1.
    /// </summary>
    private void SetVisibleRowCount(int count)
    {
        _visibleRowCount = Math.Max(0, count);
        EnsureRowBuffer(_visibleRowCount);
        if (_selectedIndex >= _sourceCount)
            _selectedIndex = _sourceCount - 1;
        UpdateListAutomationMetadata();
    }

    /// <summary>
    /// Position, source index, selection and visibility are refreshed every time, because the slot
    /// may now show a different source row. Content is reapplied only when the cached state differs
    /// from the new one.
    /// </summary>
    private void UpdateRow(int i, SecurityRowState rowState)
    {
        EnsureRowBuffer(i + 1);
        var row = _rows[i];
        var sourceIndex = _firstIndex + i;
        Canvas.SetTop(row.Root, sourceIndex * (double)ROW_HEIGHT);
        row.SetRowIndex(sourceIndex);
        row.SetSelected(_selectedIndex == sourceIndex);
        // The dragged source row stays hidden while the ghost stands in for it.
        var visible = !IsDraggingSourceRow(sourceIndex);
        if (row.Root.IsVisible != visible)
            row.Root.IsVisible = visible;
        if (_rowStates[i] == rowState)
            return;
        _rowStates[i] = rowState;
        row.Apply(rowState.Display);
    }

    /// <summary>
    /// New presenters are wired to this view's handlers, given the current layout, hidden, and
    /// added to the canvas. The buffer only grows.
    /// </summary>
    private void EnsureRowBuffer(int count)
    {
        while (_rows.Count < count)
        {
            var rowIndex = _rows.Count;
            var row = new SecurityListRowPresenter(
                OnRowPressed,
                OnRowContextRequested,
                OnRowLeftPointerPressed,
                OnRowPointerMoved,
                OnRowPointerReleased,
                OnRowPointerCaptureLost);
            row.ApplyLayout(_currentLayout, ROW_ITEM_HEIGHT);
            // UpdateRow replaces this slot number with the real source index when the slot is
            // first filled.
            row.SetRowIndex(rowIndex);
            row.Root.IsVisible = false;
            _rows.Add(row);
            _rowStates.Add(SecurityRowState.Empty);
            _bodyCanvas.Children.Add(row.Root);
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Only offset changes request a new range. Extent or viewport-only changes do not.
        if (e.OffsetDelta != default)
            NotifyVisibleRange();
    }

    /// <summary>
    /// Cancels any earlier drag and takes focus so arrow keys reach OnKeyDown. A drag is armed only
    /// if the provider returns true; with a null provider, no drag starts. The pointer is captured
    /// to the row so moves outside it still arrive here.
    /// </summary>
    private void OnRowLeftPointerPressed(int rowIndex, Control anchor, PointerPressedEventArgs e)
    {
        CancelPendingRowDrag();
        Focus();
        if (RowDragAllowedProvider?.Invoke(rowIndex) != true)
            return;

        _isDragPending = true;
        _dragSourceIndex = rowIndex;
        _dragInsertIndex = rowIndex;
        _dragStartPoint = e.GetPosition(_bodyCanvas);
        // The grip point inside the row keeps the ghost under the same spot of the cursor. A press
        // at y = 100 on row 2 with ROW_HEIGHT 47 gives 6.
        _dragPointerOffsetInRow = _dragStartPoint.Y - rowIndex * (double)ROW_HEIGHT;
        _dragPointer = e.Pointer;
        _dragCaptureControl = anchor;
        e.Pointer.Capture(anchor);
    }

    /// <summary>
    /// Moves count only from the anchor that holds the capture and from the same pointer. If the
    /// left button is no longer down, the drag is cancelled without a reorder.
    /// </summary>
    private void OnRowPointerMoved(int rowIndex, Control anchor, PointerEventArgs e)
    {
        if (!_isDragPending && !_isDraggingRow)
            return;
        if (!ReferenceEquals(anchor, _dragCaptureControl))
            return;
        if (_dragPointer != null && !ReferenceEquals(e.Pointer, _dragPointer))
            return;
        if (!e.GetCurrentPoint(anchor).Properties.IsLeftButtonPressed)
        {
            CancelPendingRowDrag();
            return;
        }

        var currentPoint = e.GetPosition(_bodyCanvas);
        if (!_isDraggingRow)
        {
            var delta = currentPoint - _dragStartPoint;
            // Until one axis reaches the threshold, the press stays pending and no visuals change.
            if (Math.Abs(delta.X) < DragStartThreshold && Math.Abs(delta.Y) < DragStartThreshold)
                return;

            _isDragPending = false;
            _isDraggingRow = true;
            BeginRowDragVisual();
        }

        UpdateDragInsertIndex(currentPoint.Y);
        UpdateGhostPosition(currentPoint.Y);
        AutoScrollWhileDragging(currentPoint.Y);
        e.Handled = true;
    }

    /// <summary>
    /// Fields are copied before ResetRowDragState clears them. The selection moves to the dropped
    /// position before the await, without raising SelectedIndexChanged, and goes back to
    /// sourceIndex on failure. Both outcomes request a fresh window so the rows redraw. Because
    /// this is async void, exceptions are logged here.
    /// </summary>
    private async void OnRowPointerReleased(int rowIndex, Control anchor, PointerReleasedEventArgs e)
    {
        try
        {
            // A release from a different pointer abandons the drag entirely.
            if (_dragPointer != null && !ReferenceEquals(e.Pointer, _dragPointer))
            {
                ResetRowDragState();
                return;
            }

            var wasDragging = _isDraggingRow;
            var sourceIndex = _dragSourceIndex;
            var insertIndex = _dragInsertIndex;
            var captureControl = _dragCaptureControl;
            ReleaseDragPointer(e.Pointer);
            ResetRowDragState();

            if (!wasDragging)
                return;
            if (!ReferenceEquals(anchor, captureControl))
                return;
            if (!IsMeaningfulReorder(sourceIndex, insertIndex))
                return;

            var reorderRequested = RowReorderRequestedAsync;
            if (reorderRequested == null)
                return;

            _selectedIndex = ResolveDroppedIndex(sourceIndex, insertIndex);
            var success = await reorderRequested(sourceIndex, insertIndex);
            if (success)
            {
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
    /// Any loss of capture ends the drag or pending press without a reorder.
    /// </summary>
    private void OnRowPointerCaptureLost(int rowIndex, Control anchor, PointerCaptureLostEventArgs e)
    {
        ResetRowDragState();
    }

    /// <summary>
    /// Raises SelectedIndexChanged only when the selection actually changes.
    /// </summary>
    private void OnRowPressed(int rowIndex)
    {
        var changed = ApplySelectedIndex(rowIndex);
        if (!changed)
            return;
        SelectedIndexChanged?.Invoke(rowIndex);
    }

    private bool ApplySelectedIndex(int rowIndex)
    {
        if (_selectedIndex == rowIndex)
            return false;
        _selectedIndex = rowIndex;
        RefreshSelectionVisuals();
        UpdateListAutomationMetadata();
        return true;
    }

    /// <summary>
    /// Clears every slot, then marks only the slot whose source index matches. A selection outside
    /// the current window shows on no slot.
    /// </summary>
    private void RefreshSelectionVisuals()
    {
        foreach (var t in _rows)
        {
            t.SetSelected(false);
        }

        for (int i = 0; i < _rows.Count; i++)
        {
            if (_firstIndex + i == _selectedIndex)
            {
                _rows[i].SetSelected(true);
                break;
            }
        }

        UpdateListAutomationMetadata();
    }

    /// <summary>
    /// Navigation keys are swallowed during a drag so the selection and scroll do not change under
    /// the ghost.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if ((_isDragPending || _isDraggingRow) && IsRowNavigationKey(e.Key))
        {
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                NavigateByDelta(-1);
                e.Handled = true;
                return;
            case Key.Down:
                NavigateByDelta(1);
                e.Handled = true;
                return;
            case Key.PageUp:
                // A page moves one row less than the visible count, so one row stays in view
                // across pages; the step is at least 1.
                NavigateByDelta(-Math.Max(1, _visibleRowCount - 1));
                e.Handled = true;
                return;
            case Key.PageDown:
                NavigateByDelta(Math.Max(1, _visibleRowCount - 1));
                e.Handled = true;
                return;
            default:
                base.OnKeyDown(e);
                return;
        }
    }

    private static bool IsRowNavigationKey(Key key)
        => key is Key.Up or Key.Down or Key.PageUp or Key.PageDown;

    /// <summary>
    /// With no selection, moving down picks the first row and moving up picks the last. Otherwise
    /// the target is clamped; for example, row 3 of 10 with PageDown and 8 visible rows gives 3 + 7
    /// = 10, clamped to 9.
    /// </summary>
    private void NavigateByDelta(int delta)
    {
        if (_sourceCount <= 0)
            return;

        int target = _selectedIndex < 0
            ? (delta > 0 ? 0 : _sourceCount - 1)
            : Math.Clamp(_selectedIndex + delta, 0, _sourceCount - 1);
        if (target == _selectedIndex)
            return;

        ScrollToVisible(target);
        OnRowPressed(target);
    }

    /// <summary>
    /// Unlike ScrollIntoView, this uses the full ROW_HEIGHT including the gap and has no half-pixel
    /// tolerance.
    /// </summary>
    private void ScrollToVisible(int index)
    {
        double rowTop = index * (double)ROW_HEIGHT;
        double rowBottom = rowTop + (double)ROW_HEIGHT;
        double offset = _scrollViewer.Offset.Y;
        double viewport = _scrollViewer.Viewport.Height;
        if (viewport <= 0)
            return;

        if (rowTop < offset)
            _scrollViewer.Offset = _scrollViewer.Offset.WithY(rowTop);
        else if (rowBottom > offset + viewport)
            _scrollViewer.Offset = _scrollViewer.Offset.WithY(rowBottom - viewport);
    }

    /// <summary>
    /// Any drag is cancelled, and the row is selected (raising the event if it changed). The
    /// previous menu is closed before awaiting the provider, so at most one menu is tracked at a
    /// time.
    /// </summary>
    private async void
        OnRowContextRequested(
            int rowIndex,
            Control anchor)
    {
        try
        {
            LogHelper.Quote.LogDebug($"[FutureSecurityListView] OnRowContextRequested enter row={rowIndex}");
            CancelPendingRowDrag();
            OnRowPressed(rowIndex);
            CloseActiveRowContextPopup();

            var menu = RowContextMenuProviderAsync == null
                ? null
                : await RowContextMenuProviderAsync(rowIndex, CloseActiveRowContextPopup);
            LogHelper.Quote.LogDebug($"[FutureSecurityListView] OnRowContextRequested menu={menu != null} row={rowIndex}");
            if (menu == null)
                return;

            menu.Placement = PlacementMode.Pointer;
            // macOS: ContextMenu 在当前 widget 场景下绘制变黑，仅 macOS 下把其 Popup
            // 挂到 OverlayLayer（ShouldUseOverlayLayer=true）可修复绘制问题。
            if (OperatingSystem.IsMacOS())
            {
                menu.AttachedToLogicalTree += (_, _) =>
                {
                    if (menu.Parent is Popup popup)
                    {
                        popup.ShouldUseOverlayLayer = true;
                    }
                };
                menu.Styles.Add(new Style(selector => selector
                        .OfType<MenuItem>()
                        .Template()
                        .OfType<Popup>())
                    {
                        Setters =
                        {
                            new Setter(Popup.ShouldUseOverlayLayerProperty, true),
                        },
                    }
                );
            }

            // The field is cleared only if it still holds this menu, so a late close of an older
            // menu cannot forget a newer one.
            menu.Closed += (_, _) =>
            {
                LogHelper.Quote.LogDebug($"[FutureSecurityListView] menu closed row={rowIndex}");
                if (ReferenceEquals(_activeRowContextMenu, menu))
                    _activeRowContextMenu = null;
            };
            _activeRowContextMenu = menu;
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
        int insertIndex = CalculateInsertIndex(pointerY);
        if (_dragInsertIndex == insertIndex)
            return;

        _dragInsertIndex = insertIndex;
        _dragInsertIndicator.IsVisible = false;
        UpdateShiftedRowsVisual();
    }

    /// <summary>
    /// The pointer is clamped to the rows' span, and the upper or lower half of a row picks the gap
    /// above or below it. With ROW_HEIGHT 47 and y = 120: row 2 spans 94..141, 26 &gt; 23.5, so the
    /// result is 3. Pointers below the last row give _sourceCount, and an empty list gives 0.
    /// </summary>
    private int CalculateInsertIndex(double pointerY)
    {
        if (_sourceCount <= 0)
            return 0;
        var rowHeight = (double)ROW_HEIGHT;
        var canvasBottom = _sourceCount * rowHeight;
        var clampedY = Math.Clamp(pointerY, 0, canvasBottom);
        var sourceRowIndex = (int)(clampedY / rowHeight);
        if (sourceRowIndex >= _sourceCount)
            return _sourceCount;
        var withinRow = clampedY - sourceRowIndex * rowHeight;
        return withinRow > rowHeight * 0.5 ? sourceRowIndex + 1 : sourceRowIndex;
    }

    /// <summary>
    /// Scrolls only when the content is taller than the viewport, one row per pointer move. The
    /// downward step is clamped so the offset never passes content height minus viewport height.
    /// </summary>
    private void AutoScrollWhileDragging(double pointerY)
    {
        double viewportHeight = _scrollViewer.Viewport.Height;
        if (viewportHeight <= 0 || _bodyCanvas.ContentHeight <= viewportHeight)
            return;

        double currentOffset = _scrollViewer.Offset.Y;
        double topThreshold = currentOffset + DragAutoScrollThreshold;
        double bottomThreshold = currentOffset + viewportHeight - DragAutoScrollThreshold;
        if (pointerY < topThreshold && currentOffset > 0)
        {
            _scrollViewer.Offset = _scrollViewer.Offset.WithY(Math.Max(0, currentOffset - DragAutoScrollStep));
            return;
        }

        if (pointerY > bottomThreshold && currentOffset + viewportHeight < _bodyCanvas.ContentHeight)
        {
            double nextOffset = Math.Min(_bodyCanvas.ContentHeight - viewportHeight, currentOffset + DragAutoScrollStep);
            _scrollViewer.Offset = _scrollViewer.Offset.WithY(nextOffset);
        }
    }

    private void CancelPendingRowDrag()
    {
        ReleaseDragPointer(_dragPointer);
        ResetRowDragState();
    }

    /// <summary>
    /// Releases the capture only if this view's anchor still holds it, so a capture taken by
    /// another control is left alone. Exceptions from Capture are ignored.
    /// </summary>
    private void ReleaseDragPointer(IPointer? pointer)
    {
        if (pointer == null || _dragCaptureControl == null)
            return;

        try
        {
            if (ReferenceEquals(pointer.Captured, _dragCaptureControl))
                pointer.Capture(null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes the ghost and restores slots up to _visibleRowCount. Transforms are cleared so the
    /// next drag creates fresh animated transforms. Cursors go back to the arrow, and every drag
    /// field returns to its idle value.
    /// </summary>
    private void ResetRowDragState()
    {
        if (_dragGhost != null)
        {
            _bodyCanvas.Children.Remove(_dragGhost.Root);
            _dragGhost = null;
        }

        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            row.Root.IsVisible = i < _visibleRowCount;
            row.Root.RenderTransform = null;
            row.Root.Opacity = 1;
        }

        _lastShiftedInsertIndex = -1;
        _isDragPending = false;
        _isDraggingRow = false;
        _dragSourceIndex = -1;
        _dragInsertIndex = -1;
        _dragPointer = null;
        if (_dragCaptureControl != null)
            _dragCaptureControl.Cursor = DefaultCursor;
        _dragCaptureControl = null;
        _bodyCanvas.Cursor = DefaultCursor;
        _dragInsertIndicator.IsVisible = false;
    }

    /// <summary>
    /// Hides the source slot if it is in the window. The ghost has no-op press and context
    /// callbacks and null pointer handlers, so it never reacts to input. It shows the source slot's
    /// cached display, starts at the source row's top, and its ZIndex of 100 keeps it above the
    /// rows.
    /// </summary>
    private void BeginRowDragVisual()
    {
        int sourceRowOffset = _dragSourceIndex - _firstIndex;
        if (sourceRowOffset >= 0 && sourceRowOffset < _rows.Count)
            _rows[sourceRowOffset].Root.IsVisible = false;

        if (_dragCaptureControl != null)
            _dragCaptureControl.Cursor = RowDragCursor;
        _bodyCanvas.Cursor = RowDragCursor;

        _dragGhost = new SecurityListRowPresenter(
            _ => { },
            (_, _) => { },
            null,
            null,
            null,
            null);
        _dragGhost.ApplyLayout(_currentLayout, ROW_ITEM_HEIGHT);
        _dragGhost.SetSelected(true);
        // sourceRowOffset is the slot for the source row. If it is outside the buffer, the ghost
        // stays blank.
        if (sourceRowOffset >= 0 && sourceRowOffset < _rowStates.Count)
            _dragGhost.Apply(_rowStates[sourceRowOffset].Display);

        var ghostRoot = _dragGhost.Root;
        ghostRoot.Width = _lastSyncedRowWidth > 0 ? _lastSyncedRowWidth : Bounds.Width;
        ghostRoot.IsHitTestVisible = false;
        ghostRoot.Opacity = 0.9;
        ghostRoot.ZIndex = 100;
        Canvas.SetTop(ghostRoot, _dragSourceIndex * (double)ROW_HEIGHT);
        _bodyCanvas.Children.Add(ghostRoot);
    }

    private void UpdateGhostPosition(double pointerY)
    {
        if (_dragGhost is null)
            return;

        // The ghost keeps the grab offset and is clamped between the first row's top and the last
        // row's top.
        double ghostTop = pointerY - _dragPointerOffsetInRow;
        double maxTop = _sourceCount * (double)ROW_HEIGHT - (double)ROW_HEIGHT;
        Canvas.SetTop(_dragGhost.Root, Math.Clamp(ghostTop, 0, maxTop));
    }

    private bool IsDraggingSourceRow(int sourceIndex)
    {
        return _isDraggingRow && sourceIndex == _dragSourceIndex;
    }

    /// <summary>
    /// When dragging down, rows strictly between the source and the gap move up one row. When
    /// dragging up, rows from the gap up to the source move down. With source 2 and gap 5, rows 3
    /// and 4 rise; with source 5 and gap 2, rows 2, 3 and 4 drop.
    /// </summary>
    private void UpdateShiftedRowsVisual()
    {
        if (_lastShiftedInsertIndex == _dragInsertIndex)
            return;
        _lastShiftedInsertIndex = _dragInsertIndex;
        for (int i = 0; i < _rows.Count; i++)
        {
            int sourceIndex = _firstIndex + i;
            if (sourceIndex == _dragSourceIndex)
                continue;

            double shiftY = 0;
            if (_dragSourceIndex < _dragInsertIndex)
            {
                if (sourceIndex > _dragSourceIndex && sourceIndex < _dragInsertIndex)
                    shiftY = -(double)ROW_HEIGHT;
            }
            else if (_dragSourceIndex > _dragInsertIndex)
            {
                if (sourceIndex >= _dragInsertIndex && sourceIndex < _dragSourceIndex)
                    shiftY = (double)ROW_HEIGHT;
            }

            ApplyRowShift(_rows[i], shiftY);
        }
    }

    /// <summary>
    /// Reusing the existing transform lets the 120 ms ease-out transition animate from the current
    /// offset. A newly created transform starts directly at shiftY.
    /// </summary>
    private static void ApplyRowShift(SecurityListRowPresenter row, double shiftY)
    {
        if (row.Root.RenderTransform is TranslateTransform translateTransform)
        {
            translateTransform.Y = shiftY;
            return;
        }

        var translate = new TranslateTransform(0, shiftY);

        var transitions = new Transitions();
        var yTransition = new DoubleTransition
        {
            Property = TranslateTransform.YProperty,
            Duration = TimeSpan.FromMilliseconds(120),
            Easing = new CubicEaseOut(),
        };
        transitions.Add(yTransition);
        translate.Transitions = transitions;

        row.Root.RenderTransform = translate;
    }

    /// <summary>
    /// The gaps directly above and below the source row leave the order unchanged, so they are not
    /// sent as reorders.
    /// </summary>
    private bool IsMeaningfulReorder(int sourceIndex, int insertIndex)
    {
        if (sourceIndex < 0 || insertIndex < 0)
            return false;

        if (insertIndex == sourceIndex)
            return false;
        if (insertIndex == sourceIndex + 1)
            return false;
        return true;
    }

    /// <summary>
    /// When moving down, removing the source shifts later rows up, so the final index is one less
    /// than the gap. Source 2 with gap 5 lands at 4; source 5 with gap 2 lands at 2.
    /// </summary>
    private int ResolveDroppedIndex(int sourceIndex, int insertIndex)
    {
        if (insertIndex <= sourceIndex)
            return insertIndex;

        return insertIndex - 1;
    }

    /// <summary>
    /// Insets the indicator 8 pixels from each side of the row width.
    /// </summary>
    private void UpdateDragIndicatorWidth(double width)
    {
        double indicatorWidth = Math.Max(0, width - 16);
        _dragInsertIndicator.Width = indicatorWidth;
        Canvas.SetLeft(_dragInsertIndicator, 8);
    }

    private void CloseActiveRowContextPopup()
    {
        if (_activeRowContextMenu == null)
            return;
        _activeRowContextMenu.Close();
        _activeRowContextMenu = null;
    }

    /// <summary>
    /// When the slots match the built ones by identity, only the column widths change. The counts
    /// are equal, so each column index exists. Otherwise all header columns and text blocks are
    /// rebuilt in slot order.
    /// </summary>
    private void ApplyHeaderFieldSlots(SecurityListColumnLayout layout)
    {
        var slots = layout.FieldSlots;
        if (SameHeaderFieldIdentity(_headerFieldSlots, slots))
        {
            for (int i = 0; i < slots.Count; i++)
                _fieldHeaderGrid.ColumnDefinitions[i].Width = new GridLength(slots[i].Width);
            _headerFieldSlots = slots;
            return;
        }

        _fieldHeaderGrid.Children.Clear();
        _fieldHeaderGrid.ColumnDefinitions.Clear();
        for (int i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            _fieldHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(slot.Width)));
            var header = MakeHeaderText(slot.DisplayName, HorizontalAlignment.Center);
            header.TextTrimming = TextTrimming.CharacterEllipsis;
            GridExtension.AddElement(_fieldHeaderGrid, header, _fieldHeaderGrid.ColumnDefinitions.Count - 1, 0);
        }
        _headerFieldSlots = slots;
    }

    /// <summary>
    /// Compares position by position, so the same slots in a different order count as different.
    /// </summary>
    private static bool SameHeaderFieldIdentity(
        IReadOnlyList<SecurityListFieldSlot> left,
        IReadOnlyList<SecurityListFieldSlot> right)
    {
        if (left.Count != right.Count)
            return false;

        for (int i = 0; i < left.Count; i++)
        {
            if (!left[i].SameIdentity(right[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The click passes the button itself, so the owner can anchor its settings UI to it.
    /// </summary>
    private Button BuildSettingsButton()
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            IconKey = IconKeys.CommonSetting,
            IconFillColorKey = "Brush.IconSecondary",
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
        GalvaRiaAutomation.SetControl(button, "行情列表字段设置", "调整行情列表展示字段", AutomationControlType.Button);
        button.Click += (_, _) =>
        {
            FieldSettingsRequested?.Invoke(button);
        };
        return button;
    }

    /// <summary>
    /// Rewrites the list's automation description with the visible count, the total count and a
    /// 1-based selected row, if there is one.
    /// </summary>
    private void UpdateListAutomationMetadata()
    {
        var selected = _selectedIndex >= 0 ? $"，当前第 {_selectedIndex + 1} 行" : string.Empty;
        GalvaRiaAutomation.SetControl(
            this,
            "行情列表",
            $"可见 {_visibleRowCount} 条，共 {_sourceCount} 条{selected}",
            AutomationControlType.List);
    }

    /// <summary>
    /// Header labels share the secondary text brush and vertical centring; callers choose the
    /// horizontal alignment.
    /// </summary>
    private static TextBlock MakeHeaderText(string text, HorizontalAlignment align)
    {
        var tb = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = align,
        };
        TextBlockExtension.SetForegroundKey(tb, "Brush.TextSecondary");
        return tb;
    }
}
