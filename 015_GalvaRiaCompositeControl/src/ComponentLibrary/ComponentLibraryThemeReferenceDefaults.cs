/*
 * Supplies per-theme default color references for semantic tokens, chosen by the ThemeManager's
 * current theme id. Each table maps a semantic token name to another token name or resource key.
 * Light themes share a builder parameterized by surface and text prefixes, ThemeLight layers
 * further entries on top of it, and four dark themes share a small table of surface keys. Lookups
 * fall back to the caller's value or bound defaults when the theme or the token has no entry.
 * Token names and theme ids match case-insensitively.
 */
using System;
using System.Collections.Generic;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal static class ComponentLibraryThemeReferenceDefaults
{
    /// <summary>
    /// These are the resource keys that the dark-theme table assigns to its three theme-scoped
    /// surface tokens.
    /// </summary>
    internal const string DarkSurfaceCanvasResourceKey = "Color.ThemeSurface.Canvas";
    internal const string DarkSurfaceMutedResourceKey = "Color.ThemeSurface.Muted";
    internal const string DarkSurfaceElevatedResourceKey = "Color.ThemeSurface.Elevated";

    /// <summary>
    /// The generic light table is used as is only by ThemeSkyBlue.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LightThemeSemanticDefaultRefs =
        CreateLightThemeSurfaceRefs("color.surface.light", "color.text.light");

    /// <summary>
    /// This is the generic light table with ThemeLight's extra entries layered on.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ProfessionalLightSemanticDefaultRefs =
        CreateProfessionalLightSemanticRefs();

    /// <summary>
    /// Built from ProfessionalLightSemanticDefaultRefs, which must stay declared above it: static
    /// fields initialize in textual order, and reading a later field here would see null. The same
    /// holds for the theme map below.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LightThemeSemanticTokenOverrides =
        CreateSemanticTokenOverrideView(ProfessionalLightSemanticDefaultRefs);

    private static readonly IReadOnlyDictionary<string, string> DarkThemeSemanticDefaultRefs =
        CreateThemeScopedSurfaceRefs();

    /// <summary>
    /// ThemeFresh and ThemeTradingGreen get their own tables built from their palette prefixes,
    /// while the four dark ids share one instance. Unknown ids have no entry, so lookups fall
    /// through to the caller.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> SemanticDefaultRefsByThemeId =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["ThemeLight"] = ProfessionalLightSemanticDefaultRefs,
            ["ThemeSkyBlue"] = LightThemeSemanticDefaultRefs,
            ["ThemeFresh"] = CreateLightThemeSurfaceRefs("color.surface.fresh", "color.text.fresh"),
            ["ThemeTradingGreen"] = CreateLightThemeSurfaceRefs("color.surface.tradingGreen", "color.text.tradingGreen"),
            ["ThemeDark"] = DarkThemeSemanticDefaultRefs,
            ["ThemeClassic"] = DarkThemeSemanticDefaultRefs,
            ["ThemeBlueBlack"] = DarkThemeSemanticDefaultRefs,
            ["ThemeNeutralGray"] = DarkThemeSemanticDefaultRefs
        };

    /// <summary>
    /// This is ThemeLight's table without canvas, muted and elevated; every other entry, including
    /// quaternary2, is kept.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> AllLightThemeOverrides => LightThemeSemanticTokenOverrides;

    /// <summary>
    /// Example: under ThemeDark, color.surface.canvas yields Color.ThemeSurface.Canvas, while
    /// color.text.primary has no dark entry and returns fallbackValue.
    /// </summary>
    public static string GetThemeAwareDefaultReference(string tokenName, string fallbackValue)
    {
        if (TryGetThemeSemanticDefaultRefs(ThemeManager.Current.CurrentThemeId, out var themeRefs) &&
            themeRefs.TryGetValue(tokenName, out var themeReference))
        {
            return themeReference;
        }

        return fallbackValue;
    }

    /// <summary>
    /// The theme table wins over boundDefaults. When both lookups miss, the method returns false
    /// and defaultReference is left null despite the null-forgiving operator.
    /// </summary>
    public static bool TryGetThemeAwareDefaultReference(
        string tokenName,
        IReadOnlyDictionary<string, string> boundDefaults,
        out string defaultReference)
    {
        if (TryGetThemeSemanticDefaultRefs(ThemeManager.Current.CurrentThemeId, out var themeRefs) &&
            themeRefs.TryGetValue(tokenName, out defaultReference!))
        {
            return true;
        }

        return boundDefaults.TryGetValue(tokenName, out defaultReference!);
    }

    /// <summary>
    /// Uses an ordinal, case-sensitive comparison against both keys of the binding; a match on
    /// either counts.
    /// </summary>
    internal static bool IsPassthroughReference(string referenceToUse, ColorOverrideBinding binding)
    {
        return string.Equals(referenceToUse, binding.BrushKey, StringComparison.Ordinal)
            || string.Equals(referenceToUse, binding.ColorKey, StringComparison.Ordinal);
    }

    private static bool TryGetThemeSemanticDefaultRefs(
        string themeId,
        out IReadOnlyDictionary<string, string> themeRefs)
    {
        // A null or empty id returns false with themeRefs set to null, so callers must check the
        // result before using it.
        if (!string.IsNullOrEmpty(themeId) &&
            SemanticDefaultRefsByThemeId.TryGetValue(themeId, out var resolvedThemeRefs))
        {
            themeRefs = resolvedThemeRefs;
            return true;
        }

        themeRefs = null!;
        return false;
    }

    private static IReadOnlyDictionary<string, string> CreateThemeScopedSurfaceRefs()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["color.surface.canvas"] = DarkSurfaceCanvasResourceKey,
            ["color.surface.muted"] = DarkSurfaceMutedResourceKey,
            ["color.surface.elevated"] = DarkSurfaceElevatedResourceKey,
            ["color.surface.quaternary2"] = "color.gray3"
        };
    }

    /// <summary>
    /// Copies every entry except the three theme-scoped surface tokens into a fresh
    /// case-insensitive dictionary. For ThemeLight, color.surface.canvas is dropped while
    /// color.surface.quaternary2 mapped to color.gray10 is kept.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CreateSemanticTokenOverrideView(
        IReadOnlyDictionary<string, string> themeRefs)
    {
        var view = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tokenName, reference) in themeRefs)
        {
            if (IsThemeScopedSurfaceToken(tokenName))
            {
                continue;
            }

            view[tokenName] = reference;
        }

        return view;
    }

    private static bool IsThemeScopedSurfaceToken(string tokenName)
    {
        return string.Equals(tokenName, "color.surface.canvas", StringComparison.OrdinalIgnoreCase)
            || string.Equals(tokenName, "color.surface.muted", StringComparison.OrdinalIgnoreCase)
            || string.Equals(tokenName, "color.surface.elevated", StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyDictionary<string, string> CreateProfessionalLightSemanticRefs()
    {
        var refs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tokenName, reference) in CreateLightThemeSurfaceRefs(
            "color.surface.light",
            "color.text.light"))
        {
            refs[tokenName] = reference;
        }

        // Assignments after the copy replace or add entries. For example, color.text.primary
        // changes from color.text.light.primary to color.black.84, and color.surface.primary,
        // which is absent from the base table, is added.
        refs["color.shadow.sm"] = "color.black.4";
        refs["color.shadow.md"] = "color.black.8";
        refs["color.shadow.lg"] = "color.black.8";
        refs["color.surface.primary"] = "color.gray11";
        refs["color.surface.secondary"] = "color.gray12";
        refs["color.surface.tertiary"] = "color.gray11";
        refs["color.surface.tertiary2"] = "color.black.4";
        refs["color.surface.quaternary"] = "color.black.2";
        refs["color.surface.quaternary2"] = "color.gray10";
        refs["color.surface.quinary"] = "color.black.2";
        refs["color.surface.inverse"] = "color.gray0";
        refs["color.surface.hover"] = "color.black.4";
        refs["color.surface.active"] = "color.black.4";
        refs["color.surface.button.base"] = "color.black.4";

        refs["color.text.primary"] = "color.black.84";
        refs["color.price.even.100"] = "color.black.84";
        refs["color.text.secondary"] = "color.black.60";
        refs["color.text.tertiary"] = "color.black.40";
        refs["color.text.disable"] = "color.black.12";

        refs["color.icon.primary"] = "color.black.84";
        refs["color.icon.secondary"] = "color.black.60";
        refs["color.icon.disable"] = "color.black.12";
        refs["color.icon.active"] = "color.gray0";
        // Removing mask.primary leaves ThemeLight with no default for it, so lookups for that
        // token fall back to the caller.
        refs.Remove("color.mask.primary");

        // Only ThemeLight has border.40, since the shared light table lacks it.
        refs["color.border.40"] = "color.black.40";

        return refs;
    }

    /// <summary>
    /// Prefixes build references by suffix: with surfacePrefix color.surface.fresh, canvas maps to
    /// color.surface.fresh.canvas and hover maps to color.surface.fresh.subtle. Entries without
    /// interpolation are the same for every light theme built here.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CreateLightThemeSurfaceRefs(
        string surfacePrefix,
        string textPrefix)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["color.surface.canvas"] = $"{surfacePrefix}.canvas",
            ["color.surface.muted"] = $"{surfacePrefix}.muted",
            // 앱 구조 축약 기본선: 라이트/컨트롤 팔레트는 elevated card 면을 gray12 흰 면으로 둔다.
            ["color.surface.elevated"] = "color.gray12",
            ["color.surface.tertiary2"] = $"{surfacePrefix}.selected",
            ["color.surface.quaternary"] = $"{surfacePrefix}.subtle",
            ["color.surface.quaternary2"] = $"{surfacePrefix}.selected",
            ["color.surface.quinary"] = $"{surfacePrefix}.canvas",
            ["color.surface.inverse"] = "color.gray2",
            ["color.surface.hover"] = $"{surfacePrefix}.subtle",
            ["color.surface.active"] = $"{surfacePrefix}.selected",
            ["color.border.12"] = "color.black.12",
            ["color.border.04"] = "color.black.4",
            ["color.divider.04"] = "color.black.4",
            ["color.divider.08"] = "color.black.8",
            ["color.divider.12"] = "color.black.12",
            ["color.surface.button.base"] = $"{surfacePrefix}.subtle",
            ["color.text.primary"] = $"{textPrefix}.primary",
            ["color.text.secondary"] = $"{textPrefix}.secondary",
            ["color.text.tertiary"] = $"{textPrefix}.tertiary",
            ["color.text.disable"] = "color.gray9",
            ["color.price.even.100"] = $"{textPrefix}.primary",
            ["color.price.even.10"] = "color.black.12",
            ["color.text.inverse"] = "color.white.84",
            ["color.text.hover"] = "color.gray0",
            ["color.text.active"] = "color.gray0",
            ["color.icon.primary"] = "color.gray6",
            ["color.icon.secondary"] = "color.gray7",
            ["color.icon.disable"] = "color.gray9",
            ["color.icon.active"] = "color.gray2",
            ["color.mask.primary"] = "color.black.24"
        };
    }
}
