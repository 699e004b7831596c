/*
 * Builds the context menu for a page tab, generates unique page names, keeps the tab strip's
 * headers and selection visuals in sync, and assembles the container and header for each panel in
 * a DIY layout. CreateLayoutSurface gives the layout surface a resolver that reuses the cached
 * state in _panelControls for a node when it was built for the same tab. When there is no such
 * state, AssemblePanelContainer builds a new container and stores it there, and
 * DisposePanelControl removes the entry again. Header assembly decides where the title overlay,
 * the security search box, the linkage and menu buttons, and an optional regenerate button go, and
 * it wires panel dragging to the dock callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl;
using GalvaRia.Interface;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage
    : UserControl,
        IDiyPage,
        IPanelGroupSecuritySelectionHost,
        IDisposable
{
    /// <summary>
    /// Fixed tabs first pass the menu to the DecorateFixedTabMenu option and fall back to the two
    /// template items only if it added nothing. A BuildPageTabMenu option replaces the default list
    /// entirely. Otherwise the default items are added. The actions given to the custom builder
    /// close over tabData and this menu, so it can select, rename, close or save-as without
    /// reaching into the page.
    /// </summary>
    private FxContextMenu OpenPageTabMenu(DiyPageTabData tabData, Control placementTarget)
    {
        var contextMenu = new FxContextMenu
        {
            Variant = FxContextMenuVariant.Default
        };
        contextMenu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        contextMenu.PlacementTarget = placementTarget;

        // On macOS with open-on-hover enabled, the popup is moved to the overlay layer. The check
        // runs on attachment because Parent is only the Popup once the menu is in the logical
        // tree.
        if (
            OperatingSystem.IsMacOS()
            && _options.OpenPageTabMenuOnPointerEnter
        )
        {
            contextMenu.AttachedToLogicalTree += (_, _) =>
            {
                if (contextMenu.Parent is Avalonia.Controls.Primitives.Popup popup)
                {
                    popup.ShouldUseOverlayLayer = true;
                }
            };
        }

        if (tabData.IsFixedTab)
        {
            // Any item the decorator adds means the built-in template entries are skipped and the
            // menu opens as decorated.
            _options.DecorateFixedTabMenu?.Invoke(
                this,
                tabData.Root,
                contextMenu
            );

            if (contextMenu.Items.Count > 0)
            {
                contextMenu.Open(placementTarget);
                return contextMenu;
            }
            contextMenu.Items.Add(
                CreatePageTabMenuItem(
                    "另存为新模版",
                    () => OpenSaveTemplateDialog(tabData)
                )
            );
            var fixedSaveItem = CreatePageTabMenuItem(
                "保存模板",
                () => SaveBoundTemplate(tabData)
            );
            // Saving to the bound template depends on CanSaveBoundTemplate, while saving as a new
            // template is always enabled on fixed tabs.
            fixedSaveItem.IsEnabled = CanSaveBoundTemplate(tabData);
            contextMenu.Items.Add(fixedSaveItem);
            contextMenu.Open(placementTarget);
            return contextMenu;
        }

        if (_options.BuildPageTabMenu is not null)
        {
            _options.BuildPageTabMenu(new DiyPageTabMenuContext(
                contextMenu,
                tabData.Name,
                tabData.Root,
                tabData.IsTemplateSelector,
                () => TrySelectTab(tabData, out _),
                () => OpenRenameDialog(tabData, contextMenu),
                () => ClosePageTab(tabData, saveAfterChange: true),
                () => OpenSaveTemplateDialog(tabData)
            ));

            if (contextMenu.Items.Count > 0)
            {
                contextMenu.Open(placementTarget);
                return contextMenu;
            }

            // When the custom builder adds no items, no menu is opened and callers receive null.
            return null!;
        }

        var renameItem = CreatePageTabMenuItem(
            "重命名",
            () => OpenRenameDialog(tabData, contextMenu)
        );
        // Template-selector tabs still show rename, save-as and duplicate, but disabled. The close
        // items stay enabled for every tab.
        renameItem.IsEnabled = !tabData.IsTemplateSelector;
        contextMenu.Items.Add(renameItem);
        var saveAsTemplateItem = CreatePageTabMenuItem(
            "另存为新模版",
            () => OpenSaveTemplateDialog(tabData)
        );
        saveAsTemplateItem.IsEnabled = !tabData.IsTemplateSelector;
        contextMenu.Items.Add(
            saveAsTemplateItem
        );
        var saveItem = CreatePageTabMenuItem(
            "保存模板",
            () => SaveBoundTemplate(tabData)
        );
        saveItem.IsEnabled = CanSaveBoundTemplate(tabData);
        contextMenu.Items.Add(saveItem);
        var duplicateItem = CreatePageTabMenuItem(
            "复制",
            () => DuplicatePageTab(tabData)
        );
        duplicateItem.IsEnabled = !tabData.IsTemplateSelector;
        contextMenu.Items.Add(duplicateItem);
        contextMenu.Items.Add(
            CreatePageTabMenuItem(
                "关闭页面",
                () => ClosePageTab(tabData, saveAfterChange: true)
            )
        );
        // The close-all header switches between two texts depending on whether DefaultWorkbenchTab
        // is set. The action is CloseAllPageTabs in both cases.
        contextMenu.Items.Add(
            CreatePageTabMenuItem(
                DefaultWorkbenchTab is not null
                    ? "关闭所有自定义页"
                    : "关闭所有页面",
                CloseAllPageTabs
            )
        );
        contextMenu.Open(placementTarget);
        return contextMenu;
    }

    /// <summary>
    /// The click handler ignores sender and args and is never detached, so the action lives as long
    /// as the item.
    /// </summary>
    private static FxMenuItem CreatePageTabMenuItem(
        string header,
        Action onClick
    )
    {
        var item = new FxMenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>
    /// Counts up from 1 and returns the first numbered default name that IsDuplicateTabName accepts
    /// with no tab excluded. For example, if the names ending in 1 and 2 exist in any casing, it
    /// returns the one ending in 3.
    /// </summary>
    private string GetNextNewPageName()
    {
        var index = 1;
        while (true)
        {
            var candidate = $"{"新建页面"}{index}";
            if (!IsDuplicateTabName(candidate, null))
            {
                return candidate;
            }
            index++;
        }
    }

    /// <summary>
    /// A null base name becomes empty, then it is trimmed and cut to MaxPageTabNameLength, and a
    /// blank result falls back to a default new-page name. A free name is used as is. Otherwise
    /// suffixes 2, 3 and so on are tried, so with "Quotes" taken the result is "Quotes2".
    /// excludingTab is ignored in the check, which lets a tab keep its own name when renamed.
    /// </summary>
    private string GetUniqueTabName(
        string baseName,
        DiyPageTabData? excludingTab
    )
    {
        var normalizedBaseName = TrimTabName((baseName ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(normalizedBaseName))
        {
            return GetNextNewPageName();
        }

        if (!IsDuplicateTabName(normalizedBaseName, excludingTab))
        {
            return normalizedBaseName;
        }

        var index = 2;
        while (true)
        {
            var candidate = BuildIndexedTabName(normalizedBaseName, index);

            if (!IsDuplicateTabName(candidate, excludingTab))
            {
                return candidate;
            }

            index++;
        }
    }

    /// <summary>
    /// Numbering starts at 1 here, and no tab is excluded. Duplicating "Quotes" therefore gives
    /// "Quotes1", or "Quotes2" if that is also taken.
    /// </summary>
    private string GetNextDuplicatedTabName(string sourceName)
    {
        var normalizedSourceName = TrimTabName((sourceName ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(normalizedSourceName))
        {
            return GetNextNewPageName();
        }

        var index = 1;
        while (true)
        {
            var candidate = BuildDuplicatedTabName(normalizedSourceName, index);
            if (!IsDuplicateTabName(candidate, null))
            {
                return candidate;
            }
            index++;
        }
    }

    /// <summary>
    /// A name is taken if the workbench policy reports it as a preset title, unless the excluded
    /// tab is fixed. With a null excludingTab the preset check always applies. A name is also taken
    /// if any other tab already uses it, compared ordinal and case-insensitive.
    /// </summary>
    private bool IsDuplicateTabName(
        string candidate,
        DiyPageTabData? excludingTab
    )
    {
        if (
            WorkbenchPolicy?.IsPresetTitle(candidate) == true
            && excludingTab?.IsFixedTab != true
        )
        {
            return true;
        }

        return _tabs.Any(tab =>
            !ReferenceEquals(tab, excludingTab)
            && string.Equals(tab.Name, candidate, StringComparison.OrdinalIgnoreCase)
        );
    }

    private static string TrimTabName(string name)
    {
        // Null and empty names are returned unchanged, and longer names keep only their first
        // MaxPageTabNameLength characters.
        return string.IsNullOrEmpty(name) || name.Length <= MaxPageTabNameLength
            ? name
            : name[..MaxPageTabNameLength];
    }

    /// <summary>
    /// Shortens the base so that base plus index fits MaxPageTabNameLength. For example, with a
    /// limit of 10 and index 12, the base keeps 8 characters. Math.Max keeps at least one base
    /// character, so a very long index can still exceed the limit.
    /// </summary>
    private static string BuildIndexedTabName(
        string baseName,
        int index
    )
    {
        var indexText = index.ToString();
        var maxBaseLength = Math.Max(
            1,
            MaxPageTabNameLength - indexText.Length
        );
        var trimmedBase = baseName.Length > maxBaseLength
            ? baseName[..maxBaseLength]
            : baseName;
        return $"{trimmedBase}{indexText}";
    }

    /// <summary>
    /// Uses the same fitting rule as BuildIndexedTabName, so duplicated names also stay within
    /// MaxPageTabNameLength.
    /// </summary>
    private static string BuildDuplicatedTabName(
        string sourceName,
        int index
    )
    {
        var indexText = index.ToString();
        var maxBaseLength = Math.Max(
            1,
            MaxPageTabNameLength - indexText.Length
        );
        var trimmedSource = sourceName.Length > maxBaseLength
            ? sourceName[..maxBaseLength]
            : sourceName;
        return $"{trimmedSource}{indexText}";
    }

    private void InsertTabItemAfter(
        TabItem tabItem,
        TabItem? sourceTabItem
    )
    {
        // A source item that is null or not in the control gives -1, and the new tab is then
        // appended at the end. Math.Min keeps the position within the current count.
        var sourceIndex = sourceTabItem is not null
            ? _tabControl.Items.IndexOf(sourceTabItem)
            : -1;
        var insertIndex = sourceIndex >= 0
            ? Math.Min(sourceIndex + 1, _tabControl.Items.Count)
            : _tabControl.Items.Count;
        _tabControl.Items.Insert(insertIndex, tabItem);
        RefreshPageTabSelectionVisuals();
        // The strip layout refresh is queued at Loaded priority instead of running inline, so it
        // happens after the inserted item has been processed.
        Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
    }

    private void SetTabName(
        DiyPageTabData tabData,
        string name
    )
    {
        // The data name always changes, but the visual header is only updated on DIY pages.
        tabData.Name = name;
        if (!_isDiyPage)
        {
            return;
        }

        var tabItem = FindTabItem(tabData);
        if (tabItem is not null)
        {
            // Menu tabs render their own title, while ordinary tabs get their header rebuilt
            // through DiyTabViewBuilder.
            if (tabItem is DiyPageMenuTabItem menuTab)
            {
                menuTab.UpdateTitle(name);
            }
            else
            {
                DiyTabViewBuilder.UpdateTabItemHeader(tabItem, name);
            }
            RefreshPageTabSelectionVisuals();
        }
    }

    private void RefreshPageTabSelectionVisuals()
    {
        if (!_isDiyPage)
        {
            return;
        }

        foreach (var item in _tabControl.Items)
        {
            // DiyPageMenuTabItem entries are skipped because they do not use the builder's
            // selection visual.
            if (
                item is TabItem tab
                and not DiyPageMenuTabItem
            )
            {
                DiyTabViewBuilder.RefreshSelectionVisual(tab);
            }
        }

        Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
    }

    private TabItem? FindTabItem(DiyPageTabData tabData)
    {
        foreach (var item in _tabControl.Items)
        {
            var tabItem = item as TabItem;
            // Matches by reference between the tab item's page content and the tab's RenderArea.
            // Returns null when no item holds it.
            if (
                tabItem is not null
                && ReferenceEquals(GetPageTabContent(tabItem), tabData.RenderArea)
            )
            {
                return tabItem;
            }
        }

        return null;
    }

    private Control? GetPageTabContent(TabItem tabItem)
    {
        // When ReorderPageTabOnDrop is set, the render area is found in DataContext instead of
        // Content. FindTabItem relies on this to locate tabs in either mode.
        if (!_options.ReorderPageTabOnDrop)
        {
            return tabItem.Content as Control;
        }

        return tabItem.DataContext as Control;
    }

    private DiyLayoutSurface CreateLayoutSurface(
        Func<DiyPageTabData> getTabData
    )
    {
        // getTabData is called on every resolve, so panels are built against the tab data current
        // at that moment rather than at surface creation.
        return new DiyLayoutSurface(
            node => ResolvePanelControl(getTabData(), node),
            DisposePanelControl,
            ResolveMinPaneSize,
            RequiresLiveInteractiveMeasure,
            ResolveMinPaneWidth,
            _options.PanelLayoutGap,
            _options.ShouldPresentPanelAsFullPage,
            _options.UpdatePanelAppearance,
            _options.ResolveRootLeadingPaneWidth,
            _options.RootLeadingPaneWidthChanged
        );
    }

    private static bool RequiresLiveInteractiveMeasure(
        DiyLayoutNode node
    )
    {
        // Live measuring during resize is only needed when the node's cached widget implements
        // IDiyPanelLiveResizeMeasureProvider.
        return node.CachedWidget is IDiyPanelLiveResizeMeasureProvider;
    }
    private Control ResolvePanelControl(
        DiyPageTabData tabData,
        DiyLayoutNode node
    )
    {
        // Cached state is reused only if it was built for this same tab data. Otherwise a new
        // container is assembled, and its state overwrites the entry for the node.
        if (
            _panelControls.TryGetValue(node, out var state)
            && ReferenceEquals(state.Tab, tabData)
        )
        {
            return state.Border;
        }

        return AssemblePanelContainer(tabData, node);
    }

    private void DisposePanelControl(DiyLayoutNode node)
    {
        // Resize is ended and runtime state released before the cache entry is dropped, so a later
        // resolve builds a fresh container.
        EndInteractiveResize(node);
        ReleasePanelRuntimeState(node);
        _panelControls.Remove(node);
    }

    private Control AssemblePanelContainer(
        DiyPageTabData tabData,
        DiyLayoutNode node
    )
    {
        // The dock commit closes over this tab and node, so a drop on this panel docks relative to
        // it.
        var dockCb = new DiyPanelContainerFactory.DockCallbacks
        {
            ResolveDockZone = ResolveDockZone,
            ShowPreview = ShowDockPreview,
            HidePreview = HideDockPreview,
            CommitDock = (pos, widgetKey) => DockWidget(
                tabData, node, pos, widgetKey)
        };
        // The header builder receives the container border so that drags started from the header
        // can measure and move the whole panel.
        var state = DiyPanelContainerFactory.AssemblePanelContainer(
            tabData,
            node,
            containerBorder => AssemblePanelHeader(tabData, node, containerBorder),
            () => CreateWidgetContentArea(tabData, node),
            dockCb,
            _options.PanelContainerCornerRadius,
            _options.PanelContainerBorderBrushKey);
        _panelControls[node] = state;
        return state.Border;
    }

    private Control AssemblePanelHeader(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        Border containerBorder
    )
    {
        // A node with no tabs, or whose option explicitly returns false, gets an invisible
        // zero-height placeholder. A null option result still shows the header.
        if (node.Tabs.Count == 0
            || _options.ShouldShowPanelHeader?.Invoke(node) == false)
        {
            return new FxBorder
            {
                Height = 0,
                IsVisible = false,
                IsHitTestVisible = false
            };
        }

        // DisplayRuntimeTitle is recomputed for every tab on each header build, and it defaults to
        // false when no option is set.
        foreach (var candidate in node.Tabs)
        {
            candidate.DisplayRuntimeTitle =
                _options.UseRuntimeTitleForTab?.Invoke(candidate) == true;
        }

        // The strip reports activation and close by tab index. Drag begin, update and end use
        // screen points and the container border, and rawTabStrip gives the linkage button the
        // inner strip.
        var tabStrip = DiyPanelHeaderBuilder.CreateTabStripWithDrag(
            node,
            idx => ActivatePanelTabFromUser(tabData, node, idx),
            idx => ClosePanelTab(tabData, node, idx),
            () => _dockInteraction.IsDragActive,
            (payload, screenPt) => BeginDockedPanelDrag(
                tabData, payload, containerBorder, screenPt),
            screenPt => UpdateDockedPanelDrag(tabData, screenPt),
            (payload, screenPt) => EndDockedPanelDrag(
                tabData, payload, containerBorder, screenPt),
            out var rawTabStrip
        );
        var headerState = _panelHeaderController.CreateState(node);
        var groupLinkageButton = CreateGroupLinkageButton(
            tabData.LayoutScopeHashCode,
            node,
            tabStrip,
            rawTabStrip,
            headerState
        );
        var searchButton = CreateSecuritySearchButton(
            node,
            headerState
        );
        var titleOverlay = CreatePanelTitleOverlay(node, headerState.ActiveWidget);
        var searchControl = CreateHeaderSecuritySearchBox(
            node,
            headerState,
            titleOverlay);
        if (searchControl is not null)
        {
            // A header search box replaces the separate search button, so only one of the two is
            // visible.
            searchButton.IsVisible = false;
        }

        if (searchControl is PanelHeaderSecuritySearchBox headerSearch)
        {
            // Dragging from the search box moves the whole panel, using the same dock drag calls
            // as the tab strip.
            var dragPayload = DiyDockDragPayload.Panel(node);
            headerSearch.ConfigurePanelDrag(
                screenPt => BeginDockedPanelDrag(
                    tabData, dragPayload, containerBorder, screenPt),
                screenPt => UpdateDockedPanelDrag(tabData, screenPt),
                screenPt => EndDockedPanelDrag(
                    tabData, dragPayload, containerBorder, screenPt));
        }
        var panelMenuActions = new PanelHeaderOverflowActionStore();
        var panelMenuBtn = DiyPanelActionBuilder.CreatePanelMenuButton(
            node,
            headerState,
            panelMenuActions,
            () => CreatePanelContextMenuItems(
                tabData,
                node,
                headerState.ActiveWidget
            ),
            () =>
            {
                // When RefreshPanel cannot refresh this node, the whole tab topology is rebuilt
                // with the page policy.
                if (!RefreshPanel(node, true, true))
                {
                    DiyTabTopologyCoordinator.Refresh(
                        tabData,
                        ApplyPagePolicy);
                }
            },
            () => MaximizePanel(tabData, node),
            () => TearOffCurrentPanelEntry(tabData, node),
            () => CloseCurrentPanelEntry(tabData, node),
            () =>
            {
                // Header state is read again at call time instead of using the captured
                // headerState, so a tab switch after the header was built is taken into account.
                // The result is true when the active widget is, or contains, a browser view.
                var activeWidget = _panelHeaderController.CreateState(node).ActiveWidget;
                return activeWidget is not null
                    && (activeWidget is GalvaRiaBrowserView
                        || activeWidget.GetVisualDescendants()
                            .OfType<GalvaRiaBrowserView>()
                            .Any());
            }
        );
        var leftLeadingContent = searchControl;
        Control? rightLeadingContent;
        // Without a search box, the title overlay goes on the left. With a single tab the search
        // box takes the left slot, and with several tabs it moves to the right slot and the left
        // slot stays empty.
        if (searchControl is null)
        {
            leftLeadingContent = titleOverlay;
            rightLeadingContent = null;
        }
        else
        {
            if (node.Tabs.Count == 1)
            {
                leftLeadingContent = searchControl;
                rightLeadingContent = null;
            }
            else
            {
                leftLeadingContent = null;
                rightLeadingContent = searchControl;
            }
        }

        var panelTopRightOverlay = CreatePanelTopRightOverlay(
            tabData,
            node,
            headerState.ActiveWidget);
        // The leading overlay only receives hit tests when the active widget opts in through
        // IDiyPanelTitleOverlayProvider.
        var allowLeadingOverlayHitTest =
            headerState.ActiveWidget
                is IDiyPanelTitleOverlayProvider titleOverlayProvider
            && titleOverlayProvider.IsPanelTitleOverlayHitTestVisible;
        var headerHost = PanelHeaderViewFactory.AssembleHeaderLayout(
            tabStrip,
            leftLeadingContent,
            rightLeadingContent,
            groupLinkageButton,
            searchButton,
            panelMenuBtn,
            panelTopRightOverlay,
            panelMenuActions,
            allowLeadingOverlayHitTest);
        // The ConfigurePanelHeader hook runs last, so it sees the fully assembled header.
        _options.ConfigurePanelHeader?.Invoke(node, headerHost);
        return headerHost;
    }

    private void ActivatePanelTabFromUser(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        int idx
    )
    {
        // The notification fires only for a valid index that differs from the active one.
        // Activation itself always runs and restores the security afterwards.
        if (idx >= 0
            && idx < node.Tabs.Count
            && node.ActiveTabIndex != idx)
        {
            _options.UserPanelTabActivated?.Invoke(
                node.Tabs[idx].WidgetKey ?? string.Empty);
        }

        ActivatePanelTab(tabData, node, idx, restoreSecurityAfterTabChanged: true);
    }

    private Control? CreatePanelTitleOverlay(
        DiyLayoutNode node,
        Control? activeWidget
    )
    {
        if (
            ShouldDisplayRuntimeQuoteInHeader(node, activeWidget)
        )
        {
            // Sets the title flag on the widget so that it knows the host is showing its runtime
            // title.
            if (activeWidget is IDiyPanelTitleProvider titleProvider)
            {
                titleProvider.IsRuntimeTitleDisplayedByHost = true;
            }

            if (activeWidget is IDiyPanelTitleOverlayProvider overlayProvider)
            {
                var providerOverlay = overlayProvider.GetPanelTitleOverlay();
                if (providerOverlay is not null)
                {
                    if (
                        providerOverlay.Parent is Panel overlayHost
                    )
                    {
                        // An Avalonia control can have only one visual parent, so the overlay is
                        // removed from its current Panel before the header hosts it.
                        overlayHost.Children.Remove(providerOverlay);
                    }

                    return providerOverlay;
                }
            }

            // This cast relies on ShouldDisplayRuntimeQuoteInHeader having already checked
            // ISecuritySettable.
            return new PanelSecurityQuoteOverlay(
                (ISecuritySettable)activeWidget!);
        }

        return CreateFixedPagePanelTitleOverlay(node, activeWidget);
    }

    private Control? CreateFixedPagePanelTitleOverlay(
        DiyLayoutNode node,
        Control? activeWidget)
    {
        // This applies only on non-custom pages that request a runtime title for widgets that
        // provide an overlay. A null overlay means no title, although the host flag has already
        // been set.
        if (
            !_options.IsCustomPage
            && ShouldDisplayRuntimeTitleInHeader(node)
            && activeWidget is IDiyPanelTitleOverlayProvider titleProvider
        )
        {
            if (activeWidget is IDiyPanelTitleProvider titleContractProvider)
            {
                titleContractProvider.IsRuntimeTitleDisplayedByHost = true;
            }

            var overlay = titleProvider.GetPanelTitleOverlay();
            if (overlay is null)
            {
                return null;
            }

            if (overlay.Parent is Panel overlayHost)
            {
                overlayHost.Children.Remove(overlay);
            }

            return overlay;
        }

        return null;
    }

    private bool ShouldDisplayRuntimeQuoteInHeader(
        DiyLayoutNode node,
        Control? activeWidget
    )
    {
        // Quote titles are shown only on custom pages, only for security-settable widgets, never
        // for widgets from the GalvaRia.Trade.Widgets namespace, and never for blocked widget keys.
        if (!_options.IsCustomPage)
        {
            return false;
        }

        if (activeWidget is not ISecuritySettable)
        {
            return false;
        }

        // A null namespace becomes empty, so it never matches the trade-widget prefix.
        var widgetNamespace = activeWidget.GetType().Namespace ?? string.Empty;
        if (widgetNamespace.StartsWith(
                "GalvaRia.Trade.Widgets",
                StringComparison.Ordinal))
        {
            return false;
        }

        var activeWidgetKey = ResolveActiveWidgetKey(node);
        return !QuoteTitleBlockedWidgetKeys.Contains(activeWidgetKey);
    }

    private static string ResolveActiveWidgetKey(DiyLayoutNode node)
    {
        if (node.Tabs.Count == 0)
        {
            return node.WidgetKey ?? string.Empty;
        }

        // The active index is clamped into range. For example, an index of 5 with 3 tabs picks tab
        // 2, and -1 picks tab 0.
        var idx = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
        return node.Tabs[idx].WidgetKey ?? string.Empty;
    }

    private Control? CreatePanelTopRightOverlay(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        Control? activeWidget
    )
    {
        // The widget's overlay is detached from its current Panel so that it can be placed in the
        // header.
        Control? widgetOverlay = null;
        if (
            activeWidget is IDiyPanelMenuContributor menuContributor
        )
        {
            var menuContext = CreatePanelMenuContext(tabData, node);
            widgetOverlay = menuContributor.GetPanelTopRightOverlay(menuContext);
            if (
                widgetOverlay?.Parent is Panel overlayHost
            )
            {
                overlayHost.Children.Remove(widgetOverlay);
            }
        }

        var regenerateButton = CreateCompositionRegenerateButton(node);
        // With only one of the overlay and the regenerate button, that one is returned as is, and
        // with neither the result is null. With both, they are placed side by side with 4 units of
        // spacing.
        if (widgetOverlay is null)
        {
            return regenerateButton;
        }

        if (regenerateButton is null)
        {
            return widgetOverlay;
        }

        var overlayHostPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        overlayHostPanel.Children.Add(widgetOverlay);
        overlayHostPanel.Children.Add(regenerateButton);
        return overlayHostPanel;
    }

    private Control? CreateCompositionRegenerateButton(
        DiyLayoutNode node
    )
    {
        if (_configuration.GetCompositionServices is null)
        {
            return null;
        }

        var tab = GetActiveTab(node);
        var bindingId = tab?.AutomationBindingId;
        // The button appears only for an active tab marked as able to regenerate and with a
        // non-blank automation binding id.
        if (tab?.CanRegenerate != true || string.IsNullOrWhiteSpace(bindingId))
        {
            return null;
        }

        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            IconKey = IconKeys.CommonRefresh
        };
        AutomationProperties.SetName(button, "立即重新生成内容");

        // The busy state is polled every 500 ms while the button is in the visual tree, and
        // polling stops when it leaves.
        var refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        refreshTimer.Tick += (_, _) => Refresh();
        button.AttachedToVisualTree += (_, _) => refreshTimer.Start();
        button.DetachedFromVisualTree += (_, _) => refreshTimer.Stop();
        button.Click += (_, _) =>
        {
            // A successful trigger disables the button at once, and a later tick re-enables it
            // when the activity no longer reports busy.
            if (_configuration.GetCompositionServices()?.TryRegenerateNow(bindingId!, out _) == true)
            {
                button.IsEnabled = false;
            }
        };

        // This sets the initial enabled state before the button is attached and the timer starts.
        Refresh();
        return button;

        // The button stays disabled while a regeneration for the binding is running.
        void Refresh()
        {
            // If composition services return null, the comparison is true and the button stays
            // enabled.
            button.IsEnabled = _configuration.GetCompositionServices()?.Activity.IsBusy(bindingId!) != true;
        }
    }
}
