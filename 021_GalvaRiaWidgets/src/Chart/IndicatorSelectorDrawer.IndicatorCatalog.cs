/*
 * Turns a list of indicator ids into the rows and sections of the indicator picker, either split
 * into main-chart and sub-chart sections or grouped by category on the library's Indicator tab.
 * BuildCatalogSections picks the layout, and both layouts draw rows from BuildUniqueCatalogItems
 * and TryBuildCatalogItem, which combine the local indicator model with its optional catalog
 * entry. Each row gets a resolved model state, a status label and a list of actions. The methods
 * share the drawer's catalog map, favorites list, selected tab and source filter, and per-group
 * expansion state, so these must be loaded before sections are built. The static helpers are
 * internal and depend only on their arguments.
 */
using System.Text.Json;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.Widgets.Chart;

public partial class IndicatorSelectorDrawer
{
    /// <summary>
    /// Returns no sections when no id survives the search. Once any row exists, both the main and
    /// the sub-chart section are always added, and the empty one carries an empty flag rather than
    /// being dropped.
    /// </summary>
    private IReadOnlyList<IndicatorSelectorSectionState> BuildCatalogSections(
        IEnumerable<string> indicatorIds,
        IReadOnlySet<string> activeIndicatorIds,
        string searchText)
    {
        // On the library's Indicator tab, rows are grouped by category instead of split by chart
        // type.
        if (IsLibraryNavigationMode && _selectedPrimaryTab == IndicatorLibraryPrimaryTab.Indicator)
        {
            return BuildIndicatorCatalogSections(indicatorIds, activeIndicatorIds, searchText);
        }

        var normalizedSearch = (searchText ?? string.Empty).Trim();
        var mainItems = new List<IndicatorSelectorItemState>();
        var viceItems = new List<IndicatorSelectorItemState>();
        foreach (var item in BuildUniqueCatalogItems(indicatorIds, activeIndicatorIds, normalizedSearch))
        {
            if (item.IsMain)
            {
                mainItems.Add(item);
            }
            else
            {
                viceItems.Add(item);
            }
        }

        // Favorites follow the user's shortcut order, the K-line and trend views follow the stored
        // per-chart order, and every other mode uses the default item sort.
        if (IsFavoriteCatalogMode)
        {
            IndicatorOrderingPolicy.SortIndicatorItemsByExplicitOrder(
                mainItems,
                _shortcutIndicatorIds);
            IndicatorOrderingPolicy.SortIndicatorItemsByExplicitOrder(
                viceItems,
                _shortcutIndicatorIds);
        }
        else if (IsKlineCatalogMode || IsTrendCatalogMode)
        {
            IndicatorOrderingPolicy.SortChartOrderItems(mainItems, _mainIndicatorOrderIds);
            IndicatorOrderingPolicy.SortChartOrderItems(viceItems, _viceIndicatorOrderIds);
        }
        else
        {
            IndicatorOrderingPolicy.SortIndicatorItems(mainItems);
            IndicatorOrderingPolicy.SortIndicatorItems(viceItems);
        }

        var sections = new List<IndicatorSelectorSectionState>();
        if (mainItems.Count > 0 || viceItems.Count > 0)
        {
            sections.Add(new IndicatorSelectorSectionState(
                IsLibraryNavigationMode ? "主图指标" : "主图",
                true,
                _isMainExpanded,
                mainItems,
                mainItems.Count == 0,
                GroupKey: "__main"));
        }

        // This uses the same condition as the main section, so with 3 main rows and 0 sub-chart
        // rows the result still has two sections, the second marked empty.
        if (mainItems.Count > 0 || viceItems.Count > 0)
        {
            sections.Add(new IndicatorSelectorSectionState(
                IsLibraryNavigationMode ? "副图指标" : "副图",
                false,
                _isViceExpanded,
                viceItems,
                viceItems.Count == 0,
                GroupKey: "__vice"));
        }

        return sections;
    }

