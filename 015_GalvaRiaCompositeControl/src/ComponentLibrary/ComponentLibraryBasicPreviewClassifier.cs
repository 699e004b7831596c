/*
 * Classifies component keys into preview categories, using case-insensitive ordinal comparison and
 * returning a bool per category so that a preview renderer can pick a branch. The text and button
 * checks match by prefix and first reject null or whitespace keys. Every other check compares
 * against one key or a fixed set of exact keys; string.Equals returns false for null in those
 * cases. The categories overlap: every FxTextBlock key also starts with the text prefix, so the
 * result a caller gets depends on which predicate it asks first.
 */
using System;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>通用基础组件类型判断。</summary>
internal static class ComponentLibraryBasicPreviewClassifier
{
    /// <summary>判断组件是否属于基础文本组件，用于选择对应的预览渲染分支。</summary>
    public static bool IsTextComponent(string componentKey)
    {
        // The whitespace guard has to come first because StartsWith would throw on a null key. The
        // prefix has no trailing dot, so any key that begins with these characters matches. For
        // example, "AVALONIA.TEXT.BODY" returns true because the comparison ignores case.
        return !string.IsNullOrWhiteSpace(componentKey)
               && componentKey.StartsWith("avalonia.text", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断组件是否属于 FxTextBlock 字号/字重标题组件。</summary>
    public static bool IsFxTextBlockComponent(string componentKey)
    {
        // All seven exact keys sit under the text prefix, so each one also makes IsTextComponent
        // return true. A caller that tests the broad text check before this one never reaches the
        // FxTextBlock branch. Null fails every comparison and returns false.
        return string.Equals(componentKey, "avalonia.text.body", StringComparison.OrdinalIgnoreCase)
               || string.Equals(componentKey, "avalonia.text.caption", StringComparison.OrdinalIgnoreCase)
               || string.Equals(componentKey, "avalonia.text.displayTitle", StringComparison.OrdinalIgnoreCase)
               || string.Equals(componentKey, "avalonia.text.largeTitle", StringComparison.OrdinalIgnoreCase)
               || string.Equals(componentKey, "avalonia.text.heading1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(componentKey, "avalonia.text.heading2", StringComparison.OrdinalIgnoreCase)
               || string.Equals(componentKey, "avalonia.text.heading3", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断组件是否属于按钮组件，用于选择按钮预览分支。</summary>
    public static bool IsButtonComponent(string componentKey)
    {
        // Two prefixes are accepted: "component.button" and a bare "button". Because this is
        // prefix matching, token names such as "component.button.primary.background" also count as
        // button keys. The toggle-style keys under "avalonia.selection" match neither prefix and
        // are left to IsToggleButtonComponent.
        return !string.IsNullOrWhiteSpace(componentKey)
               && (componentKey.StartsWith("component.button", StringComparison.OrdinalIgnoreCase)
                   || componentKey.StartsWith("button", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>判断当前组件是否是 CheckBox 组件。</summary>
    public static bool IsCheckBoxComponent(string componentKey)
    {
        // This is an exact match only, so a key with any suffix after "checkBox" returns false.
        return string.Equals(
            componentKey,
            "avalonia.selection.checkBox",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是 RadioButton 组件。</summary>
    public static bool IsRadioButtonComponent(string componentKey)
    {
        return string.Equals(
            componentKey,
            "avalonia.selection.radioButton",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是 Switch 组件。</summary>
    public static bool IsSwitchComponent(string componentKey)
    {
        return string.Equals(
            componentKey,
            "avalonia.selection.switch",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是 Avalonia ToggleButton 组件。</summary>
    public static bool IsToggleButtonComponent(string componentKey)
    {
        // Seven variants share one toggle category: plain, icon, sidebar navigation and check.
        // Suffixed forms such as ".emphasis" and ".small" are listed one by one because the match
        // is exact, not by prefix.
        return string.Equals(
                   componentKey,
                   "avalonia.selection.toggleButton",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.selection.iconToggleButton",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.selection.iconToggleButton.emphasis",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.selection.iconToggleButton.small",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.selection.sidebarNavToggleButton",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.selection.sidebarNavToggleButton.icon",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.selection.checkToggleButton",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是 SingleLineTextBox 输入组件。</summary>
    public static bool IsSingleLineTextBoxComponent(string componentKey)
    {
        return string.Equals(
            componentKey,
            "avalonia.input.singleLineTextBox",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是 SearchTextBox 输入组件。</summary>
    public static bool IsSearchTextBoxComponent(string componentKey)
    {
        return string.Equals(
            componentKey,
            "avalonia.input.searchTextBox",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是 GalvaRia 标准图标组件。</summary>
    public static bool IsGalvaRiaIconComponent(string componentKey)
    {
        // The match is exact, so the bordered key "avalonia.media.icon.bordered" returns false
        // here and is recognised only by IsBorderedGalvaRiaIconComponent.
        return string.Equals(
            componentKey,
            "avalonia.media.icon",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是带边框图标变体。</summary>
    public static bool IsBorderedGalvaRiaIconComponent(string componentKey)
    {
        return string.Equals(
            componentKey,
            "avalonia.media.icon.bordered",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是 ComboBox 变体。</summary>
    public static bool IsComboBoxComponent(string componentKey)
    {
        // Three styles (primary, secondary and text), each in medium and large, give six accepted
        // keys under the "avalonia.datetime" namespace. A new size or style needs its own
        // comparison added here.
        return string.Equals(
                   componentKey,
                   "avalonia.datetime.comboBox.primary.medium",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.datetime.comboBox.primary.large",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.datetime.comboBox.secondary.medium",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.datetime.comboBox.secondary.large",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.datetime.comboBox.text.medium",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.datetime.comboBox.text.large",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是溢出标签栏或分段标签栏组件。</summary>
    public static bool IsOverflowTabBarComponent(string componentKey)
    {
        // This category groups keys from two namespaces: the navigation overflow tab bar and the
        // segmented tab bar under selection.
        return string.Equals(
                   componentKey,
                   "avalonia.navigation.overflowTabBar",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   componentKey,
                   "avalonia.selection.segmentedTabBar",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否属于面包屑组件。</summary>
    public static bool IsBreadcrumbComponent(string componentKey)
    {
        return string.Equals(
            componentKey,
            "avalonia.navigation.breadcrumb",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是 Avalonia TabControl 组件。</summary>
    public static bool IsTabControlComponent(string componentKey)
    {
        // "avalonia.navigation.tabs" is a different key from the overflow tab bar, so this check
        // and IsOverflowTabBarComponent never both return true for the same input.
        return string.Equals(
            componentKey,
            "avalonia.navigation.tabs",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断当前组件是否是上下选择组件。</summary>
    public static bool IsNumericUpDownComponent(string componentKey)
    {
        return string.Equals(
            componentKey,
            "avalonia.input.numericUpDown",
            StringComparison.OrdinalIgnoreCase);
    }
}
