/*
 * Builds the color-token part of the component library panel: the three-pane workspace layout, and
 * the rows that show, edit or re-point color tokens. Token group definitions are dispatched by
 * runtime type into direct rows or into derived opacity rows. Every row reads its value through
 * ResolveEffectiveColorValue and ResolveColorReference, which share the _localColorTokenValues map
 * and the resolution caches. Edits go through ApplyColorTokenOverride and ResetColorTokenOverride
 * or, for references, through the appearance settings manager; after that the cache is cleared
 * where needed and dependent rows are refreshed. Each row registers refreshers for editor-tab
 * changes and for the tokens it depends on, so it repaints when a base or referenced token
 * changes.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Appearance;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Row 0 holds the toolbar host and row 1 holds the workspace. Spacing and margin are picked by
    /// density: compact is checked first, then comfortable, and anything else gets the middle
    /// values.
    /// </summary>
    private Control BuildRoot()
    {
        // The navigation content is rebuilt on every call, so each rebuild of the root also
        // refreshes navigation.
        _navigationHost.Content = this.BuildWorkspaceNavigation();

        FxGrid Root = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*"),

        };
        // Example: compact gives 10, comfortable gives 16, and the default density gives 14. The
        // workspace column spacing below follows the same pattern.
        Root.RowSpacing = IsCompactDensity ? 10 : IsComfortableDensity ? 16 : 14;
        Root.Margin = IsCompactDensity
            ? new Thickness(12, 10, 12, 12)
            : IsComfortableDensity
                ? new Thickness(18, 14, 18, 18)
                : new Thickness(16, 12, 16, 16);
        Root.SetBackgroundKey("Brush.SurfaceQuinary");
        // No row is set on the toolbar host, so it stays in row 0, the Auto row, and the star row
        // is left for the workspace.
        Root.Children.Add(_toolbarHost);

        // The panes are placed in columns 0, 1 and 2, so WorkspaceColumnDefinitions must describe
        // at least three columns.
        FxGrid Workspace = new()
        {
            ColumnDefinitions = new ColumnDefinitions(WorkspaceColumnDefinitions),

        };
        Workspace.ColumnSpacing = IsCompactDensity ? 10 : IsComfortableDensity ? 16 : 14;
        Workspace.HorizontalAlignment = HorizontalAlignment.Stretch;
        Workspace.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetRow(Workspace, 1);

        // The navigation and preview panes turn off horizontal scrolling so their content is held
        // to the pane width. Only the content pane below allows horizontal scrolling (Auto).
        Control NavigationSurface = this.CreatePaneChrome(
            CreateWorkbenchScrollViewer(_navigationHost, ScrollBarVisibility.Disabled),
            IsCompactDensity ? new Thickness(10) : IsComfortableDensity ? new Thickness(14) : new Thickness(12),
            "Brush.SurfaceSecondary",
            "Brush.Border04");
        Workspace.Children.Add(NavigationSurface);

        Control ContentSurface = this.CreatePaneChrome(
            CreateWorkbenchScrollViewer(_contentHost, ScrollBarVisibility.Auto),
            IsCompactDensity ? new Thickness(12) : IsComfortableDensity ? new Thickness(18) : new Thickness(16),
            "Brush.SurfaceSecondary",
            "Brush.Border04");
        Grid.SetColumn(ContentSurface, 1);
        Workspace.Children.Add(ContentSurface);

        Control PreviewSurface = this.CreatePaneChrome(
            CreateWorkbenchScrollViewer(_previewRailHost, ScrollBarVisibility.Disabled),
            IsCompactDensity ? new Thickness(12) : IsComfortableDensity ? new Thickness(16) : new Thickness(14),
            "Brush.SurfaceSecondary",
            "Brush.Border04");
        Grid.SetColumn(PreviewSurface, 2);
        Workspace.Children.Add(PreviewSurface);

        Root.Children.Add(Workspace);
        return Root;
    }

    /// <summary>
    /// Vertical scrolling is always Auto. Bars are not shown just because the pointer is over the
    /// viewer.
    /// </summary>
    private static FxScrollViewer CreateWorkbenchScrollViewer(
        Control content,
        ScrollBarVisibility horizontalVisibility)
    {
        FxScrollViewer ScrollViewer = new()
        {
            ShowScrollBarsOnPointerOver = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = horizontalVisibility,
            Content = content,
        };

        return ScrollViewer;
    }

    /// <summary>
    /// The one-pixel border and radius-8 corners are drawn from theme resource keys rather than
    /// fixed brushes. ClipToBounds keeps the child from painting outside the surface's bounds.
    /// </summary>
    private Border CreatePaneChrome(Control child, Thickness padding, string backgroundKey, string borderKey)
    {
        FxBorder Surface = new()
        {
            Padding = padding,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = child,
        };

        Surface.SetBackgroundKey(backgroundKey);
        Surface.SetBorderBrushKey(borderKey);
        return Surface;
    }

    /// <summary>
    /// Direct groups map each token through BuildColorTokenRow, and derived groups get their rows
    /// from BuildDerivedTokenRows. Both pass null as the fourth card argument. Any other group
    /// subtype throws NotSupportedException.
    /// </summary>
    private Border BuildTokenGroupCard(
        ComponentLibraryTokenGroupDefinition group,
        bool hideReferenceColumn = false) => group switch
        {
            ComponentLibraryDirectTokenGroupDefinition directGroup => CreateTokenSectionCard(
                directGroup.Title,
                directGroup.CountText,
                directGroup.Tokens.Select(BuildColorTokenRow),
                null,
                hideReferenceColumn),
            ComponentLibraryDerivedTokenGroupDefinition derivedGroup => CreateTokenSectionCard(
                derivedGroup.Title,
                derivedGroup.CountText,
                BuildDerivedTokenRows(derivedGroup),
                null,
                hideReferenceColumn),
            _ => throw new NotSupportedException($"Unsupported token group type: {group.GetType().Name}"),
        };

    /// <summary>
    /// There are three outcomes. An editable token whose default is neither a valid color nor
    /// starts with '#' is treated as a reference to another token and gets a reference selector. A
    /// non-editable token gets a read-only row. All others get an editable color-picker row.
    /// </summary>
    private Control BuildColorTokenRow(ComponentLibraryTokenDefinition token)
    {
        string RawDefaultValue = token.DefaultValue;

        // A default that fails normalization but starts with '#' is not taken as a reference; it
        // falls through to the color rows below.
        if (!TryNormalizeColor(RawDefaultValue, out _)
            && !RawDefaultValue.StartsWith("#", StringComparison.Ordinal)
            && token.IsEditable)
        {
            return this.CreateTokenReferenceSelector(
                token.TokenName,
                token.Description,
                () => GetThemeAwareDefaultReference(token));
        }

        // This is resolved through the theme-aware default reference. Only the editable row uses
        // it, because the read-only row re-resolves through its lambda on every refresh.
        string DefaultValue = this.ResolveDefinitionDefaultValue(token);

        if (!token.IsEditable)
        {
            return this.CreateReadonlyColorTokenRow(
                token.DisplayTokenName ?? token.TokenName,
                token.Description,
                () => this.ResolveCurrentTokenValue(token),
                ComponentLibraryTokenDependencySet.FromToken(token.TokenName));
        }

        return this.CreateEditableColorTokenRow(
            token.TokenName,
            token.Description,
            DefaultValue,
            ComponentLibraryTokenDependencySet.FromToken(token.TokenName));
    }

    /// <summary>
    /// EditableOpacity and EditableNeutralOpacity differ only in which opacity table they use,
    /// while BrandOpacity yields read-only rows. An unknown mode yields no rows, which leaves the
    /// card empty.
    /// </summary>
    private IEnumerable<Control> BuildDerivedTokenRows(ComponentLibraryDerivedTokenGroupDefinition definition)
        => definition.Mode switch
        {
            ComponentLibraryDerivedTokenMode.BrandOpacity => this.BuildBrandOpacityRows(definition),
            ComponentLibraryDerivedTokenMode.EditableOpacity => this.BuildEditableOpacityRows(
                definition,
                ComponentLibraryColorDerivationService.OpacityDefinitions),
            ComponentLibraryDerivedTokenMode.EditableNeutralOpacity => this.BuildEditableOpacityRows(
                definition,
                ComponentLibraryColorDerivationService.NeutralOpacityDefinitions),
            _ => [],
        };

    /// <summary>
    /// Each opacity definition becomes one read-only row named base.Percent. Its value is computed
    /// on every read by composing the base token's effective color with that definition's AlphaHex.
    /// Each row depends on the base token, so editing the base refreshes all of them.
    /// </summary>
    private IEnumerable<Control> BuildBrandOpacityRows(ComponentLibraryDerivedTokenGroupDefinition definition)
        => ComponentLibraryColorDerivationService.OpacityDefinitions.Select(opacity =>
            this.CreateReadonlyColorTokenRow(
                $"{definition.BaseTokenName}.{opacity.Percent}",
                opacity.Percent,
                () => this._colorDerivationService.ComposeColorWithAlpha(
                    this.ResolveEffectiveColorValue(
                        definition.BaseTokenName,
                        definition.BaseFallbackValue,
                        ComponentLibraryColorBindingRegistry.GetBindings(definition.BaseTokenName)),
                    opacity.AlphaHex),
                ComponentLibraryTokenDependencySet.FromToken(definition.BaseTokenName)));

    /// <summary>
    /// The first entry of opacityDefs stands for the base token itself and is shown under the
    /// display name base.Key. Each later entry gets a dynamic row whose default is the base color
    /// composed with that entry's Opacity. opacityDefs must be non-empty, since index 0 is read.
    /// </summary>
    private IEnumerable<Control> BuildEditableOpacityRows(
        ComponentLibraryDerivedTokenGroupDefinition definition,
        (string Key, string Description, string Opacity)[] opacityDefs)
    {
        // When the base row commits, including a reset (which passes ""), every child's local
        // override is dropped so the children derive again from the new base.
        List<Control> rows = [

            this.CreateEditableColorTokenRow(
                definition.BaseTokenName,
                "100% Opacity",
                definition.BaseFallbackValue,
                ComponentLibraryTokenDependencySet.FromToken(definition.BaseTokenName),
                $"{definition.BaseTokenName}.{opacityDefs[0].Key}",
                _ => this.ClearDerivedChildOverrides(
                    definition.BaseTokenName,
                    opacityDefs.Skip(1).Select(o => $"{definition.BaseTokenName}.{o.Key}"))),

        ];

        // The child default is a function re-evaluated on each read rather than a captured value,
        // so a changed base produces a new child default when the row refreshes.
        rows.AddRange(opacityDefs.Skip(1).Select(opacity =>
        {
            string TokenName = $"{definition.BaseTokenName}.{opacity.Key}";
            return this.CreateDynamicEditableColorTokenRow(
                TokenName,
                opacity.Key,
                () => this._colorDerivationService.ComposeColorWithAlpha(
                    this.ResolveEffectiveColorValue(
                        definition.BaseTokenName,
                        definition.BaseFallbackValue,
                        ComponentLibraryColorBindingRegistry.GetBindings(definition.BaseTokenName)),
                    opacity.Opacity),
                ComponentLibraryTokenDependencySet.FromToken(definition.BaseTokenName));
        }));

        return rows;
    }

    /// <summary>
    /// Only entries in _localColorTokenValues are removed; a name with no entry changes nothing.
    /// Rows depending on the base token are then refreshed so they show the re-derived values.
    /// </summary>
    private void ClearDerivedChildOverrides(string baseTokenName, IEnumerable<string> childTokenNames)
    {
        foreach (string ChildName in childTokenNames)
        {
            _localColorTokenValues.Remove(ChildName);
        }

        this.RefreshTokenDependencyState(
            ComponentLibraryTokenDependency.Create(baseTokenName));
    }

    /// <summary>
    /// The local map is cleared first, so any local value not returned by the resolver from the
    /// persisted refs is dropped. Entries are stored as the resolver returns them, not copied
    /// straight from the raw dictionary.
    /// </summary>
    private void LoadSemanticTokenRefs()
    {
        IReadOnlyDictionary<string, string> RawRefs = _appearanceSettingsManager.GetSemanticTokenRefs();
        _localColorTokenValues.Clear();

        foreach ((string TokenName, string Ref) in ComponentLibraryColorTokenResolver.LoadSemanticTokenRefs(RawRefs))
        {
            _localColorTokenValues[TokenName] = Ref;
        }
    }

    private static string NormalizeReferenceTokenKey(string tokenName, string refKey)
        => ComponentLibraryColorTokenResolver.NormalizeReferenceTokenKey(tokenName, refKey);

    /// <summary>
    /// The list is built on first use and returned from _cachedRawTokenNames while that field is
    /// set. Direct groups contribute their token names. Derived groups contribute base.Percent
    /// names only, not the base name. BrandOpacity and EditableOpacity share one opacity table, and
    /// any other mode contributes nothing.
    /// </summary>
    private IReadOnlyList<string> GetAllRawTokenNames()
    {
        if (this._cachedRawTokenNames != null)
            return this._cachedRawTokenNames;

        List<string> Result = [];
        foreach (ComponentLibraryTokenGroupDefinition Group in ComponentLibraryDefinitionCatalog.BuildRawColorGroups())
        {
            switch (Group)
            {
                case ComponentLibraryDirectTokenGroupDefinition DirectGroup:
                    Result.AddRange(DirectGroup.Tokens.Select(t => t.TokenName));
                    break;

                case ComponentLibraryDerivedTokenGroupDefinition DerivedGroup:
                    switch (DerivedGroup.Mode)
                    {
                        case ComponentLibraryDerivedTokenMode.BrandOpacity:
                        case ComponentLibraryDerivedTokenMode.EditableOpacity:
                            Result.AddRange(ComponentLibraryColorDerivationService.OpacityDefinitions
                                .Select(o => $"{DerivedGroup.BaseTokenName}.{o.Percent}"));
                            break;
                        case ComponentLibraryDerivedTokenMode.EditableNeutralOpacity:
                            Result.AddRange(ComponentLibraryColorDerivationService.NeutralOpacityDefinitions
                                .Select(o => $"{DerivedGroup.BaseTokenName}.{o.Percent}"));
                            break;
                    }
                    break;
            }
        }
        this._cachedRawTokenNames = Result;
        return Result;
    }

    /// <summary>
    /// Builds a row that points a token at another palette token instead of a literal color. Two
    /// brushes are made from the same bindings because one swatch sits in the table and one inside
    /// the button; both are always updated together.
    /// </summary>
    private Grid CreateTokenReferenceSelector(
        string tokenName,
        string? description,
        Func<string> getDefaultRef,
        bool useBasicPropertyRow = false)
    {
        IReadOnlyList<ColorOverrideBinding> Bindings = ComponentLibraryColorBindingRegistry.GetBindings(tokenName);
        IBrush TableSwatchBrush = this.CreateBindingSwatchBrush(Bindings);
        IBrush ButtonSwatchBrush = this.CreateBindingSwatchBrush(Bindings);
        Border TableSwatch = CreateSwatchBorder(TableSwatchBrush);
        Border ButtonSwatch = CreateSwatchBorder(ButtonSwatchBrush);

        // Label width: the basic row uses 380. Otherwise it is the selector width minus 18,
        // floored at 92; for example, a width of 100 gives 82, which is raised to 92.
        FxTextBlock Label = new()
        {
            Text = getDefaultRef(),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = useBasicPropertyRow ? 380 : Math.Max(92, this.TokenReferenceSelectorWidth - 18),
        };

        Label.SetForegroundKey("Brush.TextPrimary");

        Control? SelectContent;

        if (useBasicPropertyRow)
        {
            FxStackPanel Panel = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            Panel.Children.Add(ButtonSwatch);
            Panel.Children.Add(Label);
            SelectContent = Panel;
        }
        else
        {
            SelectContent = Label;
        }

        // The basic property row uses a fixed 420-wide button holding the swatch and label. The
        // table row uses TokenReferenceSelectorWidth and shows only the label.
        FxButton SelectButton = new()
        {
            Width = useBasicPropertyRow ? 420 : this.TokenReferenceSelectorWidth,
            MinWidth = useBasicPropertyRow ? 420 : this.TokenReferenceSelectorWidth,
            Size = useBasicPropertyRow ? GalvaRiaControlSize.Small : GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = SelectContent,
        };

        // This default reference is captured once. It serves as the fallback for effective-value
        // lookups in the handlers, and it is what the resolved label shows again after a reset.
        string ResolvedValue = getDefaultRef();

        FxTextBlock ResolvedValueLabel = new()
        {
            Width = 112,
            Height = 28,
            Padding = new Thickness(8, 0),
            Text = this.ResolveColorReference(ResolvedValue),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        ResolvedValueLabel.SetBackgroundKey("Brush.SurfacePrimary");
        ResolvedValueLabel.SetForegroundKey("Brush.TextPrimary");

        ComponentLibraryTokenDependency? CurrentRefDependency = null;

        // The panel wraps the button so the popup has a host to anchor to.
        FxPanel SelectHost = new();
        SelectHost.Children.Add(SelectButton);

        SelectButton.Click += (_, _) =>
        {
            // The popup lists the raw palette tokens; the current reference is preselected.
            string CurrentRef = _localColorTokenValues.TryGetValue(tokenName, out string? StoredRef) ? StoredRef : getDefaultRef();
            ShowTokenReferencePopup(SelectHost, CurrentRef, selectedRefKey =>
            {
                // Choosing the token itself would make it point at itself, so nothing is written.
                if (selectedRefKey == tokenName)
                {
                    return;
                }

                // effectiveBefore and effectiveAfter are compared only to decide whether to write
                // a debug log entry that includes the updated persisted refs.
                string effectiveBefore = this.ResolveEffectiveColorValue(tokenName, ResolvedValue, Bindings);

                // The local map gets the same key as the persisted ref so later resolution in this
                // panel sees the new target before any reload. The reference overrides are
                // reapplied last, after both are written, and effectiveAfter is read only after that.
                ClearDerivedChildOverrides(tokenName);
                _appearanceSettingsManager.SaveSemanticTokenRef(tokenName, selectedRefKey);
                _localColorTokenValues[tokenName] = selectedRefKey;
                // The resolution cache is shared with ResolveColorReference, so it is cleared
                // here; otherwise later lookups could return results computed before the new
                // reference was stored.
                ClearColorResolutionCache();
                ReapplyConfiguredReferenceTokenOverrides();

                string effectiveAfter = this.ResolveEffectiveColorValue(tokenName, ResolvedValue, Bindings);

                if (effectiveBefore != effectiveAfter)
                    LogHelper.Quote.LogDebug(JsonSerializer.Serialize(new
                    {
                        TokenName = tokenName,
                        BeforeValue = effectiveBefore,
                        AfterValue = effectiveAfter,
                        UpdatedRefs = _appearanceSettingsManager.GetSemanticTokenRefs(),
                    }));

                // The label shows the chosen key resolved to its color, not the key itself.
                ResolvedValueLabel.Text = this.ResolveColorReference(selectedRefKey);

                UpdateAllBindingSwatches(tokenName, new IBrush[] { TableSwatchBrush, ButtonSwatchBrush });
                // Both the newly chosen reference and the token itself are refreshed, so rows
                // depending on either one repaint.
                RefreshTokenDependencyState(
                    ComponentLibraryTokenDependency.Create(selectedRefKey),
                    ComponentLibraryTokenDependency.Create(tokenName));
            });
        };

        // The dependency refresher below is tied to the default reference read here at build time,
        // not to later selections. Those are covered by the explicit RefreshTokenDependencyState
        // calls in the handlers.
        string InitialCurrentRefKey = getDefaultRef();
        CurrentRefDependency = ComponentLibraryTokenDependency.Create(InitialCurrentRefKey);

        // A tab change only repaints the swatches; the labels are left as they are.
        this.RegisterEditorTabRefresher(() =>
        {
            UpdateAllBindingSwatches(tokenName, new IBrush[] { TableSwatchBrush, ButtonSwatchBrush });
        });

        this.RegisterTokenDependencyRefresher(
            ComponentLibraryTokenDependencySet.FromToken(InitialCurrentRefKey),
            () =>
            {
                UpdateAllBindingSwatches(tokenName, new IBrush[] { TableSwatchBrush, ButtonSwatchBrush });
            });

        FxButton ResetButton = CreateActionButton("重置");
        ResetButton.Click += (_, _) =>
        {
            ClearDerivedChildOverrides(tokenName);
            // Reset removes both the persisted ref and the local copy, then reapplies the reference
            // overrides so the token falls back to its default reference.
            _appearanceSettingsManager.ResetSemanticTokenRef(tokenName);
            _localColorTokenValues.Remove(tokenName);
            ClearColorResolutionCache();
            ReapplyConfiguredReferenceTokenOverrides();

            // After a reset the label goes back to the color of the default reference captured at
            // build time.
            ResolvedValueLabel.Text = this.ResolveColorReference(ResolvedValue);

            UpdateAllBindingSwatches(tokenName, new IBrush[] { TableSwatchBrush, ButtonSwatchBrush });
            // The token and the build-time default reference are both refreshed, mirroring the
            // selection handler.
            RefreshTokenDependencyState(
                ComponentLibraryTokenDependency.Create(tokenName),
                ComponentLibraryTokenDependency.Create(InitialCurrentRefKey));
        };

        // The basic row labels by description and omits the table swatch and resolved-value label.
        // The table row shows the name, description, swatch, selector, resolved value and reset
        // button.
        return useBasicPropertyRow
            ? this.CreateBasicPropertyRow(description, tokenName, SelectHost, ResetButton)
            : this.CreateTokenRow(tokenName, description, TableSwatch, SelectHost, ResolvedValueLabel, ResetButton);

        // A 28 by 28 swatch with rounded corners whose border comes from the Border12 resource
        // key. Its background is the brush passed in, so updating that brush repaints it.
        static Border CreateSwatchBorder(IBrush brush)
        {
            FxBorder Swatch = new()
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                Background = brush,
            };
            Swatch.SetBorderBrushKey("Brush.Border12");
            return Swatch;
        }
    }

    /// <summary>
    /// The theme-aware default reference for the token is resolved to a color.
    /// </summary>
    private string ResolveDefinitionDefaultValue(ComponentLibraryTokenDefinition token)
        => this.ResolveColorReference(GetThemeAwareDefaultReference(token));

    /// <summary>
    /// The effective value (an override if one exists, else the resolved default) is passed through
    /// ResolveColorReference a second time. This way a value that names another token ends up as
    /// that token's color.
    /// </summary>
    private string ResolveCurrentTokenValue(ComponentLibraryTokenDefinition token)
    {
        string DefaultValue = this.ResolveDefinitionDefaultValue(token);
        return this.ResolveColorReference(
            this.ResolveEffectiveColorValue(
                token.TokenName,
                DefaultValue,
                ComponentLibraryColorBindingRegistry.GetBindings(token.TokenName)));
    }

    /// <summary>
    /// Any value that does not normalize after reference resolution yields the fallback color, so
    /// the parse only ever sees normalized text.
    /// </summary>
    private Color ResolvePreviewColor(string value, Color fallback)
    {
        string RawValue = this.ResolveColorReference(value);
        return TryNormalizeColor(RawValue, out string? ResolvedValue)
            ? Color.Parse(ResolvedValue)
            : fallback;
    }

    /// <summary>
    /// Delegates to the resolver with all of the panel's state: local values, bound defaults, the
    /// derived map, both caches and a callback that increments _resolveCallCount. Code that changes
    /// _localColorTokenValues clears the cache before resolving again, as the reference selector
    /// does.
    /// </summary>
    private string ResolveColorReference(string value)
    {
        return ComponentLibraryColorTokenResolver.ResolveColorReference(
            value,
            _localColorTokenValues,
            _boundReferenceTokenDefaults,
            this.GetDerivedTokenMap(),
            this._colorDerivationService,
            ResolveThemeAwareDefaultReference,
            HasExplicitColorOverride,
            this._resolveCache,
            this._resourceMissCache,
            () => this._resolveCallCount++);
    }

    /// <summary>
    /// Unlike ResolveColorReference, this receives neither the local token values nor the caches,
    /// so the result is worked out without them.
    /// </summary>
    private string ResolveDefaultColorReference(string value)
    {
        return ComponentLibraryColorTokenResolver.ResolveDefaultColorReference(
            value,
            this.GetDerivedTokenMap(),
            this._colorDerivationService,
            ResolveThemeAwareDefaultReference);
    }

    /// <summary>
    /// The derived map is built on first use and then reused through the null-coalescing
    /// assignment.
    /// </summary>
    private Dictionary<string, (string BaseTokenName, string BaseFallbackValue, string OpacityValue)> GetDerivedTokenMap()
        => this._cachedDerivedTokenMap ??= ComponentLibraryColorTokenResolver.BuildDerivedTokenMap(this._colorDerivationService);

    private Grid CreateEditableColorTokenRow(
        string tokenName,
        string? description,
        string defaultValue,
        ComponentLibraryTokenDependencySet dependencies,
        string? displayTokenName = null,
        Action<string>? onApplied = null)
    {
        return CreateColorPickerTokenRow(tokenName, description, defaultValue, dependencies, displayTokenName, onApplied);
    }


    /// <summary>
    /// There are three ways to commit a value: the picker, losing focus and pressing Enter.
    /// onApplied runs after every picker apply, reset (with "") and text commit (with the editor
    /// text, even when nothing was stored).
    /// </summary>
    private Grid CreateColorPickerTokenRow(
        string tokenName,
        string? description,
        string defaultValue,
        ComponentLibraryTokenDependencySet dependencies,
        string? displayTokenName = null,
        Action<string>? onApplied = null)
    {
        IReadOnlyList<ColorOverrideBinding> Bindings = ComponentLibraryColorBindingRegistry.GetBindings(tokenName);

        // The effective value is the stored override if there is one, with defaultValue as the
        // fallback.
        string CurrentValue = this.ResolveEffectiveColorValue(tokenName, defaultValue, Bindings);

        TextBox ValueEditor = CreateColorValueTextBox(CurrentValue, false);
        ValueEditor.PlaceholderText = "#AARRGGBB";

        // The out delegate lets every handler below repaint the swatch after the text changes.
        FxButton SwatchButton = CreateColorSwatchButton(CurrentValue, out System.Action<string> UpdateSwatchButton);
        SwatchButton.Click += async (_, _) =>
        {
            string? Picked = await ShowColorPickerAsync(ValueEditor.Text);
            // A cancelled or invalid pick, or one equal to the effective value ignoring case,
            // writes no override.
            if (Picked is null || !TryNormalizeColor(Picked, out string? NormalizedValue) ||
                string.Equals(NormalizedValue, ResolveEffectiveColorValue(tokenName, defaultValue, Bindings), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplyColorTokenOverride(tokenName, Bindings, NormalizedValue!);
            // The editor shows the effective value read back after storing, not the picked text,
            // so it reflects what is actually stored.
            ValueEditor.Text = ResolveEffectiveColorValue(tokenName, defaultValue, Bindings);
            UpdateSwatchButton(ValueEditor.Text);
            onApplied?.Invoke(NormalizedValue!);
        };

        FxButton ResetButton = CreateActionButton("重置");
        ResetButton.Click += (_, _) =>
        {
            ResetColorTokenOverride(tokenName, Bindings);
            ValueEditor.Text = ResolveEffectiveColorValue(tokenName, defaultValue, Bindings);
            UpdateSwatchButton(ValueEditor.Text);
            onApplied?.Invoke("");
        };

        // Losing focus and pressing Enter both commit. If Enter is followed by a focus change, the
        // second commit finds the value already equal and stores nothing.
        ValueEditor.LostFocus += (_, _) =>
        {
            ApplyColorEditorText(tokenName, defaultValue, Bindings, ValueEditor, UpdateSwatchButton);
            onApplied?.Invoke(ValueEditor.Text);
        };

        ValueEditor.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter)
                return;

            ApplyColorEditorText(tokenName, defaultValue, Bindings, ValueEditor, UpdateSwatchButton);
            onApplied?.Invoke(ValueEditor.Text);
        };

        // Reassigning Bindings changes the captured variable, so the other handlers in this row
        // also use the newly fetched bindings after a tab change.
        RegisterEditorTabRefresher(() =>
        {
            Bindings = ComponentLibraryColorBindingRegistry.GetBindings(tokenName);
            string NextValue = this.ResolveEffectiveColorValue(tokenName, defaultValue, Bindings);
            ValueEditor.Text = NextValue;
            UpdateSwatchButton(NextValue);
        });

        RegisterTokenDependencyRefresher(dependencies, () =>
        {
            string NextValue = this.ResolveEffectiveColorValue(tokenName, defaultValue, Bindings);
            ValueEditor.Text = NextValue;
            UpdateSwatchButton(NextValue);
        });

        return CreateTokenRow(displayTokenName ?? tokenName, description, SwatchButton, null, ValueEditor, ResetButton);
    }

    /// <summary>
    /// Works like the color-picker row, except the default is a function re-evaluated at every use
    /// so it follows the base token, and there is no onApplied callback.
    /// </summary>
    private Grid CreateDynamicEditableColorTokenRow(
        string tokenName,
        string? description,
        Func<string> getDefaultValue,
        ComponentLibraryTokenDependencySet dependencies)
    {
        IReadOnlyList<ColorOverrideBinding> Bindings = ComponentLibraryColorBindingRegistry.GetBindings(tokenName);

        // The default is evaluated separately for the editor text and the swatch at build time.
        TextBox ValueEditor = CreateColorValueTextBox(
            this.ResolveEffectiveColorValue(tokenName, getDefaultValue(), Bindings), false);
        ValueEditor.PlaceholderText = "#AARRGGBB";

        FxButton SwatchButton = CreateColorSwatchButton(
            this.ResolveEffectiveColorValue(tokenName, getDefaultValue(), Bindings),
            out System.Action<string> UpdateSwatchButton);
        SwatchButton.Click += async (_, _) =>
        {
            string? Picked = await ShowColorPickerAsync(ValueEditor.Text);
            if (Picked is null || !TryNormalizeColor(Picked, out string? NormalizedValue) ||
                string.Equals(NormalizedValue, ResolveEffectiveColorValue(tokenName, getDefaultValue(), Bindings), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplyColorTokenOverride(tokenName, Bindings, NormalizedValue!);
            ValueEditor.Text = ResolveEffectiveColorValue(tokenName, getDefaultValue(), Bindings);
            UpdateSwatchButton(ValueEditor.Text);
        };

        FxButton ResetButton = CreateActionButton("重置");
        ResetButton.Click += (_, _) =>
        {
            ResetColorTokenOverride(tokenName, Bindings);
            ValueEditor.Text = ResolveEffectiveColorValue(tokenName, getDefaultValue(), Bindings);
            UpdateSwatchButton(ValueEditor.Text);
        };

        ValueEditor.LostFocus += (_, _) =>
        {
            ApplyColorEditorText(tokenName, getDefaultValue(), Bindings, ValueEditor, UpdateSwatchButton);
        };

        ValueEditor.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter)
                return;

            ApplyColorEditorText(tokenName, getDefaultValue(), Bindings, ValueEditor, UpdateSwatchButton);
        };

        RegisterEditorTabRefresher(() =>
        {
            Bindings = ComponentLibraryColorBindingRegistry.GetBindings(tokenName);
            string NextValue = this.ResolveEffectiveColorValue(tokenName, getDefaultValue(), Bindings);
            ValueEditor.Text = NextValue;
            UpdateSwatchButton(NextValue);
        });

        RegisterTokenDependencyRefresher(dependencies, () =>
        {
            string NextValue = this.ResolveEffectiveColorValue(tokenName, getDefaultValue(), Bindings);
            ValueEditor.Text = NextValue;
            UpdateSwatchButton(NextValue);
        });

        return CreateTokenRow(tokenName, description, SwatchButton, null, ValueEditor, ResetButton);
    }

    /// <summary>
    /// There are three cases. Text that does not normalize is reverted to the effective value. Text
    /// equal to the effective value ignoring case is kept in normalized form and nothing is stored;
    /// for example, an effective value of #FF112233 and normalized input of #ff112233 compare
    /// equal. Any other value is stored as an override and read back.
    /// </summary>
    private void ApplyColorEditorText(
        string tokenName,
        string defaultValue,
        IReadOnlyList<ColorOverrideBinding> bindings,
        TextBox valueEditor,
        Action<string> updateSwatch)
    {
        if (!TryNormalizeColor(valueEditor.Text, out string? NormalizedValue))
        {
            valueEditor.Text = this.ResolveEffectiveColorValue(tokenName, defaultValue, bindings);
            updateSwatch(valueEditor.Text);
            return;
        }

        if (string.Equals(this.ResolveEffectiveColorValue(tokenName, defaultValue, bindings), NormalizedValue, StringComparison.OrdinalIgnoreCase))
        {
            valueEditor.Text = NormalizedValue;
            updateSwatch(valueEditor.Text);
            return;
        }

        ApplyColorTokenOverride(tokenName, bindings, NormalizedValue!);
        valueEditor.Text = this.ResolveEffectiveColorValue(tokenName, defaultValue, bindings);
        updateSwatch(valueEditor.Text);
    }

    /// <summary>
    /// The value provider is called once for the label and once for the swatch at build time, and
    /// once per refresh. Text that does not parse paints the swatch transparent. The brush is
    /// changed in place, so the border needs no rebuild.
    /// </summary>
    private Grid CreateReadonlyColorTokenRow(
        string tokenName,
        string? description,
        Func<string> valueProvider,
        ComponentLibraryTokenDependencySet dependencies)
    {
        FxTextBlock ValueLabel = new()
        {
            Width = 112,
            Height = 28,
            Padding = new Thickness(8, 0),
            Text = valueProvider(),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        ValueLabel.SetBackgroundKey("Brush.SurfacePrimary");
        ValueLabel.SetForegroundKey("Brush.TextPrimary");

        SolidColorBrush SwatchBrush = new(ParseColorOrTransparent(valueProvider()));
        FxBorder SwatchBorder = new()
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Background = SwatchBrush,
        };
        SwatchBorder.SetBorderBrushKey("Brush.Border12");

        RegisterEditorTabRefresher(() =>
        {
            string NextValue = valueProvider();
            ValueLabel.Text = NextValue;
            SwatchBrush.Color = ParseColorOrTransparent(NextValue);
        });
        RegisterTokenDependencyRefresher(dependencies, () =>
        {
            string NextValue = valueProvider();
            ValueLabel.Text = NextValue;
            SwatchBrush.Color = ParseColorOrTransparent(NextValue);
        });

        return CreateTokenRow(tokenName, description, SwatchBorder, null, ValueLabel, null);
    }

    /// <summary>
    /// The 112 by 28 size matches the read-only value label, keeping the value column aligned
    /// across row kinds. Every caller in this file passes false for readOnly.
    /// </summary>
    private TextBox CreateColorValueTextBox(string text, bool readOnly = false)
    {
        FxTextBox ValueEditor = new()
        {
            Width = 112,
            Height = 28,
            Padding = new Thickness(8, 0),
            BorderThickness = new Thickness(1),
            Text = text,
            IsReadOnly = readOnly,
        };
        ValueEditor.SetBackgroundKey("Brush.SurfacePrimary");
        ValueEditor.SetForegroundKey("Brush.TextPrimary");
        ValueEditor.SetBorderBrushKey("Brush.Border04");
        return ValueEditor;
    }


    /// <summary>
    /// When several registered tokens bind the same brush key, the order of RegisteredTokens
    /// decides which token name is returned. Brush keys are compared ignoring case.
    /// </summary>
    private string GetDisplayKeyForBrushKey(string brushKey)
    {
        // 등록된 색상 토큰 중 해당 브러시 키에 바인딩된 토큰을 찾음
        foreach (string tokenName in ComponentLibraryColorBindingRegistry.RegisteredTokens)
        {
            IReadOnlyList<ColorOverrideBinding> bindings = ComponentLibraryColorBindingRegistry.GetBindings(tokenName);
            if (bindings.Any(b => string.Equals(b.BrushKey, brushKey, StringComparison.OrdinalIgnoreCase)))
            {
                return tokenName;
            }
        }

        // 바인딩이 없는 경우 브러시 키 자체를 표시 키로 사용
        if (brushKey.StartsWith("Brush.", StringComparison.OrdinalIgnoreCase))
        {
            return brushKey.Substring(6); // "Brush." 제거
        }

        return brushKey;
    }
}
