/*
 * Builds static previews of buttons, check boxes, radio buttons, switches, toggle buttons and
 * combo boxes frozen in states such as hover, pressed or disabled, for the component library
 * panel. Each routine maps a control's variant and size to a theme component key and picks a state
 * token such as hoverBackground. It resolves that pair through FxComponentThemeTokens.BrushKey and
 * ResourceMap, falling back to a transparent brush when the resource is missing. Button previews
 * route text and icon variants to their own handlers before the shared branch runs. Hover and
 * pressed looks also set the fx-preview-hover and fx-preview-pressed classes, and hit testing is
 * switched off so pointer input can't alter the frozen state.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Restyles an existing button in place to show one preview state and returns it; any other
    /// control is passed back unchanged.
    /// </summary>
    private static Control ApplyButtonStatePreview(Control control, ButtonPreviewState state)
    {
        if (control is not FxButton button)
        {
            return control;
        }

        // Pointer input would otherwise trigger the real hover and pressed styles and override the
        // preview brushes.
        button.IsHitTestVisible = false;
        // Text and icon variants use their own token sets, so they are dispatched before the
        // shared branch for the filled variants.
        if (IsTextButtonVariant(button.Variant))
        {
            return ApplyTextButtonStatePreview(button, state);
        }

        if (button.Variant == GalvaRiaButtonVariant.Icon)
        {
            return ApplyIconButtonStatePreview(button, state);
        }

        // Disabled uses the component's own disabled brushes, and opacity stays at 1 so only those
        // brushes show the state.
        if (state == ButtonPreviewState.Disabled)
        {
            var componentKey = GetButtonComponentKey(button);
            button.IsEnabled = false;
            button.Opacity = 1;
            button.Background = GetResourceBrush(FxComponentThemeTokens.BrushKey(componentKey, "disabledBackground"));
            button.Foreground = GetResourceBrush(FxComponentThemeTokens.BrushKey(componentKey, "disabledForeground"));
            button.BorderBrush = GetResourceBrush(FxComponentThemeTokens.BrushKey(componentKey, "disabledBorder"));
            return button;
        }

        button.IsEnabled = true;
        button.Opacity = 1;

        // Worked case: a Primary Small button in Hover gets key "button.primary.small", background
        // token "background", border token "border" and foreground "foreground". A Default button
        // in Pressed gets "pressedBackground" and "pressedBorder" instead.
        var primaryButton = button.Variant == GalvaRiaButtonVariant.Primary;
        var buttonComponentKey = GetButtonComponentKey(button);
        // Both classes are set with a boolean, so restyling the same button for another state also
        // clears a class left by the previous state.
        button.Classes.Set("fx-preview-hover", state == ButtonPreviewState.Hover);
        button.Classes.Set("fx-preview-pressed", state == ButtonPreviewState.Pressed);
        // Primary and Secondary keep their base background on hover, and Secondary also keeps it
        // when pressed. Only Default has a dedicated hover background, while Default and the
        // remaining variants use pressedBackground when pressed.
        var backgroundToken = state switch
        {
            ButtonPreviewState.Hover when button.Variant == GalvaRiaButtonVariant.Default => "hoverBackground",
            ButtonPreviewState.Hover when primaryButton || button.Variant == GalvaRiaButtonVariant.Secondary => "background",
            ButtonPreviewState.Pressed when button.Variant == GalvaRiaButtonVariant.Default => "pressedBackground",
            ButtonPreviewState.Pressed when button.Variant == GalvaRiaButtonVariant.Secondary => "background",
            ButtonPreviewState.Pressed => "pressedBackground",
            _ => "background"
        };
        // Only Default gets a hover border, and only Primary and Default get a pressed border;
        // every other case uses the base border token.
        var borderToken = state switch
        {
            ButtonPreviewState.Hover when button.Variant == GalvaRiaButtonVariant.Default => "hoverBorder",
            ButtonPreviewState.Pressed when primaryButton || button.Variant == GalvaRiaButtonVariant.Default => "pressedBorder",
            _ => "border"
        };
        button.Background = GetResourceBrush(FxComponentThemeTokens.BrushKey(buttonComponentKey, backgroundToken));
        button.BorderBrush = GetResourceBrush(FxComponentThemeTokens.BrushKey(buttonComponentKey, borderToken));
        button.Foreground = GetResourceBrush(FxComponentThemeTokens.BrushKey(buttonComponentKey, "foreground"));
        return button;
    }

    /// <summary>
    /// Default and Icon use a single key each, while Primary and Secondary append a size suffix; a
    /// Medium or unlisted size uses the bare variant key. Unmatched variants use the secondary key.
    /// </summary>
    private static string GetButtonComponentKey(FxButton button)
    {
        return button.Variant switch
        {
            GalvaRiaButtonVariant.Default => "button",
            GalvaRiaButtonVariant.Primary => button.Size switch
            {
                GalvaRiaControlSize.Small => "button.primary.small",
                GalvaRiaControlSize.Large => "button.primary.large",
                GalvaRiaControlSize.ExtraLarge => "button.primary.extra-large",
                _ => "button.primary"
            },
            GalvaRiaButtonVariant.Secondary => button.Size switch
            {
                GalvaRiaControlSize.Small => "button.secondary.small",
                GalvaRiaControlSize.Large => "button.secondary.large",
                GalvaRiaControlSize.ExtraLarge => "button.secondary.extra-large",
                _ => "button.secondary"
            },
            GalvaRiaButtonVariant.Icon => "button.icon",
            _ => "button.secondary"
        };
    }

    /// <summary>
    /// The disabled state keeps the normal background and border and changes only the foreground
    /// and icon fill to the disabled token.
    /// </summary>
    private static FxButton ApplyIconButtonStatePreview(FxButton button, ButtonPreviewState state)
    {
        button.Opacity = 1;

        if (state == ButtonPreviewState.Disabled)
        {
            button.IsEnabled = false;
            button.Background = GetResourceBrush(FxComponentThemeTokens.BrushKey("button.icon", "background"));
            button.BorderBrush = GetResourceBrush(FxComponentThemeTokens.BrushKey("button.icon", "border"));
            button.Foreground = GetResourceBrush(FxComponentThemeTokens.BrushKey("button.icon", "disabledForeground"));
            // IconFillColorKey takes a resource key string rather than a brush, so the icon
            // resolves its own colour from that key.
            button.IconFillColorKey = FxComponentThemeTokens.BrushKey("button.icon", "disabledForeground");
            return button;
        }

        button.IsEnabled = true;
        button.Classes.Set("fx-preview-hover", state == ButtonPreviewState.Hover);
        button.Classes.Set("fx-preview-pressed", state == ButtonPreviewState.Pressed);
        var backgroundToken = state switch
        {
            ButtonPreviewState.Hover => "hoverBackground",
            ButtonPreviewState.Pressed => "pressedBackground",
            _ => "background"
        };
        button.Background = GetResourceBrush(FxComponentThemeTokens.BrushKey("button.icon", backgroundToken));
        button.BorderBrush = GetResourceBrush(FxComponentThemeTokens.BrushKey("button.icon", "border"));
        button.Foreground = GetResourceBrush(FxComponentThemeTokens.BrushKey("button.icon", "foreground"));
        // Hover and pressed both switch the icon to the active colour; normal uses the dedicated
        // icon colour.
        button.IconFillColorKey = state is ButtonPreviewState.Hover or ButtonPreviewState.Pressed
            ? FxComponentThemeTokens.BrushKey("button.icon", "activeForeground")
            : FxComponentThemeTokens.BrushKey("button.icon", "iconForeground");
        return button;
    }

    /// <summary>
    /// Chooses a component key for either kind of button: text variants go through the text-key
    /// mapping, all others through the size-aware button mapping.
    /// </summary>
    private static string GetButtonPreviewComponentKey(FxButton button)
    {
        if (!IsTextButtonVariant(button.Variant))
        {
            return GetButtonComponentKey(button);
        }

        return GetTextButtonComponentKey(button.Variant);
    }

    /// <summary>
    /// Text buttons have a transparent background and border in every state, so the state is shown
    /// only through the foreground and icon colour.
    /// </summary>
    private static FxButton ApplyTextButtonStatePreview(FxButton button, ButtonPreviewState state)
    {
        var componentKey = GetTextButtonComponentKey(button.Variant);
        button.Background = Brushes.Transparent;
        button.BorderBrush = Brushes.Transparent;
        button.Opacity = 1;

        if (state == ButtonPreviewState.Disabled)
        {
            button.IsEnabled = false;
            button.Foreground = GetResourceBrush(FxComponentThemeTokens.BrushKey(componentKey, "disabledForeground"));
            // Passing true selects the disabledForeground key for the icon, matching the text
            // colour set just above.
            button.IconFillColorKey = GetTextButtonIconBrushKey(componentKey, true);
            return button;
        }

        button.IsEnabled = true;
        var foregroundToken = state switch
        {
            ButtonPreviewState.Hover => "hoverForeground",
            ButtonPreviewState.Pressed => "pressedForeground",
            _ => "foreground"
        };
        button.Foreground = GetResourceBrush(FxComponentThemeTokens.BrushKey(componentKey, foregroundToken));
        button.IconFillColorKey = state is ButtonPreviewState.Hover or ButtonPreviewState.Pressed
            ? FxComponentThemeTokens.BrushKey(componentKey, "activeForeground")
            : FxComponentThemeTokens.BrushKey(componentKey, "iconForeground");
        return button;
    }

    /// <summary>
    /// Decides whether a variant is routed to the text-button styling path instead of the filled or
    /// icon path.
    /// </summary>
    private static bool IsTextButtonVariant(GalvaRiaButtonVariant variant)
    {
        return variant is GalvaRiaButtonVariant.TextPrimary or
            GalvaRiaButtonVariant.TextPrimary or
            GalvaRiaButtonVariant.TextTrailingIcon or
            GalvaRiaButtonVariant.TextLeadingIcon;
    }

    /// <summary>
    /// Any variant not listed here maps to the secondary text key.
    /// </summary>
    private static string GetTextButtonComponentKey(GalvaRiaButtonVariant variant)
    {
        return variant switch
        {
            GalvaRiaButtonVariant.TextPrimary => "button.text.primary",
            GalvaRiaButtonVariant.TextTrailingIcon => "button.text.trailingIcon",
            GalvaRiaButtonVariant.TextLeadingIcon => "button.text.leadingIcon",
            _ => "button.text.secondary"
        };
    }

    /// <summary>
    /// Returns a resource key, not a brush, because it feeds IconFillColorKey.
    /// </summary>
    private static string GetTextButtonIconBrushKey(string componentKey, bool disabled)
    {
        return disabled
            ? FxComponentThemeTokens.BrushKey(componentKey, "disabledForeground")
            : FxComponentThemeTokens.BrushKey(componentKey, "iconForeground");
    }

    /// <summary>
    /// Missing theme resources resolve to a transparent brush instead of null, so callers can
    /// assign the result directly.
    /// </summary>
    private static IBrush GetResourceBrush(string resourceKey)
    {
        return ResourceMap.FindResourceAs<IBrush>(resourceKey) ?? Brushes.Transparent;
    }

    /// <summary>
    /// Creates a fresh check box for one preview state; disabled is shown both through IsEnabled
    /// and through the disabled flag passed to ApplyPreviewState.
    /// </summary>
    private static FxCheckBox CreateCheckBoxStatePreview(string text, bool isChecked, CheckBoxPreviewState state)
    {
        var checkBox = new FxCheckBox
        {
            Content = text,
            IsChecked = isChecked,
            IsEnabled = state != CheckBoxPreviewState.Disabled,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ApplyPreviewState(checkBox, "avalonia.selection.checkBox", state == CheckBoxPreviewState.Disabled);

        // Only hover and pressed need a class; the checked mark comes from isChecked and disabled
        // is already handled above.
        switch (state)
        {
            case CheckBoxPreviewState.Hover:
                checkBox.Classes.Set("fx-preview-hover", true);
                break;

            case CheckBoxPreviewState.Pressed:
                checkBox.Classes.Set("fx-preview-pressed", true);
                break;
        }

        return checkBox;
    }

    private static FxRadioButton CreateRadioButtonStatePreview(string text, bool isChecked, RadioButtonPreviewState state)
    {
        // A new GUID in the group name puts each preview radio button in its own group, so showing
        // one as checked doesn't uncheck the other previews.
        var radioButton = new FxRadioButton
        {
            Content = text,
            GroupName = $"basic-radio-preview-{Guid.NewGuid():N}",
            IsChecked = isChecked,
            IsEnabled = state != RadioButtonPreviewState.Disabled,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ApplyPreviewState(radioButton, "avalonia.selection.radioButton", state == RadioButtonPreviewState.Disabled);

        switch (state)
        {
            case RadioButtonPreviewState.Hover:
                radioButton.Classes.Set("fx-preview-hover", true);
                break;

            case RadioButtonPreviewState.Pressed:
                radioButton.Classes.Set("fx-preview-pressed", true);
                break;
        }

        return radioButton;
    }

    /// <summary>
    /// A switch preview has only checked and disabled variations, so it takes two flags and adds no
    /// hover or pressed classes.
    /// </summary>
    private static FxSwitch CreateSwitchStatePreview(bool isChecked, bool disabled)
    {
        var switchControl = new FxSwitch
        {
            IsChecked = isChecked,
            IsEnabled = !disabled,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        return ApplyPreviewState(switchControl, "avalonia.selection.switch", disabled);
    }

    /// <summary>
    /// Pressed also sets IsChecked, so a pressed preview shows the toggle in its on position, like
    /// Checked.
    /// </summary>
    private static Control ApplyToggleButtonStatePreview(Control control, ToggleButtonPreviewState state)
    {
        if (control is not FxToggleButton toggleButton)
        {
            return control;
        }

        toggleButton.IsHitTestVisible = false;
        toggleButton.IsEnabled = state != ToggleButtonPreviewState.Disabled;
        toggleButton.IsChecked = state is ToggleButtonPreviewState.Checked or ToggleButtonPreviewState.Pressed;

        if (state == ToggleButtonPreviewState.Hover)
        {
            toggleButton.Classes.Set("fx-preview-hover", true);
        }

        if (state == ToggleButtonPreviewState.Pressed)
        {
            toggleButton.Classes.Set("fx-preview-pressed", true);
        }

        ApplyToggleButtonPreviewSurface(toggleButton, state);
        return toggleButton;
    }

    private static void ApplyToggleButtonPreviewSurface(FxToggleButton toggleButton, ToggleButtonPreviewState state)
    {
        // Each toggle variant maps to its own theme key, and unmatched variants use the plain
        // toggle button key.
        var componentKey = toggleButton.Variant switch
        {
            FxToggleButtonVariant.SidebarNavIcon => "avalonia.selection.sidebarNavToggleButton.icon",
            FxToggleButtonVariant.SidebarNav => "avalonia.selection.sidebarNavToggleButton",
            FxToggleButtonVariant.IconSmall => "avalonia.selection.iconToggleButton.small",
            FxToggleButtonVariant.IconEmphasis => "avalonia.selection.iconToggleButton.emphasis",
            FxToggleButtonVariant.Icon => "avalonia.selection.iconToggleButton",
            FxToggleButtonVariant.IconHighlight => "avalonia.selection.iconToggleButton.hover",
            FxToggleButtonVariant.CheckToggle => "avalonia.selection.checkToggleButton",
            _ => "avalonia.selection.toggleButton"
        };
        // Pressed uses pressedBackground only when the theme defines that token for the key;
        // otherwise it falls through to the base background.
        var backgroundToken = state switch
        {
            ToggleButtonPreviewState.Hover => "hoverBackground",
            ToggleButtonPreviewState.Pressed when FxComponentThemeTokens.HasColorToken(componentKey, "pressedBackground") => "pressedBackground",
            ToggleButtonPreviewState.Checked => "activeBackground",
            _ => "background"
        };
        // When the pressed fill is used, the border uses the same colour so it blends with the
        // fill. Checked prefers activeBorder and falls back to activeBackground when the theme has
        // no activeBorder. All other states use the base border.
        var borderToken = backgroundToken == "pressedBackground"
            ? "pressedBackground"
            : state == ToggleButtonPreviewState.Checked
                ? FxComponentThemeTokens.HasColorToken(componentKey, "activeBorder")
                    ? "activeBorder"
                    : "activeBackground"
                : "border";

        toggleButton.SetCurrentValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
            ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, backgroundToken)) ?? Brushes.Transparent);
        toggleButton.SetCurrentValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
            ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, borderToken)) ?? Brushes.Transparent);
    }

    /// <summary>
    /// Restyles a combo box for one preview state using a caller-supplied component key; non-combo
    /// controls are returned unchanged.
    /// </summary>
    private static Control ApplyComboBoxStatePreview(Control control, ComboBoxPreviewState state, string componentKey)
    {
        if (control is not FxComboBox comboBox)
        {
            return control;
        }

        // Only the Normal preview stays interactive; hover, open, active and disabled previews
        // ignore pointer input so their brushes stay as set.
        comboBox.IsHitTestVisible = state == ComboBoxPreviewState.Normal;
        comboBox.IsEnabled = state != ComboBoxPreviewState.Disabled;

        // A disabled combo box whose key has no disabledBackground token matches none of the other
        // arms and uses the base background.
        var backgroundToken = state switch
        {
            ComboBoxPreviewState.Disabled when FxComponentThemeTokens.HasColorToken(componentKey, "disabledBackground")
                => "disabledBackground",
            ComboBoxPreviewState.Hover => "hoverBackground",
            ComboBoxPreviewState.Open => "pressedBackground",
            ComboBoxPreviewState.Active => "activeBackground",
            _ => "background"
        };
        comboBox.SetCurrentValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
            ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, backgroundToken)) ?? Brushes.Transparent);
        // Unlike the other lookups, a missing foreground falls back to white rather than
        // transparent.
        comboBox.SetCurrentValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
            ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, state == ComboBoxPreviewState.Disabled
                ? "disabledForeground"
                : "foreground")) ?? Brushes.White);
        // Only the medium and large secondary date-time combo keys, compared ignoring case, draw
        // their open-state border with the activeForeground colour; all other keys keep the base
        // border.
        var borderToken = state == ComboBoxPreviewState.Open &&
                          (string.Equals(componentKey, "avalonia.datetime.comboBox.secondary.medium", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(componentKey, "avalonia.datetime.comboBox.secondary.large", StringComparison.OrdinalIgnoreCase))
            ? "activeForeground"
            : "border";
        comboBox.SetCurrentValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
            ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, borderToken)) ?? Brushes.Transparent);
        ApplyComboBoxPreviewMetrics(comboBox, componentKey);

        return comboBox;
    }

    /// <summary>
    /// Instance method because it reads the panel's selected display member path; it turns the
    /// combo box into a live, openable preview with generated items.
    /// </summary>
    private Control CreateComboBoxDropDownPreview(Control control, string componentKey, int itemCount)
    {
        if (control is not FxComboBox comboBox)
        {
            return control;
        }

        comboBox.ItemsSource = CreateComboBoxPreviewItems(itemCount);
        comboBox.DisplayMemberPath = _selectedComboBoxDisplayMemberPath;
        // Set after ItemsSource so there is an item at index 0 to select.
        comboBox.SelectedIndex = 0;
        comboBox.IsEnabled = true;
        comboBox.IsHitTestVisible = true;
        // Same 400 limit as the drop-down surface built below, so both previews cap their list
        // height alike.
        comboBox.SetCurrentValue(ComboBox.MaxDropDownHeightProperty, 400d);
        ApplyComboBoxPreviewMetrics(comboBox, componentKey);
        return comboBox;
    }

    /// <summary>
    /// Stacks a tab bar preview above a stand-alone drop-down surface, 4 units apart, to show the
    /// overflow menu open beneath it.
    /// </summary>
    private Control CreateOverflowTabBarDropDownPreview(string componentKey, int itemCount, bool disabled)
    {
        var stack = new FxStackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        stack.Children.Add(CreateOverflowTabBarPreview(disabled));
        stack.Children.Add(CreateComboBoxLikeDropDownSurface(itemCount));
        return stack;
    }

    /// <summary>
    /// Draws a fixed-size list panel that looks like an opened combo box drop-down without needing
    /// a real popup; rows beyond 400 units of height scroll vertically.
    /// </summary>
    private static Control CreateComboBoxLikeDropDownSurface(int itemCount)
    {
        var stackPanel = new StackPanel();
        for (var index = 0; index < itemCount; index++)
        {
            stackPanel.Children.Add(CreateComboBoxLikeDropDownRow(index));
        }

        // Fixed width, colour, corner radius and shadow give the surface the look of an open
        // drop-down.
        var contentBorder = new Border
        {
            Width = 136,
            MaxHeight = 400,
            Background = new SolidColorBrush(Color.Parse("#212126")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0, 2),
            BoxShadow = BoxShadows.Parse("0 6 16 0 #3D000000")
        };
        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 400,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = stackPanel
        };
        contentBorder.Child = scrollViewer;
        return contentBorder;
    }

    /// <summary>
    /// The first three rows each demonstrate one row state: index 0 selected, 1 hovered, 2 pressed;
    /// all later rows are plain.
    /// </summary>
    private static Control CreateComboBoxLikeDropDownRow(int index)
    {
        var isSelected = index == 0;
        var isHovered = index == 1;
        var isPressed = index == 2;
        // Hovered and pressed rows get distinct theme brushes; selected and plain rows have no
        // background.
        var backgroundToken = isPressed
            ? GetResourceBrush("Brush.White7")
            : isHovered
                ? GetResourceBrush("Brush.White8")
                : Brushes.Transparent;
        // Selected and pressed rows share the stronger text brush; hovered and plain rows use the
        // other one.
        var foregroundToken = isSelected || isPressed
            ? GetResourceBrush("Brush.White1")
            : GetResourceBrush("Brush.White2");
        // Rows after the first three are numbered from one, so index 3 is labelled with the number
        // 4.
        var textBlock = new FxTextBlock
        {
            Text = index switch
            {
                0 => "选中项",
                1 => "Hover",
                2 => "Pressed",
                _ => $"选项{index + 1}"
            },
            LineHeight = 18,
            Foreground = foregroundToken,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Font size is bound to a shared font key rather than a fixed number.
        textBlock.BindFontSize(FontKeys.Smaller);
        var border = new Border
        {
            MinHeight = 34,
            Padding = new Thickness(8),
            Background = backgroundToken,
            Child = textBlock
        };
        return border;
    }
}
