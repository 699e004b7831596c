/*
 * Makes the neutral border colours of a fixed set of structural components transparent. A theme
 * token qualifies when its property is "border", its component key is in the listed set and it
 * points at one of the listed neutral border references. ApplyTo writes transparent values into a
 * control's resources, and ShouldUseTransparentBrush checks a single brush key against a set built
 * once.
 */
using System;

using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

internal static class ShellTransparentBorderResources
{
    private static readonly HashSet<string> TransparentStructureBorderComponentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "avalonia.content.contentControl",
        "avalonia.content.groupBox",
        "avalonia.media.image",
        "avalonia.layout.border",
        "avalonia.layout.panel",
        "avalonia.layout.grid",
        "avalonia.display.card",
        "avalonia.items.list",
        "avalonia.items.dataGrid",
        "avalonia.navigation.tabs",
        "avalonia.navigation.overflowTabBar",
        "avalonia.popup.popover",
        "avalonia.popup.contextMenu.transparent",
        "avalonia.popup.contextMenu.transparent.submenu",
    };

    /// <summary>
    /// Must stay below the component key set, because static initializers run in textual order and
    /// the builder reads that set.
    /// </summary>
    private static readonly HashSet<string> TransparentStructureBorderBrushKeys = BuildTransparentStructureBorderBrushKeySet();

    public static void ApplyTo(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);

        foreach (FxComponentColorTokenDefinition token in FxComponentThemeTokens.ColorTokens)
        {
            if (!IsNeutralStructureBorderToken(token))
            {
                continue;
            }

            // Both the brush key and the colour key are overridden, so lookups of either form
            // resolve to transparent for this control and its descendants.
            control.Resources[token.BrushKey] = Brushes.Transparent;
            control.Resources[token.ColorKey] = Colors.Transparent;
        }
    }

    /// <summary>
    /// The check ignores case and covers brush keys only; a token's ColorKey returns false here
    /// even though ApplyTo overrides it.
    /// </summary>
    public static bool ShouldUseTransparentBrush(string resourceKey)
    {
        return TransparentStructureBorderBrushKeys.Contains(resourceKey);
    }

    private static HashSet<string> BuildTransparentStructureBorderBrushKeySet()
    {
        return FxComponentThemeTokens.ColorTokens
            .Where(token => IsNeutralStructureBorderToken(token))
            .Select(token => token.BrushKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsNeutralStructureBorderToken(FxComponentColorTokenDefinition token)
    {
        if (!string.Equals(token.PropertyName, "border", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TransparentStructureBorderComponentKeys.Contains(token.ComponentKey))
        {
            return false;
        }

        return IsNeutralBorderReference(token);
    }

    /// <summary>
    /// Either test is enough; e.g. a default reference of "color.border.04" qualifies whatever the
    /// fallback brush is.
    /// </summary>
    private static bool IsNeutralBorderReference(FxComponentColorTokenDefinition token)
    {
        return token.DefaultReferenceKey is "color.border.12" or "color.border.04"
            || token.FallbackBrushKey is "BorderBrush" or "Brush.Border12" or "Brush.Border04";
    }
}
