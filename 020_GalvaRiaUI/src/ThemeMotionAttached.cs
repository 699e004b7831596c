/*
 * Declares attached properties that hold duration and easing keys for brush and opacity
 * transitions. The static constructor registers handlers so that changing either key of a pair
 * calls ThemeTransitions to rebind that kind of transition on the element.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace GalvaRia.UI;

public static class ThemeMotionAttached
{
    /// <summary>
    /// The brush pair is registered for TemplatedControl, while the opacity pair below can be set
    /// on any Visual.
    /// </summary>
    public static readonly AttachedProperty<string?> BrushTransitionDurationKeyProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, string?>(
            "BrushTransitionDurationKey", typeof(ThemeMotionAttached));

    public static readonly AttachedProperty<string?> BrushTransitionEasingKeyProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, string?>(
            "BrushTransitionEasingKey", typeof(ThemeMotionAttached));

    public static readonly AttachedProperty<string?> OpacityTransitionDurationKeyProperty =
        AvaloniaProperty.RegisterAttached<Visual, string?>(
            "OpacityTransitionDurationKey", typeof(ThemeMotionAttached));

    public static readonly AttachedProperty<string?> OpacityTransitionEasingKeyProperty =
        AvaloniaProperty.RegisterAttached<Visual, string?>(
            "OpacityTransitionEasingKey", typeof(ThemeMotionAttached));

    /// <summary>
    /// The handlers are registered when the class is first initialised, which happens before the
    /// property fields are first used. Both keys of a pair go to the same rebind method, so
    /// changing either one rebinds that transition.
    /// </summary>
    static ThemeMotionAttached()
    {
        BrushTransitionDurationKeyProperty.Changed.AddClassHandler<TemplatedControl>((control, _) =>
            ThemeTransitions.BindBrushTransitions(control));
        BrushTransitionEasingKeyProperty.Changed.AddClassHandler<TemplatedControl>((control, _) =>
            ThemeTransitions.BindBrushTransitions(control));
        OpacityTransitionDurationKeyProperty.Changed.AddClassHandler<Visual>((visual, _) =>
            ThemeTransitions.BindOpacityTransition(visual));
        OpacityTransitionEasingKeyProperty.Changed.AddClassHandler<Visual>((visual, _) =>
            ThemeTransitions.BindOpacityTransition(visual));
    }

    public static string? GetBrushTransitionDurationKey(TemplatedControl control) =>
        control.GetValue(BrushTransitionDurationKeyProperty);

    public static void SetBrushTransitionDurationKey(TemplatedControl control, string? value) =>
        control.SetValue(BrushTransitionDurationKeyProperty, value);

    public static string? GetBrushTransitionEasingKey(TemplatedControl control) =>
        control.GetValue(BrushTransitionEasingKeyProperty);

    public static void SetBrushTransitionEasingKey(TemplatedControl control, string? value) =>
        control.SetValue(BrushTransitionEasingKeyProperty, value);

    public static string? GetOpacityTransitionDurationKey(Visual visual) =>
        visual.GetValue(OpacityTransitionDurationKeyProperty);

    public static void SetOpacityTransitionDurationKey(Visual visual, string? value) =>
        visual.SetValue(OpacityTransitionDurationKeyProperty, value);

    public static string? GetOpacityTransitionEasingKey(Visual visual) =>
        visual.GetValue(OpacityTransitionEasingKeyProperty);

    public static void SetOpacityTransitionEasingKey(Visual visual, string? value) =>
        visual.SetValue(OpacityTransitionEasingKeyProperty, value);
}
