/*
 * Builds two kinds of fixed configuration for the component library panel. The first is ordered
 * lists of metric editor definitions for sized buttons, icon buttons and text buttons. The second
 * is the list of selection-control variant options, together with the factories that render their
 * previews. Each variant option carries a component key and a delegate that takes a disabled flag.
 * The preview factories build Fx controls and pass them through ApplyPreviewState with that same
 * key; icon toggle buttons then also go through ApplyToggleButtonIconPropertyOverrides. The icon
 * toggle factories read the panel's selected icon key whenever they run, which is why they and the
 * option list are instance members.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Control = Avalonia.Controls.Control;
using DataGrid = Avalonia.Controls.DataGrid;
using DataGridColumn = Avalonia.Controls.DataGridColumn;
using DataGridTextColumn = Avalonia.Controls.DataGridTextColumn;
using FxCheckBox = GalvaRia.UI.FxCheckBox;
using FxToggleSwitch = GalvaRia.UI.FxToggleSwitch;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Lists the large button's radius, padding, height and font-size editors, then appends the
    /// large icon size and the shared gap editor, for seven entries in all. Radius choices come
    /// from the Radius.Large family, while the small list uses Radius.Small. The horizontal
    /// padding's final argument is a literal string rather than a ComponentMetricKeys constant.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateButtonLargeMetricEditors()
    {
        // Each entry passes a lowercase key, a capitalised key, a display label, a choice list and
        // a final metric key, in that order.
        var editors = new List<BasicMetricEditorDefinition>
        {
            new(
                "component.button.large.Radius.Medium",
                "Component.button.large.Radius.Medium",
                "圆角",
                CreateMetricChoices("Radius.Large"),
                ComponentMetricKeys.RadiusSm),
            new(
                "component.button.large.Padding.X",
                "Component.button.large.Padding.X",
                "水平内边距",
                CreateButtonPaddingXChoices(),
                "Component.button.large.Padding.X"),
            new(
                "component.button.large.Padding.Y",
                "Component.button.large.Padding.Y",
                "垂直内边距",
                CreateButtonPaddingYChoices(),
                ComponentMetricKeys.PaddingSm),
            new(
                "component.button.large.Height",
                "Component.button.large.Height",
                "高度",
                CreateMetricChoices("Height"),
                "height.32"),
            new(
                "component.button.large.FontSize",
                "Component.button.large.FontSize",
                "字号",
                CreateMetricChoices("FontSize"),
                FontKeys.Normal)
        };
        // Appended after the five size-specific entries, so icon size and gap always come last;
        // for Large the icon-size editor carries icon-size.16.
        editors.AddRange(CreateButtonSharedIconMetricEditors(GalvaRiaControlSize.Large));
        return editors;
    }

    /// <summary>
    /// Same five-entry layout as the large list under extra-large keys. It differs in its
    /// horizontal padding key (Padding.X.Wide), its own vertical padding key and height.44. Radius
    /// choices and the font key match the large list.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateButtonExtraLargeMetricEditors()
    {
        var editors = new List<BasicMetricEditorDefinition>
        {
            new(
                "component.button.extra-large.Radius.Medium",
                "Component.button.extra-large.Radius.Medium",
                "圆角",
                CreateMetricChoices("Radius.Large"),
                ComponentMetricKeys.RadiusSm),
            new(
                "component.button.extra-large.Padding.X",
                "Component.button.extra-large.Padding.X",
                "水平内边距",
                CreateButtonPaddingXChoices(),
                "Component.button.extra-large.Padding.X.Wide"),
            new(
                "component.button.extra-large.Padding.Y",
                "Component.button.extra-large.Padding.Y",
                "垂直内边距",
                CreateButtonPaddingYChoices(),
                "Component.button.extra-large.Padding.Y"),
            new(
                "component.button.extra-large.Height",
                "Component.button.extra-large.Height",
                "高度",
                CreateMetricChoices("Height"),
                "height.44"),
            new(
                "component.button.extra-large.FontSize",
                "Component.button.extra-large.FontSize",
                "字号",
                CreateMetricChoices("FontSize"),
                FontKeys.Normal)
        };
        // Extra-large also receives icon-size.16, the same icon size as large.
        editors.AddRange(CreateButtonSharedIconMetricEditors(GalvaRiaControlSize.ExtraLarge));
        return editors;
    }

    /// <summary>
    /// Small button editors use Radius.Small choices, PaddingMd horizontal and PaddingNone vertical
    /// padding, and height.24. It is the only sized list whose font size uses FontKeys.Small.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateButtonSmallMetricEditors()
    {
        var editors = new List<BasicMetricEditorDefinition>
        {
            new(
                "component.button.small.Radius.Medium",
                "Component.button.small.Radius.Medium",
                "圆角",
                CreateMetricChoices("Radius.Small"),
                ComponentMetricKeys.RadiusSm),
            new(
                "component.button.small.Padding.X",
                "Component.button.small.Padding.X",
                "水平内边距",
                CreateButtonPaddingXChoices(),
                ComponentMetricKeys.PaddingMd),
            new(
                "component.button.small.Padding.Y",
                "Component.button.small.Padding.Y",
                "垂直内边距",
                CreateButtonPaddingYChoices(),
                ComponentMetricKeys.PaddingNone),
            new(
                "component.button.small.Height",
                "Component.button.small.Height",
                "高度",
                CreateMetricChoices("Height"),
                "height.24"),
            new(
                "component.button.small.FontSize",
                "Component.button.small.FontSize",
                "字号",
                CreateMetricChoices("FontSize"),
                FontKeys.Small)
        };
        // The small icon-size editor appended here carries icon-size.12.
        editors.AddRange(CreateButtonSharedIconMetricEditors(GalvaRiaControlSize.Small));
        return editors;
    }

    /// <summary>
    /// Icon-only button editors, whose keys come from FxComponentThemeTokens.MetricKey with the
    /// button.icon prefix and are passed identically as both key arguments. Unlike the sized lists,
    /// this one adds a width editor and uses Radius.Medium choices with RadiusMd. It also defines
    /// its own IconSize and Gap entries instead of calling CreateButtonSharedIconMetricEditors,
    /// with the gap set to PaddingNone.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateButtonIconMetricEditors()
    {
        return
        [
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey("button.icon", "Width"),
                FxComponentThemeTokens.MetricKey("button.icon", "Width"),
                "宽度",
                CreateMetricChoices("Width"),
                "width.32"),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey("button.icon", "Height"),
                FxComponentThemeTokens.MetricKey("button.icon", "Height"),
                "高度",
                CreateMetricChoices("Height"),
                "height.32"),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey("button.icon", "Padding.X"),
                FxComponentThemeTokens.MetricKey("button.icon", "Padding.X"),
                "水平内边距",
                CreateButtonPaddingXChoices(),
                ComponentMetricKeys.PaddingMd),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey("button.icon", "Padding.Y"),
                FxComponentThemeTokens.MetricKey("button.icon", "Padding.Y"),
                "垂直内边距",
                CreateButtonPaddingYChoices(),
                ComponentMetricKeys.PaddingMd),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey("button.icon", "Radius.Medium"),
                FxComponentThemeTokens.MetricKey("button.icon", "Radius.Medium"),
                "圆角",
                CreateMetricChoices("Radius.Medium"),
                ComponentMetricKeys.RadiusMd),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey("button.icon", "IconSize"),
                FxComponentThemeTokens.MetricKey("button.icon", "IconSize"),
                "图标尺寸",
                CreateMetricChoices("IconSize"),
                "icon-size.16"),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey("button.icon", "Gap"),
                FxComponentThemeTokens.MetricKey("button.icon", "Gap"),
                "图标与文字间距",
                CreateMetricChoices("Gap"),
                ComponentMetricKeys.PaddingNone)
        ];
    }

    /// <summary>
    /// Returns two editors: the size-specific icon size from CreateButtonIconSizeMetricEditor, then
    /// a gap editor whose keys have no size segment. As a result, every sized list and the
    /// text-button list point at the same component.button.Gap key.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateButtonSharedIconMetricEditors(GalvaRiaControlSize size)
        => new BasicMetricEditorDefinition[]
        {
            CreateButtonIconSizeMetricEditor(size),
            new(
                "component.button.Gap",
                "Component.button.Gap",
                "图标与文字间距",
                CreateMetricChoices("Gap"),
                ComponentMetricKeys.GapSm)
        };

    private static BasicMetricEditorDefinition CreateButtonIconSizeMetricEditor(GalvaRiaControlSize size)
    {
        // Maps the size to its icon-size editor: Small gives icon-size.12, while Large and
        // ExtraLarge give icon-size.16. Every other value, Medium included, falls to the discard
        // arm and yields the medium keys with icon-size.14. For example,
        // CreateTextButtonMetricEditors passes Medium and so receives
        // component.button.medium.IconSize.
        return size switch
        {
            GalvaRiaControlSize.Small => new(
                "component.button.small.IconSize",
                "Component.button.small.IconSize",
                "图标尺寸",
                CreateMetricChoices("IconSize"),
                "icon-size.12"),
            GalvaRiaControlSize.Large => new(
                "component.button.large.IconSize",
                "Component.button.large.IconSize",
                "图标尺寸",
                CreateMetricChoices("IconSize"),
                "icon-size.16"),
            GalvaRiaControlSize.ExtraLarge => new(
                "component.button.extra-large.IconSize",
                "Component.button.extra-large.IconSize",
                "图标尺寸",
                CreateMetricChoices("IconSize"),
                "icon-size.16"),
            _ => new(
                "component.button.medium.IconSize",
                "Component.button.medium.IconSize",
                "图标尺寸",
                CreateMetricChoices("IconSize"),
                "icon-size.14")
        };
    }

    /// <summary>
    /// Joins the four base text-button editors with the Medium shared icon editors, giving six
    /// entries. The last two use fixed button keys (component.button.medium.IconSize and
    /// component.button.Gap), not keys built from componentKey. So every component key passed here
    /// gets those same two entries.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateTextButtonMetricEditors(string componentKey)
    {
        var editors = CreateTextButtonBaseMetricEditors(componentKey).Concat(
            CreateButtonSharedIconMetricEditors(GalvaRiaControlSize.Medium));

        // Concat yields a lazy sequence, not a list; ToArray evaluates it once and satisfies the
        // IReadOnlyList return type.
        return editors.ToArray();
    }

    /// <summary>
    /// Four editors keyed by componentKey through FxComponentThemeTokens.MetricKey: font size with
    /// FontKeys.Small, line height with LineHeightKeys.Height14, and both paddings at PaddingNone.
    /// Padding choices come from CreatePaddingMetricChoices, not from the button padding helpers
    /// used by the sized lists.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateTextButtonBaseMetricEditors(string componentKey)
    {
        return
        [
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey(componentKey, "FontSize"),
                FxComponentThemeTokens.MetricKey(componentKey, "FontSize"),
                "字号",
                CreateMetricChoices("FontSize"),
                FontKeys.Small),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey(componentKey, "LineHeight"),
                FxComponentThemeTokens.MetricKey(componentKey, "LineHeight"),
                "行高",
                CreateMetricChoices("LineHeight"),
                LineHeightKeys.Height14),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey(componentKey, "Padding.X"),
                FxComponentThemeTokens.MetricKey(componentKey, "Padding.X"),
                "水平内边距",
                CreatePaddingMetricChoices(),
                ComponentMetricKeys.PaddingNone),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey(componentKey, "Padding.Y"),
                FxComponentThemeTokens.MetricKey(componentKey, "Padding.Y"),
                "垂直内边距",
                CreatePaddingMetricChoices(),
                ComponentMetricKeys.PaddingNone)
        ];
    }

    /// <summary>
    /// Extends the same four base editors with icon-size and gap editors keyed by componentKey
    /// itself, using icon-size.12 and GapXs. Unlike CreateTextButtonMetricEditors, each component
    /// therefore gets its own icon entries.
    /// </summary>
    private static IReadOnlyList<BasicMetricEditorDefinition> CreateTextButtonIconMetricEditors(string componentKey)
    {
        // The spread below copies these four entries into a new collection, giving six in all.
        var editors = CreateTextButtonBaseMetricEditors(componentKey);
        return
        [
            .. editors,
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey(componentKey, "IconSize"),
                FxComponentThemeTokens.MetricKey(componentKey, "IconSize"),
                "图标尺寸",
                CreateMetricChoices("IconSize"),
                "icon-size.12"),
            new BasicMetricEditorDefinition(
                FxComponentThemeTokens.MetricKey(componentKey, "Gap"),
                FxComponentThemeTokens.MetricKey(componentKey, "Gap"),
                "图标与文字间距",
                CreateMetricChoices("Gap"),
                ComponentMetricKeys.GapXs)
        ];
    }

    /// <summary>
    /// The switch and button spinner entries omit the two trailing name arguments the other
    /// entries supply.
    /// </summary>
    private IReadOnlyList<BasicComponentVariantOption> CreateSelectionVariantOptions()
    {
        // Fifteen entries, each passing its component key twice: once to CreateFxVariantOption and
        // once to ApplyPreviewState inside its preview. The delegates are stored here, not
        // invoked. Factories that read _selectedIconToggleButtonIconKey therefore see its value
        // when they are later called, not when this list is built. The default FxTag entry builds
        // one checked Label14 tag inline, while the three sized tag entries show three tags each.
        return
        [
            CreateFxVariantOption(
                "FxCheckBox / 复选框",
                "avalonia.selection.checkBox",
                CreateCheckBoxVariantPreview,
                "FxCheckBox",
                "复选框"),
            CreateFxVariantOption(
                "FxRadioButton / 单选框",
                "avalonia.selection.radioButton",
                CreateRadioButtonVariantPreview,
                "FxRadioButton",
                "单选框"),
            CreateFxVariantOption(
                "FxSwitch / 开关",
                "avalonia.selection.switch",
                CreateSwitchVariantPreview),
            CreateFxVariantOption(
                "FxTag / 标签默认",
                "avalonia.selection.tag",
                disabled => ApplyPreviewState(
                    new FxTag
                    {
                        Variant = FxTagVariant.Label14,
                        Content = "买入",
                        IsChecked = true,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    "avalonia.selection.tag",
                    disabled),
                "FxTag",
                "标签默认"),
            CreateFxVariantOption(
                "FxTag / 标签16",
                "avalonia.selection.tag.label16",
                disabled => CreateTagVariantPreview(FxTagVariant.Label16, "avalonia.selection.tag.label16", disabled),
                "FxTag",
                "标签16"),
            CreateFxVariantOption(
                "FxTag / 标签14",
                "avalonia.selection.tag.label14",
                disabled => CreateTagVariantPreview(FxTagVariant.Label14, "avalonia.selection.tag.label14", disabled),
                "FxTag",
                "标签14"),
            CreateFxVariantOption(
                "FxTag / 标签12",
                "avalonia.selection.tag.label12",
                disabled => CreateTagVariantPreview(FxTagVariant.Label12, "avalonia.selection.tag.label12", disabled),
                "FxTag",
                "标签12"),
            CreateFxVariantOption(
                "FxToggleButton / 切换按钮",
                "avalonia.selection.toggleButton",
                CreateToggleButtonVariantPreview,
                "FxToggleButton",
                "切换按钮"),
            CreateFxVariantOption(
                "FxToggleButton / 图标按钮中",
                "avalonia.selection.iconToggleButton",
                CreateIconToggleButtonVariantPreview,
                "FxToggleButton",
                "图标按钮中"),
            CreateFxVariantOption(
                "FxToggleButton / 图标按钮强调",
                "avalonia.selection.iconToggleButton.emphasis",
                CreateIconEmphasisToggleButtonVariantPreview,
                "FxToggleButton",
                "图标按钮强调"),
            CreateFxVariantOption(
                "FxToggleButton / 图标按钮小",
                "avalonia.selection.iconToggleButton.small",
                CreateIconSmallToggleButtonVariantPreview,
                "FxToggleButton",
                "图标按钮小"),
            CreateFxVariantOption(
                "FxToggleButton / 侧边栏导航",
                "avalonia.selection.sidebarNavToggleButton",
                CreateSidebarNavToggleButtonVariantPreview,
                "FxToggleButton",
                "侧边栏导航"),
            CreateFxVariantOption(
                "FxToggleButton / 纯图标选中填充",
                "avalonia.selection.sidebarNavToggleButton.icon",
                CreatePureIconSelectedFillToggleButtonVariantPreview,
                "FxToggleButton",
                "纯图标选中填充"),
            CreateFxVariantOption(
                "FxToggleButton / 对勾切换",
                "avalonia.selection.checkToggleButton",
                CreateCheckToggleButtonVariantPreview,
                "FxToggleButton",
                "对勾切换"),
            CreateFxVariantOption(
                "FxButtonSpinner",
                "avalonia.selection.buttonSpinner",
                disabled => ApplyPreviewState(
                    new FxButtonSpinner
                    {
                        Width = 180,
                        Content = CreateThemedTextBlock("步进内容", "TextPrimaryBrush")
                    },
                    "avalonia.selection.buttonSpinner",
                    disabled))
        ];
    }

    /// <summary>
    /// Five check-box rows sharing one label. With disabled false they show unchecked, checked,
    /// disabled, pressed and error states. With disabled true every row becomes Disabled, and only
    /// the second row stays checked.
    /// </summary>
    private static Control CreateCheckBoxVariantPreview(bool disabled)
    {
        var panel = new StackPanel
        {
            Spacing = 18
        };

        panel.Children.Add(CreateCheckBoxStatePreview(
            "是否同意某协议",
            false,
            disabled ? CheckBoxPreviewState.Disabled : CheckBoxPreviewState.Normal));
        panel.Children.Add(CreateCheckBoxStatePreview(
            "是否同意某协议",
            true,
            disabled ? CheckBoxPreviewState.Disabled : CheckBoxPreviewState.Normal));
        // Fixed to Disabled, so even the enabled preview includes a disabled sample.
        panel.Children.Add(CreateCheckBoxStatePreview(
            "是否同意某协议",
            false,
            CheckBoxPreviewState.Disabled));
        panel.Children.Add(CreateCheckBoxStatePreview(
            "是否同意某协议",
            false,
            disabled ? CheckBoxPreviewState.Disabled : CheckBoxPreviewState.Pressed));
        panel.Children.Add(CreateCheckBoxStatePreview(
            "是否同意某协议",
            false,
            disabled ? CheckBoxPreviewState.Disabled : CheckBoxPreviewState.Error));
        return panel;
    }

    /// <summary>
    /// Matches CreateCheckBoxVariantPreview row for row using RadioButtonPreviewState, so both
    /// controls show the same five states in the same order. The third row is always Disabled here
    /// too.
    /// </summary>
    private static Control CreateRadioButtonVariantPreview(bool disabled)
    {
        var panel = new StackPanel
        {
            Spacing = 18
        };

        panel.Children.Add(CreateRadioButtonStatePreview(
            "是否同意某协议",
            false,
            disabled ? RadioButtonPreviewState.Disabled : RadioButtonPreviewState.Normal));
        panel.Children.Add(CreateRadioButtonStatePreview(
            "是否同意某协议",
            true,
            disabled ? RadioButtonPreviewState.Disabled : RadioButtonPreviewState.Normal));
        panel.Children.Add(CreateRadioButtonStatePreview(
            "是否同意某协议",
            false,
            RadioButtonPreviewState.Disabled));
        panel.Children.Add(CreateRadioButtonStatePreview(
            "是否同意某协议",
            false,
            disabled ? RadioButtonPreviewState.Disabled : RadioButtonPreviewState.Pressed));
        panel.Children.Add(CreateRadioButtonStatePreview(
            "是否同意某协议",
            false,
            disabled ? RadioButtonPreviewState.Disabled : RadioButtonPreviewState.Error));
        return panel;
    }

    /// <summary>
    /// Two switches, checked then unchecked, both taking the disabled flag. Unlike the check box
    /// and radio previews, it has no fixed disabled row.
    /// </summary>
    private static Control CreateSwitchVariantPreview(bool disabled)
    {
        var panel = new StackPanel
        {
            Spacing = 8
        };
        panel.Children.Add(CreateSwitchStatePreview(isChecked: true, disabled: disabled));
        panel.Children.Add(CreateSwitchStatePreview(isChecked: false, disabled: disabled));
        return panel;
    }

    /// <summary>
    /// Lays three tags of one variant side by side. The first keeps the variant's own brushes; the
    /// other two take Yellow and BrandBlue resource keys for foreground, background and border. The
    /// Label16, Label14 and Label12 options all call this with their own component key.
    /// </summary>
    private static Control CreateTagVariantPreview(
        FxTagVariant variant,
        string componentKey,
        bool disabled)
    {
        var panel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        panel.Children.Add(CreateTagPreviewItem(variant, componentKey, disabled));
        panel.Children.Add(CreateTagPreviewItem(
            variant,
            componentKey,
            disabled,
            foregroundKey: "Brush.Yellow1",
            backgroundKey: "Brush.Yellow10",
            borderKey: "Brush.Yellow7"));
        panel.Children.Add(CreateTagPreviewItem(
            variant,
            componentKey,
            disabled,
            foregroundKey: "Brush.BrandBlue1",
            backgroundKey: "Brush.BrandBlue10",
            borderKey: "Brush.BrandBlue7"));
        return panel;
    }

    /// <summary>
    /// Builds one tag with content Text and passes it through ApplyPreviewState. It then overrides
    /// only the brushes whose keys are given. Assigning the ApplyPreviewState result to an
    /// FxTag-typed return shows that the call hands back the tag's own type.
    /// </summary>
    private static FxTag CreateTagPreviewItem(
        FxTagVariant variant,
        string componentKey,
        bool disabled,
        string? foregroundKey = null,
        string? backgroundKey = null,
        string? borderKey = null)
    {
        var preview = ApplyPreviewState(
            new FxTag
            {
                Variant = variant,
                Content = "Text",
                HorizontalAlignment = HorizontalAlignment.Center
            },
            componentKey,
            disabled);

        // Null, empty or whitespace keys skip the override. A key that ResourceMap.FindResourceAs
        // does not resolve falls back to Brushes.Transparent, never null. These overrides run
        // after ApplyPreviewState, so they land on the control it returned.
        if (!string.IsNullOrWhiteSpace(foregroundKey))
        {
            preview.SetCurrentValue(
                TemplatedControl.ForegroundProperty,
                ResourceMap.FindResourceAs<IBrush>(foregroundKey) ?? Brushes.Transparent);
        }

        if (!string.IsNullOrWhiteSpace(backgroundKey))
        {
            preview.SetCurrentValue(
                TemplatedControl.BackgroundProperty,
                ResourceMap.FindResourceAs<IBrush>(backgroundKey) ?? Brushes.Transparent);
        }

        if (!string.IsNullOrWhiteSpace(borderKey))
        {
            preview.SetCurrentValue(
                TemplatedControl.BorderBrushProperty,
                ResourceMap.FindResourceAs<IBrush>(borderKey) ?? Brushes.Transparent);
        }

        return preview;
    }

    /// <summary>
    /// The plain toggle variant is text-only: it has no icon key and skips
    /// ApplyToggleButtonIconPropertyOverrides.
    /// </summary>
    private static Control CreateToggleButtonVariantPreview(bool disabled)
    {
        var preview = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.Toggle,
            Content = "切换按钮",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        return ApplyPreviewState(preview, "avalonia.selection.toggleButton", disabled);
    }

    /// <summary>
    /// An instance method because it reads _selectedIconToggleButtonIconKey each time it runs, so a
    /// newly built preview shows the currently selected icon.
    /// </summary>
    private Control CreateIconToggleButtonVariantPreview(bool disabled)
    {
        var preview = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.Icon,
            IconKey = _selectedIconToggleButtonIconKey,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // ApplyPreviewState runs first, and the icon overrides then act on the control it returns.
        return ApplyToggleButtonIconPropertyOverrides(
            ApplyPreviewState(preview, "avalonia.selection.iconToggleButton", disabled));
    }

    /// <summary>
    /// Same steps as the medium icon preview, with the IconSmall variant and its own component key.
    /// </summary>
    private Control CreateIconSmallToggleButtonVariantPreview(bool disabled)
    {
        var preview = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.IconSmall,
            IconKey = _selectedIconToggleButtonIconKey,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        return ApplyToggleButtonIconPropertyOverrides(
            ApplyPreviewState(preview, "avalonia.selection.iconToggleButton.small", disabled));
    }

    /// <summary>
    /// Starts with IsChecked true, the only icon toggle preview here that does; otherwise it
    /// follows the same state-then-override steps.
    /// </summary>
    private Control CreateIconEmphasisToggleButtonVariantPreview(bool disabled)
    {
        var preview = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.IconEmphasis,
            IconKey = _selectedIconToggleButtonIconKey,
            IsChecked = true,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        return ApplyToggleButtonIconPropertyOverrides(
            ApplyPreviewState(preview, "avalonia.selection.iconToggleButton.emphasis", disabled));
    }

    /// <summary>
    /// Sidebar navigation is the only icon variant here with text content alongside the selected
    /// icon. It goes through the same state and icon-override steps as the other icon previews.
    /// </summary>
    private Control CreateSidebarNavToggleButtonVariantPreview(bool disabled)
    {
        var preview = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.SidebarNav,
            IconKey = _selectedIconToggleButtonIconKey,
            Content = "自选",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        return ApplyToggleButtonIconPropertyOverrides(
            ApplyPreviewState(preview, "avalonia.selection.sidebarNavToggleButton", disabled));
    }
}
