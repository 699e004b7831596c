/*
 * Handles what the indicator selector drawer does when the user acts on it. It reacts to catalog
 * and search changes, and sends each item's menu action to editing, backtest, favorite, reorder,
 * delete or uninstall flows. It also works out which indicator ids are candidates for the current
 * catalog view. The favorite flows leave _shortcutIndicatorIds unchanged and pass a newly computed
 * list to the catalog service's SaveShortcutIndicatorIdsAsync. The async flows await with
 * ConfigureAwait(true), so status messages and events after each await run on the captured UI
 * context. The internal static filters work only on their arguments, so they can be called without
 * a drawer instance.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.Chart;
using GalvaRia.Model.Indicator;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRiaSecurity = global::GalvaRia.Model.Security;

namespace GalvaRia.Widgets.Chart;

public partial class IndicatorSelectorDrawer : Grid
{
    /// <summary>
    /// Two layouts are equal only if the group names match in order (ordinal), the group
    /// dictionaries have the same count, and each named group has an id list in the same order in
    /// both. For example, names [A,B] against [B,A] differ, and so does group A with ids [x,y]
    /// against [y,x].
    /// </summary>
    private static bool CustomIndicatorGroupLayoutsEqual(
        IndicatorCustomGroupLayout previous,
        IndicatorCustomGroupLayout current)
    {
        if (!previous.GroupNames.SequenceEqual(
                current.GroupNames,
                StringComparer.Ordinal) ||
            previous.IndicatorIdsByGroup.Count != current.IndicatorIdsByGroup.Count)
            return false;

        foreach (var groupName in previous.GroupNames)
        {
            // Each group name must have an entry in both dictionaries. A name that is missing from
            // either side makes the layouts differ, even when the counts agree.
            if (!current.IndicatorIdsByGroup.TryGetValue(
                    groupName,
                    out var currentIds) ||
                !previous.IndicatorIdsByGroup.TryGetValue(
                    groupName,
                    out var previousIds) ||
                !previousIds.SequenceEqual(currentIds, StringComparer.Ordinal))
                return false;
        }

        return true;
    }
    private void OnCatalogChanged(object? sender, IndicatorCatalogChangedEventArgs e)
    {
        // Catalog events that arrive while the drawer is detached are dropped. The drawer does not
        // queue them for a later refresh.
        if (!_isAttachedToVisualTree)
            return;

        // Events raised off the UI thread are posted back to this same handler on the UI thread.
        // Catalog state and sections are therefore only ever touched from the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(
                () => OnCatalogChanged(sender, e));
            return;
        }

        // Both results are stored before the test, so the persisted active ids are reapplied even
        // when the catalog snapshot itself did not change.
        var catalogChanged = LoadCatalogSnapshot(e.Snapshot);
        var activeIndicatorsChanged = ApplyPersistedLibraryActiveIndicatorIds();
        // A section refresh is requested only when the snapshot or the active-indicator set
        // actually changed.
        if (!catalogChanged && !activeIndicatorsChanged)
            return;
        RequestRefreshSections();
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The search chrome is always updated. The section refresh is skipped while
        // _isResettingSearchState is set, so clearing the text in code does not start an extra
        // refresh.
        UpdateSearchChrome();
        if (_isResettingSearchState)
            return;
        RequestRefreshSections();
    }

    private void OnSearchFocusChanged(object? sender, RoutedEventArgs e)
    {
        UpdateSearchChrome();
    }

    private void OpenIndicatorWorkspace()
    {
        // The workspace service is looked up each time it is needed. If it is missing, the user
        // sees an error status and the drawer stays open.
        var workspaceService = ServiceLocator.TryGetService<IIndicatorWorkspaceService>();
        if (workspaceService == null)
        {
            ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
            return;
        }

        // Opens the editor with no indicator id and the "IndicatorLibrary" source tag. The current
        // security is passed only when IsGood accepts it. ApplyIndicatorToChart is the callback
        // for adding an indicator from the editor.
        workspaceService.OpenEditor(new IndicatorWorkspaceOpenRequest(
            TopLevel.GetTopLevel(this) as Window,
            null,
            "IndicatorLibrary",
            GalvaRiaSecurity.IsGood(_currentSecurity) ? _currentSecurity : null,
            false,
            null,
            null,
            ApplyIndicatorToChart));
        // The drawer asks to be closed once the editor has been asked to open.
        CloseRequested?.Invoke();
    }

    private void ApplyIndicatorToChart(string indicatorId)
    {
        // For a group with more than one related id, nothing is toggled if any member is already
        // active. For example, with related ids [a,b] and b active, applying a does nothing. A
        // lone id is always toggled on.
        var relatedIds = GetRelatedIndicatorIds(indicatorId);
        if (relatedIds.Count > 1 &&
            relatedIds.Any(_activeIndicatorIds.Contains))
            return;

        IndicatorToggled?.Invoke(indicatorId, true);
    }

    private void ExecuteIndicatorAction(
        IndicatorSelectorItemState item,
        IndicatorItemAction action)
    {
        // Async actions are started with a discard and not awaited. Each one shows its own status
        // or logs its own failures. Any action not listed here is ignored.
        switch (action)
        {
            case IndicatorItemAction.Edit:
                OpenIndicatorWorkspace(
                    item.IndicatorId,
                    "IndicatorLibrary.Edit");
                break;
            case IndicatorItemAction.ViewSource:
                OpenIndicatorWorkspace(
                    item.IndicatorId,
                    "IndicatorLibrary.Source");
                break;
            case IndicatorItemAction.Settings:
                IndicatorSettingsRequested?.Invoke(item.IndicatorId);
                break;
            case IndicatorItemAction.Backtest:
                OpenIndicatorBacktest(item);
                break;
            case IndicatorItemAction.ToggleFavorite:
                _ = ToggleFavoriteIndicatorAsync(item);
                break;
            case IndicatorItemAction.RemoveFavorite:
                _ = RemoveFavoriteIndicatorAsync(item);
                break;
            case IndicatorItemAction.Sort:
                MoveFavoriteIndicatorToTop(item);
                break;
            case IndicatorItemAction.Delete:
                _ = DeleteIndicatorAsync(item);
                break;
            case IndicatorItemAction.Uninstall:
                _ = UninstallIndicatorAsync(item);
                break;
        }
    }

    private async Task ToggleFavoriteIndicatorAsync(IndicatorSelectorItemState item)
    {
        if (_catalogService == null)
        {
            ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
            return;
        }

        // Whether the click adds or removes is decided only by the clicked id being a shortcut.
        // The whole related group is then removed or added together.
        var isRemoving = _shortcutIndicatorIdSet.Contains(item.IndicatorId);
        var relatedIds = GetRelatedIndicatorIds(item.IndicatorId);
        var relatedIdSet = new HashSet<string>(relatedIds, StringComparer.Ordinal);
        // Adding removes the related ids wherever they are and appends them at the end. For
        // example, with shortcuts [x,y] and related ids [a,b], the result is [x,y,a,b]. Removing
        // from [x,a,y,b] gives [x,y].
        var nextFavoriteIds = isRemoving
            ? _shortcutIndicatorIds.Where(id => !relatedIdSet.Contains(id)).ToList()
            : _shortcutIndicatorIds.Where(id => !relatedIdSet.Contains(id)).Concat(relatedIds).ToList();

        var success = await _catalogService.SaveShortcutIndicatorIdsAsync(
            nextFavoriteIds,
            isRemoving ? "indicator-library-favorite-remove" : "indicator-library-favorite-add")
            .ConfigureAwait(true);
        if (!success)
            ShowStatus(FavoriteSaveFailedMessage, GalvaRiaOverlayTone.Error);
    }

    private void MoveFavoriteIndicatorToTop(IndicatorSelectorItemState item)
    {
        // The hover highlight is cleared first, because the hovered row is about to move away from
        // under the pointer.
        if (string.Equals(
                _hoveredIndicatorId,
                item.IndicatorId,
                StringComparison.Ordinal))
        {
            _hoveredIndicatorId = null;
            UpdateIndicatorItemVisual(item.IndicatorId);
        }

        // In favorite-reorder mode the new order is persisted through the catalog service.
        // Otherwise only the in-memory main or vice order list is reordered.
        if (IsFavoriteReorderEnabled)
        {
            _ = MoveFavoriteIndicatorToTopAsync(item);
            return;
        }

        var orderIds = item.IsMain ? _mainIndicatorOrderIds : _viceIndicatorOrderIds;
        if (!CanMoveIndicatorToTop(orderIds, item.IndicatorId))
            return;

        // If the id were absent, the index would be -1. RemoveAt would then throw inside the try
        // below, and the list would be restored.
        var movableIndex = orderIds.FindIndex(id => string.Equals(id, item.IndicatorId, StringComparison.Ordinal));

        // A copy of the old order is taken so the catch block can restore the list exactly.
        var previousOrder = orderIds.ToList();
        try
        {
            orderIds.RemoveAt(movableIndex);
            orderIds.Insert(0, item.IndicatorId);
            // Both lists are passed as copies, so handlers cannot change the drawer's own order
            // lists.
            IndicatorOrderChanged?.Invoke(
                _mainIndicatorOrderIds.ToList(),
                _viceIndicatorOrderIds.ToList());
            RequestRefreshSections();
        }
        catch (Exception ex)
        {
            // Rollback replaces the list contents in place, so any other reference to the same
            // list sees the restored order.
            orderIds.Clear();
            orderIds.AddRange(previousOrder);
            LogHelper.Quote.LogWarn(
                $"[IndicatorSelectorDrawer] 指标实例顺序置顶失败: indicator={item.IndicatorId}, error={ex.Message}");
            ShowStatus(SortSaveFailedMessage, GalvaRiaOverlayTone.Error);
        }
    }

    private async Task MoveFavoriteIndicatorToTopAsync(IndicatorSelectorItemState item)
    {
        if (_catalogService == null)
        {
            ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
            return;
        }

        try
        {
            // Moves the whole related group to the front, keeping its own order and the order of
            // the rest. For example, shortcuts [x,a,y] with related ids [a] give [a,x,y].
            var relatedIds = GetRelatedIndicatorIds(item.IndicatorId);
            var relatedIdSet = new HashSet<string>(relatedIds, StringComparer.Ordinal);
            var previous = _shortcutIndicatorIds.Where(id => !relatedIdSet.Contains(id)).ToList();
            var next = relatedIds.Concat(previous).ToList();
            // next can equal previous only when relatedIds is empty. In that case there is nothing
            // to save.
            if (previous.SequenceEqual(next, StringComparer.Ordinal))
                return;

            if (!await _catalogService.SaveShortcutIndicatorIdsAsync(
                        next,
                        "indicator-library-favorite-top")
                    .ConfigureAwait(true))
            {
                ShowStatus(FavoriteSaveFailedMessage, GalvaRiaOverlayTone.Error);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"[IndicatorSelectorDrawer] 置顶收藏指标失败: indicator={item.IndicatorId}, error={ex.Message}");
            ShowStatus(SortSaveFailedMessage, GalvaRiaOverlayTone.Error);
        }
    }

    private async Task RemoveFavoriteIndicatorAsync(IndicatorSelectorItemState item)
    {
        // The whole body is wrapped in a try because the caller discards the task. Exceptions
        // would otherwise go unobserved instead of showing a status.
        try
        {
            if (_catalogService == null)
            {
                ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
                return;
            }

            var relatedIds = GetRelatedIndicatorIds(item.IndicatorId);
            // Every related id is removed, not just the clicked one, so a group never stays
            // half-favorited.
            var nextShortcutIndicatorIds = _shortcutIndicatorIds
                .Where(id => !relatedIds.Contains(id))
                .ToList();
            var success = await _catalogService.SaveShortcutIndicatorIdsAsync(
                nextShortcutIndicatorIds,
                "indicator-library-favorite-remove").ConfigureAwait(true);
            if (!success)
                ShowStatus(FavoriteSaveFailedMessage, GalvaRiaOverlayTone.Error);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"[IndicatorSelectorDrawer] 移出收藏失败: indicator={item.IndicatorId}, error={ex.Message}");
            ShowStatus(FavoriteSaveFailedMessage, GalvaRiaOverlayTone.Error);
        }
    }

    private async Task<bool> RemoveFromShortcutListIfNeededAsync(string indicatorId, string reason)
    {
        // Returns true when there is nothing to clean up, that is, no catalog service or the id is
        // not a shortcut. Callers treat that case as success.
        if (_catalogService == null || !_shortcutIndicatorIdSet.Contains(indicatorId))
            return true;

        // Only the exact id is removed here. Its related ids stay in the list.
        var nextShortcutIndicatorIds = _shortcutIndicatorIds
            .Where(id => !string.Equals(id, indicatorId, StringComparison.Ordinal))
            .ToList();
        return await _catalogService.SaveShortcutIndicatorIdsAsync(
                nextShortcutIndicatorIds,
                reason)
            .ConfigureAwait(true);
    }

    private void OpenIndicatorWorkspace(string indicatorId, string source)
    {
        var workspaceService = ServiceLocator.TryGetService<IIndicatorWorkspaceService>();
        if (workspaceService == null)
        {
            ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
            return;
        }

        // This overload opens a specific indicator under the given source tag. Its last argument
        // tells the editor whether any related id is already active. A blank id yields false
        // without calling GetRelatedIndicatorIds.
        workspaceService.OpenEditor(new IndicatorWorkspaceOpenRequest(
            TopLevel.GetTopLevel(this) as Window,
            indicatorId,
            source,
            GalvaRiaSecurity.IsGood(_currentSecurity) ? _currentSecurity : null,
            false,
            null,
            null,
            ApplyIndicatorToChart,
            !string.IsNullOrWhiteSpace(indicatorId) &&
            GetRelatedIndicatorIds(indicatorId).Any(_activeIndicatorIds.Contains)));
        CloseRequested?.Invoke();
    }

    private void OpenIndicatorBacktest(IndicatorSelectorItemState item)
    {
        // An id with no config entry is ignored without any status message.
        var indicator = IndicatorConfig.GetIndicatorById(item.IndicatorId);
        if (indicator == null)
            return;

        // An item counts as a square indicator if its catalog source is Square or its configured
        // type is "SQUARE", compared without case.
        var isSquare = item.Source == IndicatorCatalogSource.Square ||
                       string.Equals(indicator.IndicatorType, "SQUARE", StringComparison.OrdinalIgnoreCase);
        IndicatorBacktestLauncher.Open(
            TopLevel.GetTopLevel(this) as Window,
            _currentSecurity,
            item.IndicatorId,
            indicator,
            isSquare,
            "index");
    }

    private async Task DeleteIndicatorAsync(IndicatorSelectorItemState item)
    {
        try
        {
            // The owner window is required as the parent of the confirmation dialog. Without it,
            // or without the catalog service, the flow stops before asking the user.
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner == null || _catalogService == null)
            {
                ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
                return;
            }

            // The notice message is chosen only when the config has at least one notice function.
            // A missing config or a null list makes the comparison false, which gives the default
            // message.
            var message = IndicatorConfig.GetIndicatorById(item.IndicatorId)?.NoticeFunctions?.Count > 0
                ? IndicatorDeleteNoticeMessage
                : "确认删除指标“" + item.DisplayName + "”？";
            var result = await GalvaRiaDialogService.ShowConfirmAsync(
                    owner,
                    IndicatorDeleteTitle,
                    message,
                    GalvaRiaOverlayTone.Error)
                .ConfigureAwait(true);
            if (result != GalvaRiaDialogResult.Confirmed)
                return;

            // The steps run in a fixed order: confirm, delete, switch the indicator off on the
            // chart if it was active, then remove it from the shortcuts.
            var deleted = await _catalogService.DeleteCustomAsync(item.IndicatorId)
                .ConfigureAwait(true);
            if (!deleted)
            {
                ShowStatus(IndicatorDeleteFailedMessage, GalvaRiaOverlayTone.Error);
                return;
            }

            if (_activeIndicatorIds.Contains(item.IndicatorId))
                IndicatorToggled?.Invoke(item.IndicatorId, false);

            // The indicator is already deleted at this point, so a failed shortcut cleanup is only
            // logged and does not show a delete error.
            if (!await RemoveFromShortcutListIfNeededAsync(item.IndicatorId, "indicator-library-custom-delete"))
            {
                LogHelper.Quote.LogWarn(
                    $"[IndicatorSelectorDrawer] 自编指标已删除，但收藏列表清理失败: indicator={item.IndicatorId}");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"[IndicatorSelectorDrawer] 删除指标失败: indicator={item.IndicatorId}, error={ex.Message}");
            ShowStatus(IndicatorDeleteFailedMessage, GalvaRiaOverlayTone.Error);
        }
    }

    private async Task UninstallIndicatorAsync(IndicatorSelectorItemState item)
    {
        try
        {
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner == null || _catalogService == null)
            {
                ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
                return;
            }

            // Follows the same steps as deletion, but with a fixed uninstall message and the
            // square uninstall call.
            var result = await GalvaRiaDialogService.ShowConfirmAsync(
                    owner,
                    IndicatorUninstallTitle,
                    IndicatorUninstallMessage,
                    GalvaRiaOverlayTone.Error)
                .ConfigureAwait(true);
            if (result != GalvaRiaDialogResult.Confirmed)
                return;

            var uninstalled = await _catalogService.UninstallSquareAsync(item.IndicatorId)
                .ConfigureAwait(true);
            if (!uninstalled)
            {
                ShowStatus(IndicatorUninstallFailedMessage, GalvaRiaOverlayTone.Error);
                return;
            }

            // The chart is told to switch the indicator off only after the uninstall succeeded, so
            // a failed uninstall leaves the chart unchanged.
            if (_activeIndicatorIds.Contains(item.IndicatorId))
                IndicatorToggled?.Invoke(item.IndicatorId, false);

            if (!await RemoveFromShortcutListIfNeededAsync(item.IndicatorId, "indicator-library-square-uninstall"))
            {
                LogHelper.Quote.LogWarn(
                    $"[IndicatorSelectorDrawer] 广场指标已卸载，但收藏列表清理失败: indicator={item.IndicatorId}");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"[IndicatorSelectorDrawer] 卸载指标失败: indicator={item.IndicatorId}, error={ex.Message}");
            ShowStatus(IndicatorUninstallFailedMessage, GalvaRiaOverlayTone.Error);
        }
    }

    private void OpenIndicatorSquare()
    {
        var workspaceService = ServiceLocator.TryGetService<IIndicatorWorkspaceService>();
        if (workspaceService == null)
        {
            ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
            return;
        }

        // Unlike the editor openers, opening the square does not raise CloseRequested, so the
        // drawer stays open.
        workspaceService.OpenSquare(TopLevel.GetTopLevel(this) as Window);
    }

    private IReadOnlyList<string> GetCatalogCandidateIndicatorIds()
    {
        // The modes are checked in order: editor picker, then the k-line catalog's indicator tab,
        // then the general or favorite view. The first mode that matches decides the result.
        if (IsEditorPickerMode)
        {
            // The picker lists every catalog indicator except non-candle ones, whatever the
            // profile, and does not filter by availability.
            return _catalogItemsById.Values
                .Where(item => item.Kind == IndicatorCatalogKind.Indicator)
                .Where(item => !IndicatorCatalogScope.IsNonCandleIndicator(item.IndicatorId))
                .Select(item => item.IndicatorId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        if (IsKlineCatalogMode &&
            _selectedPrimaryTab == IndicatorLibraryPrimaryTab.Indicator)
        {
            // The Custom source tab shows visible custom indicators. Any other source shows the
            // catalog limited to the profile's available ids.
            return _selectedIndicatorSource == IndicatorCatalogSource.Custom
                ? FilterVisibleCustomCatalogIndicatorIds(_catalogItemsById.Values)
                : FilterProfileScopedCatalogIndicatorIds(
                    _catalogItemsById.Values,
                    _availableIndicatorIds);
        }

        // Cloud-synced ids count as candidates only for a Candle profile. Local custom ids that
        // are not cloud-synced are added only in favorite mode.
        IReadOnlyList<string> cloudIndicatorIds = _chartProfileKind == ChartIndicatorProfileKind.Candle
            ? _catalogItemsById.Values
                .Where(item => item.IsCloudSynced)
                .Select(item => item.IndicatorId)
                .ToList()
            : Array.Empty<string>();
        IReadOnlyList<string> localCustomShortcutIds = IsFavoriteCatalogMode
            ? _catalogItemsById.Values
                .Where(item =>
                    item.Source == IndicatorCatalogSource.Custom &&
                    !item.IsCloudSynced)
                .Select(item => item.IndicatorId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList()
            : Array.Empty<string>();

        return FilterCatalogCandidateIndicatorIds(
            IsFavoriteCatalogMode,
            _chartProfileKind,
            _shortcutIndicatorIds,
            _availableIndicatorIds,
            cloudIndicatorIds,
            localCustomShortcutIds);
    }

    internal static IReadOnlyList<string> FilterVisibleCustomCatalogIndicatorIds(
        IEnumerable<IndicatorCatalogItem> catalogItems)
    {
        // Throws on a null sequence. Otherwise it keeps catalog order and the first copy of each
        // id, and drops tick-only ids, Python-sourced ids and blank ids.
        ArgumentNullException.ThrowIfNull(catalogItems);
        return catalogItems
            .Where(item =>
                item.Kind == IndicatorCatalogKind.Indicator &&
                IndicatorCatalogService.IsVisibleCustomIndicatorItem(item) &&
                !IsTickOnlyIndicatorId(item.IndicatorId) &&
                !IndicatorSourceCodeLanguages.IsPython(item.SourceCodeLanguage))
            .Select(item => item.IndicatorId)
            .Where(indicatorId => !string.IsNullOrWhiteSpace(indicatorId))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    internal static IReadOnlyList<string> FilterProfileScopedCatalogIndicatorIds(
        IEnumerable<IndicatorCatalogItem> catalogItems,
        IEnumerable<string> availableIndicatorIds)
    {
        // Available ids are trimmed of blanks and duplicates, keeping their order. The order
        // matters because they are appended after the catalog ids.
        var availableIds = availableIndicatorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var availableIdSet = availableIds.ToHashSet(StringComparer.Ordinal);
        // A catalog indicator is kept if it is not System-sourced, is cloud-synced, or is in the
        // available set.
        var catalogIds = catalogItems
            .Where(item => item.Kind == IndicatorCatalogKind.Indicator)
            .Where(item =>
                item.Source != IndicatorCatalogSource.System ||
                item.IsCloudSynced ||
                availableIdSet.Contains(item.IndicatorId))
            .Select(item => item.IndicatorId)
            .ToList();
        var catalogIdSet = catalogIds.ToHashSet(StringComparer.Ordinal);
        // Available ids follow the catalog ids. An available id is kept only if it is an
        // independent built-in or already in the catalog, and Distinct then removes the second
        // copy of catalog ids. For example, catalog [C1 custom, S1 system not available] with
        // available [S2, B1 built-in] gives [C1, B1].
        return catalogIds
            .Concat(availableIds.Where(id =>
                IndicatorAvailabilityPolicy.IsIndependentBuiltIn(id) ||
                catalogIdSet.Contains(id)))
            .Where(id => !string.IsNullOrWhiteSpace(id) &&
                          !IndicatorCatalogScope.IsNonCandleIndicator(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    internal static IReadOnlyList<string> MergeLibraryActiveIndicatorIds(
        ChartIndicatorProfileKind profileKind,
        IEnumerable<string> profileActiveIndicatorIds,
        IEnumerable<string> persistedActiveIndicatorIds,
        IEnumerable<IndicatorCatalogItem> catalogItems)
    {
        ArgumentNullException.ThrowIfNull(profileActiveIndicatorIds);
        ArgumentNullException.ThrowIfNull(persistedActiveIndicatorIds);
        ArgumentNullException.ThrowIfNull(catalogItems);

        // The profile's active ids are always kept. Persisted ids are added only for local,
        // editable, visible, non-draft, non-Python custom indicators, and for a Candle profile
        // only if they are candle indicators.
        var ids = profileActiveIndicatorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        var persistedIds = persistedActiveIndicatorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        // Only persisted ids that appear in the catalog can be added. A persisted id that is
        // missing from the catalog is dropped.
        foreach (var item in catalogItems)
        {
            if (!persistedIds.Contains(item.IndicatorId) ||
                item.Kind != IndicatorCatalogKind.Indicator ||
                item.Source != IndicatorCatalogSource.Custom ||
                !item.IsEditable ||
                item.IsCloudSynced ||
                item.IsDraft ||
                !IndicatorCatalogService.IsVisibleCustomIndicatorItem(item) ||
                IndicatorSourceCodeLanguages.IsPython(item.SourceCodeLanguage) ||
                (profileKind == ChartIndicatorProfileKind.Candle &&
                 IndicatorCatalogScope.IsNonCandleIndicator(item.IndicatorId)))
            {
                continue;
            }
            ids.Add(item.IndicatorId);
        }

        // The list is built from a HashSet, so its order follows HashSet enumeration and does not
        // preserve the order of either input.
        return ids.ToList();
    }

    internal static IReadOnlyList<string> FilterCatalogCandidateIndicatorIds(
        bool isFavorite,
        ChartIndicatorProfileKind profileKind,
        IEnumerable<string> shortcutIndicatorIds,
        IEnumerable<string> availableIndicatorIds,
        IEnumerable<string> cloudIndicatorIds,
        IEnumerable<string>? localCustomIndicatorIds = null)
    {
        // available keeps its own order. availableSet mirrors it, so later additions both dedupe
        // and extend the list.
        var available = availableIndicatorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var availableSet = available.ToHashSet(StringComparer.Ordinal);

        if (profileKind == ChartIndicatorProfileKind.Candle)
        {
            foreach (var id in cloudIndicatorIds)
            {
                // Add returns false for an id that is already present, so each cloud id is
                // appended at most once and after the base available ids.
                if (string.IsNullOrWhiteSpace(id) || !availableSet.Add(id))
                    continue;

                available.Add(id);
            }

            if (isFavorite)
            {
                // A null list of local custom ids is treated as empty.
                foreach (var id in localCustomIndicatorIds ?? Array.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(id) || !availableSet.Add(id))
                        continue;

                    available.Add(id);
                }
            }
        }

        // Favorite mode keeps the shortcut order but only for available ids. Otherwise the merged
        // available list is used. For example, shortcuts [c,z] with available [a] and cloud [c] on
        // a Candle profile give [c].
        IEnumerable<string> candidates = isFavorite
            ? shortcutIndicatorIds.Where(availableSet.Contains)
            : available;
        // Blank ids and tick-only ids are always dropped. Non-candle ids are dropped only for a
        // Candle profile, and the first copy of each remaining id is kept.
        return candidates
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Where(id => !IsTickOnlyIndicatorId(id))
            .Where(id => profileKind != ChartIndicatorProfileKind.Candle ||
                         !IndicatorCatalogScope.IsNonCandleIndicator(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// A blank id is reported as not tick-only without looking it up in TickOnlyIndicatorIds.
    /// </summary>
    internal static bool IsTickOnlyIndicatorId(string indicatorId) =>
        !string.IsNullOrWhiteSpace(indicatorId) &&
        TickOnlyIndicatorIds.Contains(indicatorId);
}
