/*
 * Nested types for the main workspace view, which also serves as the host for main-page security
 * selection: a saved tab record, a live custom-page set, a client directory tree, a web widget
 * drag payload and a navigation switch mode.
 */
using Avalonia.Controls;
using GalvaRia.Interface.Selection;
using GalvaRia.Workspace.DiyPage;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalvaRia.Product.Shell;

public partial class MainWorkspaceView : UserControl, IMainPageSecuritySelectionHost
{
    private sealed partial record SavedWorkspaceTab
    {
        internal bool IsWorkspace
        {
            // The JSON Kind value counts as a workspace tab when it is the string "Workspace" in
            // any letter case, the number 0, or Undefined. For example, "workspace" gives true, 1
            // gives false, and a boolean gives false.
            get => Kind.ValueKind switch
            {
                JsonValueKind.String => string.Equals(Kind.GetString(), "Workspace", StringComparison.OrdinalIgnoreCase),
                JsonValueKind.Number => Kind.TryGetInt32(out int numericKind) && numericKind == 0,
                JsonValueKind.Undefined => true,
                _ => false
            };
        }
    }

    /// <summary>
    /// The page ids sit in a HashSet, so a repeated id is kept once.
    /// </summary>
    private sealed record LiveCustomPages(string Layout, HashSet<Guid> PageIds);

    /// <summary>
    /// Each node holds its child directories, so a whole tree is reached from its root.
    /// </summary>
    public sealed record ClientDirectory(
        string Id,
        string Name,
        IReadOnlyList<ClientDirectory> Children);

    private sealed record WebWidgetDrag(
        Guid Id,
        DiyPage Page,
        Guid PageId,
        string LayoutHash,
        string WidgetKey,
        string Name);

    private enum NavigationSwitchMode
    {
        RecordHistory,
        HistoryReplay
    }

}
