/*
 * Builds the tooltip for a function in the indicator editor: a bordered, themed panel with a bold
 * title, an optional short definition and an optional usage section. Create wraps the content in
 * an FxToolTip, and CreateContent can also be called on its own. The isParameter flag picks which
 * usage text is shown. Colours, spacing, padding and corners all come from theme resource and
 * metric keys rather than fixed values.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标函数提示内容工厂。
/// </summary>
internal static class IndicatorFunctionToolTipFactory
{
    /// <summary>
    /// The same cap is set on the tooltip and on the inner panel, so long text wraps within 360
    /// units instead of widening the tooltip.
    /// </summary>
    private const double MAX_WIDTH = 360;

    /// <summary>
    /// 创建函数提示。
    /// </summary>
    public static FxToolTip Create(IndicatorFunctionDefinition definition,
                                   bool isParameter)
    {
        return new FxToolTip
        {
            Content = CreateContent(definition, isParameter),
            MaxWidth = MAX_WIDTH
        };
    }

    /// <summary>
    /// 创建函数提示。
    /// </summary>
    internal static Control CreateContent(IndicatorFunctionDefinition definition,
                                          bool isParameter)
    {
        FxStackPanel layout = new()
        {
            MaxWidth = MAX_WIDTH
        };
        ThemeMetricExtension.SetSpacingMetric(layout, ComponentMetricKeys.GapXs);

        // The title falls back to Name when FunctionDefine is blank.
        FxTextBlock title = new()
        {
            Text = string.IsNullOrWhiteSpace(definition.FunctionDefine) ?
                       definition.Name :
                       definition.FunctionDefine,
            TextWrapping = TextWrapping.Wrap,
            IsBold = true
        };
        TextBlockExtension.SetForegroundKey(title, "Brush.TextPrimary");
        layout.Children.Add(title);

        // A section whose text is blank is left out entirely rather than shown empty.
        if (!string.IsNullOrWhiteSpace(definition.ShortDefine))
        {
            FxTextBlock shortDefine = new()
            {
                Text = definition.ShortDefine,
                TextWrapping = TextWrapping.Wrap
            };
            TextBlockExtension.SetForegroundKey(shortDefine, "Brush.TextSecondary");
            layout.Children.Add(shortDefine);
        }

        string instruction
            = ResolveInstruction(definition, isParameter);

        // The usage heading appears only with non-blank text. With isParameter true and an empty
        // ParameterDescription, only the title and short definition show, even when Instruction
        // has text.
        if (!string.IsNullOrWhiteSpace(instruction))
        {
            FxTextBlock instructionTitle = new()
            {
                Text = @"用法：",
                IsBold = true
            };
            TextBlockExtension.SetForegroundKey(instructionTitle, "Brush.TextPrimary");
            layout.Children.Add(instructionTitle);

            FxTextBlock instructionText = new()
            {
                Text = instruction,
                TextWrapping = TextWrapping.Wrap
            };
            TextBlockExtension.SetForegroundKey(instructionText, "Brush.TextSecondary");
            layout.Children.Add(instructionText);
        }

        // Stretch makes the border fill the tooltip's width.
        FxBorder content = new()
        {
            Child = layout,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        ThemeMetricExtension.SetPaddingMetrics(content,
                                               ComponentMetricKeys.PaddingMd,
                                               ComponentMetricKeys.PaddingMd,
                                               ComponentMetricKeys.PaddingMd,
                                               ComponentMetricKeys.PaddingMd);
        BorderExtension.SetBackgroundKey(content, "Brush.SurfaceTertiary");
        BorderExtension.SetBorderBrushKey(content, "Brush.Border04");
        ThemeMetricExtension.SetBorderThicknessMetric(content, ComponentMetricKeys.BorderXs);
        ThemeMetricExtension.SetCornerRadiusMetric(content, ComponentMetricKeys.RadiusSm);
        return content;
    }

    /// <summary>
    /// There is no fallback between the two fields; the unchosen one is never shown.
    /// </summary>
    private static string ResolveInstruction(IndicatorFunctionDefinition definition,
                                         bool isParameter)
    {
        return isParameter
                   ? definition.ParameterDescription
                   : definition.Instruction;
    }
}
