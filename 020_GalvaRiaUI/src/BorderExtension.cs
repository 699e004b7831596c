/*
 * Binds a Border's border brush or background to a resource key through DynamicResourceExtension,
 * so the property follows later changes to that resource, after first marking the property with
 * FxComponentThemeBinder.PreserveComponentProperty.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class BorderExtension
{
    public static void SetBorderBrushKey(this Border border, string border_brush_key)
    {
        // Both setters take the same two steps, marking and then binding; only the target property
        // differs.
        FxComponentThemeBinder.PreserveComponentProperty(
            border,
            Border.BorderBrushProperty
        );
        border.Bind(
            Border.BorderBrushProperty,
            new DynamicResourceExtension(border_brush_key)
        );
    }

    public static void SetBackgroundKey(this Border border, string background_key)
    {
        FxComponentThemeBinder.PreserveComponentProperty(
            border,
            Border.BackgroundProperty
        );
        border.Bind(
            Border.BackgroundProperty,
            new DynamicResourceExtension(background_key)
        );
    }
}
