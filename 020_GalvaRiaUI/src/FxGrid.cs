/*
 * Grid with the grid layout theme key, the shared layout defaults and an optional border. The
 * border is drawn by a private child control, created the first time BorderBrush and a non-zero
 * BorderThickness are both set. That child is added to the visual children above the cells.
 * ArrangeOverride sizes it to the grid, and it draws four edge strips from the parent's current
 * properties. Later brush or thickness changes only redraw it, and it is never removed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace GalvaRia.UI;

/// <summary>
/// Grid that applies the grid layout theme key and the shared layout defaults.
/// </summary>
public class FxGrid : Grid
{
    public FxGrid()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.LayoutGrid);
        FxLayoutControlDefaults.Apply(this);
    }

    /// <summary>
    /// Null until a border is first needed.
    /// </summary>
    private BorderRenderer? _borderRenderer;

    static FxGrid()
    {
        // Both properties route here, so setting them in either order creates the renderer once
        // the second one completes the pair.
        BorderBrushProperty.Changed.AddClassHandler<FxGrid>((grid, _) => grid.UpdateBorderRenderer());
        BorderThicknessProperty.Changed.AddClassHandler<FxGrid>((grid, _) => grid.UpdateBorderRenderer());
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var arranged = base.ArrangeOverride(finalSize);
        // The renderer covers the grid's whole arranged area, independent of rows and columns.
        _borderRenderer?.Arrange(new Rect(arranged));
        return arranged;
    }

    private void UpdateBorderRenderer()
    {
        if (_borderRenderer is null)
        {
            // Nothing is created while the brush is null or the thickness is all zero, so
            // borderless grids carry no extra child.
            if (BorderBrush is null || BorderThickness == default)
            {
                return;
            }

            // The top ZIndex draws the border over the cells. Turning off hit testing lets clicks
            // reach the children underneath.
            _borderRenderer = new BorderRenderer { ZIndex = int.MaxValue, IsHitTestVisible = false };
            VisualChildren.Add(_borderRenderer);
            // Without a new arrange pass the freshly added renderer would keep empty bounds and
            // draw nothing.
            InvalidateArrange();
        }

        _borderRenderer.InvalidateVisual();
    }

    private sealed class BorderRenderer : Control
    {
        public override void Render(DrawingContext context)
        {
            // The brush is read again at draw time, so clearing BorderBrush later makes this draw
            // nothing instead of removing the child.
            if (this.GetVisualParent() is not FxGrid { BorderBrush: { } brush } grid)
            {
                return;
            }

            var thickness = grid.BorderThickness;
            var bounds = new Rect(Bounds.Size);
            // Edges are filled strips that overlap at the corners. Thickness 1 on a 100×50 grid
            // gives two 100×1 strips and two 1×50 strips.
            context.FillRectangle(brush, new Rect(bounds.X, bounds.Y, bounds.Width, thickness.Top));
            context.FillRectangle(brush, new Rect(bounds.X, bounds.Bottom - thickness.Bottom, bounds.Width, thickness.Bottom));
            context.FillRectangle(brush, new Rect(bounds.X, bounds.Y, thickness.Left, bounds.Height));
            context.FillRectangle(brush, new Rect(bounds.Right - thickness.Right, bounds.Y, thickness.Right, bounds.Height));
        }
    }

    /// <summary>
    /// Border drawn around the grid's bounds, above its children. Panel.Render is sealed, so a
    /// small renderer in the grid's visual children draws it (as Grid does for its lines).
    /// </summary>
    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        Border.BorderBrushProperty.AddOwner<FxGrid>();

    public static readonly StyledProperty<Thickness> BorderThicknessProperty =
        Border.BorderThicknessProperty.AddOwner<FxGrid>();

    public IBrush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public Thickness BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }
}
