/*
 * Binds font size, border brush, background or foreground of any Control to a resource key through
 * DynamicResourceExtension. Each setter first sets the matching preserve flag in
 * FxComponentThemeBinder to true and only then binds.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class ControlExtension
{
    //只给TextBlock使用
    public static void SetFontSizeKey(this Control control, string font_size_key)
    {
        FxComponentThemeBinder.SetPreserveFontSizeBinding(control, true);
        // TextElement.FontSizeProperty is inherited, so the bound size also reaches descendants
        // that set no size of their own.
        control.Bind(
            TextElement.FontSizeProperty,
            new DynamicResourceExtension(font_size_key)
        );
    }

    public static void SetBorderBrushKey(this Control control, string border_brush_key)
    {
        FxComponentThemeBinder.SetPreserveBorderBrushBinding(control, true);
        control.Bind(
            Border.BorderBrushProperty,
            new DynamicResourceExtension(border_brush_key)
        );
    }

    public static void SetBackgroundKey(this Control control, string background_key)
    {
        FxComponentThemeBinder.SetPreserveBackgroundBinding(control, true);
        control.Bind(
            TemplatedControl.BackgroundProperty,
            new DynamicResourceExtension(background_key)
        );
    }

    public static void SetForegroundKey(this Control control, string foreground_key)
    {
        FxComponentThemeBinder.SetPreserveForegroundBinding(control, true);
        // TextElement.ForegroundProperty is inherited as well, so text inside the control picks up
        // this brush unless it sets its own.
        control.Bind(
            TextElement.ForegroundProperty,
            new DynamicResourceExtension(foreground_key)
        );
    }
}
