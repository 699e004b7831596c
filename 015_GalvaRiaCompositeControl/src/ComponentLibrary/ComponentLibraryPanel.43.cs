/*
 * Nested helper classes each hold a panel reference plus the controls of one editor row, and
 * supply the handlers and refresh methods that the panel wires to those controls. An edit writes
 * into the panel's shared maps (_localColorTokenValues, _liveItemConfigs, the variant-index and
 * colour-state maps). Where a row persists its edit, it does so through the appearance settings
 * manager, and then the panel is asked to rebuild a preview or the designer. Refresh methods read
 * those same maps back, so that labels, swatches and combo selections show the stored state.
 * Selection handlers check the panel's _isRefreshingEditor flag so that programmatic refreshes do
 * not write back. Selected-token highlighting compares _selectedPreviewTokenName
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    private sealed partial class xk
    {
        /// <summary>
        /// fmo is called only for a real user pick. Events during an editor refresh are ignored, as
        /// are items that are not string choices and a choice whose ResourceKey already equals
        /// fmm() ignoring case.
        /// </summary>
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Without this guard, RefreshSelection assigning SelectedItem would re-enter here and
            // call fmo with the value that was just displayed.
            if (fml._isRefreshingEditor)
                return;
            if (selector.SelectedItem is not BasicStringChoiceDefinition choice)
                return;
            if (string.Equals(choice.ResourceKey, fmm(), StringComparison.OrdinalIgnoreCase))
                return;
            fmo(choice);
        }

        /// <summary>
        /// Whatever FindStringChoiceByResourceKey returns is assigned directly; the
        /// SelectionChanged event this raises is absorbed by the guards in OnSelectionChanged.
        /// </summary>
        internal void RefreshSelection()
        {
            selector.SelectedItem = FindStringChoiceByResourceKey(choices, fmm());
        }

        /// <summary>
        /// Removes the local entry and resets the stored ref before redrawing, so neither the
        /// in-memory map nor the settings manager still holds the override when the designer
        /// rebuilds.
        /// </summary>
        internal void OnResetClick(object sender, RoutedEventArgs e)
        {
            fml._localColorTokenValues.Remove(referenceTokenName);
            fml._appearanceSettingsManager.ResetSemanticTokenRef(referenceTokenName);
            fml.RefreshCurrentComponentDesigner();
        }
    }

    /// <summary>
    /// Edits which text variant a component uses. The choice is stored under variantReferenceKey
    /// both in the panel's local map and through the settings manager, and is picked from a popup
    /// list under selectButton.
    /// </summary>
    private sealed class ComponentTextVariantSelector
    {
        public ComponentLibraryPanel panel;
        public string variantReferenceKey;
        public IReadOnlyList<ComponentTextVariantChoice> choices;
        public BasicComponentVariantOption option;
        public FxTextBlock label;
        public FxButton selectButton;
        public Avalonia.Controls.Panel selectHost;

        /// <summary>
        /// A stored key counts only if some choice's ComponentKey matches it ignoring case. With
        /// stored "Body" and choices {"Title","Caption"} the result is "", the same as having no
        /// entry. When it matches, the stored spelling is returned, not the choice's.
        /// </summary>
        internal string GetCurrentVariantKey()
        {
            string storedKey;
            if (!panel._localColorTokenValues.TryGetValue(variantReferenceKey, out storedKey) || !choices.Any(choice => string.Equals(choice.ComponentKey, storedKey, StringComparison.OrdinalIgnoreCase)))
                return string.Empty;
            return storedKey;
        }

        /// <summary>
        /// Writes the local map first, then persists and applies the metric references for
        /// option.ComponentKey. The designer refresh comes last, so it runs after every write
        /// above.
        /// </summary>
        internal void ApplyVariant(ComponentTextVariantChoice selected)
        {
            panel._localColorTokenValues[variantReferenceKey] = selected.ComponentKey;
            panel._appearanceSettingsManager.SaveSemanticTokenRef(variantReferenceKey, selected.ComponentKey);
            panel.ApplyComponentTextVariantMetricReferences(option.ComponentKey, selected.ComponentKey);
            label.Text = FormatComponentTextVariantLabel(selected.ComponentKey);
            panel.RefreshCurrentComponentDesigner();
        }

        /// <summary>
        /// Each click creates a new popup, list and item template, adds that popup to selectHost
        /// and opens it; light dismiss closes it on an outside click.
        /// </summary>
        internal void OnSelectButtonClick(object sender, RoutedEventArgs e)
        {
            FxPopup popup = new FxPopup() { PlacementTarget = selectButton, Placement = PlacementMode.Bottom, IsLightDismissEnabled = true };
            FxBorder popupBorder = new FxBorder() { Background = new SolidColorBrush(CardBackgroundColor, 1.0), BorderBrush = new SolidColorBrush(DividerColor, 1.0), BorderThickness = new Thickness(1.0), CornerRadius = new CornerRadius(6.0) };
            popupBorder.Padding = new Thickness(2.0);
            FxListBox choiceList = new FxListBox();
            choiceList.ItemsSource = choices;
            // When no choice matches the current key (including when GetCurrentVariantKey returns
            // ""), FirstOrDefault gives null and the list opens with nothing selected.
            choiceList.SelectedItem = choices.FirstOrDefault(IsCurrentChoice);
            choiceList.ItemTemplate = new FuncDataTemplate<ComponentTextVariantChoice>(wy.exe.fel, false);
            popupBorder.Child = choiceList;
            popup.Child = popupBorder;

            // The list is found again through type checks on the popup's content. The pick handler
            // is attached only when the child is an Avalonia Border holding a ListBox; otherwise
            // the popup opens but picks do nothing.
            if (popup.Child is Avalonia.Controls.Border border)
            {
                Avalonia.Controls.ListBox list = border.Child as Avalonia.Controls.ListBox;
                if (list != null)
                {
                    // The handler is attached after the preselection above, so setting
                    // SelectedItem there does not trigger ApplyVariant.
                    list.SelectionChanged += (_, _) =>
                    {
                        if (list.SelectedItem is ComponentTextVariantChoice selected)
                        {
                            // Closes the popup before applying, so the designer refresh that
                            // ApplyVariant starts runs with the popup already closed.
                            popup.IsOpen = false;
                            ApplyVariant(selected);
                        }
                    };
                }
            }
            // The popup is placed under selectHost before IsOpen is set, so it has a parent in the
            // tree when it opens.
            selectHost.Children.Add(popup);
            popup.IsOpen = true;
        }

        internal bool IsCurrentChoice(ComponentTextVariantChoice choice)
        {
            return string.Equals(choice.ComponentKey, GetCurrentVariantKey(), StringComparison.OrdinalIgnoreCase);
        }

        internal void RefreshLabel()
        {
            label.Text = FormatComponentTextVariantLabel(GetCurrentVariantKey());
        }

        /// <summary>
        /// Resetting is delegated to the panel using option.ComponentKey. The label is then set
        /// straight to the empty-key text instead of re-reading the current key.
        /// </summary>
        internal void OnResetClick(object sender, RoutedEventArgs e)
        {
            panel.ResetComponentTextVariant(option.ComponentKey);
            label.Text = FormatComponentTextVariantLabel(string.Empty);
            panel.RefreshCurrentComponentDesigner();
        }
    }

    /// <summary>
    /// Supplies preview controls for one item config. Each builder reads the live config stored
    /// under displayName and falls back to defaultConfig until an edit stores an entry there.
    /// </summary>
    private sealed class ItemConfigPreviewSource
    {
        public ComponentLibraryPanel panel;
        public string displayName;
        public FxItemConfig defaultConfig;

        internal FxItemConfig GetConfig()
        {
            FxItemConfig config;
            if (!panel._liveItemConfigs.TryGetValue(displayName, out config))
                return defaultConfig;
            return config;
        }

        internal Avalonia.Controls.Control BuildComboBoxPreview(bool disabled)
        {
            return BuildItemConfigComboBoxPreview(GetConfig(), disabled);
        }

        internal Avalonia.Controls.Control BuildListBoxPreview(bool disabled)
        {
            return BuildItemConfigListBoxPreview(GetConfig(), disabled);
        }

        internal Avalonia.Controls.Control BuildContextMenuPreview(bool disabled)
        {
            return CreateItemConfigContextMenuSurfacePreview(GetConfig(), disabled);
        }

        /// <summary>
        /// Passes the same displayName key and defaultConfig that GetConfig uses, along with the
        /// caller's preview-refresh callback.
        /// </summary>
        internal Avalonia.Controls.Control BuildCustomPanel(Action refreshPreview)
        {
            return panel.BuildItemConfigCustomPanel(displayName, defaultConfig, refreshPreview);
        }
    }

    /// <summary>
    /// Every setter copies the current config with one property replaced, using a with-expression,
    /// stores the copy under configKey and refreshes the preview. Unedited configs read as
    /// defaultConfig, and resets copy single fields back from it.
    /// </summary>
    private sealed class ItemConfigEditorState
    {
        public ComponentLibraryPanel panel;
        public string configKey;
        public FxItemConfig defaultConfig;
        public Action refreshPreview;

        internal FxItemConfig GetConfig()
        {
            FxItemConfig config;
            if (!panel._liveItemConfigs.TryGetValue(configKey, out config))
                return defaultConfig;
            return config;
        }

        /// <summary>
        /// The shared write path: the map is updated before refreshPreview runs, so the rebuilt
        /// preview's GetConfig sees the new value.
        /// </summary>
        internal void SetConfig(FxItemConfig next)
        {
            panel._liveItemConfigs[configKey] = next;
            refreshPreview();
        }

        internal string GetCheckPlacement()
        {
            return GetConfig().CheckPlacement.ToString();
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive in this overload. Unparsable text such as "Leftt" is
        /// dropped with no store and no refresh. A numeric string such as "7" parses even if no
        /// member has that value.
        /// </summary>
        internal void SetCheckPlacement(string value)
        {
            FxItemCheckPlacement placement;
            if (Enum.TryParse<FxItemCheckPlacement>(value, out placement))
                SetConfig(GetConfig() with { CheckPlacement = placement });
        }

        internal void ResetCheckPlacement()
        {
            SetConfig(GetConfig() with { CheckPlacement = defaultConfig.CheckPlacement });
        }

        /// <summary>
        /// An empty or null icon key is stored as null, so an empty selection never lands in the
        /// config as "".
        /// </summary>
        internal void SetLeadingIcon(string iconKey)
        {
            SetConfig(GetConfig() with { LeadingIconKey = string.IsNullOrEmpty(iconKey) ? null : iconKey });
        }

        internal void ResetLeadingIcon()
        {
            SetConfig(GetConfig() with { LeadingIconKey = defaultConfig.LeadingIconKey });
        }

        /// <summary>
        /// The foreground getter and setter convert between null and "": null reads back as "", and
        /// "" is written as null, so a UI bound to strings round-trips cleanly.
        /// </summary>
        internal string GetForegroundKey()
        {
            return GetConfig().ForegroundKey ?? string.Empty;
        }

        internal void SetForegroundKey(string value)
        {
            SetConfig(GetConfig() with { ForegroundKey = string.IsNullOrEmpty(value) ? null : value });
        }

        internal void ResetForegroundKey()
        {
            SetConfig(GetConfig() with { ForegroundKey = defaultConfig.ForegroundKey });
        }

        internal string GetSelectedForegroundKey()
        {
            return GetConfig().SelectedForegroundKey ?? string.Empty;
        }

        internal void SetSelectedForegroundKey(string value)
        {
            SetConfig(GetConfig() with { SelectedForegroundKey = string.IsNullOrEmpty(value) ? null : value });
        }

        internal void ResetSelectedForegroundKey()
        {
            SetConfig(GetConfig() with { SelectedForegroundKey = defaultConfig.SelectedForegroundKey });
        }

        /// <summary>
        /// The metric keys (font size, weight, padding, corner radius, height) are stored and
        /// returned exactly as given, with no empty-to-null mapping; callers such as
        /// MetricChoiceSelector pass null themselves.
        /// </summary>
        internal string GetFontSizeKey()
        {
            return GetConfig().FontSizeKey;
        }

        internal void SetFontSizeKey(string value)
        {
            SetConfig(GetConfig() with { FontSizeKey = value });
        }

        internal string GetFontWeightKey()
        {
            return GetConfig().FontWeightKey;
        }

        internal void SetFontWeightKey(string value)
        {
            SetConfig(GetConfig() with { FontWeightKey = value });
        }

        internal string GetPaddingXKey()
        {
            return GetConfig().PaddingXKey;
        }

        internal void SetPaddingXKey(string value)
        {
            SetConfig(GetConfig() with { PaddingXKey = value });
        }

        internal string GetPaddingYKey()
        {
            return GetConfig().PaddingYKey;
        }

        internal void SetPaddingYKey(string value)
        {
            SetConfig(GetConfig() with { PaddingYKey = value });
        }

        internal string GetCornerRadiusKey()
        {
            return GetConfig().CornerRadiusKey;
        }

        internal void SetCornerRadiusKey(string value)
        {
            SetConfig(GetConfig() with { CornerRadiusKey = value });
        }

        internal string GetHeightKey()
        {
            return GetConfig().HeightKey;
        }

        internal void SetHeightKey(string value)
        {
            SetConfig(GetConfig() with { HeightKey = value });
        }
    }

    /// <summary>
    /// Connects a combo box to a metric key through the getValue and setValue delegates. nullChoice
    /// stands for having no key and is used whenever the stored key is empty or not in choices.
    /// </summary>
    private sealed class MetricChoiceSelector
    {
        public Func<string> getValue;
        public BasicMetricChoiceDefinition nullChoice;
        public List<BasicMetricChoiceDefinition> choices;
        public ComponentLibraryPanel panel;
        public FxComboBox selector;
        public Action<string> setValue;
        public string defaultKey;

        /// <summary>
        /// An empty value, or a key FindMetricChoiceByResourceKey cannot find, yields nullChoice,
        /// so the combo shows its entry instead of being blank.
        /// </summary>
        internal BasicMetricChoiceDefinition GetCurrentChoice()
        {
            string currentValue = getValue();
            if (string.IsNullOrEmpty(currentValue))
                return nullChoice;
            return FindMetricChoiceByResourceKey(choices, currentValue) ?? nullChoice;
        }

        /// <summary>
        /// A null choice or one with an empty ResourceKey is labelled with nullChoice.DisplayName;
        /// any other choice is formatted against the full choices list.
        /// </summary>
        internal string FormatChoice(BasicMetricChoiceDefinition choice)
        {
            if (choice == null || string.IsNullOrEmpty(choice.ResourceKey))
                return nullChoice.DisplayName;
            return FormatMetricChoiceLabel(choice.ResourceKey, choices);
        }

        internal Avalonia.Controls.Control BuildChoiceItem(BasicMetricChoiceDefinition choice, INameScope nameScope)
        {
            return new FxTextBlock() { Text = FormatChoice(choice), Foreground = new SolidColorBrush(PrimaryTextColor, 1.0), TextTrimming = TextTrimming.CharacterEllipsis };
        }

        /// <summary>
        /// Same guards as the string selector. Picking the empty choice calls setValue(null), and
        /// re-picking the current key (ignoring case) does nothing.
        /// </summary>
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (panel._isRefreshingEditor)
                return;
            if (selector.SelectedItem is not BasicMetricChoiceDefinition choice)
                return;
            string currentValue = getValue();
            if (string.Equals(choice.ResourceKey, currentValue, StringComparison.OrdinalIgnoreCase))
                return;
            setValue(string.IsNullOrEmpty(choice.ResourceKey) ? null : choice.ResourceKey);
        }

        internal void RefreshSelection()
        {
            selector.SelectedItem = GetCurrentChoice();
        }

        /// <summary>
        /// defaultKey is passed through unchanged, so a null default resets the stored key to null.
        /// </summary>
        internal void OnResetClick(object sender, RoutedEventArgs e)
        {
            setValue(defaultKey);
        }
    }

    /// <summary>
    /// Holds one variant tab's hosts. Selecting a variant records its index for tabKey and rebuilds
    /// the preview, colour and metric hosts for it.
    /// </summary>
    private sealed class VariantTabState
    {
        public IReadOnlyList<BasicComponentVariantOption> variants;
        public ComponentLibraryPanel panel;
        public string tabKey;
        public FxContentControl previewHost;
        public string tabName;
        public FxContentControl colorHost;
        public FxContentControl metricHost;
        public List<Action<int>> selectorStateRefreshers;

        internal void SelectVariant(int index)
        {
            // Out-of-range indices are clamped: with 3 variants, 5 becomes 2 and -1 becomes 0.
            // With an empty list, max is -1 below min 0, and Math.Clamp throws ArgumentException.
            index = Math.Clamp(index, 0, variants.Count - 1);
            panel._basicComponentVariantIndices[tabKey] = index;
            BasicComponentVariantOption option = variants[index];
            previewHost.Content = panel.BuildVariantPreviewPanel(tabName, option);
            if (option.BuildCustomPanel != null)
            {
                // The closure captures this call's option, so a custom panel's refresh rebuilds
                // the preview for the same variant even after later selections.
                Action refreshPreview = () =>
                {
                    previewHost.Content = panel.BuildVariantPreviewPanel(tabName, option);
                };
                colorHost.Content = option.BuildCustomPanel(refreshPreview);
                // Custom-panel variants take over the colour host, and the metric host is cleared
                // to an empty border.
                metricHost.Content = new FxBorder();
            }
            else
            {
                colorHost.Content = panel.BuildVariantColorPanel(option);
                metricHost.Content = panel.BuildVariantMetricPanel(option);
            }
            // Each refresher receives the clamped index, not the one passed in.
            foreach (Action<int> refresher in selectorStateRefreshers)
                refresher(index);
        }
    }

    /// <summary>
    /// Runs the Figma token generation command from the path typed in the governance panel,
    /// disabling the button while it runs.
    /// </summary>
    private sealed class FigmaTokenGenerateHandler
    {
        public ComponentLibraryPanel panel;
        public FxButton button;

        /// <summary>
        /// An async void event handler: exceptions from the run are caught below and shown as a
        /// status rather than escaping to the dispatcher.
        /// </summary>
        internal async void OnGenerateClick(object sender, RoutedEventArgs e)
        {
            // A missing text box or null text becomes "", which the whitespace check turns into a
            // warning status without running anything.
            string figmaPath = panel._governanceFigmaTokenPathBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(figmaPath))
            {
                panel.SetGovernanceToolStatus("请先选择 Figma token JSON 文件。", "Brush.StatusWarning100");
                return;
            }
            // Disabled before the await and re-enabled in finally, so success, failure and
            // exceptions all restore the button.
            button.IsEnabled = false;
            try
            {
                bool apply = (panel._governanceApplyFigmaTokensCheckBox?.IsChecked).GetValueOrDefault();
                // With apply checked, the command becomes figma-generate --figma <quoted path>
                // --output artifacts/ui-token-generated --apply; unchecked, the trailing flag is
                // omitted.
                string applyArgument = apply ? " --apply" : string.Empty;
                await panel.RunToolbenchAsync("生成 Token", "figma-generate --figma " + QuoteCommandArgument(figmaPath) + " --output artifacts/ui-token-generated" + applyArgument);
            }
            catch (Exception ex)
            {
                panel.SetGovernanceToolStatus("生成 Token 失败：" + ex.Message, "Brush.StatusError100");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }
    }

    private sealed class TokenChipState
    {
        public ComponentLibraryPanel panel;
        public ComponentLibraryTokenDefinition token;
        public FxBorder chip;
        public SolidColorBrush accentBrush;

        /// <summary>
        /// Reads the value through the panel each time rather than caching it, so Refresh reflects
        /// overrides made elsewhere.
        /// </summary>
        internal string GetCurrentValue()
        {
            return panel.ResolveCurrentTokenValue(token);
        }

        internal void OnChipPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a left-button press selects the token; other buttons are ignored.
            if (e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed)
                panel.SelectPreviewToken(token.TokenName, token.Description);
        }

        internal void Refresh()
        {
            // Changes the Color of the existing accent brush instead of assigning a new brush, so
            // every element already using accentBrush updates; PrimaryTextColor is passed as the
            // second argument to ResolvePreviewColor.
            accentBrush.Color = panel.ResolvePreviewColor(GetCurrentValue(), PrimaryTextColor);
            bool isSelected = string.Equals(panel._selectedPreviewTokenName, token.TokenName, StringComparison.OrdinalIgnoreCase);
            chip.Background = GalvaRia.UI.Themes.Brushes[isSelected ? "Brush.SurfaceHover" : "Brush.SurfacePrimary"];
            chip.BorderBrush = GalvaRia.UI.Themes.Brushes[isSelected ? "Brush.BorderActive" : "Brush.Border04"];
        }
    }

    /// <summary>
    /// Edits one colour token through a text box, a colour picker and a reset button. Valid edits
    /// go to the panel as an override for editTokenName across bindings, and the tile, value text
    /// and swatch are then redrawn.
    /// </summary>
    private sealed class ColorTokenEditorState
    {
        public Func<string> currentValueProvider;
        public ComponentLibraryPanel panel;
        public Avalonia.Controls.TextBox editor;
        public Action<string> updateSwatch;
        public string editTokenName;
        public ColorOverrideBinding[] bindings;
        public FxBorder tile;
        public string displayTokenName;
        public string description;
        public Action<string> onApplied;
        public FxTextBlock valueText;

        /// <summary>
        /// Returns the normalized form when the provider's value parses as a colour; otherwise the
        /// raw value is returned unchanged.
        /// </summary>
        internal string GetCurrentValue()
        {
            string currentValue = currentValueProvider();
            string normalized;
            if (!TryNormalizeColor(currentValue, out normalized))
                return currentValue;
            return normalized;
        }

        /// <summary>
        /// A null or blank result from the picker is treated as cancelled and applies nothing.
        /// </summary>
        internal async void OnPickColorClick(object sender, RoutedEventArgs e)
        {
            string picked = await panel.ShowColorPickerAsync(GetCurrentValue());
            if (!string.IsNullOrWhiteSpace(picked))
                ApplyValue(picked);
        }

        internal void OnEditorLostFocus(object sender, FocusChangedEventArgs e)
        {
            ApplyValue(editor.Text);
        }

        /// <summary>
        /// Return commits the text. Escape restores the editor text and swatch to the current value
        /// without applying anything. All other keys are left to the text box.
        /// </summary>
        internal void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ApplyValue(editor.Text);
                return;
            }
            if (e.Key != Key.Escape)
                return;
            editor.Text = GetCurrentValue();
            updateSwatch(editor.Text);
        }

        internal void OnResetClick(object sender, RoutedEventArgs e)
        {
            panel.ResetColorTokenOverride(editTokenName, bindings);
            Refresh();
        }

        internal void OnTilePointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed)
                panel.SelectPreviewToken(displayTokenName, description);
        }

        /// <summary>
        /// Input that does not parse only triggers Refresh. On Return the editor still has focus,
        /// so its invalid text stays while valueText and the swatch show the current value. A value
        /// equal to the current one, ignoring case, skips both the override and onApplied.
        /// </summary>
        internal void ApplyValue(string rawValue)
        {
            string normalized;
            if (!TryNormalizeColor(rawValue, out normalized))
            {
                Refresh();
                return;
            }
            if (!string.Equals(GetCurrentValue(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                panel.ApplyColorTokenOverride(editTokenName, bindings, normalized);
                onApplied?.Invoke(normalized);
            }
            Refresh();
        }

        internal void Refresh()
        {
            string currentValue = GetCurrentValue();
            valueText.Text = currentValue;
            // A focused editor is not overwritten, so a refresh from elsewhere cannot replace text
            // the user is still typing.
            if (editor != null && !editor.IsFocused)
                editor.Text = currentValue;
            updateSwatch(currentValue);
            bool isSelected = string.Equals(panel._selectedPreviewTokenName, displayTokenName, StringComparison.OrdinalIgnoreCase);
            tile.Background = GalvaRia.UI.Themes.Brushes[isSelected ? "Brush.SurfaceHover" : "Brush.SurfacePrimary"];
            tile.BorderBrush = GalvaRia.UI.Themes.Brushes[isSelected ? "Brush.BorderActive" : "Brush.Border04"];
        }
    }

    /// <summary>
    /// Shows which colour reference a token points to and the value that reference resolves to, and
    /// highlights the row when its token is the selected preview token.
    /// </summary>
    private sealed class ColorReferenceRowState
    {
        public ComponentLibraryPanel panel;
        public ComponentLibraryTokenDefinition token;
        public FxGrid row;
        public FxTextBlock referenceText;
        public FxTextBlock valueText;
        public Action<string> updateSwatch;

        internal string GetReferenceKey()
        {
            return panel.GetCurrentReferenceKey(token);
        }

        internal string GetResolvedValue()
        {
            return panel.ResolveColorReference(GetReferenceKey());
        }

        internal void OnRowPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
                panel.SelectPreviewToken(token.TokenName, token.Description);
        }

        /// <summary>
        /// The reference key is read twice, once inside GetResolvedValue and once for the label;
        /// both reads go through the panel's current state.
        /// </summary>
        internal void Refresh()
        {
            string resolvedValue = GetResolvedValue();
            referenceText.Text = GetReferenceKey();
            valueText.Text = resolvedValue;
            updateSwatch(resolvedValue);
            RefreshSelectionHighlight();
        }

        internal void RefreshSelectionHighlight()
        {
            bool isSelected = string.Equals(panel._selectedPreviewTokenName, token.TokenName, StringComparison.OrdinalIgnoreCase);
            IBrush background;
            // Unselected rows are transparent rather than using a surface brush, so the row blends
            // with its card.
            if (!isSelected)
                background = Brushes.Transparent;
            else
                background = GalvaRia.UI.Themes.Brushes["Brush.SurfaceQuaternary"];
            row.Background = background;
        }
    }

    /// <summary>
    /// Switches which visual-state group of colour rows is shown for one variant, remembering the
    /// choice per component key and marking the active state button.
    /// </summary>
    private sealed class ColorStateGroupSelector
    {
        public IReadOnlyList<ComponentVariantColorStateGroup> stateGroups;
        public ComponentLibraryPanel panel;
        public BasicComponentVariantOption option;
        public List<FxButton> buttons;
        public FxContentControl rowsHost;

        internal void SelectState(ComponentVariantVisualState state)
        {
            // A state with no group falls back to the first group, and that group's State is what
            // gets stored. An empty stateGroups makes stateGroups[0] throw.
            ComponentVariantColorStateGroup selectedGroup = stateGroups.FirstOrDefault(group => group.State == state) ?? stateGroups[0];
            panel._basicComponentColorStateSelections[option.ComponentKey] = selectedGroup.State;
            foreach (FxButton stateButton in buttons)
            {
                // Buttons are matched by a ComponentVariantVisualState in their Tag; a button with
                // any other Tag is styled as not selected.
                bool isSelected = stateButton.Tag is ComponentVariantVisualState buttonState && buttonState == selectedGroup.State;
                stateButton.Variant = isSelected ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Tertiary;
            }
            // The row count is formatted with the invariant culture for the card header, and each
            // row is built by CreateBasicColorReferenceRow.
            rowsHost.Content = panel.CreateFlexibleTokenSectionCard(selectedGroup.Title, selectedGroup.Rows.Count.ToString(CultureInfo.InvariantCulture), selectedGroup.Rows.Select<BasicColorEditorDefinition, Avalonia.Controls.Control>(panel.CreateBasicColorReferenceRow));
        }
    }
}
