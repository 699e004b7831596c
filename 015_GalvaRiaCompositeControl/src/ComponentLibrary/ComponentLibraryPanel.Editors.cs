using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// Token-editor helpers of the component library panel: the business and appearance editor tabs,
/// metric rows, colour swatch buttons, the reference popup, and the lookups the evidence panel
/// uses (token definitions, downstream references, display values).
/// </summary>
internal sealed partial class ComponentLibraryPanel
{
    private Control BuildBusinessColorsTab()
    {
        var content = new FxStackPanel { Spacing = 10 };
        content.Children.Add(CreateSectionHeader(
            "业务颜色",
            "涨跌、链接、状态和菜单颜色；左侧编辑 token，右侧色块随当前值实时刷新。",
            ResetBusinessColorsTabDefaults));

        foreach (var group in ComponentLibraryDefinitionCatalog.BuildBusinessColorGroups())
        {
            if (group is ComponentLibrarySectionHeaderDefinition sectionHeader)
            {
                content.Children.Add(BuildSemanticSectionHeader(sectionHeader.Title));
                continue;
            }

            var card = BuildTokenGroupCard(group);
            if (group is not ComponentLibraryDirectTokenGroupDefinition directGroup)
            {
                content.Children.Add(card);
                continue;
            }

            // The swatch column recolours in place on every editor refresh.
            var (preview, refreshPreview) = BuildBusinessPreviewWithRefresh(directGroup);
            RegisterEditorTabRefresher(refreshPreview);
            var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,180"), ColumnSpacing = 12 };
            Grid.SetColumn(preview, 1);
            row.Children.Add(card);
            row.Children.Add(preview);
            content.Children.Add(row);
        }

        return content;
    }

    private Control BuildAppearanceTab()
    {
        var panel = new FxStackPanel
        {
            Spacing = 10,
            Width = 720,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // The reset callback restores every appearance metric listed in AppearanceMetricKeys.
        panel.Children.Add(CreateSectionHeader("外观", "圆角、描边、阴影和动效时长会写入全局度量资源。", ResetAppearanceTabDefaults));
        foreach (var resourceKey in AppearanceMetricKeys)
        {
            panel.Children.Add(CreateMetricEditorRow(resourceKey, resourceKey, DescribeAppearanceMetric(resourceKey)));
        }

        return panel;
    }

    private static string DescribeAppearanceMetric(string resourceKey)
    {
        string key = resourceKey.ToLowerInvariant();
        return key.StartsWith("duration.", StringComparison.Ordinal) ? "动效时长（毫秒）"
            : key.Contains("radius", StringComparison.Ordinal) ? "圆角"
            : key.Contains("border", StringComparison.Ordinal) ? "描边宽度"
            : key.Contains("shadow", StringComparison.Ordinal) ? "阴影"
            : resourceKey;
    }

    /// <summary>
    /// One numeric metric token row of the layout and appearance editors: the value box applies on
    /// Enter or focus loss, reset drops the override. Negative or non-numeric input is ignored.
    /// </summary>
    private Grid CreateMetricEditorRow(string displayTokenName, string resourceKey, string description)
    {
        var editor = new FxTextBox
        {
            Width = 112,
            Height = 28,
            Text = FormatDouble(ResourceMap.FindResourceAs<double>(resourceKey))
        };

        void Apply()
        {
            if (_isRefreshingEditor || !TryParseDouble(editor.Text, out var parsed) || parsed < 0)
            {
                return;
            }

            var historyBefore = CaptureWorkbenchSnapshot();
            _appearanceSettingsManager.SaveMetricOverride(resourceKey, parsed);
            CommitWorkbenchHistory("修改 " + displayTokenName, historyBefore);
            SchedulePreviewRefresh();
        }

        editor.LostFocus += (_, _) => Apply();
        editor.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Apply();
                e.Handled = true;
            }
        };
        RegisterEditorTabRefresher(() => editor.Text = FormatDouble(ResourceMap.FindResourceAs<double>(resourceKey)));

