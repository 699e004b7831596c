/*
 * Applies theme tokens to Avalonia controls by component key. Each key expands to a cached chain
 * of itself, its fallback keys and its aliases, and brushes, metrics and font families are looked
 * up along that chain, first in the control's resources and then in ResourceMap. Bind marks a
 * control with the fx-control class and a component class, adds a token binding that re-runs Apply
 * when the watched resources change, and attaches pointer handlers; the static constructor adds
 * property-change handlers so enabled, checked, hover and focus changes also re-run Apply. Apply
 * writes through ApplyComponentDefault, which records in a weak table what it last wrote per
 * control and steps aside when a local or animation value differs from that record. Preserve flags
 * and StyleOwnsVisual let callers exclude single properties or the whole control, and turning
 * StyleOwnsVisual on undoes values that still match what was written.
 */
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Collections;
using Avalonia.Diagnostics;
using Avalonia.Layout;
using Avalonia.Threading;

namespace GalvaRia.UI;

public static class FxComponentThemeBinder
{
    /// <summary>
    /// Same-named properties on each owner type Apply may write to; the preserve setters mark every
    /// entry, so one flag covers the property whichever owner Apply uses for that control.
    /// </summary>
    private static readonly AvaloniaProperty[] ForegroundProperties =
    [
        TextElement.ForegroundProperty,
        TemplatedControl.ForegroundProperty,
        TextBlock.ForegroundProperty
    ];

    private static readonly AvaloniaProperty[] FontSizeProperties =
    [
        TextElement.FontSizeProperty,
        TemplatedControl.FontSizeProperty,
        TextBlock.FontSizeProperty
    ];

    private static readonly AvaloniaProperty[] FontFamilyProperties =
    [
        TextElement.FontFamilyProperty,
        TemplatedControl.FontFamilyProperty,
        TextBlock.FontFamilyProperty
    ];

    /// <summary>
    /// The background and border-brush lists are used only by SetPreserveBackgroundBinding and
    /// SetPreserveBorderBrushBinding; unlike the text lists, they have no attached flag that Apply
    /// reads.
    /// </summary>
    private static readonly AvaloniaProperty[] BackgroundProperties =
    [
        TemplatedControl.BackgroundProperty,
        Panel.BackgroundProperty,
        Border.BackgroundProperty,
        TextBlock.BackgroundProperty
    ];

    private static readonly AvaloniaProperty[] BorderBrushProperties =
    [
        TemplatedControl.BorderBrushProperty,
        Border.BorderBrushProperty
    ];

    /// <summary>
    /// Per-control set of component keys already passed to BindThemeTokens, so each key is bound at
    /// most once per control; the weak table lets the entry go once the control is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, BoundComponentKeySet> BoundComponentKeys = new();
    /// <summary>
    /// Per-control record of the values Apply wrote and the properties marked as preserved;
    /// ApplyComponentDefault reads it to tell its own writes from values set by someone else.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, AppliedComponentDefaults> AppliedDefaults = new();
    /// <summary>
    /// Used as a set: a control's presence means its pointer handlers are attached, and the stored
    /// value is always null.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object?> InteractionHandlersAttached = new();
    /// <summary>
    /// Case-insensitive cache of each key's lookup chain (key, fallbacks, aliases); entries are
    /// never removed, so after the first lookup a chain is reused for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> ComponentKeysCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive cache of the resource keys that a component key's token binding watches,
    /// filled by BuildDependencyKeys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> DependencyKeysCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Defaults to the empty string; GetEffectiveComponentKey treats empty or whitespace as
    /// avalonia.content.
    /// </summary>
    public static readonly AttachedProperty<string> ComponentKeyProperty =
        AvaloniaProperty.RegisterAttached<Control, Control, string>(
            "ComponentKey",
            string.Empty);

    /// <summary>
    /// When true, Apply passes preserveExplicit for every foreground write, and the setter also
    /// marks those properties as preserved in the control's defaults record.
    /// </summary>
    public static readonly AttachedProperty<bool> PreserveForegroundBindingProperty =
        AvaloniaProperty.RegisterAttached<Control, Control, bool>(
            "PreserveForegroundBinding");

    public static readonly AttachedProperty<bool> PreserveFontSizeBindingProperty =
        AvaloniaProperty.RegisterAttached<Control, Control, bool>(
            "PreserveFontSizeBinding");

    public static readonly AttachedProperty<bool> PreserveFontFamilyBindingProperty =
        AvaloniaProperty.RegisterAttached<Control, Control, bool>(
            "PreserveFontFamilyBinding");

    /// <summary>
    /// When true, Apply returns without touching the control, and SetStyleOwnsVisual also strips
    /// what was already applied.
    /// </summary>
    public static readonly AttachedProperty<bool> StyleOwnsVisualProperty =
        AvaloniaProperty.RegisterAttached<Control, Control, bool>(
            "StyleOwnsVisual");

    static FxComponentThemeBinder()
    {
        // Runs for any control whose key value actually changes, with or without the fx-control
        // class; an empty new key skips binding but still applies, with Apply then falling back to
        // avalonia.content.
        ComponentKeyProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            var componentKey = e.NewValue as string ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(componentKey))
            {
                EnsureTokenBinding(control, componentKey);
            }

