/*
 * Manages the page tabs of the DIY page: building each tab's runtime data and header item, the
 * template selector tab, applying, resetting and saving templates, and duplicating, closing and
 * renaming pages. CreateTabData wraps the layout root in runtime state through
 * DiyTabRuntimeFactory. AddTab, AddTemplateSelectorTab and DuplicatePageTab then register the tab
 * in _tabs and, on the DIY page, in _tabControl. Layout changes follow one order: release the old
 * runtime, swap the root, apply page policy and the runtime layout scope, rebuild the topology,
 * then call SaveLayout. _tabs and the tab control items must stay in step, because closing and
 * selecting search both.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Interface;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Util;
using DiyLayoutPersistenceTab = GalvaRia.Workspace.DiyPage.DiyLayoutPersistenceService.PersistenceTab;
using DiyLayoutPersistenceState = GalvaRia.Workspace.DiyPage.DiyLayoutPersistenceService.PersistenceState;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    private TabItem CreatePageTabItem(DiyPageTabData tabData, string name, Func<Control, FxContextMenu>? onOpenMenu)
    {
        // Hover-open applies to every non-fixed tab, and to a fixed tab only when a decorator for
        // the fixed-tab menu is configured.
        bool openOnPointerEnter = _options.OpenPageTabMenuOnPointerEnter && (!tabData.IsFixedTab || _options.DecorateFixedTabMenu != null);
        DiyPageMenuTabItem item = new(tabData.RenderArea, name, onOpenMenu, openOnPointerEnter, _options.PageTabMenuHoverOpenDelay, _options.ReorderPageTabOnDrop);
        // With drop reordering, the item carries the render area as its DataContext instead of its
        // Content.
        if (_options.ReorderPageTabOnDrop)
        {
            item.DataContext = tabData.RenderArea;
            item.Content = null;
        }
        // Fixed tabs never get reorder drag; template selector tabs get it only when drop
        // reordering is off.
        if (!tabData.IsFixedTab && (!tabData.IsTemplateSelector || !_options.ReorderPageTabOnDrop))
        {
            item.ConfigureReorderDrag(screenPoint => MovePageTabToPointer(tabData, screenPoint), CompletePageTabReorder, ResetPageTabReorderPreview);
        }
        return item;
    }

    private Grid CreateRenderArea(Grid? renderArea = null)
    {
        // A supplied grid is reused, otherwise a new one is made; either way the background
        // follows the dynamic resource, so it updates when that resource changes.
        Grid area = renderArea ?? new FxGrid();
        area.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfacePrimary"));
        return area;
    }

    private DiyPageTabData CreateTabData(
        string name,
        DiyLayoutNode root,
        DiyPageTabKind kind = DiyPageTabKind.Workspace,
        Grid? renderArea = null,
        Guid? workspacePageId = null)
    {
        // Splitter drag-and-drop and resize-preview events from the tab's layout surface are
        // routed back to this page's handlers.
        DiyTabRuntimeFactory.SplitterCallbacks callbacks = new()
        {
            DragEnter = HandleSurfaceSplitterDragEnter,
            DragLeave = HandleSurfaceSplitterDragLeave,
            Drop = HandleSurfaceSplitterDrop,
            ResizePreviewStarted = BeginSplitterResizePreview,
            ResizePreviewEnded = EndSplitterResizePreview
        };

        return DiyTabRuntimeFactory.InitializeTabRuntime(
            name,
            kind,
            root,
            CreateRenderArea(renderArea),
            CreateLayoutSurface,
            callbacks,
            workspacePageId);
    }

    private void AddTemplateSelectorTab(bool saveAfterChange = true)
    {
        // The limit check comes first, so at the limit nothing is added or saved.
        if (HasReachedPageTabLimit(showToast: true))
        {
            return;
        }

        // The selector tab gets a one-container root, but its render area is filled by
        // EnsureTemplateSelectorContent rather than a layout topology.
        DiyPageTabData tabData = CreateTabData(TemplateSelectorTabTitle, DiyLayoutNode.CreateContainer(null, "面板"), DiyPageTabKind.TemplateSelector);
        _tabs.Add(tabData);
        // Only the DIY page shows tab headers; on other pages the tab lives only in _tabs.
        if (_isDiyPage)
        {
            TabItem tabItem = CreatePageTabItem(tabData, tabData.Name, placementTarget => OpenPageTabMenu(tabData, placementTarget));
            InsertAndSelectTabItem(tabItem);
        }
        EnsureTemplateSelectorContent(tabData);
        // Callers that batch several changes pass false and save once themselves, as ClosePageTab
        // does when its last page is closed.
        if (saveAfterChange)
        {
            SaveLayout();
        }
    }

    private void AddTab(DiyLayoutNode? initialRoot = null, string? initialName = null)
    {
        // The limit applies only on the DIY page, and this return is silent, so callers that must
        // know whether a page was added compare _tabs.Count before and after.
        if (_isDiyPage && HasReachedPageTabLimit(showToast: true))
        {
            return;
        }
        // The counter rises before the name is built, so on a non-DIY page the first added tab
        // gets the suffix 1, the second 2.
        _tabCount++;
        string tabName = initialName ?? (_isDiyPage ? GetNextNewPageName() : $"布局{_tabCount}");
        // The given root is cloned, so a reused root such as _initialLayout is never mutated or
        // shared between tabs.
        DiyLayoutNode root = initialRoot == null ? DiyLayoutNode.CreateContainer(null, "面板") : DiyLayoutCloneHelper.CloneNode(initialRoot);
        // Page policy runs on the bare root; the layout scope is applied after CreateTabData
        // because its hash code comes from the new tab data.
        ApplyPagePolicy(root);
        DiyPageTabData tabData = CreateTabData(tabName, root);
        root.ApplyRuntimeLayoutScope(tabData.LayoutScopeHashCode);
        _tabs.Add(tabData);

        if (_isDiyPage)
        {
            TabItem tabItem = CreatePageTabItem(tabData, tabName, placementTarget => OpenPageTabMenu(tabData, placementTarget));
            InsertAndSelectTabItem(tabItem);
        }
        else if (_singleViewSlot != null)
        {
            _singleViewSlot.Child = tabData.RenderArea;
        }

        // The topology is built only if the runtime factory did not already initialize it.
        if (!tabData.IsTopologyInitialized)
        {
            RefreshTabTopology(tabData);
        }
    }

    private void RefreshTabTopology(DiyPageTabData tabData)
    {
        DiyTabTopologyCoordinator.Refresh(tabData, root => ApplyPagePolicy(root));
    }

    private void EnsureTemplateSelectorContent(DiyPageTabData tabData)
    {
        if (!tabData.IsTemplateSelector)
        {
            return;
        }

        // When the selector view is already the only child it is refreshed in place, keeping the
        // same view instance.
        if (tabData.RenderArea.Children.Count == 1 && tabData.RenderArea.Children[0] is DiyPageTemplateSelectorView selectorView)
        {
            selectorView.RefreshTemplates();
            return;
        }

        // Otherwise all content is replaced by a fresh selector; picking a template turns this
        // same tab into a workspace page through ApplyTemplateToTab.
        tabData.RenderArea.Children.Clear();
        tabData.RenderArea.Children.Add(new DiyPageTemplateSelectorView(_templateService, _configuration, template => ApplyTemplateToTab(tabData, template)));
    }

    private static void ApplyTemplateDefaultGroupSettings(DiyLayoutNode root, DiyPageTemplateDefinition template)
    {
        // Templates that preserve ungrouped containers keep them as they are; all others get the
        // default group settings.
        if (template.PreserveUngroupedContainers)
        {
            return;
        }

        root.ApplyDefaultGroupSettingsToUngroupedContainers();
    }

    private static void ApplyTemplateBinding(DiyPageTabData tabData, string? templateName, DiyPageTemplateSource? templateSource)
    {
        // Blank names become null and the source is dropped with them, so a tab never holds a
        // source without a name; a name like "  Foo " binds as "Foo".
        string? normalizedName = string.IsNullOrWhiteSpace(templateName) ? null : templateName.Trim();
        tabData.BoundTemplateName = normalizedName;
        tabData.BoundTemplateSource = normalizedName == null ? null : templateSource;
    }

    private static void BindTabToTemplate(DiyPageTabData tabData, DiyPageTemplateDefinition template)
    {
        // Only system and user templates become bindings; any other source leaves the tab unbound,
        // so reset cannot resolve it later.
        if (template.Source is DiyPageTemplateSource.System or DiyPageTemplateSource.User)
        {
            ApplyTemplateBinding(tabData, template.Name, template.Source);
            return;
        }

        ApplyTemplateBinding(tabData, null, null);
    }

    private static void ApplyPersistedTemplateBinding(DiyPageTabData tabData, DiyLayoutPersistenceTab persistedTab)
    {
        ApplyTemplateBinding(tabData, persistedTab.BoundTemplateName, persistedTab.BoundTemplateSource);
    }

    private static DiyLayoutPersistenceTab CreatePersistenceTab(DiyPageTabData tabData, DiyLayoutNode? persistedRoot = null)
    {
        // A caller may pass a different root to persist; otherwise the tab's live root is written.
        return new DiyLayoutPersistenceTab(
            tabData.Name,
            persistedRoot ?? tabData.Root,
            tabData.Kind,
            tabData.BoundTemplateName,
            tabData.BoundTemplateSource,
            WorkspacePageId: tabData.WorkspacePageId,
            FixedTabKey: tabData.FixedTabKey,
            WorkbenchInitializationConsumed: tabData.WorkbenchInitializationConsumed);
    }

    public void ResetToDefaultLayout()
    {
        // The stored layout is deleted first; the DIY page then resets only the selected tab to
        // its bound template, while other pages tear down every tab and rebuild one from the
        // initial layout.
        _layoutPersistence.Delete();
        if (_isDiyPage)
        {
            ResetCustomCurrentLayout();
            return;
        }

        ClearTabsAndRuntime();
        AddTab(_initialLayout);
    }

    public bool MatchesCurrentLayout(Func<DiyLayoutNode, bool> matches)
    {
        DiyPageTabData? tabData = GetSelectedTabData();
        // Template selector and content host tabs never match, whatever the predicate.
        return tabData != null && !tabData.IsTemplateSelector && !tabData.IsContentHostTab && matches(tabData.Root);
    }

    public void InvalidateSplitLayout()
    {
        DiyPageTabData? tabData = GetSelectedTabData();
        if (tabData != null && !tabData.IsTemplateSelector && !tabData.IsContentHostTab)
        {
            tabData.LayoutSurface.InvalidateSplitLayout();
        }
    }

    public int CurrentComponentCount
    {
        get
        {
            DiyPageTabData? tabData = GetSelectedTabData();
            if (tabData == null || tabData.IsTemplateSelector || tabData.IsContentHostTab)
            {
                return 0;
            }

            // Non-component entries always count; component entries count only when they have a
            // widget key, so an empty component slot adds nothing.
            return tabData.Root.EnumerateContainers()
                .SelectMany(node => node.Tabs)
                .Count(entry => entry.ContentKind != DiyPanelContentKind.Component || !string.IsNullOrWhiteSpace(entry.WidgetKey));
        }
    }

    public static bool MatchesSavedFixedLayout(
        WorkspaceConfiguration configuration,
        string storageKey,
        Func<DiyLayoutNode, bool> matches)
    {
        // The configuration is copied with workspace page IDs off; only the first saved tab is
        // tested, and no saved tabs gives false.
        DiyLayoutPersistenceService persistence = new(storageKey, configuration with { PersistWorkspacePageIds = false });
        DiyLayoutPersistenceState state = persistence.Load();
        return state.Tabs.Count > 0 && matches(state.Tabs[0].Root);
    }

    public bool CanResetCurrentLayout
    {
        get
        {
            // Outside the DIY page reset is always offered, since it restores the initial layout.
            if (!_isDiyPage)
            {
                return true;
            }

            DiyPageTabData? tabData = GetSelectedTabData();
            // On the DIY page reset needs a real workspace tab whose bound template can still be
            // found.
            return tabData != null && !tabData.IsTemplateSelector && !tabData.IsContentHostTab && HasResolvableBoundTemplate(tabData);
        }
    }

    private void ResetCustomCurrentLayout()
    {
        DiyPageTabData? tabData = GetSelectedTabData();
        if (tabData == null || tabData.IsTemplateSelector)
        {
            return;
        }

        // A binding that no longer resolves makes reset do nothing.
        if (TryResolveBoundTemplate(tabData, out DiyPageTemplateDefinition? template))
        {
            // The template root is cloned with new widget instances so the reset page shares no
            // widgets with the template, and the name is made unique against the other tabs.
            ReplaceCustomTabLayout(
                tabData,
                DiyLayoutCloneHelper.CloneNodeForNewWidgetInstances(template!.Root),
                GetUniqueTabName(template.Name, tabData),
                template);
            return;
        }
    }

    private bool HasResolvableBoundTemplate(DiyPageTabData tabData)
    {
        return TryResolveBoundTemplate(tabData, out _);
    }

    private bool TryResolveBoundTemplate(DiyPageTabData tabData, out DiyPageTemplateDefinition? template)
    {
        template = null;
        // Both name and source are needed; the source must match exactly but the name ignores
        // case, so a binding to "Alpha" finds a user template named "ALPHA" but not a system one.
        if (string.IsNullOrWhiteSpace(tabData.BoundTemplateName) || tabData.BoundTemplateSource == null)
        {
            return false;
        }

        template = _templateService.GetTemplates(DiyPageTemplateCategory.All).FirstOrDefault(item =>
            item.Source == tabData.BoundTemplateSource &&
            string.Equals(item.Name, tabData.BoundTemplateName, StringComparison.OrdinalIgnoreCase));
        return template != null;
    }

    private void ReplaceCustomTabLayout(DiyPageTabData tabData, DiyLayoutNode root, string tabName, DiyPageTemplateDefinition? template)
    {
        // The old runtime is released before the root is swapped, matching the order used by
        // composition replacement.
        ReleaseTabRuntime(tabData);
        // Without a template the default group settings are always applied.
        if (template == null || !template.PreserveUngroupedContainers)
        {
            root.ApplyDefaultGroupSettingsToUngroupedContainers();
        }
        tabData.Kind = DiyPageTabKind.Workspace;
        tabData.Root = root;
        tabData.Root.ApplyRuntimeLayoutScope(tabData.LayoutScopeHashCode);
        ApplyPagePolicy(tabData.Root);
        if (template != null)
        {
            BindTabToTemplate(tabData, template);
        }
        else
        {
            ApplyTemplateBinding(tabData, null, null);
        }
        SetTabName(tabData, tabName);
        // Clearing the flag forces RefreshTabTopology to rebuild from the new root before the
        // layout is saved and listeners learn that reset availability may have changed.
        tabData.IsTopologyInitialized = false;
        RefreshTabTopology(tabData);
        SaveLayout();
        RaiseResetCapabilityChanged();
    }

    private void RaiseResetCapabilityChanged()
    {
        ResetCapabilityChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyTemplateToTab(DiyPageTabData tabData, DiyPageTemplateDefinition template)
    {
        // A blank template yields a fresh single-container root and a new-page name; any other
        // template is cloned with new widget instances and named uniquely after the template.
        DiyLayoutNode root = template.IsBlank ? DiyLayoutNode.CreateContainer(null, "面板") : DiyLayoutCloneHelper.CloneNodeForNewWidgetInstances(template.Root);
        ApplyTemplateDefaultGroupSettings(root, template);
        string tabName = template.IsBlank ? GetNextNewPageName() : GetUniqueTabName(template.Name, tabData);
        tabData.Kind = DiyPageTabKind.Workspace;
        tabData.Root = root;
        tabData.Root.ApplyRuntimeLayoutScope(tabData.LayoutScopeHashCode);
        BindTabToTemplate(tabData, template);
        SetTabName(tabData, tabName);
        // The selector view is removed from the render area before the workspace topology is built
        // there.
        tabData.RenderArea.Children.Clear();
        tabData.IsTopologyInitialized = false;
        RefreshTabTopology(tabData);
        SaveLayout();
        RaiseResetCapabilityChanged();
        // BlankTemplateApplied fires last, after the layout has been saved.
        if (template.IsBlank)
        {
            BlankTemplateApplied?.Invoke(this, EventArgs.Empty);
        }
    }

    private void DuplicatePageTab(DiyPageTabData sourceTab)
    {
        // Selector and fixed tabs cannot be duplicated.
        if (sourceTab.IsTemplateSelector || sourceTab.IsFixedTab)
        {
            return;
        }
        if (HasReachedPageTabLimit(showToast: true))
        {
            return;
        }

        string tabName = GetNextDuplicatedTabName(sourceTab.Name);
        DiyLayoutNode root = DiyLayoutCloneHelper.CloneNodeForNewWidgetInstances(sourceTab.Root);
        // The copy drops its automation binding, token and regeneration flag, so it is not tied to
        // the source's composition bindings, which another page may not own.
        foreach (DiyPanelTabEntry entry in root.EnumerateContainers().SelectMany(node => node.Tabs))
        {
            entry.AutomationBindingId = null;
            entry.AutomationBindingToken = null;
            entry.CanRegenerate = false;
        }
        ApplyPagePolicy(root);
        DiyPageTabData duplicatedTab = CreateTabData(tabName, root);
        duplicatedTab.Root.ApplyRuntimeLayoutScope(duplicatedTab.LayoutScopeHashCode);
        // The copy is never bound to a template, so reset and save-to-template are off for it.
        ApplyTemplateBinding(duplicatedTab, null, null);
        int sourceIndex = _tabs.IndexOf(sourceTab);
        // The copy goes right after its source in _tabs, or at the end if the source is not found.
        int insertIndex = sourceIndex < 0 ? _tabs.Count : sourceIndex + 1;
        _tabs.Insert(insertIndex, duplicatedTab);
        TabItem tabItem = CreatePageTabItem(duplicatedTab, tabName, placementTarget => OpenPageTabMenu(duplicatedTab, placementTarget));
        InsertTabItemAfter(tabItem, FindTabItem(sourceTab));
        _tabControl.SelectedItem = tabItem;
        if (!duplicatedTab.IsTopologyInitialized)
        {
            RefreshTabTopology(duplicatedTab);
        }
        SaveLayout();
    }

    private void ClosePageTab(DiyPageTabData tabData, bool saveAfterChange = true)
    {
        if (tabData.IsFixedTab)
        {
            // Fixed tabs are never closed; a warning toast is shown instead.
            ToastService.ShowWarning("", 3000);
            return;
        }
        int index = -1;
        // The item is found by matching its render area; when no item matches, the method returns
        // without releasing or removing anything.
        for (int i = 0; i < _tabControl.Items.Count; i++)
        {
            if (_tabControl.Items[i] is TabItem tabItem && GetPageTabContent(tabItem) == tabData.RenderArea)
            {
                index = i;
                break;
            }
        }
        if (index < 0)
        {
            return;
        }
        // Selection is read before removal, since removing the item shifts indexes.
        bool wasSelected = _tabControl.SelectedIndex == index;
        ReleaseTabRuntime(tabData);
        _tabs.Remove(tabData);
        _tabControl.Items.RemoveAt(index);
        RefreshPageTabSelectionVisuals();
        // The strip layout refresh is posted to run later on the UI thread instead of inside this
        // call.
        Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
        // Closing the last page leaves a template selector, added with selection events suppressed
        // and not saved on its own.
        if (_tabs.Count == 0)
        {
            ExecuteWithoutTabSelectionChanged(() =>
            {
                AddTemplateSelectorTab(saveAfterChange: false);
            });
        }
        else if (wasSelected && _tabControl.Items.Count > 0)
        {
            // A closed selected tab hands selection to the default workbench if it has an item,
            // else to the same index clamped, e.g. closing index 3 of 4 selects index 2.
            DiyPageTabData? workbench = DefaultWorkbenchTab;
            TabItem? workbenchItem = workbench == null ? null : FindTabItem(workbench);
            if (workbenchItem != null)
            {
                _tabControl.SelectedItem = workbenchItem;
            }
            else
            {
                _tabControl.SelectedIndex = Math.Min(index, _tabs.Count - 1);
            }
        }
        if (saveAfterChange)
        {
            SaveLayout();
        }
    }

    private void CloseAllPageTabs()
    {
        // With a workbench, only non-fixed tabs close and the workbench is selected; without one,
        // everything is cleared and a single selector remains. Either way the layout is saved once
        // at the end.
        DiyPageTabData? workbench = DefaultWorkbenchTab;
        if (workbench != null)
        {
            ExecuteWithoutTabSelectionChanged(() =>
            {
                // A snapshot is taken because ClosePageTab removes from _tabs during the loop.
                foreach (DiyPageTabData tabData in _tabs.Where(tab => !tab.IsFixedTab).ToArray())
                {
                    ClosePageTab(tabData, saveAfterChange: false);
                }
                if (FindTabItem(workbench) is TabItem item)
                {
                    _tabControl.SelectedItem = item;
                }
            });
            SaveLayout();
            return;
        }

        ExecuteWithoutTabSelectionChanged(() =>
        {
            ClearTabsAndRuntime();
            AddTemplateSelectorTab(saveAfterChange: false);
            EnsureSingleTemplateSelectorTab();
        });
        SaveLayout();
    }

    private void ExecuteWithoutTabSelectionChanged(Action action)
    {
        // The flag is cleared in finally, so selection events resume even if the action throws.
        _suppressTabSelectionChanged = true;
        try
        {
            action();
        }
        finally
        {
            _suppressTabSelectionChanged = false;
        }
    }

    private void EnsureSingleTemplateSelectorTab()
    {
        // The first selector tab is kept and every other selector is released and removed; with
        // none, one is added.
        DiyPageTabData? preservedTab = _tabs.FirstOrDefault(tab => tab.IsTemplateSelector);
        if (preservedTab == null)
        {
            AddTemplateSelectorTab(saveAfterChange: false);
            return;
        }
        foreach (DiyPageTabData staleTab in _tabs.Where(tab => tab.IsTemplateSelector && tab != preservedTab).ToArray())
        {
            TabItem? staleTabItem = FindTabItem(staleTab);
            ReleaseTabRuntime(staleTab);
            _tabs.Remove(staleTab);
            if (staleTabItem != null)
            {
                _tabControl.Items.Remove(staleTabItem);
                Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
            }
        }
    }

    private void OpenRenameDialog(DiyPageTabData tabData, FxContextMenu? openedMenu = null)
    {
        if (tabData.IsFixedTab || tabData.IsTemplateSelector)
        {
            return;
        }
        // Inline rename needs the option and a DiyPageMenuTabItem header; otherwise the dialog is
        // used.
        if (_options.InlinePageTabRename)
        {
            TabItem? tabItem = FindTabItem(tabData);
            if (tabItem is DiyPageMenuTabItem menuTabItem)
            {
                // An open menu is closed first and the edit starts in a later background-priority
                // post, after the menu has gone.
                if (openedMenu != null && openedMenu.IsOpen)
                {
                    openedMenu.Close();
                    Dispatcher.UIThread.Post(() => BeginPageTabInlineRename(menuTabItem, tabData), DispatcherPriority.Background);
                    return;
                }
                BeginPageTabInlineRename(menuTabItem, tabData);
                return;
            }
        }

        // Not awaited; RenameWithDialogAsync catches and logs its own exceptions.
        _ = RenameWithDialogAsync(tabData);
    }

    /// <summary>
    /// Renames in place in the tab header; the name goes through the same checks as a dialog rename
    /// and the input stays open when they reject it.
    /// </summary>
    private void BeginPageTabInlineRename(DiyPageMenuTabItem menuTabItem, DiyPageTabData tabData)
    {
        // The tab may have been closed while a deferred start was pending.
        if (!_tabs.Contains(tabData))
        {
            return;
        }

        menuTabItem.BeginInlineRename(
            tabData.Name,
            MaxPageTabNameLength,
            name => TryRenameWorkspacePage(tabData.WorkspacePageId, name, out _));
    }

    private async Task RenameWithDialogAsync(DiyPageTabData tabData)
    {
        try
        {
            Window? owner = TopLevel.GetTopLevel(this) as Window;
            if (owner == null)
            {
                return;
            }
            // The dialog rejects names used by another tab or by any template; the tab may close
            // during the await, so it is checked again afterwards.
            string? result = await _configuration.RenameAsync(owner, tabData.Name, candidate => IsDuplicateTabName(candidate, tabData) || _templateService.HasTemplateName(candidate));
            if (!_tabs.Contains(tabData) || string.IsNullOrWhiteSpace(result))
            {
                return;
            }
            SetTabName(tabData, TrimTabName(result.Trim()));
            SaveLayout();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[DiyPage] Open rename dialog failed: " + ex);
        }
    }

    private async void OpenSaveTemplateDialog(DiyPageTabData tabData)
    {
        if (tabData.IsTemplateSelector)
        {
            return;
        }
        try
        {
            Window? owner = TopLevel.GetTopLevel(this) as Window;
            if (owner == null)
            {
                return;
            }
            // The same name checks as renaming, in the opposite order; a blank result or a closed
            // tab cancels the save.
            string? result = await _configuration.SaveTemplateAsync(owner, tabData.Name, candidate => _templateService.HasTemplateName(candidate) || IsDuplicateTabName(candidate, tabData));
            if (!_tabs.Contains(tabData) || string.IsNullOrWhiteSpace(result))
            {
                return;
            }
            SavePageTemplate(tabData, result.Trim());
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[DiyPage] Open save-template dialog failed: " + ex);
        }
    }

    private void SavePageTemplate(DiyPageTabData tabData, string templateName)
    {
        // Widget configs are captured into the nodes first, so the template stores current widget
        // settings.
        foreach (DiyLayoutNode node in tabData.Root.EnumerateContainers())
        {
            CaptureWidgetConfig(node);
        }

        // A null preview still saves the template, just without a thumbnail.
        string? preview = CaptureTemplateThumbnail(tabData.RenderArea);
        _templateService.SaveUserTemplate(templateName, tabData.Root, preview);
        // After saving, the tab binds to the new user template and takes its name.
        ApplyTemplateBinding(tabData, templateName, DiyPageTemplateSource.User);
        SetTabName(tabData, TrimTabName(templateName));
        RefreshTemplateSelectorTabs();
        ToastService.ShowSuccess("", 3000);
        SaveLayout();
    }

    private void SaveBoundTemplate(DiyPageTabData tabData)
    {
        if (!CanSaveBoundTemplate(tabData))
        {
            return;
        }

        string templateName = tabData.BoundTemplateName!;
        foreach (DiyLayoutNode node in tabData.Root.EnumerateContainers())
        {
            CaptureWidgetConfig(node);
        }

        string? preview = CaptureTemplateThumbnail(tabData.RenderArea);
        // When the overwrite fails, the binding is dropped so the tab stops offering
        // save-to-template, and the unbound state is saved.
        if (!_templateService.TryOverwriteUserTemplate(templateName, tabData.Root, preview))
        {
            ApplyTemplateBinding(tabData, null, null);
            ToastService.ShowWarning("", 3000);
            SaveLayout();
            return;
        }

        RefreshTemplateSelectorTabs();
        ToastService.ShowSuccess("", 3000);
        SaveLayout();
    }

    private static string? CaptureTemplateThumbnail(Control target)
    {
        double width = target.Bounds.Width;
        double height = target.Bounds.Height;
        // Areas below the minimum size get no thumbnail.
        if (width < TemplateThumbnailMinimumSize || height < TemplateThumbnailMinimumSize)
        {
            return null;
        }

        // The scale fits both limits without enlarging; with limits of 400 by 300, a 1600 by 900
        // area gives scale 0.25 and a 400 by 225 image.
        double scale = Math.Min(1, Math.Min(TemplateThumbnailMaxWidth / width, TemplateThumbnailMaxHeight / height));
        // Rounding never yields a zero-sized bitmap; the DPI is scaled by the same factor so the
        // control renders at its logical size into the smaller bitmap.
        int pixelWidth = Math.Max(1, (int)Math.Round(width * scale));
        int pixelHeight = Math.Max(1, (int)Math.Round(height * scale));
        try
        {
            using RenderTargetBitmap bitmap = new(
                new PixelSize(pixelWidth, pixelHeight),
                new Vector(96 * scale, 96 * scale));
            // Render or encode failures are logged and give null, so template saving continues
            // without a preview.
            bitmap.Render(target);
            using MemoryStream stream = new();
            bitmap.Save(stream);
            return Convert.ToBase64String(stream.ToArray());
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("[DiyPage] Capture template thumbnail failed: " + ex.Message);
            return null;
        }
    }

    private bool CanSaveBoundTemplate(DiyPageTabData tabData)
    {
        // The tab must be bound to a user template that still exists in the template service.
        if (!tabData.IsBoundToUserTemplate)
        {
            return false;
        }
        return _templateService.HasUserTemplate(tabData.BoundTemplateName!);
    }

    private void RefreshTemplateSelectorTabs()
    {
        // Every selector tab is refreshed, so added or removed templates show in all of them.
        foreach (DiyPageTabData tabData in _tabs.Where(tab => tab.IsTemplateSelector))
        {
            EnsureTemplateSelectorContent(tabData);
        }
    }
}