        var resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) =>
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            var historyBefore = CaptureWorkbenchSnapshot();
            _appearanceSettingsManager.ResetMetricOverride(resourceKey);
            editor.Text = FormatDouble(ResourceMap.FindResourceAs<double>(resourceKey));
            CommitWorkbenchHistory("重置 " + displayTokenName, historyBefore);
            SchedulePreviewRefresh();
        };

        return CreateTokenRow(displayTokenName, description, new Border { Width = 28 }, null, editor, resetButton);
    }

    /// <summary>
    /// The stored semantic reference of a key, or null when none is stored.
    /// </summary>
    private string? GetResourceReferenceKey(string referenceTokenName)
    {
        return _appearanceSettingsManager.GetSemanticTokenRefs().TryGetValue(referenceTokenName, out var reference)
               && !string.IsNullOrWhiteSpace(reference)
            ? reference
            : null;
    }

    /// <summary>
    /// Numeric value shown for a metric choice: its fixed value, or the current value of its
    /// resource when the choice has none (NaN).
    /// </summary>
    private static double ResolveMetricChoiceValue(BasicMetricChoiceDefinition choice)
    {
        if (!double.IsNaN(choice.FixedValue))
        {
            return choice.FixedValue;
        }

        return ResourceMap.TryFindResourceQuiet<double>(choice.ResourceKey, out var value) ? value : 0;
    }

    /// <summary>
    /// The font-weight key an FxTextBlock variant uses for bold text; bold when nothing is stored.
    /// </summary>
    private string GetFxTextBlockBoldFontWeight(string componentKey)
    {
        return GetResourceReferenceKey(GetFxTextBlockBoldFontWeightPropertyKey(componentKey)) ?? FontWeightKeys.Bold;
    }

    /// <summary>
    /// A light-dismiss popup listing metric choices with their values; picking one reports it and
    /// closes the popup, which then removes itself from its host.
    /// </summary>
    private Popup CreateMetricChoicePopup(
        Control placementTarget,
        string title,
        IReadOnlyList<BasicMetricChoiceDefinition> choices,
        Func<string> getCurrentChoiceKey,
        Action<BasicMetricChoiceDefinition> onSelected,
        Func<BasicMetricChoiceDefinition, string> getChoiceValueText)
    {
        var list = new FxListBox
        {
            MaxHeight = 320,
            ItemsSource = choices,
            SelectedItem = FindMetricChoiceByResourceKey(choices, getCurrentChoiceKey()),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<BasicMetricChoiceDefinition>((choice, _) =>
                new FxTextBlock
                {
                    Text = $"{choice.DisplayName} {getChoiceValueText(choice)} ({choice.ResourceKey})",
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                })
        };
        var header = new FxTextBlock { Text = title, Margin = new Thickness(4, 0, 4, 6) };
        header.SetForegroundKey("Brush.TextSecondary");
        header.SetFontSizeKey(FontKeys.Smaller);

        var popup = new Popup
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            Child = new FxBorder
            {
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Background = GetThemeBrush("SurfaceBrush"),
                BorderBrush = GetThemeBrush("BorderBrush"),
                MinWidth = 240,
                Child = new FxStackPanel { Children = { header, list } }
            }
        };
        // Registered after SelectedItem is set, so preselecting the current choice reports nothing.
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is BasicMetricChoiceDefinition choice)
            {
                onSelected(choice);
                popup.IsOpen = false;
            }
        };
        popup.Closed += (_, _) => (popup.Parent as Panel)?.Children.Remove(popup);
        return popup;
    }

    /// <summary>
    /// Shows the shared reference popup under <paramref name="anchor"/>, listing every raw palette
    /// token; picking one calls <paramref name="onSelect"/> with the token name.
    /// </summary>
    private void ShowTokenReferencePopup(Panel anchor, string? currentReference, Action<string> onSelect)
    {
        if (_tokenRefPopup is null)
        {
            _tokenRefListBox = new FxListBox { MaxHeight = 360, MinWidth = 260 };
            _tokenRefListBox.SelectionChanged += (_, _) =>
            {
                if (_tokenRefListBox.SelectedItem is string selected && _tokenRefPopup is { IsOpen: true })
                {
                    _tokenRefPopup.IsOpen = false;
                    _tokenRefOnSelect?.Invoke(selected);
                }
            };
            _tokenRefPopup = new Popup
            {
                Placement = PlacementMode.Bottom,
                IsLightDismissEnabled = true,
                Child = new FxBorder
                {
                    Padding = new Thickness(4),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1),
                    Background = GetThemeBrush("SurfaceBrush"),
                    BorderBrush = GetThemeBrush("BorderBrush"),
                    Child = _tokenRefListBox
                }
            };
        }

        // The popup moves into the host of the button that opened it.
        (_tokenRefPopup.Parent as Panel)?.Children.Remove(_tokenRefPopup);
        anchor.Children.Add(_tokenRefPopup);
        _tokenRefOnSelect = null;
        _tokenRefListBox!.ItemsSource = GetAllRawTokenNames();
        _tokenRefListBox.SelectedItem = GetAllRawTokenNames()
            .FirstOrDefault(name => string.Equals(name, currentReference, StringComparison.OrdinalIgnoreCase));
        _tokenRefOnSelect = onSelect;
        _tokenRefPopup.PlacementTarget = anchor;
        _tokenRefPopup.IsOpen = true;
    }

    /// <summary>
    /// A button showing a colour swatch; <paramref name="updateSwatch"/> recolours it.
    /// </summary>
    private static FxButton CreateColorSwatchButton(string colorText, out Action<string> updateSwatch)
    {
        var swatch = CreateColorSwatchVisual(colorText, out updateSwatch);
        return new FxButton
        {
            Content = swatch,
            Padding = new Thickness(2),
            MinWidth = 0,
            Size = GalvaRiaControlSize.Small,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
    }

    /// <summary>
    /// A brush showing the current colour of the first binding, transparent without bindings.
    /// </summary>
    private IBrush CreateBindingSwatchBrush(IReadOnlyList<ColorOverrideBinding> bindings)
    {
        return new SolidColorBrush(ResolveBindingSwatchColor(bindings));
    }

    /// <summary>
    /// Recolours swatch brushes made by <see cref="CreateBindingSwatchBrush"/> from the token's
    /// current bindings.
    /// </summary>
    private void UpdateAllBindingSwatches(string tokenName, IEnumerable<IBrush> brushes)
    {
        var color = ResolveBindingSwatchColor(ComponentLibraryColorBindingRegistry.GetBindings(tokenName));
        foreach (var brush in brushes.OfType<SolidColorBrush>())
        {
            brush.Color = color;
        }
    }

    private static Color ResolveBindingSwatchColor(IReadOnlyList<ColorOverrideBinding> bindings)
    {
        if (bindings.Count == 0)
        {
            return Colors.Transparent;
        }

        var text = GetCurrentColorValue(bindings[0].ColorKey, bindings[0].BrushKey);
        return TryNormalizeColor(text, out var normalized) ? Color.Parse(normalized) : Colors.Transparent;
    }

    /// <summary>
    /// Clears the local overrides of every derived token of <paramref name="baseTokenName"/>.
    /// </summary>
    private void ClearDerivedChildOverrides(string baseTokenName)
    {
        ClearDerivedChildOverrides(
            baseTokenName,
            GetDerivedTokenMap()
                .Where(item => string.Equals(item.Value.BaseTokenName, baseTokenName, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Key)
                .ToArray());
    }

    private void RefreshTokenDependencyState(params ComponentLibraryTokenDependency[] dependencies)
    {
        foreach (var dependency in dependencies)
        {
            RefreshTokenDependencyState(dependency);
        }
    }

    /// <summary>
    /// Applies the text of a raw palette tile: a valid colour different from the current value
    /// becomes the token's override; anything else restores the tile's text.
    /// </summary>
    private void TryApplyRawPaletteColorToken(string displayTokenName, string editTokenName, Func<string> currentValueProvider, string? text)
    {
        if (_isRefreshingEditor || string.IsNullOrWhiteSpace(text) || !TryNormalizeColor(text, out var normalized)
            || string.Equals(normalized, currentValueProvider(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _selectedPreviewTokenName = displayTokenName;
        ApplyColorTokenOverride(editTokenName, ComponentLibraryColorBindingRegistry.GetBindings(editTokenName), normalized);
    }

    /// <summary>
    /// Every token definition of the raw, semantic and business catalogues plus the bound
    /// component references, in that order.
    /// </summary>
    private IEnumerable<ComponentLibraryTokenDefinition> EnumerateTokenDefinitions()
    {
        return ComponentLibraryDefinitionCatalog.BuildRawColorGroups()
            .Concat(ComponentLibraryDefinitionCatalog.BuildSemanticColorGroups())
            .Concat(ComponentLibraryDefinitionCatalog.BuildBusinessColorGroups())
            .OfType<ComponentLibraryDirectTokenGroupDefinition>()
            .SelectMany(group => group.Tokens)
            .Concat(_boundReferenceTokens);
    }

    private ComponentLibraryTokenDefinition? FindTokenDefinition(string tokenName)
    {
        return EnumerateTokenDefinitions()
            .FirstOrDefault(token => string.Equals(token.TokenName, tokenName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tokens whose reference chain reaches <paramref name="tokenName"/>, plus its derived tokens.
    /// </summary>
    private IReadOnlyList<string> FindTokenInfluences(string tokenName)
    {
        var referencing = EnumerateTokenDefinitions()
            .Where(token => !string.Equals(token.TokenName, tokenName, StringComparison.OrdinalIgnoreCase)
                            && ReferenceChainContainsToken(token, tokenName))
            .Select(token => token.TokenName);
        var derived = GetDerivedTokenMap()
            .Where(item => string.Equals(item.Value.BaseTokenName, tokenName, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Key);
        return referencing.Concat(derived).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Colour text of a token for the evidence panel. With preferPending a pending preview colour
    /// wins; otherwise the default (preferPending false) or current value is resolved.
    /// </summary>
    private string ResolveColorDisplayValue(string tokenName, ComponentLibraryTokenDefinition? definition, bool preferPending)
    {
        if (preferPending && _pendingColorOverrides.TryGetValue(tokenName, out var pending) && !string.IsNullOrWhiteSpace(pending.Hex))
        {
            return pending.Hex;
        }

        if (definition is not null)
        {
            return preferPending ? ResolveCurrentTokenValue(definition) : ResolveDefinitionDefaultValue(definition);
        }

        return preferPending ? ResolveColorReference(tokenName) : ResolveDefaultColorReference(tokenName);
    }

    /// <summary>
    /// Current value of a non-colour token (metric, font, duration) as text; "--" when unknown.
    /// </summary>
    private static string ResolveMetricOrTextValue(string tokenName)
    {
        if (!ResourceMap.TryFindResourceQuiet<object>(tokenName, out var value) || value is null)
        {
            return "--";
        }

        return value switch
        {
            double number => FormatDouble(number),
            Thickness thickness => $"{FormatDouble(thickness.Left)},{FormatDouble(thickness.Top)},{FormatDouble(thickness.Right)},{FormatDouble(thickness.Bottom)}",
            CornerRadius radius => FormatDouble(radius.TopLeft),
            _ => value.ToString() ?? "--"
        };
    }

    private Control BuildComponentVariantColorStateRows(IReadOnlyList<BasicColorEditorDefinition> rows)
    {
        return CreateFlexibleTokenSectionCard(
            "颜色",
            rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            rows.Select(CreateBasicColorReferenceRow));
    }
}
