/*
 * Hosts a painted security grid. The constructor stacks five child controls (background, header,
 * column-drag indicators, rows, lines) in a two-row Grid and sends pointer input to a
 * GridInteractionHandler. Public methods load column definitions, size the drawing area, work out
 * how many rows fit, manage selection and request replots. Most refresh paths first call
 * PrepareVisibleColumnLayout so the children render against current column positions, and several
 * do nothing while the grid is hidden. Column state lives in the shared GridDataProvider, which
 * this class fills and the children read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Avalonia.Threading;
using System.Runtime.CompilerServices;

namespace GalvaRia.Widgets.SecurityPaintGrid;

public partial class DrawingGrid : Grid, IPaintGridContainer
{
    /// <summary>
    /// When a header has the zero field id and one of these names, it is a serial column: its name
    /// is blanked and it does not use up a frozen-column slot.
    /// </summary>
    private const string SortColumnName = "排序";
    private const string FilterColumnName = "筛选";

    private readonly GridDataProvider _dataProvider;
    private readonly GridRowsPanel _gridRowsPanel;
    private readonly GridLineControl _gridLineControl;
    private readonly GridHeaderControl _gridHeaderControl;
    private readonly BackgroundControl _gridBackgroundControl;
    private readonly ColumnDragControl _columnDragControl;
    /// <summary>
    /// Cleared to force the next PrepareVisibleColumnLayout to rebuild even when every recorded
    /// input matches.
    /// </summary>
    private bool _hasVisibleColumnLayoutSnapshot;
    private bool _enableLatestPriceDirectionBackground;
    /// <summary>
    /// Incremented on each rebuild and stamped into the new VisibleColumnLayout.
    /// </summary>
    private long _visibleColumnLayoutVersion;
    private readonly GridInteractionHandler _interactionHandler;
    /// <summary>
    /// These fields hold the inputs recorded at the last rebuild; IsVisibleColumnLayoutCurrent
    /// compares each of them with the current values.
    /// </summary>
    private Avalonia.Rect _visibleColumnLayoutArea;
    private double _visibleColumnLayoutHorizontalOffset;
    private int _visibleColumnLayoutTotalWidth;
    private int _visibleColumnLayoutFrozenWidth;
    private bool _visibleColumnLayoutRightAlign;
    private int _visibleColumnLayoutHeaderHeight;
    private bool _visibleColumnLayoutHeaderHidden;

    public DrawingGrid(GridDataProvider dataProvider)
    {
        // A dynamic resource binding updates the background when the theme resource changes.
        Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceSecondary"));
        _dataProvider = dataProvider;
        _gridLineControl = new GridLineControl(dataProvider, this);
        _gridBackgroundControl = new BackgroundControl(dataProvider, this);
        _gridHeaderControl = new GridHeaderControl(dataProvider, this);
        _columnDragControl = new ColumnDragControl(dataProvider, this);
        _gridRowsPanel = new GridRowsPanel(dataProvider, this);
        _interactionHandler = new GridInteractionHandler(this, dataProvider, _gridBackgroundControl, _columnDragControl);
        _interactionHandler.ResetColumnDragIndicator(false);

        // Row 0 is a fixed 23-pixel header strip, and row 1 takes the remaining height for data
        // rows.
        RowDefinitions.Add(new RowDefinition(23, GridUnitType.Pixel));
        RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

        // add background panel
        Children.Add(_gridBackgroundControl);
        SetRow(_gridBackgroundControl, 1);
        SetRowSpan(_gridBackgroundControl, 1);

        // add header panel
        Children.Add(_gridHeaderControl);
        SetRow(_gridHeaderControl, 0);
        SetRowSpan(_gridHeaderControl, 1);

        // add drag indicators above the frozen header and scrollable column boundaries
        Children.Add(_columnDragControl);
        SetRow(_columnDragControl, 0);
        // The drag indicators span both rows so they can mark column boundaries through the header
        // and the data.
        SetRowSpan(_columnDragControl, 2);

        // add content panel
        Children.Add(_gridRowsPanel);
        SetRow(_gridRowsPanel, 1);
        SetRowSpan(_gridRowsPanel, 1);

        // add lines panel
        Children.Add(_gridLineControl);
        SetRow(_gridLineControl, 0);
        // The line control also spans both rows, drawing header and data grid lines in one
        // surface.
        SetRowSpan(_gridLineControl, 2);

        _gridBackgroundControl.ZIndex = 0;
        _gridHeaderControl.ZIndex = 1;
        _gridLineControl.ZIndex = 2;
        _columnDragControl.ZIndex = 3;
        // Back to front, the order is background, header, lines, drag indicators and rows, so the
        // rows panel is topmost.
        _gridRowsPanel.ZIndex = 4;

        // register events
        this.PointerPressed += (_, e) => _interactionHandler.HandlePointerPressed(e);
        this.PointerReleased += (_, e) => _interactionHandler.HandlePointerReleased(e);
        this.PointerMoved += (_, e) => _interactionHandler.HandlePointerMoved(e);
        this.PointerExited += (_, e) => _interactionHandler.HandlePointerExited(e);
    }

    #region 公共方法
    public Grid GetMainGrid()
        => this;

    public Control GetRowsPanel()
        => _gridRowsPanel;

    /// <summary>
    /// Does nothing while hidden. A null list marks every row dirty; otherwise only the listed
    /// indexes are marked. The layout is refreshed first so dirty rows paint at current column
    /// positions.
    /// </summary>
    public void ReplotSpecificRows(IEnumerable<int>? rowIndexes)
    {
        if (!IsVisible)
            return;

        PrepareVisibleColumnLayout();

        if (rowIndexes == null)
            _gridRowsPanel.MarkAllDirty();
        else
            foreach (var item in rowIndexes)
                _gridRowsPanel.MarkRowDirty(item);

        _gridRowsPanel.InvalidateVisual();
    }

    public void InvalidateRowColumnCache()
    {
        _gridRowsPanel.InvalidateColumnCache();
        // Clearing the flag forces a rebuild even when none of the compared inputs changed.
        _hasVisibleColumnLayoutSnapshot = false;
        PrepareVisibleColumnLayout();
    }

    public void UpdateVisibleRowRange()
    {
        // Skipped until the control has height and a row height is known.
        if (Bounds.Height <= 0 || _dataProvider.RowHeight <= 0)
            return;

        PrepareVisibleColumnLayout();
        _gridRowsPanel.MarkAllDirty();
        _gridRowsPanel.InvalidateVisual();
    }

    public void HandleThemeColorChanged()
    {
        GridVisualHelper.Instance.HandleThemeColorChanged();
        _gridRowsPanel.InvalidateColumnCache();
    }

    /// <summary>
    /// Negative sizes clamp to 0, and the area always starts at the origin. Example:
    /// SetDrawingArea(-5, 300) gives a 0 by 300 area. A non-finite size is logged and leaves
    /// DrawingArea unchanged, but the layout and row refresh still run.
    /// </summary>
    public void SetDrawingArea(double width, double height)
    {
        if (double.IsFinite(width) && double.IsFinite(height))
        {
            _lastSetDrawingAreaDiagnostic = string.Empty;
            DrawingArea = new Avalonia.Rect(0, 0, Math.Max(0, width), Math.Max(0, height));
        }
        else
        {
            LogNonFiniteSetDrawingArea(width, height);
        }
        PrepareVisibleColumnLayout();
        UpdateVisibleRowRange();
        return;
    }

    /// <summary>
    /// Logs once per distinct message; the round-trip R format keeps distinct values from printing
    /// as the same text.
    /// </summary>
    private void LogNonFiniteSetDrawingArea(double width, double height)
    {
        var diagnostic = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"SetDrawingArea rejected non-finite viewport: width={width:R}, height={height:R}");
        if (string.Equals(_lastSetDrawingAreaDiagnostic, diagnostic, StringComparison.Ordinal))
        {
            return;
        }

        _lastSetDrawingAreaDiagnostic = diagnostic;
        LogHelper.Quote.LogWarn("[DrawingGrid] " + diagnostic);
    }

    /// <summary>
    /// Uses the same once-per-message rule with its own stored text, so the two paths do not
    /// suppress each other.
    /// </summary>
    private void LogNonFiniteDrawingAreaForPreparation()
    {
        var diagnostic = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"PrepareVisibleColumnLayout skipped non-finite DrawingArea: x={DrawingArea.X:R}, y={DrawingArea.Y:R}, width={DrawingArea.Width:R}, height={DrawingArea.Height:R}, right={DrawingArea.Right:R}, bottom={DrawingArea.Bottom:R}");
        if (string.Equals(_lastPrepareDrawingAreaDiagnostic, diagnostic, StringComparison.Ordinal))
        {
            return;
        }

        _lastPrepareDrawingAreaDiagnostic = diagnostic;
        LogHelper.Quote.LogWarn("[DrawingGrid] " + diagnostic);
    }

    /// <summary>
    /// Subtracts the header height, then fits whole rows. A positive finite FixedRowHeight sets
    /// both the row height and the count; otherwise the count uses a nominal 28 pixels and the
    /// space is spread evenly. Example: height 300, header 23 gives 277; 9 rows of about 30.78, or
    /// 6 rows of 40 with FixedRowHeight 40.
    /// </summary>
    public void CacluateCurrentVisibleRowCount(double height)
    {
        var headerHeight = _dataProvider.HeaderHeight;
        var height1 = height - headerHeight;

        if (height1 <= 0)
        {
            // RowHeight keeps its previous value when no space is left.
            _dataProvider.RowCount = 0;
        }
        else
        {
            var fixedRowHeight = _dataProvider.FixedRowHeight ?? 0;
            var hasFixedRowHeight = fixedRowHeight > 0 &&
                                    double.IsFinite(fixedRowHeight);
            var rowCount = hasFixedRowHeight ?
                Math.Max(1, (int)(height1 / fixedRowHeight)) :
                Math.Max(1, (int)(height1 / 28));
            var rowHeight = hasFixedRowHeight ?
                fixedRowHeight :
                height1 / rowCount;

            _dataProvider.RowCount = rowCount;
            _dataProvider.RowHeight = rowHeight;
        }
        return;
    }

    public void SetSelectedRowIndex(int rowIndex, bool needReplot, GalvaRia.Interface.Selection.SecuritySelectionSource selectionSource = GalvaRia.Interface.Selection.SecuritySelectionSource.UserInteraction)
    {
        _interactionHandler.SetSelectedRowIndex(rowIndex, needReplot, selectionSource);
    }

    internal void SelectLoadedRow(int rowIndex)
        => _interactionHandler.SetSelectedRowIndex(rowIndex, true, SecuritySelectionSource.ExternalNavigation, true);

    public void SyncSelectionState(IReadOnlyList<int> rowIndexes, IReadOnlyList<Security> selectedSecurities, bool needReplot)
        => _interactionHandler.SyncSelectionState(rowIndexes, selectedSecurities, needReplot);

    /// <summary>
    /// Rebuilds all column collections from headList in order. Duplicate fields are skipped with a
    /// warning. Hidden columns keep a definition and header slot but add nothing to TotalWidth and
    /// get no ColumnBelongFixed entry. The first FrozenColumnCount visible non-serial columns, plus
    /// serial ones while slots remain, are frozen. Example: count 1 with visible [serial, A, B]
    /// freezes serial and A.
    /// </summary>
    public void SetColumnFieldDefintions(List<GalvaRia.Business.SecurityGrid.Definitions.RelatedQuotationDefinition> headList)
    {
        // Header names may change, so cached text measurements are discarded first.
        GridVisualHelper.Instance.InvalidateTextCache();

        _dataProvider.DisplayedColumnOrder.Clear();
        _dataProvider.ColumnBelongFixed.Clear();
        _dataProvider.ColumnDefinitions.Clear();
        _dataProvider.HeaderOrderedColumns.Clear();
        TotalWidth = 0;
        FrozonColumnWidth = 0;

        var insertIndex = 0;
        var frozenIndex = 0;
        foreach (GalvaRia.Business.SecurityGrid.Definitions.RelatedQuotationDefinition head in headList)
        {
            var resolvedName = head.name;
            var isSerialField = false;
            if (head.id == QuoteFields.zero.FieldID &&
                (head.name.Equals(SortColumnName, StringComparison.Ordinal) ||
                 head.name.Equals(FilterColumnName, StringComparison.Ordinal)))
            {
                isSerialField = true;
                resolvedName = string.Empty;
            }

            var boardField = new QuoteField((uint)head.id, resolvedName, FieldDataType.Text, 1);

            // 跳过重复字段，防止 Dictionary.Add 抛异常导致表头列丢失、后续数据错列
            if (_dataProvider.ColumnDefinitions.ContainsKey(boardField))
            {
                LogHelper.Quote.LogWarn($"[DrawingGrid] 跳过重复列表头字段, fieldId={head.id}, name={head.name}, boardField={boardField}, width={head.width}");
                continue;
            }

            if (!_dataProvider.HiddenColumns.Contains(boardField.FieldID))
                TotalWidth += head.width;

            _dataProvider.ColumnDefinitions.Add(boardField, head);
            _dataProvider.HeaderOrderedColumns.Add(boardField);

            var celldata = new CellDataModel(boardField);
            celldata.DisplayText = boardField.DisplayName;

            // insertIndex counts every added column, hidden ones included, so DisplayedColumnOrder
            // keys match the HeaderOrderedColumns positions the layout uses as ColumnIndex.
            _dataProvider.DisplayedColumnOrder.Add(insertIndex, celldata);

            // 增加排序列
            if (!_dataProvider.HiddenColumns.Contains(boardField.FieldID))
            {
                // The decrement and the increment below cancel, so a serial column is frozen
                // whenever the index is still below the limit but takes no slot.
                if (isSerialField)
                    frozenIndex--;

                if (frozenIndex < _dataProvider.FrozenColumnCount)
                {
                    FrozonColumnWidth += head.width;
                    _dataProvider.ColumnBelongFixed.Add(boardField.FieldID, true);
                }
                else
                    _dataProvider.ColumnBelongFixed.Add(boardField.FieldID, false);
                frozenIndex++;
            }

            insertIndex++;
        }

        // The column set changed, so the cache is dropped and a rebuild is forced before the
        // header and all rows are redrawn.
        _gridRowsPanel.InvalidateColumnCache();
        _hasVisibleColumnLayoutSnapshot = false;
        PrepareVisibleColumnLayout();
        ReplotGridHeader();
        ReplotSpecificRows(null);
    }

    public void ClearMouseOverColor()
        => _interactionHandler.ClearMouseOverColor();

    public void ClearSelectedColor()
        => _interactionHandler.ClearSelectedColor();

    /// <summary>
    /// Prepares the layout even while hidden, but redraws and raises ReplotDataComplete only when
    /// visible.
    /// </summary>
    public void ReplotDataVisual(IEnumerable<int> rowIndexes, bool refreshHeader = true)
    {
        PrepareVisibleColumnLayout();
        if (IsVisible)
        {
            ReplotBackgroundVisual();// also replot the background

            if (refreshHeader)
                ReplotGridHeader();// also replot the header

            ReplotSpecificRows(rowIndexes);
            DrawingPanelNotifyHostEvent?.Invoke(PaintGridEventType.ReplotDataComplete, this, null);
        }
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it queues itself on the dispatcher and returns.
    /// A non-empty list becomes UpdateIndexList; a null or empty list sets it to null.
    /// </summary>
    public void ReplotBackgroundVisual(List<Security> securities = null)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.InvokeAsync(() => ReplotBackgroundVisual(securities));
            return;
        }

        if (IsVisible)
        {
            PrepareVisibleColumnLayout();
            if (securities is { Count: > 0 })
                _gridBackgroundControl.UpdateIndexList = securities;
            else
                _gridBackgroundControl.UpdateIndexList = null;
            _gridBackgroundControl.InvalidateVisual();
        }
    }

    /// <summary>
    /// The line flags are set before invalidation so the next render uses them; nothing happens
    /// while hidden.
    /// </summary>
    public void ReplotGridLines(bool isDrawHeaderGridLine, bool isDrawDataColumnLines)
    {
        if (IsVisible)
        {
            PrepareVisibleColumnLayout();
            _gridLineControl.IsDrawGridDataLines = isDrawDataColumnLines;
            _gridLineControl.IsDrawGridHeaderLines = isDrawHeaderGridLine;
            _gridLineControl.InvalidateVisual();
        }
    }

    #endregion

    #region 私有方法
    private void ReplotGridHeader()
    {
        if (IsVisible)
        {
            PrepareVisibleColumnLayout();
            _gridHeaderControl.InvalidateVisual();
        }
    }

    /// <summary>
    /// Resets the drag and reorder indicators and marks rows dirty without invalidating, then
    /// raises ReplotDataComplete even while hidden.
    /// </summary>
    public void RecycleAllVisuals()
    {
        _interactionHandler.ResetColumnDragIndicator(false);
        _interactionHandler.ResetRowReorderIndicator(false);
        _gridRowsPanel.MarkAllDirty();
        DrawingPanelNotifyHostEvent?.Invoke(PaintGridEventType.ReplotDataComplete, this, null);
    }

    public void ClearAndResetRowControls()
    {
        _gridRowsPanel.InvalidateColumnCache();
        // Cell positions depend on the layout, so it is refreshed before rows are marked dirty;
        // nothing is invalidated here.
        PrepareVisibleColumnLayout();//每次换数据需重新计算元素位置
        _gridRowsPanel.MarkAllDirty();
    }
    #endregion
}
