/*
 * A canvas whose size comes from a pushed row width and content height instead of its children,
 * with each child stretched to the remaining row width. Callers set the width with SetRowWidth and
 * the height with SetContentHeight. Changes under 0.1 are ignored, so repeated near-equal updates
 * do not trigger layout. Measure prefers the stored row width, while arrange prefers the final
 * width the parent gives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using CanvasControl = Avalonia.Controls.Canvas;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace GalvaRia.Widgets.FutureSecurityList;
using GalvaRia.UI;

internal sealed class SecurityListRowStretchCanvas : FxCanvas
{
    private const double RowWidthUpdateThreshold = 0.1d;
    private const double ContentHeightUpdateThreshold = 0.1d;

    private double _rowWidth;
    private double _contentHeight;

    internal double ContentHeight => _contentHeight;

    internal void SetContentHeight(double height)
    {
        // Non-finite heights become 0 and negative ones clamp to 0, so NaN stores 0.
        var normalizedHeight = double.IsFinite(height) ? Math.Max(0d, height) : 0d;
        if (Math.Abs(normalizedHeight - _contentHeight) < ContentHeightUpdateThreshold)
            return;

        _contentHeight = normalizedHeight;
        InvalidateMeasure();
        // The parent scroll presenter is remeasured too, so its extent follows the new height.
        if (this.GetVisualParent() is ScrollContentPresenter presenter)
            presenter.InvalidateMeasure();
    }

    public void SetRowWidth(double width)
    {
        var normalized = Math.Max(0d, width);
        if (Math.Abs(normalized - _rowWidth) < RowWidthUpdateThreshold)
            return;

        _rowWidth = normalized;
        InvalidateMeasure();
        InvalidateArrange();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var measureWidth = ResolveMeasureWidth(availableSize.Width);
        // Unbounded height lets each child report its natural height, which arrange then uses.
        var childAvailableSize = new Size(measureWidth, double.PositiveInfinity);
        foreach (var child in Children)
            child.Measure(childAvailableSize);

        // The reported height is the stored content height, not the sum of the children's heights.
        return new Size(measureWidth, _contentHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var arrangeWidth = ResolveArrangeWidth(finalSize.Width);

        foreach (var child in Children)
        {
            var top = CanvasControl.GetTop(child);
            if (double.IsNaN(top))
                top = 0d;

            var left = CanvasControl.GetLeft(child);
            if (double.IsNaN(left))
                left = 0d;

            var availableWidth = Math.Max(0d, arrangeWidth - left);
            // With an arrange width of 300 and left of 20, a child with no Width gets 280, and one
            // with Width 400 is clamped to 280.
            var childWidth = double.IsNaN(child.Width)
                ? availableWidth
                : Math.Min(Math.Max(0d, child.Width), availableWidth);

            child.Arrange(new Rect(left, top, childWidth, child.DesiredSize.Height));
        }

        return finalSize;
    }

    private double ResolveMeasureWidth(double fallbackWidth)
    {
        // A row width of 0 counts as unset, so the available width is used instead.
        if (_rowWidth > 0d)
            return _rowWidth;

        return NormalizeFiniteWidth(fallbackWidth);
    }

    private double ResolveArrangeWidth(double finalWidth)
    {
        var normalizedFinalWidth = NormalizeFiniteWidth(finalWidth);
        // The row width is used only when the final width is zero or not finite.
        if (normalizedFinalWidth > 0d)
            return normalizedFinalWidth;

        return Math.Max(0d, _rowWidth);
    }

    private static double NormalizeFiniteWidth(double width)
    {
        if (!double.IsFinite(width))
            return 0d;

        return Math.Max(0d, width);
    }
}