    /// <summary>
    /// Moves the library tabs so that the editor's current selection, or at least some content, is
    /// visible. A known selected id opens Favorites (with the All filter) if it is a shortcut,
    /// otherwise the Indicator tab under that item's source. With no known selection, an empty
    /// Favorites tab switches to the first source with items, checking Custom, then System, then
    /// Square. If none has items, the tab is left unchanged.
    /// </summary>
    private void EnsureEditorNavigationSelection()
    {
        if (!string.IsNullOrWhiteSpace(_editorSelectedIndicatorId)
            && _catalogItemsById.TryGetValue(_editorSelectedIndicatorId, out var selectedItem))
        {
            if (_shortcutIndicatorIdSet.Contains(_editorSelectedIndicatorId))
            {
                _selectedPrimaryTab = IndicatorLibraryPrimaryTab.Favorite;
                _selectedFavoriteSource = IndicatorLibrarySourceFilter.All;
                return;
            }

            _selectedPrimaryTab = IndicatorLibraryPrimaryTab.Indicator;
            _selectedIndicatorSource = ResolveCatalogSource(selectedItem);
            return;
        }

        // Any tab other than Favorites, or a Favorites tab that has items, is left as it is.
        if (_selectedPrimaryTab != IndicatorLibraryPrimaryTab.Favorite
            || HasEditorSourceItems(source: null))
        {
            return;
        }

        foreach (var source in new[]
                 {
                     IndicatorCatalogSource.Custom,
                     IndicatorCatalogSource.System,
                     IndicatorCatalogSource.Square
                 })
        {
            if (!HasEditorSourceItems(source))
            {
                continue;
            }

            _selectedPrimaryTab = IndicatorLibraryPrimaryTab.Indicator;
            _selectedIndicatorSource = source;
            return;
        }
    }

    /// <summary>
    /// Counts only indicator-kind catalog entries that are candle indicators and not written in
    /// Python. A null source asks about favorites. A concrete source asks whether any entry
    /// resolves to it, and Custom entries must also pass the visible-custom check.
    /// </summary>
    private bool HasEditorSourceItems(IndicatorCatalogSource? source)
    {
        return _catalogItemsById.Values.Any(item =>
            item.Kind == IndicatorCatalogKind.Indicator &&
            !IndicatorCatalogScope.IsNonCandleIndicator(item.IndicatorId) &&
            !IndicatorSourceCodeLanguages.IsPython(item.SourceCodeLanguage) &&
            (source == null
                ? _shortcutIndicatorIdSet.Contains(item.IndicatorId)
                : ResolveCatalogSource(item) == source.Value &&
                  (source.Value != IndicatorCatalogSource.Custom ||
                   IndicatorCatalogService.IsVisibleCustomIndicatorItem(item))));
    }

    /// <summary>
    /// Builds one section per category for the Indicator tab. Group names come from
    /// ResolveIndicatorCatalogGroupNames, so custom groups that have no matching rows can still
    /// appear as empty sections while no search is active. Rows in a custom group with a stored id
    /// order follow that order; all other groups use the default sort.
    /// </summary>
    private IReadOnlyList<IndicatorSelectorSectionState> BuildIndicatorCatalogSections(
        IEnumerable<string> indicatorIds,
        IReadOnlySet<string> activeIndicatorIds,
        string searchText)
    {
        var normalizedSearch = (searchText ?? string.Empty).Trim();
        var itemsByGroup = new Dictionary<string, List<IndicatorSelectorItemState>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in BuildUniqueCatalogItems(indicatorIds, activeIndicatorIds, normalizedSearch))
        {
            // Blank categories fall into the default group; names are trimmed so " Trend" and
            // "Trend" share a group, and grouping ignores case.
            var groupName = string.IsNullOrWhiteSpace(item.Category)
                ? DefaultIndicatorCategory
                : item.Category.Trim();
            // The dictionary key keeps the spelling of the first item seen in that group.
            if (!itemsByGroup.TryGetValue(groupName, out var items))
            {
                items = [];
                itemsByGroup.Add(groupName, items);
            }

            items.Add(item);
        }

