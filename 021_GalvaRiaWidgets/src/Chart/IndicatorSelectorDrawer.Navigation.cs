/*
 * Builds the navigation and section chrome of the indicator selector drawer: a primary
 * Favorite/Indicator tab bar, a secondary source tab bar, prompts that create, rename or delete
 * custom groups through the catalog service, collapsible section controls, and a sticky section
 * header. The tab handlers write the selection fields and then call RequestRefreshSections, and
 * the builders read those same fields to pick their initial selection. Scroll and size events on
 * the sections viewport collapse into one Render-priority dispatcher post. That update finds the
 * section whose header has scrolled above the viewport top, either by walking materialized header
 * anchors or by binary search over precomputed offsets when the list is virtualized. The sticky
 * copy of that header is rebuilt only when the group key changes, and is pushed upward by a
 * negative top margin as the next header approaches.
 */
namespace GalvaRia.Widgets.Chart
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Threading;
    using Avalonia.VisualTree;
    using GalvaRia.Business.SensitiveWords;
    using GalvaRia.Model.Indicator;
    using GalvaRia.UI;

    public partial class IndicatorSelectorDrawer : Grid
    {
        /// <summary>
        /// 构建一级分类（收藏/指标）切换栏。
        /// </summary>
        private Control BuildPrimaryTabBar()
        {
            // The array holds exactly these two tabs, and SelectedItem is found with First, so
            // _selectedPrimaryTab must equal one of them or building the bar throws.
            var primaryTabs = new[]
            {
                new IndicatorLibraryPrimaryTabItem(IndicatorLibraryPrimaryTab.Favorite, PrimaryFavoriteTabTitle),
                new IndicatorLibraryPrimaryTabItem(IndicatorLibraryPrimaryTab.Indicator, PrimaryIndicatorTabTitle)
            };
            var tabs = new FxOverflowTabBar
            {
                Variant = FxOverflowTabBarVariant.Segmented,
                ItemsSource = primaryTabs,
                DisplayMemberPath = nameof(IndicatorLibraryPrimaryTabItem.Title),
                SelectedItem = primaryTabs.First(item => item.Tab == _selectedPrimaryTab),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 0,
                IsOverflowEnabled = false,
                ContentMarginOverride = new Thickness(UI.Themes.Doubles.PaddingMd, UI.Themes.Doubles.PaddingSm + UI.Themes.Doubles.PaddingXs, UI.Themes.Doubles.PaddingMd, UI.Themes.Doubles.PaddingSm),
                UseActiveBackground = false
            };
            // A null or foreign SelectedItem is ignored, and so is reselecting the tab already
            // stored, so only a real change triggers a refresh.
            tabs.SelectionChanged += (_, _) =>
            {
                if (tabs.SelectedItem is not IndicatorLibraryPrimaryTabItem selected || _selectedPrimaryTab == selected.Tab)
                {
                    return;
                }

                // The field is updated before the refresh is requested, so the refresh reads the
                // new tab.
                _selectedPrimaryTab = selected.Tab;
                RequestRefreshSections();
            };

            return tabs;
        }

        /// <summary>
        /// 构建来源切换栏：收藏=全部/自编/系统/广场，指标=自编/系统/广场；自编指标页附带新建分组按钮。
        /// </summary>
        private Control BuildSecondarySourceTabBar(IndicatorLibraryPrimaryTab primaryTab)
        {
            // In Favorite mode the items differ only by FavoriteSource, which is the value
            // compared in the lookup and handler below. In Indicator mode all items share the All
            // filter and only IndicatorSource tells them apart.
            var sourceTabs = primaryTab == IndicatorLibraryPrimaryTab.Favorite
                ? new[]
                {
                    new IndicatorLibrarySourceTabItem(AllIndicatorSourceTitle, IndicatorLibrarySourceFilter.All, IndicatorCatalogSource.System),
                    new IndicatorLibrarySourceTabItem(CustomIndicatorSourceTitle, IndicatorLibrarySourceFilter.Custom, IndicatorCatalogSource.Custom),
                    new IndicatorLibrarySourceTabItem(SystemIndicatorSourceTitle, IndicatorLibrarySourceFilter.System, IndicatorCatalogSource.System),
                    new IndicatorLibrarySourceTabItem(SquareIndicatorSourceTitle, IndicatorLibrarySourceFilter.Square, IndicatorCatalogSource.Square)
                }
                : new[]
                {
                    new IndicatorLibrarySourceTabItem(CustomIndicatorSourceTitle, IndicatorLibrarySourceFilter.All, IndicatorCatalogSource.Custom),
                    new IndicatorLibrarySourceTabItem(SystemIndicatorSourceTitle, IndicatorLibrarySourceFilter.All, IndicatorCatalogSource.System),
                    new IndicatorLibrarySourceTabItem(SquareIndicatorSourceTitle, IndicatorLibrarySourceFilter.All, IndicatorCatalogSource.Square)
                };
            // The initial selection matches the stored field for the current mode with First, so a
            // stored value that has no item in this array throws.
            var tabs = new FxOverflowTabBar
            {
                Variant = FxOverflowTabBarVariant.Navigation,
                ItemsSource = sourceTabs,
                DisplayMemberPath = nameof(IndicatorLibrarySourceTabItem.Title),
                SelectedItem = primaryTab == IndicatorLibraryPrimaryTab.Favorite
                    ? sourceTabs.First(item => item.FavoriteSource == _selectedFavoriteSource)
                    : sourceTabs.First(item => item.IndicatorSource == _selectedIndicatorSource),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 0,
                IsOverflowEnabled = false,
                ContentMarginOverride = new Thickness(0)
            };
            // primaryTab is captured when the bar is built, so the handler always writes the field
            // belonging to the mode this bar was built for.
            tabs.SelectionChanged += (_, _) =>
            {
                if (tabs.SelectedItem is not IndicatorLibrarySourceTabItem selected)
                {
                    return;
                }

                if (primaryTab == IndicatorLibraryPrimaryTab.Favorite)
                {
                    if (_selectedFavoriteSource == selected.FavoriteSource)
                    {
                        return;
                    }

                    _selectedFavoriteSource = selected.FavoriteSource;
                }
                else
                {
                    if (_selectedIndicatorSource == selected.IndicatorSource)
                    {
                        return;
                    }

                    _selectedIndicatorSource = selected.IndicatorSource;
                }

                RequestRefreshSections();
            };

            // The add-group button is included only when the bar is built outside editor picker
            // mode, on the Indicator tab, with Custom as the stored source. In every other case
            // the tab bar is wrapped on its own.
            if (IsEditorPickerMode || primaryTab != IndicatorLibraryPrimaryTab.Indicator || _selectedIndicatorSource != IndicatorCatalogSource.Custom)
            {
                return WrapSecondarySourceNavigation(tabs);
            }

            // The "*,Auto" columns let the tabs take the remaining width, while the button column
            // sizes to the fixed 20x20 button.
            var sourceRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            sourceRow.Children.Add(tabs);

            var addGroupButton = BuildAddCustomGroupButton();
            Grid.SetColumn(addGroupButton, 1);
            sourceRow.Children.Add(addGroupButton);
            return WrapSecondarySourceNavigation(sourceRow);
        }

        private static FxBorder WrapSecondarySourceNavigation(Control content)
        {
            var navigation = new FxBorder
            {
                Child = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Padding comes from metric keys rather than a fixed Thickness: PaddingLg on the left
            // and right, PaddingSm on the top and bottom.
            navigation.SetPaddingMetrics(
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingSm);
            return navigation;
        }

        private FxButton BuildAddCustomGroupButton()
        {
            var addGroupButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                IconKey = FigmaIconKeys.CommonAdd24,
                IconSize = 16,
                Width = 20,
                Height = 20,
                MinWidth = 20,
                MinHeight = 20,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                IconFillColorKey = "Brush.IconSecondary",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            SetIndicatorToolTip(addGroupButton, "新建分组");
            addGroupButton.Click += (_, args) =>
            {
                // Marking the click handled stops it bubbling further. The returned task is
                // discarded, so the handler returns without waiting for the dialog.
                args.Handled = true;
                _ = CreateCustomIndicatorGroupAsync();
            };

            return addGroupButton;
        }

        private async Task CreateCustomIndicatorGroupAsync()
        {
            // The prompt needs an owning Window. If the control's TopLevel is not a Window, or no
            // catalog service is set, only a status message is shown.
            var window = TopLevel.GetTopLevel(this) as Window;
            if (window == null || _catalogService == null)
            {
                ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
                return;
            }

            // The prompt starts empty and accepts at most 10 characters. On confirm the name goes
            // through the sensitive-word check, and a failure raises a warning toast shown for
            // 3000 ms. ConfigureAwait(true) keeps the continuation on the UI thread, where
            // ShowStatus touches controls.
            var result = await GalvaRiaDialogService.ShowCompactPromptAsync(
                window,
                "新建自编分组",
                "请输入名称",
                "",
                maxLength: 10,
                validateOnConfirmAsync: name => SensitiveWordCheckClient.CheckAsync(Business.SensitiveWords.SensitiveWordCheckAppId.PointerGroupEditing, name),
                onValidationFailed: error => ToastService.ShowWarning(error, FigmaIconKeys.CommonWarning24, 3000)).ConfigureAwait(true);

            if (!result.IsConfirmed)
            {
                return;
            }

            // The text is passed exactly as entered. A false result is reported as an invalid or
            // duplicate name.
            var success = await _catalogService.CreateCustomIndicatorGroupAsync(result.Text).ConfigureAwait(true);
            if (!success)
            {
                ShowStatus("分组名称无效或已存在", GalvaRiaOverlayTone.Error);
            }
        }

        private async Task RenameCustomIndicatorGroupAsync(string groupName)
        {
            var window = TopLevel.GetTopLevel(this) as Window;
            if (window == null || _catalogService == null)
            {
                ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
                return;
            }

            var result = await GalvaRiaDialogService.ShowCompactPromptAsync(
                window,
                "重命名自编分组",
                "请输入名称",
                groupName,
                maxLength: 10,
                validateOnConfirmAsync: name => SensitiveWordCheckClient.CheckAsync(Business.SensitiveWords.SensitiveWordCheckAppId.PointerGroupEditing, name),
                onValidationFailed: error => ToastService.ShowWarning(error, FigmaIconKeys.CommonWarning24, 3000)).ConfigureAwait(true);

            // Cancelling, or entering the old name after trimming (ordinal comparison), skips the
            // service call. For example, "Trend " against "Trend" makes no call, while any other
            // confirmed text is sent untrimmed.
            if (!result.IsConfirmed || string.Equals(result.Text.Trim(), groupName, StringComparison.Ordinal))
            {
                return;
            }

            var success = await _catalogService.RenameCustomIndicatorGroupAsync(groupName, result.Text).ConfigureAwait(true);
            if (!success)
            {
                ShowStatus("分组名称无效或已存在", GalvaRiaOverlayTone.Error);
            }
        }

        private async Task DeleteCustomIndicatorGroupAsync(string groupName)
        {
            var window = TopLevel.GetTopLevel(this) as Window;
            if (window == null || _catalogService == null)
            {
                ShowStatus(WorkspaceUnavailableMessage, GalvaRiaOverlayTone.Error);
                return;
            }

            // Any result other than Confirmed, including closing the dialog, leaves the group
            // untouched.
            var result = await GalvaRiaDialogService.ShowConfirmAsync(window, "删除分组", $"确认删除分组“{groupName}”及其中的所有指标？", GalvaRiaOverlayTone.Error).ConfigureAwait(true);
            if (result != GalvaRiaDialogResult.Confirmed)
            {
                return;
            }

            var success = await _catalogService.DeleteCustomIndicatorGroupAsync(groupName).ConfigureAwait(true);
            if (!success)
            {
                // A failed group deletion reuses the indicator-delete failure message.
                ShowStatus(IndicatorDeleteFailedMessage, GalvaRiaOverlayTone.Error);
            }
        }

        /// <summary>
        /// 构建指标字典的一级可折叠大类。
        /// </summary>
        private Control BuildSection(IndicatorSelectorSectionState section)
        {
            // The header is always added and is built with registerForSticky true. A collapsed
            // section returns the header alone, with no body.
            var root = new FxStackPanel { Orientation = Orientation.Vertical };
            root.SetSpacingMetric(ComponentMetricKeys.GapMd);
            var header = BuildSectionHeader(section, includeTopDivider: false, registerForSticky: true);
            root.Children.Add(header);

            if (!section.IsExpanded)
            {
                return root;
            }

            var body = new FxStackPanel { Orientation = Orientation.Vertical };
            body.SetSpacingMetric(ComponentMetricKeys.GapSm);
            if (section.IsCustomGroup && IsCustomIndicatorReorderEnabled)
            {
                // When reordering is enabled, a custom group's body keeps a minimum height of 32,
                // the same height GetVirtualizedListEntryContentHeight uses for one indicator row.
                body.MinHeight = 32;
            }

            foreach (var item in section.Items)
            {
                body.Children.Add(BuildIndicatorItem(item, attachInteraction: true));
            }

            // The body panel instance is mapped to its group key for every expanded section,
            // before deciding below whether the body is added to root.
            _reorderGroupKeys[body] = section.GroupKey;
            // Pointer move, release and capture-lost handlers are attached only when reordering is
            // enabled and the body has at least two rows. A one-row body has no other position to
            // move to.
            if (IsIndicatorReorderEnabled && body.Children.Count > 1)
            {
                body.PointerMoved += OnFavoriteItemsHostPointerMoved;
                body.PointerReleased += OnFavoriteItemsHostPointerReleased;
                body.PointerCaptureLost += OnFavoriteItemsHostPointerCaptureLost;
            }

            // An empty custom group keeps its body with an empty-state row, recorded in
            // _customGroupEmptyStates by body. An empty chart-area group shows the empty state
            // directly under the header, with no body. A non-empty section, or a custom group,
            // adds the body. Any other empty section shows only its header.
            if (section.IsEmpty && section.IsCustomGroup)
            {
                var emptyState = BuildSectionEmptyState(section);
                body.Children.Add(emptyState);
                _customGroupEmptyStates[body] = emptyState;
                root.Children.Add(body);
            }
            else if (section.IsEmpty && section.IsChartAreaGroup)
            {
                root.Children.Add(BuildSectionEmptyState(section));
            }
            else if (section.Items.Count > 0 || section.IsCustomGroup)
            {
                root.Children.Add(body);
            }

            return root;
        }

        private void OnSectionsScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The offset is stored only for scroll events from a ScrollViewer inside the visible
            // virtualized list box. Scrolls from other viewers still schedule a sticky update but
            // leave _virtualizedListOffsetY unchanged.
            if (e.Source is ScrollViewer scrollViewer &&
                _virtualizedSectionsListBox.IsVisible &&
                scrollViewer.GetVisualAncestors().Any(ancestor => ReferenceEquals(ancestor, _virtualizedSectionsListBox)))
            {
                _virtualizedListOffsetY = scrollViewer.Offset.Y;
            }

            ScheduleStickySectionHeaderUpdate();
        }

        private void OnSectionsViewportSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleStickySectionHeaderUpdate();
        }

        private void AttachSectionsViewportHandlers()
        {
            // The flag makes attaching idempotent, so repeated calls never register the scroll or
            // size handlers twice.
            if (_sectionsViewportHandlersAttached)
            {
                return;
            }

            _sectionsViewport.AddHandler(ScrollViewer.ScrollChangedEvent, OnSectionsScrollChanged, RoutingStrategies.Bubble);
            _sectionsViewport.SizeChanged += OnSectionsViewportSizeChanged;
            _sectionsViewportHandlersAttached = true;
        }

        private void DetachSectionsViewportHandlers()
        {
            // Detaching is a no-op unless the handlers are attached, matching
            // AttachSectionsViewportHandlers.
            if (!_sectionsViewportHandlersAttached)
            {
                return;
            }

            _sectionsViewport.RemoveHandler(ScrollViewer.ScrollChangedEvent, OnSectionsScrollChanged);
            _sectionsViewport.SizeChanged -= OnSectionsViewportSizeChanged;
            _sectionsViewportHandlersAttached = false;
        }

        private void ScheduleStickySectionHeaderUpdate()
        {
            // Many scroll events before the next Render pass produce a single update. The flag is
            // cleared inside the posted callback, so later events can schedule again, and the work
            // is skipped if the control has left the visual tree.
            if (_stickySectionHeaderUpdateScheduled)
            {
                return;
            }

            _stickySectionHeaderUpdateScheduled = true;
            Dispatcher.UIThread.Post(() =>
            {
                _stickySectionHeaderUpdateScheduled = false;
                if (_isAttachedToVisualTree)
                {
                    UpdateStickySectionHeader();
                }
            }, DispatcherPriority.Render);
        }

        private void UpdateStickySectionHeader()
        {
            // A detached, hidden or zero-height viewport cannot show a sticky header, so any
            // current one is cleared.
            if (!_isAttachedToVisualTree || !_sectionsViewport.IsVisible || _sectionsViewport.Bounds.Height <= 0)
            {
                ResetStickySectionHeader();
                return;
            }

            // The virtualized path works from stored offsets, because list rows outside the
            // viewport may not exist as controls.
            if (_isVirtualizedListActive)
            {
                UpdateVirtualizedStickySectionHeader();
                return;
            }

            UpdateMaterializedStickySectionHeader();
        }

        private void UpdateMaterializedStickySectionHeader()
        {
            // At offset 0 or less no header has scrolled past the top.
            if (_sectionsScrollViewer.Offset.Y <= 0)
            {
                ResetStickySectionHeader();
                return;
            }

            IndicatorSectionHeaderAnchor currentSection = null;
            var nextHeaderTop = double.PositiveInfinity;
            // Anchors are walked in list order. The last header at or above the viewport top
            // becomes current, and the first header below it gives the distance to the next
            // section. For example, tops -120, -10 and 45 select the second anchor with
            // nextHeaderTop 45. Headers that TranslatePoint cannot map are skipped.
            foreach (var anchor in _sectionHeaderAnchors)
            {
                var top = anchor.Header.TranslatePoint(new Point(0, 0), _sectionsViewport);
                if (top == null)
                {
                    continue;
                }

                var headerTop = top.Value.Y;
                if (headerTop <= 0)
                {
                    currentSection = anchor;
                    continue;
                }

                if (currentSection != null)
                {
                    nextHeaderTop = headerTop;
                    break;
                }
            }

            if (currentSection == null)
            {
                ResetStickySectionHeader();
                return;
            }

            ApplyStickySectionHeader(currentSection.Section, nextHeaderTop);
        }

        private void UpdateVirtualizedStickySectionHeader()
        {
            // _virtualizedSectionAnchors holds each header's top in list coordinates and must be
            // sorted ascending for the binary search below.
            var currentOffset = _virtualizedListOffsetY;
            if (currentOffset <= 0 || _virtualizedSectionAnchors.Count == 0)
            {
                ResetStickySectionHeader();
                return;
            }

            var lowerBound = 0;
            var upperBound = _virtualizedSectionAnchors.Count - 1;
            var currentSectionIndex = -1;
            // The search finds the last anchor whose HeaderTop is at or above the offset. For
            // HeaderTops 0, 200, 480 and offset 250: middle 1 (200 ≤ 250) sets the index to 1 and
            // lowerBound to 2; middle 2 (480 > 250) sets upperBound to 1; the loop ends with index
            // 1.
            while (lowerBound <= upperBound)
            {
                var middle = lowerBound + ((upperBound - lowerBound) / 2);
                if (_virtualizedSectionAnchors[middle].HeaderTop <= currentOffset)
                {
                    currentSectionIndex = middle;
                    lowerBound = middle + 1;
                }
                else
                {
                    upperBound = middle - 1;
                }
            }

            if (currentSectionIndex < 0)
            {
                ResetStickySectionHeader();
                return;
            }

            var anchor = _virtualizedSectionAnchors[currentSectionIndex];
            // The next header's position is turned into viewport coordinates; in the example, 480
            // - 250 = 230. The last section gets infinity, so it is never pushed up.
            var nextHeaderTop = currentSectionIndex + 1 < _virtualizedSectionAnchors.Count
                ? _virtualizedSectionAnchors[currentSectionIndex + 1].HeaderTop - currentOffset
                : double.PositiveInfinity;
            ApplyStickySectionHeader(anchor.Section, nextHeaderTop);
        }

        private static double GetVirtualizedListEntryHeight(IndicatorListEntry entry)
        {
            // An entry's height is its content height plus the gap after it. For example, an
            // indicator row with no section spacing after it takes 32 + GapSm.
            return GetVirtualizedListEntryContentHeight(entry) + GetVirtualizedListEntrySpacing(entry);
        }

        private static double GetVirtualizedListEntrySpacing(IndicatorListEntry entry)
        {
            // Entries that end a section get the wider GapMd, which matches the GapMd spacing
            // between children of a section root in BuildSection. Other entries get GapSm, as
            // between rows in a section body.
            return entry.HasSectionSpacingAfter
                ? UI.Themes.Doubles.GapMd
                : UI.Themes.Doubles.GapSm;
        }

        private static double GetVirtualizedListEntryContentHeight(IndicatorListEntry entry)
        {
            // A header with a top divider adds 1 for the divider line plus GapMd. Unknown entry
            // kinds count as height 0.
            return entry.Kind switch
            {
                IndicatorListEntryKind.SectionHeader => SectionHeaderHeight +
                                                        (entry.HasTopDivider ? 1 + UI.Themes.Doubles.GapMd : 0),
                IndicatorListEntryKind.Indicator => 32,
                IndicatorListEntryKind.EmptyState => SectionEmptyStateHeight,
                _ => 0
            };
        }

        private void ShowStickySectionHeader(IndicatorSelectorSectionState section)
        {
            // If the same group is already shown, nothing is rebuilt, so scrolling within one
            // section only moves the margin.
            if (string.Equals(_stickySectionGroupKey, section.GroupKey, StringComparison.Ordinal))
            {
                return;
            }

            // The sticky copy is built with registerForSticky false, unlike the section headers
            // built in BuildSection.
            var stickyItem = new FxBorder
            {
                Child = BuildSectionHeader(section, includeTopDivider: false, registerForSticky: false),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // The background is composed from two theme brushes and recomputed whenever either
            // token changes.
            stickyItem.BindThemeTokens(() =>
            {
                stickyItem.Background = ThemeBrushComposer.Compose(UI.Themes.Brushes["Brush.SurfaceTertiary"], UI.Themes.Brushes["Brush.SurfaceQuinary"]);
            }, "Brush.SurfaceTertiary", "Brush.SurfaceQuinary");
            stickyItem.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.GapMd);
            // The group key is stored only after the new header is in place, and the host becomes
            // visible and hit-testable together.
            _stickySectionHeaderHost.Child = stickyItem;
            _stickySectionGroupKey = section.GroupKey;
            _stickySectionHeaderHost.IsVisible = true;
            _stickySectionHeaderHost.IsHitTestVisible = true;
        }

        private void ApplyStickySectionHeader(IndicatorSelectorSectionState section, double nextHeaderTop)
        {
            if (section == null)
            {
                ResetStickySectionHeader();
                return;
            }

            ShowStickySectionHeader(section);
            SetStickySectionHeaderTop(nextHeaderTop);
        }

        private void SetStickySectionHeaderTop(double nextHeaderTop)
        {
            // The margin stays 0 until the next header comes within StickySectionHeaderHeight of
            // the top; after that the host moves up by the overlap. For example, with the next
            // header 10 units closer than that height, the margin is -10. With no next header
            // (infinity) the margin is 0.
            var topOffset = double.IsPositiveInfinity(nextHeaderTop)
                ? 0d
                : Math.Min(0d, nextHeaderTop - StickySectionHeaderHeight);
            _stickySectionHeaderHost.Margin = new Thickness(0, topOffset, 0, 0);
        }

        private void ResetStickySectionHeader()
        {
            // Clearing the group key makes the next ShowStickySectionHeader rebuild the header,
            // even for the same section.
            _stickySectionGroupKey = null;
            _stickySectionHeaderHost.Child = null;
            _stickySectionHeaderHost.Margin = new Thickness(0);
            _stickySectionHeaderHost.IsVisible = false;
            _stickySectionHeaderHost.IsHitTestVisible = false;
        }
    }
}
