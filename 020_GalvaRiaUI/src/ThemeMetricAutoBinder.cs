/*
 * Puts theme metric keys in place of fixed pixel sizes on a whole visual tree, so that margins,
 * paddings, border thicknesses, corner radii and panel spacings follow the active theme. EnableFor
 * registers Apply with BindThemeTokens and with AttachedToVisualTree, and Apply walks the root and
 * all its descendants. On first sight of an element, CreateBinding reads its current values and
 * turns each into a key through fixed lookup tables; values with no match get no key. ApplyBinding
 * then writes back each keyed property, evaluated through
 * ThemeMetricExtension.EvaluateMetricExpression. Per-root state and per-element bindings live in
 * weak tables, so they don't keep visuals alive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace GalvaRia.UI;

public static class ThemeMetricAutoBinder
{
    /// <summary>
    /// Maps each enabled root to its state; the weak keys let a root and its state be collected
    /// together once nothing else holds the root.
    /// </summary>
    private static readonly ConditionalWeakTable<Visual, MetricState> States = new();

    public static void EnableFor(Visual root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // The IsEnabled flag makes repeated calls for the same root a no-op, so the apply action
        // and attach handler are registered at most once per root.
        var state = States.GetValue(root, static _ => new MetricState());
        if (state.IsEnabled)
            return;

        state.IsEnabled = true;
        // Apply runs when the theme-token binding fires and again each time the root is attached
        // to a visual tree, so a detached and reattached root picks up the current theme values.
        root.BindThemeTokens(() => Apply(root));
        root.AttachedToVisualTree += (_, _) => Apply(root);
    }

    private static void Apply(Visual root)
    {
        // The whole subtree is walked on every call, so descendants added since the last run get a
        // binding when the next theme change or attach happens.
        var state = States.GetValue(root, static _ => new MetricState());
        ApplyElement(root, state);
        foreach (var visual in root.GetVisualDescendants())
            ApplyElement(visual, state);
    }

    private static void ApplyElement(Visual visual, MetricState state)
    {
        if (visual is not AvaloniaObject element)
            return;

        // Keys are found only once per element and cached. After the first apply the element holds
        // theme-derived values that may no longer match the pixel tables, so mapping them again
        // could lose or change keys.
        if (!state.Bindings.TryGetValue(element, out var binding))
        {
            binding = CreateBinding(element);
            state.Bindings.AddOrUpdate(element, binding);
        }

        ApplyBinding(element, binding);
    }

    private static ElementMetricBinding CreateBinding(AvaloniaObject element)
    {
        // Each property gets a key only if the element type has it and its current value maps.
        // Border thickness and corner radius must also be equal on all sides, so a radius of
        // 4,4,0,0 gets no key and stays as set.
        return new ElementMetricBinding
        {
            MarginKeys = element is Layoutable layoutable
                ? MapThickness(layoutable.Margin, MetricKind.Margin)
                : null,
            PaddingKeys = TryGetPadding(element, out var padding)
                ? MapThickness(padding, MetricKind.Padding)
                : null,
            BorderThicknessKey = TryGetBorderThickness(element, out var borderThickness)
                && IsUniform(borderThickness)
                    ? MapBorderThickness(borderThickness.Left)
                    : null,
            CornerRadiusKey = TryGetCornerRadius(element, out var cornerRadius)
                && IsUniform(cornerRadius)
                    ? MapCornerRadius(cornerRadius.TopLeft)
                    : null,
            SpacingKey = element is StackPanel stackPanel
                ? MapGap(stackPanel.Spacing)
                : null,
            RowSpacingKey = element is Grid grid
                ? MapGap(grid.RowSpacing)
                : null,
            ColumnSpacingKey = element is Grid gridWithColumns
                ? MapGap(gridWithColumns.ColumnSpacing)
                : null
        };
    }

    private static void ApplyBinding(AvaloniaObject element, ElementMetricBinding binding)
    {
        // Only properties that got a key at creation are written; a null key leaves that property
        // untouched. The type checks are repeated because a binding stores keys, not the element
        // type.
        if (binding.MarginKeys is not null && element is Layoutable layoutable)
            layoutable.Margin = CreateThickness(binding.MarginKeys);

        if (binding.PaddingKeys is not null)
            SetPadding(element, CreateThickness(binding.PaddingKeys));

        if (binding.BorderThicknessKey is not null)
        {
            SetBorderThickness(
                element,
                new Thickness(ThemeMetricExtension.EvaluateMetricExpression(binding.BorderThicknessKey)));
        }

        if (binding.CornerRadiusKey is not null)
        {
            SetCornerRadius(
                element,
                new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(binding.CornerRadiusKey)));
        }

        if (binding.SpacingKey is not null && element is StackPanel stackPanel)
            stackPanel.Spacing = ThemeMetricExtension.EvaluateMetricExpression(binding.SpacingKey);

        if (binding.RowSpacingKey is not null && element is Grid grid)
            grid.RowSpacing = ThemeMetricExtension.EvaluateMetricExpression(binding.RowSpacingKey);

        if (binding.ColumnSpacingKey is not null && element is Grid gridWithColumns)
            gridWithColumns.ColumnSpacing = ThemeMetricExtension.EvaluateMetricExpression(
                binding.ColumnSpacingKey);
    }

    /// <summary>
    /// Border, TemplatedControl and TextBlock are the only types whose padding is read, and
    /// SetPadding writes to the same three. Any other element gets no padding key.
    /// </summary>
    private static bool TryGetPadding(AvaloniaObject element, out Thickness padding)
    {
        switch (element)
        {
            case Border border:
                padding = border.Padding;
                return true;
            case TemplatedControl templatedControl:
                padding = templatedControl.Padding;
                return true;
            case TextBlock textBlock:
                padding = textBlock.Padding;
                return true;
            default:
                padding = default;
                return false;
        }
    }

    private static void SetPadding(AvaloniaObject element, Thickness padding)
    {
        switch (element)
        {
            case Border border:
                border.Padding = padding;
                break;
            case TemplatedControl templatedControl:
                templatedControl.Padding = padding;
                break;
            case TextBlock textBlock:
                textBlock.Padding = padding;
                break;
        }
    }

    /// <summary>
    /// Only Border and TemplatedControl have a border thickness here; SetBorderThickness handles
    /// the same pair.
    /// </summary>
    private static bool TryGetBorderThickness(AvaloniaObject element, out Thickness borderThickness)
    {
        switch (element)
        {
            case Border border:
                borderThickness = border.BorderThickness;
                return true;
            case TemplatedControl templatedControl:
                borderThickness = templatedControl.BorderThickness;
                return true;
            default:
                borderThickness = default;
                return false;
        }
    }

    private static void SetBorderThickness(AvaloniaObject element, Thickness borderThickness)
    {
        switch (element)
        {
            case Border border:
                border.BorderThickness = borderThickness;
                break;
            case TemplatedControl templatedControl:
                templatedControl.BorderThickness = borderThickness;
                break;
        }
    }

    /// <summary>
    /// Corner radius is read from the same two types that SetCornerRadius writes to.
    /// </summary>
    private static bool TryGetCornerRadius(AvaloniaObject element, out CornerRadius cornerRadius)
    {
        switch (element)
        {
            case Border border:
                cornerRadius = border.CornerRadius;
                return true;
            case TemplatedControl templatedControl:
                cornerRadius = templatedControl.CornerRadius;
                return true;
            default:
                cornerRadius = default;
                return false;
        }
    }

    private static void SetCornerRadius(AvaloniaObject element, CornerRadius cornerRadius)
    {
        switch (element)
        {
            case Border border:
                border.CornerRadius = cornerRadius;
                break;
            case TemplatedControl templatedControl:
                templatedControl.CornerRadius = cornerRadius;
                break;
        }
    }

    /// <summary>
    /// Keys must be in left, top, right, bottom order, the order MapThickness stores them in.
    /// </summary>
    private static Thickness CreateThickness(string[] keys) =>
        new(
            ThemeMetricExtension.EvaluateMetricExpression(keys[0]),
            ThemeMetricExtension.EvaluateMetricExpression(keys[1]),
            ThemeMetricExtension.EvaluateMetricExpression(keys[2]),
            ThemeMetricExtension.EvaluateMetricExpression(keys[3]));

    /// <summary>
    /// All four sides must map or the whole thickness gets no key. A margin of 8,0,8,4 gives
    /// MarginMd, MarginNone, MarginMd, MarginSm, but 8,0,8,5 gives null because 5 is not in the
    /// table.
    /// </summary>
    private static string[]? MapThickness(Thickness thickness, MetricKind kind)
    {
        var left = MapDistance(thickness.Left, kind);
        var top = MapDistance(thickness.Top, kind);
        var right = MapDistance(thickness.Right, kind);
        var bottom = MapDistance(thickness.Bottom, kind);
        return left is null || top is null || right is null || bottom is null
            ? null
            : [left, top, right, bottom];
    }

    /// <summary>
    /// Only 0, 1, 2, 4, 8 and 12 map. Kind picks the Margin or Padding family, except that 1 maps
    /// to PaddingXxs for both kinds.
    /// </summary>
    private static string? MapDistance(double value, MetricKind kind)
    {
        if (Is(value, 0))
            return kind == MetricKind.Margin
                ? ComponentMetricKeys.MarginNone
                : ComponentMetricKeys.PaddingNone;
        if (Is(value, 1))
            return ComponentMetricKeys.PaddingXxs;
        if (Is(value, 2))
            return kind == MetricKind.Margin
                ? ComponentMetricKeys.MarginXs
                : ComponentMetricKeys.PaddingXs;
        if (Is(value, 4))
            return kind == MetricKind.Margin
                ? ComponentMetricKeys.MarginSm
                : ComponentMetricKeys.PaddingSm;
        if (Is(value, 8))
            return kind == MetricKind.Margin
                ? ComponentMetricKeys.MarginMd
                : ComponentMetricKeys.PaddingMd;
        if (Is(value, 12))
            return kind == MetricKind.Margin
                ? ComponentMetricKeys.MarginLg
                : ComponentMetricKeys.PaddingLg;
        return null;
    }

    /// <summary>
    /// Only 0, 1 and 2 map; 0 uses the PaddingNone key.
    /// </summary>
    private static string? MapBorderThickness(double value)
    {
        if (Is(value, 0))
            return ComponentMetricKeys.PaddingNone;
        if (Is(value, 1))
            return ComponentMetricKeys.BorderSm;
        if (Is(value, 2))
            return ComponentMetricKeys.BorderMd;
        return null;
    }

    /// <summary>
    /// Nearby radii share one key: 2, 3 and 4 map to RadiusSm, 5, 6 and 8 to RadiusMd, 10, 12 and
    /// 14 to RadiusLg. Any value of 999 or more maps to RadiusFull, and other values such as 7 or
    /// 20 get no key.
    /// </summary>
    private static string? MapCornerRadius(double value)
    {
        if (Is(value, 0))
            return ComponentMetricKeys.PaddingNone;
        if (Is(value, 2) || Is(value, 3) || Is(value, 4))
            return ComponentMetricKeys.RadiusSm;
        if (Is(value, 5) || Is(value, 6) || Is(value, 8))
            return ComponentMetricKeys.RadiusMd;
        if (Is(value, 10) || Is(value, 12) || Is(value, 14))
            return ComponentMetricKeys.RadiusLg;
        if (value >= 999)
            return ComponentMetricKeys.RadiusFull;
        return null;
    }

    /// <summary>
    /// Only 0, 4, 8 and 12 map, with 0 using the PaddingNone key.
    /// </summary>
    private static string? MapGap(double value)
    {
        if (Is(value, 0))
            return ComponentMetricKeys.PaddingNone;
        if (Is(value, 4))
            return ComponentMetricKeys.GapXs;
        if (Is(value, 8))
            return ComponentMetricKeys.GapSm;
        if (Is(value, 12))
            return ComponentMetricKeys.GapMd;
        return null;
    }

    /// <summary>
    /// Uniform means every side is within the Is tolerance of Left, so only a single value needs
    /// mapping.
    /// </summary>
    private static bool IsUniform(Thickness thickness) =>
        Is(thickness.Left, thickness.Top)
        && Is(thickness.Left, thickness.Right)
        && Is(thickness.Left, thickness.Bottom);

    private static bool IsUniform(CornerRadius cornerRadius) =>
        Is(cornerRadius.TopLeft, cornerRadius.TopRight)
        && Is(cornerRadius.TopLeft, cornerRadius.BottomRight)
        && Is(cornerRadius.TopLeft, cornerRadius.BottomLeft);

    /// <summary>
    /// Values count as equal when they differ by less than 0.001, so computed values like 3.9999
    /// still match 4.
    /// </summary>
    private static bool Is(double left, double right) => Math.Abs(left - right) < 0.001;

    private enum MetricKind
    {
        Padding,
        Margin
    }

    /// <summary>
    /// Per-root state. IsEnabled guards registration, and Bindings caches the keys of each element
    /// seen under that root.
    /// </summary>
    private sealed class MetricState
    {
        public bool IsEnabled { get; set; }

        public ConditionalWeakTable<AvaloniaObject, ElementMetricBinding> Bindings { get; } =
            new();
    }

    /// <summary>
    /// Keys found for one element. A null property means that property is never written; the
    /// thickness arrays hold four keys in left, top, right, bottom order.
    /// </summary>
    private sealed class ElementMetricBinding
    {
        public string[]? MarginKeys { get; init; }

        public string[]? PaddingKeys { get; init; }

        public string? BorderThicknessKey { get; init; }

        public string? CornerRadiusKey { get; init; }

        public string? SpacingKey { get; init; }

        public string? RowSpacingKey { get; init; }

        public string? ColumnSpacingKey { get; init; }
    }

    private sealed class ReferenceEqualityComparer : IEqualityComparer<AvaloniaObject>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public bool Equals(AvaloniaObject? x, AvaloniaObject? y) => ReferenceEquals(x, y);

        public int GetHashCode(AvaloniaObject obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
