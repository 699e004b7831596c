/*
 * Search text box preset: default variant, stretched horizontally, with its text centered
 * vertically.
 */
using Avalonia.Layout;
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
