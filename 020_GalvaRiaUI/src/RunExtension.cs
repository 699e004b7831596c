/*
 * Binds a Run's Foreground, FontSize or Text to a dynamic resource key. None of these calls sets a
 * preserve flag, unlike the TextBlock setters in this project.
 */
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class RunExtension
{
    public static void SetForegroundKey(this Run run, string foreground_key)
    {
        run.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension(foreground_key));
    }

    public static void SetFontSizeKey(this Run run, string font_size_key)
    {
        run.Bind(TextElement.FontSizeProperty, new DynamicResourceExtension(font_size_key));
    }

    public static void SetTextKey(this Run run, string text_key)
    {
        run.Bind(Run.TextProperty, new DynamicResourceExtension(text_key));
    }
}
