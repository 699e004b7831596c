/*
 * Resets the filter state when a persisted filter is applied, keeping the captured remote list
 * state as the state to return to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GalvaRia.UI;
using GalvaRia.ServiceBase;
using Avalonia.Threading;
using GalvaRia.Util;
using GalvaRia.Workspace.Runtime.SecurityListFilter.Persistence;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 持久化

    /// <summary>
    /// The snapshot is taken before the filter menu is cleared, so the stored state still holds the
    /// earlier selection.
    /// </summary>
    private void ApplyPersistedFilter()
    {
        // Mark 是首次进入残留状态的入口；离开时立刻替换为当前查询，再恢复原状态。
        _stateBeforeMarketMark = CaptureRemoteListState();
        _nativeBeforeMark = _stateBeforeMarketMark.State;
        _remoteBeforeMark = _stateBeforeMarketMark;
        _filterMenu.SelectedItems.Clear();
        _initialTertiaryRequested = false;
    }

    #endregion
}
