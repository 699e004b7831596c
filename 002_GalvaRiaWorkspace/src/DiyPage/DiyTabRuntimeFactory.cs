/*
 * Builds the runtime objects for a page tab: a layout surface from a caller-supplied factory and
 * the DiyPageTabData that wraps it. Workspace-style tabs also get the surface's splitter events
 * routed to caller callbacks, with the owning tab data attached, and the surface placed in the
 * render area. The factory receives a getter instead of the tab data itself, because the tab data
 * cannot be constructed until the surface exists.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal static class DiyTabRuntimeFactory
{
    /// <summary>
    /// Caller-supplied splitter handlers. All five are required, and each one receives the tab the
    /// splitter belongs to before the event arguments.
    /// </summary>
    internal sealed class SplitterCallbacks
    {
        public required Action<DiyPageTabData, DiyLayoutSurface.LayoutSplitterState, DragEventArgs> DragEnter { get; init; }
        public required Action<DiyPageTabData, DiyLayoutSurface.LayoutSplitterState, DragEventArgs> DragLeave { get; init; }
        public required Action<DiyPageTabData, DiyLayoutSurface.LayoutSplitterState, DragEventArgs> Drop { get; init; }
        public required Action<DiyPageTabData, IReadOnlyList<DiyLayoutNode>> ResizePreviewStarted { get; init; }
        public required Action<DiyPageTabData, IReadOnlyList<DiyLayoutNode>> ResizePreviewEnded { get; init; }
    }

    public static DiyPageTabData InitializeTabRuntime(
        string name,
        DiyPageTabKind kind,
        DiyLayoutNode root,
        Grid? renderArea,
        Func<Func<DiyPageTabData>, DiyLayoutSurface> createLayoutSurface,
        SplitterCallbacks splitterCallbacks,
        Guid? workspacePageId = null)
    {
        // Without a supplied grid, a new FxGrid is created; the surface is added to it further
        // down.
        var resolvedRenderArea = renderArea ?? new FxGrid();
        DiyPageTabData? tabData = null;
        // The getter reads the captured local, which stays null until the next line assigns it, so
        // the surface must not call the getter while it is being constructed.
        var layoutSurface = createLayoutSurface(() => tabData);

        tabData = new DiyPageTabData(name, kind, root, resolvedRenderArea, layoutSurface, workspacePageId);
        layoutSurface.SplitterDragEnter += (splitter, e) => splitterCallbacks.DragEnter(tabData, splitter, e);
        layoutSurface.SplitterDragLeave += (splitter, e) => splitterCallbacks.DragLeave(tabData, splitter, e);
        layoutSurface.SplitterDrop += (splitter, e) => splitterCallbacks.Drop(tabData, splitter, e);
        layoutSurface.SplitterResizePreviewStarted += nodes => splitterCallbacks.ResizePreviewStarted(tabData, nodes);
        layoutSurface.SplitterResizePreviewEnded += nodes => splitterCallbacks.ResizePreviewEnded(tabData, nodes);
        // Content-host tabs skip this step. Their surface is never added to the render area here,
        // and Refresh returns early for them.
        resolvedRenderArea.Children.Add(layoutSurface);
        return tabData;
    }

    public static DiyPageTabData InitializeContentHostTabRuntime(
        string name,
        Grid renderArea,
        Func<Func<DiyPageTabData>, DiyLayoutSurface> createLayoutSurface,
        string fixedTabKey)
    {
        DiyPageTabData? tabData = null;
        var layoutSurface = createLayoutSurface(() => tabData);
        // Content-host tabs start with an empty container root and have no splitter wiring. The
        // fixed key set below makes IsFixedTab true for them.
        var root = DiyLayoutNode.CreateContainer();
        tabData = new DiyPageTabData(name, DiyPageTabKind.ContentHost, root, renderArea, layoutSurface)
        {
            FixedTabKey = fixedTabKey
        };
        return tabData;
    }
}