        var visibleGroupNames = ResolveIndicatorCatalogGroupNames(
            _selectedIndicatorSource,
            itemsByGroup.Keys,
            _catalogSnapshot?.CustomIndicatorGroups.GroupNames);
        if (visibleGroupNames.Count == 0)
        {
            return Array.Empty<IndicatorSelectorSectionState>();
        }

        var sections = new List<IndicatorSelectorSectionState>();
        foreach (var groupName in visibleGroupNames)
        {
            // A group name supplied only by the custom group list has no rows, so it gets an empty
            // list.
            if (!itemsByGroup.TryGetValue(groupName, out var items))
            {
                items = [];
            }

            // During a search, empty groups are hidden so that only groups with matches remain.
            if (normalizedSearch.Length > 0 && items.Count == 0)
            {
                continue;
            }

            if (_selectedIndicatorSource == IndicatorCatalogSource.Custom
                && _catalogSnapshot?.CustomIndicatorGroups.IndicatorIdsByGroup.TryGetValue(
                    groupName,
                    out var groupOrderIds) == true)
            {
                IndicatorOrderingPolicy.SortIndicatorItemsByExplicitOrder(items, groupOrderIds);
            }
            else
            {
                IndicatorOrderingPolicy.SortIndicatorItems(items);
            }

            // Groups start expanded; only a stored false collapses one.
            var expanded = !_indicatorGroupExpandedStates.TryGetValue(groupName, out var storedExpanded)
                || storedExpanded;
            // An empty group takes its main-chart flag from no row, so it is treated as a
            // sub-chart group.
            var isMain = items.FirstOrDefault()?.IsMain == true;
            // The trailing flags are the group key, whether the source is Custom, a flag that is
            // true in custom catalog mode for every group except the default category (compared
            // ordinally), and a constant false.
            sections.Add(new IndicatorSelectorSectionState(
                groupName,
                isMain,
                expanded,
                items,
                items.Count == 0,
                groupName,
                _selectedIndicatorSource == IndicatorCatalogSource.Custom,
                IsCustomIndicatorCatalogMode && !string.Equals(
                    groupName,
                    DefaultIndicatorCategory,
                    StringComparison.Ordinal),
                false));
        }

