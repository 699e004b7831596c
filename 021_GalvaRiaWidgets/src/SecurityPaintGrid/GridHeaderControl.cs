using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Model;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// Paints the header row of the grid from the owner's visible column layout: frozen captions at
/// their fixed place, scrolled captions clipped to the scrollable viewport, and a sort glyph on
/// the column the grid is sorted by.
/// </summary>
public class GridHeaderControl : Control
{
    private readonly DrawingGrid _owner;
    protected GridDataProvider _dataProvider;

    public GridHeaderControl(GridDataProvider gridDataProvider, DrawingGrid owner)
    {
        _dataProvider = gridDataProvider;
        _owner = owner;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        if (_dataProvider.GridHeaderIsHide || _dataProvider.HeaderHeight <= 0)
            return;

        var layout = _owner.GetVisibleColumnLayout();
        foreach (var entry in layout.FrozenColumns)
        {
            DrawCaption(context, entry);
        }

        var viewport = layout.ScrollableViewport;
        if (viewport.Width <= 0 || layout.ScrollableColumns.Count == 0)
            return;

        using (context.PushClip(new Rect(viewport.Left, 0, viewport.Width, _dataProvider.HeaderHeight)))
        {
            foreach (var entry in layout.ScrollableColumns)
            {
                DrawCaption(context, entry);
            }
        }
    }

    private void DrawCaption(DrawingContext context, VisibleColumnLayoutEntry entry)
    {
        if (!_dataProvider.DisplayedColumnOrder.TryGetValue(entry.ColumnIndex, out var cellData)
            || !cellData.QuoteField.Equals(entry.Field)
            || !_dataProvider.ColumnDefinitions.TryGetValue(entry.Field, out var definition))
        {
            return;
        }

        double left = entry.DrawableLeft;
        double right = entry.DrawableRight;
        if (right <= left)
            return;

        var visibleCell = new Rect(left, 0, right - left, _dataProvider.HeaderHeight);
        GridVisualHelper.Instance.DrawHeaderText(context, cellData, visibleCell, definition.alignment, 0,
            ResolveSortAscending(entry.Field));
    }

    /// <summary>
    /// Null unless the grid is sorted by this column.
    /// </summary>
    private bool? ResolveSortAscending(QuoteField field)
    {
        if (!_dataProvider.ColumnSortable || _dataProvider.SortOrderType == SortOrder.None ||
            !EqualityComparer<QuoteField>.Default.Equals(_dataProvider.SortField, field))
        {
            return null;
        }

        return _dataProvider.SortOrderType == SortOrder.Ascending;
    }
}
