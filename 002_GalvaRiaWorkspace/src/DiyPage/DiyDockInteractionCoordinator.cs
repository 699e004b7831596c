/*
 * Tracks where a dragged widget would dock on a DIY page and owns the hint visuals for that
 * target. Each pointer move goes through UpdateFloatDockHint, which clears old hints, tests
 * splitter handles first and panels second, and keeps the first hit as either a splitter target or
 * a panel target. The drop side then reads and clears that target, through the TryConsume methods
 * or through EndDockedPanelDrag, which reports a tear-off when nothing was hit. A drag that starts
 * from an already docked panel goes through BeginDockedPanelDrag, UpdateDockedPanelDrag and
 * EndDockedPanelDrag. Those calls record the dragged node and kind, so a panel cannot target
 * itself and a tab cannot merge into its own center. In this class, every visual clear goes
 * through ResetHints.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Workspace.DiyPage;

internal sealed class DiyDockInteractionCoordinator
{
    /// <summary>
    /// Controls currently showing a hint. DiyDockVisualHelper appends overlays to its list, and
    /// ClearHints restores and empties both lists.
    /// </summary>
    private readonly List<Border> _hintedBorders = new();
    private readonly List<DockPreviewOverlay> _hintedOverlays = new();

    /// <summary>
    /// Every path that sets one of these targets first calls ResetHints, so each search result
    /// leaves at most one target stored.
    /// </summary>
    private DiyDockPanelTarget? _panelTarget;
    private DiyPageSplitterEntry? _splitterTarget;
    private Border? _hintedSplitter;
    /// <summary>
    /// The screen point of the last splitter hit. It is reset to default together with the targets.
    /// </summary>
    private PixelPoint _lastSplitterHitScreenPoint;
    private bool _lastHintBlockedCenter;
    private bool _lastHintEmptyTarget;
    /// <summary>
    /// State for a drag that started from a docked panel. BeginDockedPanelDrag sets it, and
    /// EndDockedPanelDrag clears it and returns the kind to Panel.
    /// </summary>
    private bool _dockedDragActive;
    private DiyLayoutNode? _dockedDragNode;
    private DiyDockDragPayloadKind _dockedDragKind;
    private Window? _dockedDragGhost;

    public DiyDockPanelTarget? CurrentPanelTarget => _panelTarget;

    public bool LastHintBlockedCenter => _lastHintBlockedCenter;

    public bool LastHintEmptyTarget => _lastHintEmptyTarget;

    public DiyPageSplitterEntry? CurrentSplitterTarget => _splitterTarget;

    public PixelPoint LastSplitterHitScreenPoint => _lastSplitterHitScreenPoint;

    public bool IsDragActive => _dockedDragActive;

    /// <summary>
    /// Returns true only while a docked Panel drag carries this exact node, matched by reference,
    /// so a panel never targets itself. A Tab drag from the node still goes through hit testing,
    /// and only its center zone is rejected later.
    /// </summary>
    private bool ShouldSkipDockTarget(DiyLayoutNode? node)
    {
        if (!_dockedDragActive || !ReferenceEquals(_dockedDragNode, node))
        {
            return false;
        }

        return _dockedDragKind == DiyDockDragPayloadKind.Panel;
    }

    public void HandleSurfaceSplitterDragEnter(
        DiyPageTabData tabData,
        DiyLayoutSurface.LayoutSplitterState splitter,
        DragEventArgs e)
    {
        // Drags for which WidgetContainer.TryGetDraggedWidgetKey fails return early, and the event
        // is left unhandled.
        if (!WidgetContainer.TryGetDraggedWidgetKey(e, out _))
        {
            return;
        }

        ResetHints();
        _splitterTarget = new DiyPageSplitterEntry(splitter, tabData);
        DiyDockVisualHelper.ApplySplitterHint(splitter.Handle, ref _hintedSplitter);
        // Marking the event handled with the Copy effect shows the splitter as a valid drop
        // target, and parent handlers see the event as already handled.
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    public void HandleSurfaceSplitterDragLeave(DragEventArgs e)
    {
        // Leaving the handle clears the splitter target as well as the visuals, so a drop made
        // afterwards finds no splitter.
        ResetHints();
    }

    /// <summary>
    /// Recomputes the single dock target for one screen point and returns whether one was found.
    /// getDockZone receives the pointer position relative to the content area, then that area's
    /// width and height. When usePerPanelPreview is false, the target is still stored but no
    /// overlay is drawn.
    /// </summary>
    public bool UpdateFloatDockHint(
        PixelPoint screenPt,
        DiyPageTabData tabData,
        IEnumerable<DiyPageSplitterEntry> splitterEntries,
        IEnumerable<KeyValuePair<DiyLayoutNode, DiyPagePanelRuntimeState>> panelControls,
        Func<double, double, double, double, DockPosition> getDockZone,
        bool usePerPanelPreview = false)
    {
        // Clearing first means that a point hitting nothing leaves no stale target from the
        // previous move.
        ResetHints();

        // Splitters are checked before panels, so a point within a splitter's grab margin docks to
        // the splitter even when it also lies over a panel.
        foreach (var splitterEntry in splitterEntries)
        {
            var handle = splitterEntry.State.Handle;
            if (!handle.IsVisible || handle.Bounds.Width <= 0 || handle.Bounds.Height <= 0)
            {
                continue;
            }

            var topLeft = handle.PointToScreen(new Point(0, 0));
            var bottomRight = handle.PointToScreen(new Point(handle.Bounds.Width, handle.Bounds.Height));
            var screenBounds = new Rect(
                topLeft.X,
                topLeft.Y,
                bottomRight.X - topLeft.X,
                bottomRight.Y - topLeft.Y);
            // Grows the thin handle by 8 on every side to make it easier to hit. For example, a
            // handle spanning screen x 100 to 104 accepts x from 92 to 112.
            var inflated = screenBounds.Inflate(8);

            if (screenPt.X < inflated.X || screenPt.X > inflated.Right ||
                screenPt.Y < inflated.Y || screenPt.Y > inflated.Bottom)
            {
                continue;
            }

            // The first splitter in enumeration order wins when grab margins overlap.
            _splitterTarget = splitterEntry;
            _lastSplitterHitScreenPoint = screenPt;
            DiyDockVisualHelper.ApplySplitterHint(handle, ref _hintedSplitter);
            return true;
        }

        foreach (var pair in panelControls)
        {
            var runtimeState = pair.Value;
            // Skips panels that belong to another tab, the panel being dragged, and panels that
            // are hidden or have zero width. A zero height is rejected later by
            // TryGetScreenBounds.
            if (runtimeState.Tab != tabData || ShouldSkipDockTarget(pair.Key) ||
                !runtimeState.Border.IsVisible || runtimeState.Border.Bounds.Width <= 0)
            {
                continue;
            }

            if (!TryResolvePanelDockHit(screenPt, runtimeState, getDockZone, out var hit))
            {
                continue;
            }

            // A node with no tabs always takes a center drop previewed over the whole panel. A
            // pointer near the left edge of an empty panel still yields Center.
            var isEmptyTarget = pair.Key.Tabs.Count == 0;
            var dockZone = isEmptyTarget ? DockPosition.Center : hit.Position;
            var previewShape = isEmptyTarget ? DockPreviewShape.Default : hit.PreviewShape;
            var previewScreenBounds = isEmptyTarget ? hit.PanelScreenBounds : hit.PreviewScreenBounds;

            // A tab dragged from this node cannot merge back into its own center, so such a hit
            // falls through to the next panel.
            if (ShouldRejectDockHitForDockedDrag(pair.Key, dockZone) || dockZone == DockPosition.None)
            {
                continue;
            }

            // A center drop onto a pinned node is still stored as the target, but it is flagged so
            // the overlay and LastHintBlockedCenter can show it as blocked.
            var blockedCenter = dockZone == DockPosition.Center && pair.Key.IsPinned;

            _panelTarget = new DiyDockPanelTarget(
                pair.Key,
                dockZone,
                tabData,
                previewShape,
                previewScreenBounds);
            _lastHintBlockedCenter = blockedCenter;
            _lastHintEmptyTarget = isEmptyTarget;
            if (usePerPanelPreview)
            {
                // If the overlay is missing or the screen-to-local conversion fails, the target is
                // kept without a preview.
                if (TryToLocalBounds(runtimeState.Overlay, previewScreenBounds, out var localBounds))
                {
                    DiyDockVisualHelper.ApplyPanelDockHint(
                        runtimeState.Border,
                        runtimeState.Overlay,
                        dockZone,
                        localBounds,
                        previewShape,
                        _hintedBorders,
                        _hintedOverlays,
                        blockedCenter,
                        isEmptyTarget);
                }
            }

            // The first panel that produces an accepted hit ends the search.
            return true;
        }

        return false;
    }

    private bool ShouldRejectDockHitForDockedDrag(DiyLayoutNode node, DockPosition dockZone)
    {
        return _dockedDragActive &&
               _dockedDragKind == DiyDockDragPayloadKind.Tab &&
               ReferenceEquals(_dockedDragNode, node) &&
               dockZone == DockPosition.Center;
    }

    /// <summary>
    /// Hit-test result. PreviewScreenBounds is the header or content rectangle, and
    /// PanelScreenBounds is the whole panel, which is used as the preview for empty targets.
    /// </summary>
    private readonly record struct PanelDockHit(
        DockPosition Position,
        DockPreviewShape PreviewShape,
        Rect PreviewScreenBounds,
        Rect PanelScreenBounds);

    /// <summary>
    /// The pointer must lie inside the panel border. The header wins over content and always means
    /// a center merge. Otherwise the zone comes from getDockZone in content-local coordinates:
    /// content at screen (200,300) sized 400x300 with the pointer at (220,450) passes
    /// (20,150,400,300).
    /// </summary>
    private static bool TryResolvePanelDockHit(
        PixelPoint screenPt,
        DiyPagePanelRuntimeState runtimeState,
        Func<double, double, double, double, DockPosition> getDockZone,
        out PanelDockHit hit)
    {
        hit = default;
        if (!TryGetScreenBounds(runtimeState.Border, out var panelBounds) ||
            !panelBounds.Contains(new Point(screenPt.X, screenPt.Y)))
        {
            return false;
        }

        if (TryGetScreenBounds(runtimeState.Header, out var headerBounds) &&
            headerBounds.Contains(new Point(screenPt.X, screenPt.Y)))
        {
            hit = new PanelDockHit(
                DockPosition.Center,
                DockPreviewShape.HeaderCenter,
                headerBounds,
                panelBounds);
            return true;
        }

        // Points inside the panel but outside both the header and the content area produce no hit.
        if (!TryGetScreenBounds(runtimeState.Content, out var contentBounds) ||
            !contentBounds.Contains(new Point(screenPt.X, screenPt.Y)))
        {
            return false;
        }

        var localX = screenPt.X - contentBounds.X;
        var localY = screenPt.Y - contentBounds.Y;
        var dockZone = getDockZone(localX, localY, contentBounds.Width, contentBounds.Height);
        hit = new PanelDockHit(
            dockZone,
            ToContentPreviewShape(dockZone),
            contentBounds,
            panelBounds);
        // hit is filled even when the zone is None, but callers ignore it in that case because the
        // method returns false.
        return dockZone != DockPosition.None;
    }

    /// <summary>
    /// Builds a screen rectangle from the control's two mapped corners. Hidden, zero-sized or
    /// detached controls fail, and an ArgumentException during mapping is turned into false.
    /// </summary>
    private static bool TryGetScreenBounds(Control control, out Rect screenBounds)
    {
        screenBounds = default;
        if (!control.IsVisible ||
            control.Bounds.Width <= 0 ||
            control.Bounds.Height <= 0 ||
            TopLevel.GetTopLevel(control) == null)
        {
            return false;
        }

        try
        {
            var topLeft = control.PointToScreen(new Point(0, 0));
            var bottomRight = control.PointToScreen(new Point(control.Bounds.Width, control.Bounds.Height));
            screenBounds = new Rect(
                topLeft.X,
                topLeft.Y,
                bottomRight.X - topLeft.X,
                bottomRight.Y - topLeft.Y);
            return screenBounds.Width > 0 && screenBounds.Height > 0;
        }
        catch (ArgumentException)
        {
            screenBounds = default;
            return false;
        }
    }

    /// <summary>
    /// Maps a screen rectangle into the overlay's coordinates. Coordinates are truncated to whole
    /// pixels, so 10.7 becomes 10.
    /// </summary>
    private static bool TryToLocalBounds(Control? localRoot, Rect screenBounds, out Rect localBounds)
    {
        localBounds = default;
        if (localRoot == null || TopLevel.GetTopLevel(localRoot) == null)
        {
            return false;
        }

        try
        {
            var topLeft = localRoot.PointToClient(new PixelPoint((int)screenBounds.X, (int)screenBounds.Y));
            var bottomRight = localRoot.PointToClient(new PixelPoint((int)screenBounds.Right, (int)screenBounds.Bottom));
            localBounds = new Rect(topLeft, bottomRight);
            return localBounds.Width > 0 && localBounds.Height > 0;
        }
        catch (ArgumentException)
        {
            localBounds = default;
            return false;
        }
    }

    private static DockPreviewShape ToContentPreviewShape(DockPosition dockPosition)
    {
        // Only the four edge zones get content-shaped previews. Center, None and anything else map
        // to Default.
        return dockPosition switch
        {
            DockPosition.Top => DockPreviewShape.ContentTop,
            DockPosition.Bottom => DockPreviewShape.ContentBottom,
            DockPosition.Left => DockPreviewShape.ContentLeft,
            DockPosition.Right => DockPreviewShape.ContentRight,
            _ => DockPreviewShape.Default,
        };
    }

    /// <summary>
    /// Hands out the splitter target once and clears everything, so an immediate second call
    /// returns false.
    /// </summary>
    public bool TryConsumeSplitterTarget(out DiyPageSplitterEntry? entry)
    {
        if (_splitterTarget == null)
        {
            entry = null;
            return false;
        }

        entry = _splitterTarget;
        ResetHints();
        return true;
    }

    public bool TryConsumePanelTarget(out DiyDockPanelTarget? target)
    {
        if (_panelTarget == null)
        {
            target = null;
            return false;
        }

        target = _panelTarget;
        ResetHints();
        return true;
    }

    public void CancelFloatDock()
    {
        ResetHints();
    }

    /// <summary>
    /// Removes the visuals but keeps the targets and flags, so a later consume or drag end can
    /// still read them.
    /// </summary>
    public void ClearVisualHints()
    {
        ResetHints(clearTargets: false);
    }

    /// <summary>
    /// Must be paired with EndDockedPanelDrag on the same border to restore its opacity. The ghost
    /// is centered on the cursor, and the hint is computed immediately so a target exists from the
    /// first point.
    /// </summary>
    public void BeginDockedPanelDrag(
        DiyLayoutNode node,
        DiyDockDragPayloadKind dragKind,
        Border containerBorder,
        string widgetKey,
        PixelPoint screenPt,
        Func<PixelPoint, bool> updateHint)
    {
        // The drag state is set before updateHint runs, so the very first hint already excludes
        // the dragged node.
        _dockedDragActive = true;
        _dockedDragNode = node;
        _dockedDragKind = dragKind;
        containerBorder.Opacity = 0.25;
        _dockedDragGhost = DiyDockVisualHelper.CreateDragGhostWindow(widgetKey);
        _dockedDragGhost.Position = DiyDockVisualHelper.ResolveDragGhostPosition(screenPt);
        _dockedDragGhost.Show();
        updateHint(screenPt);
    }

    public void UpdateDockedPanelDrag(PixelPoint screenPt, Func<PixelPoint, bool> updateHint)
    {
        // The ghost is null outside a docked drag, but the hint is still recomputed.
        if (_dockedDragGhost != null)
        {
            _dockedDragGhost.Position = DiyDockVisualHelper.ResolveDragGhostPosition(screenPt);
        }

        updateHint(screenPt);
    }

    public DiyDockedDragEndResult EndDockedPanelDrag(Border containerBorder)
    {
        // Drag state is cleared before the targets are read, while the stored targets survive
        // until ResetHints.
        containerBorder.Opacity = 1;
        _dockedDragGhost?.Close();
        _dockedDragGhost = null;
        _dockedDragActive = false;
        _dockedDragNode = null;
        _dockedDragKind = DiyDockDragPayloadKind.Panel;

        // A splitter target takes precedence over a panel target. No target at all reports a
        // tear-off.
        if (_splitterTarget != null)
        {
            var splitter = _splitterTarget;
            ResetHints();
            return new DiyDockedDragEndResult(splitter, null);
        }

        if (_panelTarget != null)
        {
            var target = _panelTarget;
            ResetHints();
            return new DiyDockedDragEndResult(null, target);
        }

        ResetHints();
        return new DiyDockedDragEndResult(null, null, TearOff: true);
    }

    /// <summary>
    /// Visuals are always cleared. Passing clearTargets false keeps the targets, the flags and the
    /// last splitter point.
    /// </summary>
    private void ResetHints(bool clearTargets = true)
    {
        DiyDockVisualHelper.ClearHints(_hintedBorders, _hintedOverlays, ref _hintedSplitter);
        if (clearTargets)
        {
            _panelTarget = null;
            _splitterTarget = null;
            _lastHintBlockedCenter = false;
            _lastHintEmptyTarget = false;
            _lastSplitterHitScreenPoint = default;
        }
    }
}
