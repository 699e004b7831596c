/*
 * Binds brushes and font sizes on Border, TextBlock, TemplatedControl and Shape to dynamic
 * resource keys. Each method first records the property through FxComponentThemeBinder and then
 * calls Bind. Border and Shape use PreserveComponentProperty with the exact property, while
 * TextBlock foreground and both font size overloads use the dedicated SetPreserve flags. The key
 * is looked up again whenever resources change.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class ThemeBrushBindingExtensions
{
    public static void BindBackgroundBrush(this Border border, string brushKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(border, Border.BackgroundProperty);
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension(brushKey));
    }

    public static void BindBorderBrush(this Border border, string brushKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(border, Border.BorderBrushProperty);
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(brushKey));
    }

    public static void BindForegroundBrush(this TextBlock textBlock, string brushKey)
    {
        // TextBlock's Foreground property is registered from TextElement.ForegroundProperty, so
        // this binds the same value as TextBlockExtension.SetForegroundKey.
        FxComponentThemeBinder.SetPreserveForegroundBinding(textBlock, true);

        textBlock.Bind(
            TextElement.ForegroundProperty,
            new DynamicResourceExtension(brushKey));
    }


    /// <summary>
    /// Same effect as TextBlockExtension.SetFontSizeKey: the font size flag is set before the
    /// binding.
    /// </summary>
    public static void BindFontSize(
        this TextBlock textBlock,
        string fontSizeKey)
    {
        FxComponentThemeBinder.SetPreserveFontSizeBinding(textBlock, true);
        textBlock.Bind(
            TextBlock.FontSizeProperty,
            new DynamicResourceExtension(fontSizeKey));
    }

    /// <summary>
    /// Covers templated controls such as TextBox and ListBox; TextBlock does not derive from
    /// TemplatedControl, so it uses the overload above.
    /// </summary>
    public static void BindFontSize(
        this TemplatedControl control,
        string fontSizeKey)
    {
        FxComponentThemeBinder.SetPreserveFontSizeBinding(control, true);

        control.Bind(
            TemplatedControl.FontSizeProperty,
            new DynamicResourceExtension(fontSizeKey));
    }

    /// <summary>
    /// Fill and Stroke are each recorded separately, so binding one leaves the other unrecorded.
    /// </summary>
    public static void BindFillBrush(this Shape shape, string brushKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(shape, Shape.FillProperty);
        shape.Bind(Shape.FillProperty, new DynamicResourceExtension(brushKey));
    }

    public static void BindStrokeBrush(this Shape shape, string brushKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(shape, Shape.StrokeProperty);
        shape.Bind(Shape.StrokeProperty, new DynamicResourceExtension(brushKey));
    }
}
