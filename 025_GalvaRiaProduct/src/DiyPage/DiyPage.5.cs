/*
 * Manages the page-level tabs of the DIY page: it resets a tab to its bound template or the whole
 * page to its initial layout, applies templates, duplicates, closes and renames tabs, saves tabs
 * as user templates with a thumbnail, keeps tab names unique, and builds each panel's container
 * and header. The `_tabs` list and `_tabControl.Items` are kept in step and matched through each
 * tab's `RenderArea`, which is the `TabItem` content. Built panel containers are cached in
 * `_panelControls` by layout node. Operations that replace a tab's root release the old runtime
 * first, set the layout scope after assigning the root, then clear `IsTopologyInitialized` before
 * refreshing the topology. Most end with `SaveLayout`.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using GalvaRia.Interface.DiyPage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalvaRia.Product.DiyPage
{
    /// <summary>
    /// DIY页面
    /// 可在单页签(带标题)布局中放置多个面板控件，然后根据展示大小计算控件位置和大小
    /// 支持组件间的联动
    /// 支持多级页签
    /// 类似dockpanel，支持拖出浮动，回吸加载
    /// </summary>
    public partial class DiyPage : UserControl, IDiyPage, GalvaRia.Interface.Selection.IPanelGroupSecuritySelectionHost
    {
        /// <summary>
        /// Builds the record written to persistence; a non-null `persistedRoot` replaces the tab's
        /// own root, while name, kind and template binding always come from the tab data.
        /// </summary>
        private static DiyLayoutPersistenceTab CreatePersistenceTab(DiyPageTabData tabData, DiyLayoutNode persistedRoot = null)
        {
            return new DiyLayoutPersistenceTab(
                tabData.Name,
                persistedRoot ?? tabData.Root,
                tabData.Kind,
                tabData.BoundTemplateName,
                tabData.BoundTemplateSource);
        }

        // 重置当前布局：
        // - 个人页面（DiyPage）删除持久化文件后，把当前页签恢复为绑定的模板布局
        // - 其他页面删除持久化文件后，恢复为初始布局
        public void ResetToDefaultLayout()
        {
            // The stored layout is deleted first. On the DIY path a new one is written only if a
            // bound template resolves, because that is the only case in which
            // `ReplaceCustomTabLayout` calls `SaveLayout`.
            _layoutPersistence.Delete();

            // On DIY pages only the selected tab is reset and every other tab keeps its layout.
            if (_isDiyPage)
            {
                ResetCustomCurrentLayout();
                return;
            }

            // On other pages all tabs and their runtime are discarded, and a single tab is rebuilt
            // from `_initialLayout`.
            ClearTabsAndRuntime();
            AddTab(_initialLayout);
        }

        internal bool CanResetCurrentLayout
        {
            // Non-DIY pages can always reset. DIY pages need a selected, non-selector tab whose
            // bound template still resolves, which are the same conditions
            // `ResetCustomCurrentLayout` checks before acting.
            get
            {
                if (!_isDiyPage)
                {
                    return true;
                }

                DiyPageTabData tabData = GetSelectedTabData();
                return tabData != null
                    && !tabData.IsTemplateSelector
                    && HasResolvableBoundTemplate(tabData);
            }
        }

        // 重置当前个人页面布局，如果是模板页面，则重置为模板布局
        private void ResetCustomCurrentLayout()
        {
            DiyPageTabData tabData = GetSelectedTabData();
            if (tabData == null || tabData.IsTemplateSelector)
            {
                return;
            }

            // 加载模板到页签保存模版
            if (TryResolveBoundTemplate(tabData, out DiyPageTemplateDefinition template))
            {
                // The clone gets new widget instances, so the reset tab shares none with the
                // template's root. The name check excludes this tab, so it may keep a name equal
                // to the template's; if another tab already holds "行情", the result is "行情2".
                ReplaceCustomTabLayout(
                    tabData,
                    DiyLayoutCloneHelper.CloneNodeForNewWidgetInstances(template.Root),
                    GetUniqueTabName(template.Name, tabData),
                    template);
                return;
            }
        }

        private bool HasResolvableBoundTemplate(DiyPageTabData tabData)
        {
            return TryResolveBoundTemplate(tabData, out _);
        }

        private bool TryResolveBoundTemplate(DiyPageTabData tabData, out DiyPageTemplateDefinition template)
        {
            template = null;
            // A binding needs both a non-blank name and a source. The template must match the
            // source exactly and the name case-insensitively, and the first match wins.
            if (string.IsNullOrWhiteSpace(tabData.BoundTemplateName) || tabData.BoundTemplateSource == null)
            {
                return false;
            }

            template = _templateService.GetTemplates(DiyPageTemplateCategory.All)
                .FirstOrDefault(item => item.Source == tabData.BoundTemplateSource
                    && string.Equals(item.Name, tabData.BoundTemplateName, StringComparison.OrdinalIgnoreCase));
            return template != null;
        }

        private void ReplaceCustomTabLayout(
            DiyPageTabData tabData,
            DiyLayoutNode root,
            string tabName,
            DiyPageTemplateDefinition template)
        {
            // The old root's runtime is released before the root is replaced, so its panel state
            // is not left behind.
            ReleaseTabRuntime(tabData);
            root.ApplyDefaultGroupSettingsToUngroupedContainers();
            // The tab becomes a workspace and its new root takes this tab's layout scope before
            // page policy is applied.
            tabData.Kind = DiyPageTabKind.Workspace;
            tabData.Root = root;
            tabData.Root.ApplyRuntimeLayoutScope(tabData.LayoutScopeHashCode);
            ApplyPagePolicy(tabData.Root);
            // A null template clears the binding, so the tab is no longer tied to any template.
            if (template != null)
            {
                BindTabToTemplate(tabData, template);
            }
            else
            {
                ApplyTemplateBinding(tabData, null, null);
            }

            SetTabName(tabData, tabName);
            // Cleared so that the refresh treats the topology of the new root as not yet built.
            tabData.IsTopologyInitialized = false;
            RefreshTabTopology(tabData);
            SaveLayout();
            // The binding may have changed, and that changes what `CanResetCurrentLayout` returns,
            // so listeners are told to re-query it.
            RaiseResetCapabilityChanged();

            return;
        }

        private void RaiseResetCapabilityChanged()
        {
            ResetCapabilityChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyTemplateToTab(DiyPageTabData tabData, DiyPageTemplateDefinition template)
        {
            // A blank template starts from one empty container titled "面板" and takes the next free
            // new-page name. Any other template is cloned with fresh widget instances and named
            // after the template.
            DiyLayoutNode root = template.IsBlank
                ? DiyLayoutNode.CreateContainer(null, "面板")
                : DiyLayoutCloneHelper.CloneNodeForNewWidgetInstances(template.Root);
            root.ApplyDefaultGroupSettingsToUngroupedContainers();
            string tabName = template.IsBlank ? GetNextNewPageName() : GetUniqueTabName(template.Name, tabData);

            tabData.Kind = DiyPageTabKind.Workspace;
            tabData.Root = root;
            tabData.Root.ApplyRuntimeLayoutScope(tabData.LayoutScopeHashCode);
            BindTabToTemplate(tabData, template);
            SetTabName(tabData, tabName);
            // The old panel visuals are removed from the render area before the topology is
            // rebuilt for the new root.
            tabData.RenderArea.Children.Clear();
            tabData.IsTopologyInitialized = false;
            RefreshTabTopology(tabData);
            SaveLayout();
            RaiseResetCapabilityChanged();
            if (template.IsBlank)
            {
                // Only raised for blank templates, after the layout has been saved.
                BlankTemplateApplied?.Invoke(this, EventArgs.Empty);
            }
        }

        private void DuplicatePageTab(DiyPageTabData sourceTab)
        {
            // Selector tabs are never duplicated.
            if (sourceTab.IsTemplateSelector)
            {
                return;
            }

            // Stops at the page tab limit, after showing a warning.
            if (HasReachedPageTabLimit(showWarning: true))
            {
                return;
            }

            string duplicatedName = GetNextDuplicatedTabName(sourceTab.Name);
            // The copy gets new widget instances, so edits to it do not affect the source tab's
            // widgets.
            DiyLayoutNode root = DiyLayoutCloneHelper.CloneNodeForNewWidgetInstances(sourceTab.Root);
            ApplyPagePolicy(root);

            DiyPageTabData duplicatedTab = CreateTabData(duplicatedName, root, DiyPageTabKind.Workspace);
            duplicatedTab.Root.ApplyRuntimeLayoutScope(duplicatedTab.LayoutScopeHashCode);
            // The copy starts unbound from any template, even when its source is bound.
            ApplyTemplateBinding(duplicatedTab, null, null);

            int sourceIndex = _tabs.IndexOf(sourceTab);
            // The copy goes right after the source. For example, a source at index 2 gives index
            // 3, and a source missing from `_tabs` gives the end of the list.
            int insertIndex = sourceIndex < 0 ? _tabs.Count : sourceIndex + 1;
            _tabs.Insert(insertIndex, duplicatedTab);

            TabItem tabItem = CreatePageTabItem(
                duplicatedTab,
                duplicatedName,
                placementTarget => OpenPageTabMenu(duplicatedTab, placementTarget));
            // The tab item is placed after the source's item in the same way, then selected.
            InsertTabItemAfter(tabItem, FindTabItem(sourceTab));
            _tabControl.SelectedItem = tabItem;
            // The topology is refreshed only if creating the tab data did not already initialize
            // it.
            if (!duplicatedTab.IsTopologyInitialized)
            {
                RefreshTabTopology(duplicatedTab);
            }

            SaveLayout();
        }

        private void ClosePageTab(DiyPageTabData tabData)
        {
            int tabIndex = -1;
            // Finds the tab's position by matching its render area against each item's content;
            // `_tabs` is not searched.
            for (int i = 0; i < _tabControl.Items.Count; i++)
            {
                if (_tabControl.Items[i] is TabItem item && item.Content == tabData.RenderArea)
                {
                    tabIndex = i;
                    break;
                }
            }

            // A tab that is not shown is left unchanged, and nothing is saved.
            if (tabIndex < 0)
            {
                return;
            }

            // Captured before removal, because afterwards the index no longer points at this tab.
            bool wasSelectedTab = _tabControl.SelectedIndex == tabIndex;
            ReleaseTabRuntime(tabData);
            _tabs.Remove(tabData);
            _tabControl.Items.RemoveAt(tabIndex);
            RefreshPageTabSelectionVisuals();
            // The tab strip layout refresh is posted at Loaded priority, so it runs after the item
            // change has been processed.
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshPageTabStripLayout, Avalonia.Threading.DispatcherPriority.Loaded);

            if (_tabs.Count == 0)
            {
                // Closing the last tab leaves a template selector tab in its place, added with
                // selection-changed handling suppressed.
                ExecuteWithoutTabSelectionChanged(() => AddTemplateSelectorTab(renameToWorkspace: false));
            }
            else if (wasSelectedTab && _tabControl.Items.Count > 0)
            {
                // Picks the neighbour at the same index, or the new last tab. For example, closing
                // index 3 of 4 tabs gives min(3, 2) = 2.
                _tabControl.SelectedIndex = Math.Min(tabIndex, _tabs.Count - 1);
            }

            SaveLayout();
        }

        private void CloseAllPageTabs()
        {
            // Clearing and re-adding run with selection changes suppressed, and the page is left
            // with exactly one selector tab.
            ExecuteWithoutTabSelectionChanged(() =>
            {
                ClearTabsAndRuntime();
                AddTemplateSelectorTab(renameToWorkspace: false);
                EnsureSingleTemplateSelectorTab();
            });
            SaveLayout();
        }

        private void ExecuteWithoutTabSelectionChanged(Action action)
        {
            // Reset in `finally` so an exception in the action does not leave selection handling
            // switched off.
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
            // Keeps the first selector tab. If there is none, one is added and no tabs are
            // removed.
            DiyPageTabData preservedTab = _tabs.FirstOrDefault(tab => tab.IsTemplateSelector);
            if (preservedTab == null)
            {
                AddTemplateSelectorTab(renameToWorkspace: false);
                return;
            }

            // `ToArray` takes a snapshot because `_tabs` is modified inside the loop.
            foreach (DiyPageTabData extraTab in _tabs
                .Where(tab => tab.IsTemplateSelector && !ReferenceEquals(tab, preservedTab))
                .ToArray())
            {
                TabItem tabItem = FindTabItem(extraTab);
                ReleaseTabRuntime(extraTab);
                _tabs.Remove(extraTab);
                if (tabItem != null)
                {
                    _tabControl.Items.Remove(tabItem);
                    Avalonia.Threading.Dispatcher.UIThread.Post(
                        RefreshPageTabStripLayout,
                        Avalonia.Threading.DispatcherPriority.Loaded);
                }
            }
        }

        private async void OpenRenameDialog(DiyPageTabData tabData)
        {
            // The method is `async void`, so its caller cannot observe exceptions; they are caught
            // and logged here instead.
            try
            {
                // The dialog needs an owning `Window`; under any other top level the rename
                // silently does nothing.
                Window owner = TopLevel.GetTopLevel(this) as Window;
                if (owner == null)
                {
                    return;
                }

                // The validator rejects names used by another tab (case-insensitive, this tab
                // excluded) and any name `HasTemplateName` reports.
                var dialog = new DiyPageRenameDialog(
                    tabData.Name,
                    candidate => IsDuplicateTabName(candidate, tabData) || _templateService.HasTemplateName(candidate));
                string newName = await dialog.ShowDialog<string>(owner);
                // A null or blank result is treated as a cancel.
                if (string.IsNullOrWhiteSpace(newName))
                {
                    return;
                }

                // The name is trimmed and then cut to `MaxPageTabNameLength`.
                SetTabName(tabData, TrimTabName(newName.Trim()));
                SaveLayout();
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Quote.LogError("[DiyPage] Open rename dialog failed: " + ex);
            }
        }

        private async void OpenSaveTemplateDialog(DiyPageTabData tabData)
        {
            // Selector tabs cannot be saved as templates.
            if (tabData.IsTemplateSelector)
            {
                return;
            }

            try
            {
                Window owner = TopLevel.GetTopLevel(this) as Window;
                if (owner == null)
                {
                    return;
                }

                var dialog = new DiyPageSaveTemplateDialog(
                    tabData.Name,
                    candidate => _templateService.HasTemplateName(candidate)
                        || IsDuplicateTabName(candidate, tabData));
                string templateName = await dialog.ShowDialog<string>(owner);
                if (string.IsNullOrWhiteSpace(templateName))
                {
                    return;
                }

                SavePageTemplate(tabData, templateName.Trim());
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Quote.LogError("[DiyPage] Open save-template dialog failed: " + ex);
            }
        }

        private void SavePageTemplate(DiyPageTabData tabData, string templateName)
        {
            // Each container's widget configuration is captured into the nodes before the root is
            // serialized as a template.
            foreach (DiyLayoutNode panelNode in tabData.Root.EnumerateContainers())
            {
                CaptureWidgetConfig(panelNode);
            }

            // May be null when the area is too small or rendering fails; the template is saved
            // without a thumbnail in that case.
            string thumbnailBase64 = CaptureTemplateThumbnail(tabData.RenderArea);

            _templateService.SaveUserTemplate(templateName, tabData.Root, thumbnailBase64);
            // Binds the tab to the new user template, which is what later enables "保存模板" for it.
            ApplyTemplateBinding(tabData, templateName, DiyPageTemplateSource.User);
            SetTabName(tabData, TrimTabName(templateName));
            // Rebuilds the selector tabs' content after the template has been saved.
            RefreshTemplateSelectorTabs();
            GalvaRia.UI.ToastService.ShowSuccess(GalvaRia.Business.Message.MessageHelper.Quote.SaveSucceed, 3000);
            SaveLayout();
        }

        private void SaveBoundTemplate(DiyPageTabData tabData)
        {
            // Does nothing unless the tab is bound to a user template that still exists.
            if (!CanSaveBoundTemplate(tabData))
            {
                return;
            }

            string templateName = tabData.BoundTemplateName;
            foreach (DiyLayoutNode panelNode in tabData.Root.EnumerateContainers())
            {
                CaptureWidgetConfig(panelNode);
            }

            string thumbnailBase64 = CaptureTemplateThumbnail(tabData.RenderArea);

            // If the overwrite fails, the binding is dropped and a warning is shown. The layout is
            // saved so the unbinding persists.
            if (!_templateService.TryOverwriteUserTemplate(templateName, tabData.Root, thumbnailBase64))
            {
                ApplyTemplateBinding(tabData, null, null);
                GalvaRia.UI.ToastService.ShowWarning(GalvaRia.Business.Message.MessageHelper.Quote.TemplateEdited, 3000);
                SaveLayout();
                return;
            }

            RefreshTemplateSelectorTabs();
            GalvaRia.UI.ToastService.ShowSuccess(GalvaRia.Business.Message.MessageHelper.Quote.SaveSucceed, 3000);
            SaveLayout();
        }

        private static string CaptureTemplateThumbnail(Control target)
        {
            // 捕获板块的缩略图：
            double targetWidth = target.Bounds.Width;
            double targetHeight = target.Bounds.Height;

            // Areas narrower or shorter than `TemplateThumbnailMinimumSize` get no thumbnail.
            if (targetWidth < TemplateThumbnailMinimumSize || targetHeight < TemplateThumbnailMinimumSize)
            {
                return null;
            }

            // 计算宽高的最大缩放比例，至多为 1
            double scale = Math.Min(1.0, Math.Min(TemplateThumbnailMaxWidth / targetWidth, TemplateThumbnailMaxHeight / targetHeight));
            // 在计算大小时也要乘以我们计算出的缩放比例
            int bitmapWidth = Math.Max(1, (int)Math.Round(targetWidth * scale));
            // The scale only shrinks, never enlarges. For example, with both limits at 200, a
            // 1000×500 area gives min(1, 0.2, 0.4) = 0.2 and a 200×100 bitmap; `Math.Max` keeps
            // each side at least 1 pixel.
            int bitmapHeight = Math.Max(1, (int)Math.Round(targetHeight * scale));

            try
            {
                // Rendering at 96×scale DPI maps each device-independent unit to `scale` pixels,
                // so the whole control fits the reduced pixel size.
                using var bitmap = new RenderTargetBitmap(
                    new Avalonia.PixelSize(bitmapWidth, bitmapHeight),
                    new Avalonia.Vector(96 * scale, 96 * scale));
                bitmap.Render(target);

                using var stream = new MemoryStream();
                bitmap.Save(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
            catch (Exception ex)
            {
                // A failure only logs a warning and returns null, so saving the template goes on
                // without a thumbnail.
                GalvaRia.Logging.LogHelper.Quote.LogWarn("[DiyPage] Capture template thumbnail failed: " + ex.Message);
                return null;
            }
        }

        private bool CanSaveBoundTemplate(DiyPageTabData tabData)
        {
            // Only tabs bound to a user template can be saved in place.
            if (!tabData.IsBoundToUserTemplate)
            {
                return false;
            }

            return _templateService.HasUserTemplate(tabData.BoundTemplateName);
        }

        private void RefreshTemplateSelectorTabs()
        {
            foreach (DiyPageTabData tabData in _tabs.Where(tab => tab.IsTemplateSelector))
            {
                EnsureTemplateSelectorContent(tabData);
            }
        }

        private void OpenPageTabMenu(DiyPageTabData tabData, Control placementTarget)
        {
            // The menu is built fresh on each open, so every item's enabled state reflects the
            // tab's state at that moment.
            var menu = new GalvaRia.UI.FxContextMenu
            {
                Variant = GalvaRia.UI.FxContextMenuVariant.Popover,
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                PlacementTarget = placementTarget
            };

            var renameItem = CreatePageTabMenuItem("重命名", () => OpenRenameDialog(tabData));
            // Rename, save-as and duplicate are disabled on selector tabs. Save is enabled only
            // when `CanSaveBoundTemplate` holds, and both close items are always enabled.
            renameItem.IsEnabled = !tabData.IsTemplateSelector;
            menu.Items.Add(renameItem);

            var saveAsItem = CreatePageTabMenuItem("另存为新模版", () => OpenSaveTemplateDialog(tabData));
            saveAsItem.IsEnabled = !tabData.IsTemplateSelector;
            menu.Items.Add(saveAsItem);

            var saveItem = CreatePageTabMenuItem("保存模板", () => SaveBoundTemplate(tabData));
            saveItem.IsEnabled = CanSaveBoundTemplate(tabData);
            menu.Items.Add(saveItem);

            var duplicateItem = CreatePageTabMenuItem("复制", () => DuplicatePageTab(tabData));
            duplicateItem.IsEnabled = !tabData.IsTemplateSelector;
            menu.Items.Add(duplicateItem);

            menu.Items.Add(CreatePageTabMenuItem("关闭页面", () => ClosePageTab(tabData)));
            menu.Items.Add(CreatePageTabMenuItem("关闭所有页面", CloseAllPageTabs));
            menu.Open(placementTarget);
        }

        private static GalvaRia.UI.FxMenuItem CreatePageTabMenuItem(string header, Action onClick)
        {
            var menuItem = new GalvaRia.UI.FxMenuItem
            {
                Header = header
            };
            // Each click simply runs the stored action; the menu item holds no other logic.
            menuItem.Click += (_, _) => onClick();
            return menuItem;
        }

        private string GetNextNewPageName()
        {
            // Counts up from 1 until the name is free in every tab. For example, with "prefix1"
            // and "prefix2" taken, the result is "prefix3". The result is not cut to the length
            // limit.
            int index = 1;
            while (true)
            {
                string candidate = $"{NewPageTabNamePrefix}{index}";
                if (!IsDuplicateTabName(candidate))
                {
                    return candidate;
                }

                index++;
            }
        }

        private string GetUniqueTabName(string baseName, DiyPageTabData excludingTab)
        {
            // A null name is treated as empty. The name is trimmed and cut to length, and a blank
            // result falls back to a new-page name.
            string normalizedBaseName = TrimTabName((baseName ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(normalizedBaseName))
            {
                return GetNextNewPageName();
            }

            // A base name that is still free is used as it is, without a suffix.
            if (!IsDuplicateTabName(normalizedBaseName, excludingTab))
            {
                return normalizedBaseName;
            }

            // Suffixes start at 2, so a second "Quote" becomes "Quote2", then "Quote3".
            int index = 2;
            while (true)
            {
                string candidate = BuildIndexedTabName(normalizedBaseName, index);
                if (!IsDuplicateTabName(candidate, excludingTab))
                {
                    return candidate;
                }

                index++;
            }
        }

        private string GetNextDuplicatedTabName(string sourceName)
        {
            string normalizedSourceName = TrimTabName((sourceName ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(normalizedSourceName))
            {
                return GetNextNewPageName();
            }

            // Copy suffixes start at 1, so duplicating "Quote" gives "Quote1", or "Quote2" if that
            // is taken. No tab is excluded from the check.
            int copyIndex = 1;
            while (true)
            {
                string candidate = BuildDuplicatedTabName(normalizedSourceName, copyIndex);
                if (!IsDuplicateTabName(candidate))
                {
                    return candidate;
                }

                copyIndex++;
            }
        }

        private bool IsDuplicateTabName(string candidate, DiyPageTabData excludingTab = null)
        {
            // The comparison is case-insensitive, and only `excludingTab` is skipped, by
            // reference.
            return _tabs.Any(tab => !ReferenceEquals(tab, excludingTab)
                && string.Equals(tab.Name, candidate, StringComparison.OrdinalIgnoreCase));
        }

        private static string TrimTabName(string name)
        {
            // Null, empty and short names are returned unchanged.
            if (string.IsNullOrEmpty(name) || name.Length <= MaxPageTabNameLength)
            {
                return name;
            }

            return name.Substring(0, MaxPageTabNameLength);
        }

        private static string BuildIndexedTabName(string baseName, int index)
        {
            string suffix = index.ToString();
            // The base is cut so that base plus suffix fit the limit. For example, with a limit of
            // 8, "ABCDEFGH" and index 12 give "ABCDEF12". At least one base character is kept, so
            // very long suffixes can exceed the limit.
            int maxBaseLength = Math.Max(1, MaxPageTabNameLength - suffix.Length);
            string trimmedBase = baseName.Length > maxBaseLength
                ? baseName.Substring(0, maxBaseLength)
                : baseName;
            return trimmedBase + suffix;
        }

        private static string BuildDuplicatedTabName(string sourceName, int index)
        {
            string suffix = index.ToString();
            // Uses the same cutting rule as `BuildIndexedTabName`, giving source plus index within
            // the length limit.
            int maxBaseLength = Math.Max(1, MaxPageTabNameLength - suffix.Length);
            string trimmedBase = sourceName.Length > maxBaseLength
                ? sourceName.Substring(0, maxBaseLength)
                : sourceName;
            return trimmedBase + suffix;
        }

        private void InsertTabItemAfter(TabItem tabItem, TabItem sourceTabItem)
        {
            // A null or unknown source item puts the new item at the end; `Math.Min` keeps the
            // index within range.
            int sourceIndex = sourceTabItem == null ? -1 : _tabControl.Items.IndexOf(sourceTabItem);
            int insertIndex = sourceIndex >= 0
                ? Math.Min(sourceIndex + 1, _tabControl.Items.Count)
                : _tabControl.Items.Count;
            _tabControl.Items.Insert(insertIndex, tabItem);
            RefreshPageTabSelectionVisuals();
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshPageTabStripLayout,
                Avalonia.Threading.DispatcherPriority.Loaded);
        }

        private void SetTabName(DiyPageTabData tabData, string name)
        {
            // The data name is always updated, but headers are touched only on DIY pages.
            tabData.Name = name;

            if (!_isDiyPage)
            {
                return;
            }

            TabItem tabItem = FindTabItem(tabData);
            if (tabItem != null)
            {
                // The menu tab item updates its own title, while ordinary tab items get their
                // header rebuilt.
                if (tabItem is DiyPageMenuTabItem menuItem)
                {
                    menuItem.UpdateTitle(name);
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
            if (!_isDiyPage) return;
            foreach (object item in _tabControl.Items)
            {
                // Every ordinary tab item is restyled; the menu tab item is skipped.
                if (item is TabItem ti && ti is not DiyPageMenuTabItem)
                {
                    DiyTabViewBuilder.RefreshSelectionVisual(ti);
                }
            }

            Avalonia.Threading.Dispatcher.UIThread.Post(
                RefreshPageTabStripLayout,
                Avalonia.Threading.DispatcherPriority.Loaded);
        }

        private TabItem FindTabItem(DiyPageTabData tabData)
        {
            foreach (object item in _tabControl.Items)
            {
                // Matches by reference to the tab's render area, which is the content of that
                // tab's item.
                if (item is TabItem tabItem && tabItem.Content == tabData.RenderArea)
                {
                    return tabItem;
                }
            }

            return null;
        }

        private DiyLayoutSurface CreateLayoutSurface(Func<DiyPageTabData> getTabData)
        {
            // Panels are resolved through `getTabData` on each call, so they are built for
            // whatever tab data the delegate returns at that time.
            return new DiyLayoutSurface(
                node => ResolvePanelControl(getTabData(), node),
                DisposePanelControl,
                ResolveMinPaneSize,
                RequiresLiveInteractiveMeasure,
                ResolveMinPaneWidth,
                _options.ShouldPresentPanelAsFullPage);
        }

        private static bool RequiresLiveInteractiveMeasure(DiyLayoutNode node)
        {
            // Only widgets that implement `IDiyPanelLiveResizeMeasureProvider` are measured live
            // during interactive resizing.
            return node.CachedWidget is IDiyPanelLiveResizeMeasureProvider;
        }

        private Control ResolvePanelControl(DiyPageTabData tabData, DiyLayoutNode node)
        {
            // A cached container is reused only if it was built for this same tab; otherwise a new
            // one is assembled and replaces the dictionary entry.
            if (_panelControls.TryGetValue(node, out DiyPagePanelRuntimeState state)
                && ReferenceEquals(state.Tab, tabData))
            {
                return state.Border;
            }

            return AssemblePanelContainer(tabData, node);
        }

        private void DisposePanelControl(DiyLayoutNode node)
        {
            // Any interactive resize is ended first, then the runtime state is released, and only
            // after that is the node dropped from the cache.
            EndInteractiveResize(node);
            ReleasePanelRuntimeState(node);
            _panelControls.Remove(node);
        }

        private Control AssemblePanelContainer(DiyPageTabData tabData, DiyLayoutNode node)
        {
            // The commit callback captures this tab and node, so a drop always docks into this
            // panel.
            var dockCallbacks = new DiyPanelContainerFactory.DockCallbacks
            {
                ResolveDockZone = ResolveDockZone,
                ShowPreview = ShowDockPreview,
                HidePreview = HideDockPreview,
                CommitDock = (pos, widgetKey) => DockWidget(tabData, node, pos, widgetKey),
            };

            DiyPagePanelRuntimeState state = DiyPanelContainerFactory.AssemblePanelContainer(
                tabData,
                node,
                containerBorder => AssemblePanelHeader(tabData, node, containerBorder),
                () => CreateWidgetContentArea(tabData, node),
                dockCallbacks);
            // Cached so that `ResolvePanelControl` returns this container on later layout passes.
            _panelControls[node] = state;

            return state.Border;
        }

        // 组装面板头
        private Control AssemblePanelHeader(DiyPageTabData tabData, DiyLayoutNode node, Border containerBorder)
        {
            // 没有页签的容器：返回高度为0且不可见的空边框
            if (node.Tabs.Count == 0)
            {
                // A container with no panel tabs gets a zero-height, invisible and
                // non-hit-testable placeholder instead of a header.
                return new GalvaRia.UI.FxBorder
                {
                    Height = 0,
                    IsVisible = false,
                    IsHitTestVisible = false
                };
            }
            else
            {
                System.Action configureWidget;
                // Dragging from the tab strip moves the panel. `configureWidget` is returned
                // through the out parameter and passed on to the linkage button.
                var tabHeader = DiyPanelHeaderBuilder.CreateTabStripWithDrag(
                    node,
                    idx => ActivatePanelTab(tabData, node, idx, true),
                    idx => ClosePanelTab(tabData, node, idx),
                    () => _dockInteraction.IsDragActive,
                    (payload, screenPt) => BeginDockedPanelDrag(tabData, payload, containerBorder, screenPt),
                    screenPt => UpdateDockedPanelDrag(tabData, screenPt),
                    (payload, screenPt) => EndDockedPanelDrag(tabData, payload, containerBorder, screenPt),
                    out configureWidget);
                var panelHeaderState = _panelHeaderController.CreateState(node);
                var linkageButton = CreateGroupLinkageButton(
                    tabData.LayoutScopeHashCode,
                    node,
                    tabHeader,
                    configureWidget,
                    panelHeaderState);
                var searchButton = CreateSecuritySearchButton(node, panelHeaderState);
                var titleOverlay = CreatePanelTitleOverlay(node, panelHeaderState.ActiveWidget);
                // 头部搜索框
                var headerSearchBox = CreateHeaderSecuritySearchBox(node, panelHeaderState, titleOverlay);
                if (headerSearchBox != null)
                {
                    // When a header search box exists, it takes the place of the search button.
                    searchButton.IsVisible = false;
                }

                if (headerSearchBox is PanelHeaderSecuritySearchBox panelHeaderSearchBox)
                {
                    // Dragging on the search box moves the whole panel, because the payload
                    // carries the container node.
                    var dragPayload = DiyDockDragPayload.Panel(node);
                    panelHeaderSearchBox.ConfigurePanelDrag(
                        screenPt => BeginDockedPanelDrag(tabData, dragPayload, containerBorder, screenPt),
                        screenPt => UpdateDockedPanelDrag(tabData, screenPt),
                        screenPt => EndDockedPanelDrag(tabData, dragPayload, containerBorder, screenPt));
                }

                var overflowActionStore = new PanelHeaderOverflowActionStore();
                var menuButton = DiyPanelActionBuilder.CreatePanelMenuButton(
                    node,
                    panelHeaderState,
                    overflowActionStore,
                    () => CreatePanelContextMenuItems(tabData, node, panelHeaderState.ActiveWidget),
                    () =>
                    {
                        // If refreshing the single panel fails, the whole tab topology is
                        // refreshed instead.
                        if (!RefreshPanel(node, true, true))
                        {
                            DiyTabTopologyCoordinator.Refresh(
                                tabData,
                                ApplyPagePolicy);
                        }
                    },
                    () => MaximizePanel(tabData, node),
                    () => TearOffCurrentPanelEntry(tabData, node),
                    () => CloseCurrentPanelEntry(tabData, node));
                // Without a search box, the title overlay is centred. With one, a single-tab panel
                // centres the box, while a multi-tab panel shows it leading with nothing in the
                // centre.
                Control centerControl = headerSearchBox == null
                    ? titleOverlay
                    : node.Tabs.Count == 1 ? headerSearchBox : null;
                Control leadingControl = headerSearchBox != null && node.Tabs.Count != 1
                    ? headerSearchBox
                    : null;
                var topRightOverlay = CreatePanelTopRightOverlay(tabData, node, panelHeaderState.ActiveWidget);
                // The title overlay receives input only when the active widget provides an overlay
                // and asks for hit testing.
                bool isTitleOverlayHitTestVisible = panelHeaderState.ActiveWidget is IDiyPanelTitleOverlayProvider overlayProvider
                    && overlayProvider.IsPanelTitleOverlayHitTestVisible;

                // 头部布局
                return PanelHeaderViewFactory.AssembleHeaderLayout(
                    tabHeader,
                    centerControl,
                    leadingControl,
                    linkageButton,
                    searchButton,
                    menuButton,
                    topRightOverlay,
                    overflowActionStore,
                    isTitleOverlayHitTestVisible);
            }
        }
    }
}
