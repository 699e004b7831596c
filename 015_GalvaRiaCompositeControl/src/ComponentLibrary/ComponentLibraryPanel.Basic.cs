/*
 * Builds the button token designer of the component library panel and the list of basic component
 * tabs. The designer shows live FxButton samples beside two columns of token editors: one edits
 * color references and one edits size and font metrics. Both column headers share one reset
 * routine, which restores every listed button color token and style key through
 * ResetEditorPageDefaults. Each tab definition holds a factory delegate instead of a built
 * control, so a tab's designer and its variant options are created only when that delegate runs.
 * The Is…Component predicates at the end only pass the key to
 * ComponentLibraryBasicPreviewClassifier.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 基础组件、按钮和默认按钮组件设计器。
/// </summary>
internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Lays the designer out as three columns: the preview gets a fixed 340-unit column, and the
    /// two star columns split the remaining width equally between the color editors and the metric
    /// editors. Each column needs its own row controls, so the row iterators are enumerated again
    /// for each card.
    /// </summary>
    private Control BuildButtonComponentDesigner()
    {
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("340,*,*"),
            ColumnSpacing = 14
        };
        grid.Children.Add(BuildButtonDesignerPreview());
        // Targets the child that was just added, which is the preview. Because the lookup uses
        // Count - 1, it must run straight after the Add call and before any other child is added.
        Grid.SetColumn(grid.Children[grid.Children.Count - 1], 0);

        var colorPanel = new FxStackPanel { Spacing = 10 };
        // The header's reset callback is ResetButtonComponentDefaults. It clears every button
        // color and metric key, not only the colors shown in this column.
        colorPanel.Children.Add(CreateSectionHeader("按钮颜色", "颜色从组件库 token 选择，保存后所有 FxButton 生效。", ResetButtonComponentDefaults));
        colorPanel.Children.Add(CreateFlexibleTokenSectionCard("颜色", "14", BuildButtonColorRows()));
        Grid.SetColumn(colorPanel, 1);
        grid.Children.Add(colorPanel);

        var metricPanel = new FxStackPanel { Spacing = 10 };
        // This header uses the same reset callback as the color column, so resetting from either
        // column restores both colors and metrics.
        metricPanel.Children.Add(CreateSectionHeader("按钮尺寸 / 字体", "尺寸使用数值 token，保存后所有 FxButton 生效。", ResetButtonComponentDefaults));
        metricPanel.Children.Add(CreateFlexibleTokenSectionCard("尺寸 / 字体", "19", BuildButtonMetricRows()));
        Grid.SetColumn(metricPanel, 2);
        grid.Children.Add(metricPanel);
        return grid;
    }

    /// <summary>
    /// Builds the preview from real FxButton instances, so they render with whatever button tokens
    /// are in effect. The samples cover the Default and Primary variants at each explicit size,
    /// plus secondary, disabled, loading, leading-icon and trailing-icon cases. Left alignment
    /// keeps each button at its content width instead of stretching it across the 340-unit column.
    /// </summary>
    private Control BuildButtonDesignerPreview()
    {
        var panel = new FxStackPanel { Spacing = 12 };
        panel.Children.Add(CreateThemedTextBlock("真实 FxButton 预览，右侧修改后会影响全局基础按钮。", "TextSecondaryBrush", FontKeys.Normal, null, TextWrapping.Wrap, 1));

        // Spacing is a number computed once from the GapSm metric expression when the preview is
        // built. It is not a binding, so a later edit to that metric does not change this spacing
        // until the preview is built again.
        var host = new FxStackPanel { Spacing = GalvaRia.UI.ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm) };
        host.Children.Add(new FxButton { Content = "Default Small", Variant = GalvaRiaButtonVariant.Default, Size = GalvaRiaControlSize.Small, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "Default Medium", Variant = GalvaRiaButtonVariant.Default, Size = GalvaRiaControlSize.Medium, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "Default Large", Variant = GalvaRiaButtonVariant.Default, Size = GalvaRiaControlSize.Large, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "Small", Variant = GalvaRiaButtonVariant.Primary, Size = GalvaRiaControlSize.Small, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "Medium", Variant = GalvaRiaButtonVariant.Primary, Size = GalvaRiaControlSize.Medium, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "Large", Variant = GalvaRiaButtonVariant.Primary, Size = GalvaRiaControlSize.Large, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        // No Size is set from here on, so these samples use FxButton's default size and show the
        // variant and state differences on their own.
        host.Children.Add(new FxButton { Content = "默认按钮", Variant = GalvaRiaButtonVariant.Default, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "主按钮", Variant = GalvaRiaButtonVariant.Primary, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "次按钮", Variant = GalvaRiaButtonVariant.Secondary, LeadingIconKey = FigmaIconKeys.CommonSearch24, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        // Disabled through IsEnabled rather than a variant, so the preview shows the disabled
        // color tokens applied to a Default button.
        host.Children.Add(new FxButton { Content = "默认禁用", Variant = GalvaRiaButtonVariant.Default, IsEnabled = false, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "加载中", Variant = GalvaRiaButtonVariant.Primary, IsLoading = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        host.Children.Add(new FxButton { Content = "后置图标", Variant = GalvaRiaButtonVariant.Secondary, TrailingIconKey = FigmaIconKeys.CommonArrowRight24, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        panel.Children.Add(host);
        return panel;
    }

    /// <summary>
    /// Gives a two-column layout with the same header, reset callback and row iterators as
    /// BuildButtonComponentDesigner, but has no preview. It uses CreateTokenSectionCard where the
    /// three-column designer uses CreateFlexibleTokenSectionCard.
    /// </summary>
    private Control BuildButtonDesignerEditor()
    {
        var panel = new FxStackPanel { Spacing = 10 };
        panel.Children.Add(CreateSectionHeader("按钮可调属性", "颜色从组件库 token 选择，尺寸使用数值 token；保存后所有 FxButton 生效。", ResetButtonComponentDefaults));

        var grid = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        grid.Children.Add(CreateTokenSectionCard("颜色", "14", BuildButtonColorRows()));
        var metrics = CreateTokenSectionCard("尺寸", "19", BuildButtonMetricRows());
        Grid.SetColumn(metrics, 1);
        grid.Children.Add(metrics);
        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Iterator that creates a new selector control for each row every time it is enumerated. That
    /// lets two cards each get their own instances, because an Avalonia control can have only one
    /// visual parent. The 24 rows fall into default, primary, secondary and disabled groups,
    /// followed by a focus border row. Each row pairs a token name with the palette reference it
    /// falls back to.
    /// </summary>
    private IEnumerable<Control> BuildButtonColorRows()
    {
        yield return CreateButtonColorRefRow("component.button.background", "默认按钮背景色", "color.surface.secondary");
        yield return CreateButtonColorRefRow("component.button.foreground", "默认按钮文字色", "color.text.primary");
        yield return CreateButtonColorRefRow("component.button.border", "默认按钮边框色", "color.border.12");
        yield return CreateButtonColorRefRow("component.button.hoverBackground", "默认按钮 Hover 背景色", "color.surface.hover");
        yield return CreateButtonColorRefRow("component.button.hoverBorder", "默认按钮 Hover 边框色", "color.border.active");
        yield return CreateButtonColorRefRow("component.button.pressedBackground", "默认按钮 Pressed 背景色", "color.surface.active");
        yield return CreateButtonColorRefRow("component.button.pressedBorder", "默认按钮 Pressed 边框色", "color.border.active");
        yield return CreateButtonColorRefRow("component.button.disabledBackground", "默认按钮禁用背景色", "color.surface.secondary");
        // Both the flat keys (disabledBackground) and the dotted keys (disabled.background) have
        // rows, and ResetButtonComponentDefaults lists both sets, so the two are edited and reset
        // separately.
        yield return CreateButtonColorRefRow("component.button.disabledForeground", "默认按钮禁用文字色", "color.text.disable");
        yield return CreateButtonColorRefRow("component.button.disabledBorder", "默认按钮禁用边框色", "color.border.12");

        // The primary group has no hover-border or pressed-border rows. Only the default group
        // edits those states' borders here.
        yield return CreateButtonColorRefRow("component.button.primary.background", "主按钮背景色", "color.surface.button.brand");
        yield return CreateButtonColorRefRow("component.button.primary.foreground", "主按钮文字色", "color.text.primary");
        yield return CreateButtonColorRefRow("component.button.primary.border", "主按钮边框色", "color.primary");
        yield return CreateButtonColorRefRow("component.button.primary.hoverBackground", "主按钮 Hover 背景色", "color.surface.hover");
        yield return CreateButtonColorRefRow("component.button.primary.pressedBackground", "主按钮 Pressed 背景色", "color.primary.40");

        yield return CreateButtonColorRefRow("component.button.secondary.background", "次按钮背景色", "color.surface.secondary");
        yield return CreateButtonColorRefRow("component.button.secondary.foreground", "次按钮文字色", "color.text.primary");
        yield return CreateButtonColorRefRow("component.button.secondary.border", "次按钮边框色", "color.border.12");
        yield return CreateButtonColorRefRow("component.button.secondary.hoverBackground", "次按钮 Hover 背景色", "color.surface.hover");
        yield return CreateButtonColorRefRow("component.button.secondary.pressedBackground", "次按钮 Pressed 背景色", "color.surface.active");

        yield return CreateButtonColorRefRow("component.button.disabled.background", "禁用背景色", "color.surface.secondary");
        yield return CreateButtonColorRefRow("component.button.disabled.foreground", "禁用文字色", "color.text.disable");
        yield return CreateButtonColorRefRow("component.button.disabled.border", "禁用边框色", "color.border.12");
        yield return CreateButtonColorRefRow("component.button.focusBorder", "聚焦边框色", "color.primary");
    }

    /// <summary>
    /// Each definition carries five values: a lowercase editor id, the capitalized style key that
    /// is written, a label, the allowed choices, and a default. For example, the small radius row
    /// limits choices to the Radius.Small category and defaults to ComponentMetricKeys.RadiusSm.
    /// All three radius keys end in Radius.Medium whatever the button size. There is no extra-large
    /// radius row, although the reset list includes that key.
    /// </summary>
    private IEnumerable<Control> BuildButtonMetricRows()
    {
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.small.Radius.Medium", "Component.button.small.Radius.Medium", "小按钮圆角", CreateMetricChoices("Radius.Small"), ComponentMetricKeys.RadiusSm));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.medium.Radius.Medium", "Component.button.medium.Radius.Medium", "中按钮圆角", CreateMetricChoices("Radius.Medium"), ComponentMetricKeys.RadiusMd));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.large.Radius.Medium", "Component.button.large.Radius.Medium", "大按钮圆角", CreateMetricChoices("Radius.Large"), ComponentMetricKeys.RadiusLg));
        // Padding rows use the button-specific choice lists, and their default is the style key
        // itself.
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.small.Padding.X", "Component.button.small.Padding.X", "小按钮水平内边距", CreateButtonPaddingXChoices(), "Component.button.small.Padding.X"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.small.Padding.Y", "Component.button.small.Padding.Y", "小按钮垂直内边距", CreateButtonPaddingYChoices(), "Component.button.small.Padding.Y"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.medium.Padding.X", "Component.button.medium.Padding.X", "中按钮水平内边距", CreateButtonPaddingXChoices(), "Component.button.medium.Padding.X"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.medium.Padding.Y", "Component.button.medium.Padding.Y", "中按钮垂直内边距", CreateButtonPaddingYChoices(), "Component.button.medium.Padding.Y"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.large.Padding.X", "Component.button.large.Padding.X", "大按钮水平内边距", CreateButtonPaddingXChoices(), "Component.button.large.Padding.X"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.large.Padding.Y", "Component.button.large.Padding.Y", "大按钮垂直内边距", CreateButtonPaddingYChoices(), "Component.button.large.Padding.Y"));
        // The extra-large horizontal padding defaults to a separate ".Wide" key instead of its own
        // style key. ResetButtonComponentDefaults lists both keys so that each one is reset.
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.extra-large.Padding.X", "Component.button.extra-large.Padding.X", "超大按钮水平内边距", CreateButtonPaddingXChoices(), "Component.button.extra-large.Padding.X.Wide"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.extra-large.Padding.Y", "Component.button.extra-large.Padding.Y", "超大按钮垂直内边距", CreateButtonPaddingYChoices(), "Component.button.extra-large.Padding.Y"));
        // Heights default to literal tokens that grow with size: height.24 for small, then 28 for
        // medium, 32 for large and 44 for extra-large. All four rows share the Height choice list.
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.small.Height", "Component.button.small.Height", "小按钮高度", CreateMetricChoices("Height"), "height.24"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.medium.Height", "Component.button.medium.Height", "中按钮高度", CreateMetricChoices("Height"), "height.28"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.large.Height", "Component.button.large.Height", "大按钮高度", CreateMetricChoices("Height"), "height.32"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.extra-large.Height", "Component.button.extra-large.Height", "超大按钮高度", CreateMetricChoices("Height"), "height.44"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.small.FontSize", "Component.button.small.FontSize", "小按钮字号", CreateMetricChoices("FontSize"), FontKeys.Small));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.medium.FontSize", "Component.button.medium.FontSize", "中按钮字号", CreateMetricChoices("FontSize"), FontKeys.Normal));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.large.FontSize", "Component.button.large.FontSize", "大按钮字号", CreateMetricChoices("FontSize"), FontKeys.Bigger));
        // Extra-large shares FontKeys.Bigger with large, and it shares icon-size.16 with large
        // further down. Changing one of these defaults does not move the other.
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.extra-large.FontSize", "Component.button.extra-large.FontSize", "超大按钮字号", CreateMetricChoices("FontSize"), FontKeys.Bigger));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.small.IconSize", "Component.button.small.IconSize", "小按钮图标尺寸", CreateMetricChoices("IconSize"), "icon-size.12"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.medium.IconSize", "Component.button.medium.IconSize", "中按钮图标尺寸", CreateMetricChoices("IconSize"), "icon-size.14"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.large.IconSize", "Component.button.large.IconSize", "大按钮图标尺寸", CreateMetricChoices("IconSize"), "icon-size.16"));
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.extra-large.IconSize", "Component.button.extra-large.IconSize", "超大按钮图标尺寸", CreateMetricChoices("IconSize"), "icon-size.16"));
        // The gap row has a single key for all sizes. Its default is the same GapSm metric that
        // the preview uses for its own spacing.
        yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition("component.button.Gap", "Component.button.Gap", "图标与文字间距", CreateMetricChoices("Gap"), ComponentMetricKeys.GapSm));
    }

    /// <summary>
    /// Wraps CreateTokenReferenceSelector and passes the default reference as a lambda that returns
    /// the captured string. The same false flag is used for every button color row.
    /// </summary>
    private Control CreateButtonColorRefRow(string tokenName, string description, string defaultRef)
    {
        return CreateTokenReferenceSelector(tokenName, description, () => defaultRef, false);
    }

    /// <summary>
    /// Collects the 24 color token names and 26 style keys and passes them to
    /// ResetEditorPageDefaults. The style list has two more entries than there are metric rows: the
    /// extra-large radius key and the extra-large ".Wide" padding key. A row added to
    /// BuildButtonColorRows or BuildButtonMetricRows is reset only if its key is also added here.
    /// </summary>
    private void ResetButtonComponentDefaults()
    {
        var tokens = new[]
        {
            "component.button.background", "component.button.foreground", "component.button.border",
            "component.button.hoverBackground", "component.button.hoverBorder", "component.button.pressedBackground", "component.button.pressedBorder",
            "component.button.disabledBackground", "component.button.disabledForeground", "component.button.disabledBorder",
            "component.button.primary.background", "component.button.primary.foreground", "component.button.primary.border",
            "component.button.primary.hoverBackground", "component.button.primary.pressedBackground",
            "component.button.secondary.background", "component.button.secondary.foreground", "component.button.secondary.border",
            "component.button.secondary.hoverBackground", "component.button.secondary.pressedBackground",
            "component.button.disabled.background", "component.button.disabled.foreground", "component.button.disabled.border", "component.button.focusBorder"
        };
        var style = new[]
        {
            "Component.button.small.Radius.Medium", "Component.button.medium.Radius.Medium", "Component.button.large.Radius.Medium", "Component.button.extra-large.Radius.Medium",
            "Component.button.small.Padding.X", "Component.button.small.Padding.Y", "Component.button.medium.Padding.X", "Component.button.medium.Padding.Y",
            "Component.button.large.Padding.X", "Component.button.large.Padding.Y", "Component.button.extra-large.Padding.X", "Component.button.extra-large.Padding.X.Wide", "Component.button.extra-large.Padding.Y",
            "Component.button.small.Height", "Component.button.medium.Height", "Component.button.large.Height", "Component.button.extra-large.Height",
            "Component.button.small.FontSize", "Component.button.medium.FontSize", "Component.button.large.FontSize", "Component.button.extra-large.FontSize",
            "Component.button.small.IconSize", "Component.button.medium.IconSize", "Component.button.large.IconSize", "Component.button.extra-large.IconSize", "Component.button.Gap"
        };
        // The same tokens array instance is passed for both of the first two parameters, and both
        // boolean flags are false.
        ResetEditorPageDefaults(tokens, tokens, style, false, false);
    }

    /// <summary>
    /// Returns 15 tabs, each made of a label and a factory lambda. The Create…VariantOptions call
    /// sits inside the lambda, so the options are created again each time the factory runs. The
    /// button tab uses the key "button", while every other tab uses an "avalonia." prefix. Code
    /// that checks keys by prefix would therefore treat it differently.
    /// </summary>
    private BasicComponentTabDefinition[] CreateBasicComponentTabDefinitions()
    {
        return new[]
        {
            new BasicComponentTabDefinition("文本", () => BuildComponentVariantDesigner("avalonia.text", "文本", CreateTextVariantOptions()) ),
            new BasicComponentTabDefinition("按钮", () => BuildComponentVariantDesigner("button", "按钮", CreateButtonVariantOptions()) ),
            new BasicComponentTabDefinition("选择", () => BuildComponentVariantDesigner("avalonia.selection", "选择", CreateSelectionVariantOptions()) ),
            new BasicComponentTabDefinition("输入", () => BuildComponentVariantDesigner("avalonia.input", "输入", CreateInputVariantOptions()) ),
            new BasicComponentTabDefinition("范围与进度", () => BuildComponentVariantDesigner("avalonia.range", "范围与进度", CreateRangeVariantOptions()) ),
            new BasicComponentTabDefinition("媒体", () => BuildComponentVariantDesigner("avalonia.media", "媒体", CreateMediaVariantOptions()) ),
            new BasicComponentTabDefinition("展示", () => BuildComponentVariantDesigner("avalonia.display", "展示", CreateDisplayVariantOptions()) ),
            new BasicComponentTabDefinition("选择器", () => BuildComponentVariantDesigner("avalonia.datetime", "选择器", CreatePickerVariantOptions()) ),
            new BasicComponentTabDefinition("列表与项", () => BuildComponentVariantDesigner("avalonia.items", "列表与项", CreateItemsVariantOptions()) ),
            new BasicComponentTabDefinition("导航", () => BuildComponentVariantDesigner("avalonia.navigation", "导航", CreateNavigationVariantOptions()) ),
            new BasicComponentTabDefinition("自动完成与树", () => BuildComponentVariantDesigner("avalonia.advanced", "自动完成与树", CreateAdvancedVariantOptions()) ),
            new BasicComponentTabDefinition("布局容器", () => BuildComponentVariantDesigner("avalonia.layout", "布局容器", CreateLayoutVariantOptions()) ),
            new BasicComponentTabDefinition("弹层与窗格", () => BuildComponentVariantDesigner("avalonia.popup", "弹层与窗格", CreatePopupVariantOptions()) ),
            new BasicComponentTabDefinition("颜色控件", () => BuildComponentVariantDesigner("avalonia.color", "颜色控件", CreateColorVariantOptions()) ),
            new BasicComponentTabDefinition("滚动与分隔", () => BuildComponentVariantDesigner("avalonia.scroll", "滚动与分隔", CreateScrollVariantOptions()) )
        };
    }

    /// <summary>
    /// Gives the rest of the partial class short static names for the classifier. Each one passes
    /// componentKey through unchanged and returns the classifier's answer, so the classification
    /// rules live only in ComponentLibraryBasicPreviewClassifier.
    /// </summary>
    private static bool IsTextComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsTextComponent(componentKey);

    private static bool IsFxTextBlockComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsFxTextBlockComponent(componentKey);

    private static bool IsButtonComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsButtonComponent(componentKey);

    private static bool IsCheckBoxComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsCheckBoxComponent(componentKey);

    private static bool IsRadioButtonComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsRadioButtonComponent(componentKey);

    private static bool IsSwitchComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsSwitchComponent(componentKey);

    private static bool IsToggleButtonComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsToggleButtonComponent(componentKey);

    private static bool IsSingleLineTextBoxComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsSingleLineTextBoxComponent(componentKey);

    private static bool IsSearchTextBoxComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsSearchTextBoxComponent(componentKey);

    private static bool IsGalvaRiaIconComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsGalvaRiaIconComponent(componentKey);

    /// <summary>
    /// The bordered icon check is a separate classifier call from the plain icon check. Where both
    /// can be true, which preview wins depends on the order in which callers test them.
    /// </summary>
    private static bool IsBorderedGalvaRiaIconComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsBorderedGalvaRiaIconComponent(componentKey);

    private static bool IsComboBoxComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsComboBoxComponent(componentKey);

    private static bool IsOverflowTabBarComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsOverflowTabBarComponent(componentKey);

    private static bool IsBreadcrumbComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsBreadcrumbComponent(componentKey);

    private static bool IsTabControlComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsTabControlComponent(componentKey);

    /// <summary>
    /// Like the other predicates, this one keeps no state and can be called in any order.
    /// </summary>
    private static bool IsNumericUpDownComponent(string componentKey) => ComponentLibraryBasicPreviewClassifier.IsNumericUpDownComponent(componentKey);
}
