/*
 * Finds the drawing item under the mouse by walking the list from last to first. It skips hidden
 * items, items the optional filter rejects and items outside the given indicator scope. It then
 * asks the tool registered for each item's type to hit-test it, passing 5.0, and returns the first
 * match or null.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction
{
    internal static class DrawingHitTester
    {
        public static DrawingItem? HitTest(
            Point mousePos,
            IReadOnlyList<DrawingItem> items,
            IDrawingProjection proj,
            string indicatorId,
            Func<DrawingItem, bool>? visibilityFilter = null)
        {
            // Walking backwards means that when several items overlap the point, the one latest in
            // the list wins.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                if (!item.IsVisible)
                {
                    continue;
                }

                if (visibilityFilter != null && !visibilityFilter(item))
                {
                    continue;
                }

                if (!DrawingToolManager.IsInIndicatorScope(item, indicatorId))
                {
                    continue;
                }

                var tool = DrawingToolRegistry.Get(item.ToolType);
                if (tool != null && tool.HitTest(item, mousePos, 5.0, proj))
                {
                    return item;
                }
            }
            return null;
        }
    }
}
