/*
 * Binds a ContentControl's border brush, content, foreground or background to a resource key
 * through DynamicResourceExtension, so each value follows the resource as it changes. Unlike the
 * Border and Control setters, these set no FxComponentThemeBinder mark.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class ContentControlExtension
{
    public static void SetBorderBrushKey(this ContentControl content_control, string border_brush_key)
    {
        content_control.Bind(
            TemplatedControl.BorderBrushProperty,
            new DynamicResourceExtension(border_brush_key)
        );
    }

    /// <summary>
    /// Content accepts any object, so the resource may hold text, a control or other data.
    /// </summary>
    public static void SetContentKey(this ContentControl content_control, string content_key)
    {
        content_control.Bind(
            ContentControl.ContentProperty,
            new DynamicResourceExtension(content_key)
        );
    }

    public static void SetForegroundKey(this ContentControl content_control, string foreground_key)
    {
        content_control.Bind(
            TemplatedControl.ForegroundProperty,
            new DynamicResourceExtension(foreground_key)
        );
    }

    public static void SetBackgroundKey(this ContentControl content_control, string background_key)
    {
        content_control.Bind(
            TemplatedControl.BackgroundProperty,
            new DynamicResourceExtension(background_key)
        );
    }
}
