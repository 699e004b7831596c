using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.UI;

namespace GalvaRia.Widgets.OptionT;

/// <summary>
/// A single-line text label of the option T board. With UseNumericFont it takes the theme's number
/// font, so digits keep one width as prices change.
/// </summary>
internal sealed class FormattedTextLabel : TextBlock
{
    private bool _useNumericFont;

    public FormattedTextLabel()
    {
        TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
    }

    protected override Type StyleKeyOverride => typeof(TextBlock);

    public bool UseNumericFont
    {
        get => _useNumericFont;
        set
        {
            if (_useNumericFont == value) return;
            _useNumericFont = value;
            if (value)
            {
                Bind(FontFamilyProperty, new DynamicResourceExtension(
                    FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")));
            }
            else
            {
                ClearValue(FontFamilyProperty);
            }
        }
    }
}
