/*
 * Catalogues the theme tokens for UI components and derives their resource key strings. Constants
 * name component keys, built as dotted paths under category roots, and property names for colors,
 * metrics and font families. Static helpers turn a component/property pair into token names and
 * resource keys. The Build methods expand slot templates across ComponentKeys and then add
 * per-component variant slots; GetColorTokens and its siblings serve the results by component key.
 * Fallback lookups walk the parent chain in ParentComponentKeys, and the Has* checks test a
 * composite slot key against precomputed sets.
 */
namespace GalvaRia.UI;

/// <summary>
/// One resolved color token. ComponentKey and PropertyName identify the slot. TokenName, ColorKey
/// and BrushKey are built from that pair by ColorTokenName, ColorKey and BrushKey.
/// DefaultReferenceKey and FallbackBrushKey are copied from the slot that produced the entry, or
/// chosen by the disabled-foreground synthesis in BuildColorTokens.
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
    /// <summary>
    /// Category roots that every component key below extends with ".name" segments. Because they
    /// are const, all the concatenations below are fixed at compile time.
    /// </summary>
    public const string Text = "avalonia.text";
    public const string Content = "avalonia.content";
    public const string Media = "avalonia.media";
    public const string Layout = "avalonia.layout";
    public const string Selection = "avalonia.selection";
    public const string Button = "button";
    public const string Input = "avalonia.input";
    public const string Range = "avalonia.range";
    public const string Display = "avalonia.display";
    public const string Items = "avalonia.items";
    public const string Picker = "avalonia.datetime";
    public const string Advanced = "avalonia.advanced";
    public const string Navigation = "avalonia.navigation";
    public const string Popup = "avalonia.popup";
    public const string Color = "avalonia.color";
    public const string Scroll = "avalonia.scroll";

    /// <summary>
    /// Component keys join a root and a segment with a dot, e.g. TextTitle is
    /// "avalonia.text.title". Some keys extend other keys, so a key can be a textual prefix of
    /// another.
    /// </summary>
    public const string TextTitle = Text + ".title";
    public const string TextBody = Text + ".body";
    public const string TextCaption = Text + ".caption";
    public const string TextDisplayTitle = Text + ".displayTitle";
    public const string TextLargeTitle = Text + ".largeTitle";
    public const string TextHeading1 = Text + ".heading1";
    public const string TextHeading2 = Text + ".heading2";
    public const string TextHeading3 = Text + ".heading3";
    public const string TextNumber = Text + ".number";
    public const string TextSelectable = Text + ".selectable";
    public const string TextLabel = Text + ".label";
    public const string TextHyperlink = Text + ".hyperlink";

    public const string ContentControl = Content + ".contentControl";
    public const string HeaderedContent = Content + ".headeredContent";
    public const string GroupBox = Content + ".groupBox";

    public const string MediaIcon = Media + ".icon";
    public const string MediaIconBordered = Media + ".icon.bordered";
    public const string MediaImage = Media + ".image";

    public const string LayoutBorder = Layout + ".border";
    public const string LayoutPanel = Layout + ".panel";
    public const string LayoutStackPanel = Layout + ".stackPanel";
    public const string LayoutGrid = Layout + ".grid";

    public const string SelectionCheckBox = Selection + ".checkBox";
    public const string SelectionRadioButton = Selection + ".radioButton";
    public const string SelectionSwitch = Selection + ".switch";
    public const string SelectionTag = Selection + ".tag";
    /// <summary>
    /// Size variants extend SelectionTag, so SelectionTagLabel16 is
    /// "avalonia.selection.tag.label16".
    /// </summary>
    public const string SelectionTagLabel16 = SelectionTag + ".label16";
    public const string SelectionTagLabel14 = SelectionTag + ".label14";
    public const string SelectionTagLabel12 = SelectionTag + ".label12";
    public const string SelectionSegmentedTabBar = Selection + ".segmentedTabBar";
    public const string SelectionToggleButton = Selection + ".toggleButton";
    public const string SelectionIconToggleButton = Selection + ".iconToggleButton";
    public const string SelectionIconHoverToggleButton = SelectionIconToggleButton + ".hover";
    public const string SelectionIconToggleButtonEmphasis = SelectionIconToggleButton + ".emphasis";
    public const string SelectionIconToggleButtonSmall = SelectionIconToggleButton + ".small";
    public const string SelectionSidebarNavToggleButton = Selection + ".sidebarNavToggleButton";
    /// <summary>
    /// Has the same string value as SelectionSidebarNavIconToggleButton on the next line, so both
    /// constants address the same token slots.
    /// </summary>
    public const string SelectionPureIconSelectedFillToggleButton = Selection + ".sidebarNavToggleButton.icon";
    public const string SelectionSidebarNavIconToggleButton = Selection + ".sidebarNavToggleButton.icon";
    public const string SelectionCheckToggleButton = Selection + ".checkToggleButton";
    public const string SelectionButtonSpinner = Selection + ".buttonSpinner";

    /// <summary>
    /// Button variants extend ButtonPrimary or ButtonSecondary, e.g. ButtonPrimarySmall is
    /// "button.primary.small". The size segments use "extra-large", with a hyphen, inside the
    /// dotted path.
    /// </summary>
    public const string ButtonPrimary = Button + ".primary";
    public const string ButtonPrimarySmall = ButtonPrimary + ".small";
    public const string ButtonPrimaryLarge = ButtonPrimary + ".large";
    public const string ButtonPrimaryExtraLarge = ButtonPrimary + ".extra-large";
    public const string ButtonSecondary = Button + ".secondary";
    public const string ButtonSecondarySmall = ButtonSecondary + ".small";
    public const string ButtonSecondaryLarge = ButtonSecondary + ".large";
    public const string ButtonSecondaryExtraLarge = ButtonSecondary + ".extra-large";
    public const string ButtonDisabled = Button + ".disabled";
    public const string ButtonTextPrimary = Button + ".text.primary";
    public const string ButtonTextSecondary = Button + ".text.secondary";
    public const string ButtonTextTrailingIcon = Button + ".text.trailingIcon";
    public const string ButtonTextLeadingIcon = Button + ".text.leadingIcon";
    public const string ButtonSmall = Button + ".small";
    public const string ButtonMedium = Button + ".medium";
    public const string ButtonLarge = Button + ".large";
    public const string ButtonExtraLarge = Button + ".extra-large";
    public const string ButtonIcon = Button + ".icon";

    public const string InputTextBox = Input + ".textBox";
    public const string InputTextBoxSmall = InputTextBox + ".small";
    public const string InputTextBoxLarge = InputTextBox + ".large";
    public const string InputSingleLineTextBox = Input + ".singleLineTextBox";
    public const string InputSearchTextBox = Input + ".searchTextBox";
    public const string InputMaskedTextBox = Input + ".maskedTextBox";
    public const string InputNumericUpDown = Input + ".numericUpDown";

    public const string RangeSlider = Range + ".slider";
    public const string RangeProgressBar = Range + ".progressBar";
    public const string RangeSpinner = Range + ".spinner";
    public const string RangeDoubleThumbSlider = Range + ".doubleThumbSlider";

    public const string DisplayCard = Display + ".card";

    public const string PickerComboBox = Picker + ".comboBox";
    /// <summary>
    /// ComboBox variants combine an emphasis segment with a size segment under PickerComboBox, e.g.
    /// "avalonia.datetime.comboBox.primary.medium".
    /// </summary>
    public const string PickerComboBoxPrimaryMedium = PickerComboBox + ".primary.medium";
    public const string PickerComboBoxPrimaryLarge = PickerComboBox + ".primary.large";
    public const string PickerComboBoxSecondaryMedium = PickerComboBox + ".secondary.medium";
    public const string PickerComboBoxSecondaryLarge = PickerComboBox + ".secondary.large";
    public const string PickerComboBoxPopup = PickerComboBox + ".popup";
    public const string PickerComboBoxItem = PickerComboBox + ".item";
    public const string PickerComboBoxTextMedium = PickerComboBox + ".text.medium";
    public const string PickerComboBoxTextLarge = PickerComboBox + ".text.large";
    public const string PickerComboBoxFilledMedium = PickerComboBox + ".filled.medium";
    public const string PickerDate = Picker + ".date";
    public const string PickerTime = Picker + ".time";

    public const string ItemsList = Items + ".list";
    public const string ItemsListItem = ItemsList + ".item";
    public const string ItemsTab = Items + ".tab";
    public const string ItemsDataGrid = Items + ".dataGrid";
    public const string ItemsCarousel = Items + ".carousel";

    public const string AdvancedAutoComplete = Advanced + ".autoComplete";
    public const string AdvancedTree = Advanced + ".tree";

    public const string NavigationBreadcrumb = Navigation + ".breadcrumb";
    public const string NavigationTabs = Navigation + ".tabs";
    public const string NavigationOverflowTabBar = Navigation + ".overflowTabBar";
    public const string NavigationPageTabBar = Navigation + ".pageTabBar";
    public const string NavigationModulePrimaryTabBar = Navigation + ".modulePrimaryTabBar";
    public const string NavigationModuleSecondaryTabBar = Navigation + ".moduleSecondaryTabBar";
    public const string NavigationModuleTertiaryTabBar = Navigation + ".moduleTertiaryTabBar";
    public const string NavigationPagination = Navigation + ".pagination";
    public const string NavigationMenu = Navigation + ".menu";
    public const string NavigationCommandBar = Navigation + ".commandBar";

    public const string PopupPopover = Popup + ".popover";
    public const string PopupPanel = Popup + ".panel";
    public const string PopupToolTip = Popup + ".toolTip";
    public const string PopupContextMenuTransparent = Popup + ".contextMenu.transparent";
    /// <summary>
    /// Extends PopupContextMenuTransparent, giving
    /// "avalonia.popup.contextMenu.transparent.submenu".
    /// </summary>
    public const string PopupContextMenuTransparentSubmenu = PopupContextMenuTransparent + ".submenu";

    public const string ColorPicker = Color + ".picker";

    public const string ScrollViewer = Scroll + ".viewer";
    public const string ScrollBar = Scroll + ".bar";

    /// <summary>
    /// Color property names in camelCase. They are used as the PropertyName part of color slots and
    /// as the last segment before ".Color" or ".Brush" in the resource keys.
    /// </summary>
    public const string Background = "background";
    public const string Foreground = "foreground";
    public const string SecondaryForeground = "secondaryForeground";
    public const string Border = "border";
    public const string HoverBackground = "hoverBackground";
    public const string HoverForeground = "hoverForeground";
    public const string HoverBorder = "hoverBorder";
    public const string PressedBackground = "pressedBackground";
    public const string PressedForeground = "pressedForeground";
    public const string PressedBorder = "pressedBorder";
    public const string ActiveBackground = "activeBackground";
    public const string ActiveForeground = "activeForeground";
    public const string ActiveHighlightForeground = "activeHighlightForeground";
    public const string ActiveBorder = "activeBorder";
    public const string ActiveHoverBackground = "activeHoverBackground";
    public const string ActiveHoverForeground = "activeHoverForeground";
    public const string ActiveHoverBorder = "activeHoverBorder";
    public const string DisabledBackground = "disabledBackground";
    public const string DisabledForeground = "disabledForeground";
    public const string DisabledBorder = "disabledBorder";
    public const string FocusBorder = "focusBorder";
    public const string ErrorBorder = "errorBorder";
    public const string PlaceholderForeground = "placeholderForeground";
    public const string IconForeground = "iconForeground";
    public const string ActiveIconForeground = "activeIconForeground";
    public const string BlurBackground = "blurBackground";

    /// <summary>
    /// Metric property names in PascalCase, some with a dotted axis or side. The three Radius names
    /// are the only ones IsRadiusMetric recognises.
    /// </summary>
    public const string RadiusSmall = "Radius.Small";
    public const string RadiusMedium = "Radius.Medium";
    public const string RadiusLarge = "Radius.Large";

    public const string PaddingX = "Padding.X";
    public const string PaddingY = "Padding.Y";
    public const string PaddingLeft = "Padding.Left";
    public const string PaddingTop = "Padding.Top";
    public const string PaddingRight = "Padding.Right";
    public const string PaddingBottom = "Padding.Bottom";
    public const string ContentPadding = "ContentPadding";
    public const string ContentPaddingLeft = ContentPadding + ".Left";
    public const string ContentPaddingTop = ContentPadding + ".Top";
    public const string ContentPaddingRight = ContentPadding + ".Right";
    public const string ContentPaddingBottom = ContentPadding + ".Bottom";
    public const string BorderThickness = "BorderThickness";
    public const string ItemPaddingX = "ItemPadding.X";
    public const string ItemPaddingY = "ItemPadding.Y";
    public const string IndicatorGap = "IndicatorGap";
    public const string IndicatorThickness = "IndicatorThickness";
    public const string IndicatorRadius = "IndicatorRadius";
    public const string IndicatorInsetLeft = "IndicatorInset.Left";
    public const string IndicatorInsetRight = "IndicatorInset.Right";
    public const string ContentMarginX = "ContentMargin.X";
    public const string ContentMarginY = "ContentMargin.Y";
    public const string ContentMarginLeft = "ContentMargin.Left";
    public const string ContentMarginTop = "ContentMargin.Top";
    public const string ContentMarginRight = "ContentMargin.Right";
    public const string ContentMarginBottom = "ContentMargin.Bottom";
    public const string MarginX = "Margin.X";
    public const string MarginY = "Margin.Y";
    public const string FontSize = "FontSize";
    public const string LineHeight = "LineHeight";
    public const string FontFamily = "FontFamily";
    public const string FontWeight = "FontWeight";
    public const string ActiveFontWeight = "ActiveFontWeight";
    public const string IconSize = "IconSize";
    public const string SubmenuArrowSize = "SubmenuArrowSize";
    public const string Gap = "Gap";
    public const string ItemGap = "ItemGap";
    public const string SeparatorGap = "SeparatorGap";
    public const string SeparatorHeight = "SeparatorHeight";
    public const string Width = "Width";
    public const string Height = "Height";

    /// <summary>
    /// Template for a color property that BuildColorTokens applies to every key in ComponentKeys.
    /// FallbackBrushKey may be null.
    /// </summary>
    private readonly record struct ColorSlot(
        string PropertyName,
        string DefaultReferenceKey,
        string? FallbackBrushKey);

    /// <summary>
    /// Template for a metric property. It carries an optional metric key to fall back to and a
    /// numeric FallbackValue.
    /// </summary>
    private readonly record struct MetricSlot(
        string PropertyName,
        string? FallbackMetricKey,
        double FallbackValue);

    private readonly record struct FontFamilySlot(
        string PropertyName,
        string FallbackFontFamilyKey);

    /// <summary>
    /// Like ColorSlot, but bound to a single ComponentKey. When its component/property pair
    /// matches, it replaces the template-generated entry.
    /// </summary>
    private readonly record struct ColorSlotOverride(
        string ComponentKey,
        string PropertyName,
        string DefaultReferenceKey,
        string? FallbackBrushKey);

    private readonly record struct MetricSlotOverride(
        string ComponentKey,
        string PropertyName,
        string? FallbackMetricKey,
        double FallbackValue);

    private readonly record struct FontFamilySlotOverride(
        string ComponentKey,
        string PropertyName,
        string FallbackFontFamilyKey);

    /// <summary>
    /// Lower-case token name, e.g. ("button.primary", "background") gives
    /// "component.button.primary.background".
    /// </summary>
    public static string ColorTokenName(string componentKey, string propertyName)
        => "component." + componentKey + "." + propertyName;

    /// <summary>
    /// Capitalised resource key ending in ".Color", e.g.
    /// "Component.button.primary.background.Color". BrushKey gives the same text with ".Brush" at
    /// the end.
    /// </summary>
    public static string ColorKey(string componentKey, string propertyName)
        => $"Component.{componentKey}.{propertyName}.Color";

    public static string BrushKey(string componentKey, string propertyName)
        => $"Component.{componentKey}.{propertyName}.Brush";

    /// <summary>
    /// Has the same shape as FontFamilyKey, so a metric key and a font family key differ only by
    /// the property name passed in.
    /// </summary>
    public static string MetricKey(string componentKey, string propertyName)
        => "Component." + componentKey + "." + propertyName;

    public static string FontFamilyKey(string componentKey, string propertyName = FontFamily)
        => "Component." + componentKey + "." + propertyName;

    /// <summary>
    /// Appends ".CornerRadius" to the metric key, e.g. ("button.primary", RadiusSmall) gives
    /// "Component.button.primary.Radius.Small.CornerRadius".
    /// </summary>
    public static string CornerRadiusKey(string componentKey, string propertyName)
        => MetricKey(componentKey, propertyName) + ".CornerRadius";

    /// <summary>
    /// Case-insensitive match against the three Radius constants. Any other name, including other
    /// metrics, returns false.
    /// </summary>
    public static bool IsRadiusMetric(string propertyName)
        => string.Equals(propertyName, RadiusSmall, StringComparison.OrdinalIgnoreCase)
            || string.Equals(propertyName, RadiusMedium, StringComparison.OrdinalIgnoreCase)
            || string.Equals(propertyName, RadiusLarge, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the built list for the component. An unknown key returns an empty list rather than
    /// null, so callers can enumerate without checking.
    /// </summary>
    public static IReadOnlyList<FxComponentColorTokenDefinition> GetColorTokens(string componentKey)
        => ColorTokensByComponentKey.TryGetValue(componentKey, out var tokens)
            ? tokens
            : [];

    public static IReadOnlyList<FxComponentMetricTokenDefinition> GetMetricTokens(string componentKey)
        => MetricTokensByComponentKey.TryGetValue(componentKey, out var tokens)
            ? tokens
            : [];

    public static IReadOnlyList<FxComponentFontFamilyTokenDefinition> GetFontFamilyTokens(string componentKey)
        => FontFamilyTokensByComponentKey.TryGetValue(componentKey, out var tokens)
            ? tokens
            : [];

    /// <summary>
    /// Looks up a composite SlotKey in a precomputed set. HasExplicitColorToken does the same
    /// against a separate set, so the two checks can answer differently for the same pair.
    /// </summary>
    public static bool HasColorToken(string componentKey, string propertyName)
        => ColorTokenSlotKeys.Contains(SlotKey(componentKey, propertyName));

    public static bool HasExplicitColorToken(string componentKey, string propertyName)
        => ExplicitColorTokenSlotKeys.Contains(SlotKey(componentKey, propertyName));

    public static bool HasMetricToken(string componentKey, string propertyName)
        => MetricTokenSlotKeys.Contains(SlotKey(componentKey, propertyName));

    public static bool HasFontFamilyToken(string componentKey, string propertyName)
        => FontFamilyTokenSlotKeys.Contains(SlotKey(componentKey, propertyName));

    /// <summary>
    /// Walks ParentComponentKeys from the given key upward and returns the ancestors nearest first,
    /// without the key itself. A key with no parent entry gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetFallbackComponentKeys(string componentKey)
    {
        var keys = new List<string>();
        var current = componentKey;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The loop stops at the first key without a parent, or at a parent already collected. The
        // seen set compares case-insensitively, so a chain that revisits a key ends there instead
        // of looping forever.
        while (ParentComponentKeys.TryGetValue(current, out var parent) && seen.Add(parent))
        {
            keys.Add(parent);
            current = parent;
        }

        return keys;
    }

    /// <summary>
    /// Returns every key in ParentComponentKeys whose ancestor chain contains componentKey, in the
    /// map's enumeration order. Only keys that have a parent entry are candidates, and each
    /// candidate's whole chain is recomputed, so the cost grows with the number of entries times
    /// the chain depth.
    /// </summary>
    public static IReadOnlyList<string> GetDescendantComponentKeys(string componentKey)
    {
        var keys = new List<string>();
        foreach (var pair in ParentComponentKeys)
        {
            // Compares case-insensitively, so a differently cased componentKey still matches its
            // descendants.
            if (GetFallbackComponentKeys(pair.Key).Contains(componentKey, StringComparer.OrdinalIgnoreCase))
            {
                keys.Add(pair.Key);
            }
        }

        return keys;
    }

    /// <summary>
    /// Builds the color list in three passes. First, every key in ComponentKeys is crossed with
    /// every ColorSlot template. Second, all VariantColorSlots are appended. Third, a
    /// DisabledForeground entry is synthesised for each variant component that sets Foreground but
    /// has no DisabledForeground of its own. In the resulting list, base entries come before
    /// variants and variants before synthesised entries.
    /// </summary>
    private static IReadOnlyList<FxComponentColorTokenDefinition> BuildColorTokens()
    {
        var tokens = new List<FxComponentColorTokenDefinition>();
        // Collects the component/property pairs that variant slots define. The base pass skips
        // these pairs, so a variant takes the place of the template entry instead of sitting
        // beside it.
        var overriddenSlots = VariantColorSlots
            .Select(slot => SlotKey(slot.ComponentKey, slot.PropertyName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var componentKey in ComponentKeys)
        {
            foreach (var slot in ColorSlots)
            {
                if (overriddenSlots.Contains(SlotKey(componentKey, slot.PropertyName)))
                {
                    continue;
                }

                tokens.Add(new FxComponentColorTokenDefinition(
                    componentKey,
                    slot.PropertyName,
                    ColorTokenName(componentKey, slot.PropertyName),
                    ColorKey(componentKey, slot.PropertyName),
                    BrushKey(componentKey, slot.PropertyName),
                    slot.DefaultReferenceKey,
                    slot.FallbackBrushKey));
            }
        }

        foreach (var slot in VariantColorSlots)
        {
            tokens.Add(new FxComponentColorTokenDefinition(
                slot.ComponentKey,
                slot.PropertyName,
                ColorTokenName(slot.ComponentKey, slot.PropertyName),
                ColorKey(slot.ComponentKey, slot.PropertyName),
                BrushKey(slot.ComponentKey, slot.PropertyName),
                slot.DefaultReferenceKey,
                slot.FallbackBrushKey));
        }

        // Components whose variant slots set DisabledForeground explicitly. These components are
        // skipped in the synthesis pass, and their keys serve as inherited fallbacks for other
        // components.
        var explicitDisabledForegroundKeys = VariantColorSlots
            .Where(slot => string.Equals(slot.PropertyName, DisabledForeground, StringComparison.OrdinalIgnoreCase))
            .Select(slot => slot.ComponentKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Here the loop variable is a component key string, not a slot. Distinct makes a component
        // with several Foreground variant entries produce only one synthesised entry.
        foreach (var slot in VariantColorSlots
            .Where(slot => string.Equals(slot.PropertyName, Foreground, StringComparison.OrdinalIgnoreCase))
            .Select(slot => slot.ComponentKey)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (explicitDisabledForegroundKeys.Contains(slot))
            {
                continue;
            }

            // Default targets used when no ancestor defines an explicit variant
            // DisabledForeground.
            var fallbackBrushKey = "Brush.TextDisable";
            var fallbackReferenceKey = "color.text.disable";
            // Takes the nearest ancestor with an explicit variant DisabledForeground. For example,
            // if "button.primary" sets one and a child's chain starts with it, the child falls
            // back to "Component.button.primary.disabledForeground.Brush" and ".Color". Only
            // variant slots are searched, not base template entries.
            foreach (var fallbackKey in GetFallbackComponentKeys(slot))
            {
                if (explicitDisabledForegroundKeys.Contains(fallbackKey))
                {
                    fallbackBrushKey = BrushKey(fallbackKey, DisabledForeground);
                    fallbackReferenceKey = ColorKey(fallbackKey, DisabledForeground);
                    break;
                }
            }

            tokens.Add(new FxComponentColorTokenDefinition(
                slot,
                DisabledForeground,
                ColorTokenName(slot, DisabledForeground),
                ColorKey(slot, DisabledForeground),
                BrushKey(slot, DisabledForeground),
                fallbackReferenceKey,
                fallbackBrushKey));
        }

        return tokens;
    }

    /// <summary>
    /// Works like the first two passes of BuildColorTokens: templates are crossed with
    /// ComponentKeys, variant pairs are skipped there, and VariantMetricSlots are appended
    /// afterwards. No entries are synthesised.
    /// </summary>
    private static IReadOnlyList<FxComponentMetricTokenDefinition> BuildMetricTokens()
    {
        var tokens = new List<FxComponentMetricTokenDefinition>();
        var overriddenSlots = VariantMetricSlots
            .Select(slot => SlotKey(slot.ComponentKey, slot.PropertyName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var componentKey in ComponentKeys)
        {
            foreach (var slot in MetricSlots)
            {
                if (overriddenSlots.Contains(SlotKey(componentKey, slot.PropertyName)))
                {
                    continue;
                }

                tokens.Add(new FxComponentMetricTokenDefinition(
                    componentKey,
                    slot.PropertyName,
                    MetricKey(componentKey, slot.PropertyName),
                    slot.FallbackMetricKey,
                    slot.FallbackValue));
            }
        }

        foreach (var slot in VariantMetricSlots)
        {
            tokens.Add(new FxComponentMetricTokenDefinition(
                slot.ComponentKey,
                slot.PropertyName,
                MetricKey(slot.ComponentKey, slot.PropertyName),
                slot.FallbackMetricKey,
                slot.FallbackValue));
        }

        return tokens;
    }

    /// <summary>
    /// Follows the same two-pass pattern for font families. Template entries come first, variant
    /// pairs are skipped, and VariantFontFamilySlots are appended last.
    /// </summary>
    private static IReadOnlyList<FxComponentFontFamilyTokenDefinition> BuildFontFamilyTokens()
    {
        var tokens = new List<FxComponentFontFamilyTokenDefinition>();
        var overriddenSlots = VariantFontFamilySlots
            .Select(slot => SlotKey(slot.ComponentKey, slot.PropertyName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var componentKey in ComponentKeys)
        {
            foreach (var slot in FontFamilySlots)
            {
                if (overriddenSlots.Contains(SlotKey(componentKey, slot.PropertyName)))
                {
                    continue;
                }

                tokens.Add(new FxComponentFontFamilyTokenDefinition(
                    componentKey,
                    slot.PropertyName,
                    FontFamilyKey(componentKey, slot.PropertyName),
                    slot.FallbackFontFamilyKey));
            }
        }

        foreach (var slot in VariantFontFamilySlots)
        {
            tokens.Add(new FxComponentFontFamilyTokenDefinition(
                slot.ComponentKey,
                slot.PropertyName,
                FontFamilyKey(slot.ComponentKey, slot.PropertyName),
                slot.FallbackFontFamilyKey));
        }

        return tokens;
    }

    /// <summary>
    /// Joins the pair with the U+001F unit-separator character instead of a dot. Because component
    /// keys contain dots, a dot join would make ("a.b", "c") and ("a", "b.c") collide, while this
    /// join keeps them distinct.
    /// </summary>
    private static string SlotKey(string componentKey, string propertyName)
        => componentKey + "\u001F" + propertyName;
}
