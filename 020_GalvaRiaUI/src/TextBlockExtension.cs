/*
 * Binds a TextBlock's font size, text, background and foreground to dynamic resource keys, and
 * measures its text width on one line. The font size, background and foreground setters first set
 * the matching preserve flag through FxComponentThemeBinder and then bind; the text setter sets no
 * flag. MeasureUnwrappedTextWidth builds a FormattedText from the block's own typeface, ignoring
 * wrapping, trimming and the block's width.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class TextBlockExtension
{
    public static void SetFontSizeKey(this TextBlock textBlock, string fontSizeKey)
    {
        // 这个 API 允许显式业务覆盖，因此标记为保留绑定，
        // 避免组件级主题绑定误伤。
        FxComponentThemeBinder.SetPreserveFontSizeBinding(textBlock, true);

        textBlock.Bind(
            TextBlock.FontSizeProperty,
            new DynamicResourceExtension(fontSizeKey));
    }

    /// <summary>
    /// Sets no preserve flag, unlike the font and brush setters around it.
    /// </summary>
    public static void SetTextKey(this TextBlock textBlock, string resourceKey)
    {
        textBlock.Bind(
            TextBlock.TextProperty,
            new DynamicResourceExtension(resourceKey));
    }

    public static void SetBackgroundKey(this TextBlock text_block, string background_key)
    {
        // 这个 API 允许显式业务覆盖，因此标记为保留绑定。
        FxComponentThemeBinder.SetPreserveBackgroundBinding(text_block, true);

        text_block.Bind(
            TextBlock.BackgroundProperty,
            new DynamicResourceExtension(background_key));
    }

    public static void SetForegroundKey(this TextBlock text_block, string foreground_key)
    {
        // 这个 API 允许显式业务覆盖，因此标记为保留绑定。
        FxComponentThemeBinder.SetPreserveForegroundBinding(text_block, true);

        text_block.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension(foreground_key));
    }

    /// <summary>
    /// Width of the block's text on one line (no wrapping or trimming), at fontSize or, when null,
    /// at the block's own font size. Empty text measures 0.
    /// </summary>
    public static double MeasureUnwrappedTextWidth(this TextBlock textBlock, double? fontSize = null)
    {
        if (string.IsNullOrEmpty(textBlock.Text))
        {
            return 0d;
        }

        // Uses the current culture and left-to-right flow whatever the block's own settings are;
        // the brush is null because only the size is needed.
        var formatted = new Avalonia.Media.FormattedText(
            textBlock.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            Avalonia.Media.FlowDirection.LeftToRight,
            new Avalonia.Media.Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
            fontSize ?? textBlock.FontSize,
            null);
        // Trailing whitespace counts, so "12 " measures wider than "12".
        return formatted.WidthIncludingTrailingWhitespace;
    }
}
