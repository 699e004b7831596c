/*
 * Keeps the indicator drawer's available, active and ordered indicator ids in step with callers,
 * builds the search box and profile tabs, and turns ids into main and vice sections filtered by
 * the search text. ConfigureIndicators and ResetSearchState update shared fields such as
 * _activeIndicatorIds, _availableIndicatorIds, _chartProfileKind and _searchBox. They then call
 * RequestRefreshSections only when the visible result can differ. BuildSections is static and pure
 * over its inputs. The profile tab bar only raises ChartProfileRequested; the drawer's own
 * _chartProfileKind changes only when ConfigureIndicators is called again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.Model;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart;

public partial class IndicatorSelectorDrawer : Grid
{
    /// <summary>
    /// Works in two phases. First it computes the new state and the change flags against the
    /// current fields. Then it overwrites the fields. The flags must be taken before the fields are
    /// cleared, or every comparison would be against the new values.
    /// </summary>
    public void ConfigureIndicators(
        ChartIndicatorProfileKind profileKind,
        IEnumerable<string> availableIndicatorIds,
        IEnumerable<string> activeIndicatorIds,
        IEnumerable<string>? mainIndicatorOrderIds = null,
        IEnumerable<string>? viceIndicatorOrderIds = null,
        Security? security = null,
        IEnumerable<string>? persistedActiveIndicatorIds = null)
    {
        // A null argument becomes an empty array. Otherwise blank ids are dropped and duplicates
        // collapse ordinally, keeping the first occurrence. The result is stored before
        // ApplyPersistedLibraryActiveIndicatorIds runs further down.
        _persistedActiveIndicatorIdsForLibrary = persistedActiveIndicatorIds == null
            ? Array.Empty<string>()
            : persistedActiveIndicatorIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        AttachCatalogService();
        // When no catalog service is attached, a null snapshot is passed. The returned flag is one
        // of the five reasons to refresh.
        var catalogSnapshotChanged = LoadCatalogSnapshot(_catalogService?.GetSnapshot());
        var profileChanged = _chartProfileKind != profileKind;
        var availableIndicatorIdList = availableIndicatorIds.Distinct(StringComparer.Ordinal).ToList();
        // The branch tests the raw argument, not the filtered list. So an empty but non-null
        // persisted collection still goes through MergeLibraryActiveIndicatorIds with the catalog
        // items.
        var activeIndicatorIdSet = persistedActiveIndicatorIds == null
            ? activeIndicatorIds.ToHashSet(StringComparer.Ordinal)
            : MergeLibraryActiveIndicatorIds(profileKind, activeIndicatorIds, _persistedActiveIndicatorIdsForLibrary, _catalogItemsById.Values)
                .ToHashSet(StringComparer.Ordinal);
        // Available ids are compared in order, but active ids only as a set. For example,
        // ["A","B"] becoming ["B","A"] counts as an available change, while the same swap in the
        // active ids does not.
        var availableChanged = !_availableIndicatorIds.SequenceEqual(availableIndicatorIdList, StringComparer.Ordinal);
        var activeChanged = !_activeIndicatorIds.SetEquals(activeIndicatorIdSet);
        // ToList copies the current orders because ConfigureIndicatorOrder rewrites
        // _mainIndicatorOrderIds and _viceIndicatorOrderIds in place. Comparing against the live
        // lists would always report no change.
        var previousMainOrder = _mainIndicatorOrderIds.ToList();
        var previousViceOrder = _viceIndicatorOrderIds.ToList();

        _chartProfileKind = profileKind;
        // A null or invalid security is replaced by Security.BadSecurity, so _currentSecurity is
        // never null. A security change alone does not trigger a refresh.
        _currentSecurity = security != null && Security.IsGood(security)
            ? security
            : Security.BadSecurity;
        // This runs after _chartProfileKind is updated, so the tab bar reflects the new profile.
        SyncProfileTabSelection();
        _footer.IsVisible = IsKlineCatalogMode;
        // The list and the set are refilled from the same deduplicated list, so they always hold
        // the same ids. The list keeps the caller's order and the set serves lookups.
        _availableIndicatorIds.Clear();
        _availableIndicatorIds.AddRange(availableIndicatorIdList);
        _availableIndicatorIdSet.Clear();
        _availableIndicatorIdSet.UnionWith(_availableIndicatorIds);
        _activeIndicatorIds.Clear();
        _activeIndicatorIds.UnionWith(activeIndicatorIdSet);
        ApplyPersistedLibraryActiveIndicatorIds();

        ConfigureIndicatorOrder(mainIndicatorOrderIds, viceIndicatorOrderIds);
        var orderChanged = !previousMainOrder.SequenceEqual(_mainIndicatorOrderIds, StringComparer.Ordinal) ||
                           !previousViceOrder.SequenceEqual(_viceIndicatorOrderIds, StringComparer.Ordinal);
        if (catalogSnapshotChanged || profileChanged || availableChanged || activeChanged || orderChanged)
        {
            RequestRefreshSections();
        }
    }

    /// <summary>
    /// Clears the search box, refocuses it and updates the search chrome. It asks for a refresh
    /// only if the text was non-blank. Whitespace-only text already matched everything in
    /// MatchesSearch, so clearing it changes no section.
    /// </summary>
    public void ResetSearchState()
    {
        SyncProfileTabSelection();
        var hadSearchText = !string.IsNullOrWhiteSpace(_searchBox.Text);
        // The flag stays raised only while Text is assigned. The finally block lowers it even if
        // the assignment throws.
        _isResettingSearchState = true;
        try
        {
            _searchBox.Text = string.Empty;
        }
        finally
        {
            _isResettingSearchState = false;
        }
        _searchBox.Focus();
        UpdateSearchChrome();
        if (hadSearchText)
        {
            RequestRefreshSections();
        }
    }

    /// <summary>
    /// HashSet Add and Remove make repeated calls harmless. Only the visual is updated here;
    /// sections are not rebuilt.
    /// </summary>
    public void SetIndicatorChecked(string indicatorId, bool isChecked)
    {
        if (isChecked)
        {
            _ = _activeIndicatorIds.Add(indicatorId);
        }
        else
        {
            _ = _activeIndicatorIds.Remove(indicatorId);
        }

        // Only the first related id's visual is updated. GetRelatedIndicatorIds must return at
        // least one id, or the indexer throws.
        UpdateIndicatorItemVisual(GetRelatedIndicatorIds(indicatorId)[0]);
    }

    /// <summary>
    /// Sets the text only. Unlike ApplySearchTextForTest, it neither updates the chrome nor
    /// rebuilds the sections.
    /// </summary>
    internal void SetSearchTextForTest(string? text)
    {
        _searchBox.Text = text ?? string.Empty;
    }

    internal void ApplySearchTextForTest(string? text)
    {
        // RefreshSections runs synchronously here instead of through RequestRefreshSections, so a
        // test can inspect the result right away.
        SetSearchTextForTest(text);
        UpdateSearchChrome();
        RefreshSections();
    }

    /// <summary>
    /// True while the scroll viewer still holds the root content rather than some replacement.
    /// </summary>
    internal bool IsSearchToolbarPreservedForTest =>
        ReferenceEquals(_sectionsScrollViewer.Content, _sectionsRootContent);

    internal bool IsShowingEmptyStateForTest =>
        _sectionsHost.Children.Contains(_emptyStateContent);

    internal string? EmptyStateTextForTest =>
        _emptyStateContent.Text;

    internal string? EmptyStateIconKeyForTest =>
        _emptyStateContent.IconKey;

    internal bool IsLibraryNavigationVisibleForTest =>
        IsKlineCatalogMode;

    internal bool IsFooterVisibleForTest =>
        _footer.IsVisible;

    internal bool IsVirtualizedListActiveForTest =>
        _isVirtualizedListActive;

    internal Thickness ContentSlotPaddingForTest =>
        _contentSlot.Padding;

    internal double ContentRowSpacingForTest =>
        _drawerContent.RowSpacing;

    internal Thickness SectionsCardPaddingForTest =>
        _sectionsCard.Padding;

    internal Thickness SectionsViewportMarginForTest =>
        _sectionsViewport.Margin;

    internal double ProfileTabLeftForTest =>
        _profileTabBar.Bounds.X;

    internal double ProfileTabWidthForTest =>
        _profileTabBar.Bounds.Width;

    internal double ContentWidthForTest =>
        _drawerContent.Bounds.Width;

    internal double SearchLeftForTest =>
        _searchShell.Bounds.X;

    internal double SectionsCardLeftForTest =>
        _sectionsCard.Bounds.X;

    /// <summary>
    /// Indicators with no built visual yield an empty list instead of throwing.
    /// </summary>
    internal IReadOnlyList<FxButton> GetIndicatorActionButtonsForTest(string indicatorId)
    {
        return _itemVisualsByIndicatorId.TryGetValue(indicatorId, out var visual)
            ? visual.ActionButtons
            : Array.Empty<FxButton>();
    }

    internal string? HoveredIndicatorIdForTest
    {
        get => _hoveredIndicatorId;
        set => _hoveredIndicatorId = value;
    }

    /// <summary>
    /// Builds an item state that uses the id as its display name. Following the argument order in
    /// BuildSections, it is inactive and cannot open settings.
    /// </summary>
    internal void MoveFavoriteIndicatorToTopForTest(string indicatorId, bool isMain)
    {
        MoveFavoriteIndicatorToTop(new IndicatorSelectorItemState(
            indicatorId,
            indicatorId,
            isMain,
            false,
            false,
            true));
    }

    internal ChartIndicatorProfileKind? SelectedProfileTabKindForTest =>
        _profileTabBar.SelectedItem is IndicatorLibraryProfileTabItem item
            ? item.ProfileKind
            : null;

    internal IndicatorCatalogSource SelectedIndicatorSourceForTest =>
        _selectedIndicatorSource;

    /// <summary>
    /// Single throws unless exactly one reorder host was registered for the section's group key
    /// while the section was built.
    /// </summary>
    internal (Control Section, Panel ReorderHost) BuildSectionWithReorderHostForTest(
        IndicatorSelectorSectionState section)
    {
        var control = BuildSection(section);
        var host = _reorderGroupKeys.Single(pair =>
            string.Equals(pair.Value, section.GroupKey, StringComparison.Ordinal)).Key;
        return (control, host);
    }

    /// <summary>
    /// Seeds the drag fields as if a drag had started in sourceHost. It then drops the row at index
    /// 0 of targetHost and clears the drag state, as the end of a real drag would.
    /// </summary>
    internal void MoveFavoriteDragRowForTest(Panel sourceHost, Panel targetHost, FxBorder row)
    {
        _favoriteDraggingRow = row;
        _favoriteDragItemsHost = sourceHost;
        MoveFavoriteDragRow(targetHost, 0);
        RefreshCustomGroupEmptyStates();
        ResetFavoriteDragState();
    }

    /// <summary>
    /// Ids are deduplicated ordinally. Ids with no indicator model, or whose name fails the search,
    /// are skipped. The rest split on IsMain and each side is sorted by IndicatorOrderingPolicy. An
    /// empty side produces no section, so a search matching only main indicators returns one
    /// section, and one matching nothing returns an empty list. A null canOpenSettings lets every
    /// item open settings.
    /// </summary>
    internal static IReadOnlyList<IndicatorSelectorSectionState> BuildSections(
        IEnumerable<string> availableIndicatorIds,
        IReadOnlySet<string> activeIndicatorIds,
        string? searchText,
        bool isMainExpanded,
        bool isViceExpanded,
        Func<string, IndicatorModel, bool>? canOpenSettings = null)
    {
        var resolveCanOpenSettings = canOpenSettings ?? ((_, _) => true);
        var normalizedSearch = (searchText ?? string.Empty).Trim();
        var mainItems = new List<IndicatorSelectorItemState>();
        var viceItems = new List<IndicatorSelectorItemState>();

        foreach (var indicatorId in availableIndicatorIds.Distinct(StringComparer.Ordinal))
        {
            var model = IndicatorConfig.GetIndicatorById(indicatorId);
            if (model == null ||
                !MatchesSearch(model, indicatorId, normalizedSearch))
            {
                continue;
            }

            var item = new IndicatorSelectorItemState(
                indicatorId,
                model.Name,
                model.IsMain,
                activeIndicatorIds.Contains(indicatorId),
                resolveCanOpenSettings(indicatorId, model),
                true);
            if (model.IsMain)
            {
                mainItems.Add(item);
            }
            else
            {
                viceItems.Add(item);
            }
        }

        IndicatorOrderingPolicy.SortIndicatorItems(mainItems);
        IndicatorOrderingPolicy.SortIndicatorItems(viceItems);

        var sections = new List<IndicatorSelectorSectionState>();
        if (mainItems.Count > 0)
        {
            sections.Add(new IndicatorSelectorSectionState("主图指标", true, isMainExpanded, mainItems));
        }

        if (viceItems.Count > 0)
        {
            sections.Add(new IndicatorSelectorSectionState("副图指标", false, isViceExpanded, viceItems));
        }

        return sections;
    }

    /// <summary>
    /// Blank search matches every indicator. Otherwise it is a case-insensitive substring test on
    /// the model name; the indicator id is not searched.
    /// </summary>
    private static bool MatchesSearch(
        IndicatorModel model,
        string indicatorId,
        string normalizedSearch)
    {
        if (string.IsNullOrWhiteSpace(normalizedSearch))
        {
            return true;
        }

        return model.Name.Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The text box is stripped of border, padding and background so the surrounding shell draws
    /// the chrome. Colours and line height come from dynamic resources and follow theme changes.
    /// </summary>
    private TextBox CreateSearchTextBox()
    {
        var textBox = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            PlaceholderText = "搜索指标",
            FocusAdorner = null
        };
        textBox.Bind(
            TextBox.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height18));
        textBox.Classes.Add(SearchInputTextBoxClass);
        textBox.SetFontSizeKey(FontKeys.Smaller);
        textBox.SetBackgroundKey("Brush.Transparent");
        textBox.SetBorderBrushKey("Brush.Transparent");
        textBox.SetForegroundKey("Brush.TextPrimary");
        textBox.Bind(
            TextBox.PlaceholderForegroundProperty,
            new DynamicResourceExtension("Brush.TextTertiary"));
        textBox.TemplateApplied += OnSearchInputTemplateApplied;
        return textBox;
    }

    /// <summary>
    /// The theme's pointer-over and focus states and the template's PART_BorderElement would
    /// otherwise paint their own background and border. These styles force them transparent for
    /// text boxes carrying SearchInputTextBoxClass.
    /// </summary>
    private void InstallSearchInputStyles()
    {
        var normalStyle = new Style(x => x.OfType<TextBox>().Class(SearchInputTextBoxClass).Class(":pointerover"));
        normalStyle.Setters.Add(new Setter(
            TemplatedControl.BackgroundProperty,
            new DynamicResourceExtension("Brush.Transparent")));
        normalStyle.Setters.Add(new Setter(
            TemplatedControl.BorderBrushProperty,
            new DynamicResourceExtension("Brush.Transparent")));
        Styles.Add(normalStyle);

        var focusStyle = new Style(x => x.OfType<TextBox>().Class(SearchInputTextBoxClass).Class(":focus"));
        focusStyle.Setters.Add(new Setter(
            TemplatedControl.BackgroundProperty,
            new DynamicResourceExtension("Brush.Transparent")));
        focusStyle.Setters.Add(new Setter(
            TemplatedControl.BorderBrushProperty,
            new DynamicResourceExtension("Brush.Transparent")));
        Styles.Add(focusStyle);

        var borderStyle = new Style(x => x
            .OfType<TextBox>()
            .Class(SearchInputTextBoxClass)
            .Template()
            .OfType<Border>()
            .Name("PART_BorderElement"));
        borderStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")));
        borderStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent")));
        borderStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
        Styles.Add(borderStyle);
    }

    /// <summary>
    /// Sets the template border directly once the template exists, as a second layer next to the
    /// styles. If the part is not found, nothing is changed.
    /// </summary>
    private static void OnSearchInputTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (e.NameScope.Find<Border>("PART_BorderElement") is { } border)
        {
            border.BorderThickness = new Thickness(0);
            border.BorderBrush = Brushes.Transparent;
            border.Background = Brushes.Transparent;
        }
    }

    /// <summary>
    /// The row's columns are 16 for the icon, 6 for a gap and the rest for _searchBox, which is
    /// placed in column 2. The icon ignores hit testing, so clicks pass to the row.
    /// </summary>
    private FxBorder BuildSearchShell()
    {
        var shell = new FxBorder
        {
            Height = SearchBoxHeight,
            BorderThickness = new Thickness(SearchBorderThickness)
        };
        shell.SetBackgroundKey("Brush.SurfaceQuinary");
        shell.SetBorderBrushKey("Brush.Border12");
        shell.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,6,*"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumnSpan(row, 3);
        var icon = new GalvaRiaIcon(
            FigmaIconKeys.CommonSearch24,
            "Brush.IconSecondary",
            "Brush.IconSecondary")
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        row.Children.Add(icon);

        Grid.SetColumn(_searchBox, 2);
        row.Children.Add(_searchBox);

        shell.Padding = new Thickness(
            SearchLeadingPadding,
            SearchVerticalPadding,
            SearchTrailingPadding,
            SearchVerticalPadding);
        shell.Child = row;
        return shell;
    }

    /// <summary>
    /// Returns the shared _searchShell rather than a new control. Avalonia allows a control only
    /// one visual parent, so it can be placed in one spot at a time.
    /// </summary>
    private Control BuildSearchToolbar()
    {
        _searchShell.VerticalAlignment = VerticalAlignment.Stretch;
        return _searchShell;
    }

    /// <summary>
    /// Starts hidden. Both handlers mark the event handled so it does not bubble to the search
    /// shell. If one click raises both events, the second ResetSearchState finds empty text and
    /// skips the refresh.
    /// </summary>
    private Control BuildClearSearchButton()
    {
        var button = new Border
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            IsVisible = false,
            Child = new GalvaRiaIcon(FigmaIconKeys.CommonClose24, "Brush.IconSecondary", "Brush.IconActive")
            {
                Width = IndicatorCheckboxStrokeSize,
                Height = IndicatorCheckboxStrokeSize,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            }
        };
        button.Tapped += (_, e) =>
        {
            e.Handled = true;
            ResetSearchState();
        };
        button.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            ResetSearchState();
        };
        return button;
    }

    /// <summary>
    /// Offers exactly two profiles. First throws if _chartProfileKind is neither Trend nor Candle
    /// when the bar is built. The resource overrides set the segmented bar's height to 32 and its
    /// corner radius to 4.
    /// </summary>
    private FxOverflowTabBar BuildProfileTabBar()
    {
        var items = new[]
        {
            new IndicatorLibraryProfileTabItem(
                ChartIndicatorProfileKind.Trend,
                TrendIndicatorLibraryTabTitle),
            new IndicatorLibraryProfileTabItem(
                ChartIndicatorProfileKind.Candle,
                CandleIndicatorLibraryTabTitle)
        };
        var tabs = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Segmented,
            ItemsSource = items,
            DisplayMemberPath = nameof(IndicatorLibraryProfileTabItem.Title),
            SelectedItem = items.First(item => item.ProfileKind == _chartProfileKind),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            IsOverflowEnabled = false,
            AllowFullCollapse = false,
            ShowSeparators = false
        };
        tabs.Resources[FxComponentThemeTokens.MetricKey("avalonia.selection.segmentedTabBar", "Height")] = 32d;
        tabs.Resources[FxComponentThemeTokens.MetricKey("avalonia.selection.segmentedTabBar", "Radius.Medium")] = 4d;
        // Picking the tab of the current profile raises nothing. This covers
        // SyncProfileTabSelection setting SelectedItem to match _chartProfileKind. Otherwise the
        // event only asks for a profile switch, and the drawer changes profile when
        // ConfigureIndicators is called with the new kind.
        tabs.SelectionChanged += (_, _) =>
        {
            if (tabs.SelectedItem is not IndicatorLibraryProfileTabItem tab ||
                tab.ProfileKind == _chartProfileKind)
            {
                return;
            }

            ChartProfileRequested?.Invoke(tab.ProfileKind);
        };
        return tabs;
    }

    /// <summary>
    /// Returns without change if ItemsSource is not the tab item array or no tab matches the
    /// current profile. It assigns SelectedItem only when the selection differs, which avoids a
    /// redundant SelectionChanged.
    /// </summary>
    private void SyncProfileTabSelection()
    {
        if (_profileTabBar.ItemsSource is not IEnumerable<IndicatorLibraryProfileTabItem> items)
        {
            return;
        }

        var selected = items.FirstOrDefault(item => item.ProfileKind == _chartProfileKind);
        if (selected != null && !ReferenceEquals(_profileTabBar.SelectedItem, selected))
        {
            _profileTabBar.SelectedItem = selected;
        }
    }
}