        return sections;
    }

    /// <summary>
    /// Maps every id to the first id of its related group and keeps each representative once. For
    /// example, if ids A and B share the related list [A, B], only A is built into a row. Ids with
    /// no model, or that fail the search, are skipped.
    /// </summary>
    private IReadOnlyList<IndicatorSelectorItemState> BuildUniqueCatalogItems(
        IEnumerable<string> indicatorIds,
        IReadOnlySet<string> activeIndicatorIds,
        string normalizedSearch)
    {
        var items = new List<IndicatorSelectorItemState>();
        foreach (var indicatorId in indicatorIds
                     .Select(id => GetRelatedIndicatorIds(id)[0])
                     .Distinct(StringComparer.Ordinal))
        {
            if (TryBuildCatalogItem(indicatorId, normalizedSearch, activeIndicatorIds, out var item))
            {
                items.Add(item);
            }
        }

        return items;
    }

    /// <summary>
    /// Builds the row for one catalog indicator from its local model and catalog entry. Ids with no
    /// model, or that do not match the search, give no row.
    /// </summary>
    private bool TryBuildCatalogItem(
        string indicatorId,
        string normalizedSearch,
        IReadOnlySet<string> activeIndicatorIds,
        out IndicatorSelectorItemState item)
    {
        // The out value is only meaningful when the method returns true.
        item = null!;
        var model = IndicatorConfig.GetIndicatorById(indicatorId);
        if (model == null || !MatchesSearch(model, indicatorId, normalizedSearch))
        {
            return false;
        }

        // The catalog entry is optional, so a missing one passes null on to the source, state and
        // action resolution.
        _catalogItemsById.TryGetValue(indicatorId, out var catalogItem);
        var source = ResolveCatalogSource(catalogItem);
        // A flag counts as set if either the catalog entry or the local model sets it.
        var isCloudSynced = catalogItem?.IsCloudSynced == true || model.IsCloudSync == 1;
        var isDraft = catalogItem?.IsDraft == true || model.IsDraft;
        // With no catalog entry, the state is resolved from the model alone, using Unknown and
        // version 0.
        var modelState = ResolveCatalogModelState(
            model,
            catalogItem?.ModelState ?? IndicatorCatalogModelState.Unknown,
            catalogItem?.Version ?? 0);
        // Draft rows are never selectable. The model's chart-runtime support is passed in as the
        // profile-support flag, so an Unsupported state only blocks selection when the model
        // itself is not chart-supported.
        var isSelectable = !isDraft
            && !ShouldBlockUnsupportedModelState(model.IsChartRuntimeSupported, modelState);
        var relatedIds = GetRelatedIndicatorIds(indicatorId);
        // In editor picker mode, activity is checked against the editor's selected id and the
        // activeIndicatorIds argument is not used. Otherwise a row is active if any of its related
        // ids is in that set.
        var isActive = IsEditorPickerMode
            ? IsIndicatorActive(indicatorId)
            : relatedIds.Any(activeIndicatorIds.Contains);
        // The pin-to-top action is offered only on the Favorites tab, and it is enabled only for a
        // shortcut that is not already first.
        var actions = BuildIndicatorActions(
            source,
            catalogItem,
            model,
            canOpenSettings: true,
            isFavorite: _shortcutIndicatorIds.Contains(indicatorId),
            includeSort: IsFavoriteCatalogMode,
            canSort: CanMoveIndicatorToTop(_shortcutIndicatorIds, indicatorId),
            isFavoriteTab: IsFavoriteCatalogMode,
            isDraft: isDraft);
        // The category comes from the catalog entry first, then from the model, then falls back to
        // empty.
        item = new IndicatorSelectorItemState(
            indicatorId,
            model.Name,
            model.IsMain,
            isActive,
            true,
            isSelectable,
            ResolveIndicatorStatusLabel(IsTrendCatalogMode, isCloudSynced, isDraft),
            source,
            actions,
            isCloudSynced,
            modelState,
            catalogItem?.Category ?? model.Category ?? string.Empty,
            catalogItem?.IsUploadedToSquare == true,
            isDraft,
            relatedIds);
        return true;
    }

    /// <summary>
    /// In library navigation mode, ids listed in the system catalog groups map to their whole group
    /// list; otherwise the id stands alone. Callers read element 0 as the group's representative,
    /// so every stored group list must contain at least one id.
    /// </summary>
    private IReadOnlyList<string> GetRelatedIndicatorIds(string indicatorId)
    {
        return IsLibraryNavigationMode && _systemCatalogGroups.TryGetValue(
            indicatorId,
            out var relatedIds)
            ? relatedIds
            : [indicatorId];
    }

    /// <summary>
    /// Unlike TryBuildCatalogItem, this reads the drawer's own active-id set rather than a
    /// passed-in one.
    /// </summary>
    private bool IsIndicatorActive(string indicatorId)
    {
        var relatedIds = GetRelatedIndicatorIds(indicatorId);
        return IsEditorPickerMode
            ? relatedIds.Contains(_editorSelectedIndicatorId ?? string.Empty)
            : relatedIds.Any(_activeIndicatorIds.Contains);
    }

    /// <summary>
    /// Custom group names come first in their given order, skipping blank names and names that
    /// repeat case-insensitively. The category names found in the rows follow, sorted by current
    /// culture and added only if not already present. For example, custom ["B", "a"] and found
    /// ["C", "A"] give ["B", "a", "C"]. For any source other than Custom, the custom names are
    /// ignored.
    /// </summary>
    internal static IReadOnlyList<string> ResolveIndicatorCatalogGroupNames(
        IndicatorCatalogSource source,
        IEnumerable<string> visibleGroupNames,
        IEnumerable<string>? customGroupNames)
    {
        ArgumentNullException.ThrowIfNull(visibleGroupNames);

        var result = new List<string>();
        if (source == IndicatorCatalogSource.Custom && customGroupNames != null)
        {
            foreach (var groupName in customGroupNames)
            {
                if (!string.IsNullOrWhiteSpace(groupName)
                    && result.All(existing => !string.Equals(
                        existing,
                        groupName,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    result.Add(groupName!);
                }
            }
        }

        foreach (var groupName in visibleGroupNames
                     .Where(name => !string.IsNullOrWhiteSpace(name))
                     .OrderBy(name => name, StringComparer.CurrentCulture))
        {
            if (result.All(existing => !string.Equals(
                    existing,
                    groupName,
                    StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(groupName);
            }
        }

        return result;
    }

    /// <summary>
    /// Copies the current orders before clearing them, so the copies can serve as the fallback when
    /// the requested order is merged. Available ids are split into main and sub-chart ids by
    /// IndicatorConfig, so each list is normalized only against ids of its own kind.
    /// </summary>
    private void ConfigureIndicatorOrder(
        IEnumerable<string>? mainIndicatorOrderIds,
        IEnumerable<string>? viceIndicatorOrderIds)
    {
        var mainFallback = _mainIndicatorOrderIds.ToList();
        var viceFallback = _viceIndicatorOrderIds.ToList();
        var availableMainIds = _availableIndicatorIds.Where(IndicatorConfig.IsMainIndicator).ToList();
        var availableViceIds = _availableIndicatorIds.Where(
            id => !IndicatorConfig.IsMainIndicator(id)).ToList();

        _mainIndicatorOrderIds.Clear();
        _mainIndicatorOrderIds.AddRange(IndicatorOrderingPolicy.NormalizeIndicatorOrder(
            mainIndicatorOrderIds,
            mainFallback,
            availableMainIds));
        _viceIndicatorOrderIds.Clear();
        _viceIndicatorOrderIds.AddRange(IndicatorOrderingPolicy.NormalizeIndicatorOrder(
            viceIndicatorOrderIds,
            viceFallback,
            availableViceIds));
    }

    /// <summary>
    /// Logs a warning only for rows that are not selectable or whose state is Unsupported. The key
    /// combines the indicator, profile, tab, source filter, state, reason and flags, so each
    /// distinct combination is logged once for as long as the key set is kept. The source language
    /// prefers the model's value and falls back to the catalog entry's.
    /// </summary>
    private void LogCatalogRenderDiagnosticIfNeeded(
        string indicatorId,
        IndicatorModel model,
        IndicatorCatalogItem? catalogItem,
        IndicatorCatalogSource source,
        IndicatorCatalogModelState modelState,
        bool isCloudSynced,
        bool cloudLanguageSupported,
        bool isProfileSupported,
        bool isCloudCandidate,
        bool isCustomCatalogCandidate,
        bool isSelectable)
    {
        if (isSelectable && modelState != IndicatorCatalogModelState.Unsupported)
        {
            return;
        }

        var sourceLanguage = string.IsNullOrWhiteSpace(model.SourceCodeLang)
            ? catalogItem?.SourceCodeLanguage ?? string.Empty
            : model.SourceCodeLang;
        var reason = ResolveCatalogRenderDiagnosticReason(
            model,
            modelState,
            isCloudSynced,
            cloudLanguageSupported,
            isProfileSupported,
            isCloudCandidate,
            isCustomCatalogCandidate,
            isSelectable);
        var diagnosticKey = string.Join("|",
            "catalog-render",
            indicatorId,
            _chartProfileKind,
            _selectedPrimaryTab,
            _selectedIndicatorSource,
            modelState,
            reason,
            isProfileSupported,
            isSelectable);
        // HashSet.Add returns false for a key already seen, which suppresses the repeat log.
        if (!_loggedSelectorDiagnosticKeys.Add(diagnosticKey))
        {
            return;
        }

        GalvaRia.Logging.LogHelper.Quote.LogWarn(
            $"[IndicatorRuntimeDiagnostic] stage=catalog-render, indicator={SanitizeDiagnosticValue(indicatorId)}, name={SanitizeDiagnosticValue(model.Name)}, " +
            $"state={modelState}, reason={reason}, cloudSynced={isCloudSynced}, " +
            $"runtimeReady={model.IsRuntimeReady}, sourceLanguage={SanitizeDiagnosticValue(sourceLanguage)}, " +
            $"sourceCodeEncrypted={model.SourceCodeEncrypt}, sourceCodeLength={model.SourceCode.Length}, " +
            $"hasFormulaSource={model.HasFormulaSourceForDiagnostics}, " +
            $"canResolveSource={IndicatorSourceCodeResolver.CanResolveForExecution(model)}, " +
            $"profile={_chartProfileKind}, profileSupported={isProfileSupported}, " +
            $"cloudCandidate={isCloudCandidate}, customCatalogCandidate={isCustomCatalogCandidate}, " +
            $"selectable={isSelectable}, source={source}, primaryTab={_selectedPrimaryTab}, " +
            $"sourceFilter={_selectedIndicatorSource}");
    }

    /// <summary>
    /// Picks one reason, checking in a fixed order. An unsupported language wins first. Next comes
    /// an Unsupported state, which is prefixed as overridden when the profile supports the row and
    /// it is selectable. Then a cloud model that is not Ready, giving for example
    /// "cloud-model-failed" for Failed. Then an unsupported profile with neither candidate flag.
    /// Otherwise the reason depends only on selectability.
    /// </summary>
    private static string ResolveCatalogRenderDiagnosticReason(
        IndicatorModel model,
        IndicatorCatalogModelState modelState,
        bool isCloudSynced,
        bool cloudLanguageSupported,
        bool isProfileSupported,
        bool isCloudCandidate,
        bool isCustomCatalogCandidate,
        bool isSelectable)
    {
        if (!cloudLanguageSupported)
        {
            return "source-language-unsupported";
        }

        if (modelState == IndicatorCatalogModelState.Unsupported)
        {
            var modelReason = model.GetChartRuntimeSupportFailureReason();
            if (isProfileSupported && isSelectable)
            {
                return string.IsNullOrWhiteSpace(modelReason)
                    ? "profile-supported-overrides-model-unsupported"
                    : $"profile-supported-overrides-{modelReason}";
            }

            return string.IsNullOrWhiteSpace(modelReason)
                ? "catalog-model-unsupported"
                : modelReason;
        }

        if (isCloudSynced && modelState != IndicatorCatalogModelState.Ready)
        {
            return "cloud-model-" + modelState.ToString().ToLowerInvariant();
        }

        if (!isProfileSupported && !isCloudCandidate && !isCustomCatalogCandidate)
        {
            return "profile-not-supported";
        }

        return isSelectable ? "catalog-state-mismatch" : "catalog-item-unavailable";
    }

    /// <summary>
    /// Blocks only when the state is Unsupported and the profile does not support the indicator;
    /// every other state passes.
    /// </summary>
    internal static bool ShouldBlockUnsupportedModelState(
        bool isProfileSupported,
        IndicatorCatalogModelState modelState)
    {
        return modelState == IndicatorCatalogModelState.Unsupported
               && !isProfileSupported;
    }

    /// <summary>
    /// A missing catalog entry is never an editable custom candidate.
    /// </summary>
    internal static bool IsCustomCatalogCandidate(
        IndicatorCatalogSource source,
        IndicatorCatalogItem? catalogItem)
    {
        return source == IndicatorCatalogSource.Custom && (catalogItem?.IsEditable ?? false);
    }

    /// <summary>
    /// A local model can override a catalog Failed or Unsupported state. If the catalog version is
    /// not newer than the model's and the model is runtime-ready and chart-supported, the result is
    /// Ready. For example, catalog Failed at version 3 with a ready, supported model at version 3
    /// gives Ready, while catalog version 4 keeps Failed. Otherwise a known catalog state is kept,
    /// and an Unknown catalog state is derived from the model.
    /// </summary>
    internal static IndicatorCatalogModelState ResolveCatalogModelState(
        IndicatorModel model,
        IndicatorCatalogModelState catalogModelState,
        int catalogVersion)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (catalogVersion <= model.Version
            && model.IsRuntimeReady
            && model.IsChartRuntimeSupported
            && catalogModelState is IndicatorCatalogModelState.Failed or IndicatorCatalogModelState.Unsupported)
        {
            return IndicatorCatalogModelState.Ready;
        }

        if (catalogModelState != IndicatorCatalogModelState.Unknown)
        {
            return catalogModelState;
        }

        if (!model.IsRuntimeReady)
        {
            return IndicatorCatalogModelState.Unknown;
        }

        return model.IsChartRuntimeSupported
            ? IndicatorCatalogModelState.Ready
            : IndicatorCatalogModelState.Unsupported;
    }

    /// <summary>
    /// In trend mode, cloud-synced rows get no label at all, even when they are drafts. Otherwise
    /// the draft label takes precedence over the cloud label.
    /// </summary>
    internal static string? ResolveIndicatorStatusLabel(
        bool isTrendCatalogMode,
        bool isCloudSynced,
        bool isDraft)
    {
        if (isTrendCatalogMode && isCloudSynced)
        {
            return null;
        }

        return isDraft
            ? "草稿"
            : isCloudSynced
                ? "云端"
                : null;
    }

    /// <summary>
    /// Builds the row's action buttons in display order. A custom draft gets only Edit (when its
    /// code is viewable) and Delete. Every other row gets the favorite action, then Backtest if the
    /// model supports it, then the source-specific actions, with Sort last. For example, a
    /// favorited System indicator that supports backtesting, shown outside the Favorites tab, gets
    /// ToggleFavorite, Backtest, ViewSource, Settings.
    /// </summary>
    internal static IReadOnlyList<IndicatorItemActionState> BuildIndicatorActions(
        IndicatorCatalogSource source,
        IndicatorCatalogItem? catalogItem,
        IndicatorModel model,
        bool canOpenSettings,
        bool isFavorite,
        bool includeSort,
        bool canSort,
        bool isFavoriteTab,
        bool includeBacktest = true,
        bool includeFavorite = true,
        bool isDraft = false)
    {
        // Draft status is also taken from the catalog entry and the model, so callers that pass
        // false still get draft handling.
        isDraft |= catalogItem?.IsDraft == true || model.IsDraft;
        // Non-candle indicators never show code actions, whether the id comes from the model or
        // from the catalog entry.
        var hasViewableCode = !IndicatorCatalogScope.IsNonCandleIndicator(model.IndicatorId)
            && !IndicatorCatalogScope.IsNonCandleIndicator(catalogItem?.IndicatorId);
        var hasSource = hasViewableCode
            && (source == IndicatorCatalogSource.System || source == IndicatorCatalogSource.Square)
            && (catalogItem != null || !string.IsNullOrWhiteSpace(model.SourceCode));
        var isEditableCustom = source == IndicatorCatalogSource.Custom && (catalogItem?.IsEditable ?? false);
        var canEditCustom = hasViewableCode && isEditableCustom;
        // On the Favorites tab, only drafts can be deleted.
        var canDeleteCustom = (isDraft || !isFavoriteTab) && isEditableCustom;
        var isCloudMode = source == IndicatorCatalogSource.Square;

        var actions = new List<IndicatorItemActionState>();
        if (isDraft
            && source == IndicatorCatalogSource.Custom)
        {
            if (hasViewableCode)
            {
                actions.Add(new IndicatorItemActionState(
                    IndicatorItemAction.Edit,
                    FigmaIconKeys.CommonEdit24,
                    "编辑",
                    canEditCustom));
            }

            actions.Add(new IndicatorItemActionState(
                IndicatorItemAction.Delete,
                FigmaIconKeys.CommonDelete24,
                "删除",
                canDeleteCustom));
            return actions;
        }

        if (includeFavorite)
        {
            // On the Favorites tab, the star always means remove, and it is enabled only when the
            // item is in fact a favorite.
            if (isFavoriteTab)
            {
                actions.Add(new IndicatorItemActionState(
                    IndicatorItemAction.RemoveFavorite,
                    FigmaIconKeys.FillStar24,
                    "取消收藏",
                    isFavorite,
                    "Brush.BrandPrimary"));
            }
            else
            {
                actions.Add(new IndicatorItemActionState(
                    IndicatorItemAction.ToggleFavorite,
                    isFavorite ? FigmaIconKeys.FillStar24 : FigmaIconKeys.CommonStar24,
                    isFavorite ? "取消收藏" : PrimaryFavoriteTabTitle,
                    true,
                    isFavorite ? "Brush.BrandPrimary" : "Brush.IconSecondary"));
            }
        }

        if (includeBacktest && model.IsBacktesting)
        {
            actions.Add(new IndicatorItemActionState(
                IndicatorItemAction.Backtest,
                FigmaIconKeys.CommonPlay24,
                "运行回测",
                true,
                "Brush.IconSecondary"));
        }

        switch (source)
        {
            case IndicatorCatalogSource.Custom:
                if (hasViewableCode)
                {
                    actions.Add(new IndicatorItemActionState(
                        IndicatorItemAction.Edit,
                        FigmaIconKeys.CommonEdit24,
                        "编辑",
                        canEditCustom));
                }

                actions.Add(new IndicatorItemActionState(
                    IndicatorItemAction.Settings,
                    FigmaIconKeys.CommonSetting24,
                    "设置",
                    canOpenSettings));
                // Non-draft custom rows on the Favorites tab get no Delete button.
                if (!isFavoriteTab)
                {
                    actions.Add(new IndicatorItemActionState(
                        IndicatorItemAction.Delete,
                        FigmaIconKeys.CommonDelete24,
                        "删除",
                        canDeleteCustom));
                }
                break;
            case IndicatorCatalogSource.System:
                if (hasViewableCode)
                {
                    actions.Add(new IndicatorItemActionState(
                        IndicatorItemAction.ViewSource,
                        FigmaIconKeys.CommonFile24,
                        "查看源码",
                        hasSource));
                }

                actions.Add(new IndicatorItemActionState(
                    IndicatorItemAction.Settings,
                    FigmaIconKeys.CommonSetting24,
                    "设置",
                    canOpenSettings));
                break;
            case IndicatorCatalogSource.Square:
                if (hasViewableCode)
                {
                    actions.Add(new IndicatorItemActionState(
                        IndicatorItemAction.ViewSource,
                        FigmaIconKeys.CommonFile24,
                        "查看源码",
                        hasSource));
                }

                actions.Add(new IndicatorItemActionState(
                    IndicatorItemAction.Settings,
                    FigmaIconKeys.CommonSetting24,
                    "设置",
                    canOpenSettings));
                // Square items are the only ones that can be uninstalled, and since isCloudMode is
                // true for Square, this button is always enabled here.
                actions.Add(new IndicatorItemActionState(
                    IndicatorItemAction.Uninstall,
                    FigmaIconKeys.CommonUninstall24,
                    "卸载",
                    isCloudMode));
                break;
        }

        if (includeSort)
        {
            actions.Add(new IndicatorItemActionState(
                IndicatorItemAction.Sort,
                FigmaIconKeys.CommonTop24,
                "置顶",
                canSort));
        }

        return actions;
    }

    /// <summary>
    /// Returns true only when the id is present and not already first. With ["a", "b"], "b" gives
    /// true, while "a" and a missing "c" give false. Matching is ordinal, and only the first
    /// occurrence is checked.
    /// </summary>
    internal static bool CanMoveIndicatorToTop(
        IReadOnlyList<string> currentOrder,
        string indicatorId)
    {
        for (var index = 0; index < currentOrder.Count; index += 1)
        {
            if (string.Equals(currentOrder[index], indicatorId, StringComparison.Ordinal))
            {
                return index > 0;
            }
        }

        return false;
    }

    /// <summary>
    /// The primary tab bar is always shown; the source sub-tabs appear only under the Favorites and
    /// Indicator tabs.
    /// </summary>
    private Control BuildLibraryNavigation()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Top
        };
        panel.Children.Add(BuildPrimaryTabBar());
        if (_selectedPrimaryTab == IndicatorLibraryPrimaryTab.Favorite
            || _selectedPrimaryTab == IndicatorLibraryPrimaryTab.Indicator)
        {
            panel.Children.Add(BuildSecondarySourceTabBar(_selectedPrimaryTab));
        }

        return panel;
    }
}
