using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Pointer, tap and visual-tree handlers of the interactive indicator rows built by
/// BuildIndicatorItem.
/// </summary>
public partial class IndicatorSelectorDrawer
{
    /// <summary>Visuals of virtualized rows that are off the tree, kept until they come back.</summary>
    private readonly Dictionary<Control, IndicatorItemVisualState> _detachedItemVisuals = new();

    /// <summary>
    /// Entering a row makes it the hovered one; leaving the hovered row clears the hover. Both the
    /// old and the new row are repainted.
    /// </summary>
    private void OnIndicatorItemPointerChanged(object? sender, PointerEventArgs e)
    {
        if (sender is not Control row || !_indicatorIdsByRow.TryGetValue(row, out var indicatorId))
            return;

        var previous = _hoveredIndicatorId;
        if (e.RoutedEvent == PointerEnteredEvent)
            _hoveredIndicatorId = indicatorId;
        else if (string.Equals(_hoveredIndicatorId, indicatorId, StringComparison.Ordinal))
            _hoveredIndicatorId = null;
        else
            return;

        if (previous is not null && !string.Equals(previous, indicatorId, StringComparison.Ordinal))
            UpdateIndicatorItemVisual(previous);
        UpdateIndicatorItemVisual(indicatorId);
    }

    /// <summary>A tap on a row toggles its indicator.</summary>
    private void OnIndicatorItemTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control { Tag: IndicatorSelectorItemState item })
            return;

        e.Handled = true;
        ToggleIndicator(item);
    }

    /// <summary>
    /// Presses on the action buttons stay there, so they neither select the row nor start a drag.
    /// </summary>
    private void OnIndicatorItemActionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    private void OnIndicatorRowDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Control row || !_indicatorIdsByRow.TryGetValue(row, out var indicatorId))
            return;

        // Only the entry that still points at this row is parked; a newer row for the id wins.
        if (_itemVisualsByIndicatorId.TryGetValue(indicatorId, out var visual) && ReferenceEquals(visual.Row, row))
        {
            _itemVisualsByIndicatorId.Remove(indicatorId);
            _detachedItemVisuals[row] = visual;
        }
    }

    private void OnIndicatorRowAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Control row || !_indicatorIdsByRow.TryGetValue(row, out var indicatorId))
            return;

        if (_detachedItemVisuals.Remove(row, out var visual))
        {
            _itemVisualsByIndicatorId[indicatorId] = visual;
            UpdateIndicatorItemVisual(indicatorId);
        }
    }
}
