/*
 * Builds the parts of a customizable page panel: the header's menu and search buttons, a bordered
 * container that stacks header, content and a dock preview overlay, and the widget content area.
 * AssemblePanelContainer calls back for the header and content, then wires drag-and-drop on the
 * border so that dragging a widget key over a panel shows a preview and dropping it commits a dock
 * position through DockCallbacks. The assembled controls are kept together in
 * DiyPagePanelRuntimeState. The panel menu is cleared and refilled on every button click, and each
 * menu item with a non-empty path gets a one-time click handler that passes its header path to
 * Cbas.ReportAction.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Business;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;

using Avalonia.Automation;
using System.Linq;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// Holds the controls of one assembled panel together with the tab it was built for; Border, Grid,
/// Overlay and Tab are fixed at construction, while Header and Content can be swapped later.
/// </summary>
internal sealed class DiyPagePanelRuntimeState
{
    public DiyPagePanelRuntimeState(
        Border border,
        Grid grid,
        Control header,
        Control content,
        DockPreviewOverlay overlay,
        DiyPageTabData tab)
    {
        Border = border;
        Grid = grid;
        Header = header;
        Content = content;
        Overlay = overlay;
        Tab = tab;
    }

    public Border Border { get; }

    public Grid Grid { get; }

    public Control Header { get; private set; }

    public Control Content { get; private set; }

    public DockPreviewOverlay Overlay { get; }

    public DiyPageTabData Tab { get; }

    /// <summary>
    /// Replaces only the stored reference and leaves the Grid's children untouched, so the caller
    /// must keep the visual tree in step.
    /// </summary>
    public void UpdateHeader(Control header) => Header = header;

    public void UpdateContent(Control content) => Content = content;
}

/// <summary>
/// Creates the header's menu and search buttons and shared menu helpers, and hooks panel menu
/// clicks for reporting under the page and root names below.
/// </summary>
internal static class DiyPanelActionBuilder
{
    private const string PanelMenuCbasPageName = "自定页";
    /// <summary>
    /// Used both as the menu button's label argument and as the first element of every reported
    /// action path.
    /// </summary>
    private const string PanelMenuCbasActionRoot = "面板菜单";
    /// <summary>
    /// Marker class added to a MenuItem once its reporting handler is attached, so later attach
    /// passes skip that item.
    /// </summary>
    private const string PanelMenuCbasHookedClass = "panel-menu-cbas-hooked";

    public static FxButton CreatePanelMenuButton(
        DiyLayoutNode node,
        PanelHeaderState panelHeaderState,
        PanelHeaderOverflowActionStore overflowActionStore,
        Func<List<object>> buildWidgetMenuItems,
        Action onRefresh,
        Action onMaximize,
        Action onTearOff,
        Action onRemove,
        Func<bool> hostsNativeSurface)
    {
        // One menu instance serves the button for its whole lifetime; only its items change
        // between openings.
        var contextMenu = CreatePanelContextMenu();
        // The popup parent exists only after the menu is attached, so placement is refreshed both
        // on attach and on every opening, picking up any change in hostsNativeSurface.
        contextMenu.AttachedToLogicalTree += (_, _) => UpdateContextMenuOverlayPlacement();
        contextMenu.Opening += (_, _) => UpdateContextMenuOverlayPlacement();

        void UpdateContextMenuOverlayPlacement()
        {
            if (contextMenu.Parent is Popup popup)
            {
                popup.ShouldUseOverlayLayer = !hostsNativeSurface();
            }
        }

        var headerMenuButton = PanelHeaderActionButtonFactory.CreateIconButton(
            IconKeys.CommonEllipsis,
            16,
            panelHeaderState.ShowMenuButton,
            isActive: true,
            opacity: 1,
            PanelMenuCbasActionRoot,
            btn =>
            {
                // Rebuilding on each click keeps overflow actions, enabled states and titles
                // current; the clicked button becomes both the overflow placement target and the
                // menu anchor.
                RebuildPanelMenuItems(
                    contextMenu,
                    node,
                    overflowActionStore,
                    buildWidgetMenuItems,
                    onRefresh,
                    onMaximize,
                    onTearOff,
                    onRemove,
                    btn);
                contextMenu.PlacementTarget = btn;
                contextMenu.Open(btn);
            });

        return headerMenuButton;
    }

    /// <summary>
    /// The initial enabled look and tooltip come from the search state at build time, while each
    /// click re-queries state so availability, tooltip and bound widget are current.
    /// </summary>
    public static FxButton CreateSearchButton(
        DiyLayoutNode node,
        PanelHeaderState panelHeaderState,
        PanelHeaderController panelHeaderController,
        IPanelSecuritySearchController securitySearchController)
    {
        var searchState = panelHeaderController.GetSearchState(node, panelHeaderState);
        var showSearchIndicator = searchState.ShowSearchIndicator;
        var searchTooltip = searchState.SearchTooltip;
        FxButton? searchButton = null;

        void ToggleSearch(FxButton btn, Control placementTarget)
        {
            // A fresh state from CreateState is used rather than the captured panelHeaderState, so
            // a click after the panel changed sees its current search content.
            var searchState = panelHeaderController.CreateState(node);
            var resolved = panelHeaderController.GetSearchState(node, searchState);
            var widget = resolved.SearchContent;
            var available = resolved.ShowSearchIndicator;
            var tooltip = resolved.SearchTooltip;

            btn.IsEnabled = available;
            // 0.45 dims an unavailable button, the same value chosen at creation.
            btn.Opacity = available ? 1 : 0.45;
            ToolTip.SetTip(btn, tooltip);
            // Binding happens before the availability check, so even an unavailable search updates
            // the bound widget while the toggle itself is skipped.
            securitySearchController.BindActiveWidget(node.PanelId, widget);

            if (available)
                securitySearchController.Toggle(node.PanelId, placementTarget, widget);
        }

        searchButton = PanelHeaderActionButtonFactory.CreateIconButton(
            IconKeys.CommonSearch,
            14,
            panelHeaderState.ShowSearchButton,
            showSearchIndicator,
            showSearchIndicator ? 1 : 0.45,
            searchTooltip,
            btn => ToggleSearch(btn, btn));
        // Exposes the same toggle through the header overflow menu: the header falls back to a
        // constant when the button has no tooltip, the caller's placement target is used instead
        // of the button, and enablement mirrors the button's IsEnabled. The lambdas run only after
        // searchButton has been assigned.
        PanelHeaderOverflowActionHost.SetAction(
            searchButton,
            new PanelHeaderOverflowAction(
                () => ToolTip.GetTip(searchButton)?.ToString() ?? "合约搜索",
                placementTarget => ToggleSearch(searchButton, placementTarget),
                () => searchButton.IsEnabled));

        // When the header hides the search button, any open search for this panel is closed and
        // its widget binding cleared, so no live search is left behind.
        if (!panelHeaderState.ShowSearchButton)
        {
            securitySearchController.Close(node.PanelId);
            securitySearchController.BindActiveWidget(node.PanelId, null);
        }

        return searchButton;
    }

    /// <summary>
    /// Opens below the anchor, aligned to its left edge.
    /// </summary>
    internal static FxContextMenu CreatePanelContextMenu() => new()
    {
        Variant = FxContextMenuVariant.Default,
        Placement = PlacementMode.BottomEdgeAlignedLeft
    };

    /// <summary>
    /// A disabled item is still created and shown; only its click does nothing.
    /// </summary>
    internal static MenuItem CreateMenuItem(string header, Action onClick, bool isEnabled = true)
    {
        var item = new FxMenuItem { Header = header, IsEnabled = isEnabled };
        item.Click += (_, _) => onClick();
        return item;
    }

    private static void RebuildPanelMenuItems(
        FxContextMenu contextMenu,
        DiyLayoutNode node,
        PanelHeaderOverflowActionStore overflowActionStore,
        Func<List<object>> buildWidgetMenuItems,
        Action onRefresh,
        Action onMaximize,
        Action onTearOff,
        Action onRemove,
        Control menuPlacementTarget)
    {
        // Resulting order: overflow actions, a separator if any overflow item was added, the four
        // fixed panel commands, then widget items after their own separator.
        contextMenu.Items.Clear();
        var overflowItemCount = AddOverflowMenuItems(contextMenu.Items, overflowActionStore.Entries, menuPlacementTarget);
        var widgetMenuItems = buildWidgetMenuItems();
        if (overflowItemCount > 0 &&
            (HasDefaultPanelMenuItems() || widgetMenuItems.Count > 0))
            contextMenu.Items.Add(CreateMenuSeparator());
        contextMenu.Items.Add(CreateMenuItem("刷新 " + node.Title, onRefresh));
        contextMenu.Items.Add(CreateMenuItem("最大化 " + node.Title, onMaximize));
        // Tear-off needs an unpinned node whose tabs are all components; a node with no tabs
        // passes the tab test, since TrueForAll is true on an empty list. Removal needs only that
        // the node is unpinned.
        contextMenu.Items.Add(CreateMenuItem(
            "拆出 " + node.Title,
            onTearOff,
            !node.IsPinned &&
            node.Tabs.TrueForAll(tab => tab.ContentKind == DiyPanelContentKind.Component)));
        contextMenu.Items.Add(CreateMenuItem("移除 " + node.Title, onRemove, !node.IsPinned));

        if (widgetMenuItems.Count > 0)
        {
            contextMenu.Items.Add(CreateMenuSeparator());
            foreach (var widgetItem in widgetMenuItems)
                contextMenu.Items.Add(widgetItem);
        }

        // Runs last so hooks cover every item just added, including nested widget submenus.
        AttachPanelMenuCbas(contextMenu.Items, node);
    }

    /// <summary>
    /// Adds one item per overflow entry that has an action and returns how many were added.
    /// Separators are deferred: one becomes pending only if an item came before it and is emitted
    /// just before the next real item, so leading, trailing and repeated separators collapse.
    /// Example: [separator, A, separator, separator, B, separator] yields A, separator, B and
    /// returns 2.
    /// </summary>
    internal static int AddOverflowMenuItems(
        ItemCollection menuItems,
        IReadOnlyList<PanelHeaderOverflowMenuEntry> overflowEntries,
        Control menuPlacementTarget)
    {
        var itemCount = 0;
        var pendingSeparator = false;

        foreach (var entry in overflowEntries)
        {
            if (entry.IsSeparator)
            {
                pendingSeparator = itemCount > 0;
                continue;
            }

            var action = entry.Action;
            // Action-less entries are skipped without clearing a pending separator.
            if (action == null)
                continue;

            if (pendingSeparator)
            {
                menuItems.Add(CreateMenuSeparator());
                pendingSeparator = false;
            }

            // CanInvoke is read once here, so the item's enabled state stays fixed until the next
            // rebuild.
            menuItems.Add(CreateMenuItem(
                action.Header,
                () => action.Invoke(menuPlacementTarget),
                action.CanInvoke()));
            itemCount++;
        }

        return itemCount;
    }

    internal static Separator CreateMenuSeparator()
    {
        var separator = new Separator();
        GalvaRia.UI.SeparatorExtension.SetBackgroundKey(separator, "Brush.Divider08");
        return separator;
    }

    private static bool HasDefaultPanelMenuItems() => true;

    private static void AttachPanelMenuCbas(ItemCollection menuItems, DiyLayoutNode node)
    {
        foreach (var item in menuItems)
            AttachPanelMenuItemCbas(item, node, []);
    }

    /// <summary>
    /// Walks the menu tree depth-first, giving each item its ancestors' headers plus its own
    /// trimmed header; a blank header adds nothing, so its children inherit the parent's path.
    /// Example: item X with child Y yields paths [X] and [X, Y]. Non-MenuItem entries such as
    /// separators are skipped together with anything beneath them.
    /// </summary>
    private static void AttachPanelMenuItemCbas(object item, DiyLayoutNode node, IReadOnlyList<string> parentPath)
    {
        if (item is not MenuItem menuItem)
            return;

        var header = NormalizeMenuHeader(menuItem.Header);
        // A new list per item stops siblings from seeing each other's headers.
        var actionPath = new List<string>(parentPath);
        if (!string.IsNullOrWhiteSpace(header))
            actionPath.Add(header);

        // A top-level item with a blank header gets no handler, but its children are still
        // visited.
        if (actionPath.Count > 0)
            EnsurePanelMenuClickTracked(menuItem, node, actionPath);

        var children = menuItem.Items;
        if (children == null || children.Count == 0)
            return;

        foreach (var child in children)
            AttachPanelMenuItemCbas(child, node, actionPath);
    }

    private static void EnsurePanelMenuClickTracked(MenuItem menuItem, DiyLayoutNode node, IReadOnlyList<string> actionPath)
    {
        // The marker makes hooking once-only per MenuItem instance, so an item that appears in
        // more than one rebuild is reported once per click.
        if (menuItem.Classes.Contains(PanelMenuCbasHookedClass))
            return;

        menuItem.Classes.Add(PanelMenuCbasHookedClass);
        // Copied so the handler reports the path as it was when attached.
        var pathSnapshot = actionPath.ToArray();
        menuItem.Click += (_, _) => ReportPanelMenuClick(node, pathSnapshot);
    }

    private static void ReportPanelMenuClick(DiyLayoutNode node, IReadOnlyList<string> menuPath)
    {
        // Reported path is root, owner, then the menu path; e.g. item path [A] in a panel titled "
        // T " reports [root, "T", "A"] under the page name.
        var actionPath = new List<string>(capacity: 2 + menuPath.Count)
        {
            PanelMenuCbasActionRoot,
            ResolvePanelMenuOwner(node)
        };

        actionPath.AddRange(menuPath);
        Cbas.ReportAction(PanelMenuCbasPageName, actionPath.ToArray());
    }

    /// <summary>
    /// Prefers the trimmed title, then the widget key as it stands, then a fixed fallback.
    /// </summary>
    private static string ResolvePanelMenuOwner(DiyLayoutNode node)
    {
        if (!string.IsNullOrWhiteSpace(node.Title))
            return node.Title.Trim();

        if (!string.IsNullOrWhiteSpace(node.WidgetKey))
            return node.WidgetKey;

        return "面板";
    }

    /// <summary>
    /// Strings and TextBlock text are trimmed; any other header uses ToString, and null gives an
    /// empty string.
    /// </summary>
    private static string NormalizeMenuHeader(object? header)
    {
        if (header is string text)
            return text.Trim();

        if (header is TextBlock textBlock)
            return textBlock.Text?.Trim() ?? string.Empty;

        return header?.ToString()?.Trim() ?? string.Empty;
    }
}

/// <summary>
/// Assembles the bordered panel container and handles widget drag-and-drop docking on it.
/// </summary>
internal static class DiyPanelContainerFactory
{
    public static DiyPagePanelRuntimeState AssemblePanelContainer(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        Func<Border, Control> buildHeader,
        Func<Control> buildContent,
        DockCallbacks dockCallbacks,
        double panelContainerCornerRadius,
        string panelContainerBorderBrushKey)
    {

        var panelContainerBorder = new FxBorder
        {
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(panelContainerCornerRadius),
            ClipToBounds = true
        };

        // The panel id, formatted with "D", becomes the automation id so the container can be
        // found through UI automation.
        AutomationProperties.SetAutomationId(panelContainerBorder, node.PanelId.ToString("D"));
        // Dynamic resource bindings let background and border brush follow resource changes.
        panelContainerBorder.Bind(
            TemplatedControl.BackgroundProperty,
            new DynamicResourceExtension("Brush.SurfaceSecondary"));
        panelContainerBorder.Bind(
            Border.BorderBrushProperty,
            new DynamicResourceExtension(panelContainerBorderBrushKey));

        // Row 0 sizes to the header; row 1 takes the remaining height for content.
        var panelInnerGrid = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };

        var panelHeader = buildHeader(panelContainerBorder);
        Grid.SetRow(panelHeader, 0);
        panelInnerGrid.Children.Add(panelHeader);

        var panelContent = buildContent();
        Grid.SetRow(panelContent, 1);
        panelInnerGrid.Children.Add(panelContent);

        // Spans both rows and is added last, so it draws above header and content; hidden until a
        // drag shows it.
        var dockPreviewOverlay = new DockPreviewOverlay
        {
            IsVisible = false
        };
        Grid.SetRowSpan(dockPreviewOverlay, 2);
        panelInnerGrid.Children.Add(dockPreviewOverlay);

        panelContainerBorder.Child = panelInnerGrid;
        // Handlers go on the border, so drags over header and content both reach them.
        BindDragDrop(panelContainerBorder, panelHeader, panelContent, node, dockPreviewOverlay, dockCallbacks);

        return new DiyPagePanelRuntimeState(
            panelContainerBorder,
            panelInnerGrid,
            panelHeader,
            panelContent,
            dockPreviewOverlay,
            tabData);
    }

    /// <summary>
    /// Page-supplied hooks: ResolveDockZone maps (x, y, width, height) within the content to a dock
    /// position, ShowPreview and HidePreview report preview state for the node, and CommitDock
    /// applies a drop with the dragged widget key.
    /// </summary>
    internal sealed class DockCallbacks
    {
        public required Func<double, double, double, double, DockPosition> ResolveDockZone { get; init; }

        public required Action<DiyLayoutNode> ShowPreview { get; init; }

        public required Action<DiyLayoutNode> HidePreview { get; init; }

        public required Action<DockPosition, string> CommitDock { get; init; }
    }

    private static void BindDragDrop(
        Border border,
        Control header,
        Control content,
        DiyLayoutNode node,
        DockPreviewOverlay overlay,
        DockCallbacks cb)
    {
        // Without AllowDrop the border receives none of the drag events below.
        DragDrop.SetAllowDrop(border, true);

        // Reacts only when a widget key is being dragged and the panel has tabs; panels without
        // tabs get no preview here but still accept drops.
        border.AddHandler(DragDrop.DragEnterEvent, (_, e) =>
        {
            if (WidgetContainer.TryGetDraggedWidgetKey(e, out string _) && node.Tabs.Count > 0)
            {
                cb.ShowPreview(node);
                overlay.IsVisible = true;
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        // Each move re-resolves the zone: a hit shows the overlay with shape and bounds, a miss
        // hides the preview and clears the overlay while leaving it visible. Copy is kept either
        // way, so the drag stays accepted over the whole tabbed panel.
        border.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (WidgetContainer.TryGetDraggedWidgetKey(e, out string _) && node.Tabs.Count > 0)
            {
                if (TryResolveDockPreview(e, header, content, overlay, cb.ResolveDockZone,
                    out var dockPosition, out var previewShape, out var previewBounds))
                {
                    cb.ShowPreview(node);
                    overlay.IsVisible = true;
                    overlay.UpdatePreview(dockPosition, previewBounds, previewShape: previewShape);
                }
                else
                {
                    cb.HidePreview(node);
                    overlay.Clear();
                }
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        border.AddHandler(DragDrop.DragLeaveEvent, (_, e) =>
        {
            // DragLeave also arrives when moving between child controls, so the preview is removed
            // only when the point is outside the border's rectangle. Example: a 200×100 border
            // with leave point (50, 40) keeps the preview; (-1, 40) clears it.
            var leavePoint = e.GetPosition(border);
            var stillInside = leavePoint.X >= 0 && leavePoint.Y >= 0 &&
                leavePoint.X <= border.Bounds.Width && leavePoint.Y <= border.Bounds.Height;
            if (!stillInside)
            {
                cb.HidePreview(node);
                overlay.IsVisible = false;
                overlay.Clear();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        border.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // The preview is torn down first, whatever the drop's outcome.
            cb.HidePreview(node);
            overlay.IsVisible = false;
            overlay.Clear();

            if (WidgetContainer.TryGetDraggedWidgetKey(e, out var draggedWidgetKey))
            {
                // A panel without tabs takes the widget at Center with no zone resolution.
                if (node.Tabs.Count <= 0)
                {
                    cb.CommitDock(DockPosition.Center, draggedWidgetKey);
                    e.Handled = true;
                    return;
                }

                // A drop outside every zone is still marked handled without committing, so
                // ancestor handlers registered without handledEventsToo ignore it.
                if (!TryResolveDockPreview(e, header, content, overlay, cb.ResolveDockZone,
                    out var dockPosition, out DockPreviewShape _, out Rect _))
                {
                    e.Handled = true;
                    return;
                }

                cb.CommitDock(dockPosition, draggedWidgetKey);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// The header wins: a point over it always means Center with the header-shaped preview.
    /// Otherwise the point must lie inside content and the resolver must return a zone other than
    /// None; each side maps to its content shape and any other zone, such as Center, to Default.
    /// False is also returned when overlay bounds cannot be computed or come out empty.
    /// </summary>
    private static bool TryResolveDockPreview(
        DragEventArgs e,
        Control header,
        Control content,
        DockPreviewOverlay overlay,
        Func<double, double, double, double, DockPosition> resolveDockZone,
        out DockPosition dockPosition,
        out DockPreviewShape previewShape,
        out Avalonia.Rect previewBounds)
    {
        dockPosition = DockPosition.None;
        previewShape = DockPreviewShape.Default;
        previewBounds = default;

        if (TryGetPointerPosition(e, header, out var headerPoint) &&
            IsPointInside(headerPoint, header.Bounds))
        {
            dockPosition = DockPosition.Center;
            previewShape = DockPreviewShape.HeaderCenter;
            return TryToOverlayBounds(header, overlay, out previewBounds);
        }

        if (!TryGetPointerPosition(e, content, out var contentPoint) ||
            !IsPointInside(contentPoint, content.Bounds))
        {
            return false;
        }

        dockPosition = resolveDockZone(contentPoint.X, contentPoint.Y, content.Bounds.Width, content.Bounds.Height);
        if (dockPosition == DockPosition.None)
            return false;

        previewShape = dockPosition switch
        {
            DockPosition.Top => DockPreviewShape.ContentTop,
            DockPosition.Bottom => DockPreviewShape.ContentBottom,
            DockPosition.Left => DockPreviewShape.ContentLeft,
            DockPosition.Right => DockPreviewShape.ContentRight,
            _ => DockPreviewShape.Default
        };

        return TryToOverlayBounds(content, overlay, out previewBounds);
    }

    /// <summary>
    /// The point is in the control's own coordinates, so it is tested against 0..Width and
    /// 0..Height, edges inclusive; zero-size bounds contain no point.
    /// </summary>
    private static bool IsPointInside(Avalonia.Point point, Avalonia.Rect bounds)
    {
        return bounds.Width > 0 && bounds.Height > 0 &&
               point.X >= 0 && point.Y >= 0 &&
               point.X <= bounds.Width && point.Y <= bounds.Height;
    }

    private static bool TryGetPointerPosition(DragEventArgs e, Control target, out Avalonia.Point point)
    {
        point = default;
        // A control not attached to a top-level yields false before any position is requested.
        if (TopLevel.GetTopLevel(target) == null)
            return false;

        // An ArgumentException from GetPosition is treated as no position.
        try
        {
            point = e.GetPosition(target);
            return true;
        }
        catch (ArgumentException)
        {
            point = default;
            return false;
        }
    }

    /// <summary>
    /// Maps the target's rectangle into overlay coordinates through screen space: a header at
    /// screen (100, 50), 300×30 wide, with the overlay also at screen (100, 50) gives (0, 0, 300,
    /// 30). Both controls must be attached, and an empty result returns false.
    /// </summary>
    private static bool TryToOverlayBounds(Control target, DockPreviewOverlay overlay, out Avalonia.Rect previewBounds)
    {
        previewBounds = default;
        if (TopLevel.GetTopLevel(target) == null || TopLevel.GetTopLevel(overlay) == null)
            return false;

        try
        {
            var topLeftOnScreen = target.PointToScreen(new Avalonia.Point(0, 0));
            var bottomRightOnScreen = target.PointToScreen(new Avalonia.Point(target.Bounds.Width, target.Bounds.Height));
            var topLeft = overlay.PointToClient(topLeftOnScreen);
            var bottomRight = overlay.PointToClient(bottomRightOnScreen);
            previewBounds = new Avalonia.Rect(topLeft, bottomRight);
            return previewBounds.Width > 0 && previewBounds.Height > 0;
        }
        catch (ArgumentException)
        {
            previewBounds = default;
            return false;
        }
    }
}

/// <summary>
/// Builds the WidgetContainer that forms a panel's content area.
/// </summary>
internal static class DiyPanelContentBuilder
{
    public static Control CreateWidgetContainer(
        DiyLayoutNode node,
        Func<Control?> ensurePanelWidget,
        Action<Control> syncLinkage,
        Action<Control> bindKeyboardElf,
        Action resetTransientState)
    {
        var widgetKey = node.WidgetKey;
        var container = new WidgetContainer
        {
            WidgetKey = widgetKey
        };

        // With no widget key and either no tabs or an active component tab, the container stays
        // empty and transient state is reset. Tabs.Count == 0 is tested first because Clamp with a
        // maximum of -1 would throw; otherwise the index is clamped, e.g. 5 with 3 tabs reads tab
        // 2 and -1 reads tab 0.
        if (string.IsNullOrEmpty(widgetKey) &&
            (node.Tabs.Count == 0 ||
             node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)].ContentKind == DiyPanelContentKind.Component))
        {
            resetTransientState();
            return container;
        }

        var widget = ensurePanelWidget();
        // A null widget shows an error text naming the key instead.
        if (widget == null)
        {
            container.SetWidgetContent(BuildLoadFailedView(widgetKey));
            return container;
        }

        ApplyWidgetDefaults(widgetKey, widget);
        // Linkage and keyboard binding are applied before the widget is placed in the container.
        syncLinkage(widget);
        bindKeyboardElf(widget);
        container.SetWidgetContent(widget);
        return container;
    }

    private static void ApplyWidgetDefaults(string widgetKey, Control widget)
    {
    }

    /// <summary>
    /// Centred error text using the status error brush.
    /// </summary>
    private static Control BuildLoadFailedView(string widgetKey)
        => new FxTextBlock
        {
            Text = $"组件加载失败，Key: {widgetKey}",
            Foreground = Themes.Brushes["Brush.StatusError100"],
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
}
