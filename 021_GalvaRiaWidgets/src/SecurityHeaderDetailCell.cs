/*
 * Builds one label/value row of a security header's detail area as a two-column Avalonia grid. The
 * constructor creates both text blocks once. ApplyStyle or ApplySectionStyle resets their sizing
 * and reads only the detail font size key from the style. ApplyItem fills in the text and picks
 * the value colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Widgets.Header;

namespace GalvaRia.Widgets;

internal sealed class SecurityHeaderDetailCell
{
    /// <summary>
    /// Fixed height shared by the row and both text blocks, and also used as their line height in
    /// ApplyStyle, so every font size key is laid out in the same 15-unit band.
    /// </summary>
    private const double DetailTextHeight = 15;

    /// <summary>
    /// Value colour used whenever an item's brush key is not one of the two accepted data colours.
    /// </summary>
    private const string DetailDefaultTextBrushKey = "Brush.TextPrimary";

    private readonly TextBlock _labelBlock;
    private readonly TextBlock _valueBlock;

    public Grid Root { get; }

    public SecurityHeaderDetailCell()
    {
        Root = new FxGrid
        {
            ColumnSpacing = 12,
            Height = DetailTextHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        _labelBlock = new FxTextBlock
        {
            FontWeight = DetailTextFontWeight,
            Height = DetailTextHeight,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

        _valueBlock = new FxTextBlock()
        {
            FontWeight = DetailTextFontWeight,
            Height = DetailTextHeight,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The label column sizes to its text and the value column takes whatever width is left, so
        // a long value is trimmed with an ellipsis rather than pushing the label.
        Root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Root.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        _labelBlock.SetForegroundKey("Brush.TextSecondary");
        _labelBlock.SetFontSizeKey(FontKeys.Smallest);
        _valueBlock.SetForegroundKey(DetailDefaultTextBrushKey);
        _valueBlock.SetFontSizeKey(FontKeys.Smallest);

        Root.Children.Add(_labelBlock);
        Root.Children.Add(_valueBlock);

        Grid.SetColumn(_labelBlock, 0);
        Grid.SetColumn(_valueBlock, 1);
    }

    /// <summary>
    /// Apart from the font size key, every preset gets the same fixed weight, height, line height,
    /// column spacing and automatic label width.
    /// </summary>
    public void ApplyStyle(SecurityHeaderLayoutStyle style)
    {
        ApplyTypography(style.DetailFontSizeKey);
        _labelBlock.FontWeight = DetailTextFontWeight;
        _labelBlock.Height = DetailTextHeight;
        _labelBlock.LineHeight = DetailTextHeight;
        // NaN puts the label back to automatic width, so it follows its text.
        _labelBlock.Width = double.NaN;
        _valueBlock.FontWeight = DetailTextFontWeight;
        _valueBlock.Height = DetailTextHeight;
        _valueBlock.LineHeight = DetailTextHeight;
        Root.Height = DetailTextHeight;
        Root.ColumnSpacing = 12;
    }

    /// <summary>Cells of the section layout use the standard preset's detail style.</summary>
    public void ApplySectionStyle() => ApplyStyle(SecurityHeaderLayoutStyle.Standard);

    private void ApplyTypography(string fontSizeKey)
    {
        _labelBlock.SetFontSizeKey(fontSizeKey);
        _valueBlock.SetFontSizeKey(fontSizeKey);
    }

    public void ApplyItem(SecurityHeaderDetailItem item)
    {
        _labelBlock.Text = item.Label;
        // Null, empty or whitespace-only text shows as "--" so the value column never looks blank.
        _valueBlock.Text = string.IsNullOrWhiteSpace(item.Text) ? "--" : item.Text;
        _valueBlock.Foreground = Themes.Brushes[ResolveDetailValueBrushKey(item.BrushKey)];
    }

    /// <summary>
    /// For example, "Brush.DataFall" passes through, while "Brush.Accent" or null falls back to
    /// "Brush.TextPrimary". The brush lookup in ApplyItem therefore only ever receives three keys.
    /// </summary>
    private static string ResolveDetailValueBrushKey(string brushKey)
    {
        return brushKey is "Brush.DataRise" or "Brush.DataFall"
            ? brushKey
            : DetailDefaultTextBrushKey;
    }

    /// <summary>
    /// Static initializers run before any instance is built, so the constructor can read this field
    /// even though it is declared last.
    /// </summary>
    private static readonly FontWeight DetailTextFontWeight = FontWeight.Normal;
}
