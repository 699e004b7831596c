/*
 * Draws the overlay shown while a column is resized or dragged, using public fields set from
 * outside before each render. Render first draws the vertical resize guide when
 * IsResizeIndicatorVisible is set. It then draws the drag preview: an outline around ColumnRect,
 * an insertion line at LinePointX, and the dragged column's header text at the rectangle's left
 * edge.
 */
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;
using System;
using System.Linq;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public class ColumnDragControl : Control
    {
        private readonly GridDataProvider _dataProvider;
        private readonly DrawingGrid _owner;
        /// <summary>
        /// The three pens are built once in the constructor and reused on every render.
        /// </summary>
        private readonly Pen _dragInsertionPen;
        private readonly Pen _dragOutlinePen;
        private readonly Pen _resizeIndicatorPen;

        public Rect    ColumnRect;
        public double  LinePointX;
        public double  ResizeLinePointX;
        public int     SelectedFieldIndex;
        public QuoteField SelectedFieldField;

        public bool IsResizeIndicatorVisible { get; set; } = false;
        public bool IsClear { get; set; }
        public bool IsDragVisible { get; set; } = true;

        public ColumnDragControl(GridDataProvider gridDataProvider, DrawingGrid owner)
        {
            _owner        = owner;
            _dataProvider = gridDataProvider;
            _dragInsertionPen  = Themes.Pens.MakePen("Brush.TextPrimary", 2);
            _dragOutlinePen    = Themes.Pens.MakePen("Brush.TextPrimary", 1);
            _resizeIndicatorPen = Themes.Pens.MakePen("Brush.BorderActive", 2);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            DrawResizeIndicator(context);
            DrawDragColumn(context);
        }

        public void DrawResizeIndicator(DrawingContext dc)
        {
            if (!IsResizeIndicatorVisible) return;
            // The guide reaches whichever is larger, the drawing area bottom or the end of the
            // last row. With HeaderHeight 30, RowHeight 20 and 10 rows, that is at least 230.
            double height = Math.Max(_owner.DrawingArea.Bottom, _dataProvider.HeaderHeight + _dataProvider.RowHeight * _dataProvider.RowCount);
            dc.DrawLine(_resizeIndicatorPen, new Point(ResizeLinePointX, 1), new Point(ResizeLinePointX, height));
        }

        public void DrawDragColumn(DrawingContext dc)
        {
            // IsClear suppresses exactly one drag frame and resets itself, so the next render
            // draws normally again.
            if (IsClear) { IsClear = false; return; }

            if (IsDragVisible && _dataProvider.DisplayedColumnOrder.Count != 0 &&
                SelectedFieldField != null)
            {
                dc.DrawRectangle(null, _dragOutlinePen, ColumnRect);
                // The insertion line only spans from y 1 down to one RowHeight.
                dc.DrawLine(_dragInsertionPen, new Point(LinePointX, 1), new Point(LinePointX, _dataProvider.RowHeight));

                // SelectedFieldIndex must be a valid index into DisplayedColumnOrder, and
                // SelectedFieldField must be a key of ColumnDefinitions; the text uses that
                // definition's alignment and width.
                CellDataModel visibleColumn = _dataProvider.DisplayedColumnOrder[SelectedFieldIndex];
                RelatedQuotationDefinition columnDefinition = _dataProvider.ColumnDefinitions[SelectedFieldField];
                GridVisualHelper.Instance.DrawText(dc, visibleColumn, ColumnRect.Left, columnDefinition.alignment, columnDefinition.width, 1, true);
            }
           
        }
    }
}
