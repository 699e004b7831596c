/*
 * Builds the dropdown-style buttons for trade list filters and switches their look between open
 * and closed. CreateButton returns a borderless, transparent ghost button with a down arrow.
 * UpdateOpenState is meant to be called whenever the matching dropdown opens or closes, to set the
 * background and flip the arrow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Trade.Lists;

public static class TradeListFilterControlFactory
{
    /// <summary>
    /// Background and border start transparent and MinHeight is zeroed, so the fixed 24 height
    /// applies. Later background changes come only through the key-based brush set in
    /// UpdateOpenState.
    /// </summary>
    public static FxButton CreateButton(string content)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Medium,
            Content = content,
            TrailingIconKey = FigmaIconKeys.CommonArrowDown12,
            IconFillColorKey = "Brush.IconPrimary",
            MinWidth = 64,
            Height = 24,
            MinHeight = 0,
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.SetFontSizeKey(FontKeys.Smallest);
        button.SetForegroundKey("Brush.TextPrimary");
        return button;
    }

    public static void UpdateOpenState(FxButton button, bool isOpen)
    {
        if (button == null) return;
        // Open takes precedence over hover, so an open dropdown keeps the brand tint even under
        // the pointer. When closed, the pointer state at the moment of the call picks hover or
        // transparent.
        button.SetBackgroundKey(isOpen
            ? "Brush.SurfaceButtonBrand10"
            : button.IsPointerOver
                ? "Brush.SurfaceHover"
                : "Brush.Transparent");
        button.TrailingIconKey = isOpen ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12;
    }
}
