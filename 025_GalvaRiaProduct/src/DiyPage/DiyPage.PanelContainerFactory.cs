/*
 * Builds the framed container for a layout panel and makes it a drop target for dragged widgets.
 * The container is a rounded border around a two-row grid: a header row, a content row, and a
 * dock-preview overlay spanning both rows. During a drag, the handlers take the pointer position
 * in the header or the content and turn it into a dock position and a preview rectangle in overlay
 * coordinates. The panel's DockCallbacks show or hide the preview and commit the dock. Panels
 * without tabs show no preview, and a drop on them docks to Center.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.UI;

namespace GalvaRia.Product.DiyPage;

internal static class DiyPanelContainerFactory {
    private const double PanelContainerCornerRadius = 6d;

    // 组装面板容器：Border + Grid + Header + Content + Drop 预览覆盖层
    public static DiyPagePanelRuntimeState AssemblePanelContainer(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        Func<Border, Control> buildHeader,
        Func<Control> buildContent,
        DockCallbacks dockCallbacks) {
        var border = new FxBorder {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(PanelContainerCornerRadius),
            ClipToBounds = true,
        };
        // Dynamic resources let the background and border brushes follow theme changes after the
        // border is built.
        border.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceSecondary"));
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));

        var grid = new FxGrid {
            RowDefinitions = new RowDefinitions("Auto,*"),
        };

        // The header builder receives the border, so it can work with the outer frame.
        var header = buildHeader(border);
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        var content = buildContent();
        Grid.SetRow(content, 1);
        grid.Children.Add(content);

        // The overlay is added last and spans both rows, so it draws over the header and the
        // content; it starts hidden until a drag enters.
        var overlay = new DockPreviewOverlay {
            IsVisible = false,
        };
        Grid.SetRowSpan(overlay, 2);
        grid.Children.Add(overlay);

        border.Child = grid;
        BindDragDrop(border, header, content, node, overlay, dockCallbacks);

        return new DiyPagePanelRuntimeState(
            border,
            grid,
            header,
            content,
            overlay,
            tabData);
    }

    // ---- 拖拽事件绑定 ----

    private static void BindDragDrop(
        Border border,
        Control header,
        Control content,
        DiyLayoutNode node,
        DockPreviewOverlay overlay,
        DockCallbacks cb) {
        DragDrop.SetAllowDrop(border, true);

        // Handled events are still observed here, so an inner control that handles DragEnter
        // cannot suppress the preview. Drags carrying no widget key are ignored.
        border.AddHandler(DragDrop.DragEnterEvent, (_, e) => {
            if (!WidgetContainer.TryGetDraggedWidgetKey(e, out _)) return;
            if (node.Tabs.Count <= 0) return;

            cb.ShowPreview(node);
            overlay.IsVisible = true;
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        border.AddHandler(DragDrop.DragOverEvent, (_, e) => {
            if (!WidgetContainer.TryGetDraggedWidgetKey(e, out _)) return;
            if (node.Tabs.Count <= 0) return;

            // When no zone is resolved, the preview is hidden and cleared, but Copy is still set
            // below. The drop is therefore accepted, and the Drop handler then ignores it.
            if (TryResolveDockPreview(e, header, content, overlay, cb.ResolveDockZone, out var position, out var shape, out var bounds)) {
                cb.ShowPreview(node);
                overlay.IsVisible = true;
                overlay.UpdatePreview(position, bounds, shape, false, false);
            } else {
                cb.HidePreview(node);
                overlay.Clear();
            }

            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        border.AddHandler(DragDrop.DragLeaveEvent, (_, e) => {
            // DragLeave also fires when the pointer moves onto a child element, so the preview is
            // only torn down once the pointer is outside the border's own bounds.
            var point = e.GetPosition(border);
            bool outside = point.X < 0 || point.Y < 0 ||
                point.X > border.Bounds.Width || point.Y > border.Bounds.Height;
            if (outside) {
                cb.HidePreview(node);
                overlay.IsVisible = false;
                overlay.Clear();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        border.AddHandler(DragDrop.DropEvent, (_, e) => {
            // The preview is torn down before any check, so it never outlives a drop, including
            // drops that are then ignored.
            cb.HidePreview(node);
            overlay.IsVisible = false;
            overlay.Clear();

            if (!WidgetContainer.TryGetDraggedWidgetKey(e, out var widgetKey)) return;

            // An empty panel has nothing to split, so any widget drop docks to Center without
            // resolving a zone.
            if (node.Tabs.Count <= 0) {
                cb.CommitDock(DockPosition.Center, widgetKey);
                e.Handled = true;
                return;
            }

            // A drop outside any zone is marked handled without docking, so it does not bubble
            // further.
            if (!TryResolveDockPreview(e, header, content, overlay, cb.ResolveDockZone, out var position, out _, out _)) {
                e.Handled = true;
                return;
            }

            cb.CommitDock(position, widgetKey);
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private static bool TryResolveDockPreview(
        DragEventArgs e,
        Control header,
        Control content,
        DockPreviewOverlay overlay,
        Func<double, double, double, double, DockPosition> resolveDockZone,
        out DockPosition dockPosition,
        out DockPreviewShape previewShape,
        out Rect previewBounds) {
        dockPosition = DockPosition.None;
        previewShape = DockPreviewShape.Default;
        previewBounds = default;

        // The header takes priority and always means Center with the header-shaped preview; only
        // otherwise is the content zone resolved.
        if (TryGetPointerPosition(e, header, out var headerPoint) && IsPointInside(headerPoint, header.Bounds)) {
            dockPosition = DockPosition.Center;
            previewShape = DockPreviewShape.HeaderCenter;
            return TryToOverlayBounds(header, overlay, out previewBounds);
        }

        if (!TryGetPointerPosition(e, content, out var contentPoint) || !IsPointInside(contentPoint, content.Bounds)) {
            return false;
        }

        // The resolver gets the pointer in content-local coordinates plus the content size; a None
        // result means no dock.
        dockPosition = resolveDockZone(contentPoint.X, contentPoint.Y, content.Bounds.Width, content.Bounds.Height);
        if (dockPosition == DockPosition.None) {
            return false;
        }

        // Any other resolved position, including Center from the content, uses the default shape.
        previewShape = dockPosition switch {
            DockPosition.Top => DockPreviewShape.ContentTop,
            DockPosition.Bottom => DockPreviewShape.ContentBottom,
            DockPosition.Left => DockPreviewShape.ContentLeft,
            DockPosition.Right => DockPreviewShape.ContentRight,
            _ => DockPreviewShape.Default,
        };

        return TryToOverlayBounds(content, overlay, out previewBounds);
    }

    /// <summary>
    /// The point is in target-local coordinates, and edges are inclusive. A zero-width or
    /// zero-height target never contains a point.
    /// </summary>
    private static bool IsPointInside(Point point, Rect bounds) {
        return bounds.Width > 0
            && bounds.Height > 0
            && point.X >= 0
            && point.Y >= 0
            && point.X <= bounds.Width
            && point.Y <= bounds.Height;
    }

    private static bool TryGetPointerPosition(DragEventArgs e, Control target, out Point point) {
        point = default;
        // A target detached from any TopLevel has no position to report, so it counts as a miss.
        if (TopLevel.GetTopLevel(target) == null) {
            return false;
        }

        try {
            point = e.GetPosition(target);
            return true;
        } catch (ArgumentException) {
            point = default;
            return false;
        }
    }

    /// <summary>
    /// The target's corners are mapped to screen coordinates and then into overlay coordinates, so
    /// the preview covers the header or the content exactly whatever the nesting. Both controls
    /// must be attached, and a zero-area result counts as failure.
    /// </summary>
    private static bool TryToOverlayBounds(Control target, DockPreviewOverlay overlay, out Rect previewBounds) {
        previewBounds = default;
        if (TopLevel.GetTopLevel(target) == null || TopLevel.GetTopLevel(overlay) == null) {
            return false;
        }

        try {
            var topLeft = target.PointToScreen(new Point(0, 0));
            var bottomRight = target.PointToScreen(new Point(target.Bounds.Width, target.Bounds.Height));
            var screenTopLeft = overlay.PointToClient(topLeft);
            var screenBottomRight = overlay.PointToClient(bottomRight);
            previewBounds = new Rect(screenTopLeft, screenBottomRight);
            return previewBounds.Width > 0 && previewBounds.Height > 0;
        } catch (ArgumentException) {
            previewBounds = default;
            return false;
        }
    }

    /// <summary>
    /// All four callbacks are required at construction; ResolveDockZone takes x, y, width and
    /// height in content coordinates.
    /// </summary>
    internal sealed class DockCallbacks {
        public required Func<double, double, double, double, DockPosition> ResolveDockZone { get; init; }
        public required Action<DiyLayoutNode> ShowPreview { get; init; }
        public required Action<DiyLayoutNode> HidePreview { get; init; }
        public required Action<DockPosition, string> CommitDock { get; init; }
    }
}
