/*
 * Declares value-type records for component theme tokens: a public record describing one color
 * token's component, property, token name, resource keys and fallbacks, plus private slot shapes
 * for color, metric and font-family properties. Each slot kind has an override form that adds a
 * component key.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// As a record struct, two definitions with the same seven strings compare equal.
/// </summary>
public readonly record struct FxComponentColorTokenDefinition(
    string ComponentKey,
    string PropertyName,
    string TokenName,
    string ColorKey,
    string BrushKey,
    string DefaultReferenceKey,
    string FallbackBrushKey);

public static partial class FxComponentThemeTokens
{
    private readonly record struct ColorSlot(
        string PropertyName,
        string DefaultReferenceKey,
        string FallbackBrushKey);

    /// <summary>
    /// Unlike the color and font slots, this carries a numeric fallback alongside its key.
    /// </summary>
    private readonly record struct MetricSlot(
        string PropertyName,
        string FallbackMetricKey,
        double FallbackValue);

    private readonly record struct FontFamilySlot(
        string PropertyName,
        string FallbackFontFamilyKey);

    /// <summary>
    /// Same fields as ColorSlot, plus the component the slot applies to.
    /// </summary>
    private readonly record struct ColorSlotOverride(
        string ComponentKey,
        string PropertyName,
        string DefaultReferenceKey,
        string FallbackBrushKey);

    private readonly record struct MetricSlotOverride(
        string ComponentKey,
        string PropertyName,
        string FallbackMetricKey,
        double FallbackValue);

    private readonly record struct FontFamilySlotOverride(
        string ComponentKey,
        string PropertyName,
        string FallbackFontFamilyKey);
}
