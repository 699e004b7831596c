/*
 * Rebuilds a panel's header (grid row 0), its content (row 1), or both, hands each new control to
 * the runtime state's update methods, and then redraws the border. ReplaceGridChild swaps out the
 * first non-overlay child in the target row at the same index. It then moves the overlay to the
 * end of the children, spanning both rows, so it is drawn above them.
 */
using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal static class DiyPanelRuntimeRefresher
{
    public static void Refresh(
        DiyPagePanelRuntimeState runtimeState,
        DiyLayoutNode node,
        Func<Control> buildHeader,
        Func<Control> buildContent,
        bool rebuildHeader = true,
        bool rebuildContent = true)
    {
        if (rebuildHeader)
        {
            var header = buildHeader();
            ReplaceGridChild(runtimeState.Grid, 0, header, runtimeState.Overlay);
            runtimeState.UpdateHeader(header);
        }

        if (rebuildContent)
        {
            var content = buildContent();
            ReplaceGridChild(runtimeState.Grid, 1, content, runtimeState.Overlay);
            runtimeState.UpdateContent(content);
        }

        runtimeState.Border.InvalidateVisual();
    }

    private static void ReplaceGridChild(Grid grid, int row, Control newChild, Control overlay)
    {
        // If the row has no child yet, insertion falls back to the row number clamped to the child
        // count. For example, on an empty grid with row 1, Min(0, 1) gives index 0.
        var insertIndex = Math.Min(grid.Children.Count, row);
        for (var i = 0; i < grid.Children.Count; i++)
        {
            if (!ReferenceEquals(grid.Children[i], overlay) && Grid.GetRow(grid.Children[i]) == row)
            {
                grid.Children.RemoveAt(i);
                insertIndex = i;
                // Only the first matching child is replaced, so any further children in that row
                // stay.
                break;
            }
        }

        Grid.SetRow(newChild, row);
        grid.Children.Insert(insertIndex, newChild);

        // Remove returns false when the overlay is absent, and Add then places it anyway, so the
        // overlay always ends up last.
        _ = grid.Children.Remove(overlay);
        Grid.SetRowSpan(overlay, 2);
        grid.Children.Add(overlay);
    }
}
