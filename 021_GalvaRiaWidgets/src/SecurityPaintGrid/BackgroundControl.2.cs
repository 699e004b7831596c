/*
 * Paints the row background layers of the grid from state held in the grid data provider and the
 * owner's drawing area. Render draws in a fixed order, so each layer paints over the one before:
 * alternating stripes, reference rows, the hover fill and selection borders, the row reorder
 * insertion bar, then per-cell backgrounds for the securities in UpdateIndexList. Row tops are
 * RowHeight times the row index, rounded to whole units, and the row layers span the drawing
 * area's full width from its left edge.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public class BackgroundControl : Control
    {
        private GridDataProvider _dataProvider;
        private readonly DrawingGrid _owner;

        /// <summary>
        /// Securities whose latest-price cell background is painted on the next render; set from
        /// outside. Null or empty means no cell backgrounds are drawn.
        /// </summary>
        public List<Security> UpdateIndexList;

        public BackgroundControl(GridDataProvider gridDataProvider, DrawingGrid owner)
        {
            _dataProvider = gridDataProvider;
            _owner = owner;
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            DrawAlternatingRows(context);
            DrawReferenceRows(context);
            DrawHighlightRow(context);
            DrawRowReorderInsertLine(context);
            UpdateSpecificRowBackground(context);
        }

        private void DrawAlternatingRows(DrawingContext dc)
        {
            // Stripes are drawn only for rows present in both the row count and the displayed
            // order, whichever is smaller.
            var visibleRowCount = Math.Min(_dataProvider.RowCount, _dataProvider.DisplayedDataOrder.Count);
            if (visibleRowCount <= 0 || _dataProvider.RowHeight <= 0)
            {
                return;
            }

            double rowH = _dataProvider.RowHeight;
            double areaLeft = _owner.DrawingArea.Left;
            double areaWidth = _owner.DrawingArea.Width;

            // 尺寸不足禁画优化
            if (areaWidth <= 0) return;

            var altBackgroundBrush = Themes.Brushes["Brush.SurfaceQuaternary"];

            // 只处理奇数行 (i = 1, 3, 5...)
            for (int i = 1; i < visibleRowCount; i += 2)
            {
                double y = _dataProvider.RowHeight * i;

                // *** 关键点：Pixel Alignment (像素对齐) ***
                // 绘制全宽条纹时，必须对 Y 坐标做 Round 处理
                // 否则在缩放系数为 1.5x 或非整数的屏幕上会出现巨大模糊
                double snappedY = Math.Round(y);

                // The height is the unrounded RowHeight. With RowHeight 22.5, the stripe at index
                // 1 starts at 22 because Math.Round sends .5 to the even neighbour, and the stripe
                // at index 3 starts at 68.
                dc.DrawRectangle(
                    altBackgroundBrush,
                    null,
                    new Rect(areaLeft, snappedY, areaWidth, rowH),
                    0, 0); // Radius = 0, 确保底层背景是直角矩形拼接
            }
        }

        private void DrawReferenceRows(DrawingContext dc)
        {
            // Reference rows use a separate surface brush and are painted after the stripes, so
            // they replace the stripe colour on those rows.
            if (_dataProvider.ReferenceRowIndexes.Count == 0 || _dataProvider.RowHeight <= 0)
            {
                return;
            }

            var rowH = _dataProvider.RowHeight;
            var areaLeft = _owner.DrawingArea.Left;
            var areaWidth = _owner.DrawingArea.Width;
            if (areaWidth <= 0)
            {
                return;
            }

            var brush = Themes.Brushes["Brush.SurfaceSecondary"];
            foreach (var rowIndex in _dataProvider.ReferenceRowIndexes)
            {
                // Indexes outside zero to RowCount minus one are skipped, so nothing is drawn past
                // the grid.
                if (rowIndex < 0 || rowIndex >= _dataProvider.RowCount)
                {
                    continue;
                }

                var y = Math.Round(_dataProvider.RowHeight * rowIndex);
                dc.DrawRectangle(brush, null, new Rect(areaLeft, y, areaWidth, rowH), 0, 0);
            }
        }

        /// <summary>
        /// Draws the hover fill for the row under the mouse, then the selection border. When
        /// explicit selected row indexes exist, each valid one gets a border and the method
        /// returns. Otherwise, and only while RowDataByIndex is null, it borders the display row of
        /// the first selected security.
        /// </summary>
        private void DrawHighlightRow(DrawingContext dc)
        {
            var rowH = _dataProvider.RowHeight;
            var areaLeft = _owner.DrawingArea.Left;
            var areaWidth = _owner.DrawingArea.Width;
            var interactiveRowCount = Math.Min(_dataProvider.RowCount, _dataProvider.DisplayedDataOrder.Count);

            if (IsInteractiveHighlightRow(_dataProvider.MouseEnterRowIndex, interactiveRowCount))
            {
                double snappedY = Math.Round(_dataProvider.RowHeight * _dataProvider.MouseEnterRowIndex);
                dc.DrawRectangle(Themes.Brushes["Brush.SurfaceHover"],
                    null, new Rect(areaLeft, snappedY, areaWidth, rowH), 0, 0);
            }

            if (_dataProvider.SelectedRowIndexes.Count > 0)
            {
                // One pen is built per render and reused for every selected row.
                var selectionBorderPen = CreateSelectionBorderPen();
                foreach (var rowIndex in _dataProvider.SelectedRowIndexes)
                {
                    if (!IsInteractiveHighlightRow(rowIndex, interactiveRowCount))
                    {
                        continue;
                    }

                    var snappedY = Math.Round(_dataProvider.RowHeight * rowIndex);
                    DrawSelectionBorder(dc, selectionBorderPen, areaLeft, snappedY, areaWidth, rowH);
                }

                return;
            }

            // The fallback needs a displayed order to search and at least one selected security,
            // and it is skipped whenever RowDataByIndex is set.
            if (_dataProvider.RowDataByIndex != null || _dataProvider.DisplayedDataOrder.Count <= 0 ||
                _dataProvider.SelectedSecurities.Count <= 0)
            {
                return;
            }

            Security selectedSecurity = _dataProvider.SelectedSecurities[0];
            var selectedDisplayIndex = 0;
            // Linear search of the displayed order that counts positions; the first match is
            // bordered and the search stops.
            foreach (var security in _dataProvider.DisplayedDataOrder)
            {
                if (security.Equals(selectedSecurity))
                {
                    var snappedY = Math.Round(_dataProvider.RowHeight * selectedDisplayIndex);
                    DrawSelectionBorder(dc, CreateSelectionBorderPen(), areaLeft, snappedY, areaWidth, rowH);
                    return;
                }

                selectedDisplayIndex++;
            }
        }

        /// <summary>
        /// A row can be hovered or selected only if it lies within the rows present in both
        /// RowCount and the displayed order and is not a reference row. A negative index such as -1
        /// fails.
        /// </summary>
        private bool IsInteractiveHighlightRow(int rowIndex, int interactiveRowCount)
        {
            return rowIndex >= 0 &&
                   rowIndex < interactiveRowCount &&
                   !_dataProvider.ReferenceRowIndexes.Contains(rowIndex);
        }

        private static Pen CreateSelectionBorderPen()
        {
            var thickness = ComponentMetricKeys.BorderSm.EvaluateMetricExpression();
            return Themes.Pens.MakePen("Brush.BorderActive", thickness);
        }

        /// <summary>
        /// A pen strokes centred on the rectangle edge, so the rectangle shrinks by half the pen
        /// width on each side to keep the whole stroke inside the row; a 2-unit pen gives a 1-unit
        /// inset.
        /// </summary>
        private static void DrawSelectionBorder(DrawingContext dc, Pen selectionBorderPen, double areaLeft, double y, double areaWidth, double height)
        {
            var inset = selectionBorderPen.Thickness / 2;
            var rect = new Rect(areaLeft, y, areaWidth, height).Deflate(new Thickness(inset));
            var radius = ComponentMetricKeys.RadiusXs.EvaluateMetricExpression();
            dc.DrawRectangle(null, selectionBorderPen, rect, radius, radius);
        }

        /// <summary>
        /// Draws a horizontal bar centred on the boundary above the insert row. Example with
        /// RowHeight 20, bar thickness 2 and 10 displayed rows: index 3 gives y 59, index 0 gives
        /// -1 clamped to 0, and index 10 gives 199 clamped to 198. This keeps the bar within the
        /// rows at both ends.
        /// </summary>
        private void DrawRowReorderInsertLine(DrawingContext dc)
        {
            if (_dataProvider.RowReorderInsertIndex < 0 || _dataProvider.RowHeight <= 0)
            {
                return;
            }

            var areaLeft = _owner.DrawingArea.Left;
            var areaWidth = _owner.DrawingArea.Width;
            if (areaWidth <= 0)
            {
                return;
            }

            // An insert index past the end is clamped to the displayed count, which places the bar
            // after the last row.
            var insertRowIndex = Math.Clamp(_dataProvider.RowReorderInsertIndex, 0, _dataProvider.DisplayedDataOrder.Count);
            var thickness = ComponentMetricKeys.BorderMd.EvaluateMetricExpression();
            double snappedY = Math.Round(_dataProvider.RowHeight * insertRowIndex - thickness / 2d);
            var maxY = Math.Max(0d, _dataProvider.RowHeight * Math.Max(0, _dataProvider.DisplayedDataOrder.Count) - thickness);
            snappedY = Math.Clamp(snappedY, 0d, maxY);

            dc.DrawRectangle(Themes.Brushes["Brush.BrandPrimary"],
                null, new Rect(areaLeft, snappedY, areaWidth, thickness), 0, 0);
        }

        /// <summary>
        /// For each listed security that is valid, not marked isUnsurpport, currently displayed,
        /// and has row data with a latest-price cell carrying a brush, fills that cell's rectangle
        /// with the cell's own background brush. A security that fails any check is skipped.
        /// </summary>
        private void UpdateSpecificRowBackground(DrawingContext dc)
        {
            if (UpdateIndexList == null || UpdateIndexList.Count == 0)
            {
                return;
            }

            foreach (var target in UpdateIndexList)
            {
                if (!Security.IsNullOrBad(target) && !target.isUnsurpport &&
                    _dataProvider.TryGetDisplayedRowIndex(target, out var rowIndex) &&
                    _dataProvider.TryGetRowData(rowIndex, target, out var rowData) &&
                    rowData.TryGetValue(QuoteFields.latest.FieldID, out CellDataModel cell) &&
                    cell is not null)
                {
                    if (cell.BackgroundBrush is { })
                        dc.DrawRectangle(cell.BackgroundBrush, null, cell.CurrentCellRect);
                }
            }
        }
    }
}
