using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Per-state background attached properties alongside Avalonia's
/// <see cref="TemplatedControl.BackgroundProperty"/> (resting state) for
/// hover, pressed, selected and selected-+-hover. Driving these via
/// <c>DynamicResource</c> bindings means runtime theme switches update every
/// item without per-control code.
/// </summary>
public static class FxItemState
{
    /// <summary>
    /// Registered for any Control, not only templated ones, so templates and styles can read the
    /// hover brush from whatever element hosts it.
    /// </summary>
    public static readonly AttachedProperty<IBrush?> HoverBackgroundProperty =
        AvaloniaProperty.RegisterAttached<Control, IBrush?>(
            "HoverBackground", typeof(FxItemState));

    public static readonly AttachedProperty<IBrush?> PressedBackgroundProperty =
        AvaloniaProperty.RegisterAttached<Control, IBrush?>(
            "PressedBackground", typeof(FxItemState));

    public static readonly AttachedProperty<IBrush?> SelectedBackgroundProperty =
        AvaloniaProperty.RegisterAttached<Control, IBrush?>(
            "SelectedBackground", typeof(FxItemState));

    /// <summary>
    /// Separate from the selected brush, so a selected item that is also hovered can show its own
    /// colour instead of one of the two.
    /// </summary>
    public static readonly AttachedProperty<IBrush?> SelectedHoverBackgroundProperty =
        AvaloniaProperty.RegisterAttached<Control, IBrush?>(
            "SelectedHoverBackground", typeof(FxItemState));

    public static IBrush? GetHoverBackground(Control control) =>
        control.GetValue(HoverBackgroundProperty);
    public static void SetHoverBackground(Control control, IBrush? value) =>
        control.SetValue(HoverBackgroundProperty, value);

    public static IBrush? GetPressedBackground(Control control) =>
        control.GetValue(PressedBackgroundProperty);
    public static void SetPressedBackground(Control control, IBrush? value) =>
        control.SetValue(PressedBackgroundProperty, value);

    public static IBrush? GetSelectedBackground(Control control) =>
        control.GetValue(SelectedBackgroundProperty);
    public static void SetSelectedBackground(Control control, IBrush? value) =>
        control.SetValue(SelectedBackgroundProperty, value);

    public static IBrush? GetSelectedHoverBackground(Control control) =>
        control.GetValue(SelectedHoverBackgroundProperty);
    public static void SetSelectedHoverBackground(Control control, IBrush? value) =>
        control.SetValue(SelectedHoverBackgroundProperty, value);

    /// <summary>
    /// Bind all 5 state backgrounds on <paramref name="control"/> via
    /// DynamicResource. <c>Background</c> uses
    /// <c>TemplatedControl.BackgroundProperty</c>; hover/pressed/selected/
    /// selectedHover use the attached properties. Config keys win over the
    /// supplied fallback keys.
    /// </summary>
    internal static void BindBackgrounds(Control control, FxItemConfig config,
        string backgroundKey, string hoverBackgroundKey, string pressedBackgroundKey,
        string selectedBackgroundKey, string selectedHoverBackgroundKey)
    {
        // Each state goes through DynamicResourceExtension rather than a fixed brush, so a theme
        // switch updates the brush without the item being rebuilt. The config key is used first,
        // then the caller's fallback key, e.g. BackgroundKey "Brush.A" beats the passed
        // backgroundKey.
        control.Bind(TemplatedControl.BackgroundProperty,
            new DynamicResourceExtension(config.BackgroundKey ?? backgroundKey));
        // The four attached state brushes follow the same config-first order; a null config key
        // means the fallback key argument is the one bound.
        control.Bind(HoverBackgroundProperty,
            new DynamicResourceExtension(config.HoverBackgroundKey ?? hoverBackgroundKey));
        control.Bind(PressedBackgroundProperty,
            new DynamicResourceExtension(config.PressedBackgroundKey ?? pressedBackgroundKey));
        control.Bind(SelectedBackgroundProperty,
            new DynamicResourceExtension(config.SelectedBackgroundKey ?? selectedBackgroundKey));
        control.Bind(SelectedHoverBackgroundProperty,
            new DynamicResourceExtension(config.SelectedHoverBackgroundKey ?? selectedHoverBackgroundKey));
    }

    /// <summary>
    /// Clear all five state backgrounds (Background + 4 attached) back to unset,
    /// so a re-apply with a different variant doesn't leave stale bindings.
    /// </summary>
    internal static void ClearBackgrounds(Control control)
    {
        // Clears all five properties, including the resting Background, so a later BindBackgrounds
        // for another variant starts from unset values. Keep this list in step with the properties
        // BindBackgrounds binds, or one state keeps its old binding.
        control.ClearValue(TemplatedControl.BackgroundProperty);
        control.ClearValue(HoverBackgroundProperty);
        control.ClearValue(PressedBackgroundProperty);
        control.ClearValue(SelectedBackgroundProperty);
        control.ClearValue(SelectedHoverBackgroundProperty);
    }
}
