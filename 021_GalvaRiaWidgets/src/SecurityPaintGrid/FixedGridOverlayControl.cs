/*
 * Paints a security quote grid in two layers: GridLineControl strokes all header, column, row and
 * border lines as one StreamGeometry, and GridRowsPanel draws each displayed row's cell contents.
 * Both read shared state from a GridDataProvider (row count and height, header height, horizontal
 * offset, displayed order, row data) and from the owning DrawingGrid (DrawingArea and the visible
 * column layout). Each panel render first rebuilds the column cache if it is stale, then draws
 * frozen columns, then clipped and optionally edge-faded scrollable columns, and finally the
 * drag-reorder ghost on top. In scroll preview mode, rows with no cached data show only their
 * number, code and name columns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using Themes = GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public class GridLineControl : Control
    {
        #region Fields
        /// <summary>
        /// Supplies DrawingArea and the visible column layout that decide where every line goes.
        /// </summary>
        private readonly DrawingGrid _owner;
        protected GridDataProvider _dataProvider;

        /// <summary>
        /// Both flags default to false, and Render draws nothing until at least one is set.
        /// </summary>
        public bool IsDrawGridHeaderLines { get; set; }=false;
        public bool IsDrawGridDataLines { get; set; }=false;
        #endregion

        #region Constructor

        public GridLineControl(GridDataProvider gridDataProvider, DrawingGrid owner)
        {
            _dataProvider = gridDataProvider;
            _owner = owner;
        }
        #endregion

        #region Override OnRender
        /// <summary>
        /// Render 绘制
        /// </summary>
        /// <param name="context"></param>
        public override void Render(DrawingContext context)
        {
            base.Render(context);

            if (!IsDrawGridHeaderLines && !IsDrawGridDataLines)
            {
                return;
            }

            // Header lines, column lines and row lines are all appended into this single geometry,
            // which is stroked once with the shared line pen at the end of Render.
            var drawingLayout = _owner.DrawingArea;
            var visibleColumnLayout = _owner.GetVisibleColumnLayout();
            // With the header hidden, headHeight is 0, so data column and row lines start at the
            // top edge.
            var headHeight = _dataProvider.GridHeaderIsHide ? 0 : _dataProvider.HeaderHeight;
            var geometry = new StreamGeometry();

            using (var dc = geometry.Open())
            {
                // Border lines are appended whenever either flag is set, shifted left by the
                // horizontal scroll offset.
                AppendBorderLines(dc, startX: 0d - _dataProvider.HorizontalOffset, drawingArea: drawingLayout);

                if (IsDrawGridHeaderLines && !_dataProvider.GridHeaderIsHide)
                {
                    // Draws the header's top edge at y=1 and its bottom edge at y=headHeight, with
                    // column separators spanning only the header band.
                    GridVisualHelper.AppendLineFigure(dc, new Point(1, 1), new Point(drawingLayout.Right, 1));

                    GridVisualHelper.AppendLineFigure(dc, new Point(1, headHeight), new Point(drawingLayout.Right, headHeight));
                    AppendColumnLines(dc, 1, headHeight, visibleColumnLayout);
                }

                if (IsDrawGridDataLines)
                {
                    // Data column lines span from below the header to the bottom of the drawing
                    // area, and row lines are appended after them.
                    AppendColumnLines(dc, headHeight, drawingLayout.Height, visibleColumnLayout);
                    AppendRowLines(dc, drawingLayout, headHeight);
                    // 最后一列右侧有残余空白时补右边界线；列恰好填满区域时 Right 已由最后一条列线覆盖，不再补。
                    if (visibleColumnLayout.ContentBounds.Width > 0
                        && visibleColumnLayout.ContentBounds.Right < drawingLayout.Right)
                    {
                        GridVisualHelper.AppendLineFigure(dc,
                            new Point(drawingLayout.Right, headHeight), new Point(drawingLayout.Right, drawingLayout.Height));
                    }
                }
            }

            // A null brush means the geometry is only stroked, never filled.
            context.DrawGeometry(brush: null, pen: GridVisualHelper.LinePen, geometry: geometry);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The left border sits at startX+1 and is added only when the drawing area starts at or
        /// before x=0; a second line at x=0 is added when startX is greater than 1.
        /// </summary>
        private void AppendBorderLines(StreamGeometryContext ctx, double startX, Rect drawingArea)
        {
            if (drawingArea.Left <= 0)
            {
                GridVisualHelper.AppendLineFigure(ctx, new Point(startX + 1d, 1d), new Point(startX + 1d, drawingArea.Height));
            }

            if (startX > 1)
            {
                GridVisualHelper.AppendLineFigure(ctx, new Point(0, 1), new Point(0, drawingArea.Height));
            }
        }


        /// <summary>
        /// 绘制列线
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="yTop"></param>
        /// <param name="yBottom"></param>
        /// <param name="layout"></param>
        private void AppendColumnLines(StreamGeometryContext ctx, double yTop, double yBottom,
            VisibleColumnLayout layout)
        {
            // NaN marks "no line drawn yet", so the first column always gets a line.
            var lastRight = double.NaN;

            foreach (var column in layout.Columns)
            {
                // 右边界重合的列只画一条线。
                if (double.IsNaN(lastRight) || !(Math.Abs(lastRight - column.DrawableRight) < 0.01))
                {
                    GridVisualHelper.AppendLineFigure(ctx, new Point(column.DrawableRight, yTop), new Point(column.DrawableRight, yBottom));
                    lastRight = column.DrawableRight;
                }
            }
        }

        /// <summary>
        /// 绘制水平（行）线
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="drawingArea"></param>
        /// <param name="headHeight"></param>
        private void AppendRowLines(StreamGeometryContext ctx, Rect drawingArea, int headHeight)
        {
            // Lines are drawn at the bottom of each row, starting at index 1. With headHeight 30,
            // RowHeight 24 and RowCount 3, they fall at y = 54, 78 and 102.
            for (int rowIndex = 1; rowIndex <= _dataProvider.RowCount; rowIndex++)
            {
                double y = headHeight + _dataProvider.RowHeight * rowIndex;
                GridVisualHelper.AppendLineFigure(ctx, new Point(1, y), new Point(drawingArea.Right, y));
            }
        }
        #endregion
    }


    /// <summary>
    /// 数据行绘制面板
    /// </summary>
    public class GridRowsPanel : Control
    {
        #region Fields

        /// <summary>
        /// Provides the rows, their cached cell data, scroll offset and the row-reorder drag state.
        /// </summary>
        private readonly GridDataProvider _dataProvider;
        private readonly DrawingGrid _owner;
        /// <summary>
        /// Frozen and scrollable column entries from the last layout, in layout order;
        /// EnsureColumnCache rebuilds both lists together.
        /// </summary>
        private List<CachedColumn> _cachedFixedColumns;
        private List<CachedColumn> _cachedScrollableColumns;
        private VisibleColumnLayout _cachedLayout;
        /// <summary>
        /// The ghost uses the higher opacity; the placeholder opacity dims the source row left
        /// behind while it is being dragged.
        /// </summary>
        private const double RowReorderGhostOpacity = 0.92d;
        private const double RowReorderPlaceholderOpacity = 0.38d;
        /// <summary>
        /// Maps field IDs 24 and 30 to theme brush keys that CreateCachedColumn resolves into
        /// column background brushes.
        /// </summary>
        private static readonly FrozenDictionary<uint, string> ColumnBackgroundBrushKeys = new Dictionary<uint, string>
        {
            [24u] = "Brush.DataRise10",
            [30u] = "Brush.DataFall10"
        }.ToFrozenDictionary();
        /// <summary>
        /// Cleared by InvalidateColumnCache; set again by RefreshColumnCache.
        /// </summary>
        private bool _columnCacheValid;
        #endregion

        #region Properties
        private bool _enableColumnBackground;
        public bool EnableColumnBackground
        {
            get => _enableColumnBackground;
            // Repaints only when the value actually changes.
            set
            {
                if (_enableColumnBackground == value)
                    return;
                _enableColumnBackground = value;
                InvalidateVisual();
            }
        }
        /// <summary>
        /// Passed to the brush-key resolvers when colouring code and name cells in preview rows.
        /// </summary>
        public bool UseWatchListIdentityBrush { get; set; }

        // 冻结列与滚动列交界处的边缘渐隐遮罩。
        private readonly FrozenColumnEdgeFadeMask _frozenColumnEdgeFadeMask = new();
        /// <summary>
        /// Starts at -1, before any cache is built, and then holds the Version of the layout the
        /// cache was last built from.
        /// </summary>
        private long _cachedLayoutVersion = -1;
        #endregion

        #region Constructor
        public GridRowsPanel(GridDataProvider dataProvider, DrawingGrid owner)
        {
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            // Clipping to bounds keeps rows and the drag ghost from painting outside the panel.
            ClipToBounds = true;
        }

        public void MarkAllDirty()
        {
        }

        public void MarkRowDirty(int rowIndex)
        {
        }

        /// <summary>
        /// 冻结列定义或列宽变化后调用，强制刷新列缓存。
        /// </summary>
        public void InvalidateColumnCache()
        {
            // Clearing the flag makes the next Render rebuild the cache even if the layout version
            // has not changed.
            _columnCacheValid = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Pairs a layout entry with its column definition and pre-resolved background brush so
        /// each cell draw avoids repeated lookups.
        /// </summary>
        private readonly struct CachedColumn
        {
            public QuoteField Field { get; init; }
            public RelatedQuotationDefinition FieldData { get; init; }
            public IBrush ColumnBackgroundBrush { get; init; }
            public VisibleColumnLayoutEntry Layout { get; init; }
        }
        #endregion

        #region Render

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            // Nothing is drawn when the drawing area has no width or rows have no height.
            if (_owner.DrawingArea.Width <= 0 || _dataProvider.RowHeight <= 0)
                return;

            // Rows drawn are capped by both counts. For example, RowCount 30 with 12 displayed
            // securities draws 12 rows.
            int visibleRowCount = Math.Min(_dataProvider.RowCount, _dataProvider.DisplayedDataOrder.Count);
            if (visibleRowCount <= 0)
                return;

            try
            {
                // The cache must be current before drawing, because both row passes and the ghost
                // read the cached column lists and _cachedLayout. The ghost is drawn last so it
                // paints over the rows.
                EnsureColumnCache();
                DrawFixedRows(context, visibleRowCount);
                DrawScrollableRows(context, visibleRowCount);
                DrawRowReorderGhost(context);
            }
            catch (Exception ex)
            {
                 // Exceptions are handed to AddQuoteExceptionAndLocal instead of escaping Render.
                 ex.AddQuoteExceptionAndLocal("绘制 GridRowsPanel 失败");
            }
        }

        private void DrawFixedRows(DrawingContext dc, int visibleRowCount)
        {
            for (int rowIndex = 0; rowIndex < visibleRowCount; rowIndex++)
            {
                // Frozen columns use screen positions from the layout directly, with a base offset
                // of 0 and no extra clip.
                DrawRow(dc, rowIndex, _cachedFixedColumns, 0, _cachedFixedColumns.Count, 0);
            }
        }

        private void DrawScrollableRows(DrawingContext dc, int visibleRowCount)
        {
            var viewport = _cachedLayout.ScrollableViewport;
            if (viewport.Width <= 0 || _cachedScrollableColumns.Count == 0)
                return;

            // The clip starts at the scrollable viewport's left edge so scrolled cells cannot
            // paint over the frozen columns. Its height covers all rows: Bounds.Height 300 with 20
            // rows of 24 gives max(300, 480) = 480.
            var clipRect = new Rect(
                viewport.Left,
                0,
                viewport.Width,
                Math.Max(Bounds.Height, _dataProvider.RowHeight * visibleRowCount));

            using (dc.PushClip(clipRect))
            {
                // When the mask can be prepared for the current offset and frozen boundary, the
                // scrollable cells are drawn through it; otherwise they are drawn unmasked.
                if (_frozenColumnEdgeFadeMask.TryPrepare(
                    _dataProvider.HorizontalOffset, viewport.Left - _owner.DrawingArea.Left, _owner.DrawingArea.Right))
                {
                    using (dc.PushOpacityMask(_frozenColumnEdgeFadeMask.Brush, clipRect))
                    {
                        DrawScrollableRowsCore(dc, visibleRowCount);
                    }
                }
                else
                {
                    DrawScrollableRowsCore(dc, visibleRowCount);
                }
            }
        }

        private void DrawScrollableRowsCore(DrawingContext dc, int visibleRowCount)
        {
            for (int rowIndex = 0; rowIndex < visibleRowCount; rowIndex++)
            {
                DrawRow(dc, rowIndex, _cachedScrollableColumns, 0, _cachedScrollableColumns.Count, 0);
            }
        }

        private void DrawRow(DrawingContext dc, int rowIndex, List<CachedColumn> columns, int startIndex, int endExclusive, double baseLeft)
        {
            // Invalid ranges and row indexes outside the displayed order are skipped silently.
            if (columns.Count == 0 || startIndex >= endExclusive || rowIndex < 0
                || rowIndex >= _dataProvider.DisplayedDataOrder.Count)
                return;

            var security = _dataProvider.DisplayedDataOrder[rowIndex];
            // Row tops are rounded to whole pixels. For example, RowHeight 24.5 at row 3 gives
            // 73.5, which rounds to 74.
            double top = Math.Round(_dataProvider.RowHeight * rowIndex);

            // While a drag ghost is active, the row being dragged is still painted in place but
            // dimmed, as a placeholder.
            if (_dataProvider.RowReorderGhostTop >= 0 && _dataProvider.RowReorderSourceIndex == rowIndex)
            {
                using (dc.PushOpacity(RowReorderPlaceholderOpacity))
                    DrawSecurityRow(dc, security, rowIndex, columns, startIndex, endExclusive, baseLeft, top);
                return;
            }

            DrawSecurityRow(dc, security, rowIndex, columns, startIndex, endExclusive, baseLeft, top);
        }

        private void DrawSecurityRow(DrawingContext dc, Security security, int rowIndex,
            List<CachedColumn> columns, int startIndex, int endExclusive,
            double baseLeft, double top)
        {
            // Null, bad or unsupported securities leave the row blank.
            if (Security.IsNullOrBad(security) || security.isUnsurpport)
                return;

            bool hasRowData = _dataProvider.TryGetRowData(rowIndex, security, out var rowData);
            // In scroll preview mode without cached row data, only identity columns are drawn;
            // outside preview mode, a row with no data stays empty.
            if (ShouldDrawPreviewIdentityRow(_dataProvider.IsScrollPreviewMode, hasRowData))
            {
                DrawPreviewIdentityRow(dc, security, rowIndex, columns, startIndex, endExclusive, baseLeft, top);
                return;
            }

            if (!hasRowData)
                return;

            for (int i = startIndex; i < endExclusive; i++)
            {
                var cachedColumn = columns[i];
                var field = cachedColumn.Field;
                var fieldData = cachedColumn.FieldData;
                // ScreenLeft positions the text, while DrawableLeft and DrawableRight bound the
                // visible part of the cell, which may be narrower when the column is partly
                // scrolled out.
                double left = baseLeft + cachedColumn.Layout.ScreenLeft;
                double drawableLeft = baseLeft + cachedColumn.Layout.DrawableLeft;
                double drawableRight = baseLeft + cachedColumn.Layout.DrawableRight;

                // A column lying wholly left of the drawing area, or with no drawable width, is
                // skipped, and its cell's stored rectangles are reset so they don't keep positions
                // from an earlier render.
                if (left + fieldData.width < _owner.DrawingArea.Left || drawableRight <= drawableLeft)
                {
                    InvalidateRect(rowData, field);
                    continue;
                }

                // The column background fills only the drawable span for one row height and is
                // painted before the cell text.
                if (EnableColumnBackground && cachedColumn.ColumnBackgroundBrush != null)
                {
                    double bgWidth = drawableRight - drawableLeft;
                    dc.DrawRectangle(
                        cachedColumn.ColumnBackgroundBrush,
                        null,
                        new Rect(drawableLeft, top, bgWidth, _dataProvider.RowHeight));
                }

                DrawCell(dc, rowData, rowIndex, field, fieldData, left, drawableLeft, drawableRight, top);
            }
        }
        #endregion
        private void DrawRowReorderGhost(DrawingContext dc)
        {
            // The ghost is drawn only while a valid source row is being dragged, which means a
            // non-negative ghost top and a source index inside the displayed order.
            if (_dataProvider.RowReorderSourceIndex < 0 || _dataProvider.RowReorderGhostTop < 0
                || _dataProvider.RowReorderSourceIndex >= _dataProvider.DisplayedDataOrder.Count)
                return;

            var security = _dataProvider.DisplayedDataOrder[_dataProvider.RowReorderSourceIndex];
            var drawingArea = _owner.DrawingArea;
            if (drawingArea.Width <= 0)
                return;

            // The ghost spans the full drawing area width at the drag position, rather than at the
            // source row's slot.
            var ghostRect = new Rect(drawingArea.Left, _dataProvider.RowReorderGhostTop, drawingArea.Width, _dataProvider.RowHeight);
            using (dc.PushOpacity(RowReorderGhostOpacity))
            {
                dc.DrawRectangle(Themes.Brushes["Brush.SurfaceActive"], null, ghostRect);
                // The half-pixel inset keeps the border stroke inside ghostRect.
                dc.DrawRectangle(null, Themes.Pens.MakePen("Brush.Border12"), ghostRect.Deflate(new Thickness(0.5)));
                // The ghost reuses DrawSecurityRow with the drag top, so the source row's cells
                // are redrawn at the ghost position: frozen columns first, then scrollable ones
                // under the same clip and fade as the normal pass.
                DrawSecurityRow(dc, security, _dataProvider.RowReorderSourceIndex, _cachedFixedColumns, 0, _cachedFixedColumns.Count,
                    0, _dataProvider.RowReorderGhostTop);

                var viewport = _cachedLayout.ScrollableViewport;
                if (viewport.Width > 0 && _cachedScrollableColumns.Count > 0)
                {
                    // The clip here starts at y=0 and its height is at least one row height.
                    var clipRect = new Rect(viewport.Left, 0, viewport.Width,
                        Math.Max(Bounds.Height, _dataProvider.RowHeight));
                    using (dc.PushClip(clipRect))
                    {
                        if (_frozenColumnEdgeFadeMask.TryPrepare(
                            _dataProvider.HorizontalOffset, viewport.Left - _owner.DrawingArea.Left, _owner.DrawingArea.Right))
                        {
                            using (dc.PushOpacityMask(_frozenColumnEdgeFadeMask.Brush, clipRect))
                            {
                                DrawSecurityRow(dc, security, _dataProvider.RowReorderSourceIndex, _cachedScrollableColumns, 0, _cachedScrollableColumns.Count,
                                    0, _dataProvider.RowReorderGhostTop);
                            }
                        }
                        else
                        {
                            DrawSecurityRow(dc, security, _dataProvider.RowReorderSourceIndex, _cachedScrollableColumns, 0,
                                _cachedScrollableColumns.Count,
                                0, _dataProvider.RowReorderGhostTop);
                        }
                    }
                }
            }
        }

         #region Private Methods
        private void DrawCell(DrawingContext dc, ConcurrentDictionary<uint, CellDataModel> rowData,
            int rowIndex, QuoteField field, RelatedQuotationDefinition fieldData,
            double left, double drawableLeft, double drawableRight, double top)
        {
            // The zero field is the row-number column: it shows OrderBegin + rowIndex + 1, so with
            // OrderBegin 100 the first visible row reads "101".
            if (field.FieldID == GalvaRia.ServiceBase.MarketData.QuoteFields.zero.FieldID)
            {
                int num = _dataProvider.OrderBegin + rowIndex + 1;
                GridVisualHelper.Instance.DrawNoneDataText(dc, num.ToString(), left,
                    Themes.Brushes["Brush.TextSecondary"], fieldData.width, top, _dataProvider.RowHeight);
                return;
            }

            // When a cell is missing, option_left_day shows "--" and every other field is left
            // empty.
            if (!rowData.TryGetValue(field.FieldID, out var cell) || cell == null)
            {
                if (field.FieldID == GalvaRia.ServiceBase.MarketData.QuoteFields.option_left_day.FieldID)
                {
                    GridVisualHelper.Instance.DrawNoneDataText(dc, "--", left,
                        Themes.Brushes["Brush.TextSecondary"], fieldData.width, top, _dataProvider.RowHeight);
                }
                return;
            }
            // The cell keeps its on-screen rectangle, limited to the drawable span, each time it
            // is drawn.
            cell.CurrentCellRect = new Rect(drawableLeft, top,
                drawableRight - drawableLeft, _dataProvider.RowHeight);

            // 最新价方向背景在文字之前绘制。
            if (_owner.EnableLatestPriceDirectionBackground
                && field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.latest))
            {
                // Rise and fall foreground keys map to their "10" background variants; any other
                // key yields an empty string and no background.
                var backgroundKey = cell.ForegroundBrushKey switch
                {
                    "Brush.DataRise" => "Brush.DataRise10",
                    "Brush.DataFall" => "Brush.DataFall10",
                    _ => string.Empty
                };
                if (!string.IsNullOrEmpty(backgroundKey))
                    dc.DrawRectangle(Themes.Brushes[backgroundKey], null, cell.CurrentCellRect);
            }

            // History change notification is turned off for this draw call.
            GridVisualHelper.Instance.DrawText(dc, cell, left, fieldData.alignment,
                fieldData.width, top, fireHistoryChanged: false,
                measureContent: default, rowHeight: _dataProvider.RowHeight);

            // 将名称备注标记区域裁剪到单元格可绘制范围内。
            var badgeRect = cell.SecurityNameNoteBadgeRect;
            // For example, a badge spanning 90–130 in a cell drawable from 0 to 120 becomes
            // 90–120. A badge lying wholly outside the drawable span is reset to default.
            double clipLeft = Math.Max(badgeRect.Left, drawableLeft);
            double clipRight = Math.Min(badgeRect.Right, drawableRight);
            cell.SecurityNameNoteBadgeRect = clipRight > clipLeft
                ? new Rect(clipLeft, badgeRect.Top, clipRight - clipLeft, badgeRect.Height)
                : default;
        }


        /// <summary>
        /// 滚动预览且无缓存行数据时，仅绘制序号、代码与名称等标识列。
        /// </summary>
        private void DrawPreviewIdentityRow(DrawingContext dc, Security security, int rowIndex,
            List<CachedColumn> columns, int startIndex, int endExclusive,
            double baseLeft, double top)
        {
            for (int i = startIndex; i < endExclusive; i++)
            {
                var cachedColumn = columns[i];
                var field = cachedColumn.Field;
                var fieldData = cachedColumn.FieldData;
                double left = baseLeft + cachedColumn.Layout.ScreenLeft;

                // Preview rows skip every column except number, full code, original code and
                // security name.
                if (!IsPreviewIdentityField(field))
                {
                    continue;
                }

                if (field.FieldID == GalvaRia.ServiceBase.MarketData.QuoteFields.zero.FieldID)
                {
                    int num = _dataProvider.OrderBegin + rowIndex + 1;
                    GridVisualHelper.Instance.DrawNoneDataText(dc, num.ToString(), left,
                        Themes.Brushes["Brush.TextSecondary"], fieldData.width, top, _dataProvider.RowHeight);
                    continue;
                }

                // Identity cells with no text are left blank.
                string text = ResolvePreviewIdentityText(security, field);
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                // A throwaway CellDataModel carries the preview text and brush key so the normal
                // text drawing path can be reused.
                var cell = new CellDataModel(field, security)
                {
                    DisplayText = text,
                    ForegroundBrushKey = ResolvePreviewIdentityBrushKey(rowIndex, security, field),
                    CellFormat = CellValueFormat.None
                };
                GridVisualHelper.Instance.DrawText(dc, cell, left, fieldData.alignment,
                    fieldData.width, top, fireHistoryChanged: false,
                    measureContent: default, rowHeight: _dataProvider.RowHeight);
            }
        }
        #endregion
        /// <summary>
        /// The row-number field is matched by ID, while the other identity fields are matched with
        /// Equals.
        /// </summary>
        internal static bool IsPreviewIdentityField(QuoteField field) =>
            field.FieldID == GalvaRia.ServiceBase.MarketData.QuoteFields.zero.FieldID
            || field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.full_code)
            || field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.original_code)
            || field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.security_name);

        internal static bool ShouldDrawPreviewIdentityRow(bool isScrollPreviewMode, bool hasCachedRow)
        {
            // Returns true only in preview mode when the row has no cached data. Every other
            // combination draws from row data or draws nothing.
            return isScrollPreviewMode && !hasCachedRow;
        }

        private string ResolvePreviewIdentityText(Security security, QuoteField field)
        {
            // Without a preview identity, both code fields fall back to the security's Code, and
            // the name and all other fields get an empty string.
            if (!_dataProvider.TryGetPreviewIdentity(security, out var identity))
            {
                return (field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.full_code)
                    || field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.original_code))
                    ? security.Code.ToString()
                    : string.Empty;
            }

            if (field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.full_code)
                || field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.original_code))
            {
                return identity.CodeText;
            }

            return field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.security_name)
                ? identity.NameText
                : string.Empty;
        }

        private string ResolvePreviewIdentityBrushKey(int rowIndex, Security security, QuoteField field)
        {
            // The brush key is chosen in order: a non-empty key from a cached cell, then the name
            // or code resolvers, then "Brush.TextSecondary".
            if (_dataProvider.TryGetRowData(rowIndex, security, out var rowData)
                && rowData.TryGetValue(field.FieldID, out var cell)
                && !string.IsNullOrEmpty(cell.ForegroundBrushKey))
            {
                return cell.ForegroundBrushKey;
            }

            if (field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.security_name))
            {
                return GalvaRia.Business.Formatting.FieldColorKeyConverter.ResolveSecurityNameBrushKey(security, UseWatchListIdentityBrush);
            }
            if (field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.full_code)
                || field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.original_code))
            {
                return GalvaRia.Business.Formatting.FieldColorKeyConverter.ResolveSecurityCodeBrushKey(security, UseWatchListIdentityBrush);
            }

            return "Brush.TextSecondary";
        }

        private void InvalidateRect(ConcurrentDictionary<uint, CellDataModel> rowData, QuoteField field)
        {
            if (rowData.TryGetValue(field.FieldID, out var cell) && cell != null)
            {
                // The stored cell rectangle, and for the security name field the badge rectangle
                // as well, are reset to default.
                cell.CurrentCellRect = default;
                if (field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.security_name))
                {
                    cell.SecurityNameNoteBadgeRect = default;
                }
            }
        }

        private void EnsureColumnCache()
        {
            var layout = _owner.GetVisibleColumnLayout();
            // The cache is rebuilt when it has been invalidated, when it has never been built, or
            // when the owner's layout Version differs from the cached one.
            if (_columnCacheValid && _cachedFixedColumns != null
                && _cachedScrollableColumns != null && _cachedLayoutVersion == layout.Version)
            {
                return;
            }

            RefreshColumnCache(layout);
        }

        private void RefreshColumnCache(VisibleColumnLayout layout)
        {
            // New lists are created on every refresh rather than cleared in place.
            _cachedFixedColumns = new List<CachedColumn>();
            _cachedScrollableColumns = new List<CachedColumn>();
            foreach (var column in layout.Columns)
            {
                // Layout columns with no entry in ColumnDefinitions are left out of both lists.
                if (!_dataProvider.ColumnDefinitions.TryGetValue(column.Field, out var fieldData))
                    continue;

                var cachedColumn = CreateCachedColumn(column, fieldData);
                // The IsFrozen flag from the layout decides which pass draws the column.
                if (column.IsFrozen)
                    _cachedFixedColumns.Add(cachedColumn);
                else
                    _cachedScrollableColumns.Add(cachedColumn);
            }
            _cachedLayoutVersion = layout.Version;
            _cachedLayout = layout;
            _columnCacheValid = true;
        }

        private static CachedColumn CreateCachedColumn(VisibleColumnLayoutEntry column,
            RelatedQuotationDefinition fieldData)
        {
            IBrush columnBackgroundBrush = null;
            // The brush is looked up in the theme once per cache refresh; fields without a mapped
            // key get null, and no background is drawn for them.
            if (ColumnBackgroundBrushKeys.TryGetValue(column.Field.FieldID, out var brushKey))
                columnBackgroundBrush = Themes.Brushes[brushKey];

            return new CachedColumn
            {
                Field = column.Field,
                FieldData = fieldData,
                ColumnBackgroundBrush = columnBackgroundBrush,
                Layout = column
            };
        }
    }
}
