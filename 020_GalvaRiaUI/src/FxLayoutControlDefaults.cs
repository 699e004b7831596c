/*
 * Gives borders and panels a transparent background, and gives borders a zero border thickness,
 * through FxComponentThemeBinder.ApplyComponentDefault; how strongly those defaults hold is
 * decided there.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.UI;

internal static class FxLayoutControlDefaults
{
    public static void Apply(Border border)
    {
        FxComponentThemeBinder.ApplyComponentDefault(
            border,
            Border.BackgroundProperty,
            Brushes.Transparent);
        FxComponentThemeBinder.ApplyComponentDefault(
            border,
            Border.BorderThicknessProperty,
            new Avalonia.Thickness(0));
    }

    public static void Apply(Panel panel)
    {
        FxComponentThemeBinder.ApplyComponentDefault(
            panel,
            Panel.BackgroundProperty,
            Brushes.Transparent);
    }
}
