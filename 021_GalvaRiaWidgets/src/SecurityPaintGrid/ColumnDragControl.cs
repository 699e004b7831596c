/*
 * Overlay that draws a column-resize guide line and a preview of a column being dragged. The
 * caller sets the public fields and flags, and Render reads them, drawing the resize line first
 * and then the drag preview. The pens are built once when the control is constructed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Business.SecurityGrid.Definitions;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public class ColumnDragControl(GridDataProvider gridDataProvider, DrawingGrid owner) : Control
    {
        private readonly GridDataProvider _dataProvider = gridDataProvider;
        private readonly DrawingGrid _owner = owner;
        public Rect ColumnRect;
        public double LinePointX;
        public double ResizeLinePointX;
        private readonly Pen _dragInsertionPen = Themes.Pens.MakePen("Brush.TextPrimary", 2);
        private readonly Pen _dragOutlinePen = Themes.Pens.MakePen("Brush.TextPrimary", 1);
        private readonly Pen _resizeIndicatorPen = Themes.Pens.MakePen("Brush.BorderActive", 2);

		public bool IsResizeIndicatorVisible { get; set; }
		/// <summary>
		/// Whether to display column drag selection; it is hidden when dragging is completed.
		/// </summary>
		public bool IsClear { get; set; }
        /// <summary>
        /// Display column drag effects.
        /// </summary>
        public bool IsDragVisible { get; set; } = true;
        public int SelectedFieldIndex;
        public QuoteField SelectedFieldField;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            DrawResizeIndicator(context);
            DrawDragColumn(context);
        }

        public void DrawResizeIndicator(DrawingContext dc)
        {
            if (!IsResizeIndicatorVisible) return;

            // The line reaches the drawing area's bottom or the end of the last row, whichever is
            // lower, and starts at y 1.
            double lineBottom = Math.Max(_owner.DrawingArea.Bottom, _dataProvider.HeaderHeight + (_dataProvider.RowHeight * _dataProvider.RowCount));
            dc.DrawLine(_resizeIndicatorPen, new Point(ResizeLinePointX, 1), new Point(ResizeLinePointX, lineBottom));
        }

        /// <summary>
        /// Draws a visual representation of the column as it is being dragged.
        /// </summary>
        public void DrawDragColumn(DrawingContext dc)
        {
            // Clear the drag selection; clean up the hidden part after the drag.
            if (IsClear)
            {
                IsClear = false;
                return;
            }
            
            // SelectedFieldIndex indexes DisplayedColumnOrder and SelectedFieldField keys
            // ColumnDefinitions; both must match the dragged column.
            if (IsDragVisible && _dataProvider.DisplayedColumnOrder.Count != 0 && SelectedFieldField != null)
            {
                dc.DrawRectangle(null, _dragOutlinePen, ColumnRect);
                // The insertion line runs from y 1 down to RowHeight.
                dc.DrawLine(_dragInsertionPen, new Point(LinePointX, 1), new Point(LinePointX, _dataProvider.RowHeight));
                CellDataModel model = _dataProvider.DisplayedColumnOrder[SelectedFieldIndex];
                RelatedQuotationDefinition definition = _dataProvider.ColumnDefinitions[SelectedFieldField];
                // The header label is redrawn inside the outline at ColumnRect.Left, using the
                // column definition's alignment and width.
                GridVisualHelper.Instance.DrawText(dc, model, ColumnRect.Left, definition.alignment, definition.width, 0, true);
            }
        }
    }
}
