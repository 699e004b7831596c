/*
 * Provides a text box in the default variant that stretches horizontally and centers its content
 * vertically, for use as the external search input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.KeyboardElf;

public sealed class SecuritySearchInput : FxTextBox
{
    public SecuritySearchInput()
    {
        Variant = FxTextBoxVariant.Default;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Center;
    }
}
