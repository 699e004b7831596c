/*
 * Translates short legacy brush codes, with or without a Brush. prefix, into current brush key
 * names through two case-insensitive lookup tables. Normalize picks the table by usage context,
 * IsLegacy tests membership, and NormalizeBrushKeys applies Normalize to every value of a map.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.UI;

public static class LegacyBrushKeyNormalizer
{
    /// <summary>
    /// Several codes share a target (F0 and F1 both give Brush.SurfacePrimary), so the mapping
    /// cannot be reversed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DefaultMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["F0"] = "Brush.SurfacePrimary",
        ["F1"] = "Brush.SurfacePrimary",
        ["F2"] = "Brush.SurfaceSecondary",
        ["F3"] = "Brush.SurfaceQuaternary",
        ["F4"] = "Brush.SurfaceTertiary",
        ["F5"] = "Brush.SurfaceTertiary",
        ["L1"] = "Brush.Border04",
        ["L2"] = "Brush.Border12",
        ["L3"] = "Brush.BorderActive",
        ["L4"] = "Brush.BorderActive",
        ["C1"] = "Brush.TextPrimary",
        ["C2"] = "Brush.TextSecondary",
        ["C3"] = "Brush.TextTertiary",
        ["C4"] = "Brush.TextActive",
        ["C5"] = "Brush.TextHover",
        ["C6"] = "Brush.TextTertiary",
        ["T1"] = "Brush.SurfaceBrand",
        ["T2"] = "Brush.SurfaceHover",
        ["T3"] = "Brush.BorderActive",
        ["T4"] = "Brush.TextBrand"
    };

    /// <summary>
    /// Consulted only in the Icon context and before DefaultMap. Both codes also exist in
    /// DefaultMap, which answers for any other code.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> IconMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["C2"] = "Brush.IconSecondary",
        ["C4"] = "Brush.IconActive"
    };

    /// <summary>
    /// 将 Legacy key 映射为新系统 key，若无映射则返回原值。
    /// </summary>
    public static string Normalize(string brushKey, LegacyBrushUsageContext context = LegacyBrushUsageContext.Default)
    {
        if (string.IsNullOrWhiteSpace(brushKey))
        {
            return string.Empty;
        }

        // Unmapped keys come back trimmed, not as passed: " Brush.Foo " returns "Brush.Foo".
        var trimmed = brushKey.Trim();
        var legacyLeaf = trimmed.StartsWith("Brush.", StringComparison.OrdinalIgnoreCase)
            ? trimmed[("Brush.".Length)..]
            : trimmed;

        // For example, "Brush.c2" with Icon gives Brush.IconSecondary, while with Default or
        // Protocol it gives Brush.TextSecondary.
        if (context == LegacyBrushUsageContext.Icon &&
            IconMap.TryGetValue(legacyLeaf, out var iconMapped))
        {
            return iconMapped;
        }

        // Any other context value skips DefaultMap and returns the trimmed key unchanged.
        if (context == LegacyBrushUsageContext.Default ||
            context == LegacyBrushUsageContext.Protocol ||
            context == LegacyBrushUsageContext.Icon)
        {
            if (DefaultMap.TryGetValue(legacyLeaf, out var defaultMapped))
            {
                return defaultMapped;
            }
        }

        return trimmed;
    }

    /// <summary>
    /// 判断 key 是否属于 legacy 范畴。
    /// </summary>
    public static bool IsLegacy(string brushKey)
    {
        if (string.IsNullOrWhiteSpace(brushKey))
        {
            return false;
        }

        var trimmed = brushKey.Trim();
        var legacyLeaf = trimmed.StartsWith("Brush.", StringComparison.OrdinalIgnoreCase)
            ? trimmed[("Brush.".Length)..]
            : trimmed;

        // Checks DefaultMap only and ignores context, so current names such as Brush.TextPrimary
        // return false.
        return DefaultMap.ContainsKey(legacyLeaf);
    }

    /// <summary>
    /// 批量规范化协议里的 legacy 画笔 key。
    /// </summary>
    public static Dictionary<string, string> NormalizeBrushKeys(
        IDictionary<string, string>? brushKeys,
        LegacyBrushUsageContext context = LegacyBrushUsageContext.Default)
    {
        // Output keys compare case-insensitively and are not trimmed, so input keys that differ
        // only in case collapse into one entry, with the last one enumerated winning.
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (brushKeys == null)
        {
            return normalized;
        }

        foreach (var (key, value) in brushKeys)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // A null or blank value becomes an empty string through Normalize.
            normalized[key] = Normalize(value, context);
        }

        return normalized;
    }
}
