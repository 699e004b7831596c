/*
 * Builds the font-family editing rows and the global font-scale editor of the component library
 * panel, along with the theme colors and density-dependent grid layouts used elsewhere in the
 * panel. Each font row pairs a combo of preset font stacks with a free-text editor. Apply and
 * Reset capture a workbench snapshot, write or remove overrides for every resource key of the
 * row's target, commit a history entry, then refresh the editor tab and schedule a preview
 * refresh. The selection shown is derived from the saved overrides by
 * ResolveComponentFontFamilySelection, both when the row is built and in a registered refresher,
 * so the row follows later settings changes. Settings are read as a copy, changed, then saved and
 * applied as a whole.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.Appearance;
using GalvaRia.Interface;
using GalvaRia.UI;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    private Control CreateComponentFontFamilyRow(ComponentFontFamilyTarget target)
    {
        // Each row gets its own options array. The same instance feeds ItemsSource and the
        // resolver, which returns one of the elements it was given, so SelectedItem always refers
        // to an item actually in the list.
        var options = CreateComponentFontFamilyOptions();
        var currentSelection = ResolveComponentFontFamilySelection(target.ResourceKeys, options, out var customFontFamily);

        var combo = new FxComboBox
        {
            ItemsSource = options,
            DisplayMemberPath = nameof(ComponentFontFamilyOption.DisplayName),
            SelectedItem = currentSelection,
            Height = 30,
            Padding = new Thickness(8, 0),
            Background = new SolidColorBrush(SurfaceBackgroundColor),
            Foreground = new SolidColorBrush(PrimaryTextColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1)
        };

        // The editor is prefilled with the resolved value even when a preset matched, but it is
        // only enabled while the custom option is selected.
        var customEditor = new FxTextBox
        {
            Height = 28,
            Padding = new Thickness(8, 0),
            Background = new SolidColorBrush(SurfaceBackgroundColor),
            Foreground = new SolidColorBrush(PrimaryTextColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1),
            Text = customFontFamily,
            PlaceholderText = "自定义 FontFamily",
            IsEnabled = currentSelection.IsCustom
        };

        combo.SelectionChanged += (_, _) =>
        {
            // Only enablement changes here. Typed text is kept, so switching away from the custom
            // option and back restores it.
            customEditor.IsEnabled = combo.SelectedItem is ComponentLibraryPanel.ComponentFontFamilyOption option && option.IsCustom;
        };
        var applyButton = CreateActionButton("应用");
        applyButton.Variant = GalvaRiaButtonVariant.Primary;
        applyButton.Click += (_, _) =>
        {
            // While _isRefreshingEditor is set, the click does nothing. A null selection is also
            // ignored.
            if (_isRefreshingEditor || combo.SelectedItem is not ComponentLibraryPanel.ComponentFontFamilyOption selectedOption)
            {
                return;
            }

            // The snapshot is taken before any settings change, so the history entry committed
            // below records the state before the edit.
            var snapshotBefore = CaptureWorkbenchSnapshot();
            if (selectedOption.IsDefault)
            {
                // The default option removes the overrides instead of saving an empty string, so
                // the tokens fall back to their component defaults.
                ResetFontFamilyTokenOverrides(target.ResourceKeys);
            }
            else
            {
                var nextValue = selectedOption.IsCustom
                    ? customEditor.Text ?? string.Empty
                    : selectedOption.FontFamily;
                // An empty or blank custom entry returns before saving. No history is committed,
                // and the captured snapshot is simply dropped.
                if (string.IsNullOrWhiteSpace(nextValue))
                {
                    return;
                }

                SaveFontFamilyTokenOverrides(target.ResourceKeys, nextValue);
            }

            CommitWorkbenchHistory($"设置组件字体 {target.DisplayName}", snapshotBefore);
            RefreshCurrentEditorTab();
            SchedulePreviewRefresh();
        };

        // Reset always removes the overrides for all of the target's keys, whatever the combo
        // currently shows.
        var resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) =>
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            var snapshotBefore = CaptureWorkbenchSnapshot();
            ResetFontFamilyTokenOverrides(target.ResourceKeys);
            CommitWorkbenchHistory($"重置组件字体 {target.DisplayName}", snapshotBefore);
            RefreshCurrentEditorTab();
            SchedulePreviewRefresh();
        };

        // The columns hold, in order, the title (2*), the inputs (220), the buttons (120) and the
        // live preview (the remaining space).
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,220,120,*"),
            Margin = new Thickness(0, 6),
            ColumnSpacing = 16,
            MinHeight = 84
        };

        var title = new FxStackPanel
        {
            Spacing = 4
        };

        var titleBlock = new FxTextBlock
        {
            Text = target.DisplayName,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleBlock.SetForegroundKey("Brush.TextPrimary");
        titleBlock.SetFontSizeKey(FontKeys.Normal);
        title.Children.Add(titleBlock);

        var descriptionBlock = new FxTextBlock
        {
            Text = target.Description,
            TextWrapping = TextWrapping.Wrap
        };
        descriptionBlock.SetForegroundKey("Brush.TextTertiary");
        descriptionBlock.SetFontSizeKey(FontKeys.Smaller);
        title.Children.Add(descriptionBlock);
        // The tooltip lists every resource key the row writes, one per line.
        ToolTip.SetTip(title, string.Join(Environment.NewLine, target.ResourceKeys));

        grid.Children.Add(title);

        var inputHost = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 6
        };
        inputHost.Children.Add(combo);
        // The custom editor sits in the second row, under the combo.
        Grid.SetRow(customEditor, 1);
        inputHost.Children.Add(customEditor);
        Grid.SetColumn(inputHost, 1);
        grid.Children.Add(inputHost);

        var buttons = CreateTokenActionGroup(applyButton, resetButton);
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(buttons);

        var preview = new FxTextBlock
        {
            Text = target.PreviewText,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // FontFamily is bound through a dynamic resource on PreviewResourceKey, so the preview can
        // follow resource changes applied by SaveAndApply without the row being rebuilt.
        preview.Bind(TextBlock.FontFamilyProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(target.PreviewResourceKey));
        preview.SetForegroundKey("Brush.TextPrimary");
        preview.SetFontSizeKey(FontKeys.Normal);
        Grid.SetColumn(preview, 3);
        grid.Children.Add(preview);

        // The refresher re-reads the saved overrides. Setting SelectedItem raises
        // SelectionChanged, and IsEnabled is also set explicitly, so the editor state is correct
        // either way.
        RegisterEditorTabRefresher(() =>
        {
            var refreshedSelection = ResolveComponentFontFamilySelection(target.ResourceKeys, options, out var refreshedCustomFontFamily);
            combo.SelectedItem = refreshedSelection;
            customEditor.Text = refreshedCustomFontFamily;
            customEditor.IsEnabled = refreshedSelection.IsCustom;
        });

        return grid;
    }

    private static ComponentFontFamilyTarget[] CreateComponentFontFamilyTargets()
    {
        // Only tokens whose fallback key is FontKeys.Family are collected; tokens that fall back
        // to any other key are left out. Keys are deduplicated and sorted case-insensitively.
        var genericFontFamilyKeys = FxComponentThemeTokens.FontFamilyTokens
            .Where(token => string.Equals(token.FallbackFontFamilyKey, FontKeys.Family, StringComparison.Ordinal))
            .Select(token => token.ResourceKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // There are three targets. Only the generic one spans many keys; the two numeric targets
        // each write a single key, which is also their preview key.
        return new[]
        {
            new ComponentFontFamilyTarget(
                DisplayName: "通用控件字体",
                Description: "影响按钮、输入框、下拉框、列表、菜单、弹层等使用组件默认字体的控件，不覆盖数字专项字体。",
                PreviewText: "按钮 Button / 输入 Input / 列表 List",
                PreviewResourceKey: FxComponentThemeTokens.FontFamilyKey("avalonia.text", "FontFamily"),
                ResourceKeys: genericFontFamilyKeys),
            new ComponentFontFamilyTarget(
                DisplayName: "数字展示字体",
                Description: "影响行情价格、数量、成交额等纯数字展示，默认使用同花顺金融体。",
                PreviewText: "123456.78",
                PreviewResourceKey: FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily"),
                ResourceKeys: new[]
                {
                    FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")
                }),
            new ComponentFontFamilyTarget(
                DisplayName: "数值输入字体",
                Description: "影响 NumericUpDown 等数值输入控件，默认使用同花顺金融体。",
                PreviewText: "12345",
                PreviewResourceKey: FxComponentThemeTokens.FontFamilyKey("avalonia.input.numericUpDown", "FontFamily"),
                ResourceKeys: new[]
                {
                    FxComponentThemeTokens.FontFamilyKey("avalonia.input.numericUpDown", "FontFamily")
                })
        };
    }

    /// <summary>
    /// The same font string is written to every non-blank key. Overrides for other keys stay as
    /// they are, and the settings are saved and applied once per call.
    /// </summary>
    private void SaveFontFamilyTokenOverrides(IEnumerable<string> resourceKeys, string fontFamily)
    {
        var settings = _appearanceSettingsManager.GetSettingsCopy();
        foreach (var resourceKey in resourceKeys.Where(key => !string.IsNullOrWhiteSpace(key)))
        {
            settings.FontFamilyTokenOverrides[resourceKey] = fontFamily;
        }

        _appearanceSettingsManager.SaveAndApply(settings);
    }

    /// <summary>
    /// Blank keys are skipped, matching the save path. Removing the entries lets those tokens use
    /// their defaults again.
    /// </summary>
    private void ResetFontFamilyTokenOverrides(IEnumerable<string> resourceKeys)
    {
        var settings = _appearanceSettingsManager.GetSettingsCopy();
        foreach (var resourceKey in resourceKeys.Where(key => !string.IsNullOrWhiteSpace(key)))
        {
            settings.FontFamilyTokenOverrides.Remove(resourceKey);
        }

        _appearanceSettingsManager.SaveAndApply(settings);
    }

    /// <summary>
    /// The first option (default) and the last option (custom) carry empty strings and are
    /// identified by their flags. Saved values are matched against the preset strings by exact
    /// ordinal comparison, so changing a preset string here makes older saved values show up as
    /// custom.
    /// </summary>
    private static ComponentFontFamilyOption[] CreateComponentFontFamilyOptions()
    {
        return new[]
        {
            new ComponentFontFamilyOption("默认 / 继承组件 token", string.Empty, IsDefault: true),
            new ComponentFontFamilyOption(
                "全局默认字体",
                "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif",
                IsDefault: false),
            new ComponentFontFamilyOption(
                "同花顺金融体",
                "avares://GalvaRia.UI/Assets/Fonts/JALSAVANJinRongTi#JALSAVAN JinRongTi, Microsoft YaHei UI, PingFang SC, Segoe UI, Arial, sans-serif",
                IsDefault: false),
            new ComponentFontFamilyOption(
                "微软雅黑",
                "Microsoft YaHei UI, Microsoft YaHei, SimSun",
                IsDefault: false),
            new ComponentFontFamilyOption(
                "Segoe UI",
                "Segoe UI, Microsoft YaHei UI, SimSun",
                IsDefault: false),
            new ComponentFontFamilyOption(
                "苹方",
                "PingFang SC, Hiragino Sans GB, Microsoft YaHei UI",
                IsDefault: false),
            new ComponentFontFamilyOption(
                "思源黑体",
                "Noto Sans SC, Microsoft YaHei UI, SimSun",
                IsDefault: false),
            new ComponentFontFamilyOption("自定义", string.Empty, IsDefault: false, IsCustom: true)
        };
    }

    /// <summary>
    /// Returns which option reflects the target's current overrides, and outputs the text for the
    /// custom editor.
    /// </summary>
    private ComponentFontFamilyOption ResolveComponentFontFamilySelection(
        IReadOnlyList<string> resourceKeys,
        IReadOnlyList<ComponentFontFamilyOption> options,
        out string customFontFamily)
    {
        var config = _appearanceSettingsManager.GetSettingsCopy();
        // Keys with no override, or with a blank one, are ignored, and identical values collapse.
        // For example, with keys A, B and C where A="X", B="X" and C has no override, the result
        // is ["X"].
        var currentValues = resourceKeys
            .Select(resourceKey => config.FontFamilyTokenOverrides.TryGetValue(resourceKey, out var value) ? value : string.Empty)
            .Where(fontFamily => !string.IsNullOrWhiteSpace(fontFamily))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // With no overrides at all, the default option is returned and the custom text is empty.
        // First would throw if the option list had no default option.
        if (currentValues.Length == 0)
        {
            customFontFamily = string.Empty;
            return options.First(option => option.IsDefault);
        }

        // When the keys disagree (for example A="X" and B="Y"), no single value can be shown, so
        // the custom option is returned with empty text.
        if (currentValues.Length > 1)
        {
            customFontFamily = string.Empty;
            return options.First(option => option.IsCustom);
        }

        var value = currentValues[0];
        // The default and custom options are skipped because their empty FontFamily values are not
        // real presets.
        foreach (var option in options)
        {
            if (option.IsDefault || option.IsCustom)
            {
                continue;
            }

            if (string.Equals(option.FontFamily, value, StringComparison.Ordinal))
            {
                customFontFamily = value;
                return option;
            }
        }

        // A single value that matches no preset is shown as custom, with that value placed in the
        // text editor.
        customFontFamily = value;
        return options.First(option => option.IsCustom);
    }

    /// <summary>
    /// Unlike the font rows, applying a scale takes no snapshot and commits no history.
    /// </summary>
    private Control BuildFontScaleEditor()
    {
        var input = new FxTextBox
        {
            Width = 96,
            Height = 28,
            Padding = new Thickness(8, 0),
            Background = new SolidColorBrush(SurfaceBackgroundColor),
            Foreground = new SolidColorBrush(PrimaryTextColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1),
            Text = FormatDouble(ThemeManager.Current.FontScale)
        };

        var applyButton = CreateActionButton("应用");
        applyButton.Click += (_, _) =>
        {
            // Unparsable input, zero or negative values are ignored without any feedback.
            if (!TryParseDouble(input.Text, out var value) || value <= 0)
            {
                return;
            }

            _appearanceSettingsManager.SaveAndApplyFontScale(value);
            RefreshCurrentEditorTab();
            SchedulePreviewRefresh();
        };

        return CreateMetricTokenRow("font.scale", "全局字体缩放", input, applyButton);
    }

    /// <summary>
    /// These colors are looked up in the theme brush table on each access. The cast assumes each of
    /// these entries is a solid color brush.
    /// </summary>
    private static Color SurfaceBackgroundColor => ((ISolidColorBrush)GalvaRia.UI.Themes.Brushes["Brush.SurfacePrimary"]!).Color;

    private static Color CardBackgroundColor => ((ISolidColorBrush)GalvaRia.UI.Themes.Brushes["Brush.SurfaceSecondary"]!).Color;

    private static Color DividerColor => ((ISolidColorBrush)GalvaRia.UI.Themes.Brushes["Brush.Border04"]!).Color;

    private static Color PrimaryTextColor => ((ISolidColorBrush)GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"]!).Color;

    private static Color SecondaryTextColor => ((ISolidColorBrush)GalvaRia.UI.Themes.Brushes["Brush.TextSecondary"]!).Color;

    private static Color MutedTextColor => ((ISolidColorBrush)GalvaRia.UI.Themes.Brushes["Brush.TextTertiary"]!).Color;

    private bool IsCompactDensity => _density == WorkbenchDensity.Compact;

    private bool IsComfortableDensity => _density == WorkbenchDensity.Comfortable;

    /// <summary>
    /// The default arm covers every density other than Compact and Comfortable.
    /// </summary>
    private string WorkspaceColumnDefinitions => _density switch
    {
        WorkbenchDensity.Compact => "184,*,328",
        WorkbenchDensity.Comfortable => "216,*,372",
        _ => "204,*,364"
    };

    /// <summary>
    /// There are six columns. The fourth width matches TokenReferenceSelectorWidth for each
    /// density: 124, 136 or 132.
    /// </summary>
    private string TokenTableColumnDefinitions => _density switch
    {
        WorkbenchDensity.Compact => "30,1.05*,.9*,124,112,72",
        WorkbenchDensity.Comfortable => "36,1.05*,.95*,136,112,82",
        _ => "34,1.05*,.95*,132,112,78"
    };

    private string MetricTableColumnDefinitions => _density switch
    {
        WorkbenchDensity.Compact => "1.7*,.9*,96,104",
        WorkbenchDensity.Comfortable => "1.7*,.95*,96,116",
        _ => "1.7*,.95*,96,112"
    };

    /// <summary>
    /// Five columns: this is the token table without its reference-selector column.
    /// </summary>
    private string NoReferenceTokenTableColumnDefinitions => _density switch
    {
        WorkbenchDensity.Compact => "30,1.3*,.95*,112,72",
        WorkbenchDensity.Comfortable => "36,1.3*,1*,112,82",
        _ => "34,1.3*,1*,112,78"
    };

    /// <summary>
    /// Must stay equal to the fourth column of TokenTableColumnDefinitions for the same density.
    /// </summary>
    private double TokenReferenceSelectorWidth => _density switch
    {
        WorkbenchDensity.Compact => 124,
        WorkbenchDensity.Comfortable => 136,
        _ => 132
    };
}
