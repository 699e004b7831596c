/*
 * Collects panel menu items from the active widget when it implements IDiyPanelMenuContributor. A
 * null or non-contributing widget, or a null item sequence, yields an empty list, and null items
 * are dropped.
 */
using Avalonia.Controls;
using GalvaRia.Interface.DiyPage;

namespace GalvaRia.Workspace.DiyPage;

public sealed class DiyPanelMenuBuilder
{
    public List<object> Build(Control? activeWidget, DiyPanelMenuContext context)
    {
        var result = new List<object>();
        if (activeWidget is not IDiyPanelMenuContributor contribution)
        {
            return result;
        }

        var items = contribution.GetPanelMenuItems(context);
        if (items is null)
        {
            return result;
        }

        foreach (var item in items)
        {
            if (item is not null)
            {
                result.Add(item);
            }
        }

        return result;
    }
}
