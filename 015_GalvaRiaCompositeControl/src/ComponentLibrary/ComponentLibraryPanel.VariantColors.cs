/*
 * Builds the preview controls and the per-variant color editor for the component library panel.
 * Preview factories create text boxes, icons and bordered icons, then push theme metrics and
 * brushes onto them with SetCurrentValue. CreateVariantStateCard first runs ApplyPreviewMotion,
 * which walks the control's content tree and attaches brush-transition keys chosen in
 * _localColorTokenValues. BuildVariantColorPanel groups a variant's color editors by runtime
 * visual state. When any state other than Default appears, it shows a row of state buttons, and
 * each component key's chosen state is kept in _basicComponentColorStateSelections so it survives
 * a rebuild.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.UI;


namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Each metric is applied only when it passes its own range check; a failing metric leaves that
    /// property as it was, except width, which is reset.
    /// </summary>
    private static void ApplyComboBoxPreviewMetrics(FxComboBox comboBox, string componentKey)
    {
        var width = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Width"));
        var height = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Height"));
        var paddingX = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Padding.X"));
        var paddingY = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Padding.Y"));
        var radius = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Radius.Medium"));
        var fontSize = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "FontSize"));

        if (width > 0)
        {
            comboBox.SetCurrentValue(Layoutable.WidthProperty, width);
            // The minimum width is capped at 66, so a 200 wide box gets MinWidth 66 while a 50
            // wide box gets MinWidth 50.
            comboBox.SetCurrentValue(Layoutable.MinWidthProperty, Math.Min(width, 66d));
        }
        else
        {
            // NaN width lets layout size the box itself, and clearing MinWidth keeps a width left
            // over from another component from sticking.
            comboBox.SetCurrentValue(Layoutable.WidthProperty, double.NaN);
            comboBox.SetCurrentValue(Layoutable.MinWidthProperty, 0d);
        }

        if (height > 0)
        {
            comboBox.SetCurrentValue(Layoutable.HeightProperty, height);
            // Pinning min and max to the same value fixes the height whatever the template
            // requests.
            comboBox.SetCurrentValue(Layoutable.MinHeightProperty, height);
            comboBox.SetCurrentValue(Layoutable.MaxHeightProperty, height);
        }

        // Padding is applied only as a pair, so one valid axis alone changes nothing.
        if (paddingX >= 0 && paddingY >= 0)
        {
            comboBox.SetCurrentValue(TemplatedControl.PaddingProperty, new Thickness(paddingX, paddingY));
        }

        if (radius >= 0)
        {
            comboBox.SetCurrentValue(TemplatedControl.CornerRadiusProperty, new CornerRadius(radius));
        }

        if (fontSize > 0)
        {
            comboBox.SetCurrentValue(TemplatedControl.FontSizeProperty, fontSize);
        }
    }

    /// <summary>
    /// A non-empty stateClass forces a visual-state class for display, so hit testing is turned off
    /// to stop real pointer input from replacing that forced look.
    /// </summary>
    private static FxTextBox CreateSingleLineTextBoxPreview(string text, string stateClass = null, bool disabled = false)
    {
        var textBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.SingleLine,
            Width = 160,
            Text = text,
            PlaceholderText = "请输入",
            IsEnabled = !disabled,
            IsHitTestVisible = string.IsNullOrWhiteSpace(stateClass) && !disabled
        };

        // The state class is set after ApplyPreviewState, so the forced class is added on top of
        // whatever that call configured.
        ApplyPreviewState(textBox, "avalonia.input.singleLineTextBox", disabled);

        if (!string.IsNullOrWhiteSpace(stateClass))
        {
            textBox.Classes.Set(stateClass, true);
        }

        return textBox;
    }

    /// <summary>
    /// Search previews are never disabled, so false is always passed to ApplyPreviewState and only
    /// stateClass controls hit testing.
    /// </summary>
    private static FxTextBox CreateSearchTextBoxPreview(string text, string stateClass = null)
    {
        var textBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Search,
            Text = text,
            PlaceholderText = "请输入代码/名称/简拼",
            IsHitTestVisible = string.IsNullOrWhiteSpace(stateClass)
        };

        ApplyPreviewState(textBox, "avalonia.input.searchTextBox", false);

        if (!string.IsNullOrWhiteSpace(stateClass))
        {
            textBox.Classes.Set(stateClass, true);
        }

        return textBox;
    }

    /// <summary>
    /// forceHover paints the icon with the hover fill as its normal fill and turns off hit testing,
    /// so the hover look stays without a pointer. When both flags are set, forceHover wins for the
    /// fill color.
    /// </summary>
    private GalvaRiaIcon CreateGalvaRiaIconPreview(bool disabled, bool forceHover = false)
    {
        var icon = new GalvaRiaIcon
        {
            IconKey = _selectedGalvaRiaIconKey,
            FillColorKey = disabled ? FxComponentThemeTokens.BrushKey("avalonia.media.icon", "disabledForeground") : _selectedGalvaRiaIconFillColorKey,
            HoverFillResourceKey = _selectedGalvaRiaIconHoverFillColorKey,
            SizePattern = _selectedGalvaRiaIconSizePattern,
            IsHitTestVisible = !disabled && !forceHover
        };

        ApplyPreviewState(icon, "avalonia.media.icon", disabled);
        // These three values are assigned again after ApplyPreviewState, so any change that call
        // makes to them is replaced by the panel's current selections.
        icon.FillColorKey = disabled ? FxComponentThemeTokens.BrushKey("avalonia.media.icon", "disabledForeground") : _selectedGalvaRiaIconFillColorKey;
        icon.HoverFillResourceKey = _selectedGalvaRiaIconHoverFillColorKey;
        icon.SizePattern = _selectedGalvaRiaIconSizePattern;
        if (forceHover)
        {
            icon.FillColorKey = _selectedGalvaRiaIconHoverFillColorKey;
        }

        return icon;
    }

    /// <summary>
    /// Both host and icon ignore hit testing, so the card always shows the requested state and
    /// never a pointer-driven one.
    /// </summary>
    private Border CreateBorderedGalvaRiaIconPreview(IconPreviewState state)
    {
        var icon = new GalvaRiaIcon
        {
            IconKey = _selectedGalvaRiaIconKey,
            SizePattern = _selectedGalvaRiaIconSizePattern,
            IsHitTestVisible = false,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        ApplyPreviewState(icon, "avalonia.media.icon.bordered", state == IconPreviewState.Disabled);
        var host = new Border
        {
            BorderThickness = new Thickness(1),
            Child = icon,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsEnabled = state != IconPreviewState.Disabled,
            IsHitTestVisible = false
        };

        // Sizes, brushes and the icon color come from the shared helper, so each IconPreviewState
        // goes through the same token mapping.
        ApplyBorderedGalvaRiaIconVisual(host, icon, state);
        return host;
    }

    /// <summary>
    /// Only Active switches the background token. Hover, Active and Disabled each pick their own
    /// foreground, and Default or any other state uses iconForeground. Metrics fall back to 20×20,
    /// padding 2, radius 4 and icon size 16 when ReadComponentMetric supplies its default.
    /// </summary>
    private static void ApplyBorderedGalvaRiaIconVisual(Border host, GalvaRiaIcon icon, IconPreviewState state)
    {
        var stateKey = state == IconPreviewState.Active ? "activeBackground" : "background";
        var foregroundKey = state switch
        {
            IconPreviewState.Hover => "hoverForeground",
            IconPreviewState.Active => "activeForeground",
            IconPreviewState.Disabled => "disabledForeground",
            _ => "iconForeground",
        };
        var width = ReadComponentMetric("avalonia.media.icon.bordered", "Width", 20);
        var height = ReadComponentMetric("avalonia.media.icon.bordered", "Height", 20);
        var paddingX = ReadComponentMetric("avalonia.media.icon.bordered", "Padding.X", 2);
        var paddingY = ReadComponentMetric("avalonia.media.icon.bordered", "Padding.Y", 2);
        var radius = ReadComponentMetric("avalonia.media.icon.bordered", "Radius.Medium", 4);
        var iconSize = ReadComponentMetric("avalonia.media.icon.bordered", "IconSize", 16);
        var foregroundTokenKey = FxComponentThemeTokens.BrushKey("avalonia.media.icon.bordered", foregroundKey);
        host.SetCurrentValue(Layoutable.WidthProperty, width);
        host.SetCurrentValue(Layoutable.HeightProperty, height);
        host.SetCurrentValue(Decorator.PaddingProperty, new Thickness(paddingX, paddingY));
        host.SetCurrentValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        host.SetCurrentValue(Border.BackgroundProperty, GetResourceBrush(FxComponentThemeTokens.BrushKey("avalonia.media.icon.bordered", stateKey)));
        host.SetCurrentValue(Border.BorderBrushProperty, GetResourceBrush(FxComponentThemeTokens.BrushKey("avalonia.media.icon.bordered", "border")));
        icon.SetCurrentValue(Layoutable.WidthProperty, iconSize);
        icon.SetCurrentValue(Layoutable.HeightProperty, iconSize);
        icon.SetCurrentValue(GalvaRiaIcon.FillColorKeyProperty, foregroundTokenKey);
        // Fill and hover color get the same token, so pointer-over cannot change the state color
        // being shown.
        icon.SetCurrentValue(GalvaRiaIcon.HoverColorKeyProperty, foregroundTokenKey);
    }
    /// <summary>
    /// Sets the inherited text font weight on any control, and sets it on TextBlocks directly as
    /// well. It returns the same instance so it can wrap a control inside an expression.
    /// </summary>
    private static Control ApplyBoldPreview(Control control)
    {
        control.SetCurrentValue(TextElement.FontWeightProperty, FontWeight.SemiBold);

        if (control is TextBlock textBlock)
        {
            textBlock.SetCurrentValue(TextBlock.FontWeightProperty, FontWeight.SemiBold);
        }

        return control;
    }


    /// <summary>
    /// Motion keys are applied before the control is placed in the card, which gives a state label
    /// in the secondary text brush above the preview.
    /// </summary>
    private Border CreateVariantStateCard(string stateName, Control control)
    {
        ApplyPreviewMotion(control);
        return new FxBorder
        {
            Padding = new Thickness(10),
            Background = GetThemeBrush("BackgroundBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    CreateThemedTextBlock(stateName, "TextSecondaryBrush", FontKeys.Small),
                    control
                }
            }
        };
    }

    /// <summary>
    /// Works recursively: a TemplatedControl whose component key supports brush transitions gets
    /// duration and easing keys, then the walk continues into panel children, control content or
    /// decorator child. Content that is not a Control, such as a string, ends the walk.
    /// </summary>
    private void ApplyPreviewMotion(Control control)
    {
        var componentKey = FxComponentThemeBinder.GetComponentKey(control);
        // A button with no component key from the binder falls back to the key derived from its
        // preview settings.
        if (string.IsNullOrWhiteSpace(componentKey) && control is FxButton button)
        {
            componentKey = GetButtonPreviewComponentKey(button);
        }

        if (control is TemplatedControl templatedControl
            && SupportsBrushTransitionConfiguration(componentKey))
        {
            var durationReferenceKey = GetBrushTransitionDurationReferenceKey(componentKey);
            var easingReferenceKey = GetBrushTransitionEasingReferenceKey(componentKey);
            // When the user has not picked a duration or easing for this component,
            // duration.normal and easing.ease-out are used.
            var durationKey = _localColorTokenValues.TryGetValue(durationReferenceKey, out var selectedDurationKey)
                ? selectedDurationKey
                : "duration.normal";
            var easingKey = _localColorTokenValues.TryGetValue(easingReferenceKey, out var selectedEasingKey)
                ? selectedEasingKey
                : "easing.ease-out";

            ThemeMotionAttached.SetBrushTransitionDurationKey(templatedControl, durationKey);
            ThemeMotionAttached.SetBrushTransitionEasingKey(templatedControl, easingKey);
        }

        if (control is Panel panel)
        {
            foreach (var child in panel.Children.OfType<Control>())
            {
                ApplyPreviewMotion(child);
            }

            // A Panel is never also treated as a ContentControl or Decorator here; the return ends
            // the walk after its children.
            return;
        }

        if (control is ContentControl contentControl && contentControl.Content is Control contentChild)
        {
            ApplyPreviewMotion(contentChild);
            return;
        }

        if (control is Decorator decorator && decorator.Child is Control decoratorChild)
        {
            ApplyPreviewMotion(decoratorChild);
        }
    }

    private Control BuildVariantColorPanel(BasicComponentVariantOption option)
    {
        var panel = new FxStackPanel
        {
            Spacing = 10
        };
        // Materialized once, because the groups are counted, searched and later passed to the
        // selector.
        var stateGroups = BuildComponentVariantColorStateGroups(option).ToArray();
        // Example: a single Default group gives false and a flat list, while Default plus
        // PointerOver gives true. No groups at all also gives false, so the selector is only
        // reached with at least one group.
        var hasRuntimeStates = stateGroups.Length > 1 || stateGroups.Any(group => group.State != ComponentVariantVisualState.Default);
        var description = hasRuntimeStates
            ? "按组件运行时状态展示颜色 token，业务侧只使用变体即可跟随这些状态样式。"
            : "颜色选择原始颜色 key，只覆盖当前控件/变体。";

        panel.Children.Add(CreateSectionHeader(option.DisplayName + "颜色", description, () => ResetComponentVariantDefaults(option)));
        // No editors shows an empty card. Runtime states show the state selector, and otherwise
        // all editors appear in one flat card with their count as the badge.
        panel.Children.Add(option.ColorEditors.Count == 0
            ? CreateEmptyVariantPropertyCard("颜色", "当前控件没有直接使用颜色属性。")
            : hasRuntimeStates
                ? BuildVariantColorStateSelector(option, stateGroups)
                : CreateFlexibleTokenSectionCard("颜色", option.ColorEditors.Count.ToString(CultureInfo.InvariantCulture),
                    option.ColorEditors.Select(CreateBasicColorReferenceRow)));
        return panel;
    }

    /// <summary>
    /// Each button carries its state in Tag. A click saves the state for this component, moves the
    /// selected class to the matching button and rebuilds the rows for that state only.
    /// </summary>
    private Control BuildVariantColorStateSelector(
        BasicComponentVariantOption option,
        IReadOnlyList<ComponentVariantColorStateGroup> stateGroups)
    {
        var selectedState = ResolveSelectedColorState(option.ComponentKey, stateGroups);
        var rowsHost = new FxContentControl();
        var buttons = new List<FxButton>();
        var buttonHost = new WrapPanel
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };

        foreach (var stateGroup in stateGroups)
        {
            var button = new FxButton
            {
                Content = stateGroup.Title,
                Size = GalvaRiaControlSize.Small,
                Tag = stateGroup.State,
                Margin = new Thickness(0, 0, 6, 6),
                MinWidth = 72
            };

            // The handler reads the buttons list when clicked, and by then the loop has added
            // every button, so all of them are updated.
            button.Click += (_, _) =>
            {
                _basicComponentColorStateSelections[option.ComponentKey] = stateGroup.State;
                foreach (var candidate in buttons)
                {
                    // Equals compares the boxed Tag with the state by value, so exactly one button
                    // holds the selected class.
                    candidate.Classes.Set("selected", Equals(candidate.Tag, stateGroup.State));
                }

                rowsHost.Content = BuildComponentVariantColorStateRows(stateGroup.Rows);
            };
            buttons.Add(button);
            buttonHost.Children.Add(button);
        }

        foreach (var button in buttons)
        {
            button.Classes.Set("selected", Equals(button.Tag, selectedState));
        }

        // First cannot fail here, because ResolveSelectedColorState only returns a state taken
        // from stateGroups.
        rowsHost.Content = BuildComponentVariantColorStateRows(stateGroups.First(group => group.State == selectedState).Rows);

        return new FxStackPanel
        {
            Spacing = 8,
            Children =
            {
                buttonHost,
                rowsHost
            }
        };
    }

    /// <summary>
    /// A saved state is used only while it still appears in the current groups. Otherwise the first
    /// group's state is chosen and saved, which requires stateGroups to be non-empty.
    /// </summary>
    private ComponentVariantVisualState ResolveSelectedColorState(
        string componentKey,
        IReadOnlyList<ComponentVariantColorStateGroup> stateGroups)
    {
        if (_basicComponentColorStateSelections.TryGetValue(componentKey, out var savedState)
            && stateGroups.Any(group => group.State == savedState))
        {
            return savedState;
        }

        var selectedState = stateGroups[0].State;
        _basicComponentColorStateSelections[componentKey] = selectedState;
        return selectedState;
    }

    /// <summary>
    /// An editor whose property name maps to no visual state is dropped. The others are rebuilt
    /// with the brush scope from the state info and grouped by state. Groups come out lazily in
    /// ComponentVariantVisualStateOrder, so a state missing from that order is never shown.
    /// </summary>
    private static IEnumerable<ComponentVariantColorStateGroup> BuildComponentVariantColorStateGroups(BasicComponentVariantOption option)
    {
        // Lookup ignores case, and ToDictionary throws if two tokens share a name that differs
        // only in case.
        var tokensByName = FxComponentThemeTokens.GetColorTokens(option.ComponentKey)
            .ToDictionary(token => token.TokenName, StringComparer.OrdinalIgnoreCase);
        var groups = new Dictionary<ComponentVariantVisualState, List<BasicColorEditorDefinition>>();
        foreach (var editor in option.ColorEditors)
        {
            var propertyName = ResolveComponentColorPropertyName(option.ComponentKey, editor.TokenName, tokensByName);
            var stateInfo = GetComponentVariantColorStateInfo(option.ComponentKey, propertyName);
            if (!stateInfo.HasValue)
            {
                continue;
            }

            var (state, brushScope) = stateInfo.Value;
            if (!groups.TryGetValue(state, out var stateEditors))
            {
                // A new list is created the first time a state is seen, so a state with no editors
                // never gets a group.
                stateEditors = [];
                groups[state] = stateEditors;
            }

            stateEditors.Add(new BasicColorEditorDefinition(
                editor.TokenName,
                brushScope,
                editor.DefaultReferenceKey));
        }

        foreach (var state in ComponentVariantVisualStateOrder)
        {
            if (groups.TryGetValue(state, out var stateEditors) && stateEditors.Count > 0)
            {
                yield return new ComponentVariantColorStateGroup(
                    state,
                    GetComponentVariantStateTitle(state),
                    stateEditors);
            }
        }
    }

    /// <summary>
    /// Resolution runs in three steps: the declared token's property name, then the text after the
    /// component prefix, then the last dotted segment. Example: for key x, the token
    /// component.x.hoverBackground not in the dictionary yields hoverBackground.
    /// </summary>
    private static string ResolveComponentColorPropertyName(
        string componentKey,
        string tokenName,
        IReadOnlyDictionary<string, FxComponentColorTokenDefinition> tokensByName)
    {
        if (tokensByName.TryGetValue(tokenName, out var token))
        {
            return token.PropertyName;
        }

        var componentPrefix = "component." + componentKey + ".";
        if (tokenName.StartsWith(componentPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return tokenName[componentPrefix.Length..];
        }

        // A name with no dot, or one ending in a dot such as a.b., is returned whole, since there
        // is no usable last segment.
        var propertySeparator = tokenName.LastIndexOf('.');
        return propertySeparator >= 0 && propertySeparator < tokenName.Length - 1
            ? tokenName[(propertySeparator + 1)..]
            : tokenName;
    }

    /// <summary>
    /// Active is labeled Selected, and ActivePointerOver is labeled Selected PointerOver. Values
    /// not listed fall back to the enum name.
    /// </summary>
    private static string GetComponentVariantStateTitle(ComponentVariantVisualState state)
    {
        return state switch
        {
            ComponentVariantVisualState.Default => "Default",
            ComponentVariantVisualState.PointerOver => "PointerOver",
            ComponentVariantVisualState.Pressed => "Pressed",
            ComponentVariantVisualState.Focus => "Focus",
            ComponentVariantVisualState.Active => "Selected",
            ComponentVariantVisualState.ActivePointerOver => "Selected PointerOver",
            ComponentVariantVisualState.Error => "Error",
            ComponentVariantVisualState.Disabled => "Disabled",
            _ => state.ToString()
        };
    }
}
