/*
 * Builds the theme-editing UI for generic components in the component library panel. Color token
 * rows link a hex text box, a swatch button that opens a picker, and a reset button, and any
 * change to one is pushed to the other two. Each change goes through ApplyStandaloneColorOverride,
 * which pushes a preview override and schedules a refresh. The variant-option and Build*Preview
 * methods create sample Fx controls for the color, scroll and input groups.
 * BuildComponentPreviewOnly lays out a preview beside color and metric columns built from
 * FxComponentThemeTokens, with readable labels from the description tables. On tab controls, the
 * padding and margin metric tokens are hidden from display and left alone on reset.
 */
using System.Globalization;
using System.Linq;
using System;
using System.Collections.Generic;
using GalvaRia.UI;
using GalvaRia.Business.Appearance;
using GalvaRia.Business.Mvvm;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// The key is passed as both arguments to GetCurrentColorValue. The three handlers below share
    /// one text box and the updateSwatch closure, so the picker, focus loss and reset each leave
    /// text, swatch and override in agreement.
    /// </summary>
    private Control CreateColorTokenEditorRow(string colorKey, string description, string fallbackBrushKey)
    {
        string initialColor = GetCurrentColorValue(colorKey, colorKey);
        // With no stored value (null, empty or whitespace), the row starts from the fallback
        // brush's color text.
        if (string.IsNullOrWhiteSpace(initialColor))
        {
            initialColor = BrushToColorText(fallbackBrushKey);
        }

        var colorValueTextBox = CreateColorValueTextBox(initialColor);
        // The swatch button hands back an updater through updateSwatch, which every handler uses
        // to repaint the swatch after changing the text.
        FxButton previewButton = CreateColorSwatchButton(initialColor, out Action<string> updateSwatch)!;

        // The picker opens with the text box's current text. A cancelled or blank result returns
        // early, so the text, swatch and override are all unchanged.
        previewButton.Click += async (_, _) =>
        {
            string? selectedColor = await ShowColorPickerAsync(colorValueTextBox.Text);
            if (string.IsNullOrWhiteSpace(selectedColor))
            {
                return;
            }

            colorValueTextBox.Text = selectedColor;
            updateSwatch(selectedColor);
            // The text and swatch are updated before the override. ApplyStandaloneColorOverride
            // normalizes again and does nothing if the value matches what is already stored.
            ApplyStandaloneColorOverride(colorKey, selectedColor);
        };

        FxButton resetButton = CreateActionButton("重置")!;
        resetButton.Click += (_, _) =>
        {
            // Pending preview overrides for this one key are dropped before the stored override is
            // reset. The text box then shows the fallback brush's color, not a value read back
            // from settings.
            DiscardPendingColorOverrides(new[] { colorKey });
            _appearanceSettingsManager.ResetColorOverrides(new[] { colorKey });
            colorValueTextBox.Text = BrushToColorText(fallbackBrushKey);
            updateSwatch(colorValueTextBox.Text);
            SchedulePreviewRefresh();
        };

        colorValueTextBox.LostFocus += (_, _) =>
        {
            // Only text that normalizes is applied. Invalid text stays in the box as typed, with
            // no override and no swatch change.
            if (TryNormalizeColor(colorValueTextBox.Text, out var normalized))
            {
                ApplyStandaloneColorOverride(colorKey, normalized);
                colorValueTextBox.Text = normalized;
                updateSwatch(normalized);
            }
        };

        // The fourth slot of the row is passed as null.
        return CreateTokenRow(colorKey, description, previewButton, null, colorValueTextBox, resetButton);
    }

    /// <summary>
    /// Two early exits keep redundant refreshes out: text that fails to normalize, and a normalized
    /// value equal to the current one ignoring case. For example, "#ff112233" against a stored
    /// "#FF112233" triggers no preview and no refresh.
    /// </summary>
    private void ApplyStandaloneColorOverride(string colorKey, string colorText)
    {
        if (!TryNormalizeColor(colorText, out var normalized))
        {
            return;
        }

        if (string.Equals(GetCurrentColorValue(colorKey, colorKey), normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A single tuple is sent, with the key in both the first two positions.
        ApplyColorOverridesPreview(new[] { (colorKey, colorKey, normalized) });
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// For ("avalonia.input.textBox", "background") this gives
    /// "Component.avalonia.input.textBox.background.Color". ComponentMetricToken below builds the
    /// same form without the ".Color" suffix.
    /// </summary>
    private static string ComponentColorToken(string componentKey, string propertyName)
    {
        return $"Component.{componentKey}.{propertyName}.Color";
    }

    private static string ComponentMetricToken(string componentKey, string propertyName)
    {
        return $"Component.{componentKey}.{propertyName}";
    }

    private static string BrushToColorText(string brushKey)
    {
        // The brush's string form is upper-cased. The "#00000000" fallback is used only when
        // ToString returns null, not when the key is missing.
        return GalvaRia.UI.Themes.Brushes[brushKey].ToString()?.ToUpperInvariant() ?? "#00000000";
    }

    private IReadOnlyList<BasicComponentVariantOption> CreateColorVariantOptions()
    {
        // Each option pairs a display name and a component key with a factory that takes the
        // disabled flag. ApplyPreviewState gets the same key as its option. FxColorView takes its
        // starting color from Brush.TextActive, and the cast requires that brush to be an
        // ISolidColorBrush.
        return
        [
            CreateFxVariantOption("FxColorPicker", "avalonia.color.picker", disabled => ApplyPreviewState(new FxColorPicker
            {
                Width = ScenarioPreviewSurfaceWidth
            }, "avalonia.color.picker", disabled)),
            CreateFxVariantOption("FxColorView", "avalonia.color.picker", disabled => ApplyPreviewState(new FxColorView
            {
                Width = ScenarioPreviewSurfaceWidth,
                Height = 220,
                Color = ((ISolidColorBrush)GalvaRia.UI.Themes.Brushes["Brush.TextActive"]).Color
            }, "avalonia.color.picker", disabled))
        ];
    }

    private Control BuildColorPreview()
    {
        // A fixed 420-wide standalone preview of the same two color controls used in the variant
        // options.
        return new FxStackPanel
        {
            Spacing = GalvaRia.UI.ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm),
            Children =
            {
                new FxColorPicker
                {
                    Width = 420
                },
                new FxColorView
                {
                    Width = 420,
                    Height = 320,
                    Color = ((ISolidColorBrush)GalvaRia.UI.Themes.Brushes["Brush.TextActive"]).Color
                }
            }
        };
    }

    private IReadOnlyList<BasicComponentVariantOption> CreateScrollVariantOptions()
    {
        // The FxSeparator option reuses the scroll viewer's component key. The viewer's 420-wide
        // content in a 280-wide viewport forces horizontal overflow, so the scrolling styles show.
        return
        [
            CreateFxVariantOption("FxScrollViewer", "avalonia.scroll.viewer", disabled => ApplyPreviewState(new FxScrollViewer
            {
                Width = 280,
                Height = 84,
                Content = new FxStackPanel
                {
                    Width = 420,
                    Children =
                    {
                        new FxTextBlock { Text = "横向与纵向滚动" },
                        new FxTextBlock { Text = "修改圆角、边框、字体、字号后，这里会同步生效。" }
                    }
                }
            }, "avalonia.scroll.viewer", disabled)),
            CreateFxVariantOption("FxSeparator", "avalonia.scroll.viewer", disabled => ApplyPreviewState(new FxSeparator
            {
                Width = 260
            }, "avalonia.scroll.viewer", disabled)),
            CreateFxVariantOption("FxScrollBar", "avalonia.scroll.bar", disabled => ApplyPreviewState(new FxScrollBar
            {
                Width = 220,
                Orientation = Orientation.Horizontal,
                Minimum = 0,
                Maximum = 100,
                Value = 35,
                ViewportSize = 20
            }, "avalonia.scroll.bar", disabled))
        ];
    }

    private Control BuildScrollPreview()
    {
        // The 480-wide content in a 320×84 viewport, with three lines of text, overflows both
        // ways, so the Auto scroll bars appear. The standalone bars show thumbs at 35 and 48 on a
        // 0–100 range, with viewport sizes 20 and 24.
        var panel = new FxStackPanel
        {
            Spacing = GalvaRia.UI.ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm),
            Children =
            {
                new FxScrollViewer
                {
                    Width = 320,
                    Height = 84,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    Content = new FxStackPanel
                    {
                        Width = 480,
                        Spacing = 8,
                        Children =
                        {
                            new FxTextBlock { Text = "FxScrollViewer / 横向与纵向滚动" },
                            new FxTextBlock { Text = "修改圆角、边框、字体、字号后，这里会同步生效。" },
                            new FxTextBlock { Text = "滚动条样式也会随主题变化。" }
                        }
                    }
                },
                new FxSeparator(),
                new FxScrollBar
                {
                    Width = 220,
                    Orientation = Orientation.Horizontal,
                    Minimum = 0,
                    Maximum = 100,
                    Value = 35,
                    ViewportSize = 20
                },
                new FxScrollBar
                {
                    Height = 72,
                    Orientation = Orientation.Vertical,
                    Minimum = 0,
                    Maximum = 100,
                    Value = 48,
                    ViewportSize = 24
                }
            }
        };

        return panel;
    }

    private Control BuildComponentPreviewOnly(string componentKey, string componentName, Control preview)
    {
        // Column 0 is a fixed 340 wide for the preview, and the other two split the rest equally
        // for colors and metrics. The preview border sets no column, so it stays in column 0.
        var root = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("340,*,*"),
            ColumnSpacing = 14
        };

        var previewBorder = new FxBorder
        {
            Padding = new Thickness(12),
            Background = GetThemeBrush("SurfaceBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = preview
        };

        root.Children.Add(previewBorder);

        var colorPanel = new FxStackPanel { Spacing = 10 };
        // Both section headers use ResetGenericComponentDefaults, so resetting from either one
        // clears the component's colors and metrics together.
        colorPanel.Children.Add(CreateSectionHeader(
            $"{componentName}颜色",
            "默认跟随全局颜色；选择原始颜色 key 后，只覆盖本 Tab 对应的 Fx 控件。"!,
            () => ResetGenericComponentDefaults(componentKey)));
        colorPanel.Children.Add(CreateFlexibleTokenSectionCard(
            "颜色",
            GalvaRia.UI.FxComponentThemeTokens.GetColorTokens(componentKey).Count.ToString(CultureInfo.InvariantCulture),
            BuildGenericComponentColorRows(componentKey)));
        Grid.SetColumn(colorPanel, 1);
        root.Children.Add(colorPanel);

        var metricPanel = new FxStackPanel { Spacing = 10 };
        metricPanel.Children.Add(CreateSectionHeader(
            $"{componentName}尺寸 / 字体",
            "默认跟随全局字号和尺寸；设置后只覆盖本 Tab 对应的 Fx 控件。"!,
            () => ResetGenericComponentDefaults(componentKey)));
        // The filtered tokens are copied into an array once, so the count badge and the rows come
        // from the same set and the lazy filter runs once.
        var visibleMetricTokens = GetVisibleMetricTokens(componentKey).ToArray();
        metricPanel.Children.Add(CreateFlexibleTokenSectionCard(
            "尺寸 / 字体",
            visibleMetricTokens.Length.ToString(CultureInfo.InvariantCulture),
            BuildGenericComponentMetricRows(visibleMetricTokens)));
        Grid.SetColumn(metricPanel, 2);
        root.Children.Add(metricPanel);

        return root;
    }

    private Border CreateFlexibleTokenSectionCard(string title, string count, IEnumerable<Control> rows)
    {
        var card = CreateTokenSectionCard(title, count, rows);
        // NaN is Avalonia's automatic size, which replaces the fixed width of the base card so
        // that Stretch can fill the grid column.
        card.Width = double.NaN;
        card.Margin = new Thickness(0, 0, 0, 12);
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        return card;
    }

    private IEnumerable<Control> BuildGenericComponentColorRows(string componentKey)
    {
        // A lazy iterator: rows are created only when the card enumerates them. Each lambda
        // captures that iteration's token, so every row reports its own default reference key.
        foreach (var token in GalvaRia.UI.FxComponentThemeTokens.GetColorTokens(componentKey))
        {
            yield return CreateTokenReferenceSelector(
                token.TokenName,
                GetComponentColorDescription(token.ComponentKey, token.PropertyName),
                () => token.DefaultReferenceKey,
                false);
        }
    }

    private IEnumerable<Control> BuildGenericComponentMetricRows(IEnumerable<GalvaRia.UI.FxComponentMetricTokenDefinition> tokens)
    {
        // The resource key fills both key slots of the editor definition. The choices and label
        // come from the property name, and the fallback metric key applies when nothing is set.
        foreach (var token in tokens)
        {
            yield return BuildVariantMetricEditor(new BasicMetricEditorDefinition(
                token.ResourceKey,
                token.ResourceKey,
                GetComponentMetricDescription(token.PropertyName),
                CreateMetricChoices(token.PropertyName),
                token.FallbackMetricKey));
        }
    }

    private void ResetGenericComponentDefaults(string componentKey)
    {
        // Color names come from the full token list, while metric keys come from the filtered
        // visible set.
        var colorKeys = GalvaRia.UI.FxComponentThemeTokens.GetColorTokens(componentKey).Select(token => token.TokenName).ToArray();
        var metricKeys = GetVisibleMetricTokens(componentKey).Select(token => token.ResourceKey).ToArray();

        // The same keys are both reset as colours and cleared as semantic references. Metric
        // resets cover only visible tokens, so padding and margin tokens hidden on tab controls
        // are not touched here.
        ResetEditorPageDefaults(
            colorTokenNames: colorKeys,
            semanticTokenNames: colorKeys,
            metricKeys: metricKeys);
    }

    private static string GetComponentColorDescription(string componentKey, string propertyName)
    {
        // Component-specific labels are checked first. An unmatched property falls through to the
        // general table, so a double-thumb slider's "border" still gets the generic border label.
        // Component keys are compared ignoring case, but the property switches match case exactly.
        if (string.Equals(componentKey, "avalonia.navigation.tabs", StringComparison.OrdinalIgnoreCase)
            && string.Equals(propertyName, "activeBorder", StringComparison.OrdinalIgnoreCase))
        {
            return "指示块颜色";
        }

        if (string.Equals(componentKey, "avalonia.range.doubleThumbSlider", StringComparison.OrdinalIgnoreCase))
        {
            // On the double-thumb slider, foreground and background are labeled as track and thumb
            // colors, not the generic text and background colors.
            switch (propertyName)
            {
                case "foreground":
                    return "轨道色";
                case "background":
                    return "滑块色";
            }
        }

        if (string.Equals(componentKey, "avalonia.selection.checkToggleButton", StringComparison.OrdinalIgnoreCase))
        {
            switch (propertyName)
            {
                case "iconForeground":
                    return "激活角标区域颜色";
                case "activeIconForeground":
                    return "激活角标颜色";
            }
        }

        // A property name missing from the table is shown as is, so new tokens still get a label.
        return propertyName switch
        {
            "background" => "背景色",
            "foreground" => "文字色",
            "secondaryForeground" => "次级文字色",
            "border" => "边框色",
            "hoverBackground" => "Hover 背景色",
            "hoverForeground" => "Hover 前景色",
            "hoverBorder" => "Hover 边框色",
            "activeBackground" => "激活背景色",
            "activeForeground" => "激活前景色",
            "activeBorder" => "选中边框色",
            "activeHoverBackground" => "选中悬停背景色",
            "activeHoverForeground" => "选中悬停文字色",
            "activeHoverBorder" => "选中悬停边框色",
            "disabledBackground" => "禁用背景色",
            "disabledForeground" => "禁用文字色",
            "focusBorder" => "聚焦边框色",
            "placeholderForeground" => "占位文字色",
            "iconForeground" => "图标色",
            "activeIconForeground" => "激活图标色",
            _ => propertyName
        };
    }

    private static string GetComponentMetricDescription(string propertyName)
    {
        // Matching is exact and case-sensitive. For example, "fontsize" misses "FontSize" and is
        // shown unchanged.
        return propertyName switch
        {
            "Radius.Small" => "小圆角",
            "Radius.Medium" => "中圆角",
            "Radius.Large" => "大圆角",
            "Padding.X" => "水平内边距",
            "Padding.Y" => "垂直内边距",
            "ItemPadding.X" => "标签项水平内边距",
            "ItemPadding.Y" => "标签项垂直内边距",
            "IndicatorGap" => "标签文本距指示块间距",
            "IndicatorThickness" => "指示块厚度",
            "IndicatorRadius" => "指示块圆角",
            "IndicatorInset.Left" => "指示块左侧收口",
            "IndicatorInset.Right" => "指示块右侧收口",
            "ContentMargin.X" => "内容区水平外边距",
            "ContentMargin.Y" => "内容区垂直外边距",
            "Margin.X" => "水平外边距",
            "Margin.Y" => "垂直外边距",
            "FontSize" => "字号",
            "LineHeight" => "行高",
            "FontWeight" => "字重",
            "ActiveFontWeight" => "选中态字重",
            "IconSize" => "图标尺寸",
            "SubmenuArrowSize" => "二级箭头尺寸",
            "Gap" => "内容间距",
            "Width" => "宽度",
            "Height" => "高度",
            _ => propertyName
        };
    }

    private static IEnumerable<GalvaRia.UI.FxComponentMetricTokenDefinition> GetVisibleMetricTokens(string componentKey)
    {
        foreach (var token in GalvaRia.UI.FxComponentThemeTokens.GetMetricTokens(componentKey))
        {
            // On tab controls, only the four whole names Padding.X/Y and Margin.X/Y are dropped,
            // ignoring case. ItemPadding.X and ContentMargin.Y differ as whole names, so they
            // still pass.
            if (IsTabControlComponent(componentKey)
                && (string.Equals(token.PropertyName, "Padding.X", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(token.PropertyName, "Padding.Y", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(token.PropertyName, "Margin.X", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(token.PropertyName, "Margin.Y", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The generator is lazy, so the token source is read again on each enumeration unless
            // the caller materializes it.
            yield return token;
        }
    }

    private IReadOnlyList<BasicComponentVariantOption> CreateInputVariantOptions()
    {
        // Some options pass two extra strings, the control name and a variant label. The
        // multi-line text box and the numeric stepper share the "avalonia.input.textBox" key. The
        // NumericUpDown factory reads the selected decimal-place and thousand-separator fields
        // when it runs, so every rebuild picks up their current values.
        return
        [
            CreateFxVariantOption(
                "FxTextBox / 单行输入",
                "avalonia.input.singleLineTextBox",
                disabled => ApplyPreviewState(new FxTextBox
                {
                    Variant = FxTextBoxVariant.SingleLine,
                    Width = 310,
                    Text = "ec9999",
                    PlaceholderText = "请输入"
                }, "avalonia.input.singleLineTextBox", disabled),
                "FxTextBox",
                "单行输入"),
            CreateFxVariantOption(
                "FxTextBox / 多行输入",
                "avalonia.input.textBox",
                disabled => ApplyPreviewState(new FxTextBox
                {
                    Width = 280,
                    Height = 72,
                    Text = "多行输入\n支持主题联动",
                    AcceptsReturn = true,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }, "avalonia.input.textBox", disabled)),
            CreateFxVariantOption(
                "FxTextBox / 搜索框",
                "avalonia.input.searchTextBox",
                disabled => ApplyPreviewState(new FxTextBox
                {
                    Variant = FxTextBoxVariant.Search,
                    PlaceholderText = "请输入代码/名称/简拼"
                }, "avalonia.input.searchTextBox", disabled),
                "FxTextBox",
                "搜索框"),
            CreateFxVariantOption(
                "FxNumericStepper / 输入框步进",
                "avalonia.input.textBox",
                disabled => ApplyPreviewState(new FxNumericStepper
                {
                    Variant = FxNumericStepperVariant.InputOverlay,
                    Width = 180,
                    Minimum = 0,
                    Maximum = 10,
                    Step = 1,
                    DecimalPlaces = 0,
                    Value = 6
                }, "avalonia.input.textBox", disabled),
                "FxNumericStepper",
                "输入框步进"),
            CreateFxVariantOption(
                "FxMaskedTextBox",
                "avalonia.input.maskedTextBox",
                disabled => ApplyPreviewState(new FxMaskedTextBox
                {
                    Width = 280,
                    Mask = "0000-00-00",
                    Text = "2026-04-28"
                }, "avalonia.input.maskedTextBox", disabled)),
            CreateFxVariantOption(
                "FxNumericUpDown",
                "avalonia.input.numericUpDown",
                disabled => ApplyPreviewState(new FxNumericUpDown
                {
                    Width = 280,
                    Value = 1268.5m,
                    Increment = 0.5m,
                    DecimalPlaces = _selectedNumericDecimalPlaces,
                    UseThousandSeparator = _selectedNumericUseThousandSeparator
                }, "avalonia.input.numericUpDown", disabled))
        ];
    }
}
