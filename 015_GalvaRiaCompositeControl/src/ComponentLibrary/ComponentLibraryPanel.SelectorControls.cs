/*
 * Builds the editor rows of the component library panel: icon pickers, string and metric
 * dropdowns, a bold toggle, a font-weight picker and free numeric metric fields. Each builder
 * creates a value control and wires its handlers to save or reset through
 * _appearanceSettingsManager or through caller-supplied delegates. Most builders register a
 * refresher with RegisterEditorTabRefresher, so the control re-reads the current value when the
 * editor tab is refreshed. Several handlers return early while _isRefreshingEditor is set, which
 * keeps refresher-driven changes from being written back as edits. Every builder ends in
 * CreateBasicPropertyRow, which lays out label, value control and reset control in one
 * three-column grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Builds a row whose button shows the icon key and opens a searchable popup of icon keys. The
    /// preview and the key that marks the popup's selection are the selectedIconKey captured when
    /// the row is built; nothing in this method changes them after applyIcon runs.
    /// </summary>
    private Grid CreateIconSelector(
        string title,
        string tokenName,
        string? selectedIconKey,
        Action<string> applyIcon,
        Action resetIcon,
        bool allowClear)
    {
        // Hidden rather than left empty when there is no key, so only the placeholder text shows
        // in the button.
        var iconPreview = new GalvaRiaIcon(selectedIconKey)
        {
            Width = 16,
            Height = 16,
            SizePattern = IconSizePattern.Middle,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = !string.IsNullOrWhiteSpace(selectedIconKey),
        };

        // MaxWidth 360 inside a 420-wide button leaves room for the 16-pixel icon, the 8-pixel
        // spacing and the padding before the ellipsis trims long keys.
        var textPreview = new FxTextBlock
        {
            Text = string.IsNullOrWhiteSpace(selectedIconKey) ? "无图标" : selectedIconKey,
            Foreground = new SolidColorBrush(PrimaryTextColor),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 360,
        };

        var selectButton = new FxButton
        {
            Width = 420,
            MinWidth = 420,
            Height = 28,
            Padding = new Thickness(8, 0),
            Background = new SolidColorBrush(SurfaceBackgroundColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    iconPreview,
                    textPreview,
                },
            },
        };

        // The popup is added to this panel next to the button, so it is in the tree before it is
        // opened.
        var selectHost = new Panel();
        selectHost.Children.Add(selectButton);

        selectButton.Click += (_, _) =>
        {
            // A new popup is built and added to selectHost on every click, then opened after it
            // has been attached.
            var popup = CreateIconResourcePopup(
                placementTarget: selectButton,
                selectedIconKey: selectedIconKey,
                onSelected: applyIcon);
            selectHost.Children.Add(popup);
            popup.IsOpen = true;
        };

        var resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) => resetIcon();

        // When allowClear is false, clearButton stays null and CreateBasicPropertyRow puts the
        // select host alone in the value column.
        FxButton? clearButton = null;
        if (allowClear)
        {
            clearButton = CreateActionButton("清空");
            // Clearing sends an empty key through applyIcon, which is a separate path from
            // resetIcon.
            clearButton.Click += (_, _) => applyIcon(string.Empty);
        }

        return CreateBasicPropertyRow(title, tokenName, selectHost, resetButton, clearButton);
    }

    /// <summary>
    /// Returns an unopened, light-dismiss popup below placementTarget with a search box over a list
    /// of icon keys; picking any key passes it to onSelected and closes the popup.
    /// </summary>
    private Popup CreateIconResourcePopup(
        Control placementTarget,
        string? selectedIconKey,
        Action<string> onSelected)
    {
        var searchBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Search,
            Width = 360,
            PlaceholderText = "搜索图标资源 Key",
        };

        var list = new FxListBox
        {
            Background = new SolidColorBrush(CardBackgroundColor),
            MaxHeight = 320,
            MinWidth = 420,
            SelectedItem = selectedIconKey,
            ItemTemplate = new FuncDataTemplate<string>((iconKey, _) =>
            {
                return new FxStackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new GalvaRiaIcon(iconKey)
                        {
                            Width = 16,
                            Height = 16,
                            SizePattern = IconSizePattern.Middle,
                            IsHitTestVisible = false,
                            VerticalAlignment = VerticalAlignment.Center,
                            IsVisible = !string.IsNullOrWhiteSpace(iconKey),
                        },
                        new FxTextBlock
                        {
                            Text = string.IsNullOrWhiteSpace(iconKey) ? "无图标" : iconKey,
                            Foreground = new SolidColorBrush(PrimaryTextColor),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                };
            }),
        };

        // The key set is built once per popup, and every filter pass runs over this same array.
        var allIconKeys = GetAllIconResourceKeys();

        // Matches the trimmed keyword anywhere in a key, ignoring case; for example, "left" keeps
        // "ArrowLeft". A null, empty or whitespace keyword restores the full list. Each pass
        // assigns a new List as ItemsSource.
        void ApplyFilter()
        {
            var keyword = searchBox.Text?.Trim();
            var filteredKeys = string.IsNullOrWhiteSpace(keyword)
                ? allIconKeys
                : allIconKeys.Where(key => key.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToArray();
            list.ItemsSource = filteredKeys.ToList();
        }

        // Runs once before TextChanged is wired, so the list is already filled when the popup
        // opens.
        ApplyFilter();
        searchBox.TextChanged += (_, _) => ApplyFilter();

        var popup = new Popup
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
        };

        popup.Child = new FxBorder
        {
            Padding = new Thickness(8),
            Background = new SolidColorBrush(CardBackgroundColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    searchBox,
                    list,
                },
            },
        };

        list.SelectionChanged += (_, _) =>
        {
            // A null or non-string selection, such as one cleared while the list is refiltered, is
            // ignored and leaves the popup open.
            if (list.SelectedItem is not string iconKey)
            {
                return;
            }

            onSelected(iconKey);
            popup.IsOpen = false;
        };

        return popup;
    }

    /// <summary>
    /// Merges the resource keys from FigmaIconCatalog.All with _geometryKeys and _drawingKeys. It
    /// drops blank keys, then removes duplicates case-insensitively, keeping the first one met, so
    /// a catalog key wins over a geometry or drawing key that differs only in case. The result is
    /// sorted case-insensitively.
    /// </summary>
    private string[] GetAllIconResourceKeys()
    {
        return FigmaIconCatalog.All
            .Select(icon => icon.ResourceKey)
            .Concat(_geometryKeys)
            .Concat(_drawingKeys)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Unlike CreateStringReferenceDropdownSelector, this dropdown reads and writes its value only
    /// through getCurrentChoiceKey and applyChoice, and does not touch the settings manager itself.
    /// </summary>
    private Grid CreateLocalStringDropdownSelector(
        string description,
        string propertyName,
        IReadOnlyList<BasicStringChoiceDefinition> choices,
        Func<string> getCurrentChoiceKey,
        Action<string> applyChoice,
        Action resetChoice)
    {
        var selector = new FxComboBox
        {
            Width = 420,
            MinWidth = 420,
            Variant = FxComboBoxVariant.FilledMedium,
            DisplayMemberPath = nameof(BasicStringChoiceDefinition.DisplayName),
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = choices,
            SelectedItem = FindStringChoiceByResourceKey(choices, getCurrentChoiceKey()),
            ItemTemplate = new FuncDataTemplate<BasicStringChoiceDefinition>((choice, _) =>
                new FxTextBlock
                {
                    Text = $"{choice.DisplayName} ({choice.ResourceKey})",
                    Foreground = new SolidColorBrush(PrimaryTextColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }),
        };

        selector.SelectionChanged += (_, _) =>
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            // A missing selection, or the key that is already current (compared ignoring case),
            // does not call applyChoice, so re-selecting the active choice writes nothing.
            if (selector.SelectedItem is not BasicStringChoiceDefinition choice
                || string.Equals(getCurrentChoiceKey(), choice.ResourceKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            applyChoice(choice.ResourceKey);
        };

        // Re-reads the current key on refresh; the _isRefreshingEditor check above keeps this
        // assignment from calling applyChoice.
        RegisterEditorTabRefresher(() => selector.SelectedItem = FindStringChoiceByResourceKey(choices, getCurrentChoiceKey()));

        var resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) =>
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            resetChoice();
        };

        return CreateBasicPropertyRow(description, propertyName, selector, resetButton);
    }

    /// <summary>
    /// Wraps one wrapped, secondary-colored text block in a flexible token section card, passing
    /// the literal "0" as the card's second argument.
    /// </summary>
    private Border CreateEmptyVariantPropertyCard(
        string title,
        string text)
    {
        return CreateFlexibleTokenSectionCard(
            title,
            "0",
            [
                CreateThemedTextBlock(text, "TextSecondaryBrush", FontKeys.Normal, wrap: TextWrapping.Wrap)
            ]);
    }

    /// <summary>
    /// Stores the bold flag as the string "true" or "false" in _localColorTokenValues and persists
    /// that same string as a semantic token reference under the same key, then redraws the
    /// designer.
    /// </summary>
    private Grid CreateFxTextBlockBoldToggle(string componentKey)
    {
        var propertyKey = GetFxTextBlockIsBoldPropertyKey(componentKey);
        var checkBox = new FxCheckBox
        {
            Content = "启用",
            IsChecked = GetFxTextBlockIsBold(componentKey),
            VerticalAlignment = VerticalAlignment.Center,
        };

        checkBox.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate (null) IsChecked counts as not bold, because only true maps to
            // "true".
            _localColorTokenValues[propertyKey] = checkBox.IsChecked == true ? "true" : "false";
            _appearanceSettingsManager.SaveSemanticTokenRef(propertyKey, _localColorTokenValues[propertyKey]);
            RefreshCurrentComponentDesigner();
        };

        RegisterEditorTabRefresher(() => checkBox.IsChecked = GetFxTextBlockIsBold(componentKey));

        var resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) =>
        {
            // Reset removes both the local entry and the persisted reference, so
            // GetFxTextBlockIsBold decides the value again on the next refresh.
            _localColorTokenValues.Remove(propertyKey);
            _appearanceSettingsManager.ResetSemanticTokenRef(propertyKey);
            RefreshCurrentComponentDesigner();
        };

        return CreateBasicPropertyRow("是否加粗", propertyKey, checkBox, resetButton);
    }

    /// <summary>
    /// Shows the current bold font weight as the button's label and opens a metric choice popup on
    /// click. A pick saves the choice's resource key as the reference; the label itself only
    /// changes through the registered refresher.
    /// </summary>
    private Control CreateFxTextBlockBoldFontWeightSelector(string componentKey)
    {
        var propertyKey = GetFxTextBlockBoldFontWeightPropertyKey(componentKey);
        // The same choice list is used for the popup and for formatting the label, so both
        // describe a key the same way.
        var choices = CreateFontWeightMetricChoices();
        var label = new FxTextBlock
        {
            Text = FormatMetricChoiceLabel(GetFxTextBlockBoldFontWeight(componentKey), choices),
            Foreground = new SolidColorBrush(PrimaryTextColor),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 388,
        };

        var selectButton = new FxButton
        {
            Width = 420,
            MinWidth = 420,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = label,
        };

        var selectHost = new FxPanel();
        selectHost.Children.Add(selectButton);

        selectButton.Click += (_, _) =>
        {
            // getCurrentChoiceKey is a lambda, so the popup reads the weight at the moment it
            // needs it rather than at click time.
            var popup = CreateMetricChoicePopup(
                placementTarget: selectButton,
                title: "选择加粗字重",
                choices: choices,
                getCurrentChoiceKey: () => GetFxTextBlockBoldFontWeight(componentKey),
                onSelected: choice => _appearanceSettingsManager.SaveSemanticTokenRef(propertyKey, choice.ResourceKey),
                getChoiceValueText: choice => FormatDouble(ResolveMetricChoiceValue(choice)));
            selectHost.Children.Add(popup);
            popup.IsOpen = true;
        };

        RegisterEditorTabRefresher(() =>
        {
            label.Text = FormatMetricChoiceLabel(GetFxTextBlockBoldFontWeight(componentKey), choices);
        });

        var resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) => _appearanceSettingsManager.ResetSemanticTokenRef(propertyKey);
        return CreateBasicPropertyRow("加粗字重", propertyKey, selectHost, resetButton);
    }

    /// <summary>
    /// Lazily yields zero, two or four rows: none for components without brush transition support,
    /// duration and easing rows for the others, and two more ripple rows for buttons. Each
    /// enumeration builds new controls and registers new refreshers.
    /// </summary>
    private IEnumerable<Control> BuildVariantMotionRows(BasicComponentVariantOption option)
    {
        if (!SupportsBrushTransitionConfiguration(option.ComponentKey))
        {
            yield break;
        }

        // The last argument is the choice key shown when no reference has been saved.
        yield return CreateStringReferenceDropdownSelector(
            "动画时长",
            GetBrushTransitionDurationReferenceKey(option.ComponentKey),
            CreateDurationChoiceDefinitions(),
            "duration.normal");
        yield return CreateStringReferenceDropdownSelector(
            "缓动曲线",
            GetBrushTransitionEasingReferenceKey(option.ComponentKey),
            CreateEasingChoiceDefinitions(),
            "easing.ease-out");
        if (IsButtonComponent(option.ComponentKey))
        {
            yield return CreateStringReferenceDropdownSelector(
                "点击波纹时长",
                GetRippleDurationReferenceKey(option.ComponentKey),
                CreateDurationChoiceDefinitions(),
                "duration.slow");
            yield return CreateStringReferenceDropdownSelector(
                "点击波纹缓动",
                GetRippleEasingReferenceKey(option.ComponentKey),
                CreateEasingChoiceDefinitions(),
                "easing.ease-out");
        }
    }

    /// <summary>
    /// A non-empty Choices list gives a reference dropdown; a null or empty one falls back to a
    /// free numeric row from CreateMetricEditorRow.
    /// </summary>
    private Control BuildVariantMetricEditor(BasicMetricEditorDefinition editor)
    {
        if (editor.Choices is { Count: > 0 })
        {
            return CreateMetricReferenceDropdownSelector(editor);
        }

        return CreateMetricEditorRow(editor.DisplayTokenName, editor.ResourceKey, editor.Description);
    }

    /// <summary>
    /// Same choice rule as BuildVariantMetricEditor; only the fallback differs, which here is the
    /// basic-row numeric editor.
    /// </summary>
    private Control BuildBasicMetricEditor(BasicMetricEditorDefinition editor)
    {
        if (editor.Choices is { Count: > 0 })
        {
            return CreateMetricReferenceDropdownSelector(editor);
        }

        return CreateBasicMetricEditorRow(editor.DisplayTokenName, editor.ResourceKey, editor.Description);
    }

    private Control CreateBasicColorReferenceRow(BasicColorEditorDefinition editor)
    {
        // The default reference key is passed as a delegate, which returns
        // editor.DefaultReferenceKey each time it is called.
        return CreateTokenReferenceSelector(
            editor.TokenName,
            editor.Description,
            () => editor.DefaultReferenceKey,
            useBasicPropertyRow: true);
    }

    /// <summary>
    /// Edits a numeric metric resource as text. The field starts from the resolved resource value,
    /// and Apply saves a parsed, non-negative number as a metric override and redraws the designer.
    /// </summary>
    private Grid CreateBasicMetricEditorRow(string displayTokenName, string resourceKey, string description)
    {
        var editor = new FxTextBox
        {
            Width = 130,
            Height = 28,
            Padding = new Thickness(8, 0),
            Background = new SolidColorBrush(SurfaceBackgroundColor),
            Foreground = new SolidColorBrush(PrimaryTextColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1),
            Text = FormatDouble(ResourceMap.FindResourceAs<double>(resourceKey)),
        };

        var applyButton = CreateActionButton("应用");
        applyButton.Variant = GalvaRiaButtonVariant.Primary;
        applyButton.Click += (_, _) =>
        {
            // Text that does not parse, or a negative value, is ignored without feedback; zero is
            // accepted. For example, "-2" does nothing and "12.5" saves 12.5.
            if (_isRefreshingEditor || !TryParseDouble(editor.Text, out var parsed) || parsed < 0)
            {
                return;
            }

            _appearanceSettingsManager.SaveMetricOverride(resourceKey, parsed);
            RefreshCurrentComponentDesigner();
        };

        var resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) =>
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            _appearanceSettingsManager.ResetMetricOverride(resourceKey);
            RefreshCurrentComponentDesigner();
        };

        // The refresher shows the resolved resource value again, which replaces any unapplied text
        // in the box.
        RegisterEditorTabRefresher(() => editor.Text = FormatDouble(ResourceMap.FindResourceAs<double>(resourceKey)));

        // Apply is passed as the extra action, so it sits beside the text box in the value column,
        // and Reset sits in the last column.
        return CreateBasicPropertyRow(description, displayTokenName, editor, resetButton, applyButton);
    }

    /// <summary>
    /// Chooses which metric resource editor.ResourceKey refers to. The saved reference key is
    /// stored under editor.ResourceKey itself.
    /// </summary>
    private Grid CreateMetricReferenceDropdownSelector(BasicMetricEditorDefinition editor)
    {
        var choices = NormalizeMetricChoices(editor.Choices ?? []);
        var referenceTokenName = editor.ResourceKey + ".Reference";
        // Without a configured default choice, the first normalized choice is the default.
        var defaultChoice = string.IsNullOrWhiteSpace(editor.DefaultChoiceResourceKey)
            ? choices[0].ResourceKey
            : editor.DefaultChoiceResourceKey;
        var selector = new FxComboBox
        {
            Width = 420,
            MinWidth = 420,
            Variant = FxComboBoxVariant.FilledMedium,
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = choices,
            SelectedItem = FindMetricChoiceByResourceKey(choices, GetResourceReferenceKey(editor.ResourceKey) ?? defaultChoice),
            ItemTemplate = new FuncDataTemplate<BasicMetricChoiceDefinition>((choice, _) =>
                new FxTextBlock
                {
                    Text = $"{choice.DisplayName} {FormatDouble(ResolveMetricChoiceValue(choice))} ({choice.ResourceKey})",
                    Foreground = new SolidColorBrush(PrimaryTextColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }),
        };

        selector.SelectionChanged += (_, _) =>
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            // A pick equal to the saved reference (ignoring case) writes nothing; with no saved
            // reference, any pick is saved, including one that matches the default.
            if (selector.SelectedItem is not BasicMetricChoiceDefinition choice
                || string.Equals(GetResourceReferenceKey(editor.ResourceKey), choice.ResourceKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _appearanceSettingsManager.SaveSemanticTokenRef(editor.ResourceKey, choice.ResourceKey);
        };

        RegisterEditorTabRefresher(() => selector.SelectedItem = FindMetricChoiceByResourceKey(
            choices,
            GetResourceReferenceKey(editor.ResourceKey) ?? defaultChoice));

        var resetButton = CreateActionButton("重置");
        resetButton.Click += (_, _) => _appearanceSettingsManager.ResetSemanticTokenRef(editor.ResourceKey);
        return CreateBasicPropertyRow(editor.Description, editor.DisplayTokenName, selector, resetButton);
    }

    /// <summary>
    /// The same dropdown pattern for string references: the current value comes from
    /// GetResourceReferenceKey(referenceTokenName) or defaultChoice, and picks are saved or reset
    /// under referenceTokenName.
    /// </summary>
    private Grid CreateStringReferenceDropdownSelector(
        string description,
        string referenceTokenName,
        IReadOnlyList<BasicStringChoiceDefinition> choices,
        string defaultChoice)
    {
        var selector = new FxComboBox
        {
            Width = 420,
            MinWidth = 420,
            Variant = FxComboBoxVariant.FilledMedium,
            DisplayMemberPath = nameof(BasicStringChoiceDefinition.DisplayName),
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = choices,
            SelectedItem = FindStringChoiceByResourceKey(choices, GetResourceReferenceKey(referenceTokenName) ?? defaultChoice),
            ItemTemplate = new FuncDataTemplate<BasicStringChoiceDefinition>((choice, _) =>
                new FxTextBlock
                {
                    Text = $"{choice.DisplayName} ({choice.ResourceKey})",
                    Foreground = new SolidColorBrush(PrimaryTextColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }),
        };

        selector.SelectionChanged += (_, _) =>
        {
            if (_isRefreshingEditor)
            {
                return;
            }

            // Skips null selections and picks that equal the saved reference, ignoring case.
            if (selector.SelectedItem is not BasicStringChoiceDefinition choice
                || string.Equals(GetResourceReferenceKey(referenceTokenName), choice.ResourceKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _appearanceSettingsManager.SaveSemanticTokenRef(referenceTokenName, choice.ResourceKey);
        };

        RegisterEditorTabRefresher(() => selector.SelectedItem = FindStringChoiceByResourceKey(
            choices,
            GetResourceReferenceKey(referenceTokenName) ?? defaultChoice));

        var resetButton = CreateActionButton("重置");
        // Reset removes the saved reference, so the next refresh falls back to defaultChoice.
        resetButton.Click += (_, _) => _appearanceSettingsManager.ResetSemanticTokenRef(referenceTokenName);
        return CreateBasicPropertyRow(description, referenceTokenName, selector, resetButton);
    }

    /// <summary>
    /// Lays out one editor row: label in a 140-pixel column, value in the star column, and the
    /// reset control in an Auto column. When extraActionControl is given, it is stacked to the
    /// right of the value control inside the middle column.
    /// </summary>
    private Grid CreateBasicPropertyRow(
        string displayName,
        string tokenKey,
        Control valueControl,
        Control resetControl,
        Control? extraActionControl = null)
    {
        Control rightControl = valueControl;
        if (extraActionControl is not null)
        {
            rightControl = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    valueControl,
                    extraActionControl,
                },
            };
        }

        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*,Auto"),
            ColumnSpacing = 10,
        };

        var label = new FxTextBlock
        {
            Text = displayName,
            Foreground = new SolidColorBrush(PrimaryTextColor),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // The label is paired with tokenKey, not with its displayed text, so callers may show a
        // description while the row keeps the token key.
        EnableKeyCopy(label, tokenKey);
        // The label has no column set, so it takes Grid's default column 0.
        row.Children.Add(label);

        Grid.SetColumn(rightControl, 1);
        row.Children.Add(rightControl);

        Grid.SetColumn(resetControl, 2);
        row.Children.Add(resetControl);

        return row;
    }
}
