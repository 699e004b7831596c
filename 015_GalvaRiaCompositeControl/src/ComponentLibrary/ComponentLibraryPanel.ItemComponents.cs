/*
 * Builds the preview controls and editors for the item-collection entries of the component
 * library. It has two fixed showcase panels: one for auto-complete, tree and refresh controls, and
 * one for combo, list, tab, items, data-grid and carousel controls. It also builds the variant
 * list for the items group, in which every FxItemConfig variant keeps a live config in
 * _liveItemConfigs under its display name. CreateItemConfigVariantOption seeds that entry before
 * anything reads it. BuildItemConfigCustomPanel then replaces the entry with edited copies, and
 * the combo-box preview reads it again each time it is rebuilt. In the metric dropdowns, a leading
 * choice with an empty resource key means "no override".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Model;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel
{
    /// <summary>
    /// Returns five button-specific entries first: two shared padding keys fixed at 0 and 4, then
    /// the small, medium and large button keys with fixed values 6, 8 and 10. The general padding
    /// choices follow.
    /// </summary>
    private static IReadOnlyList<BasicMetricChoiceDefinition> CreateButtonPaddingYChoices()
    {
        // 按钮各尺寸的垂直内边距：常量（0、4）+ 组件专属尺寸（Small/Medium/Large Padding.Y）+ 通用内边距选项
        List<BasicMetricChoiceDefinition> choices =
        [
            new("按钮垂直内边距 0", ComponentMetricKeys.PaddingNone, 0),
            new("按钮垂直内边距 4", ComponentMetricKeys.PaddingSm, 4),
            new("小按钮垂直内边距", "Component.button.small.Padding.Y", 6),
            new("中按钮垂直内边距", "Component.button.medium.Padding.Y", 8),
            new("大按钮垂直内边距", "Component.button.large.Padding.Y", 10),
        ];
        // The general list is appended after the button entries, so the button entries always head
        // any dropdown built from this list.
        choices.AddRange(CreatePaddingMetricChoices());
        return choices;
    }
    
    /// <summary>
    /// Tags the control with its component key and applies the disabled flag, then returns the same
    /// instance. Because it is generic, the variant lambdas can finish with a single expression and
    /// keep the concrete control type.
    /// </summary>
    private static T ApplyPreviewState<T>(T control, string componentKey, bool disabled) where T : Control
    {
        FxComponentThemeBinder.SetComponentKey(control, componentKey);
        // Bind runs only for controls that do not already carry the fx-control class. Controls
        // that have the class get only the component key set above.
        if (!control.Classes.Contains("fx-control"))
        {
            FxComponentThemeBinder.Bind(control, componentKey);
        }

        // The disabled flag is inverted into IsEnabled, so a disabled preview is simply a
        // non-interactive control.
        control.IsEnabled = !disabled;
        return control;
    }

    // ==================== FxItemComponents 预览构建 ====================

    private Control BuildAdvancedDataPreview()
    {
        // The spacing is read from the GapSm metric expression once, when this panel is built.
        StackPanel chartPanel = new FxStackPanel()
        {
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm)
        };

        // With MinimumPrefixLength 1, suggestions can appear after one typed character. Under
        // Avalonia's default StartsWith filter, typing IF narrows the five codes to IF2506 and
        // IF2509.
        FxAutoCompleteBox autoComplete = new()
        {
            Width = 280,
            PlaceholderText = "FxAutoCompleteBox / 输入 IF、IC、IH",
            MinimumPrefixLength = 1,
            ItemsSource = new[] { "IF2506", "IF2509", "IH2506", "IC2506", "IM2506" }
        };
        chartPanel.Children.Add(autoComplete);

        // The tree items are FxTreeViewItem containers placed directly in ItemsSource. Both roots
        // start expanded, so all five child headers are visible in the 180-high box.
        FxTreeView treeView = new()
        {
            Width = 320,
            Height = 180,
            ItemsSource = new[]
            {
                new FxTreeViewItem
                {
                    Header = "行情",
                    IsExpanded = true,
                    ItemsSource = new[]
                    {
                        new FxTreeViewItem { Header = "自选分组" },
                        new FxTreeViewItem { Header = "期货主连" }
                    }
                },
                new FxTreeViewItem
                {
                    Header = "交易",
                    IsExpanded = true,
                    ItemsSource = new[]
                    {
                        new FxTreeViewItem { Header = "下单面板" },
                        new FxTreeViewItem { Header = "委托查询" },
                        new FxTreeViewItem { Header = "成交回报" }
                    }
                }
            }
        };
        chartPanel.Children.Add(treeView);

        // The border's brushes come from GetThemeBrush while the preview is being built.
        FxRefreshContainer refreshContainer = new()
        {
            Width = 320,
            Height = 72,
            Content = new FxBorder
            {
                Padding = new Thickness(10),
                Background = GetThemeBrush("SurfaceBrush"),
                BorderBrush = GetThemeBrush("BorderBrush"),
                BorderThickness = new Thickness(1),
                Child = CreateThemedTextBlock("FxRefreshContainer / 刷新容器", "TextPrimaryBrush", FontKeys.Normal)
            }
        };
        chartPanel.Children.Add(refreshContainer);

        return chartPanel;
    }

    /// <summary>
    /// Every control in this panel except the data grid and the carousel is filled through Items,
    /// not ItemsSource. Avalonia allows adding to Items only while ItemsSource is unset.
    /// </summary>
    private Control BuildNativeItemsPreview()
    {
        StackPanel panel = new FxStackPanel()
        {
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm)
        };

        FxComboBox nativeCombo = new()
        {
            Width = 180
        };
        nativeCombo.Items.Add(new FxComboBoxItem { Content = "FxComboBoxItem A" });
        nativeCombo.Items.Add(new FxComboBoxItem { Content = "FxComboBoxItem B" });
        nativeCombo.Items.Add(new FxComboBoxItem { Content = "FxComboBoxItem C" });
        // The selection is set after the three items exist, so index 0 resolves to item A.
        nativeCombo.SelectedIndex = 0;
        panel.Children.Add(nativeCombo);

        FxListBox nativeList = new()
        {
            Width = 180,
            Height = 92
        };
        nativeList.Items.Add(new FxListBoxItem { Content = "FxListBoxItem 1" });
        nativeList.Items.Add(new FxListBoxItem { Content = "FxListBoxItem 2" });
        nativeList.Items.Add(new FxListBoxItem { Content = "FxListBoxItem 3" });
        nativeList.Items.Add(new FxListBoxItem { Content = "FxListBoxItem 4" });
        // Index 1 selects the second item, "FxListBoxItem 2".
        nativeList.SelectedIndex = 1;
        panel.Children.Add(nativeList);

        FxTabControl nativeTabControl = new()
        {
            Width = 260
        };
        nativeTabControl.Items.Add(new FxTabItem
        {
            Header = "原生 Tab 1",
            Content = new FxBorder
            {
                Padding = new Thickness(10),
                Child = new FxTextBlock { Text = "FxTabControl / 内容一" }
            }
        });
        nativeTabControl.Items.Add(new FxTabItem
        {
            Header = "原生 Tab 2",
            Content = new FxBorder
            {
                Padding = new Thickness(10),
                Child = new FxTextBlock { Text = "FxTabControl / 内容二" }
            }
        });
        panel.Children.Add(nativeTabControl);

        // The badges go straight into Items, so each CreateLayoutBadge result is shown as-is
        // inside the items control.
        FxItemsControl nativeItemsControl = new();
        nativeItemsControl.Items.Add(CreateLayoutBadge("FxItemsControl / Item 1"));
        nativeItemsControl.Items.Add(CreateLayoutBadge("FxItemsControl / Item 2"));
        nativeItemsControl.Items.Add(CreateLayoutBadge("FxItemsControl / Item 3"));
        panel.Children.Add(nativeItemsControl);

        // AutoGenerateColumns builds one column per public property of the anonymous rows. That
        // gives two string columns here, Name and Price.
        FxDataGrid nativeDataGrid = new()
        {
            Width = 420,
            Height = 120,
            AutoGenerateColumns = true,
            ItemsSource = new[]
            {
                new
                {
                    Name = "FxDataGrid A",
                    Price = "12.4"
                },
                new
                {
                    Name = "FxDataGrid B",
                    Price = "18.9"
                }
            }
        };
        panel.Children.Add(nativeDataGrid);

        // The carousel pages are ready-made controls. SelectedIndex 1 opens on the second of the
        // three pages.
        FxCarousel nativeCarousel = new()
        {
            Width = 420,
            Height = 96,
            ItemsSource = new Control[]
            {
                CreateCarouselPage("FxCarousel / 页面一", "#2F6BFF"),
                CreateCarouselPage("FxCarousel / 页面二", "#15A36D"),
                CreateCarouselPage("FxCarousel / 页面三", "#B85C00")
            },
            SelectedIndex = 1
        };
        panel.Children.Add(nativeCarousel);

        return panel;
    }

    /// <summary>
    /// Produces nine options in this order: FxListBox, the five item-config variants, the tab
    /// control, the data grid and the carousel. Only the FxListBox entry passes a group name and a
    /// tree display name explicitly. Each Fx preview lambda ends in ApplyPreviewState with the same
    /// key string as its option.
    /// </summary>
    private IReadOnlyList<BasicComponentVariantOption> CreateItemsVariantOptions()
    {
        return
        [
            CreateFxVariantOption(
                displayName: "FxListBox",
                componentKey: "avalonia.items.list",
                buildPreview: disabled =>
                {
                    FxListBox control = new()
                    {
                        Width = 180,
                        Height = 92
                    };
                    control.Items.Add(new FxListBoxItem { Content = "Item 1" });
                    control.Items.Add(new FxListBoxItem { Content = "Item 2" });
                    control.Items.Add(new FxListBoxItem { Content = "Item 3" });
                    control.SelectedIndex = 1;
                    // This key repeats the option's componentKey, so changing one of them means
                    // changing the other too.
                    return ApplyPreviewState(control, "avalonia.items.list", disabled);
                },
                groupName: "容器",
                treeDisplayName: "FxListBox"),
            CreateItemConfigVariantOption("通用下拉项 / 默认",          "默认",                          FxItemVariant.Default),
            CreateItemConfigVariantOption("通用下拉项 / 左侧图标",      "左侧图标",                      FxItemVariant.WithLeadingIcon),
            CreateItemConfigVariantOption("通用下拉项 / 单选勾",        "单选勾（TrailingCheck）",       FxItemVariant.TrailingCheck),
            CreateItemConfigVariantOption("通用下拉项 / 多选勾",        "多选勾（LeadingCheck）",        FxItemVariant.LeadingCheck),
            CreateItemConfigVariantOption("通用下拉项 / 危险变体",      "危险变体（Destructive）",       FxItemVariant.Destructive),
            CreateFxVariantOption(
                displayName: "FxTabControl / 原生页签",
                componentKey: "avalonia.navigation.tabs",
                buildPreview: disabled => CreateTabControlVariantPreview(FxTabControlVariant.Default, "avalonia.navigation.tabs", disabled)),
            CreateFxVariantOption(
                displayName: "FxDataGrid",
                componentKey: "avalonia.items.dataGrid",
                buildPreview: disabled =>
                {
                    // The width follows ScenarioPreviewSurfaceWidth rather than a fixed number,
                    // unlike the data grid in BuildNativeItemsPreview.
                    FxDataGrid control = new()
                    {
                        Width = ScenarioPreviewSurfaceWidth,
                        Height = 120,
                        AutoGenerateColumns = true,
                        ItemsSource = new[]
                        {
                            new { Name = "A", Price = "12.4" },
                            new { Name = "B", Price = "18.9" }
                        }
                    };
                    return ApplyPreviewState(control, "avalonia.items.dataGrid", disabled);
                }),
            CreateFxVariantOption(
                displayName: "FxCarousel",
                componentKey: "avalonia.items.carousel",
                buildPreview: disabled =>
                {
                    // This variant has only two pages and opens on the first, index 0.
                    FxCarousel control = new()
                    {
                        Width = ScenarioPreviewSurfaceWidth,
                        Height = 96,
                        ItemsSource = new Control[]
                        {
                            CreateCarouselPage("页面一", "#2F6BFF"),
                            CreateCarouselPage("页面二", "#15A36D")
                        },
                        SelectedIndex = 0
                    };
                    return ApplyPreviewState(control, "avalonia.items.carousel", disabled);
                })
        ];
    }

    /// <summary>
    /// Builds an option whose preview is a combo box styled by the live FxItemConfig stored under
    /// displayName. Its custom panel edits that same entry, so the display name is the only link
    /// between the preview and its editor.
    /// </summary>
    private BasicComponentVariantOption CreateItemConfigVariantOption(
        string displayName,
        string treeDisplayName,
        FxItemVariant variant)
    {
        FxItemConfig defaultConfig = FxItemConfig.DefaultFor(variant);
        // The default is stored only when the key is absent. If the options are built again, the
        // user's edits survive instead of being reset to FxItemConfig.DefaultFor.
        if (!_liveItemConfigs.ContainsKey(displayName))
            _liveItemConfigs[displayName] = defaultConfig;

        // The dictionary lookup runs each time a preview is created, not when the option is
        // created. That is how edits made in the custom panel reach later previews.
        Func<bool, Control> createConfigPreview = disabled =>
            BuildItemConfigComboBoxPreview(
                _liveItemConfigs.TryGetValue(displayName, out FxItemConfig? liveConfig) ? liveConfig : defaultConfig,
                disabled);

        // The refresh action handed in by the caller is threaded through to every selector, which
        // calls it after each write.
        Func<Action, Control> buildCustomPanel = refreshPreview =>
            BuildItemConfigCustomPanel(displayName, defaultConfig, refreshPreview);

        // The base preview is an empty FxBorder and both editor lists are empty, so all editing
        // for these five variants happens in the custom panel. The same config preview is supplied
        // in all three preview positions, and all five variants share the component key
        // avalonia.items.list.item.
        return new BasicComponentVariantOption(
            displayName,
            "avalonia.items.list.item",
            _ => new FxBorder(),
            Array.Empty<BasicColorEditorDefinition>(),
            Array.Empty<BasicMetricEditorDefinition>(),
            FxItemConfigDesignerGroup,
            treeDisplayName,
            false,
            null,
            createConfigPreview,
            createConfigPreview,
            createConfigPreview,
            buildCustomPanel);
    }

    /// <summary>
    /// 构建 FxItemConfig 覆盖编辑面板，编辑结果写入 <see cref="_liveItemConfigs"/> 中 <paramref name="configKey"/> 对应的配置。
    /// </summary>
    private Control BuildItemConfigCustomPanel(string configKey, FxItemConfig defaultConfig, Action refreshPreview)
    {
        // ==================== 勾选位置下拉 ====================
        IReadOnlyList<BasicStringChoiceDefinition> placementChoices =
        [
            new("无（None）",          "None"),
            new("左侧多选勾（Leading）",  "Leading"),
            new("右侧单选勾（Trailing）", "Trailing")
        ];
        // One list of brush-key choices, including a default entry, is shared by the foreground
        // and the selected-foreground selectors.
        IReadOnlyList<BasicStringChoiceDefinition> colorChoices =
            CreateBrushKeyChoiceDefinitions(includeDefaultChoice: true);

        // Placement values are enum names. For example, "Trailing" parses to Trailing. Any string
        // that fails to parse falls back to Leading, not None.
        Control placementSelector = CreateLocalStringDropdownSelector(
            "勾选位置",
            "FxItemCheckPlacement",
            placementChoices,
            () => GetConfig().CheckPlacement.ToString(),
            v =>
            {
                // Each write makes a `with` copy of the current config with one property changed
                // and stores it back. Edits to different properties therefore build on each other.
                SetConfig(GetConfig() with
                {
                    CheckPlacement = Enum.TryParse<FxItemCheckPlacement>(v, out var p) ? p : FxItemCheckPlacement.Leading
                });
                refreshPreview();
            },
            () =>
            {
                // Reset goes back to the variant's own placement.
                SetConfig(GetConfig() with { CheckPlacement = defaultConfig.CheckPlacement });
                // Reset restores the variant's own placement from defaultConfig, so for a
                // trailing-check variant it goes back to Trailing.
                refreshPreview();
            });

        // ==================== 左侧图标 ====================
        Control iconSelector = CreateIconSelector(
            "左侧图标",
            "FxItemConfig.LeadingIconKey",
            GetConfig().LeadingIconKey ?? string.Empty,
            value =>
            {
                // Reading the current config inside the callback picks up edits made by other
                // selectors since this panel was built. The initial icon argument above was
                // captured only once.
                FxItemConfig current = GetConfig();
                // An empty selection is stored as null, so "no icon" and "reset" leave the same
                // state.
                SetConfig(current with { LeadingIconKey = string.IsNullOrEmpty(value) ? null : value });
                refreshPreview();
            },
            () =>
            {
                SetConfig(GetConfig() with { LeadingIconKey = null });
                refreshPreview();
            },
            true);

        // ==================== 全部指标共享的选项列表 ====================
        IReadOnlyList<BasicMetricChoiceDefinition> fontSizeChoices   = CreateMetricChoices("FontSize")           ?? [];
        // The choice lists are built once per panel. The padding list is shared by the horizontal
        // and vertical selectors.
        IReadOnlyList<BasicMetricChoiceDefinition> fontWeightChoices = CreateFontWeightMetricChoices();
        IReadOnlyList<BasicMetricChoiceDefinition> paddingChoices     = CreatePaddingMetricChoices();
        // CreateMetricChoices can yield null. Coalescing to an empty list still leaves the
        // dropdown with its leading no-override choice.
        IReadOnlyList<BasicMetricChoiceDefinition> radiusChoices      = CreateMetricChoices("Radius.Medium") ?? [];
        IReadOnlyList<BasicMetricChoiceDefinition> heightChoices      = CreateHeightMetricChoices();

        // ==================== 前景色 / 选中态前景色 ====================
        Control foregroundSelector = CreateLocalStringDropdownSelector(
            "前景色覆盖",
            "FxItemConfig.ForegroundKey",
            colorChoices,
            () => GetConfig().ForegroundKey ?? string.Empty,
            v =>
            {
                // The color selectors have no defaultKey. An empty choice is normalized to null,
                // meaning no foreground override.
                SetConfig(GetConfig() with { ForegroundKey = string.IsNullOrEmpty(v) ? null : v });
                refreshPreview();
            },
            () =>
            {
                SetConfig(GetConfig() with { ForegroundKey = null });
                refreshPreview();
            });

        Control selectedFgSelector = CreateLocalStringDropdownSelector(
            "选中态前景色覆盖",
            "FxItemConfig.SelectedForegroundKey",
            colorChoices,
            () => GetConfig().SelectedForegroundKey ?? string.Empty,
            v =>
            {
                // The selected-state foreground is stored separately from the normal foreground,
                // so each can be overridden or cleared on its own.
                SetConfig(GetConfig() with { SelectedForegroundKey = string.IsNullOrEmpty(v) ? null : v });
                refreshPreview();
            },
            () =>
            {
                SetConfig(GetConfig() with { SelectedForegroundKey = null });
                refreshPreview();
            });

        // ==================== 字号 / 字重 / 内边距 / 圆角 / 最小高度：通用键驱动 ====================
        Control fontSizeSelector = CreateLocalMetricDropdownSelector(
            "字号",
            "FxItemConfig.FontSizeKey",
            fontSizeChoices,
            getValue:        () => GetConfig().FontSizeKey,
            setValue:        v  => SetConfig(GetConfig() with
                             {
                                 FontSizeKey = string.IsNullOrEmpty(v) ? null : v
                             }),
            defaultKey:      defaultConfig.FontSizeKey);

        // These setValue lambdas do not call refreshPreview. The refresh comes from
        // RefreshCurrentComponentDesigner inside CreateLocalMetricDropdownSelector. The variant's
        // default key is passed so the leading choice can show what "no override" falls back to.
        Control fontWeightSelector = CreateLocalMetricDropdownSelector(
            "字重",
            "FxItemConfig.FontWeightKey",
            fontWeightChoices,
            getValue:        () => GetConfig().FontWeightKey,
            setValue:        v  => SetConfig(GetConfig() with
                             {
                                 FontWeightKey = string.IsNullOrEmpty(v) ? null : v
                             }),
            defaultKey:      defaultConfig.FontWeightKey);

        // The horizontal and vertical padding selectors write separate keys, PaddingXKey and
        // PaddingYKey, from the same choice list.
        Control paddingXSelector = CreateLocalMetricDropdownSelector(
            "水平内边距",
            "FxItemConfig.PaddingXKey",
            paddingChoices,
            getValue:        () => GetConfig().PaddingXKey,
            setValue:        v  => SetConfig(GetConfig() with
                             {
                                 PaddingXKey = string.IsNullOrEmpty(v) ? null : v
                             }),
            defaultKey:      defaultConfig.PaddingXKey);

        Control paddingYSelector = CreateLocalMetricDropdownSelector(
            "垂直内边距",
            "FxItemConfig.PaddingYKey",
            paddingChoices,
            getValue:        () => GetConfig().PaddingYKey,
            setValue:        v  => SetConfig(GetConfig() with
                             {
                                 PaddingYKey = string.IsNullOrEmpty(v) ? null : v
                             }),
            defaultKey:      defaultConfig.PaddingYKey);

        Control radiusSelector = CreateLocalMetricDropdownSelector(
            "圆角",
            "FxItemConfig.CornerRadiusKey",
            radiusChoices,
            getValue:        () => GetConfig().CornerRadiusKey,
            setValue:        v  => SetConfig(GetConfig() with
                             {
                                 CornerRadiusKey = string.IsNullOrEmpty(v) ? null : v
                             }),
            defaultKey:      defaultConfig.CornerRadiusKey);

        // The height selector writes HeightKey, labelled as the minimum height in this panel.
        Control heightSelector = CreateLocalMetricDropdownSelector(
            "最小高度",
            "FxItemConfig.HeightKey",
            heightChoices,
            getValue:        () => GetConfig().HeightKey,
            setValue:        v  => SetConfig(GetConfig() with
                             {
                                 HeightKey = string.IsNullOrEmpty(v) ? null : v
                             }),
            defaultKey:      defaultConfig.HeightKey);

        // ==================== 组装卡片 ====================
        return CreateFlexibleTokenSectionCard(
            "FxItemConfig 变体覆盖（预览模式）",
            "10",
            [
                placementSelector, iconSelector, foregroundSelector, selectedFgSelector, fontSizeSelector, fontWeightSelector,
                paddingXSelector, paddingYSelector, radiusSelector, heightSelector
            ]);

        // This is a local function, so it can be used above its declaration. When the entry is
        // missing it returns defaultConfig without storing it.
        FxItemConfig GetConfig() =>
            _liveItemConfigs.TryGetValue(configKey, out FxItemConfig? config) ? config : defaultConfig;

        // The whole record under configKey is replaced. There is no per-property storage.
        void SetConfig(FxItemConfig config) => _liveItemConfigs[configKey] = config;
    }

    /// <summary>
    /// 字号/字重/内边距/圆角/最小高度 下拉选择器。
    /// 在基础指标列表前插入空项（见 <see cref="BuildNullMetricChoice"/>），选择该项即不覆盖。
    /// </summary>
    private Grid CreateLocalMetricDropdownSelector(
        string description,
        string propertyName,
        IReadOnlyList<BasicMetricChoiceDefinition> baseChoices,
        Func<string> getValue,
        Action<string> setValue,
        string? defaultKey)
    {
        // The no-override choice always has an empty ResourceKey. An empty key is what
        // ResolveMetricSelection and the setters treat as "no override".
        BasicMetricChoiceDefinition nullChoice = BuildNullMetricChoice(defaultKey, baseChoices);
        // The no-override choice is placed first, ahead of the base choices.
        List<BasicMetricChoiceDefinition> choices = [nullChoice, .. baseChoices];

        // SelectedItem is set in the initializer, before the SelectionChanged handler is attached,
        // so building the row does not call setValue.
        FxComboBox selector = new()
        {
            Width                    = 420,
            MinWidth                 = 420,
            Variant                  = FxComboBoxVariant.SecondaryMedium,
            HorizontalAlignment      = HorizontalAlignment.Left,
            ItemsSource              = choices,
            SelectedItem             = ResolveMetricSelection(),
            ItemTemplate             = new Avalonia.Controls.Templates.FuncDataTemplate<BasicMetricChoiceDefinition>(
                (choice, _) =>
                {
                    // Each row shows the display name followed by its resource key in a smaller,
                    // secondary style. For the no-override choice the key part is just the two
                    // leading spaces.
                    var keyText = new FxTextBlock { Text = "  " + choice.ResourceKey, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Foreground = GetThemeBrush("TextSecondaryBrush") };
                    keyText.SetFontSizeKey(FontKeys.Smaller);
                    return new FxStackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Children =
                        {
                            new FxTextBlock { Text = choice.DisplayName, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                            keyText
                        }
                    };
                })
        };

        // The programmatic SelectedItem assignments in the refresher and the reset handler also
        // raise this event. In that case setValue and the designer refresh run again with the key
        // being selected.
        selector.SelectionChanged += (_, _) =>
        {
            // A null selection, for example one that has been cleared, is ignored, so nothing is
            // written.
            if (selector.SelectedItem is BasicMetricChoiceDefinition choice)
            {
                setValue(choice.ResourceKey);
                RefreshCurrentComponentDesigner();
            }
        };
        // When the editor tab is refreshed, the shown selection is re-read from getValue, so
        // changes made elsewhere are reflected.
        RegisterEditorTabRefresher(() => selector.SelectedItem = ResolveMetricSelection());

        FxButton resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) =>
        {
            // The empty string is passed to setValue. The setters in BuildItemConfigCustomPanel
            // turn it into null, which removes the override.
            setValue(string.Empty);
            selector.SelectedItem = ResolveMetricSelection();
            RefreshCurrentComponentDesigner();
        };

        return CreateBasicPropertyRow(description, propertyName, selector, resetButton, null);

        // An empty key maps to the no-override choice. Any other key needs an exact,
        // case-sensitive match. A stored key that is not in the list also shows as the no-override
        // choice, even though the config still holds that key.
        BasicMetricChoiceDefinition? ResolveMetricSelection()
        {
            string current = getValue();
            if (string.IsNullOrEmpty(current))
                return nullChoice;
            return choices.FirstOrDefault(c => c.ResourceKey == current)
                   ?? nullChoice;
        }
    }

    /// <summary>
    /// 构建空项（「— 默认」）：有默认键时展示「— 默认  显示名  KeyName（值）」或「— 默认  KeyName」，否则「— 不覆盖」。
    /// </summary>
    private static BasicMetricChoiceDefinition BuildNullMetricChoice(
        string? defaultKey,
        IReadOnlyList<BasicMetricChoiceDefinition> baseChoices)
    {
        // Without a default key the label is "— 不覆盖". Either way the choice carries an empty key
        // and a value of 0.
        if (string.IsNullOrEmpty(defaultKey))
            return new BasicMetricChoiceDefinition("— 不覆盖", string.Empty, 0);

        // This match ignores case, unlike the exact comparison in ResolveMetricSelection.
        BasicMetricChoiceDefinition? defaultMatch =
            baseChoices.FirstOrDefault(c => string.Equals(c.ResourceKey, defaultKey, StringComparison.OrdinalIgnoreCase));
        // With a match, the label shows the display name, the key and the fixed value in G format.
        // For example, a match displayed as X with value 8 gives "— 默认  X  <key>（8）". Without a
        // match, only the key is appended.
        string label = defaultMatch != null
            ? $"— 默认  {defaultMatch.DisplayName}  {defaultKey}（{defaultMatch.FixedValue:G}）"
            : "— 默认  " + defaultKey;
        return new BasicMetricChoiceDefinition(label, string.Empty, 0);
    }

    /// <summary>
    /// Static: the config is passed in, so this method does not read _liveItemConfigs itself.
    /// </summary>
    private static FxComboBox BuildItemConfigComboBoxPreview(FxItemConfig config, bool disabled)
    {
        // 预览用默认 Default 背景 + 传入的 config，挂载后以 IsDropDownOpen 展开下拉展示 item
        FxComboBox combo = new()
        {
            Variant    = FxComboBoxVariant.PrimaryMedium,
            ItemConfig = config
        };
        // IsEnabled is set before the control is attached, so the attach handler below sees the
        // final enabled state.
        combo.IsEnabled        = !disabled;
        combo.HorizontalAlignment = HorizontalAlignment.Left;
        combo.MinWidth         = 200;
        // Plain strings are added to Items, so the combo box creates its own item containers for
        // them.
        combo.Items.Add("买开  IF2506");
        combo.Items.Add("卖开  IF2506");
        combo.Items.Add("买平  IH2506");
        combo.Items.Add("卖平  AU2506");
        // Index 1 selects the second entry, "卖开  IF2506".
        combo.SelectedIndex    = 1;
        // The dropdown opens only for enabled previews, so a disabled preview stays closed. The
        // handler runs on every attachment, so re-attaching the control opens the dropdown again.
        combo.AttachedToVisualTree += (sender, _) =>
        {
            if (sender is FxComboBox c && c.IsEnabled)
                c.IsDropDownOpen = true;
        };
        return combo;
    }
}