            Apply(control, GetEffectiveComponentKey(control));
        });

        // The state handlers re-apply only for controls that Bind marked with fx-control, so
        // unbound controls are left alone.
        InputElement.IsEnabledProperty.Changed.AddClassHandler<Control>((control, _) =>
        {
            if (control.Classes.Contains("fx-control"))
            {
                Apply(control, GetEffectiveComponentKey(control));
            }
        });

        // Checked state matters because Apply gives checked FxToggleButton variants the
        // activeForeground brush.
        ToggleButton.IsCheckedProperty.Changed.AddClassHandler<ToggleButton>((control, _) =>
        {
            if (control.Classes.Contains("fx-control"))
            {
                Apply(control, GetEffectiveComponentKey(control));
            }
        });

        // Hover feeds the hover brushes that Apply resolves.
        InputElement.IsPointerOverProperty.Changed.AddClassHandler<Control>((control, _) =>
        {
            if (control.Classes.Contains("fx-control"))
            {
                Apply(control, GetEffectiveComponentKey(control));
            }
        });

        // Focus decides whether Apply looks up the focusBorder brush.
        InputElement.IsFocusedProperty.Changed.AddClassHandler<Control>((control, _) =>
        {
            if (control.Classes.Contains("fx-control"))
            {
                Apply(control, GetEffectiveComponentKey(control));
            }
        });
    }

    public static string GetComponentKey(Control control) => control.GetValue(ComponentKeyProperty);

    /// <summary>
    /// Writing the property first fires the Changed handler, which binds and applies when the value
    /// differs. The fx-control branch then refreshes the component class and ensures a binding even
    /// when the value was equal and no change fired. A null key clears the fx-avalonia- classes and
    /// binds nothing.
    /// </summary>
    public static void SetComponentKey(Control control, string? componentKey)
    {
        control.SetValue(ComponentKeyProperty, componentKey);

        if (control.Classes.Contains("fx-control"))
        {
            SetComponentClass(control, componentKey);
            EnsureTokenBinding(control, componentKey);
        }
    }

    /// <summary>
    /// Re-applies the control's current effective key on demand; throws on a null control.
    /// </summary>
    public static void Refresh(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);

        var componentKey = GetEffectiveComponentKey(control);

        if (!string.IsNullOrWhiteSpace(componentKey))
        {
            Apply(control, componentKey);
        }
    }

    public static bool GetStyleOwnsVisual(Control control) => control.GetValue(StyleOwnsVisualProperty);

    /// <summary>
    /// Turning it on undoes the current defaults and removes the fx-control and fx-avalonia-
    /// classes. Turning it off only clears the flag, so nothing is re-applied until something calls
    /// Apply again, such as Refresh, a key change or the token binding.
    /// </summary>
    public static void SetStyleOwnsVisual(Control control, bool value)
    {
        control.SetValue(StyleOwnsVisualProperty, value);

        if (value)
        {
            ReleaseComponentDefaults(control);
        }
    }

    public static bool GetPreserveForegroundBinding(Control control) => control.GetValue(PreserveForegroundBindingProperty);

    /// <summary>
    /// Apply reads the attached flag as preserveExplicit, while the per-property marks also block
    /// writes made through the public ApplyComponentDefault; passing false lifts both.
    /// </summary>
    public static void SetPreserveForegroundBinding(Control control, bool value)
    {
        control.SetValue(PreserveForegroundBindingProperty, value);
        SetPreserveComponentProperties(control, ForegroundProperties, value);
    }

    public static bool GetPreserveFontSizeBinding(Control control) => control.GetValue(PreserveFontSizeBindingProperty);

    public static void SetPreserveFontSizeBinding(Control control, bool value)
    {
        control.SetValue(PreserveFontSizeBindingProperty, value);
        SetPreserveComponentProperties(control, FontSizeProperties, value);
    }

    public static bool GetPreserveFontFamilyBinding(Control control) => control.GetValue(PreserveFontFamilyBindingProperty);

    public static void SetPreserveFontFamilyBinding(Control control, bool value)
    {
        control.SetValue(PreserveFontFamilyBindingProperty, value);
        SetPreserveComponentProperties(control, FontFamilyProperties, value);
    }

    /// <summary>
    /// Marks one property so that later ApplyComponentDefault calls for this control and property
    /// do nothing.
    /// </summary>
    public static void PreserveComponentProperty(this Control control, AvaloniaProperty property)
        => SetPreserveComponentProperty(control, property, true);

    /// <summary>
    /// Public entry to the same guarded write that Apply uses, so caller-supplied defaults share
    /// the control's record and yield to local or animation values set elsewhere.
    /// </summary>
    public static void ApplyComponentDefault<T>(Control target, AvaloniaProperty<T> property, T value, bool preserveExplicit = false)
    {
        var defaults = AppliedDefaults.GetValue(target, _ => new AppliedComponentDefaults());
        ApplyComponentDefault(defaults, target, property, value, preserveExplicit);
    }

    public static void SetPreserveBackgroundBinding(Control control, bool value) => SetPreserveComponentProperties(control, BackgroundProperties, value);

    public static void SetPreserveBorderBrushBinding(Control control, bool value) => SetPreserveComponentProperties(control, BorderBrushProperties, value);

    /// <summary>
    /// Order matters: fx-control is set first so the SetComponentKey call below takes its
    /// class-and-binding branch. An existing non-blank ComponentKey is kept and Apply goes on using
    /// it, while the class and the token binding below use the passed key.
    /// </summary>
    public static void Bind(Control control, string componentKey)
    {
        control.Classes.Set("fx-control", true);
        SetComponentClass(control, componentKey);

        if (string.IsNullOrWhiteSpace(GetComponentKey(control)))
        {
            SetComponentKey(control, componentKey);
        }
        EnsureTokenBinding(control, componentKey);
        // Pointer handlers are attached once per control however often Bind runs.
        EnsurePressHandlers(control);
    }

    private static void EnsurePressHandlers(Control control)
    {
        // Guard against stacking duplicate handlers on repeated calls.
        if (InteractionHandlersAttached.TryGetValue(control, out _))
        {
            return;
        }

        InteractionHandlersAttached.Add(control, null);
        // With Direct and Bubble, the handler also fires for presses bubbling up from child
        // elements, and the sender is still the bound control.
        control.AddHandler(InputElement.PointerPressedEvent, OnFxControlPointerPressed, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        control.AddHandler(InputElement.PointerReleasedEvent, OnFxControlPointerReleased, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        control.AddHandler(InputElement.PointerCaptureLostEvent, OnFxControlPointerCaptureLost, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    /// <summary>
    /// A press re-applies at once; release and capture loss post their re-apply instead.
    /// </summary>
    private static void OnFxControlPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            Apply(control, GetEffectiveComponentKey(control));
        }
    }

    private static void OnFxControlPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // Posted at Input priority, so Apply runs after the current release dispatch has finished
        // and reads the control's state as it stands then.
        Dispatcher.UIThread.Post(() => Apply(control, GetEffectiveComponentKey(control)), DispatcherPriority.Input);
    }

    private static void OnFxControlPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // Capture loss can end a press with no release event, so it gets the same deferred
        // re-apply.
        Dispatcher.UIThread.Post(() => Apply(control, GetEffectiveComponentKey(control)), DispatcherPriority.Input);
    }

    /// <summary>
    /// Example: key avalonia.input becomes class fx-avalonia-input. Only classes starting with
    /// fx-avalonia- are removed beforehand, so switching between avalonia.* keys leaves just one
    /// such class.
    /// </summary>
    private static void SetComponentClass(Control control, string? componentKey)
    {
        foreach (var cssClass in control.Classes.Where(item =>
                     item.StartsWith("fx-avalonia-", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            control.Classes.Remove(cssClass);
        }

        if (!string.IsNullOrWhiteSpace(componentKey))
        {
            control.Classes.Set($"fx-{componentKey.Replace('.', '-')}", true);
        }
    }

    /// <summary>
    /// Keys are tracked ignoring case, so binding avalonia.Input after avalonia.input adds nothing.
    /// The callback recomputes the effective key when it fires, so it re-applies the control's
    /// current key, which need not be the key bound here.
    /// </summary>
    private static void EnsureTokenBinding(Control control, string? componentKey)
    {
        if (string.IsNullOrWhiteSpace(componentKey))
        {
            return;
        }

        var bindings = BoundComponentKeys.GetValue(control, _ => new BoundComponentKeySet());

        if (!bindings.Keys.Add(componentKey))
        {
            return;
        }

        control.BindThemeTokens(
            () => Apply(control, GetEffectiveComponentKey(control)),
            GetDependencyKeys(componentKey));
    }

    /// <summary>
    /// Blank or unset keys fall back to avalonia.content, so Apply always receives a non-empty key.
    /// </summary>
    private static string GetEffectiveComponentKey(Control control)
    {
        var explicitComponentKey = GetComponentKey(control);

        return string.IsNullOrWhiteSpace(explicitComponentKey)
            ? "avalonia.content"
            : explicitComponentKey;
    }

    /// <summary>
    /// Reads every token for the key, picks state-dependent brushes, then writes them per control
    /// type through ApplyComponentDefault. Later writes to the same property in one call win; for
    /// example, a checked FxToggleButton's active foreground or a Slider's accent replaces the
    /// TemplatedControl foreground written earlier.
    /// </summary>
    private static void Apply(Control control, string componentKey)
    {
        // Checked first, so a style-owned control is never written, not even by a token-binding or
        // pointer callback.
        if (GetStyleOwnsVisual(control))
        {
            return;
        }

        var isLayoutComponent = IsLayoutComponentKey(componentKey);
        // Each base brush falls back to the named application resource and then to a literal brush
        // when no key in the chain supplies the token.
        var background = FindBrush(control, componentKey, "background", "SurfaceBrush", Brushes.Transparent);
        var foreground = FindBrush(control, componentKey, "foreground", "TextPrimaryBrush", Brushes.White);
        var border = FindBrush(control, componentKey, "border", "BorderBrush", Brushes.Transparent);
        // The accent comes from activeBackground; with no token and no PrimaryBrush resource, it
        // reuses the resolved base foreground.
        var accent = FindBrush(control, componentKey, "activeBackground", "PrimaryBrush", foreground);
        var disabledForeground = FindBrush(control, componentKey, "disabledForeground", "Brush.TextDisable", Brushes.Gray);
        // Placeholder text falls back to the resolved disabled foreground, not straight to gray.
        var placeholderForeground = FindBrush(control, componentKey, "placeholderForeground", "Brush.TextDisable", disabledForeground);
        var isDiagnosticVariant = control is FxTag;
        // State-managed controls (the listed types, FxTag included, and the two context-menu keys)
        // keep their own background and border and get no hover or pressed brushes.
        var hasStateManagedSurface = UsesStateManagedSurface(control, componentKey) || isDiagnosticVariant;
        // Items controls, FxOverflowTabBar and layout keys still receive base brushes but never
        // hover or pressed ones.
        var suppressesStateVisuals = control is ItemsControl or FxOverflowTabBar || isLayoutComponent;
        var isHovered = control.IsEnabled && control.IsPointerOver && !hasStateManagedSurface && !suppressesStateVisuals;
        // Pressed is read from a :pressed entry in the control's class list.
        var isPressed = control.IsEnabled && control.Classes.Contains(":pressed") && !hasStateManagedSurface && !suppressesStateVisuals;
        // Focus is not gated by the state flags; whether its border is written still depends on
        // the per-type checks below.
        var isFocused = control.IsFocused;
        // Hover and pressed brushes are looked up only in the matching state and only when a token
        // defines them; null here means no override. Hover background uses a stricter check.
        var hoverBackground = isHovered ? FindHoverBackgroundIfConfigured(control, componentKey) : null;
        var hoverForeground = isHovered ? FindBrushIfDefined(control, componentKey, "hoverForeground") : null;
        var hoverBorder = isHovered ? FindBrushIfDefined(control, componentKey, "hoverBorder") : null;
        var pressedBackground = isPressed ? FindBrushIfDefined(control, componentKey, "pressedBackground") : null;
        var pressedForeground = isPressed ? FindBrushIfDefined(control, componentKey, "pressedForeground") : null;
        var pressedBorder = isPressed ? FindBrushIfDefined(control, componentKey, "pressedBorder") : null;
        var disabledBackground = !control.IsEnabled ? FindBrushIfDefined(control, componentKey, "disabledBackground") : null;
        var focusBorder = isFocused ? FindBrushIfDefined(control, componentKey, "focusBorder") : null;
        var preserveForegroundBinding = isDiagnosticVariant || GetPreserveForegroundBinding(control);
        var preserveFontSizeBinding = GetPreserveFontSizeBinding(control);
        var preserveFontFamilyBinding = GetPreserveFontFamilyBinding(control);
        var defaults = AppliedDefaults.GetValue(control, _ => new AppliedComponentDefaults());
        // Precedence is disabled, then pressed, then hover, then base. Example: a hovered but
        // disabled control has isHovered false, so it shows disabledBackground if that token
        // exists and the base background otherwise.
        var resolvedBackground = disabledBackground ?? pressedBackground ?? hoverBackground ?? background;
        // A disabled control always gets disabledForeground, which itself falls back to
        // Brush.TextDisable and then gray.
        var resolvedForeground = control.IsEnabled
            ? pressedForeground ?? hoverForeground ?? foreground
            : disabledForeground;
        // Focus outranks pressed and hover for the border, and the focus check does not require
        // the control to be enabled.
        var resolvedBorder = focusBorder ?? pressedBorder ?? hoverBorder ?? border;
        // Used for range and progress controls and tick bars; it also switches to
        // disabledForeground when the control is disabled.
        var resolvedAccentForeground = control.IsEnabled ? accent : disabledForeground;
        // A metric is null when no token on the key or its aliases names it, and each guarded
        // write below then leaves the property alone.
        var fontSize = FindMetric(control, componentKey, "FontSize");
        var lineHeight = FindMetric(control, componentKey, "LineHeight");
        var fontFamily = FindFontFamily(control, componentKey, "FontFamily");
        var fontWeight = FindMetric(control, componentKey, "FontWeight");
        var paddingX = FindMetric(control, componentKey, "Padding.X");
        var paddingY = FindMetric(control, componentKey, "Padding.Y");
        // Radius.Medium wins; Radius.Small is used only when Medium is missing.
        var radius = FindMetric(control, componentKey, "Radius.Medium") ?? FindMetric(control, componentKey, "Radius.Small");

        // The TextElement properties are written on every control, so text inherited by children
        // follows the theme even inside non-text containers.
        ApplyComponentDefault(
            defaults,
            control,
            TextElement.ForegroundProperty,
            resolvedForeground,
            preserveForegroundBinding);

        if (fontFamily is not null)
        {
            ApplyComponentDefault(
                defaults,
                control,
                TextElement.FontFamilyProperty,
                fontFamily,
                preserveFontFamilyBinding);
        }

        if (fontSize.HasValue)
        {
            ApplyComponentDefault(
                defaults,
                control,
                TextElement.FontSizeProperty,
                fontSize.Value,
                preserveFontSizeBinding);
        }

        if (fontWeight.HasValue)
        {
            // Font weight has no preserve flag, so it is written unless the property was marked
            // through PreserveComponentProperty or holds a local or animation value.
            ApplyComponentDefault(
                defaults,
                control,
                TextElement.FontWeightProperty,
                ToFontWeight(fontWeight.Value));
        }

        if (control is TemplatedControl templatedControl)
        {
            ApplyComponentDefault(
                defaults,
                templatedControl,
                TemplatedControl.ForegroundProperty,
                resolvedForeground,
                preserveForegroundBinding);
            if (!hasStateManagedSurface)
            {
                ApplyComponentDefault(defaults, templatedControl, TemplatedControl.BackgroundProperty, resolvedBackground);
                ApplyComponentDefault(defaults, templatedControl, TemplatedControl.BorderBrushProperty, resolvedBorder);
            }

            // A checked FxToggleButton whose Variant is numerically 5 or below, or is Icon, gets
            // activeForeground (falling back to Brush.White1, then white), which replaces the
            // foreground written just above.
            if (templatedControl is FxToggleButton toggleButton && toggleButton.IsChecked == true &&
                ((int)toggleButton.Variant <= 5 || toggleButton.Variant == FxToggleButtonVariant.Icon))
            {
                var activeForeground = FindBrush(control, componentKey, "activeForeground", "Brush.White1", Brushes.White);
                ApplyComponentDefault(defaults, templatedControl, TemplatedControl.ForegroundProperty, activeForeground, preserveForegroundBinding);
            }

            if (fontSize.HasValue)
            {
                ApplyComponentDefault(
                    defaults,
                    templatedControl,
                    TemplatedControl.FontSizeProperty,
                    fontSize.Value,
                    preserveFontSizeBinding);
            }

            if (fontFamily is not null)
            {
                ApplyComponentDefault(
                    defaults,
                    templatedControl,
                    TemplatedControl.FontFamilyProperty,
                    fontFamily,
                    preserveFontFamilyBinding);
            }

            if (fontWeight.HasValue)
            {
                ApplyComponentDefault(defaults, templatedControl, TemplatedControl.FontWeightProperty, ToFontWeight(fontWeight.Value));
            }

            // Padding uses the two-value Thickness, so X sets left and right and Y sets top and
            // bottom; a missing axis keeps the current left or top. Example: X = 12, no Y, current
            // padding 4,2,6,3 gives 12,2,12,2.
            if (!isLayoutComponent)
            {
                if (paddingX.HasValue || paddingY.HasValue)
                {
                    ApplyComponentDefault(defaults, templatedControl, TemplatedControl.PaddingProperty, new Thickness(
                        paddingX ?? templatedControl.Padding.Left,
                        paddingY ?? templatedControl.Padding.Top));
                }
            }

            // Layout keys get neither padding nor corner radius.
            if (!isLayoutComponent && radius.HasValue)
            {
                ApplyComponentDefault(defaults, templatedControl, TemplatedControl.CornerRadiusProperty, new CornerRadius(radius.Value));
            }
        }

        // Written after the TemplatedControl foreground, so these controls end up with the accent
        // brush, or with disabledForeground when disabled.
        if (control is Slider or ProgressBar or Spinner or ScrollBar or PipsPager)
        {
            ApplyComponentDefault(
                defaults,
                control,
                TemplatedControl.ForegroundProperty,
                resolvedAccentForeground,
                preserveForegroundBinding);
        }

        // A Panel gets the state-resolved background unless its surface is state-managed; layout
        // keys do not block this.
        if (control is Panel panel && !hasStateManagedSurface)
        {
            ApplyComponentDefault(defaults, panel, Panel.BackgroundProperty, resolvedBackground);
        }

        // Border is also a Decorator, so a Border with a non-layout key receives this padding here
        // and may receive the same value again below.
        if (control is Decorator decorator && !isLayoutComponent)
        {
            if (paddingX.HasValue || paddingY.HasValue)
            {
                ApplyComponentDefault(defaults, decorator, Decorator.PaddingProperty, new Thickness(
                    paddingX ?? decorator.Padding.Left,
                    paddingY ?? decorator.Padding.Top));
            }
        }

        // The border brush follows the resolved state even for layout keys; background, padding
        // and radius need a key that is neither layout nor state-managed.
        if (control is Border borderControl)
        {
            if (!hasStateManagedSurface)
            {
                ApplyComponentDefault(defaults, borderControl, Border.BorderBrushProperty, resolvedBorder);
            }

            if (!isLayoutComponent && !hasStateManagedSurface)
            {
                ApplyComponentDefault(defaults, borderControl, Border.BackgroundProperty, resolvedBackground);

                if (paddingX.HasValue || paddingY.HasValue)
                {
                    ApplyComponentDefault(defaults, borderControl, Decorator.PaddingProperty, new Thickness(
                        paddingX ?? borderControl.Padding.Left,
                        paddingY ?? borderControl.Padding.Top));
                }

                if (radius.HasValue)
                {
                    ApplyComponentDefault(defaults, borderControl, Border.CornerRadiusProperty, new CornerRadius(radius.Value));
                }
            }
        }

        // A TextBlock gets padding even for layout keys, unlike templated controls and decorators.
        if (control is TextBlock textBlock)
        {
            ApplyComponentDefault(
                defaults,
                textBlock,
                TextBlock.ForegroundProperty,
                resolvedForeground,
                preserveForegroundBinding);
            if (fontSize.HasValue)
            {
                ApplyComponentDefault(
                    defaults,
                    textBlock,
                    TextBlock.FontSizeProperty,
                    fontSize.Value,
                    preserveFontSizeBinding);
            }

            if (fontFamily is not null)
            {
                ApplyComponentDefault(
                    defaults,
                    textBlock,
                    TextBlock.FontFamilyProperty,
                    fontFamily,
                    preserveFontFamilyBinding);
            }

            if (lineHeight.HasValue)
            {
                ApplyComponentDefault(defaults, textBlock, TextBlock.LineHeightProperty, lineHeight.Value);
            }

            if (fontWeight.HasValue)
            {
                ApplyComponentDefault(defaults, textBlock, TextBlock.FontWeightProperty, ToFontWeight(fontWeight.Value));
            }

            if (paddingX.HasValue || paddingY.HasValue)
            {
                ApplyComponentDefault(defaults, textBlock, TextBlock.PaddingProperty, new Thickness(
                    paddingX ?? textBlock.Padding.Left,
                    paddingY ?? textBlock.Padding.Top));
            }
        }

        // Icons receive resource key names rather than brushes: the first key in the chain that
        // has the token, or else the named fallback. When the icon is disabled, fill and hover
        // both resolve from disabledForeground, so hovering shows no change.
        if (control is GalvaRiaIcon icon)
        {
            var iconToneKey = control.IsEnabled ? "iconForeground" : "disabledForeground";
            var iconHoverToneKey = control.IsEnabled ? "hoverForeground" : "disabledForeground";
            ApplyComponentDefault(defaults, icon, GalvaRiaIcon.FillColorKeyProperty, ResolveBrushResourceKey(componentKey, iconToneKey, "Brush.IconSecondary"));
            ApplyComponentDefault(defaults, icon, GalvaRiaIcon.HoverColorKeyProperty, ResolveBrushResourceKey(componentKey, iconHoverToneKey, "Brush.IconActive"));
            // IconSize sets width and height to the same value, so the icon is square.
            if (FindMetric(control, componentKey, "IconSize") is { } iconSize)
            {
                ApplyComponentDefault(defaults, icon, Layoutable.WidthProperty, iconSize);
                ApplyComponentDefault(defaults, icon, Layoutable.HeightProperty, iconSize);
            }
        }

        if (control is TextBox textBox)
        {
            // The caret follows the state-resolved foreground, so it turns to disabledForeground
            // when the box is disabled.
            ApplyComponentDefault(defaults, textBox, TextBox.CaretBrushProperty, resolvedForeground);
            if (lineHeight.HasValue)
            {
                ApplyComponentDefault(defaults, textBox, TextBox.LineHeightProperty, lineHeight.Value);
            }

            ApplyComponentDefault(defaults, textBox, TextBox.PlaceholderForegroundProperty, placeholderForeground);
        }

        if (control is AutoCompleteBox autoCompleteBox)
        {
            // AutoCompleteBox and CalendarDatePicker take disabledForeground for their placeholder
            // rather than the placeholderForeground used for TextBox.
            ApplyComponentDefault(defaults, autoCompleteBox, AutoCompleteBox.PlaceholderForegroundProperty, disabledForeground);
        }

        if (control is CalendarDatePicker calendarDatePicker)
        {
            ApplyComponentDefault(defaults, calendarDatePicker, CalendarDatePicker.PlaceholderForegroundProperty, disabledForeground);
        }

        if (control is TickBar tickBar)
        {
            ApplyComponentDefault(defaults, tickBar, TickBar.FillProperty, resolvedAccentForeground);
        }

        // The Gap token maps to StackPanel spacing, except for layout keys.
        if (control is StackPanel stackPanel && !isLayoutComponent)
        {
            if (FindMetric(control, componentKey, "Gap") is { } gap)
            {
                ApplyComponentDefault(defaults, stackPanel, StackPanel.SpacingProperty, gap);
            }
        }
    }

    /// <summary>
    /// Matches avalonia.layout and dotted sub-keys such as avalonia.layout.grid, ignoring case;
    /// avalonia.layoutGrid does not match.
    /// </summary>
    private static bool IsLayoutComponentKey(string componentKey)
        => string.Equals(componentKey, "avalonia.layout", StringComparison.OrdinalIgnoreCase)
           || componentKey.StartsWith("avalonia.layout.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for the listed control types and for two context-menu keys compared ignoring case;
    /// Apply then leaves their background and border alone and skips the hover and pressed lookups.
    /// </summary>
    private static bool UsesStateManagedSurface(Control control, string componentKey)
        => control is FxButton
               or FxToggleButton
               or TabItem
               or TreeViewItem
               or FxTextBox
               or FxComboBox
               or FxCheckBox
               or FxRadioButton
               or FxSwitch
               or FxTag
               or FxCard
               or HyperlinkButton
               or TextBox
               or Button
               or ComboBox
               or ScrollBar
               or FxMenuItem
               or MenuItem
               or ContextMenu
               or FxContextMenuSurface
               or FxContextMenuItem
           || string.Equals(componentKey, "avalonia.popup.contextMenu.transparent", StringComparison.OrdinalIgnoreCase)
           || string.Equals(componentKey, "avalonia.popup.contextMenu.transparent.submenu", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rounds to the nearest whole weight and clamps it to 1..1000. Example: 599.6 becomes 600, 0
    /// becomes 1 and 1200 becomes 1000.
    /// </summary>
    private static FontWeight ToFontWeight(double value)
        => (FontWeight)Math.Clamp((int)Math.Round(value), 1, 1000);

    private static void SetPreserveComponentProperties(Control control, IEnumerable<AvaloniaProperty> properties, bool value)
    {
        foreach (var property in properties)
        {
            SetPreserveComponentProperty(control, property, value);
        }
    }

    /// <summary>
    /// Marks or unmarks a control-and-property pair in the same record Apply uses, so a mark
    /// outlasts later Apply calls until it is set to false.
    /// </summary>
    private static void SetPreserveComponentProperty(Control control, AvaloniaProperty property, bool value)
    {
        var defaults = AppliedDefaults.GetValue(control, _ => new AppliedComponentDefaults());
        var key = new AppliedPropertyKey(control, property);

        if (value)
        {
            defaults.PreservedProperties.Add(key);
        }
        else
        {
            defaults.PreservedProperties.Remove(key);
        }
    }

    /// <summary>
    /// Only values still equal to what was last written are cleared, so anything changed afterwards
    /// by someone else stays. The record and its preserve marks are emptied either way, and
    /// removing fx-control stops the state handlers from re-applying.
    /// </summary>
    private static void ReleaseComponentDefaults(Control control)
    {
        var defaults = AppliedDefaults.GetValue(control, _ => new AppliedComponentDefaults());

        foreach (var item in defaults.Values.ToArray())
        {
            // Skips entries whose target is not this control.
            if (!ReferenceEquals(item.Key.Target, control))
            {
                continue;
            }

            if (AreEquivalent(control.GetValue(item.Key.Property), item.Value))
            {
                control.ClearValue(item.Key.Property);
            }

            defaults.Values.Remove(item.Key);
            defaults.PreservedProperties.Remove(item.Key);
        }

        control.Classes.Set("fx-control", false);

        foreach (var cssClass in control.Classes.Where(item => item.StartsWith("fx-avalonia-", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            control.Classes.Remove(cssClass);
        }
    }

    /// <summary>
    /// A preserve flag or mark always wins. With a prior write on record, a current value that
    /// differs from it and sits at local or animation priority belongs to someone else and is kept;
    /// otherwise the property is refreshed. Example: the theme changes red to blue, the current
    /// value is still red, so blue is written; a locally set green is kept. With no record, any
    /// existing local or animation value is kept. SetCurrentValue leaves bindings and styles in
    /// place, and the written value is recorded.
    /// </summary>
    private static void ApplyComponentDefault<T>(AppliedComponentDefaults defaults, AvaloniaObject target, AvaloniaProperty<T> property, T value, bool preserveExplicit = false)
    {
        var key = new AppliedPropertyKey(target, property);

        if (preserveExplicit || defaults.PreservedProperties.Contains(key))
        {
            return;
        }

        if (defaults.Values.TryGetValue(key, out var lastAppliedValue))
        {
            if (!AreEquivalent(target.GetValue(property), lastAppliedValue) &&
                HasExplicitPriorityValue(target, property))
            {
                return;
            }
        }
        else if (HasExplicitPriorityValue(target, property))
        {
            return;
        }

        target.SetCurrentValue(property, value);
        defaults.Values[key] = value!;
    }

    /// <summary>
    /// Only animation and local values count as explicit; style, template and inherited values do
    /// not, so themed defaults replace them.
    /// </summary>
    private static bool HasExplicitPriorityValue(AvaloniaObject target, AvaloniaProperty property)
    {
        var priority = target.GetDiagnostic(property).Priority;
        return priority is Avalonia.Data.BindingPriority.Animation or Avalonia.Data.BindingPriority.LocalValue;
    }

    /// <summary>
    /// Tolerant comparison lets recomputed doubles, thicknesses and corner radii still match the
    /// recorded value; other types fall back to reference identity or Equals.
    /// </summary>
    private static bool AreEquivalent(object? left, object? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left is double leftDouble && right is double rightDouble)
        {
            return AreClose(leftDouble, rightDouble);
        }

        if (left is Thickness leftThickness && right is Thickness rightThickness)
        {
            return AreClose(leftThickness.Left, rightThickness.Left)
                && AreClose(leftThickness.Top, rightThickness.Top)
                && AreClose(leftThickness.Right, rightThickness.Right)
                && AreClose(leftThickness.Bottom, rightThickness.Bottom);
        }

        if (left is CornerRadius leftCornerRadius && right is CornerRadius rightCornerRadius)
        {
            return AreClose(leftCornerRadius.TopLeft, rightCornerRadius.TopLeft)
                && AreClose(leftCornerRadius.TopRight, rightCornerRadius.TopRight)
                && AreClose(leftCornerRadius.BottomRight, rightCornerRadius.BottomRight)
                && AreClose(leftCornerRadius.BottomLeft, rightCornerRadius.BottomLeft);
        }

        return Equals(left, right);
    }

    /// <summary>
    /// NaN matches only NaN, infinities must match exactly, and finite values match within 0.0001.
    /// Example: 12.00005 matches 12, but 12.001 does not.
    /// </summary>
    private static bool AreClose(double left, double right)
    {
        if (double.IsNaN(left) || double.IsNaN(right))
        {
            return double.IsNaN(left) && double.IsNaN(right);
        }

        if (double.IsInfinity(left) || double.IsInfinity(right))
        {
            return left.Equals(right);
        }

        return Math.Abs(left - right) < 0.0001;
    }

    /// <summary>
    /// For each chain key that declares the token, it tries a brush resource under the brush key,
    /// then a Color under the color key wrapped in a new SolidColorBrush, then a brush stored under
    /// the color key. If nothing matches, it tries the fallback resource, then the literal
    /// fallback.
    /// </summary>
    private static IBrush? FindBrush(Control control, string componentKey, string propertyName, string fallbackBrushKey, IBrush? fallback)
    {
        // Skips the loop when no key in the chain declares the token.
        if (!HasDirectColorToken(componentKey, propertyName))
        {
            return FindFallbackBrush(control, fallbackBrushKey, fallback);
        }

        foreach (var key in GetComponentKeys(componentKey))
        {
            if (!FxComponentThemeTokens.HasColorToken(key, propertyName))
            {
                continue;
            }

            var brushKey = FxComponentThemeTokens.BrushKey(key, propertyName);

            if (TryFindBrushResource(control, brushKey, out var brush) && brush is not null)
            {
                return brush;
            }

            var colorKey = FxComponentThemeTokens.ColorKey(key, propertyName);

            if (TryFindColorResource(control, colorKey, out var color))
            {
                return new SolidColorBrush(color);
            }

            if (TryFindBrushResource(control, colorKey, out var colorBrush) && colorBrush is not null)
            {
                return colorBrush;
            }
        }

        return FindFallbackBrush(control, fallbackBrushKey, fallback);
    }

    /// <summary>
    /// Same lookup as FindBrush, but it returns null when nothing resolves, so callers can tell no
    /// override apart from a fallback.
    /// </summary>
    private static IBrush? FindBrushIfDefined(Control control, string componentKey, string propertyName)
    {
        if (!HasDirectColorToken(componentKey, propertyName))
        {
            return null;
        }

        foreach (var key in GetComponentKeys(componentKey))
        {
            if (!FxComponentThemeTokens.HasColorToken(key, propertyName))
            {
                continue;
            }

            var brushKey = FxComponentThemeTokens.BrushKey(key, propertyName);

            if (TryFindBrushResource(control, brushKey, out var brush) && brush is not null)
            {
                return brush;
            }

            var colorKey = FxComponentThemeTokens.ColorKey(key, propertyName);

            if (TryFindColorResource(control, colorKey, out var color))
            {
                return new SolidColorBrush(color);
            }

            if (TryFindBrushResource(control, colorKey, out var colorBrush) && colorBrush is not null)
            {
                return colorBrush;
            }
        }

        return null;
    }

    /// <summary>
    /// Stricter than the other state brushes: the hoverBackground token must be explicit on the key
    /// or one of its aliases, so a token reached only through fallback keys yields no hover
    /// background.
    /// </summary>
    private static IBrush? FindHoverBackgroundIfConfigured(Control control, string componentKey)
    {
        if (!HasExplicitColorToken(componentKey, "hoverBackground"))
        {
            return null;
        }

        return FindBrushIfDefined(control, componentKey, "hoverBackground");
    }

    /// <summary>
    /// Returns a resource key name, not a brush: the BrushKey of the first chain key that declares
    /// the token, or fallbackBrushKey when none does.
    /// </summary>
    private static string ResolveBrushResourceKey(string componentKey, string propertyName, string fallbackBrushKey)
    {
        foreach (var key in GetComponentKeys(componentKey))
        {
            if (FxComponentThemeTokens.HasColorToken(key, propertyName))
            {
                return FxComponentThemeTokens.BrushKey(key, propertyName);
            }
        }

        return fallbackBrushKey;
    }

    /// <summary>
    /// The presence check looks only at the key and its aliases, not at fallback keys, so a metric
    /// declared only on a fallback key yields null; once the check passes, the lookup walks the
    /// whole chain in order.
    /// </summary>
    private static double? FindMetric(Control control, string componentKey, string propertyName)
    {
        if (!HasDirectMetricToken(componentKey, propertyName))
        {
            return null;
        }

        foreach (var key in GetComponentKeys(componentKey))
        {
            if (!FxComponentThemeTokens.HasMetricToken(key, propertyName))
            {
                continue;
            }

            var resourceKey = FxComponentThemeTokens.MetricKey(key, propertyName);

            if (TryFindMetricResource(control, resourceKey, out var value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts only a double from the control's resource lookup, made with no theme variant given;
    /// anything else falls through to ResourceMap.
    /// </summary>
    private static bool TryFindMetricResource(Control control, string resourceKey, out double value)
    {
        value = default;

        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            return false;
        }

        if (control.TryFindResource(resourceKey, null, out var localResult) && localResult is double double_value)
        {
            value = double_value;
            return true;
        }

        return ResourceMap.TryFindResourceQuiet(resourceKey, out value);
    }

    /// <summary>
    /// Unlike metrics, the presence check for font families spans the full chain, fallback keys
    /// included.
    /// </summary>
    private static FontFamily? FindFontFamily(Control control, string componentKey, string propertyName)
    {
        if (!HasDirectFontFamilyToken(componentKey, propertyName))
        {
            return null;
        }

        foreach (var key in GetComponentKeys(componentKey))
        {
            if (!FxComponentThemeTokens.HasFontFamilyToken(key, propertyName))
            {
                continue;
            }

            var resourceKey = FxComponentThemeTokens.FontFamilyKey(key, propertyName);

            if (TryFindFontFamilyResource(control, resourceKey, out var fontFamily) && fontFamily is not null)
            {
                return fontFamily;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the resource under fallbackBrushKey when it is a non-null brush, otherwise the
    /// literal fallback, which may itself be null.
    /// </summary>
    private static IBrush? FindFallbackBrush(Control control, string fallbackBrushKey, IBrush? fallback)
        => TryFindBrushResource(control, fallbackBrushKey, out var brush) && brush is not null ? brush : fallback;

    /// <summary>
    /// Blank keys fail at once; otherwise the control's resource scope is tried first, requiring an
    /// IBrush, and then ResourceMap.
    /// </summary>
    private static bool TryFindBrushResource(Control control, string resourceKey, out IBrush? brush)
    {
        brush = null;

        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            return false;
        }

        if (control.TryFindResource(resourceKey, null, out var localResult) && localResult is IBrush localBrush)
        {
            brush = localBrush;
            return true;
        }

        if (ResourceMap.TryFindResourceQuiet(resourceKey, out IBrush? result) && result is not null)
        {
            brush = result;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts only a Color; a brush stored under the same key is handled by the caller's third
    /// step.
    /// </summary>
    private static bool TryFindColorResource(Control control, string resourceKey, out Color color)
    {
        color = default;

        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            return false;
        }

        if (control.TryFindResource(resourceKey, null, out var localResult) && localResult is Color localColor)
        {
            color = localColor;
            return true;
        }

        return ResourceMap.TryFindResourceQuiet(resourceKey, out color);
    }

    private static bool TryFindFontFamilyResource(Control control, string resourceKey, out FontFamily? fontFamily)
    {
        fontFamily = null;

        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            return false;
        }

        if (control.TryFindResource(resourceKey, null, out var localResult) && localResult is FontFamily localFontFamily)
        {
            fontFamily = localFontFamily;
            return true;
        }

        return ResourceMap.TryFindResourceQuiet(resourceKey, out fontFamily);
    }

    /// <summary>
    /// Cheap gate run before the lookup loops, covering the whole chain.
    /// </summary>
    private static bool HasDirectColorToken(string componentKey, string propertyName)
    {
        foreach (var key in GetComponentKeys(componentKey))
        {
            if (FxComponentThemeTokens.HasColorToken(key, propertyName))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasExplicitColorToken(string componentKey, string propertyName)
    {
        if (FxComponentThemeTokens.HasExplicitColorToken(componentKey, propertyName))
        {
            return true;
        }

        foreach (var aliasComponentKey in ResolveAliasComponentKeys(componentKey))
        {
            if (FxComponentThemeTokens.HasExplicitColorToken(aliasComponentKey, propertyName))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasDirectMetricToken(string componentKey, string propertyName)
    {
        if (FxComponentThemeTokens.HasMetricToken(componentKey, propertyName))
        {
            return true;
        }

        foreach (var aliasComponentKey in ResolveAliasComponentKeys(componentKey))
        {
            if (FxComponentThemeTokens.HasMetricToken(aliasComponentKey, propertyName))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasDirectFontFamilyToken(string componentKey, string propertyName)
    {
        foreach (var key in GetComponentKeys(componentKey))
        {
            if (FxComponentThemeTokens.HasFontFamilyToken(key, propertyName))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Example: for avalonia.input, the chain is avalonia.input, then its fallback keys from
    /// FxComponentThemeTokens, then fx.textBox.
    /// </summary>
    private static string[] GetComponentKeys(string componentKey)
        => ComponentKeysCache.GetOrAdd(componentKey, key => BuildComponentKeys(key));

    private static string[] BuildComponentKeys(string componentKey)
    {
        return
        [
            componentKey,
            ..FxComponentThemeTokens.GetFallbackComponentKeys(componentKey),
            ..ResolveAliasComponentKeys(componentKey)
        ];
    }

    /// <summary>
    /// Two-way alias pairs between avalonia.* and fx.* keys; the switch matches exact case, and any
    /// other key yields nothing.
    /// </summary>
    private static IEnumerable<string> ResolveAliasComponentKeys(string componentKey)
    {
        switch (componentKey)
        {
            case "avalonia.selection":
                yield return "fx.selection";
                break;
            case "avalonia.input":
                yield return "fx.textBox";
                break;
            case "avalonia.datetime":
                yield return "fx.comboBox";
                break;
            case "avalonia.display":
                yield return "fx.display";
                break;
            case "avalonia.navigation":
                yield return "fx.navigation";
                break;
            case "fx.selection":
                yield return "avalonia.selection";
                break;
            case "fx.textBox":
                yield return "avalonia.input";
                break;
            case "fx.comboBox":
                yield return "avalonia.datetime";
                break;
            case "fx.display":
                yield return "avalonia.display";
                break;
            case "fx.navigation":
                yield return "avalonia.navigation";
                break;
        }
    }

    private static string[] GetDependencyKeys(string componentKey)
        => DependencyKeysCache.GetOrAdd(componentKey, key => BuildDependencyKeys(key));

    /// <summary>
    /// Three base brush names, plus every brush, color, metric and font-family key of the chain
    /// keys and their descendant keys, deduplicated ignoring case.
    /// </summary>
    private static string[] BuildDependencyKeys(string componentKey)
    {
        var keys = new List<string>
        {
            "SurfaceBrush",
            "TextPrimaryBrush",
            "BorderBrush"
        };

        foreach (var key in GetBindableComponentKeys(componentKey))
        {
            foreach (var colorToken in FxComponentThemeTokens.GetColorTokens(key))
            {
                keys.Add(colorToken.BrushKey);
                keys.Add(colorToken.ColorKey);
            }

            foreach (var metricToken in FxComponentThemeTokens.GetMetricTokens(key))
            {
                keys.Add(metricToken.ResourceKey);
            }

            foreach (var fontFamilyToken in FxComponentThemeTokens.GetFontFamilyTokens(key))
            {
                keys.Add(fontFamilyToken.ResourceKey);
            }
        }

        return keys.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Yields each chain key followed directly by its descendant keys; BuildDependencyKeys removes
    /// duplicates afterwards.
    /// </summary>
    private static IEnumerable<string> GetBindableComponentKeys(string componentKey)
    {
        foreach (var key in GetComponentKeys(componentKey))
        {
            yield return key;

            foreach (var descendantKey in FxComponentThemeTokens.GetDescendantComponentKeys(key))
            {
                yield return descendantKey;
            }
        }
    }

    /// <summary>
    /// Wrapper that lets the weak table hold one mutable, case-insensitive set per control.
    /// </summary>
    private sealed class BoundComponentKeySet
    {
        public HashSet<string> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values holds the last value written for each target and property, boxed; PreservedProperties
    /// holds the pairs that writes must skip.
    /// </summary>
    private sealed class AppliedComponentDefaults
    {
        public Dictionary<AppliedPropertyKey, object?> Values { get; } = new();

        public HashSet<AppliedPropertyKey> PreservedProperties { get; } = new();
    }

    /// <summary>
    /// Value equality on target and property lets the same pair, built afresh on each Apply call,
    /// find its earlier record.
    /// </summary>
    private readonly record struct AppliedPropertyKey(AvaloniaObject Target, AvaloniaProperty Property);
}
