/*
 * Holds the per-editor state objects behind the component library panel's pickers and combo boxes,
 * plus a few small static helpers. Each state class keeps the controls, choice lists and callbacks
 * for one editor, and exposes handlers that are attached to those controls' events. The metric and
 * reference selectors turn a picked item into a resource key, store it in the owner's
 * _localColorTokenValues, persist it through _appearanceSettingsManager and then call
 * RefreshCurrentComponentDesigner; their reset handlers remove and reset the same entries. The
 * current key is found by falling back to a default when the stored key is missing or not among
 * the offered choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using GalvaRia.UI;
using GalvaRia.Business.Appearance;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Builds the visual for one text variant; a null choice gives an empty label, and the name
    /// scope argument is not used.
    /// </summary>
    private static Control CreateComponentDesignerTextChoicePreview(ComponentTextVariantChoice? choice, INameScope nameScope)
    {
        return new FxTextBlock
        {
            Text = choice?.DisplayName ?? string.Empty,
            Foreground = new SolidColorBrush(PrimaryTextColor)
        };
    }

    /// <summary>
    /// Returns both keys of a binding, color key first, without filtering, so blank entries can
    /// appear and IsNonBlankKey is there to drop them.
    /// </summary>
    private static IEnumerable<string> GetBindingResourceKeys(ColorOverrideBinding binding)
    {
        return new string[] { binding.ColorKey, binding.BrushKey };
    }

    private static bool IsNonBlankKey(string key)
    {
        return !string.IsNullOrWhiteSpace(key);
    }

    private static DateTime GetReleaseCreatedAt(ThemeReleaseRecord release)
    {
        return release.CreatedAt;
    }

    /// <summary>
    /// Backs an inline icon picker: a search box filters a fixed key list shown in a list box
    /// inside a popup, and a pick closes the popup and reports the key.
    /// </summary>
    private sealed class InlineIconPickerState
    {
        /// <summary>
        /// Every field is dereferenced by the handlers, so all must be assigned before the search
        /// box or list raises events.
        /// </summary>
        public FxTextBox searchBox;
        public string[] allIconKeys;
        public FxListBox list;
        public Popup popup;
        public Action<string> onSelected;

        internal void ApplyFilter()
        {
            // The search text is trimmed, so a filter of only spaces behaves like no filter.
            string filter = searchBox.Text?.Trim() ?? string.Empty;
            IEnumerable<string> filteredKeys = allIconKeys
                .Where(key => string.IsNullOrWhiteSpace(filter) || key.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            IEnumerable<string> itemsSource;
            // The empty key stands for the empty-icon entry and is put first unless the filter is
            // non-blank and not part of the literal label in the condition. With an empty filter
            // the list is the empty key followed by every icon key; with a filter such as "arrow"
            // it holds only keys containing "arrow", matched without regard to case.
            if (!string.IsNullOrWhiteSpace(filter) && !"无图标".Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                itemsSource = filteredKeys;
            }
            else
            {
                List<string> keysWithEmpty = new List<string>();
                keysWithEmpty.Add(string.Empty);
                keysWithEmpty.AddRange(filteredKeys);
                itemsSource = keysWithEmpty;
            }
            list.ItemsSource = itemsSource;
        }

        internal void OnSearchTextChanged(object? _, TextChangedEventArgs __)
        {
            ApplyFilter();
        }

        internal void OnSelectionChanged(object? _, SelectionChangedEventArgs __)
        {
            // Closes the popup before calling back, so the callback sees the picker already
            // dismissed; a null or non-string selection does nothing.
            if (list.SelectedItem is string selectedKey)
            {
                popup.IsOpen = false;
                onSelected(selectedKey);
            }
        }
    }

    /// <summary>
    /// Drives a combo box over string choices through caller-supplied delegates for reading,
    /// applying and resetting the current key.
    /// </summary>
    private sealed class StringChoiceSelectorState
    {
        public IReadOnlyList<BasicStringChoiceDefinition> choices;
        public Func<string> getCurrentChoiceKey;
        public ComponentLibraryPanel owner;
        public FxComboBox selector;
        public Action<string> applyChoice;
        public Action resetChoice;

        /// <summary>
        /// When the current key is not among the choices, the first choice is used, so choices must
        /// not be empty.
        /// </summary>
        internal string GetSelectedChoiceKey()
        {
            if (!ComponentLibraryPanel.ContainsStringChoiceByResourceKey(choices, getCurrentChoiceKey()))
            {
                return choices[0].ResourceKey;
            }
            return getCurrentChoiceKey();
        }

        internal Control CreateChoiceItem(BasicStringChoiceDefinition choice, INameScope nameScope)
        {
            return new FxTextBlock
            {
                Text = ComponentLibraryPanel.FormatStringChoiceLabel(choice?.ResourceKey ?? string.Empty, choices),
                Foreground = new SolidColorBrush(ComponentLibraryPanel.PrimaryTextColor),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        internal void OnSelectionChanged(object? _, SelectionChangedEventArgs __)
        {
            // Changes are ignored while the owner's _isRefreshingEditor flag is set; otherwise
            // picking the key already in effect, compared without regard to case, returns early,
            // so setting SelectedItem through SyncSelection never writes anything.
            if (!owner._isRefreshingEditor && selector.SelectedItem is BasicStringChoiceDefinition selected)
            {
                if (string.Equals(selected.ResourceKey, GetSelectedChoiceKey(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                applyChoice(selected.ResourceKey);
            }
        }

        internal void SyncSelection()
        {
            selector.SelectedItem = ComponentLibraryPanel.FindStringChoiceByResourceKey(choices, GetSelectedChoiceKey());
        }

        internal void OnResetClicked(object? _, RoutedEventArgs __)
        {
            resetChoice();
        }
    }

    /// <summary>
    /// Edits one metric choice through a button that opens a list popup, showing the chosen key's
    /// label in a text block.
    /// </summary>
    private sealed class MetricChoiceSelectorState
    {
        public ComponentLibraryPanel owner;
        public string componentKey;
        public string propertyKey;
        public FxTextBlock label;
        public IReadOnlyList<BasicMetricChoiceDefinition> choices;
        public FxButton selectButton;
        public Panel selectHost;

        internal string GetCurrentChoiceKey()
        {
            // The current key comes from the owner for componentKey, not from
            // _localColorTokenValues, so the label reflects whatever the owner reports after apply
            // or reset.
            return owner.GetFxTextBlockBoldFontWeightKey(componentKey);
        }

        /// <summary>
        /// Updates the local cache, persists the key under propertyKey, refreshes the label, then
        /// redraws the designer so the preview uses the new value.
        /// </summary>
        internal void ApplyChoice(BasicMetricChoiceDefinition selected)
        {
            owner._localColorTokenValues[propertyKey] = selected.ResourceKey;
            owner._appearanceSettingsManager.SaveSemanticTokenRef(propertyKey, selected.ResourceKey);
            label.Text = ComponentLibraryPanel.FormatMetricChoiceLabel(selected.ResourceKey, choices);
            owner.RefreshCurrentComponentDesigner();
        }

        internal void OnSelectButtonClick(object? _, RoutedEventArgs __)
        {
            // A new popup, list and popup state are built on each click and added to selectHost
            // before being opened.
            MetricChoicePopupState popupState = new MetricChoicePopupState();
            popupState.owner = this;
            FxPopup fxPopup = new FxPopup
            {
                PlacementTarget = selectButton,
                Placement = PlacementMode.Bottom,
                IsLightDismissEnabled = true
            };
            popupState.popup = fxPopup;
            FxListBox fxListBox = new FxListBox();
            fxListBox.ItemsSource = choices;
            // The stored key is first resolved against the choices, so the list preselects a
            // matching entry even when the raw key is not one of them.
            fxListBox.SelectedItem = ComponentLibraryPanel.FindMetricChoiceByResourceKey(choices, ComponentLibraryPanel.ResolveMetricChoiceKey(GetCurrentChoiceKey(), choices));
            fxListBox.ItemTemplate = new FuncDataTemplate<BasicMetricChoiceDefinition>(CreateChoiceItem, false);
            FxBorder fxBorder = new FxBorder
            {
                Background = new SolidColorBrush(ComponentLibraryPanel.CardBackgroundColor),
                BorderBrush = new SolidColorBrush(ComponentLibraryPanel.DividerColor),
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(6.0)
            };
            fxBorder.Padding = new Thickness(2.0);
            fxBorder.Child = fxListBox;
            fxPopup.Child = fxBorder;
            // The list is read back through the popup's child; the selection handler is attached
            // only when that child is a Border holding a ListBox.
            if (popupState.popup.Child is Border border)
            {
                Control? child = border.Child;
                popupState.list = child as ListBox;
                if (popupState.list != null)
                {
                    popupState.list.SelectionChanged += popupState.OnListSelectionChanged;
                }
            }
            selectHost.Children.Add(popupState.popup);
            popupState.popup.IsOpen = true;
        }

        internal Control CreateChoiceItem(BasicMetricChoiceDefinition choice, INameScope nameScope)
        {
            return new FxTextBlock
            {
                Text = ComponentLibraryPanel.FormatMetricChoiceLabel(choice?.ResourceKey ?? string.Empty, choices),
                Foreground = new SolidColorBrush(ComponentLibraryPanel.PrimaryTextColor)
            };
        }

        internal void RefreshLabel()
        {
            label.Text = ComponentLibraryPanel.FormatMetricChoiceLabel(GetCurrentChoiceKey(), choices);
        }

        internal void OnResetClicked(object? _, RoutedEventArgs __)
        {
            // Reset drops the local value and the persisted reference, then recomputes the label
            // from the owner's current key.
            owner._localColorTokenValues.Remove(propertyKey);
            owner._appearanceSettingsManager.ResetSemanticTokenRef(propertyKey);
            label.Text = ComponentLibraryPanel.FormatMetricChoiceLabel(GetCurrentChoiceKey(), choices);
            owner.RefreshCurrentComponentDesigner();
        }
    }

    /// <summary>
    /// Links one opened metric popup back to its selector so a pick in the list applies the choice
    /// and closes the popup.
    /// </summary>
    private sealed class MetricChoicePopupState
    {
        public ListBox list;
        public FxPopup popup;
        public MetricChoiceSelectorState owner;

        internal void OnListSelectionChanged(object? _, SelectionChangedEventArgs __)
        {
            if (list.SelectedItem is BasicMetricChoiceDefinition selected)
            {
                popup.IsOpen = false;
                owner.ApplyChoice(selected);
            }
        }
    }

    /// <summary>
    /// Drives a combo box for a metric taken from a reference token; a pick stores both the token
    /// reference and a numeric metric override.
    /// </summary>
    private sealed class MetricReferenceSelectorState
    {
        public ComponentLibraryPanel owner;
        public string referenceTokenName;
        public IReadOnlyList<BasicMetricChoiceDefinition> choices;
        public string defaultChoice;
        public BasicMetricEditorDefinition editor;
        public FxComboBox selector;

        internal string GetSelectedChoiceKey()
        {
            string text;
            // Falls back to defaultChoice when no local value exists for the token or the stored
            // key is not one of the choices.
            if (!owner._localColorTokenValues.TryGetValue(referenceTokenName, out text) || !ComponentLibraryPanel.ContainsMetricChoiceByResourceKey(choices, text))
            {
                return defaultChoice;
            }
            return text;
        }

        internal Control CreateChoiceItem(BasicMetricChoiceDefinition choice, INameScope nameScope)
        {
            return new FxTextBlock
            {
                Text = ComponentLibraryPanel.FormatMetricChoiceLabel(choice?.ResourceKey ?? string.Empty, choices),
                Foreground = new SolidColorBrush(ComponentLibraryPanel.PrimaryTextColor),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        internal void ApplyChoice(BasicMetricChoiceDefinition selected)
        {
            // A NaN FixedValue means the number is looked up as a double under the choice's
            // resource key; otherwise the fixed number is used. A choice with FixedValue 4 saves 4
            // as the override, while one with NaN saves whatever its resource holds.
            double value = (double.IsNaN(selected.FixedValue) ? ResourceMap.FindResourceAs<double>(selected.ResourceKey) : selected.FixedValue);
            owner._localColorTokenValues[referenceTokenName] = selected.ResourceKey;
            owner._appearanceSettingsManager.SaveSemanticTokenRef(referenceTokenName, selected.ResourceKey);
            owner._appearanceSettingsManager.SaveMetricOverride(editor.ResourceKey, value);
            owner.RefreshCurrentComponentDesigner();
        }

        internal void OnSelectionChanged(object? _, SelectionChangedEventArgs __)
        {
            // Same guards as the string selector: ignored during an owner refresh, and no write
            // when the pick equals the key in effect, compared without regard to case.
            if (!owner._isRefreshingEditor && selector.SelectedItem is BasicMetricChoiceDefinition selected)
            {
                if (string.Equals(selected.ResourceKey, GetSelectedChoiceKey(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                ApplyChoice(selected);
            }
        }

        internal void SyncSelection()
        {
            selector.SelectedItem = ComponentLibraryPanel.FindMetricChoiceByResourceKey(choices, GetSelectedChoiceKey());
        }

        internal void OnResetClicked(object? _, RoutedEventArgs __)
        {
            // Reset clears the local token, the persisted reference and the metric override
            // together, so the designer goes back to the default value.
            owner._localColorTokenValues.Remove(referenceTokenName);
            owner._appearanceSettingsManager.ResetSemanticTokenRef(referenceTokenName);
            owner._appearanceSettingsManager.ResetMetricOverride(editor.ResourceKey);
            owner.RefreshCurrentComponentDesigner();
        }
    }

    private sealed partial class StringReferenceSelectorState
    {
        public ComponentLibraryPanel owner;
        public string referenceTokenName;
        public IReadOnlyList<BasicStringChoiceDefinition> choices;
        public string defaultChoice;
        public FxComboBox selector;

        internal string GetSelectedChoiceKey()
        {
            string text;
            // Falls back to defaultChoice when the token has no local value or its value is not
            // among the choices.
            if (!owner._localColorTokenValues.TryGetValue(referenceTokenName, out text) || !ComponentLibraryPanel.ContainsStringChoiceByResourceKey(choices, text))
            {
                return defaultChoice;
            }
            return text;
        }

        internal Control CreateChoiceItem(BasicStringChoiceDefinition choice, INameScope nameScope)
        {
            return new FxTextBlock
            {
                Text = ComponentLibraryPanel.FormatStringChoiceLabel(choice?.ResourceKey ?? string.Empty, choices),
                Foreground = new SolidColorBrush(ComponentLibraryPanel.PrimaryTextColor),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        internal void ApplyChoice(BasicStringChoiceDefinition selected)
        {
            // The local cache is written before persisting and refreshing, so the designer rebuild
            // reads the new key.
            owner._localColorTokenValues[referenceTokenName] = selected.ResourceKey;
            owner._appearanceSettingsManager.SaveSemanticTokenRef(referenceTokenName, selected.ResourceKey);
            owner.RefreshCurrentComponentDesigner();
        }
    }
}
