/*
 * Paints grid rows in two bands: frozen columns at their logical positions, and scrollable columns
 * shifted by the horizontal offset, clipped to the area right of the frozen width and optionally
 * faded by an edge mask. Render rebuilds the column cache if it was invalidated, then draws fixed
 * rows, scrollable rows and, during a row drag, a translucent ghost of the dragged row on top.
 * Every row goes through DrawSecurityRow, which draws cells from the provider's cached row data
 * or, in scroll-preview mode without cached data, only identity cells (sequence, code, name).
 * Exceptions thrown while painting rows are reported through APMException instead of propagating.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Widgets.SecurityPaintGrid;

public class GridRowsPanel : Control
{
  private const double RowReorderGhostOpacity = 0.92;
  private const double RowReorderPlaceholderOpacity = 0.38;
  /// <summary>
  /// Field IDs listed here get a themed background behind each of their cells when
  /// EnableColumnBackground is on; columns not listed get no background brush.
  /// </summary>
  private static readonly Dictionary<uint, string> ColumnBackgroundBrushKeys = new()
  {
    { 24u, "Brush.DataRise10" },
    { 30u, "Brush.DataFall10" },
  };

  private readonly GridDataProvider _dataProvider;
  private readonly DrawingGrid _owner;

  /// <summary>
  /// Column cache: fixed and scrollable columns in header order, each left edge measured from the
  /// start of its own band; built by RefreshColumnCache and cleared through InvalidateColumnCache.
  /// </summary>
  private List<CachedColumn>? _cachedFixedColumns;
  private List<CachedColumn>? _cachedScrollableColumns;
  /// <summary>
  /// Total width of the fixed columns, which is also the x where the scrollable band and its clip
  /// begin.
  /// </summary>
  private int _cachedFixedWidth;
  private bool _columnCacheValid;

  public bool EnableColumnBackground
  {
    get => _enableColumnBackground;
    set
    {
      if (_enableColumnBackground == value)
        return;

      _enableColumnBackground = value;
      InvalidateVisual();
    }
  }

  /// <summary>
  /// Passed to FieldColorKeyConverter when choosing code and name colors for preview identity
  /// cells.
  /// </summary>
  public bool UseWatchListIdentityBrush { get; set; }

  private readonly struct CachedColumn
  {
    public QuoteField Field { get; init; }
    public RelatedQuotationDefinition FieldData { get; init; }
    public IBrush? ColumnBackgroundBrush { get; init; }
    public double LogicalLeft { get; init; }
    public double LogicalRight => LogicalLeft + FieldData.width;
  }

  private readonly struct VisibleColumnRange
  {
    public int StartIndex { get; init; }
    public int EndExclusive { get; init; }
    /// <summary>
    /// Half-open index range into the scrollable cache; it is empty when EndExclusive equals
    /// StartIndex.
    /// </summary>
    public bool HasColumns => EndExclusive > StartIndex;
  }

  private readonly FrozenColumnEdgeFadeMask _frozenColumnEdgeFadeMask = new();
  private bool _enableColumnBackground;

  public GridRowsPanel(GridDataProvider dataProvider, DrawingGrid owner)
  {
    _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
    _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    ClipToBounds = true;
  }

  public void MarkAllDirty() { }
  public void MarkRowDirty(int rowIndex) { }
  /// <summary>
  /// Must be called whenever column order, width, visibility or fixed membership changes, because
  /// Render otherwise keeps drawing the cached positions.
  /// </summary>
  public void InvalidateColumnCache()
  {
    _columnCacheValid = false;
    InvalidateVisual();
  }

  public override void Render(DrawingContext context)
  {
    base.Render(context);

    if (_owner.DrawingArea.Width <= 0 || _dataProvider.RowHeight <= 0)
      return;

    // The row count is bounded by both RowCount and the displayed order list, so
    // DisplayedDataOrder is never indexed past its end.
    int visibleRowCount = Math.Min(_dataProvider.RowCount, _dataProvider.DisplayedDataOrder.Count);
    if (visibleRowCount <= 0)
      return;

    try
    {
      EnsureColumnCache(); // 确保列缓存在绘制前已建立
      // Fixed rows are painted first, then scrollable rows under their own clip, and the drag
      // ghost last so it covers both.
      DrawFixedRows(context, visibleRowCount);
      DrawScrollableRows(context, visibleRowCount);
      DrawRowReorderGhost(context);
    }
    catch (Exception ex)
    {
      APMException.AddQuoteExceptionAndLocal(ex, "绘制 GridRowsPanel 失败", "");
    }
  }

  private void DrawFixedRows(DrawingContext dc, int visibleRowCount)
  {
    for (int rowIndex = 0; rowIndex < visibleRowCount; rowIndex++)
    {
      // Fixed columns use baseLeft 0 and ignore the horizontal offset, so they stay in place while
      // the grid scrolls.
      DrawRow(dc, rowIndex, _cachedFixedColumns!, 0, _cachedFixedColumns!.Count, baseLeft: 0);
    }
  }

  private void DrawScrollableRows(DrawingContext dc, int visibleRowCount)
  {
    double scrollableStart = _cachedFixedWidth;
    // Example: a fixed width of 150 in an area ending at 900 leaves a 750-wide scrollable band;
    // zero width means nothing to draw.
    double scrollableWidth = Math.Max(0, _owner.DrawingArea.Right - scrollableStart);

    if (scrollableWidth <= 0 || _cachedScrollableColumns!.Count == 0)
      return;

    var visibleColumns = GetVisibleScrollableColumnRange();
    if (!visibleColumns.HasColumns)
      return;

    double baseLeft = GetScrollableBaseLeft();
    // The clip is at least tall enough for every visible row, even when Bounds is shorter.
    var scrollClip = new Rect(scrollableStart, 0, scrollableWidth,
      Math.Max(Bounds.Height, _dataProvider.RowHeight * visibleRowCount));

    using (dc.PushClip(scrollClip))
    {
      // When the fade mask can be prepared, the whole scrollable band is drawn through it;
      // otherwise the same cells are drawn without fading.
      if (_frozenColumnEdgeFadeMask.TryPrepare(
            _dataProvider.HorizontalOffset,
            scrollableStart,
            _owner.DrawingArea.Right))
      {
        using (dc.PushOpacityMask(_frozenColumnEdgeFadeMask.Brush!, scrollClip))
        {
          DrawScrollableRowsCore(dc, visibleRowCount, visibleColumns, baseLeft);
        }
      }
      else
      {
        DrawScrollableRowsCore(dc, visibleRowCount, visibleColumns, baseLeft);
      }
    }
  }

  private void DrawScrollableRowsCore(
    DrawingContext dc,
    int visibleRowCount,
    VisibleColumnRange visibleColumns,
    double baseLeft)
  {
    for (int rowIndex = 0; rowIndex < visibleRowCount; rowIndex++)
    {
      DrawRow(dc, rowIndex, _cachedScrollableColumns!, visibleColumns.StartIndex, visibleColumns.EndExclusive, baseLeft);
    }
  }

  private void DrawRow(DrawingContext dc, int rowIndex, List<CachedColumn> columns,
                        int startIndex, int endExclusive, double baseLeft)
  {
    if (columns.Count == 0 || startIndex >= endExclusive)
    {
      // Nothing to do for this row (no columns). Return early.
      return;
    }

    if (rowIndex < 0 || rowIndex >= _dataProvider.DisplayedDataOrder.Count)
      return;

    var entry = _dataProvider.DisplayedDataOrder[rowIndex];
    // Rows stack from y 0 at RowHeight steps and are rounded to whole pixels: RowHeight 22.5 at
    // row 3 gives 67.5, which Math.Round turns into 68.
    double top = Math.Round(_dataProvider.RowHeight * rowIndex);

    // While a drag is active (ghost top not negative), the source row is drawn faded in place as a
    // placeholder, and DrawRowReorderGhost draws its copy at the drag position.
    if (_dataProvider.RowReorderGhostTop >= 0 && _dataProvider.RowReorderSourceIndex == rowIndex)
    {
      using (dc.PushOpacity(RowReorderPlaceholderOpacity))
      {
        DrawSecurityRow(dc, entry, rowIndex, columns, startIndex, endExclusive, baseLeft, top);
      }

      return;
    }

    DrawSecurityRow(dc, entry, rowIndex, columns, startIndex, endExclusive, baseLeft, top);
  }

  private void DrawSecurityRow(
    DrawingContext dc,
    Security security,
    int rowIndex,
    List<CachedColumn> columns,
    int startIndex,
    int endExclusive,
    double baseLeft,
    double top)
  {
    if (Security.IsNullOrBad(security) || security.isUnsurpport)
      return;

    bool hasRowData = _dataProvider.TryGetRowData(rowIndex, security, out var rowData);
    // In scroll-preview mode a row with no cached data still shows its identity cells instead of
    // staying blank; outside that mode such a row is skipped.
    if (ShouldDrawPreviewIdentityRow(_dataProvider.IsScrollPreviewMode, hasRowData))
    {
      DrawPreviewIdentityRow(dc, security, rowIndex, columns, startIndex, endExclusive, baseLeft, top);
      return;
    }

    if (!hasRowData)
      return;

    for (int col = startIndex; col < endExclusive; col++)
    {
      var column = columns[col];
      var field = column.Field;
      var fieldData = column.FieldData;

      double left = baseLeft + column.LogicalLeft;

      // skip columns completely outside viewport
      if (left + fieldData.width < _owner.DrawingArea.Left)
      {
        // A cell lying left of the viewport has its stored rectangle reset, so its model does not
        // keep a position from an earlier paint.
        InvalidateRect(rowData!, field);
        continue;
      }

      // The background goes down before DrawCell so the cell text is painted on top of it.
      if (EnableColumnBackground && column.ColumnBackgroundBrush is not null)
      {
        dc.DrawRectangle(
          column.ColumnBackgroundBrush,
          null,
          new Rect(left, top, fieldData.width, _dataProvider.RowHeight));
      }

      DrawCell(dc, rowData!, rowIndex, field, fieldData, left, top);
    }
  }

  private void DrawRowReorderGhost(DrawingContext dc)
  {
    if (_dataProvider.RowReorderSourceIndex < 0 ||
        _dataProvider.RowReorderGhostTop < 0 ||
        _dataProvider.RowReorderSourceIndex >= _dataProvider.DisplayedDataOrder.Count)
    {
      return;
    }

    var security = _dataProvider.DisplayedDataOrder[_dataProvider.RowReorderSourceIndex];
    // The ghost spans the panel's full width and one row height, placed at the drag position
    // rather than at the source row's slot.
    var ghostRect = new Rect(0, _dataProvider.RowReorderGhostTop, Bounds.Width, _dataProvider.RowHeight);

    using (dc.PushOpacity(RowReorderGhostOpacity))
    {
      dc.DrawRectangle(Themes.Brushes["Brush.SurfaceActive"], null, ghostRect);
      dc.DrawRectangle(
        null,
        Themes.Pens.MakePen("Brush.Border12", 1),
        ghostRect.Deflate(new Thickness(0.5)));

      // The ghost reuses DrawSecurityRow with the source row index, first over the fixed columns,
      // then over the scrollable band with the same clip and fade rules as normal rows.
      DrawSecurityRow(
        dc,
        security,
        _dataProvider.RowReorderSourceIndex,
        _cachedFixedColumns!,
        0,
        _cachedFixedColumns!.Count,
        0,
        _dataProvider.RowReorderGhostTop);

      double scrollableStart = _cachedFixedWidth;
      double scrollableWidth = Math.Max(0, _owner.DrawingArea.Right - scrollableStart);
      // Returning here still leaves the opacity scope, so only the fixed part of the ghost is
      // drawn when there is no scrollable band.
      if (scrollableWidth <= 0 || _cachedScrollableColumns!.Count == 0)
        return;

      var visibleColumns = GetVisibleScrollableColumnRange();
      if (!visibleColumns.HasColumns)
        return;

      double baseLeft = GetScrollableBaseLeft();
      var scrollClip = new Rect(scrollableStart, 0, scrollableWidth,
        Math.Max(Bounds.Height, _dataProvider.RowHeight));

      using (dc.PushClip(scrollClip))
      {
        if (_frozenColumnEdgeFadeMask.TryPrepare(
              _dataProvider.HorizontalOffset,
              scrollableStart,
              _owner.DrawingArea.Right))
        {
          using (dc.PushOpacityMask(_frozenColumnEdgeFadeMask.Brush!, scrollClip))
          {
            DrawSecurityRow(
              dc,
              security,
              _dataProvider.RowReorderSourceIndex,
              _cachedScrollableColumns!,
              visibleColumns.StartIndex,
              visibleColumns.EndExclusive,
              baseLeft,
              _dataProvider.RowReorderGhostTop);
          }
        }
        else
        {
          DrawSecurityRow(
            dc,
            security,
            _dataProvider.RowReorderSourceIndex,
            _cachedScrollableColumns!,
            visibleColumns.StartIndex,
            visibleColumns.EndExclusive,
            baseLeft,
            _dataProvider.RowReorderGhostTop);
        }
      }
    }
  }

  private void DrawCell(DrawingContext dc, ConcurrentDictionary<uint, CellDataModel> rowData,
                        int rowIndex, QuoteField field, RelatedQuotationDefinition fieldData,
                        double left, double top)
  {
    // Sequence number column
    if (field.FieldID == ServiceBase.MarketData.QuoteFields.zero.FieldID)
    {
      // The sequence number is 1-based and offset by OrderBegin: with OrderBegin 100, row 0 shows
      // 101.
      int seq = _dataProvider.OrderBegin + rowIndex + 1;
      GridVisualHelper.Instance.DrawNoneDataText(
        dc, seq.ToString(), left, Themes.Brushes["Brush.TextSecondary"], fieldData.width, top, _dataProvider.RowHeight);
      return;
    }

    // look up the cell data from the row dictionary; if missing, nothing to draw
    if (!rowData.TryGetValue(field.FieldID, out var model) || model == null)
      return;

    // The cell's on-screen rectangle is stored on its model on each paint; InvalidateRect resets
    // it for cells left of the viewport.
    model.CurrentCellRect = new Rect(left, top, fieldData.width, _dataProvider.RowHeight);
    GridVisualHelper.Instance.DrawText(
      dc, model, left, fieldData.alignment, fieldData.width, top, false, null, _dataProvider.RowHeight);
  }

  private void DrawPreviewIdentityRow(
    DrawingContext dc,
    Security security,
    int rowIndex,
    List<CachedColumn> columns,
    int startIndex,
    int endExclusive,
    double baseLeft,
    double top)
  {
    for (int col = startIndex; col < endExclusive; col++)
    {
      var column = columns[col];
      var field = column.Field;
      var fieldData = column.FieldData;

      double left = baseLeft + column.LogicalLeft;
      if (left + fieldData.width < _owner.DrawingArea.Left)
        continue;

      if (!IsPreviewIdentityField(field))
        continue;

      if (field.FieldID == ServiceBase.MarketData.QuoteFields.zero.FieldID)
      {
        int seq = _dataProvider.OrderBegin + rowIndex + 1;
        GridVisualHelper.Instance.DrawNoneDataText(
          dc, seq.ToString(), left, Themes.Brushes["Brush.TextSecondary"], fieldData.width, top, _dataProvider.RowHeight);
        continue;
      }

      // Empty text means no preview identity was available or the field is neither code nor name,
      // so the cell stays blank.
      string text = ResolvePreviewIdentityText(security, field);
      if (string.IsNullOrEmpty(text))
        continue;

      // A temporary model built only for drawing this preview cell, formatted as plain text.
      var model = new CellDataModel(field, security)
      {
        DisplayText = text,
        ForegroundBrushKey = ResolvePreviewIdentityBrushKey(rowIndex, security, field),
        CellFormat = CellValueFormat.Text,
      };

      GridVisualHelper.Instance.DrawText(
        dc, model, left, fieldData.alignment, fieldData.width, top, false, null, _dataProvider.RowHeight);
    }
  }

  /// <summary>
  /// Identity fields are the sequence column plus full code, original code and security name; these
  /// are the only cells drawn in preview rows.
  /// </summary>
  internal static bool IsPreviewIdentityField(QuoteField field)
  {
    return field.FieldID == ServiceBase.MarketData.QuoteFields.zero.FieldID
           || field.Equals(ServiceBase.MarketData.QuoteFields.full_code)
           || field.Equals(ServiceBase.MarketData.QuoteFields.original_code)
           || field.Equals(ServiceBase.MarketData.QuoteFields.security_name);
  }

  internal static bool ShouldDrawPreviewIdentityRow(bool isScrollPreviewMode, bool hasCachedRow)
  {
    return isScrollPreviewMode && !hasCachedRow;
  }

  private string ResolvePreviewIdentityText(Security security, QuoteField field)
  {
    if (!_dataProvider.TryGetPreviewIdentity(security, out var identity))
      return string.Empty;

    if (field.Equals(ServiceBase.MarketData.QuoteFields.full_code)
        || field.Equals(ServiceBase.MarketData.QuoteFields.original_code))
    {
      return identity.CodeText;
    }

    if (field.Equals(ServiceBase.MarketData.QuoteFields.security_name))
      return identity.NameText;

    return string.Empty;
  }

  /// <summary>
  /// Color priority: a foreground key already set on cached row data, then a converter key for name
  /// or code fields, then secondary text.
  /// </summary>
  private string ResolvePreviewIdentityBrushKey(int rowIndex, Security security, QuoteField field)
  {
    if (_dataProvider.TryGetRowData(rowIndex, security, out var rowData)
        && rowData.TryGetValue(field.FieldID, out var model)
        && !string.IsNullOrEmpty(model.ForegroundBrushKey))
    {
      return model.ForegroundBrushKey;
    }

    if (field.Equals(ServiceBase.MarketData.QuoteFields.security_name))
    {
      return Business.Formatting.FieldColorKeyConverter.ResolveSecurityNameBrushKey(
        security, UseWatchListIdentityBrush);
    }

    if (field.Equals(ServiceBase.MarketData.QuoteFields.full_code)
        || field.Equals(ServiceBase.MarketData.QuoteFields.original_code))
    {
      return Business.Formatting.FieldColorKeyConverter.ResolveSecurityCodeBrushKey(
        security, UseWatchListIdentityBrush);
    }

    return "Brush.TextSecondary";
  }

  /// <summary>
  /// Linear scan: skip columns whose right edge is left of the viewport, then extend while a
  /// column's left edge is at or before the viewport's right. Example: baseLeft 100, widths 80,
  /// 120, 120 give spans 100-180, 180-300, 300-420; with a viewport from 200 to 350, column 0 ends
  /// at 180 and is skipped, columns 1 and 2 start at or before 350, giving the range [1, 3).
  /// </summary>
  private VisibleColumnRange GetVisibleScrollableColumnRange()
  {
    double visibleLeft = _owner.DrawingArea.Left;
    double visibleRight = _owner.DrawingArea.Right;
    double baseLeft = GetScrollableBaseLeft();

    int startIndex = 0;
    while (startIndex < _cachedScrollableColumns!.Count
           && baseLeft + _cachedScrollableColumns[startIndex].LogicalRight < visibleLeft)
    {
      startIndex++;
    }

    int endExclusive = startIndex;
    while (endExclusive < _cachedScrollableColumns.Count
           && baseLeft + _cachedScrollableColumns[endExclusive].LogicalLeft <= visibleRight)
    {
      endExclusive++;
    }

    return new VisibleColumnRange
    {
      StartIndex = startIndex,
      EndExclusive = endExclusive,
    };
  }

  /// <summary>
  /// Absolute x of the scrollable band's logical zero: area left, minus the scroll offset, plus the
  /// fixed width and the owner's leading inset. For example, left 0, offset 40, fixed 150 and inset
  /// 0 give 110.
  /// </summary>
  private double GetScrollableBaseLeft()
  {
    return _owner.DrawingArea.Left - _dataProvider.HorizontalOffset
      + _cachedFixedWidth + _owner.GetScrollableContentLeadingInset(_cachedFixedWidth);
  }

  private void InvalidateRect(ConcurrentDictionary<uint, CellDataModel> rowData, QuoteField field)
  {
    if (!rowData.TryGetValue(field.FieldID, out var model) || model is null)
      return;

    model.CurrentCellRect = default;

    if (field.Equals(ServiceBase.MarketData.QuoteFields.security_name))
      model.SecurityNameNoteBadgeRect = default;
  }

  // --- 列顺序缓存（性能优化核心）---

  private void EnsureColumnCache()
  {
    // The cache is rebuilt when it was invalidated or when its lists were never built.
    if (_columnCacheValid && _cachedFixedColumns is not null && _cachedScrollableColumns is not null)
      return;

    RefreshColumnCache();
  }

  /// <summary>
  /// Splits visible, defined header columns into fixed and scrollable lists in header order, each
  /// with a running left edge that starts at zero within its own band; hidden or undefined columns
  /// take no space. Example: fixed A (60), scrollable B (100), fixed C (40) give fixed A at 0 and C
  /// at 60, scrollable B at 0, and a fixed width of 100.
  /// </summary>
  private void RefreshColumnCache()
  {
    _cachedFixedColumns = new List<CachedColumn>();
    _cachedScrollableColumns = new List<CachedColumn>();

    double fixedLeft = 0;
    double scrollableLeft = 0;

    foreach (var fieldItem in _dataProvider.HeaderOrderedColumns)
    {
      if (_dataProvider.HiddenColumns.Contains(fieldItem.FieldID))
        continue;
      if (!_dataProvider.ColumnDefinitions.TryGetValue(fieldItem, out var fieldData))
        continue;

      bool isFixed = _dataProvider.ColumnBelongFixed.TryGetValue(fieldItem.FieldID, out var fixedFlag) && fixedFlag;
      if (isFixed)
      {
        _cachedFixedColumns.Add(CreateCachedColumn(fieldItem, fieldData, fixedLeft));
        fixedLeft += fieldData.width;
        continue;
      }

      _cachedScrollableColumns.Add(CreateCachedColumn(fieldItem, fieldData, scrollableLeft));
      scrollableLeft += fieldData.width;
    }

    // The fixed width is summed from the finished fixed list, so it always equals the sum of those
    // columns' widths.
    _cachedFixedWidth = 0;
    foreach (var fixedColumn in _cachedFixedColumns)
      _cachedFixedWidth += fixedColumn.FieldData.width;

    _columnCacheValid = true;
  }

  private static CachedColumn CreateCachedColumn(
    QuoteField field,
    RelatedQuotationDefinition fieldData,
    double logicalLeft)
  {
    IBrush? columnBackgroundBrush = null;
    // The theme brush is looked up once per cache rebuild instead of on every cell paint.
    if (ColumnBackgroundBrushKeys.TryGetValue(field.FieldID, out var brushKey))
      columnBackgroundBrush = Themes.Brushes[brushKey];

    return new CachedColumn
    {
      Field = field,
      FieldData = fieldData,
      ColumnBackgroundBrush = columnBackgroundBrush,
      LogicalLeft = logicalLeft,
    };
  }
}
