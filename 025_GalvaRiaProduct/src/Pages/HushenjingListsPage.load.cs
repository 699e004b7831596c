/*
 * Restores persisted state on load: the list-filter content and the rotation side choices.
 */
using Avalonia.Threading;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Workspace.Settings;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 配置读写（复用 config.json 的 SortCriteria 字段）

    /// <summary>
    /// Restores the config name to the default, then loads the list content. Missing rotation
    /// values default to index -1, ascending false and metric 0, with the metric index clamped. The
    /// sector kind and dimension are mapped from the index, as SyncRotationType does.
    /// </summary>
    private void RestorePersistedContent()
    {
        _listFilterConfigName = SecurityListFilterPersister.DefaultConfigName;
        LoadListContentState();
        HushenjingStatePersister.BindFilterUpdates(this, filter => filter.UpdatePersistedContent);

        var node = PersistedPageState.GetState(CreatePersistedState);
        _persistedRotationSideIndex = node?["RotationTypeIndex"]?.GetValue<int>() ?? -1;
        _rotationAscending = node?["RotationAscending"]?.GetValue<bool>() ?? false;
        _rotationMetricIndex = HushenjingListModel.ClampRotationMetricIndex(
            node?["RotationMetricIndex"]?.GetValue<int>() ?? 0);
        var selection = HushenjingRotationSource.SelectionFromIndex(_persistedRotationSideIndex);
        _sectorKind = selection.SectorKind;
        _rotationKind = selection.SectorDimension;
    }

    /// <summary>装载时只恢复持久化清单；普通模式始终保持当前 Code 与 MainSideListString。</summary>
    private void LoadListContentState()
    {
        // If nothing loads and a code filter is set, the selection is emptied. The scope is then
        // always set to the active code set, the category cleared and the result persisted.
        SecurityListFilterPersister persister = new(_listFilterConfigName);
        if (!persister.Load() && _filterInput.HasCodeFilter)
        {
            ReplaceSecuritySelection([]);
        }
        _filterInput.FilterScope = SecurityListFilterScope.ActiveSecurityCodeSet;
        _filterInput.Category = string.Empty;
        _filterInput.EnsureSecurityCodeSetSelection();
        PersistSecurityListSupplementaryState();
    }

    #endregion
}
