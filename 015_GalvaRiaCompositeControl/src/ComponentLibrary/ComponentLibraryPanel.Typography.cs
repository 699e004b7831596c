/*
 * Builds the typography tab of the component library panel: editable rows for font sizes, line
 * heights and font weights, a global font family picker, per-component font family rows and the
 * font scale editor. Every size, line-height and weight row follows one pattern: the text box
 * shows the current resource value, Apply saves a metric override, Reset removes it, and both then
 * rebuild the open tab and schedule a preview refresh. Each row registers a refresher closure.
 * That closure later re-reads its resource key and rewrites the row's editor and preview, so the
 * displayed values track whatever the appearance settings manager has stored.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    internal sealed partial class ComponentLibraryPanel : Border
    { 
        /// <summary>
        /// Assembles the tab as a vertical stack capped at 780 wide. The header is wired to
        /// ResetTypographyTabDefaults, and below it come the sections in a fixed order: sizes, line
        /// heights, weights, global family, component families, scale.
        /// </summary>
        private Control BuildTypographyTab()
        {
            var stack = new FxStackPanel
            {
                Spacing = 10,
                MaxWidth =780
            };

            // The third argument is the header's reset callback, so the reset action for the whole
            // tab is supplied here rather than by any single row.
            stack.Children.Add(CreateSectionHeader(
                "字体排印",
                "字号、行高和字重会持久化到外观设置，字体族与缩放会全局生效。",
                ResetTypographyTabDefaults));

            // Each call passes the token name shown, its label, the resource key actually read and
            // written, the design value printed beside the live one, and a usage note. Some keys
            // are string literals and others come from FontKeys, but both go through the same
            // lookup.
            var fontSizeStack = new FxStackPanel { Spacing = 0 };
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow("font-size.xxs", "极小字号", "font-size.xxs", 9, "12px 高度标签等超紧凑视觉场景"));
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow("font-size.xs", "超小字号", "font-size.xs", 10, "辅助说明、表单内容、标签注释、极小文本"));
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow(FontKeys.Micro, "微字号", FontKeys.Micro, 11, "图表叠加指标标题、极紧凑行内标注"));
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow("font-size.sm", "小字号", "font-size.sm", 12, "次级说明、小型表单文本、补充标签、规则提示"));
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow("font-size.md", "中字号", "font-size.md", 13, "默认正文、输入内容、列表主文字、通用文案"));
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow(FontKeys.Medium, "中等字号", FontKeys.Medium, 15, "弹窗按鈕、设置页副标题、中强调文本"));
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow("font-size.lg", "大字号", "font-size.lg", 16, "模块标题、弹窗标题、强调数据、重点内容"));
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow(FontKeys.Large, "较大字号", FontKeys.Large, 17, "面板列表项标题、重要信息强调"));
            fontSizeStack.Children.Add(CreateTypographyFontSizeRow("font-size.display", "展示字号", "font-size.display", 24, "页面大标题、核心指标、重点价格、数据看板"));
            stack.Children.Add(CreateChrome(fontSizeStack, 12));
            stack.Children.Add(CreateTypographyLineHeightSection());
            stack.Children.Add(CreateTypographyFontWeightSection());
            stack.Children.Add(BuildFontFamilySelector());
            stack.Children.Add(BuildComponentFontFamilyTokenSection());
            stack.Children.Add(BuildFontScaleEditor());
            return stack;
        }
        /// <summary>
        /// Builds one font-size row as the metric token grid plus an extra star column holding the
        /// preview. The value label and preview text start from the resource value read at build
        /// time, and the registered refresher keeps them current afterwards.
        /// </summary>
        private Control CreateTypographyFontSizeRow(
            string displayTokenName,
            string description,
            string fontKey,
            double expectedValue,
            string usageDescription)
        {
            var editor = new FxTextBox
            {
                Width = 96,
                Height = 28,
                Padding = new Thickness(8, 0),
                Background = new SolidColorBrush(SurfaceBackgroundColor),
                Foreground = new SolidColorBrush(PrimaryTextColor),
                BorderBrush = new SolidColorBrush(DividerColor),
                BorderThickness = new Thickness(1),
                Text = FormatDouble(ResourceMap.FindResourceAs<double>(fontKey))
            };

            var applyButton = CreateActionButton("应用");
            applyButton.Click += (_, _) =>
            {
                // Input is dropped silently when a refresh is running, when the text does not
                // parse, or when the value is zero or negative. For example, "0" or "abc" leaves
                // the stored override and the editor text as they were.
                if (_isRefreshingEditor || !TryParseDouble(editor.Text, out var value) || value <= 0)
                {
                    return;
                }

                // Save first, then refresh, so the tab redraw reads the new override back through
                // ResourceMap rather than using the typed text.
                _appearanceSettingsManager.SaveMetricOverride(fontKey, value);
                RefreshCurrentEditorTab();
                SchedulePreviewRefresh();
            };

            var resetButton = CreateActionButton("重置");
            resetButton.Click += (_, _) =>
            {
                if (_isRefreshingEditor)
                {
                    return;
                }

                // Removing the override lets the key fall back to its default. The following
                // refresh then shows that default in the editor and the label.
                _appearanceSettingsManager.ResetMetricOverride(fontKey);
                RefreshCurrentEditorTab();
                SchedulePreviewRefresh();
            };

            // This build-time size seeds the preview, and the refresher falls back to it later.
            var fontSize = ResourceMap.FindResourceAs<double>(fontKey);
            var valueLabel = new FxTextBlock
            {
                Text = $"值 {FormatDouble(fontSize)} / 设计 {FormatDouble(expectedValue)}",
                Foreground = new SolidColorBrush(SecondaryTextColor)
            };
            var previewText = new FxTextBlock
            {
                Text = "示例文本",
                Foreground = GetThemeBrush("TextPrimaryBrush"),
                FontSize = fontSize
            };

            var previewStack = new FxStackPanel { Spacing = 4 };
            previewStack.Children.Add(valueLabel);
            previewStack.Children.Add(new FxTextBlock
            {
                Text = usageDescription,
                Foreground = new SolidColorBrush(MutedTextColor),
                TextWrapping = TextWrapping.Wrap
            });
            previewStack.Children.Add(previewText);

            // The trailing 100 is passed through to CreateMetricTokenRow alongside the name,
            // label, editor and action group. The line-height rows pass 84 and the weight rows
            // pass 0 in the same position.
            var grid = CreateMetricTokenRow(
                displayTokenName,
                description,
                editor,
                CreateTokenActionGroup(applyButton, resetButton),
                100);
            // Adding the column and then using Count - 1 places the preview in the column just
            // added. For example, if the row came back with three columns, the new one has index
            // 3.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(previewStack, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(previewStack);

            // The refresher runs on each tab refresh. It rewrites the editor and label from the
            // resource, and uses the build-time size whenever the resource reads as zero or
            // negative, so the preview never receives a non-positive FontSize.
            RegisterEditorTabRefresher(() =>
            {
                var currentFontSize = ResourceMap.FindResourceAs<double>(fontKey);
                editor.Text = FormatDouble(currentFontSize);
                valueLabel.Text = $"值 {FormatDouble(currentFontSize)} / 设计 {FormatDouble(expectedValue)}";
                previewText.FontSize = currentFontSize > 0 ? currentFontSize : fontSize;
            });

            return grid;
        }

        /// <summary>
        /// Groups the nine line-height tokens under a plain heading, in ascending order of their
        /// key names, inside a chrome container with padding argument 10.
        /// </summary>
        private Control CreateTypographyLineHeightSection()
        {
            var stack = new FxStackPanel { Spacing = 8 };
            stack.Children.Add(new FxTextBlock
            {
                Text = "line-height",
                Foreground = new SolidColorBrush(PrimaryTextColor),
                FontWeight = FontWeight.SemiBold
            });

            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height10));
            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height12));
            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height14));
            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height15));
            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height16));
            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height18));
            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height20));
            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height24));
            stack.Children.Add(CreateTypographyLineHeightRow(LineHeightKeys.Height36));

            return CreateChrome(stack, 10);
        }
        /// <summary>
        /// Builds a line-height row with the same apply, reset and refresh flow as the font-size
        /// rows. The label is always "全局行高", and the preview is two lines of text so that the line
        /// spacing can actually be seen.
        /// </summary>
        private Control CreateTypographyLineHeightRow(string lineHeightKey)
        {
            var lineHeight = ResourceMap.FindResourceAs<double>(lineHeightKey);
            var editor = new FxTextBox
            {
                Width = 96,
                Height = 28,
                Padding = new Thickness(8, 0),
                Background = new SolidColorBrush(SurfaceBackgroundColor),
                Foreground = new SolidColorBrush(PrimaryTextColor),
                BorderBrush = new SolidColorBrush(DividerColor),
                BorderThickness = new Thickness(1),
                Text = FormatDouble(lineHeight)
            };

            var applyButton = CreateActionButton("应用");
            applyButton.Click += (_, _) =>
            {
                // As with font sizes, a value that does not parse, or that is zero or negative, is
                // ignored, and so is any click made while the editor is refreshing.
                if (_isRefreshingEditor || !TryParseDouble(editor.Text, out var value) || value <= 0)
                {
                    return;
                }

                _appearanceSettingsManager.SaveMetricOverride(lineHeightKey, value);
                RefreshCurrentEditorTab();
                SchedulePreviewRefresh();
            };

            var resetButton = CreateActionButton("重置");
            resetButton.Click += (_, _) =>
            {
                if (_isRefreshingEditor)
                {
                    return;
                }

                _appearanceSettingsManager.ResetMetricOverride(lineHeightKey);
                RefreshCurrentEditorTab();
                SchedulePreviewRefresh();
            };

            var previewText = new FxTextBlock
            {
                Text = "示例文本\n行高预览",
                Foreground = GetThemeBrush("TextPrimaryBrush"),
                LineHeight = lineHeight,
                TextWrapping = TextWrapping.Wrap
            };
            var grid = CreateMetricTokenRow(
                lineHeightKey,
                "全局行高",
                editor,
                CreateTokenActionGroup(applyButton, resetButton),
                84);
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(previewText, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(previewText);

            // If the refreshed line height is not positive, the preview keeps the value read when
            // the row was built. The editor text, however, always shows the raw current value.
            RegisterEditorTabRefresher(() =>
            {
                var currentLineHeight = ResourceMap.FindResourceAs<double>(lineHeightKey);
                editor.Text = FormatDouble(currentLineHeight);
                previewText.LineHeight = currentLineHeight > 0 ? currentLineHeight : lineHeight;
            });

            return grid;
        }

        /// <summary>
        /// Lists the four weight tokens from Normal to Bold. Each label pairs a conventional weight
        /// name with its numeric value.
        /// </summary>
        private Control CreateTypographyFontWeightSection()
        {
            var stack = new FxStackPanel { Spacing = 8 };
            stack.Children.Add(new FxTextBlock
            {
                Text = "font-weight",
                Foreground = new SolidColorBrush(PrimaryTextColor),
                FontWeight = FontWeight.SemiBold
            });

            stack.Children.Add(CreateTypographyFontWeightRow(
                FontWeightKeys.Normal,
                "Regular / 400",
                "正文、说明文字、低强调信息"));
            stack.Children.Add(CreateTypographyFontWeightRow(
                FontWeightKeys.Medium,
                "Medium / 500",
                "标签、表单项标题、轻强调信息"));
            stack.Children.Add(CreateTypographyFontWeightRow(
                FontWeightKeys.SemiBold,
                "SemiBold / 600",
                "卡片标题、当前导航、重要数据"));
            stack.Children.Add(CreateTypographyFontWeightRow(
                FontWeightKeys.Bold,
                "Bold / 700",
                "最高强调标题、关键风险提示"));

            return CreateChrome(stack, 10);
        }
        /// <summary>
        /// Builds a weight row. Unlike the other rows, Apply checks an inclusive range,
        /// MinFontWeightTokenValue through MaxFontWeightTokenValue, instead of only requiring a
        /// positive value, and the preview text is the usage note drawn at the current weight.
        /// </summary>
        private Control CreateTypographyFontWeightRow(string fontWeightKey, string description, string usageDescription)
        {
            var weight = ResourceMap.FindResourceAs<double>(fontWeightKey);
            var editor = new FxTextBox
            {
                Width = 96,
                Height = 28,
                Padding = new Thickness(8, 0),
                Background = new SolidColorBrush(SurfaceBackgroundColor),
                Foreground = new SolidColorBrush(PrimaryTextColor),
                BorderBrush = new SolidColorBrush(DividerColor),
                BorderThickness = new Thickness(1),
                Text = FormatDouble(weight)
            };

            var applyButton = CreateActionButton("应用");
            // Only the weight rows set the Primary variant on Apply; the size and line-height rows
            // keep the default look.
            applyButton.Variant = GalvaRiaButtonVariant.Primary;
            applyButton.Click += (_, _) =>
            {
                // Values outside the inclusive min/max range are rejected just like text that does
                // not parse, so no override is saved for them.
                if (_isRefreshingEditor || !TryParseDouble(editor.Text, out var value)
                    || value < MinFontWeightTokenValue || value > MaxFontWeightTokenValue)
                {
                    return;
                }

                _appearanceSettingsManager.SaveMetricOverride(fontWeightKey, value);
                RefreshCurrentEditorTab();
                SchedulePreviewRefresh();
            };

            var resetButton = CreateActionButton("重置");
            resetButton.Click += (_, _) =>
            {
                if (_isRefreshingEditor)
                {
                    return;
                }

                _appearanceSettingsManager.ResetMetricOverride(fontWeightKey);
                RefreshCurrentEditorTab();
                SchedulePreviewRefresh();
            };

            var previewText = new FxTextBlock
            {
                Text = usageDescription,
                Foreground = GetThemeBrush("TextPrimaryBrush"),
                FontWeight = ToPreviewFontWeight(weight),
                TextWrapping = TextWrapping.Wrap
            };
            var grid = CreateMetricTokenRow(
                fontWeightKey,
                description,
                editor,
                CreateTokenActionGroup(applyButton, resetButton),
                0);
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(previewText, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(previewText);

            // The preview weight goes through ToPreviewFontWeight, so even an out-of-range stored
            // value still produces a FontWeight that can be drawn.
            RegisterEditorTabRefresher(() =>
            {
                var currentWeight = ResourceMap.FindResourceAs<double>(fontWeightKey);
                editor.Text = FormatDouble(currentWeight);
                previewText.FontWeight = ToPreviewFontWeight(currentWeight);
            });

            return grid;
        }

        /// <summary>
        /// Converts a numeric token into a FontWeight by rounding to the nearest integer and
        /// clamping to 1..1000. For example, 449.6 becomes 450, 0 becomes 1 and 1200 becomes 1000.
        /// Math.Round uses banker's rounding here, so 500.5 becomes 500.
        /// </summary>
        private static FontWeight ToPreviewFontWeight(double value)
        {
            var weight = (int)Math.Round(value);
            return (FontWeight)Math.Clamp(weight, 1, 1000);
        }

        /// <summary>
        /// Offers the currently applied family string first, followed by fixed preset stacks.
        /// Choosing one saves and applies it globally through the appearance settings manager.
        /// </summary>
        private Control BuildFontFamilySelector()
        {
            string[] presets =
            [
                ThemeManager.Current.CurrentFontFamilyValue,
                "Microsoft YaHei UI, Microsoft YaHei, SimSun",
                "Segoe UI, Microsoft YaHei UI, SimSun",
                "PingFang SC, Hiragino Sans GB, Microsoft YaHei UI",
                "Noto Sans SC, Microsoft YaHei UI, SimSun"
            ];
            // Distinct with ordinal comparison removes the current value if it exactly matches a
            // preset, so the list never shows the same string twice. SelectedItem is always one of
            // the items, because the current value is in the array.
            var combo = new FxComboBox
            {
                ItemsSource = presets.Distinct(StringComparer.Ordinal).ToArray(),
                SelectedItem = ThemeManager.Current.CurrentFontFamilyValue,
                Height = 30,
                Padding = new Thickness(8, 0),
                Background = new SolidColorBrush(SurfaceBackgroundColor),
                Foreground = new SolidColorBrush(PrimaryTextColor),
                BorderBrush = new SolidColorBrush(DividerColor),
                BorderThickness = new Thickness(1)
            };
            // The handler is attached after SelectedItem is set in the initializer, so building
            // the combo does not itself save a font family. Null or blank selections are ignored.
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is string selected && !string.IsNullOrWhiteSpace(selected))
                {
                    _appearanceSettingsManager.SaveAndApplyFontFamily(selected);
                    RefreshCurrentEditorTab();
                    SchedulePreviewRefresh();
                }
            };

            var stack = new FxStackPanel { Spacing = 8 };
            stack.Children.Add(new FxTextBlock
            {
                Text = "font.family",
                Foreground = new SolidColorBrush(PrimaryTextColor)
            });
            stack.Children.Add(combo);
            return CreateChrome(stack, 10);
        }

        private Control BuildComponentFontFamilyTokenSection()
        {
            var stack = new FxStackPanel { Spacing = 8 };
            stack.Children.Add(new FxTextBlock
            {
                Text = "组件字体",
                Foreground = new SolidColorBrush(PrimaryTextColor),
                FontWeight = FontWeight.SemiBold
            });
            // Colour and size come from resource keys set through TextBlockExtension rather than
            // fixed brushes, unlike the labels elsewhere in this tab.
            var description = new FxTextBlock
            {
                Text = "调整组件库控件的默认 FontFamily。业务里显式指定字体的控件不会被这里覆盖。",
                TextWrapping = TextWrapping.Wrap
            };
            TextBlockExtension.SetForegroundKey(description, "Brush.TextTertiary");
            TextBlockExtension.SetFontSizeKey(description, FontKeys.Smaller);
            stack.Children.Add(description);

            // Adds one row for each target returned by CreateComponentFontFamilyTargets, in the
            // order that method yields them. No rows are added if it yields none.
            foreach (var target in CreateComponentFontFamilyTargets())
            {
                stack.Children.Add(CreateComponentFontFamilyRow(target));
            }

            return CreateChrome(stack, 10);
        }
    }
}
