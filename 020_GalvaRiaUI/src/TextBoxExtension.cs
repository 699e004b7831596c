/*
 * Binds a TextBox's Text, Background or Foreground to a dynamic resource key. Unlike the TextBlock
 * setters, none of these first sets a preserve flag through FxComponentThemeBinder.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class TextBoxExtension
{
    public static void SetTextKey(this TextBox text_box, string resource_key)
    {
        text_box.Bind(TextBox.TextProperty, new DynamicResourceExtension(resource_key));
    }

    public static void SetBackgroundKey(this TextBox text_box, string background_key)
    {
        text_box.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(background_key));
    }

    public static void SetForegroundKey(this TextBox text_box, string foreground_key)
    {
        text_box.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(foreground_key));
    }
}
