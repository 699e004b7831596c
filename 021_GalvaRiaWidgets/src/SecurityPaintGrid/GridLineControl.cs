/*
 * Draws the grid's lines as a single stroked geometry: a leading border, the header's top and
 * bottom rules and column separators, and for the data area column separators, a rule under each
 * row and a closing right edge. Render opens one StreamGeometry and feeds it through the Append
 * helpers in turn, each reading column widths, offsets and row metrics from the shared
 * GridDataProvider and the visible area and frozen width from the owning DrawingGrid, then strokes
 * it once with GridVisualHelper.LinePen. The two public flags gate header and data lines
 * separately, and nothing is drawn when both are false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Model;

namespace GalvaRia.Widgets.SecurityPaintGrid;

public class GridLineControl : Control
{
  private readonly DrawingGrid _owner;
  protected GridDataProvider _dataProvider;

  public bool IsDrawGridHeaderLines { get; set; } = false;
  public bool IsDrawGridDataLines { get; set; } = false;

  public GridLineControl(GridDataProvider gridDataProvider, DrawingGrid owner)
  {
    _dataProvider = gridDataProvider;
    _owner = owner;
  }

  public override void Render(DrawingContext context)
  {
    base.Render(context);

    if (!IsDrawGridHeaderLines && !IsDrawGridDataLines)
      return;

    var area = _owner.DrawingArea;
    // A hidden header takes no height, so data lines start at y = 0 instead of below the header.
    int headHeight = _dataProvider.GridHeaderIsHide ? 0 : _dataProvider.HeaderHeight;
    var geometry = new StreamGeometry();

    using (var ctx = geometry.Open())
    {
      // The border x follows horizontal scrolling: with HorizontalOffset 30, startX is -30 and the
      // left border lands at x = -29.
      AppendBorderLines(ctx, 0 - _dataProvider.HorizontalOffset, area);

      if (IsDrawGridHeaderLines && !_dataProvider.GridHeaderIsHide)
      {
        GridVisualHelper.AppendLineFigure(ctx, new Point(1, 1), new Point(area.Right, 1));
        GridVisualHelper.AppendLineFigure(ctx, new Point(1, headHeight), new Point(area.Right, headHeight));

        // Header separators only span y 1 to headHeight; the last column edge is needed only for
        // the data pass, so it is discarded here.
        AppendColumnLines(ctx, area, 1, headHeight, out _);
      }

      if (IsDrawGridDataLines)
      {
        AppendColumnLines(ctx, area, headHeight, area.Height, out double lastColumnRight);
        AppendRowLines(ctx, area, headHeight);

        // A closing right edge is added only when some column edge was computed and the columns
        // end more than a pixel short of the area, e.g. last edge at 600 in an area ending at 800.
        if (lastColumnRight > 0 && area.Right - 1 > lastColumnRight)
        {
          GridVisualHelper.AppendLineFigure(ctx, new Point(area.Right, headHeight), new Point(area.Right, area.Height));
        }
      }
    }

    // A null brush strokes the figures without filling them, and all lines go out in one draw
    // call.
    context.DrawGeometry(null, GridVisualHelper.LinePen, geometry);
 }

  private void AppendBorderLines(StreamGeometryContext ctx, double startX, Rect drawingArea)
  {
    if (drawingArea.Left <= 0)
    {
      GridVisualHelper.AppendLineFigure(ctx,
                                        new Point(startX + 1, 1),
                                        new Point(startX + 1, drawingArea.Height));
    }

    // This second border line at x = 0 appears only when startX exceeds 1, which needs a negative
    // HorizontalOffset.
    if (startX > 1)
    {
      GridVisualHelper.AppendLineFigure(ctx, new Point(0, 1), new Point(0, drawingArea.Height));
    }
  }

  /// <summary>
  /// Walks header positions in order and accumulates the widths of displayed, visible, defined
  /// columns to get each column's right edge. Fixed columns keep that logical x; others shift left
  /// by the horizontal offset and right by the owner's leading inset. Example: widths 80 and 120,
  /// offset 50, inset 0, second column scrollable gives x = 200 - 50 = 150. lastColumnRight keeps
  /// the last computed edge even when that edge is culled below.
  /// </summary>
  private void AppendColumnLines(StreamGeometryContext ctx, Rect drawingArea, double yTop, double yBottom, out double lastColumnRight)
  {
    lastColumnRight = 0;
    double left = 0;

    var columns = _dataProvider.HeaderOrderedColumns;
    var columnDefs = _dataProvider.ColumnDefinitions;
    var hidden = _dataProvider.HiddenColumns;
    var columnBelongFixed = _dataProvider.ColumnBelongFixed;
    var displayedOrder = _dataProvider.DisplayedColumnOrder;

    double scrollableInset = _owner.GetScrollableContentLeadingInset(_owner.FrozonColumnWidth);

    for (int pos = 0; pos < columns.Count; pos++)
    {
      if (!displayedOrder.TryGetValue(pos, out var model))
        continue;

      if (hidden.Contains(model.QuoteField.FieldID))
        continue;

      if (!columnDefs.TryGetValue(model.QuoteField, out var fieldData))
        continue;

      left += fieldData.width;

      bool isFixed = columnBelongFixed.TryGetValue((uint)fieldData.id, out var fixedFlag) && fixedFlag;
      double x = isFixed ? left : left - _dataProvider.HorizontalOffset + scrollableInset;

      lastColumnRight = x;

      if (x < drawingArea.Left) continue;
      // Scrollable separators that would land inside the frozen band are skipped so they don't
      // cross the fixed columns.
      if (!isFixed && x < _owner.FrozonColumnWidth) continue;
      if (x > drawingArea.Right) continue;

      GridVisualHelper.AppendLineFigure(ctx, new Point(x, yTop), new Point(x, yBottom));
    }
  }

  private void AppendRowLines(StreamGeometryContext ctx, Rect drawingArea, int headHeight)
  {
    for (int i = 1; i <= _dataProvider.RowCount; i++)
    {
      // Row i's bottom rule sits at headHeight + RowHeight * i; with a 30 header and 24 rows the
      // first rule is at 54.
      double y = headHeight + _dataProvider.RowHeight * i;
      GridVisualHelper.AppendLineFigure(ctx, new Point(1, y), new Point(drawingArea.Right, y));
    }
  }
}
