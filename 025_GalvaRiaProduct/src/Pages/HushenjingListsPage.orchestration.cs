/*
 * Rotation selection fields, the tertiary filter reset, native code sorting and the
 * timestamp-start lookup.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.Util;
using GalvaRia.Workspace.Settings;
using GalvaRia.UI;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketShell.LocalQueries;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    /// <summary>
    /// -1 means no type was persisted; SelectionFromIndex maps it like any other index.
    /// </summary>
    private int _persistedRotationSideIndex = -1;
    private string _sectorKind = HushenjingNavModel.SectorKinds[0];
    private int _rotationKind;
    private DateTime _lastLoadPersistUtc = DateTime.MinValue;

    #region 三级导航：行情列表

    /// <summary>
    /// Clears the filter, resolves the legacy phase filter from the cleared codes, then sorts.
    /// </summary>
    private void LoadTertiaryIntoFilter(int snapshot)
    {
        // 快捷功能只在切页/切板块时叠加一次；PostExecuteFilter 重跑不会再清空用户手动过滤
        _filterInput.Clear();
        _filterInput.PhaseFilter = QuoteFilterService.ResolveLegacyPhaseFilter(_filterInput.PhaseFilter, _filterInput.Codes);

        ApplySort();
    }

    private string[] SortNative(string[] list)
    {
        // The column key comes from the sort mode through ColumnsBySort. _sortDirection == 1 is
        // passed as the sorter's flag, with the rotation calculator's day data when present.
        string key = HushenjingListModel.ColumnKeys[(int)HushenjingListModel.ColumnsBySort[_sortModeIndex]];
        string[] sorted = new HushenjingQuoteSorter(key, _sortDirection == 1).SortCodes(list, _rotationCalc?.DayDataSource);
        return sorted;
    }

    /// <summary>DbReader type=2 起点（新加单板块也必须扫到该板块）。</summary>
    private static long GetTimestampStart(Security security)
    {
        // Uses the snapshot creation time when one exists, otherwise the current local time
        // truncated to the minute, in Unix seconds.
        if (SecurityListSnapshotStore.CreatedAt(security.Mark) is { } at)
        {
            return at;
        }
        return new DateTimeOffset(DateTime.SpecifyKind(DateTime.Now.WithoutSeconds(), DateTimeKind.Local)).ToUnixTimeSeconds();
    }

    #endregion
}
