/*
 * Builds the catalogue of FxButton variants that the component library panel offers, and builds
 * the live preview button for each one. CreateButtonVariantOptions pairs each variant with a
 * preview factory, a list of color editors and a list of metric editors. Each preview factory
 * calls CreateButtonVariantPreview. That method fills in unset icon keys from the panel's
 * currently selected icon fields, then binds the button to a theme component key. The color-editor
 * factories map one component key to theme token names, each with a default theme key. The metric
 * factories describe the size-related tokens, each with a list of choices.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia;
using GalvaRia.UI;
using AButton = GalvaRia.UI.FxButton;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Returns eighteen options in a fixed order: default, primary and secondary at three sizes,
    /// then the icon, text and danger variants. The color and metric editor lists are built once,
    /// here, when the list is created. The preview lambdas run later, and read fields such as
    /// _selectedButtonIconKey each time they are invoked. So a preview rebuilt after the user picks
    /// another icon shows the new icon without the option list being rebuilt.
    /// </summary>
    private IReadOnlyList<BasicComponentVariantOption> CreateButtonVariantOptions()
    {
        // The three danger options reuse the secondary keys "button.secondary.large" and
        // "button.secondary.small" as their second argument, and get their colors from
        // CreateButtonDangerColorEditors. The icon-only option passes string.Empty as its text, so
        // that button shows only its icon.
        return
[
            new BasicComponentVariantOption(
                "FxButton / 默认按钮(大)",
                "button",
                disabled => CreateButtonVariantPreview("默认按钮", GalvaRiaButtonVariant.Default, GalvaRiaControlSize.ExtraLarge, disabled),
                CreateButtonDefaultColorEditors(),
                CreateButtonExtraLargeMetricEditors(),
                "FxButton",
                "默认按钮(大)"),
            new BasicComponentVariantOption(
                "FxButton / 默认按钮(中)",
                "button",
                disabled => CreateButtonVariantPreview("默认按钮", GalvaRiaButtonVariant.Default, GalvaRiaControlSize.Large, disabled),
                CreateButtonDefaultColorEditors(),
                CreateButtonLargeMetricEditors(),
                "FxButton",
                "默认按钮(中)"),
            new BasicComponentVariantOption(
                "FxButton / 默认按钮(小)",
                "button",
                disabled => CreateButtonVariantPreview("默认按钮", GalvaRiaButtonVariant.Default, GalvaRiaControlSize.Small, disabled),
                CreateButtonDefaultColorEditors(),
                CreateButtonSmallMetricEditors(),
                "FxButton",
                "默认按钮(小)"),
            new BasicComponentVariantOption(
                "FxButton / 主要按钮(大)",
                "button.primary.extra-large",
                disabled => CreateButtonVariantPreview("主要按钮", GalvaRiaButtonVariant.Primary, GalvaRiaControlSize.ExtraLarge, disabled),
                CreateButtonPrimaryColorEditors("button.primary.extra-large", "color.surface.button.brand.disable"),
                CreateButtonExtraLargeMetricEditors(),
                "FxButton",
                "主要按钮(大)"),
            new BasicComponentVariantOption(
                "FxButton / 主要按钮(中)",
                "button.primary.large",
                disabled => CreateButtonVariantPreview("主要按钮", GalvaRiaButtonVariant.Primary, GalvaRiaControlSize.Large, disabled),
                CreateButtonPrimaryColorEditors("button.primary.large", "color.surface.button.brand.disable"),
                CreateButtonLargeMetricEditors(),
                "FxButton",
                "主要按钮(中)"),
            new BasicComponentVariantOption(
                "FxButton / 主要按钮(小)",
                "button.primary.small",
                disabled => CreateButtonVariantPreview("主要按钮", GalvaRiaButtonVariant.Primary, GalvaRiaControlSize.Small, disabled),
                CreateButtonPrimaryColorEditors("button.primary.small", "color.surface.button.brand.disable"),
                CreateButtonSmallMetricEditors(),
                "FxButton",
                "主要按钮(小)"),
            new BasicComponentVariantOption(
                "FxButton / 次要按钮(大)",
                "button.secondary.extra-large",
                disabled => CreateButtonVariantPreview("次要按钮", GalvaRiaButtonVariant.Secondary, GalvaRiaControlSize.ExtraLarge, disabled),
                CreateButtonSecondaryColorEditors("button.secondary.extra-large"),
                CreateButtonExtraLargeMetricEditors(),
                "FxButton",
                "次要按钮(大)"),
            new BasicComponentVariantOption(
                "FxButton / 次要按钮(中)",
                "button.secondary.large",
                disabled => CreateButtonVariantPreview("次要按钮", GalvaRiaButtonVariant.Secondary, GalvaRiaControlSize.Large, disabled),
                CreateButtonSecondaryColorEditors("button.secondary.large"),
                CreateButtonLargeMetricEditors(),
                "FxButton",
                "次要按钮(中)"),
            new BasicComponentVariantOption(
                "FxButton / 次要按钮(小)",
                "button.secondary.small",
                disabled => CreateButtonVariantPreview("次要按钮", GalvaRiaButtonVariant.Secondary, GalvaRiaControlSize.Small, disabled),
                CreateButtonSecondaryColorEditors("button.secondary.small"),
                CreateButtonSmallMetricEditors(),
                "FxButton",
                "次要按钮(小)"),
            new BasicComponentVariantOption(
                "FxButton / 图标按钮",
                "button.secondary",
                disabled => CreateButtonVariantPreview(
                    "图标按钮",
                    GalvaRiaButtonVariant.Secondary,
                    GalvaRiaControlSize.Medium,
                    disabled,
                    leadingIconKey: FigmaIconKeys.CommonSearch24),
                CreateButtonSecondaryColorEditors("button.secondary"),
                CreateButtonMediumMetricEditors(),
                "FxButton",
                "图标按钮"),
            new BasicComponentVariantOption(
                "FxButton / 纯图标按钮",
                "button.icon",
                disabled => CreateButtonVariantPreview(
                    string.Empty,
                    GalvaRiaButtonVariant.Icon,
                    GalvaRiaControlSize.Medium,
                    disabled,
                    iconKey: _selectedButtonIconKey),
                CreateButtonIconColorEditors(),
                CreateButtonIconMetricEditors(),
                "FxButton",
                "纯图标按钮"),
            new BasicComponentVariantOption(
                "FxButton / 文字按钮主要",
                "button.text.primary",
                disabled => CreateButtonVariantPreview("Text Button", GalvaRiaButtonVariant.TextPrimary, GalvaRiaControlSize.Medium, disabled),
                CreateTextButtonPrimaryColorEditors(),
                CreateTextButtonMetricEditors("button.text.primary"),
                "FxButton",
                "文字按钮主要"),
            new BasicComponentVariantOption(
                "FxButton / 文字按钮次要",
                "button.text.secondary",
                disabled => CreateButtonVariantPreview("Text Button", GalvaRiaButtonVariant.TextSecondary, GalvaRiaControlSize.Medium, disabled),
                CreateTextButtonSecondaryColorEditors("button.text.secondary"),
                CreateTextButtonMetricEditors("button.text.secondary"),
                "FxButton",
                "文字按钮次要"),
            new BasicComponentVariantOption(
                "FxButton / 文字按钮右侧图标",
                "button.text.trailingIcon",
                disabled => CreateButtonVariantPreview(
                    "Text Button",
                    GalvaRiaButtonVariant.TextTrailingIcon,
                    GalvaRiaControlSize.Medium,
                    disabled,
                    trailingIconKey: _selectedTextButtonIconKey),
                CreateTextButtonSecondaryColorEditors("button.text.trailingIcon"),
                CreateTextButtonIconMetricEditors("button.text.trailingIcon"),
                "FxButton",
                "文字按钮右侧图标"),
            new BasicComponentVariantOption(
                "FxButton / 文字按钮左侧图标",
                "button.text.leadingIcon",
                disabled => CreateButtonVariantPreview(
                    "Text Button",
                    GalvaRiaButtonVariant.TextLeadingIcon,
                    GalvaRiaControlSize.Medium,
                    disabled,
                    leadingIconKey: _selectedTextButtonIconKey),
                CreateTextButtonSecondaryColorEditors("button.text.leadingIcon"),
                CreateTextButtonIconMetricEditors("button.text.leadingIcon"),
                "FxButton",
                "文字按钮左侧图标"),
            new BasicComponentVariantOption(
                "FxButton / 危险按钮(中)",
                "button.secondary.large",
                disabled => CreateButtonVariantPreview("危险操作", GalvaRiaButtonVariant.Danger, GalvaRiaControlSize.Medium, disabled),
                CreateButtonDangerColorEditors(),
                CreateButtonMediumMetricEditors(),
                "FxButton",
                "危险按钮(中)"),
            new BasicComponentVariantOption(
                "FxButton / 危险按钮(小)",
                "button.secondary.small",
                disabled => CreateButtonVariantPreview("危险操作", GalvaRiaButtonVariant.Danger, GalvaRiaControlSize.Small, disabled),
                CreateButtonDangerColorEditors(),
                CreateButtonSmallMetricEditors(),
                "FxButton",
                "危险按钮(小)"),
            new BasicComponentVariantOption(
                "FxButton / 危险按钮+图标",
                "button.secondary.large",
                disabled => CreateButtonVariantPreview(
                    "强制平仓",
                    GalvaRiaButtonVariant.Danger,
                    GalvaRiaControlSize.Medium,
                    disabled,
                    leadingIconKey: FigmaIconKeys.CommonWarning24),
                CreateButtonDangerColorEditors(),
                CreateButtonMediumMetricEditors(),
                "FxButton",
                "危险按钮+图标")
        ];
    }

    /// <summary>
    /// Creates one preview button for a variant and size. An explicit icon argument wins over the
    /// panel's selection, and a null, empty or whitespace argument falls back to the matching
    /// _selectedButton… field. The disabled flag maps to IsEnabled, so the same factory serves both
    /// the enabled and the disabled preview.
    /// </summary>
    private AButton CreateButtonVariantPreview(
        string text,
        GalvaRiaButtonVariant variant,
        GalvaRiaControlSize size,
        bool disabled,
        string leadingIconKey = "",
        string trailingIconKey = "",
        string iconKey = "")
    {
        // For example, the danger-with-icon option passes FigmaIconKeys.CommonWarning24 here, so
        // that key is used. The default buttons pass nothing, so they show
        // _selectedButtonLeadingIconKey. The text-leading-icon option passes
        // _selectedTextButtonIconKey, and falls back to the button selection when that field is
        // blank.
        var selectedLeadingIconKey = string.IsNullOrWhiteSpace(leadingIconKey) ? _selectedButtonLeadingIconKey : leadingIconKey;
        // Works the same way as the leading icon. Only the trailing-icon text option passes its
        // own key, _selectedTextButtonIconKey.
        var selectedTrailingIconKey = string.IsNullOrWhiteSpace(trailingIconKey) ? _selectedButtonTrailingIconKey : trailingIconKey;
        // The margin is one uniform value read from the MarginSm theme resource, or 4 when that
        // resource is absent. The loading icon always comes from the panel's selection, because no
        // parameter overrides it.
        var button = new AButton
        {
            Content = text,
            Variant = variant,
            Size = size,
            Margin = new Thickness(ReadMetric(ComponentMetricKeys.MarginSm, 4d)),
            IsEnabled = !disabled,
            HorizontalAlignment = HorizontalAlignment.Left,
            LeadingIconKey = selectedLeadingIconKey,
            TrailingIconKey = selectedTrailingIconKey,
            LoadingIconKey = _selectedButtonLoadingIconKey
        };

        // IconKey is assigned only for the Icon variant. Every other variant keeps the button's
        // own IconKey value and relies on its leading or trailing icon keys instead.
        if (variant == GalvaRiaButtonVariant.Icon)
        {
            // The icon-only option already passes _selectedButtonIconKey. So this fallback only
            // changes the result for a caller that passes a blank iconKey.
            button.IconKey = string.IsNullOrWhiteSpace(iconKey) ? _selectedButtonIconKey : iconKey;
        }

        // The fill color is applied only when a key is selected. With a blank selection, the
        // button's own IconFillColorKey value is left untouched instead of being overwritten with
        // an empty key.
        if (!string.IsNullOrWhiteSpace(_selectedButtonIconFillColorKey))
        {
            button.IconFillColorKey = _selectedButtonIconFillColorKey;
        }

        // This runs after every property above has been assigned, so GetButtonPreviewComponentKey
        // receives the fully configured button. The theme binder then ties the button's styling to
        // the key that method returns.
        FxComponentThemeBinder.SetComponentKey(button, GetButtonPreviewComponentKey(button));
        return button;
    }

    /// <summary>
    /// Reads a numeric theme resource, returning the fallback when TryFindResourceQuiet reports no
    /// match. For example, if the MarginSm resource is missing,
    /// ReadMetric(ComponentMetricKeys.MarginSm, 4d) yields 4.
    /// </summary>
    private static double ReadMetric(string resourceKey, double fallback)
    {
        return ResourceMap.TryFindResourceQuiet(resourceKey, out double value) ? value : fallback;
    }

    /// <summary>
    /// Composes the per-component metric key with FxComponentThemeTokens.MetricKey, then resolves
    /// it through ReadMetric using the same fallback rule.
    /// </summary>
    private static double ReadComponentMetric(string componentKey, string propertyName, double fallback)
    {
        return ReadMetric(FxComponentThemeTokens.MetricKey(componentKey, propertyName), fallback);
    }

    /// <summary>
    /// Chooses the default theme key for a primary button's pressed background. The comparison
    /// ignores case, so "Button.Primary.Small" also matches. For example, "button.primary.small"
    /// gives "color.surface.button.brand.active", and "button.primary.large" or
    /// "button.primary.extra-large" gives "color.primary.40".
    /// </summary>
    private static string GetPrimaryButtonPressedDefaultKey(string componentKey)
    {
        return string.Equals(componentKey, "button.primary.small", StringComparison.OrdinalIgnoreCase)
            ? "color.surface.button.brand.active"
            : "color.primary.40";
    }

    /// <summary>
    /// Builds color editors for the plain "button" component, shared by all three default sizes.
    /// There are eleven entries: base, hover, pressed and disabled states, plus focus. Each entry
    /// holds a token name built from the component key, a label and a default theme key.
    /// </summary>
    private static IReadOnlyList<BasicColorEditorDefinition> CreateButtonDefaultColorEditors()
    {
        // Unlike the other entries, the focus border uses the literal token
        // "component.button.focusBorder" rather than ColorTokenName. The primary and secondary
        // editors use the same literal, so all three lists edit one shared focus token.
        return
        [
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "background"), "背景色", "color.surface.secondary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "foreground"), "文字色", "color.text.primary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "border"), "边框色", "color.border.12"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "hoverBackground"), "Hover 背景色", "color.surface.hover"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "hoverBorder"), "Hover 边框色", "color.border.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "pressedBackground"), "Pressed 背景色", "color.surface.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "pressedBorder"), "Pressed 边框色", "color.border.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "disabledBackground"), "禁用背景色", "color.surface.secondary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "disabledForeground"), "禁用文字色", "color.text.disable"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button", "disabledBorder"), "禁用边框色", "color.border.12"),
            new BasicColorEditorDefinition("component.button.focusBorder", "聚焦边框色", "color.primary")
        ];
    }

    /// <summary>
    /// Builds ten primary-button color editors for the given size-specific component key. This list
    /// has no hoverBorder entry. The pressed-background default comes from
    /// GetPrimaryButtonPressedDefaultKey, and the disabled-background default comes from the
    /// caller; all three callers pass "color.surface.button.brand.disable".
    /// </summary>
    private static IReadOnlyList<BasicColorEditorDefinition> CreateButtonPrimaryColorEditors(string componentKey, string disabledBackgroundDefaultKey)
    {
        // Base and disabled borders both default to "color.transparent", so a primary button shows
        // no visible border outside the pressed state unless an editor sets one.
        return
        [
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "background"), "背景色", "color.surface.button.brand"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "foreground"), "文字色", "color.text.primary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "border"), "边框色", "color.transparent"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "hoverBackground"), "Hover 背景色", "color.surface.hover"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "pressedBackground"), "Pressed 背景色", GetPrimaryButtonPressedDefaultKey(componentKey)),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "pressedBorder"), "Pressed 边框色", "color.border.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "disabledBackground"), "禁用背景色", disabledBackgroundDefaultKey),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "disabledForeground"), "禁用文字色", "color.text.disable"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "disabledBorder"), "禁用边框色", "color.transparent"),
            new BasicColorEditorDefinition("component.button.focusBorder", "聚焦边框色", "color.primary")
        ];
    }

    /// <summary>
    /// Builds nine secondary-button color editors, and leaves out the hoverBorder and pressedBorder
    /// entries that the default list has. The componentKey parameter defaults to
    /// "button.secondary". The size-specific options pass their own keys, such as
    /// "button.secondary.small", so each size gets separate tokens.
    /// </summary>
    private static IReadOnlyList<BasicColorEditorDefinition> CreateButtonSecondaryColorEditors(string componentKey = "button.secondary")
    {
        // The foreground defaults to "color.text.brand" on a "color.surface.button.brand.10"
        // background. The focus border again targets the shared literal token.
        return
        [
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "background"), "背景色", "color.surface.button.brand.10"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "foreground"), "文字色", "color.text.brand"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "border"), "边框色", "color.transparent"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "hoverBackground"), "Hover 背景色", "color.surface.hover"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "pressedBackground"), "Pressed 背景色", "color.surface.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "disabledBackground"), "禁用背景色", "color.surface.secondary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "disabledForeground"), "禁用文字色", "color.text.disable"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "disabledBorder"), "禁用边框色", "color.transparent"),
            new BasicColorEditorDefinition("component.button.focusBorder", "聚焦边框色", "color.primary")
        ];
    }

    /// <summary>
    /// Builds color editors for the icon-only button, using the fixed key "button.icon". It adds
    /// "iconForeground" and "activeForeground" entries for the glyph.
    /// </summary>
    private static IReadOnlyList<BasicColorEditorDefinition> CreateButtonIconColorEditors()
    {
        // Here the focus border is built with ColorTokenName("button.icon", "focusBorder") and
        // defaults to "color.primary.100". So this variant edits its own focus token, not the
        // literal shared by the other button lists.
        return
        [
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "background"), "背景色", "color.transparent"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "border"), "边框色", "color.transparent"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "hoverBackground"), "Hover 背景色", "color.surface.hover"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "pressedBackground"), "Pressed 背景色", "color.surface.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "foreground"), "文字色", "color.text.primary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "disabledForeground"), "禁用图标色", "color.text.disable"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "iconForeground"), "图标色", "color.icon.secondary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "activeForeground"), "激活图标色", "color.icon.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.icon", "focusBorder"), "聚焦边框色", "color.primary.100")
        ];
    }

    /// <summary>
    /// Used by all three danger options, so those options carry no color editors in their
    /// definitions.
    /// </summary>
    private static IReadOnlyList<BasicColorEditorDefinition> CreateButtonDangerColorEditors()
    {
        // Collection expression for an empty IReadOnlyList of BasicColorEditorDefinition.
        return [];
    }

    /// <summary>
    /// Builds the four foreground-only color editors for the primary text button under
    /// "button.text.primary". It has no background, border or icon entries. The disabled default
    /// reuses "color.surface.button.brand.disable".
    /// </summary>
    private static IReadOnlyList<BasicColorEditorDefinition> CreateTextButtonPrimaryColorEditors()
    {
        // The foreground defaults to "color.link". The pressed foreground defaults to
        // "color.surface.active", a surface key, unlike the secondary text list, which uses
        // "color.text.active".
        return
        [
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.text.primary", "foreground"), "文字色", "color.link"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.text.primary", "hoverForeground"), "Hover 文字色", "color.text.hover"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.text.primary", "pressedForeground"), "Pressed 文字色", "color.surface.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName("button.text.primary", "disabledForeground"), "禁用文字色", "color.surface.button.brand.disable")
        ];
    }

    /// <summary>
    /// Shared by the secondary text button and both icon text buttons, each passing its own key. So
    /// "button.text.leadingIcon" and "button.text.trailingIcon" tokens are edited independently.
    /// </summary>
    private static IReadOnlyList<BasicColorEditorDefinition> CreateTextButtonSecondaryColorEditors(string componentKey)
    {
        // There are six entries: four text states plus "iconForeground" and "activeForeground",
        // which cover the icon that the leading- and trailing-icon variants render.
        return
        [
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "foreground"), "文字色", "color.text.secondary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "hoverForeground"), "Hover 文字色", "color.text.hover"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "pressedForeground"), "Pressed 文字色", "color.text.active"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "disabledForeground"), "禁用文字色", "color.text.disable"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "iconForeground"), "图标色", "color.icon.secondary"),
            new BasicColorEditorDefinition(FxComponentThemeTokens.ColorTokenName(componentKey, "activeForeground"), "激活图标色", "color.icon.active")
        ];
    }

    /// <summary>
    /// Builds the metric editors for the Medium button size. This list is used by the icon, danger
    /// medium and danger-with-icon options. Each definition takes a lowercase token key, a
    /// capitalized resource key, a label, a list of choices and a default key.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateButtonMediumMetricEditors()
    {
        // A mutable List is used so that the shared icon metrics can be appended below. Callers
        // only see it as IReadOnlyList. The padding entries name their own capitalized resource
        // key as their default, while height defaults to "height.28" and font size to
        // FontKeys.Normal.
        var metrics = new List<BasicMetricEditorDefinition>
        {
            new BasicMetricEditorDefinition(
                "component.button.medium.Radius.Medium",
                "Component.button.medium.Radius.Medium",
                "圆角",
                CreateMetricChoices("Radius.Medium"),
                ComponentMetricKeys.RadiusMd),
            new BasicMetricEditorDefinition(
                "component.button.medium.Padding.X",
                "Component.button.medium.Padding.X",
                "水平内边距",
                CreateButtonPaddingXChoices(),
                "Component.button.medium.Padding.X"),
            new BasicMetricEditorDefinition(
                "component.button.medium.Padding.Y",
                "Component.button.medium.Padding.Y",
                "垂直内边距",
                CreateButtonPaddingYChoices(),
                "Component.button.medium.Padding.Y"),
            new BasicMetricEditorDefinition(
                "component.button.medium.Height",
                "Component.button.medium.Height",
                "高度",
                CreateMetricChoices("Height"),
                "height.28"),
            new BasicMetricEditorDefinition(
                "component.button.medium.FontSize",
                "Component.button.medium.FontSize",
                "字号",
                CreateMetricChoices("FontSize"),
                FontKeys.Normal)
        };

        // The shared icon-metric editors are appended after the five size metrics, so they always
        // appear last in this list.
        metrics.AddRange(CreateButtonSharedIconMetricEditors(GalvaRiaControlSize.Medium));
        // Returns the combined list: five medium metrics followed by the shared icon metrics for
        // GalvaRiaControlSize.Medium.
        return metrics;
    }
}
