/*
 * Builds the layout, raw-color and semantic-color tabs of the component library panel, along with
 * the palette tiles and reference-chain header they use. Raw color groups become cards of tiles.
 * Each tile reads its shown value through a provider delegate and registers UpdateTileState with
 * the editor-tab and token-dependency refreshers, so later token changes repaint it. Derived
 * opacity groups combine a base token's effective color with an alpha hex; in editable groups the
 * first opacity entry edits the base token itself, and the others can carry their own local
 * overrides. Semantic groups are appended one at a time through Background-priority dispatcher
 * posts, and tiles share the panel's selected preview token fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Each metric row pairs an id string, a ComponentMetricKeys entry and a label, and the order
    /// of the Add calls is the order shown on screen. The section header's reset action is
    /// ResetLayoutTabDefaults.
    /// </summary>
    private Control BuildLayoutTab()
    {
        var panel = new FxStackPanel
        {
            Spacing = 10,
            Width = 720,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        panel.Children.Add(CreateSectionHeader("布局", "Padding 和 Margin 会写入全局度量资源。", ResetLayoutTabDefaults));
        panel.Children.Add(CreateMetricEditorRow("layout-padding-none", ComponentMetricKeys.PaddingNone, "无内边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-padding-xxs", ComponentMetricKeys.PaddingXxs, "极小内边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-padding-xs", ComponentMetricKeys.PaddingXs, "超小内边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-padding-sm", ComponentMetricKeys.PaddingSm, "小内边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-padding-md", ComponentMetricKeys.PaddingMd, "中内边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-padding-lg", ComponentMetricKeys.PaddingLg, "大内边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-margin-none", ComponentMetricKeys.MarginNone, "无外边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-margin-xs", ComponentMetricKeys.MarginXs, "超小外边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-margin-sm", ComponentMetricKeys.MarginSm, "小外边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-margin-md", ComponentMetricKeys.MarginMd, "中外边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-margin-lg", ComponentMetricKeys.MarginLg, "大外边距"));
        panel.Children.Add(CreateMetricEditorRow("layout-gap-xs", ComponentMetricKeys.GapXs, "超小组件间距"));
        panel.Children.Add(CreateMetricEditorRow("layout-gap-sm", ComponentMetricKeys.GapSm, "小组件间距"));
        panel.Children.Add(CreateMetricEditorRow("layout-gap-md", ComponentMetricKeys.GapMd, "中组件间距"));
        panel.Children.Add(CreateMetricEditorRow("layout-gap-lg", ComponentMetricKeys.GapLg, "大组件间距"));

        return panel;
    }
    private Control BuildRawColorsTab()
    {
        var content = new FxStackPanel
        {
            Spacing = 10
        };
        content.Children.Add(CreateSectionHeader("原始颜色", "Raw token 使用表格化编辑：先扫读色块、当前值和是否变更，再在右侧证据面板检查对比度、影响范围和交易场景。", ResetRawColorsTabDefaults));
        // The flag is raised only while the raw color group cards are built and is lowered right
        // after the loop, so cards built elsewhere see it cleared.
        _hideTokenReferenceColumn = true;
        foreach (var group in ComponentLibraryDefinitionCatalog.BuildRawColorGroups())
        {
            content.Children.Add(BuildTokenGroupCard(group));
        }
        _hideTokenReferenceColumn = false;
        return content;
    }

    private Border BuildRawColorGroupCard(ComponentLibraryTokenGroupDefinition group)
    {
        // Selects by the concrete group type: direct groups map each token to one tile, and
        // derived groups expand by their mode. Any other subtype throws NotSupportedException.
        var card = group switch
        {
            ComponentLibraryDirectTokenGroupDefinition directGroup => CreateRawPaletteSectionCard(
                directGroup.Title,
                directGroup.CountText,
                directGroup.Tokens.Select(BuildDirectRawPaletteTile)),
            ComponentLibraryDerivedTokenGroupDefinition derivedGroup => CreateRawPaletteSectionCard(
                derivedGroup.Title,
                derivedGroup.CountText,
                BuildDerivedRawPaletteTiles(derivedGroup)),
            _ => throw new NotSupportedException($"Unsupported raw color group type: {group.GetType().Name}")
        };
        return card;
    }

    private Border CreateRawPaletteSectionCard(string title, string count, IEnumerable<Control> tiles)
    {
        var header = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        header.Children.Add(new FxTextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(PrimaryTextColor),
            FontWeight = FontWeight.Medium
        });
        // The count label is added only when the text is non-blank. It sits in the Auto column, so
        // the title takes the remaining width.
        if (!string.IsNullOrWhiteSpace(count))
        {
            var countText = new FxTextBlock
            {
                Text = count,
                VerticalAlignment = VerticalAlignment.Center
            };
            countText.SetForegroundKey("Brush.TextTertiary");
            countText.SetFontSizeKey(FontKeys.Smaller);
            Grid.SetColumn(countText, 1);
            header.Children.Add(countText);
        }

        // Enumerating tiles here is what runs the lazy derived-tile iterators, so each tile is
        // created at this point.
        var rows = new FxWrapPanel();
        foreach (var tile in tiles)
        {
            rows.Children.Add(tile);
        }

        // Density picks 8 for compact, 12 for comfortable and 10 otherwise. The same choice is
        // used for the card's CreateChrome argument and its bottom margin.
        var content = new FxStackPanel
        {
            Spacing = IsCompactDensity ? 8 : IsComfortableDensity ? 12 : 10
        };
        content.Children.Add(header);
        content.Children.Add(rows);

        var card = CreateChrome(content, IsCompactDensity ? 8 : IsComfortableDensity ? 12 : 10);
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        card.Margin = new Thickness(0, 0, 0, IsCompactDensity ? 8 : IsComfortableDensity ? 12 : 10);
        return card;
    }

    private Control BuildDirectRawPaletteTile(ComponentLibraryTokenDefinition token)
    {
        // Display and edit names are the same token, the tile depends only on that token, and
        // editability comes from the definition.
        return CreateRawPaletteTile(
            token.TokenName,
            token.TokenName,
            token.Description,
            currentValueProvider: () => ResolveCurrentTokenValue(token),
            ComponentLibraryTokenDependencySet.FromToken(token.TokenName),
            isEditable: token.IsEditable,
            onApplied: null);
    }

    private IEnumerable<Control> BuildDerivedRawPaletteTiles(ComponentLibraryDerivedTokenGroupDefinition definition)
    {
        // An unrecognised mode yields an empty sequence, so the card shows only its header.
        return definition.Mode switch
        {
            ComponentLibraryDerivedTokenMode.BrandOpacity => BuildReadonlyOpacityPaletteTiles(definition, ComponentLibraryColorDerivationService.OpacityDefinitions),
            ComponentLibraryDerivedTokenMode.EditableOpacity => BuildEditableOpacityPaletteTiles(definition, ComponentLibraryColorDerivationService.OpacityDefinitions),
            ComponentLibraryDerivedTokenMode.EditableNeutralOpacity => BuildEditableOpacityPaletteTiles(definition, ComponentLibraryColorDerivationService.NeutralOpacityDefinitions),
            _ => []
        };
    }

    /// <summary>
    /// Every opacity entry yields a read-only tile named BaseTokenName.Name; for example, base "A"
    /// with entry name "X" gives "A.X". Its value is the base color with that entry's alpha
    /// applied, and it depends only on the base token, so changing the base repaints it.
    /// </summary>
    private IEnumerable<Control> BuildReadonlyOpacityPaletteTiles(
        ComponentLibraryDerivedTokenGroupDefinition definition,
        (string Name, string Description, string AlphaHex)[] opacityDefs)
    {
        foreach (var (name, _, alphaHex) in opacityDefs)
        {
            var tokenName = $"{definition.BaseTokenName}.{name}";
            yield return CreateRawPaletteTile(
                tokenName,
                tokenName,
                $"{name}% 透明度",
                currentValueProvider: () => ComposeDerivedRawColor(tokenName, definition.BaseTokenName, definition.BaseFallbackValue, alphaHex),
                ComponentLibraryTokenDependencySet.FromToken(definition.BaseTokenName),
                isEditable: false,
                onApplied: null);
        }
    }

    private IEnumerable<Control> BuildEditableOpacityPaletteTiles(
        ComponentLibraryDerivedTokenGroupDefinition definition,
        (string Name, string Description, string AlphaHex)[] opacityDefs)
    {
        // With no opacity entries there is no base tile and no child tiles.
        if (opacityDefs.Length == 0)
        {
            yield break;
        }

        // The first entry is labelled as a derived name but edits the base token itself and shows
        // the base's effective color with no alpha. Its onApplied delegate lists every later
        // entry's token name for ClearDerivedChildOverrides.
        var (name, _, _) = opacityDefs[0];
        var tokenName = $"{definition.BaseTokenName}.{name}";
        yield return CreateRawPaletteTile(
            tokenName,
            definition.BaseTokenName,
            $"{name}% 透明度",
            currentValueProvider: () => ResolveEffectiveColorValue(
                definition.BaseTokenName,
                definition.BaseFallbackValue,
                ComponentLibraryColorBindingRegistry.GetBindings(definition.BaseTokenName)),
            ComponentLibraryTokenDependencySet.FromToken(definition.BaseTokenName),
            isEditable: true,
            onApplied: _ => ClearDerivedChildOverrides(definition.BaseTokenName, opacityDefs.Skip(1).Select(opacity => $"{definition.BaseTokenName}.{opacity.Name}")));

        // Child tiles depend on both the base token and their own token, so a change to either
        // repaints them. Their values may be local overrides rather than composed colors.
        foreach (var (childName, _, childAlphaHex) in opacityDefs.Skip(1))
        {
            var childTokenName = $"{definition.BaseTokenName}.{childName}";
            yield return CreateRawPaletteTile(
                childTokenName,
                childTokenName,
                $"{childName}% 透明度",
                currentValueProvider: () => ResolveEditableDerivedRawColor(
                    childTokenName,
                    definition.BaseTokenName,
                    definition.BaseFallbackValue,
                    childAlphaHex),
                ComponentLibraryTokenDependencySet.FromTokens(definition.BaseTokenName, childTokenName),
                isEditable: true,
                onApplied: null);
        }
    }

    /// <summary>
    /// A non-blank local override for the token wins. Otherwise, and also when the stored value is
    /// blank, the color is recomposed from the base and the alpha.
    /// </summary>
    private string ResolveEditableDerivedRawColor(string tokenName, string baseTokenName, string baseFallbackValue, string alphaHex)
    {
        if (_localColorTokenValues.TryGetValue(tokenName, out var localValue) && !string.IsNullOrWhiteSpace(localValue))
        {
            return localValue;
        }

        return ComposeDerivedRawColor(tokenName, baseTokenName, baseFallbackValue, alphaHex);
    }

    /// <summary>
    /// Resolves the base token's effective value using its registered bindings and fallback, then
    /// lets the derivation service apply the alpha hex to it.
    /// </summary>
    private string ComposeDerivedRawColor(string tokenName, string baseTokenName, string baseFallbackValue, string alphaHex)
    {
        var resolvedBase = ResolveEffectiveColorValue(
            baseTokenName,
            baseFallbackValue,
            ComponentLibraryColorBindingRegistry.GetBindings(baseTokenName));
        return _colorDerivationService.ComposeColorWithAlpha(resolvedBase, alphaHex);
    }

    /// <summary>
    /// Builds one palette tile. displayTokenName is used for the label, tooltip and preview
    /// selection, while editTokenName is used for bindings, edits and reset. currentValueProvider
    /// is called again on every refresh, so the tile always shows the live value.
    /// </summary>
    private Control CreateRawPaletteTile(
        string displayTokenName,
        string editTokenName,
        string description,
        Func<string> currentValueProvider,
        ComponentLibraryTokenDependencySet dependencies,
        bool isEditable,
        Action<string>? onApplied = null)
    {
        // When nothing is selected yet, the first tile built becomes the preview selection.
        if (string.IsNullOrWhiteSpace(_selectedPreviewTokenName))
        {
            _selectedPreviewTokenName = displayTokenName;
            _selectedPreviewTokenDescription = description;
            SchedulePreviewRefresh();
        }

        var bindings = ComponentLibraryColorBindingRegistry.GetBindings(editTokenName);
        // Declared as null! so the local functions below can capture it; it is assigned before
        // UpdateTileState first runs.
        Border tile = null!;
        var valueText = new FxTextBlock
        {
            Text = currentValueProvider(),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBox? editor = null;
        FxButton? resetButton = null;
        Control swatchVisual;
        Action<string> updateSwatch = _ => { };

        swatchVisual = CreateColorSwatchVisual(currentValueProvider(), out updateSwatch);
        // Editable tiles replace the plain swatch with a swatch button. Because the out parameter
        // is reassigned, updateSwatch then updates the button rather than the discarded visual.
        if (isEditable)
        {
            var swatchButton = CreateColorSwatchButton(currentValueProvider(), out updateSwatch);
            swatchButton.Size = GalvaRiaControlSize.Small;
            // A click selects this token for preview, resets _buildingEditorTabIndex to -1,
            // switches to workspace 1, schedules a refresh and takes focus back to the panel.
            swatchButton.Click += (_, _) =>
            {
                _selectedPreviewTokenName = displayTokenName;
                _selectedPreviewTokenDescription = description;
                _buildingEditorTabIndex = -1;
                SelectWorkspace(1);
                SchedulePreviewRefresh();
                Focus();
            };
            swatchVisual = swatchButton;
        }

        valueText.SetForegroundKey("Brush.TextSecondary");
        valueText.SetFontSizeKey(FontKeys.Smaller);

        if (isEditable)
        {
            editor = CreateColorValueTextBox(currentValueProvider(), readOnly: false);
            editor.Width = 106;
            editor.Height = 26;
            editor.PlaceholderText = "#AARRGGBB";
            // Applies the typed value on focus loss, except while SyncEditor is writing text and
            // has set the Tag to "Syncing".
            editor.LostFocus += (_, _) =>
            {
                if (!Equals(editor.Tag, "Syncing"))
                {
                    TryApplyRawPaletteColorToken(displayTokenName, editTokenName, currentValueProvider, editor.Text);
                }
            };
            // Enter applies the value immediately and marks the key as handled.
            editor.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    TryApplyRawPaletteColorToken(displayTokenName, editTokenName, currentValueProvider, editor.Text);
                    e.Handled = true;
                }
            };

            resetButton = CreateActionButton("重置");
            resetButton.Size = GalvaRiaControlSize.Small;
            resetButton.MinWidth = 48;
            // Bindings are fetched again at click time rather than reusing the ones captured when
            // the tile was built.
            resetButton.Click += (_, _) => ResetColorTokenOverride(editTokenName, ComponentLibraryColorBindingRegistry.GetBindings(editTokenName));
        }

        var content = new FxStackPanel
        {
            Spacing = 6,
            Children =
            {
                new FxStackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        swatchVisual,
                        new FxStackPanel
                        {
                            Spacing = 2,
                            Children =
                            {
                                new FxTextBlock
                                {
                                    Text = ComponentLibraryDisplayKeyFormatter.Format(displayTokenName),
                                    Foreground = new SolidColorBrush(PrimaryTextColor),
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                },
                                new FxTextBlock
                                {
                                    Text = description,
                                    Foreground = new SolidColorBrush(MutedTextColor),
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                }
                            }
                        }
                    }
                }
            }
        };

        // Editable tiles show the editor and reset row. Read-only tiles show the plain value text
        // instead.
        if (isEditable && editor != null && resetButton != null)
        {
            content.Children.Add(
                new FxStackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        editor,
                        resetButton
                    }
                });
        }
        else
        {
            content.Children.Add(valueText);
        }

        // Width follows density: 166 for compact, 206 for comfortable and 188 otherwise. Editable
        // tiles get a taller minimum height (96 against 72) to fit the editor row.
        tile = new FxBorder
        {
            Width = IsCompactDensity ? 166 : IsComfortableDensity ? 206 : 188,
            MinHeight = isEditable ? 96 : 72,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 8, 8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            ClipToBounds = true,
            Child = content
        };
        ToolTip.SetTip(tile, $"{displayTokenName}\n{description}");

        void ApplySwatchColor(string value)
        {
            updateSwatch(value);
        }

        void UpdatePaletteTileState(string value)
        {
            ApplySwatchColor(value);
        }

        // The Tag marker wraps the programmatic text write so the LostFocus handler can tell it
        // apart from user input.
        void SyncEditor(string value)
        {
            if (editor == null)
            {
                return;
            }

            editor.Tag = "Syncing";
            editor.Text = value;
            editor.Tag = null;
        }

        // Pulls the current value once and pushes it to the value text, swatch and editor, and
        // resets the tile's opacity to 1.
        void UpdateTileState()
        {
            var value = currentValueProvider();
            valueText.Text = value;
            tile.Opacity = 1;
            UpdatePaletteTileState(value);
            SyncEditor(value);
        }

        // Pressing anywhere on the tile selects it for preview and logs the token name, but does
        // not switch workspace the way the swatch button does.
        tile.PointerPressed += (_, _) =>
        {
            _selectedPreviewTokenName = displayTokenName;
            _selectedPreviewTokenDescription = description;
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"[ComponentLib] Token preview focused: {displayTokenName}");
            SchedulePreviewRefresh();
        };

        // Runs once to set the initial state, then is registered to run again on editor-tab
        // refreshes and whenever any token in the dependency set changes.
        UpdateTileState();
        RegisterEditorTabRefresher(UpdateTileState);
        RegisterTokenDependencyRefresher(dependencies, UpdateTileState);
        return tile;
    }
    private Control BuildSemanticColorsTab()
    {
        var content = new FxStackPanel
        {
            Spacing = 10
        };
        content.Children.Add(CreateSectionHeader("语义颜色", "语义颜色同样使用点号 Key。已映射到真实资源的项会全局生效，其余项用于组件库本地预览。", ResetSemanticColorsTabDefaults));
        var groups = ComponentLibraryDefinitionCatalog.BuildSemanticColorGroups().ToList();
        // Only starts the chain at index 0. Most groups are added later by dispatcher callbacks,
        // so the panel is returned while still partly filled.
        BuildSemanticGroupsAsync(content, groups, 0);
        return content;
    }

    /// <summary>
    /// Works recursively through the groups. Section headers are added synchronously before moving
    /// to the next index, while each direct group is posted at Background priority and posts the
    /// next step only after adding its row. A group of any other type matches neither branch, so
    /// the chain ends at that index.
    /// </summary>
    private void BuildSemanticGroupsAsync(StackPanel content, List<ComponentLibraryTokenGroupDefinition> groups, int index)
    {
        if (index >= groups.Count)
        {
            return;
        }

        var group = groups[index];
        if (group is ComponentLibrarySectionHeaderDefinition sectionHeader)
        {
            content.Children.Add(BuildSemanticSectionHeader(sectionHeader.Title));
            BuildSemanticGroupsAsync(content, groups, index + 1);
        }
        else if (group is ComponentLibraryDirectTokenGroupDefinition directGroup)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                var stopwatch = Stopwatch.StartNew();
                // _buildingEditorTabIndex is 1 only while this row is being built and returns to
                // -1 afterwards.
                _buildingEditorTabIndex = 1;
                content.Children.Add(BuildSemanticGroupRow(directGroup));
                _buildingEditorTabIndex = -1;
                stopwatch.Stop();
                BuildSemanticGroupsAsync(content, groups, index + 1);
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    private Control BuildSemanticGroupRow(ComponentLibraryDirectTokenGroupDefinition group)
    {
        // Each token in the group becomes one row through BuildColorTokenRow, inside a titled
        // section card with the count text.
        return CreateTokenSectionCard(
            group.Title,
            group.CountText,
            group.Tokens.Select(BuildColorTokenRow));
    }

    private Control BuildSemanticSectionHeader(string title)
    {
        var header = new FxTextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            Foreground = GetThemeBrush("TextPrimaryBrush"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The font size follows the Bigger font key resource rather than a fixed value.
        header.BindFontSize(FontKeys.Bigger);
        return header;
    }

    private Control BuildSemanticReferenceChainPreview(ComponentLibraryDirectTokenGroupDefinition group)
    {
        // A column header comes first, then one reference-chain row per token, in the group's
        // order.
        var panel = new FxStackPanel
        {
            Spacing = 4
        };
        panel.Children.Add(CreateSemanticReferenceChainHeader());
        foreach (var token in group.Tokens)
        {
            panel.Children.Add(CreateSemanticReferenceChainRow(token));
        }

        return panel;
    }

    private Control CreateSemanticReferenceChainHeader()
    {
        // Five columns: key, an Auto column, current reference, another Auto column, and a fixed
        // 112-wide value column. Rows are expected to use the same layout.
        var header = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("1.1*,Auto,1*,Auto,112"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 2)
        };

        AddSemanticReferenceHeaderCell(header, "Token Key", 0);
        // Empty header cells at columns 1 and 3 keep the header grid's cells matched to all five
        // columns.
        AddSemanticReferenceHeaderCell(header, string.Empty, 1);
        AddSemanticReferenceHeaderCell(header, "当前引用", 2);
        AddSemanticReferenceHeaderCell(header, string.Empty, 3);
        AddSemanticReferenceHeaderCell(header, "当前色值", 4);
        return header;
    }

    /// <summary>
    /// Adds a tertiary-colored, smaller-font cell to the given grid column, vertically centred.
    /// </summary>
    private void AddSemanticReferenceHeaderCell(Grid header, string text, int column)
    {
        var cell = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        cell.SetForegroundKey("Brush.TextTertiary");
        cell.SetFontSizeKey(FontKeys.Smaller);
        Grid.SetColumn(cell, column);
        header.Children.Add(cell);
    }
}
