/*
 * Paints the row backgrounds that sit beneath the grid content, clipped to the owner's drawing
 * area: alternating stripes, reference rows, the selection and hover highlight, the drag-reorder
 * insertion line and per-security cell backgrounds. Render runs these passes in a fixed order, so
 * each later pass paints over the earlier ones. Row geometry comes from the data provider: row i
 * starts at Math.Round(RowHeight * i), measured from zero rather than from the drawing area's top.
 * UpdateIndexList is set from outside and read again on every render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Model;
using Avalonia.Media.TextFormatting;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Business.SecurityGrid.Definitions;
using System.Collections.Generic;
using GalvaRia.ServiceBase.MarketData;
using System;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// Secondary layer - provides interactive and animated elements.
    /// </summary>
    public class BackgroundControl : Control
    {
        private GridDataProvider _dataProvider;
        private readonly DrawingGrid _owner;

        /// <summary>
        /// Securities whose latest-price cell background is repainted on each render; null or empty
        /// skips that pass.
        /// </summary>
        public List<Security>? UpdateIndexList;
        
        public BackgroundControl(GridDataProvider gridDataProvider, DrawingGrid owner)
        {
            _dataProvider = gridDataProvider;
            _owner = owner;
            this.ClipToBounds = true;
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            // The clip is disposed when Render returns, so every pass below is limited to the
            // owner's DrawingArea.
            using var clip = context.PushClip(_owner.DrawingArea);

            // Order matters: reference rows cover stripes, highlight and hover cover both, and
            // per-cell backgrounds are drawn last on top.
            DrawAlternatingRows(context);
            DrawReferenceRows(context);
            DrawHighlightRow(context);
            DrawRowReorderInsertLine(context);
            UpdateSpecificRowBackground(context);
        }
        
        /// <summary>
        /// Draw alternating background colors starting with Index 1 (second row)
        /// </summary>
       private void DrawAlternatingRows(DrawingContext dc)
        {
            // Taking the smaller of RowCount and DisplayedDataOrder.Count keeps stripes off rows
            // that have no displayed data.
            var totalRows = Math.Min(_dataProvider.RowCount, _dataProvider.DisplayedDataOrder.Count);
            if (totalRows <= 0 || _dataProvider.RowHeight <= 0) return;

            double rowHeight = _dataProvider.RowHeight;
            Rect contentBounds = _owner.DrawingArea;
            if (contentBounds.Width <= 0) return;

            IBrush backgroundBrush = Themes.Brushes["Brush.SurfaceQuaternary"];

            // Only odd indexes get a stripe; with RowHeight 20 and 5 rows, rectangles start at y
            // 20 and 60.
            for (int i = 1; i < totalRows; i += 2)
            {
                double rowY = Math.Round(rowHeight * i);
                dc.DrawRectangle(backgroundBrush, null, new Rect(contentBounds.Left, rowY, contentBounds.Width, rowHeight));
            }
        }
        
        /// <summary>
        /// Draws custom background colour for specific rows.
        /// </summary>
        private void DrawReferenceRows(DrawingContext dc)
        {
            if (_dataProvider.ReferenceRowIndexes.Count == 0 ||
                _dataProvider.RowHeight <= 0) return;

            double rowHeight = _dataProvider.RowHeight;
            Rect contentBounds = _owner.DrawingArea;
            if (contentBounds.Width <= 0) return;

            IBrush backgroundBrush = Themes.Brushes["Brush.SurfaceSecondary"];
            foreach (var rowIndex in _dataProvider.ReferenceRowIndexes)
            {
                // Out-of-range indexes are skipped; the upper bound here is RowCount, not the
                // displayed data count.
                if (rowIndex < 0 || rowIndex >= _dataProvider.RowCount) continue;
                double y = Math.Round(_dataProvider.RowHeight * rowIndex);
                dc.DrawRectangle(backgroundBrush, null,
                    new Rect(contentBounds.Left, y, contentBounds.Width, rowHeight));
            }
        }

        /// <summary>
        /// Draws the highlighted row
        /// </summary>
        private void DrawHighlightRow(DrawingContext dc)
        {
            Rect contentBounds = _owner.DrawingArea;
            var totalRows = Math.Min(_dataProvider.RowCount, _dataProvider.DisplayedDataOrder.Count);
            if (contentBounds.Width <= 0 || _dataProvider.RowHeight <= 0) return;

            // Tracks whether the hovered row was already painted as part of a selection, so the
            // plain hover fill below is not drawn a second time.
            bool rowCovered = false;

            // Explicit row indexes take priority; the security lookup further down runs only when
            // none are selected.
            if (_dataProvider.SelectedRowIndexes.Count > 0)
            {
                Pen selectionBorderPen = CreateSelectionBorderPen();

                foreach (var rowIndex in _dataProvider.SelectedRowIndexes)
                {
                    if (!IsInteractiveHighlightRow(rowIndex, totalRows))
                    {
                        continue;
                    }

                    DrawSelectedRow(dc, selectionBorderPen, contentBounds, rowIndex);
                    rowCovered |= rowIndex == _dataProvider.MouseEnterRowIndex;
                }
            }
            else if (_dataProvider.RowDataByIndex == null &&
                     _dataProvider.SelectedSecurities.Count > 0)
            {
                // Only the first selected security is looked up, and the loop stops at its first
                // matching displayed row.
                Security security = _dataProvider.SelectedSecurities[0];
                for (int rowIndex = 0; rowIndex < totalRows; rowIndex++)
                {
                    if (!_dataProvider.DisplayedDataOrder[rowIndex].Equals(security) ||
                        !IsInteractiveHighlightRow(rowIndex, totalRows))
                    {
                        continue;
                    }

                    DrawSelectedRow(dc, CreateSelectionBorderPen(), contentBounds, rowIndex);
                    rowCovered = rowIndex == _dataProvider.MouseEnterRowIndex;
                    break;
                }
            }

            // A MouseEnterRowIndex of -1, or any reference or out-of-range row, fails the check,
            // so no hover is drawn.
            if (!rowCovered && IsInteractiveHighlightRow(_dataProvider.MouseEnterRowIndex, totalRows))
            {
                double y = Math.Round(_dataProvider.RowHeight * _dataProvider.MouseEnterRowIndex);
                dc.DrawRectangle(
                    Themes.Brushes["Brush.SurfaceHover"],
                    null,
                    new Rect(contentBounds.Left, y, contentBounds.Width, _dataProvider.RowHeight));
            }
        }

        /// <summary>
        /// Draws the active fill, then the hover fill over it when the mouse is on this row, then
        /// the rounded border on top.
        /// </summary>
        private void DrawSelectedRow(DrawingContext dc, Pen selectionBorderPen, Rect contentBounds, int rowIndex)
        {
            double y = Math.Round(_dataProvider.RowHeight * rowIndex);
            var cellRect = new Rect(contentBounds.Left, y, contentBounds.Width, _dataProvider.RowHeight);

            dc.DrawRectangle(
                Themes.Brushes["Brush.SurfaceActive"],
                null,
                cellRect);

            if (rowIndex == _dataProvider.MouseEnterRowIndex)
            {
                dc.DrawRectangle(Themes.Brushes["Brush.SurfaceHover"], null, cellRect);
            }

            DrawSelectionBorder(
                dc,
                selectionBorderPen,
                contentBounds.Left,
                y,
                contentBounds.Width,
                _dataProvider.RowHeight);
        }

        /// <summary>
        /// Rows outside [0, interactiveRowCount) and reference rows are never highlighted or
        /// hovered.
        /// </summary>
        private bool IsInteractiveHighlightRow(int rowIndex, int interactiveRowCount)
        {
            return rowIndex >= 0
                   && rowIndex < interactiveRowCount
                   && !_dataProvider.ReferenceRowIndexes.Contains(rowIndex);
        }

        private static Pen CreateSelectionBorderPen()
        {
            double borderThickness =
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderSm);
            return Themes.Pens.MakePen("Brush.BorderActive", borderThickness);
        }

        /// <summary>
        /// Draws a border with rounded corners around a highlighted row.
        /// </summary>
        private static void DrawSelectionBorder(DrawingContext dc, Pen selectionBorderPen, double areaLeft, 
            double y, double areaWidth, double height)
        {
            // The pen stroke is centred on the rectangle edge, so deflating by half its thickness
            // keeps the whole stroke inside the row; thickness 2 on a 20-high row gives an 18-high
            // rectangle starting at y + 1.
            double halfThickness = selectionBorderPen.Thickness / 2.0;
            Rect borderRect = new Rect(areaLeft, y, areaWidth, height)
                .Deflate(new Thickness(halfThickness));
            double radius =
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusXs);

            dc.DrawRectangle(null, selectionBorderPen, borderRect, radius, radius);
        }

        /// <summary>
        /// Draws a thin horizontal indicator while a row is being reordered by dragging.
        /// </summary>
        private void DrawRowReorderInsertLine(DrawingContext dc)
        {
            // A negative insert index means no reorder drag is in progress.
            if (_dataProvider.RowReorderInsertIndex < 0 || _dataProvider.RowHeight <= 0)
            {
                return;
            }

            Rect contentBounds = _owner.DrawingArea;
            double areaLeft = contentBounds.Left;
            double areaWidth = contentBounds.Width;
            if (areaWidth <= 0)
            {
                return;
            }

            // The index may equal the count, which places the line after the last row.
            int insertIndex = Math.Clamp(
                _dataProvider.RowReorderInsertIndex,
                0,
                _dataProvider.DisplayedDataOrder.Count);

            double lineHeight = ThemeMetricExtension.EvaluateMetricExpression(
                ComponentMetricKeys.BorderMd);
            // The line is centred on the row boundary and then clamped so it stays within the
            // rows; with RowHeight 20, line height 2 and 5 rows, index 5 gives 99, clamped to 98,
            // and index 0 gives -1, clamped to 0.
            double rowBoundaryY = Math.Round(_dataProvider.RowHeight * insertIndex - lineHeight / 2.0);
            double maxLineY = Math.Max(
                0,
                _dataProvider.RowHeight * Math.Max(0, _dataProvider.DisplayedDataOrder.Count) - lineHeight);
            rowBoundaryY = Math.Clamp(rowBoundaryY, 0, maxLineY);

            dc.DrawRectangle(Themes.Brushes["Brush.BrandPrimary"], null,
                new Rect(areaLeft, rowBoundaryY, areaWidth, lineHeight));
        }

        /// <summary>
        /// Each security passes through four lookups (usable security, displayed row, row data,
        /// latest-price cell), and any failure skips it silently.
        /// </summary>
        private void UpdateSpecificRowBackground(DrawingContext dc)
        {
            if (UpdateIndexList == null || UpdateIndexList.Count == 0) return;

            foreach (var index in UpdateIndexList)
            {
                if (Security.IsNullOrBad(index))
                {
                    continue;
                }

                if (index.isUnsurpport)
                {
                    continue;
                }

                if (!_dataProvider.TryGetDisplayedRowIndex(index, out int displayedRowIndex))
                {
                    continue;
                }

                if (!_dataProvider.TryGetRowData(displayedRowIndex, index, out var cellDictionary))
                {
                    continue;
                }

                if (!cellDictionary.TryGetValue(QuoteFields.latest.FieldID, out var cellData)
                    || cellData == null)
                {
                    continue;
                }

                if (cellData.BackgroundBrush == null)
                {
                    continue;
                }

                // Only the cell's own rectangle is filled, not the whole row.
                dc.DrawRectangle(cellData.BackgroundBrush, null, cellData.CurrentCellRect);
            }
        }
    }
}
