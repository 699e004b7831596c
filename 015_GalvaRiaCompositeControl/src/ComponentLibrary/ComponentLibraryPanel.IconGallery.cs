/*
 * Builds the preview content for three sample sections of the component library panel: a form with
 * several field types, a search form, and an interactive icon gallery. BuildIconsPreview creates
 * the gallery's search box, size selector, category tabs and wrap panel. Every one of those
 * controls writes shared state (_activeSizePattern, _activeIconCategory or the search text) and
 * then calls RebuildIconPreview. That method clears the wrap panel and refills it with either
 * filtered catalog icons or custom widget previews. Until BuildIconsPreview has assigned
 * _iconPanel, a rebuild does nothing.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Sample form inside a GalvaRiaFormSection that shows the field options side by side: required
    /// fields, help text, error text, and text box, combo box, switch and choice content.
    /// </summary>
    private Control BuildFieldPreview()
    {
        StackPanel panel = new FxStackPanel
        {
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm)
        };

        panel.Children.Add(new GalvaRiaFormField
        {
            Label = "账户",
            IsRequired = true,
            HelpText = "选择账户后将使用默认下单路径",
            FieldContent = new FxTextBox
            {
                Width = 280,
                Text = "SIM-001"
            }
        });
        panel.Children.Add(new GalvaRiaFormField
        {
            Label = "合约",
            IsRequired = true,
            FieldContent = new FxComboBox
            {
                Width = 280,
                ItemsSource = new[] { "IF2506", "IH2506", "IC2506" },
                SelectedIndex = 0
            }
        });
        panel.Children.Add(new GalvaRiaFormField
        {
            Label = "成交回报",
            HelpText = "打开后将在下方显示成交回报",
            FieldContent = new FxSwitch
            {
                IsChecked = true,
                HorizontalAlignment = HorizontalAlignment.Left
            }
        });
        // Several choice controls share one form field here, so they are placed in a horizontal
        // panel that becomes that field's single FieldContent.
        StackPanel radioPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm)
        };
        radioPanel.Children.Add(new FxCheckBox
        {
            Content = "记住选择",
            IsChecked = true
        });
        // Both radio buttons use GroupName "form-price", so selecting one clears the other. The
        // check box is outside that group and toggles on its own.
        radioPanel.Children.Add(new FxRadioButton
        {
            Content = "限价",
            GroupName = "form-price",
            IsChecked = true
        });
        radioPanel.Children.Add(new FxRadioButton
        {
            Content = "涨跌停价",
            GroupName = "form-price"
        });
        // This is the only field that sets ErrorText, so the preview includes one field in the
        // error presentation.
        panel.Children.Add(new GalvaRiaFormField
        {
            Label = "价格选择",
            ErrorText = "当前模拟环境不支持涨跌停价单",
            FieldContent = radioPanel
        });
        FxButton actionButton = new()
        {
            Content = "确认",
            Variant = GalvaRiaButtonVariant.Primary,
            TrailingIconKey = FigmaIconKeys.CommonArrowRight24,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        panel.Children.Add(actionButton);

        GalvaRiaFormSection section = new()
        {
            Child = panel
        };
        return section;
    }

    /// <summary>
    /// Smaller form with a free-text keyword field and a filter combo box. Building the section
    /// first and assigning Child at the end has the same result as the order used in
    /// BuildFieldPreview.
    /// </summary>
    private Control BuildSearchPreview()
    {
        GalvaRiaFormSection section = new();
        StackPanel panel = new FxStackPanel
        {
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm)
        };

        panel.Children.Add(new GalvaRiaFormField
        {
            Label = "关键字",
            FieldContent = new FxTextBox
            {
                Width = 280,
                PlaceholderText = "搜索合约或代码"
            }
        });
        panel.Children.Add(new GalvaRiaFormField
        {
            Label = "筛选",
            FieldContent = new FxComboBox
            {
                Width = 280,
                ItemsSource = new[] { "全部", "自选", "最近使用" },
                SelectedIndex = 0
            }
        });
        section.Child = panel;
        return section;
    }

    private Control BuildIconsPreview()
    {
        // The search text is read again on every rebuild, so typing re-filters both the icon view
        // and the custom widget view.
        _iconSearchBox = new FxTextBox
        {
            Width = 240,
            PlaceholderText = "搜索图标资源 Key",
            Variant = FxTextBoxVariant.Search
        };
        _iconSearchBox.TextChanged += (_, _) =>
            RebuildIconPreview();

        _iconPanel = new FxWrapPanel
        {
            Orientation = Orientation.Horizontal
        };
        // Size choices come from GalvaRiaIcon.SizePatternDictionary. Adaptive, NaN sizes and
        // patterns whose names start with "Temp" are dropped, because none has a fixed pixel size
        // to preview. The rest are sorted by pixel value, smallest first.
        IconPreviewSizeOption[] sizeOptions = GalvaRiaIcon.SizePatternDictionary
            .Where(static kv => kv.Key != IconSizePattern.Adaptive &&
                                !double.IsNaN(kv.Value) && !kv.Key.ToString().StartsWith("Temp", StringComparison.Ordinal))
            .OrderBy(static kv => kv.Value)
            .Select(static kv =>
                new IconPreviewSizeOption(kv.Key, kv.Value))
            .ToArray();
        // Keeps the previous _activeSizePattern selected when that pattern is still offered.
        // Otherwise it falls back to the first, smallest option.
        _iconSizeSelector = new FxComboBox
        {
            Width = 160,
            ItemsSource = sizeOptions,
            SelectedItem = sizeOptions.FirstOrDefault(o => o.Pattern == _activeSizePattern) ?? sizeOptions.First()
        };
        _iconSizeSelector.SelectionChanged += (_, _) =>
        {
            // Only a real option updates the pattern. GetIconCellSize and CreatePreviewIcon both
            // read _activeSizePattern, so it must be set before the rebuild.
            if (_iconSizeSelector.SelectedItem is IconPreviewSizeOption selected)
            {
                _activeSizePattern = selected.Pattern;
                RebuildIconPreview();
            }
        };

        // 搜索/尺寸：用 Grid 自动分配列宽。
        FxGrid headerRow = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            ColumnSpacing = 10
        };
        // The search box gets no column setting, so it sits in column 0 beside the size group.
        headerRow.Children.Add(_iconSearchBox);
        // 把"尺寸"FxTextBlock 与 _iconSizeSelector 包进一个水平 StackPanel 里，作为整体放在 column 1。
        StackPanel sizeRow = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = {
                new FxTextBlock
                {
                    Text = "尺寸",
                    Foreground = Themes.Brushes["Brush.TextSecondary"],
                    VerticalAlignment = VerticalAlignment.Center
                },
                _iconSizeSelector
            }
        };
        Grid.SetColumn(sizeRow, 1);
        headerRow.Children.Add(sizeRow);

        StackPanel categoryRow = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // One tab button per entry in IconCategories. The foreach variable is fresh on each pass,
        // so each Click handler keeps its own category.
        foreach (IconCategory category in IconCategories)
        {
            FxButton btn = CreateActionButton(GetCategoryDisplayName(category));
            // 用最小宽度确保"通用填充""自定义组件"这类 4 个字的 tab 能整体渲染
            btn.MinWidth = 64;
            btn.Click += (_, _) =>
            {
                _activeIconCategory = category;
                RebuildIconPreview();
            };
            // Buttons are stored by category for UpdateIconCategoryButtons. A category listed
            // twice would keep only its last button.
            _iconCategoryButtons[category] = btn;
            categoryRow.Children.Add(btn);
        }

        Border sizedChromedIcons = CreateChrome(_iconPanel, 12);

        StackPanel panel = new FxStackPanel
        {
            Spacing = 10,
            Children =
            {
                headerRow,
                categoryRow,
                sizedChromedIcons
            }
        };

        // The initial rebuild runs after the panel and all tab buttons exist, so the first view
        // already has its content and the active tab highlighted.
        RebuildIconPreview();
        return panel;
    }

    /// <summary>
    /// Rebuilds the gallery from current state. The null guard lets the search, size and tab
    /// handlers call this safely before BuildIconsPreview has created the panel.
    /// </summary>
    private void RebuildIconPreview()
    {
        if (_iconPanel is null)
        {
            return;
        }

        _iconPanel.Children.Clear();
        // Tab colors are refreshed before branching, so the custom widget path highlights its tab
        // too.
        UpdateIconCategoryButtons();

        if (_activeIconCategory == IconCategory.CustomWidget)
        {
            RebuildCustomWidgetPreview();
            return;
        }

        // A blank or whitespace-only search means no text filter. Otherwise an icon matches when
        // the trimmed text appears, ignoring case, in either FigmaName or ResourceKey. The icon
        // must also classify into the active category, and results are sorted by FigmaName
        // ignoring case.
        string filter = _iconSearchBox?.Text?.Trim() ?? string.Empty;
        FigmaIconDefinition[] icons = FigmaIconCatalog.All
            .Where(icon => string.IsNullOrWhiteSpace(filter)
                || icon.FigmaName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || icon.ResourceKey.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .Where(icon => ClassifyIcon(icon.FigmaName) == _activeIconCategory)
            .OrderBy(static icon => icon.FigmaName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (icons.Length == 0)
        {
            _iconPanel.Children.Add(new FxTextBlock
            {
                Text = "当前分类下没有匹配图标",
                Foreground = Themes.Brushes["Brush.TextTertiary"]
            });
            return;
        }

        // Worked sizes: a 32 px pattern gives cell 56, border 48 and radius round(8) = 8. A 16 px
        // pattern gives cell max(40, 40) = 40, border 32 and radius round(5.71) = 6.
        double cellSize = GetIconCellSize();
        double cellBorderSize = Math.Max(28, cellSize - 8);
        double cornerRadius = GetIconCornerRadius(cellSize);
        IBrush previewCellBackground = Themes.Brushes["Brush.SurfaceSecondary"];
        IBrush previewCellBorder = Themes.Brushes["Brush.Border04"];
        // Fixed item width and height give a uniform grid. The panel width is IconPreviewColumns
        // cells, so it wraps after that many icons.
        _iconPanel.ItemWidth = cellSize;
        _iconPanel.ItemHeight = cellSize;
        _iconPanel.Width = cellSize * IconPreviewColumns;
        _iconPanel.HorizontalAlignment = HorizontalAlignment.Left;
        foreach (FigmaIconDefinition icon in icons)
        {
            // The border is cellSize - 8 and has a 4 px margin on each side, so border plus
            // margins fill exactly one cellSize slot.
            FxBorder iconChrome = new()
            {
                Background = previewCellBackground,
                BorderBrush = previewCellBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(cornerRadius),
                Width = cellBorderSize,
                Height = cellBorderSize,
                // 每个 cell 边留 4px 外边距，避免 WrapPanel 行距 0 时相邻边框互相挤到一起
                Margin = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new FxGrid
                {
                    Children =
                    {
                        CreatePreviewIcon(icon.ResourceKey)
                    }
                }
            };
            // The resource key, not the Figma name, is passed to EnableKeyCopy for each cell.
            EnableKeyCopy(iconChrome, icon.ResourceKey);
            _iconPanel.Children.Add(iconChrome);
        }
    }

    /// <summary>
    /// 自定义组件迷你预览网格：复用 ToolboxWidgetPreviewFactory，
    /// 保证"组件库面板上看到的小样貌"与"工具箱 chip 的预览"为同一实现源。
    /// </summary>
    private void RebuildCustomWidgetPreview()
    {
        // Applies the same search text to the widget catalog, matched against both tuple elements
        // and ignoring case. Widgets are not sorted, so they keep catalog order.
        string filter = _iconSearchBox?.Text?.Trim() ?? string.Empty;
        (string NameKey, string DisplayName)[] widgets = ToolboxWidgetPreviewFactory.Catalog
            .Where(it => string.IsNullOrWhiteSpace(filter)
                || it.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || it.Key.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Widget cells use fixed 144 x 108 slots. A width of 576 fits four per row. A 124 px
        // chrome plus 8 px side margins uses 140 of the 144.
        _iconPanel.ItemWidth = 144;
        _iconPanel.ItemHeight = 108;
        _iconPanel.Width = 576;
        _iconPanel.HorizontalAlignment = HorizontalAlignment.Left;

        IBrush widgetCellBackground = GalvaRia.UI.Themes.Brushes["Brush.SurfaceSecondary"];
        IBrush widgetCellBorder = GalvaRia.UI.Themes.Brushes["Brush.Border04"];

        // Width and layout are set before this check, so the empty message is placed in the widget
        // layout rather than the icon layout.
        if (widgets.Length == 0)
        {
            _iconPanel.Children.Add(new FxTextBlock
            {
                Text = "当前分类下没有匹配组件",
                Foreground = GalvaRia.UI.Themes.Brushes["Brush.TextTertiary"]
            });
            return;
        }

        foreach ((string nameKey, string displayName) in widgets)
        {
            FxBorder chrome = new()
            {
                Background = widgetCellBackground,
                BorderBrush = widgetCellBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Width = 124,
                Height = 70,
                ClipToBounds = true,
                Padding = new Thickness(8, 6, 8, 6),
                Child = ToolboxWidgetPreviewFactory.Build(nameKey, isDisabled: false)
            };

            FxTextBlock label = new()
            {
                Text = displayName,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // Font size and color are set through theme keys rather than fixed values.
            TextBlockExtension.SetFontSizeKey(label, FontKeys.Small);
            TextBlockExtension.SetForegroundKey(label, "Brush.TextSecondary");

            StackPanel cell = new FxStackPanel
            {
                Spacing = 0,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(8, 4, 8, 4),
                Children =
                {
                    chrome,
                    label
                }
            };
            // Copy is enabled on the preview frame only, so the caption under it is not part of
            // the copy target.
            EnableKeyCopy(chrome, nameKey);
            _iconPanel.Children.Add(cell);
        }
    }

    /// <summary>
    /// Uses the active pattern's pixel size, or 24 if the pattern is missing. It adds 24 px of
    /// padding and never returns less than 40, for example 12 → 40 and 48 → 72.
    /// </summary>
    private double GetIconCellSize()
    {
        double iconSize = GalvaRiaIcon.SizePatternDictionary.TryGetValue(_activeSizePattern, out double patternSize) ? patternSize : 24;
        return Math.Max(40, iconSize + 24);
    }

    /// <summary>圆角随格子尺寸缩放，限制在 6~10 之间。</summary>
    private static double GetIconCornerRadius(double cellSize) =>
        Math.Clamp(Math.Round(cellSize / 7), 6, 10);

    /// <summary>
    /// Each preview icon uses the selected size pattern and is centered in its grid.
    /// </summary>
    private GalvaRiaIcon CreatePreviewIcon(string resourceKey) =>
        new(resourceKey)
        {
            SizePattern = _activeSizePattern,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// The tab matching _activeIconCategory gets the primary brush for background and border, with
    /// white text. All other tabs get the secondary surface, text and border brushes.
    /// </summary>
    private void UpdateIconCategoryButtons()
    {
        IBrush active = GetThemeBrush("PrimaryBrush");
        IBrush inactiveBackground = Themes.Brushes["Brush.SurfacePrimary"];
        IBrush inactiveForeground = Themes.Brushes["Brush.TextSecondary"];
        IBrush inactiveBorder = Themes.Brushes["Brush.Border04"];

        foreach (KeyValuePair<IconCategory, FxButton> item in _iconCategoryButtons)
        {
            (IconCategory category, FxButton button) = item;
            bool isActive = category == _activeIconCategory;
            button.Background = isActive ? active : inactiveBackground;
            button.Foreground = isActive ? Brushes.White : inactiveForeground;
            button.BorderBrush = isActive ? active : inactiveBorder;
        }
    }

    /// <summary>
    /// First match wins, so the order of checks decides ties. The "special_" prefix beats
    /// everything, the fill suffix beats every keyword list, and a name matching both navigation
    /// and status keywords becomes Navigation. A null name is treated as empty and falls through to
    /// Other.
    /// </summary>
    private static IconCategory ClassifyIcon(string figmaName)
    {
        // 按图标命名规则做固定归类
        string name = figmaName ?? string.Empty;
        if (name.StartsWith("special_", StringComparison.OrdinalIgnoreCase))
        {
            return IconCategory.Special;
        }

        // Two spellings of the fill suffix are accepted: one without and one with a space before
        // "_24".
        if (name.Contains("-fill_24", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("-fill _24", StringComparison.OrdinalIgnoreCase))
        {
            return IconCategory.CommonFill;
        }

        if (ContainsAny(name, NavigationKeywords))
        {
            return IconCategory.Navigation;
        }

        if (ContainsAny(name, StatusKeywords))
        {
            return IconCategory.Status;
        }

        if (ContainsAny(name, ActionKeywords))
        {
            return IconCategory.Action;
        }

        if (ContainsAny(name, FinanceKeywords))
        {
            return IconCategory.Finance;
        }

        if (ContainsAny(name, DataKeywords))
        {
            return IconCategory.Data;
        }

        return IconCategory.Other;
    }

    /// <summary>
    /// Any category without its own case, including Other, shows the default label.
    /// </summary>
    private static string GetCategoryDisplayName(IconCategory category) => category switch
    {
        IconCategory.CommonFill => "通用填充",
        IconCategory.CustomWidget => "自定义组件",
        IconCategory.Navigation => "导航",
        IconCategory.Status => "状态",
        IconCategory.Action => "操作",
        IconCategory.Finance => "金融",
        IconCategory.Data => "数据",
        IconCategory.Special => "特殊",
        _ => "其他"
    };

    /// <summary>
    /// Case-insensitive substring test that stops at the first matching keyword. An empty keyword
    /// list always returns false.
    /// </summary>
    private static bool ContainsAny(string source, IReadOnlyList<string> values)
    {
        foreach (string value in values)
        {
            if (source.Contains(value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
