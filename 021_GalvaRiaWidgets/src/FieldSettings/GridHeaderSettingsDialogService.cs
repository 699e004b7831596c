using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.GridHeader;
using GalvaRia.Widgets.FutureSecurityList;

namespace GalvaRia.Widgets.FieldSettings;

/// <summary>
/// Opens the header settings window for a quote grid's 表头设置 menu. The window holds every
/// provider, as the other header settings entries open it, with the grid's own tab selected.
/// </summary>
public sealed class GridHeaderSettingsDialogService : IGridHeaderSettingsDialogService
{
    public Task ShowSecurityGridHeaderSettingsAsync(string boardTypeKey, Control? sourceControl)
    {
        var window = new SecurityListFieldSettingsWindow(FieldConfigProviders.All, ResolveProviderIndex(boardTypeKey));
        window.ShowDetachedModeless(sourceControl);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The key is the grid's board_type name. The provider of that board type is picked first,
    /// else the one that edits the same header scheme; with neither, the first tab.
    /// </summary>
    internal static int ResolveProviderIndex(string boardTypeKey)
    {
        if (!Enum.TryParse(boardTypeKey, out board_type boardType))
        {
            return 0;
        }

        var boardTypes = FieldConfigProviders.All
            .Select(provider => provider is GridHeaderFieldConfigProvider grid ? grid.BoardType : (board_type?)null)
            .ToList();
        var index = boardTypes.IndexOf(boardType);
        if (index < 0)
        {
            var manager = GridHeaderSchemeManager.Instance;
            var editBoardType = manager.GetEditHeaderBoardType(boardType);
            index = boardTypes.FindIndex(type => type is { } t && manager.GetEditHeaderBoardType(t) == editBoardType);
        }

        return Math.Max(index, 0);
    }
}
