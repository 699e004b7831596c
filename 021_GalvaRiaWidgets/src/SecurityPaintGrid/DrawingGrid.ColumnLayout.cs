/*
 * Lays out the data provider's header columns on screen as frozen columns and horizontally
 * scrolled columns. The result is cached in an immutable VisibleColumnLayout that the header,
 * rows, background, line and drag controls read. PrepareVisibleColumnLayout is the entry point: it
 * rejects non-finite drawing areas, compares the current inputs with those recorded at the last
 * rebuild, and rebuilds only when something differs. A rebuild records every per-column input,
 * places frozen columns from the viewport's left edge and offsets scrollable columns by
 * HorizontalOffset. It then republishes header hit rectangles, clears cached cell rectangles and
 * invalidates the child controls. Measure, arrange and becoming visible each trigger a
 * preparation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Avalonia.Controls;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GalvaRia.Widgets.SecurityPaintGrid;

public partial class DrawingGrid : Grid, GalvaRia.Interface.SecurityPaintGrid.IPaintGridContainer
{
    public double PreActualHeight { get; set; } = 0;
    public double PreActualWidth { get; set; } = 0;
    public int TotalWidth { get; set; }  // Width of the drawing area    
    public Avalonia.Rect DrawingArea { get; set; }  // Rectangle of the drawing area
    public int FrozonColumnWidth { get; set; }  // Width of the frozen column
    /// <summary>
    /// When true and the scrollable columns are narrower than the space right of the frozen block,
    /// GetScrollableContentLeadingInset shifts them right so they end at the viewport's right edge.
    /// </summary>
    internal bool RightAlignScrollableContentWhenFits { get; set; }
    /// <summary>
    /// Returns the unused width of the scrollable viewport, or 0 when alignment is off or the
    /// content overflows. Example: DrawingArea width 800, fixedColumnWidth 100, TotalWidth 600
    /// gives viewport 700 minus content 500, so an inset of 200.
    /// </summary>
    internal double GetScrollableContentLeadingInset(double fixedColumnWidth)
    {
        if (!RightAlignScrollableContentWhenFits)
        {
            return 0;
        }
        double scrollableViewportWidth = Math.Max(0, DrawingArea.Width - fixedColumnWidth);
        double scrollableContentWidth = Math.Max(0, TotalWidth - fixedColumnWidth);
        return Math.Max(0, scrollableViewportWidth - scrollableContentWidth);
    }

    /// <summary>
    /// Holds the inputs of one header column as they were at the last rebuild.
    /// IsVisibleColumnLayoutCurrent compares these field by field, so a change to hidden, width or
    /// frozen state forces a rebuild even when the column count is unchanged.
    /// </summary>
    private readonly struct ColumnLayoutSourceSnapshot
    {
        public QuoteField Field { get; init; }
        public bool IsHidden { get; init; }
        public bool HasDefinition { get; init; }
        public int Width { get; init; }
        public bool IsFrozen { get; init; }
    }

    /// <summary>
    /// Holds one entry per header column in HeaderOrderedColumns order, hidden and zero-width
    /// columns included, so its indexes line up with the comparison loop.
    /// </summary>
    private readonly List<ColumnLayoutSourceSnapshot> _columnLayoutSourceSnapshot = [];
    /// <summary>
    /// Returned before the first rebuild. Its version is 0, while rebuilt layouts are numbered from
    /// 1 upward.
    /// </summary>
    private VisibleColumnLayout _visibleColumnLayout = new(
        [],
        [],
        [],
        new Avalonia.Rect(),
        new Avalonia.Rect(),
        0);
    /// <summary>
    /// Stores the last warning text of each logging path, so a repeated identical non-finite value
    /// is logged only once.
    /// </summary>
    private string _lastSetDrawingAreaDiagnostic = string.Empty;
    private string _lastPrepareDrawingAreaDiagnostic = string.Empty;

    internal VisibleColumnLayout GetVisibleColumnLayout()
        => _visibleColumnLayout;

    private void PrepareVisibleColumnLayout()
    {
        // A non-finite area leaves the previous layout in place rather than computing positions
        // from NaN or infinity.
        if (!HasFiniteDrawingArea())
        {
            LogNonFiniteDrawingAreaForPreparation();
            return;
        }

        // A finite area resets suppression, so a later non-finite area is logged again even if it
        // repeats an earlier message.
        _lastPrepareDrawingAreaDiagnostic = string.Empty;
        if (IsVisibleColumnLayoutCurrent())
        {
            return;
        }

        RebuildVisibleColumnLayout();
    }

    /// <summary>
    /// Right and Bottom are checked as well, because X plus Width can overflow to infinity even
    /// when both are finite.
    /// </summary>
    private bool HasFiniteDrawingArea()
        => double.IsFinite(DrawingArea.X)
           && double.IsFinite(DrawingArea.Y)
           && double.IsFinite(DrawingArea.Width)
           && double.IsFinite(DrawingArea.Height)
           && double.IsFinite(DrawingArea.Right)
           && double.IsFinite(DrawingArea.Bottom);

    /// <summary>
    /// The cheap scalar inputs are compared first, and the per-column loop runs only if all of them
    /// match. The count check returns false before any indexing, so the loop never reads past the
    /// snapshot.
    /// </summary>
    private bool IsVisibleColumnLayoutCurrent()
    {
        if (!_hasVisibleColumnLayoutSnapshot
            || !_visibleColumnLayoutArea.Equals(DrawingArea)
            || !_visibleColumnLayoutHorizontalOffset.Equals(_dataProvider.HorizontalOffset)
            || _visibleColumnLayoutTotalWidth != TotalWidth
            || _visibleColumnLayoutFrozenWidth != FrozonColumnWidth
            || _visibleColumnLayoutRightAlign != RightAlignScrollableContentWhenFits
            || _visibleColumnLayoutHeaderHeight != _dataProvider.HeaderHeight
            || _visibleColumnLayoutHeaderHidden != _dataProvider.GridHeaderIsHide
            || _columnLayoutSourceSnapshot.Count != _dataProvider.HeaderOrderedColumns.Count)
        {
            return false;
        }

        for (var i = 0; i < _dataProvider.HeaderOrderedColumns.Count; i++)
        {
            var field = _dataProvider.HeaderOrderedColumns[i];
            var isHidden = _dataProvider.HiddenColumns.Contains(field.FieldID);
            var hasDefinition = _dataProvider.ColumnDefinitions.TryGetValue(field, out var definition);
            var width = hasDefinition ? definition.width : 0;
            // A missing key and a stored false both count as not frozen, the same rule the rebuild
            // applies.
            var isFrozen = _dataProvider.ColumnBelongFixed.TryGetValue(field.FieldID, out var frozen) && frozen;
            var source = _columnLayoutSourceSnapshot[i];
            if (!source.Field.Equals(field)
                || source.IsHidden != isHidden
                || source.HasDefinition != hasDefinition
                || source.Width != width
                || source.IsFrozen != isFrozen)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a new layout from the provider's columns and records the inputs used. The rebuild is
    /// always complete; no part of the previous layout is reused.
    /// </summary>
    private void RebuildVisibleColumnLayout()
    {
        var frozenColumns = new List<VisibleColumnLayoutEntry>();
        var scrollableColumns = new List<VisibleColumnLayoutEntry>();
        var viewportLeft = DrawingArea.Left;
        var viewportRight = DrawingArea.Right;
        var viewportWidth = Math.Max(0, DrawingArea.Width);
        var frozenLeft = viewportLeft;
        var frozenWidth = 0.0;
        var columnsAfterHeaderFilter = new List<(QuoteField Field, int ColumnIndex, int Width, bool IsFrozen)>();

        // The snapshot is refilled before filtering so it covers every header column, which is
        // what the currency check compares against.
        _columnLayoutSourceSnapshot.Clear();
        for (var columnIndex = 0; columnIndex < _dataProvider.HeaderOrderedColumns.Count; columnIndex++)
        {
            var field = _dataProvider.HeaderOrderedColumns[columnIndex];
            var isHidden = _dataProvider.HiddenColumns.Contains(field.FieldID);
            var hasDefinition = _dataProvider.ColumnDefinitions.TryGetValue(field, out var definition);
            var width = hasDefinition ? definition.width : 0;
            var isFrozen = _dataProvider.ColumnBelongFixed.TryGetValue(field.FieldID, out var fixedColumn) && fixedColumn;
            _columnLayoutSourceSnapshot.Add(new ColumnLayoutSourceSnapshot
            {
                Field = field,
                IsHidden = isHidden,
                HasDefinition = hasDefinition,
                Width = width,
                IsFrozen = isFrozen
            });
            // Hidden columns, columns without a definition and columns of non-positive width get
            // no entry. The other columns keep their original ColumnIndex, so entries still carry
            // their header position.
            if (isHidden || !hasDefinition || width <= 0)
            {
                continue;
            }

            columnsAfterHeaderFilter.Add((field, columnIndex, width, isFrozen));
            if (isFrozen)
            {
                // frozenWidth sums only the frozen columns that survive the filter.
                // FrozonColumnWidth is used here only for change detection.
                frozenWidth += width;
            }
        }

        // Frozen columns ignore scrolling and stack from the viewport's left edge in header order.
        // Once a column would start at or past the right edge, the rest are dropped. Example: a
        // viewport 0..150 with frozen widths 100 and 80 gives 0..100 and 100..180 drawn only to
        // 150.
        foreach (var column in columnsAfterHeaderFilter)
        {
            if (!column.IsFrozen)
            {
                continue;
            }

            var layoutRight = frozenLeft + column.Width;
            if (frozenLeft >= viewportRight)
            {
                break;
            }

            frozenColumns.Add(new VisibleColumnLayoutEntry(
                column.Field,
                column.ColumnIndex,
                isFrozen: true,
                screenLeft: frozenLeft,
                width: column.Width,
                drawableLeft: frozenLeft,
                drawableRight: Math.Min(layoutRight, viewportRight)));
            frozenLeft = layoutRight;
        }

        // The frozen block is clamped to the viewport. The scrollable clip starts where the block
        // ends and takes the remaining width, never negative.
        var frozenRight = Math.Min(viewportRight, viewportLeft + frozenWidth);
        var scrollableViewportRight = Math.Max(0, viewportRight - frozenRight);
        var scrollableViewportClip = new Avalonia.Rect(
            frozenRight,
            DrawingArea.Top,
            scrollableViewportRight,
            DrawingArea.Height);

        // The fixed-column region consumes the whole drawing area before the horizontal
        // scroll viewport starts. It therefore must not produce a second, overlapping
        // scrollable column layout.
        if (frozenWidth <= viewportWidth)
        {
            var leadingInset = GetScrollableContentLeadingInset(frozenWidth);
            // The first scrollable column starts after the full frozen width, moved left by
            // HorizontalOffset and right by the inset. Example: left 0, frozen 100, offset 30 and
            // inset 0 give screenLeft 70; a width-50 column spans 70..120 and is drawn from 100.
            var scrollableLeft = viewportLeft + frozenWidth - _dataProvider.HorizontalOffset + leadingInset;
            foreach (var column in columnsAfterHeaderFilter)
            {
                if (column.IsFrozen)
                {
                    continue;
                }

                var layoutRight = scrollableLeft + column.Width;
                // A column fully behind the frozen block or starting beyond the right edge is
                // skipped, but scrollableLeft still advances so the following columns keep their
                // positions.
                if (scrollableLeft >= viewportRight || layoutRight <= frozenRight)
                {
                    scrollableLeft = layoutRight;
                    continue;
                }

                scrollableColumns.Add(new VisibleColumnLayoutEntry(
                    column.Field,
                    column.ColumnIndex,
                    isFrozen: false,
                    screenLeft: scrollableLeft,
                    width: column.Width,
                    drawableLeft: Math.Max(scrollableLeft, frozenRight),
                    drawableRight: Math.Min(layoutRight, viewportRight)));
                scrollableLeft = layoutRight;
            }
        }

        var columns = new List<VisibleColumnLayoutEntry>(frozenColumns.Count + scrollableColumns.Count);
        columns.AddRange(frozenColumns);
        columns.AddRange(scrollableColumns);
        // Columns is ordered by header index whatever the frozen state; callers that need the
        // split use FrozenColumns and ScrollableColumns.
        columns.Sort((left, right) => left.ColumnIndex.CompareTo(right.ColumnIndex));

        // The drawable area is the horizontal union of all drawable spans, over the full
        // drawing-area height. It stays an empty rect when no column is laid out.
        var drawableArea = new Avalonia.Rect();
        if (columns.Count > 0)
        {
            var drawableLeft = columns[0].DrawableLeft;
            var drawableRight = columns[0].DrawableRight;
            foreach (var column in columns)
            {
                drawableLeft = Math.Min(drawableLeft, column.DrawableLeft);
                drawableRight = Math.Max(drawableRight, column.DrawableRight);
            }

            drawableArea = new Avalonia.Rect(
                drawableLeft,
                DrawingArea.Top,
                drawableRight - drawableLeft,
                DrawingArea.Height);
        }

        // Records the inputs used here so that identical later requests are skipped. Header height
        // and the hidden flag are included because PublishHeaderHitAreas depends on them.
        _visibleColumnLayoutArea = DrawingArea;
        _visibleColumnLayoutHorizontalOffset = _dataProvider.HorizontalOffset;
        _visibleColumnLayoutTotalWidth = TotalWidth;
        _visibleColumnLayoutFrozenWidth = FrozonColumnWidth;
        _visibleColumnLayoutRightAlign = RightAlignScrollableContentWhenFits;
        _visibleColumnLayoutHeaderHeight = _dataProvider.HeaderHeight;
        _visibleColumnLayoutHeaderHidden = _dataProvider.GridHeaderIsHide;
        _hasVisibleColumnLayoutSnapshot = true;
        // The old layout object is replaced, not mutated, and each rebuild gets a higher version
        // number.
        _visibleColumnLayout = new VisibleColumnLayout(
            columns,
            frozenColumns,
            scrollableColumns,
            scrollableViewportClip,
            drawableArea,
            ++_visibleColumnLayoutVersion);
        // These calls run after the new layout is stored, so anything they trigger reads the fresh
        // layout.
        PublishHeaderHitAreas(_visibleColumnLayout);
        ClearDisplayedCellGeometry();
        InvalidateVisibleColumnConsumers();
    }

    /// <summary>
    /// Rebuilds HeadersDrawArea from scratch, and leaves it empty while the header is hidden. A
    /// rect is published only when DisplayedColumnOrder holds a cell for the same field at that
    /// ColumnIndex. Each rect starts at y=1 with the provider's header height.
    /// </summary>
    private void PublishHeaderHitAreas(VisibleColumnLayout layout)
    {
        _dataProvider.HeadersDrawArea.Clear();
        if (_dataProvider.GridHeaderIsHide)
        {
            return;
        }

        foreach (var entry in layout.Columns)
        {
            if (!_dataProvider.DisplayedColumnOrder.TryGetValue(entry.ColumnIndex, out var displayedColumn)
                || !displayedColumn.QuoteField.Equals(entry.Field))
            {
                continue;
            }

            _dataProvider.HeadersDrawArea[entry.Field] = new Avalonia.Rect(
                entry.ScreenLeft,
                1,
                entry.Width,
                _dataProvider.HeaderHeight);
        }
    }

    /// <summary>
    /// Resets the cached cell and badge rectangles of displayed rows, since they were computed for
    /// the old column positions. Only rows within both RowCount and DisplayedDataOrder are visited.
    /// </summary>
    private void ClearDisplayedCellGeometry()
    {
        var rowCount = Math.Min(_dataProvider.RowCount, _dataProvider.DisplayedDataOrder.Count);
        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            var security = _dataProvider.DisplayedDataOrder[rowIndex];
            // Without RowDataByIndex, null or bad securities are skipped; with it, TryGetRowData
            // alone decides.
            if (_dataProvider.RowDataByIndex == null && Security.IsNullOrBad(security))
            {
                continue;
            }

            if (!_dataProvider.TryGetRowData(rowIndex, security, out var rowData))
            {
                continue;
            }

            foreach (var cellModel in rowData.Values)
            {
                if (cellModel == null)
                {
                    continue;
                }

                cellModel.CurrentCellRect = default;
                cellModel.SecurityNameNoteBadgeRect = default;
            }
        }
    }

    private void InvalidateVisibleColumnConsumers()
    {
        // Returns early when a call arrives before the constructor has created the child controls.
        if (_gridHeaderControl == null)
        {
            return;
        }

        _gridHeaderControl.InvalidateVisual();
        _gridRowsPanel.InvalidateColumnCache();
        _gridBackgroundControl.InvalidateVisual();
        _gridLineControl.InvalidateVisual();
        _columnDragControl.InvalidateVisual();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Layout is prepared after the base pass in both measure and arrange; when nothing
        // changed, the currency check makes the second call cheap.
        var size = base.MeasureOverride(availableSize);
        PrepareVisibleColumnLayout();
        return size;
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);
        PrepareVisibleColumnLayout();
        return size;
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Several replot methods return early while the grid is hidden, so the layout is brought
        // up to date as soon as it becomes visible.
        if (e.Property == Avalonia.Visual.IsVisibleProperty
            && e.NewValue is bool isVisible
            && isVisible)
        {
            PrepareVisibleColumnLayout();
        }
    }

    #region Column Background
    public bool EnableColumnBackground
    {
        get => _gridRowsPanel.EnableColumnBackground;
        set => _gridRowsPanel.EnableColumnBackground = value;
    }

    public bool EnableLatestPriceDirectionBackground
    {
        get => _enableLatestPriceDirectionBackground;
        set
        {
            // Only a real change redraws the rows panel; repeated sets of the same value do
            // nothing.
            if (_enableLatestPriceDirectionBackground == value)
            {
                return;
            }

            _enableLatestPriceDirectionBackground = value;
            _gridRowsPanel.InvalidateVisual();
        }
    }

    public bool UseWatchListIdentityBrush
    {
        get => _gridRowsPanel.UseWatchListIdentityBrush;
        set => _gridRowsPanel.UseWatchListIdentityBrush = value;
    }

    #endregion

    #region Events
    /// <summary>
    /// Raised with ReplotDataComplete after data replots, and with other event types through
    /// RaiseNotifyHostEvent.
    /// </summary>
    public event GalvaRia.Interface.SecurityPaintGrid.GridNotifyHostEventHandler? DrawingPanelNotifyHostEvent;
    /// <summary>
    /// Carries the security with its source and target row indexes.
    /// </summary>
    internal event Action<Security, int, int>? RowReorderRequested;
    internal void RaiseNotifyHostEvent(GalvaRia.Interface.SecurityPaintGrid.PaintGridEventType eventType, object sender, GalvaRia.Interface.SecurityPaintGrid.DataGridBaseEventArgs? args)
        => DrawingPanelNotifyHostEvent?.Invoke(eventType, sender, args);

    internal void RaiseRowReorderRequested(Security security, int sourceIndex, int targetIndex)
        => RowReorderRequested?.Invoke(security, sourceIndex, targetIndex);

    #endregion
}
