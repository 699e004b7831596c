/*
 * Attaches brush and opacity transitions to visuals, taking duration and easing from theme tokens.
 * The Apply methods drop any existing transition of the same kind and add a new one with freshly
 * resolved values. The Bind methods choose the token keys in a fixed order: an attached property
 * on the visual first, then a component-specific alias resource, then the caller's fallback. On
 * the first Bind call for a given visual and kind, the method passes its re-apply callback to
 * BindThemeTokens. A weak table records which kinds are already bound to each visual, so later
 * Bind calls only apply once more.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace GalvaRia.UI;

/// <summary>
/// 主题过渡动画。
/// - 颜色过渡：用 BrushTransition 替代手动动画
/// - 透明度过渡：淡入淡出时只改值，过渡由框架自动处理
/// </summary>
internal static class ThemeTransitions
{
    /// <summary>
    /// These are the global duration tokens that every motion binding depends on.
    /// BuildMotionDependencyKeys appends component alias keys to them.
    /// </summary>
    private static readonly string[] MotionDurationDependencyKeys =
    {
        "duration.fast",
        "duration.normal",
        "duration.moderate",
        "duration.overlay",
        "duration.slow",
        "duration.pulse"
    };

    /// <summary>
    /// ResolveEasing returns this for any easing key it does not recognise, so an unknown key
    /// behaves like easing.ease-out.
    /// </summary>
    private static readonly Easing DefaultEasing = new CubicEaseOut();
    /// <summary>
    /// Maps each visual to the binding kinds ("brush", "opacity") already registered for it.
    /// Because the table is weak, it does not keep a visual alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Visual, BoundMotionKeys> BoundMotionBindings = new();

    /// <summary>为控件添加颜色过渡（Background, BorderBrush 等）</summary>
    public static void ApplyBrushTransitions(
        TemplatedControl control,
        string durationKey = "duration.normal",
        string easingKey = "easing.ease-out")
    {
        // Both values are resolved before Transitions is touched. A zero or negative duration
        // becomes 150 ms inside ResolveDuration.
        var duration = ResolveDuration(durationKey);
        var easing = ResolveEasing(easingKey);

        // A collection is created only when the control has none, so transitions of other kinds
        // that are already on it are kept.
        control.Transitions ??= new Transitions();

        // 先移除已有的 BrushTransition
        for (var i = control.Transitions.Count - 1; i >= 0; i--)
        {
            // The loop walks backwards so that RemoveAt does not shift items not yet visited. It
            // removes every BrushTransition, not only the Background and BorderBrush ones, so
            // repeated calls never stack brush transitions.
            if (control.Transitions[i] is BrushTransition)
            {
                control.Transitions.RemoveAt(i);
            }
        }

        // Background and BorderBrush always share one duration and one easing.
        control.Transitions.Add(new BrushTransition
        {
            Property = TemplatedControl.BackgroundProperty,
            Duration = duration,
            Easing = easing
        });
        control.Transitions.Add(new BrushTransition
        {
            Property = TemplatedControl.BorderBrushProperty,
            Duration = duration,
            Easing = easing
        });
    }

    public static void BindBrushTransitions(
        this TemplatedControl control,
        string? durationKey = null,
        string? easingKey = null)
    {
        // A null or blank key falls back to the same defaults that ApplyBrushTransitions uses.
        var fallbackDurationKey = string.IsNullOrWhiteSpace(durationKey) ? "duration.normal" : durationKey;
        var fallbackEasingKey = string.IsNullOrWhiteSpace(easingKey) ? "easing.ease-out" : easingKey;

        // Apply re-resolves the keys each time it runs, so changes to attached keys, the component
        // key or a button's variant and size take effect on the next run.
        void Apply()
        {
            ApplyBrushTransitions(
                control,
                ResolveBrushDurationKey(control, fallbackDurationKey),
                ResolveBrushEasingKey(control, fallbackEasingKey));
        }

        // Only the first brush binding on a control registers with BindThemeTokens; later calls
        // just apply once, so the same handler is not registered twice. The dependency keys are
        // computed from the component key as it is at this first call.
        if (TryRegisterMotionBinding(control, "brush"))
            control.BindThemeTokens(Apply, GetBrushMotionDependencyKeys(control));
        else
            Apply();
    }

    private static string ResolveBrushDurationKey(TemplatedControl control, string fallbackKey)
    {
        // The three resolvers below use the same precedence. They differ only in the attached
        // property they read and the alias-key builder they use.
        var attachedKey = ThemeMotionAttached.GetBrushTransitionDurationKey(control);
        return string.IsNullOrWhiteSpace(attachedKey)
            ? ResolveMotionReferenceKey(control, MotionTokenKeys.BrushTransitionDurationKey, fallbackKey)
            : attachedKey;
    }

    private static string ResolveBrushEasingKey(TemplatedControl control, string fallbackKey)
    {
        var attachedKey = ThemeMotionAttached.GetBrushTransitionEasingKey(control);
        return string.IsNullOrWhiteSpace(attachedKey)
            ? ResolveMotionReferenceKey(control, MotionTokenKeys.BrushTransitionEasingKey, fallbackKey)
            : attachedKey;
    }

    private static string ResolveOpacityDurationKey(Visual visual, string fallbackKey)
    {
        var attachedKey = ThemeMotionAttached.GetOpacityTransitionDurationKey(visual);
        return string.IsNullOrWhiteSpace(attachedKey)
            ? ResolveMotionReferenceKey(visual, MotionTokenKeys.OpacityTransitionDurationKey, fallbackKey)
            : attachedKey;
    }

    private static string ResolveOpacityEasingKey(Visual visual, string fallbackKey)
    {
        var attachedKey = ThemeMotionAttached.GetOpacityTransitionEasingKey(visual);
        return string.IsNullOrWhiteSpace(attachedKey)
            ? ResolveMotionReferenceKey(visual, MotionTokenKeys.OpacityTransitionEasingKey, fallbackKey)
            : attachedKey;
    }

    /// <summary>
    /// The component key is passed to buildReferenceKey to get a resource name, and the string
    /// stored under that name becomes the token key. A blank component key, a missing resource or a
    /// blank value each yields fallbackKey. For example, a large Primary FxButton looks up the
    /// alias built from "button.primary.large".
    /// </summary>
    private static string ResolveMotionReferenceKey(Visual visual, Func<string, string> buildReferenceKey, string fallbackKey)
    {
        var componentKey = ResolveMotionComponentKey(visual);
        if (!string.IsNullOrWhiteSpace(componentKey) &&
            ResourceMap.TryFindResourceQuiet<string>(buildReferenceKey(componentKey), out var aliasedKey) &&
            !string.IsNullOrWhiteSpace(aliasedKey))
        {
            return aliasedKey;
        }

        return fallbackKey;
    }

    private static string[] GetBrushMotionDependencyKeys(TemplatedControl control)
    {
        return BuildMotionDependencyKeys(
            ResolveMotionComponentKey(control),
            MotionTokenKeys.BrushTransitionDurationKey,
            MotionTokenKeys.BrushTransitionEasingKey);
    }

    private static string[] GetOpacityMotionDependencyKeys(Visual visual)
    {
        return BuildMotionDependencyKeys(
            ResolveMotionComponentKey(visual),
            MotionTokenKeys.OpacityTransitionDurationKey,
            MotionTokenKeys.OpacityTransitionEasingKey);
    }

    private static string[] BuildMotionDependencyKeys(
        string componentKey,
        Func<string, string> buildDurationKey,
        Func<string, string> buildEasingKey)
    {
        // With no component key there are no alias tokens to watch, so the shared static array is
        // returned directly and callers must not modify it.
        if (string.IsNullOrWhiteSpace(componentKey))
            return MotionDurationDependencyKeys;

        // The two extra slots hold the component's duration alias and easing alias. With the six
        // global keys, the array has eight entries and the aliases come last.
        const int fixedKeyCount = 2;
        var keys = new string[MotionDurationDependencyKeys.Length + fixedKeyCount];
        var index = 0;
        MotionDurationDependencyKeys.AsSpan().CopyTo(keys.AsSpan(index, MotionDurationDependencyKeys.Length));
        index += MotionDurationDependencyKeys.Length;
        keys[index++] = buildDurationKey(componentKey);
        keys[index] = buildEasingKey(componentKey);
        return keys;
    }

    private static string ResolveMotionComponentKey(Visual visual)
    {
        // Non-control visuals have no component key, so they resolve only through attached keys or
        // the fallback.
        if (visual is not Control control)
            return string.Empty;

        // A key set through FxComponentThemeBinder takes precedence over a key derived from the
        // button.
        var explicitKey = FxComponentThemeBinder.GetComponentKey(control);
        if (!string.IsNullOrWhiteSpace(explicitKey))
            return explicitKey;

        // Only an FxButton gets a derived key; any other control without an explicit key gets an
        // empty one.
        return control is FxButton button
            ? ResolveButtonMotionComponentKey(button)
            : string.Empty;
    }

    private static string ResolveButtonMotionComponentKey(FxButton button)
    {
        // The text variants map to fixed keys whatever their size. Primary uses the primary
        // family; Danger and every other variant use the secondary family, with the size choosing
        // the entry. For example, Danger at Small gives "button.secondary.small".
        return button.Variant switch
        {
            GalvaRiaButtonVariant.TextPrimary => "button.text.primary",
            GalvaRiaButtonVariant.TextSecondary => "button.text.secondary",
            GalvaRiaButtonVariant.TextTrailingIcon => "button.text.trailingIcon",
            GalvaRiaButtonVariant.TextLeadingIcon => "button.text.leadingIcon",
            GalvaRiaButtonVariant.Primary => ResolveSizedButtonComponentKey(
                button.Size,
                "button.primary",
                "button.primary.small",
                "button.primary.large",
                "button.primary.extra-large"),
            GalvaRiaButtonVariant.Danger => ResolveSizedButtonComponentKey(
                button.Size,
                "button.secondary",
                "button.secondary.small",
                "button.secondary.large",
                "button.secondary.extra-large"),
            _ => ResolveSizedButtonComponentKey(
                button.Size,
                "button.secondary",
                "button.secondary.small",
                "button.secondary.large",
                "button.secondary.extra-large")
        };
    }

    private static string ResolveSizedButtonComponentKey(
        GalvaRiaControlSize size,
        string mediumKey,
        string smallKey,
        string largeKey,
        string extraLargeKey)
    {
        // Any size other than Small, Large or ExtraLarge returns mediumKey.
        return size switch
        {
            GalvaRiaControlSize.Small => smallKey,
            GalvaRiaControlSize.Large => largeKey,
            GalvaRiaControlSize.ExtraLarge => extraLargeKey,
            _ => mediumKey
        };
    }

    private static bool TryRegisterMotionBinding(Visual visual, string bindingKey)
    {
        // GetValue adds an empty set the first time this visual is seen, and returns the existing
        // set after that.
        var state = BoundMotionBindings.GetValue(visual, static _ => new BoundMotionKeys());
        // The lock makes the check and the add one step, so only one caller per visual and kind
        // gets true. Because the set ignores case, "Brush" and "brush" count as the same kind.
        lock (state.Keys)
            return state.Keys.Add(bindingKey);
    }

    /// <summary>为控件添加透明度过渡</summary>
    public static void ApplyOpacityTransition(
        Visual visual,
        string durationKey = "duration.normal",
        string easingKey = "easing.ease-out")
    {
        // Uses the same resolution and the same 150 ms fallback as the brush path.
        var duration = ResolveDuration(durationKey);
        var easing = ResolveEasing(easingKey);

        visual.Transitions ??= new Transitions();

        // 先移除已有的 OpacityTransition
        for (var i = visual.Transitions.Count - 1; i >= 0; i--)
        {
            // Only double transitions on Opacity are removed; double transitions on other
            // properties stay.
            if (visual.Transitions[i] is DoubleTransition dt && dt.Property == Visual.OpacityProperty)
            {
                visual.Transitions.RemoveAt(i);
            }
        }

        visual.Transitions.Add(new DoubleTransition
        {
            Property = Visual.OpacityProperty,
            Duration = duration,
            Easing = easing
        });
    }

    public static void BindOpacityTransition(
        Visual visual,
        string? durationKey = null,
        string? easingKey = null)
    {
        // Blank keys fall back to the defaults of ApplyOpacityTransition.
        var fallbackDurationKey = string.IsNullOrWhiteSpace(durationKey) ? "duration.normal" : durationKey;
        var fallbackEasingKey = string.IsNullOrWhiteSpace(easingKey) ? "easing.ease-out" : easingKey;

        void Apply()
        {
            ApplyOpacityTransition(
                visual,
                ResolveOpacityDurationKey(visual, fallbackDurationKey),
                ResolveOpacityEasingKey(visual, fallbackEasingKey));
        }

        // As with brushes, only the first opacity binding on a visual registers with
        // BindThemeTokens, using the dependency keys computed at that moment.
        if (TryRegisterMotionBinding(visual, "opacity"))
            visual.BindThemeTokens(Apply, GetOpacityMotionDependencyKeys(visual));
        else
            Apply();
    }

    public static Easing ResolveEasing(string easingKey)
    {
        // Only these three keys are recognised. Each gets a new instance, while any other key,
        // such as "easing.ease-in", gets the shared CubicEaseOut.
        return easingKey switch
        {
            "easing.linear" => new LinearEasing(),
            "easing.ease-out" => new CubicEaseOut(),
            "easing.ease-in-out" => new CubicEaseInOut(),
            _ => DefaultEasing
        };
    }

    public static TimeSpan ResolveDuration(string durationKey)
    {
        var duration = ResourceMap.FindResourceAs<TimeSpan>(durationKey);
        // Zero or negative values fall back to 150 ms, so a token of 0 ms still animates for 150
        // ms.
        return duration > TimeSpan.Zero ? duration : TimeSpan.FromMilliseconds(150);
    }

    private sealed class BoundMotionKeys
    {
        /// <summary>
        /// Compares keys ignoring case, so kinds that differ only in letter case share one entry.
        /// </summary>
        public HashSet<string> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
