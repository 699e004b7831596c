/*
 * Builds the indicator selector drawer's header, footer and section list, and rebuilds that list
 * on demand. RefreshSections rebuilds at once, while RequestRefreshSections merges repeated
 * requests into one dispatcher post at Loaded priority. A shared version counter lets a direct
 * refresh cancel a request that is still pending. RefreshSectionsCore clears all per-rebuild
 * caches, then takes one of three paths: it feeds flattened entries to a virtualizing ListBox,
 * builds a StackPanel of sections with dividers between them, or shows an empty state. Virtualized
 * rows get fixed heights, and header anchors record each section's vertical offset in the list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.Model.Indicator;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using System.Collections.Concurrent;
using Border = GalvaRia.UI.FxBorder;
using Button = GalvaRia.UI.FxButton;
using Control = Avalonia.Controls.Control;
using Grid = GalvaRia.UI.FxGrid;
using ListBox = GalvaRia.UI.FxListBox;
using ScrollViewer = GalvaRia.UI.FxScrollViewer;
using StackPanel = GalvaRia.UI.FxStackPanel;
using TextBlock = GalvaRia.UI.FxTextBlock;
using TextBox = GalvaRia.UI.FxTextBox;
using static GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.Chart;

public partial class IndicatorSelectorDrawer : Avalonia.Controls.Grid
{
    private Control BuildHeader()
    {
        // In editor picker mode the header becomes a hidden, empty border, so the caller still
        // receives a control to place.
        if (IsEditorPickerMode) {
            return new Avalonia.Controls.Border { IsVisible = false };
        }

        var titleGrid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto")
        };

        var title = new TextBlock
        {
            Text = "指标库",
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Medium
        };
        // Binding line height to a dynamic resource lets it follow theme resource changes instead
        // of being fixed at build time.
        title.Bind(Avalonia.Controls.TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height24));
        title.SetFontSizeKey(FontKeys.Big);
        title.SetForegroundKey("Brush.TextPrimary");
        // The padded title sits in the star column 0, so the close button in the Auto column 1 is
        // pushed to the right edge.
        titleGrid.Children.Add(new Avalonia.Controls.Border
        {
            Padding = new Thickness(TitleInnerHorizontalPadding, TitleInnerVerticalPadding),
            Child = title
        });

        var closeButton = CreateCloseButton();
        Avalonia.Controls.Grid.SetColumn(closeButton, 1);
        titleGrid.Children.Add(closeButton);

        // The right padding is zero, so the close button keeps its own position at the drawer's
        // right edge while the other sides share HeaderInset.
        return new Avalonia.Controls.Border
        {
            Padding = new Thickness(HeaderInset, HeaderInset, 0, HeaderInset),
            Child = titleGrid
        };
    }

    private Control CreateCloseButton()
    {
        var closeButton = new Button
        {
            Variant = GalvaRiaButtonVariant.Icon,
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            IconKey = FigmaIconKeys.CommonClose24,
            IconSize = 16,
            IconFillColorKey = "Brush.IconSecondary",
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        SetIndicatorToolTip(closeButton, "关闭");
        // The click is marked handled before CloseRequested is raised, so ancestors do not also
        // process it; with no subscribers the null-conditional call does nothing.
        closeButton.Click += (_, e) =>
        {
            e.Handled = true;
            CloseRequested?.Invoke();
        };

        return closeButton;
    }

    /// <summary>
    /// Two equal star columns split the width between the buttons. The footer starts hidden, and
    /// RefreshSectionsCore shows it only in K-line catalog mode.
    /// </summary>
    private Control BuildFooter()
    {
        var footerGrid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,*"),
            ColumnSpacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm)
        };

        var indicatorManagementButton = BuildFooterButton("指标管理", OpenIndicatorWorkspace);
        footerGrid.Children.Add(indicatorManagementButton);

        var indicatorSquareButton = BuildFooterButton("指标广场", OpenIndicatorSquare);
        Avalonia.Controls.Grid.SetColumn(indicatorSquareButton, 1);
        footerGrid.Children.Add(indicatorSquareButton);

        return new Avalonia.Controls.Border
        {
            Padding = new Thickness(FooterInset),
            Child = footerGrid,
            IsVisible = false
        };
    }

    private Control BuildFooterButton(string text, Action onClick)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.Medium
        };
        textBlock.Bind(Avalonia.Controls.TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height16));
        textBlock.SetFontSizeKey(FontKeys.Small);
        textBlock.SetForegroundKey("Brush.TextPrimary");

        // A Border acts as the button: hovering swaps its background brush key, and Tapped is
        // marked handled before the supplied callback runs.
        var button = new Border
        {
            Height = FooterButtonHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(FooterButtonHorizontalPadding, 0),
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            Child = textBlock
        };
        button.SetBackgroundKey("Brush.SurfaceButtonBase");
        button.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);

        button.PointerEntered += (_, _) => button.SetBackgroundKey("Brush.SurfaceHover");
        button.PointerExited += (_, _) => button.SetBackgroundKey("Brush.SurfaceButtonBase");
        button.Tapped += (_, e) =>
        {
            e.Handled = true;
            onClick();
        };

        return button;
    }

    private void RefreshSections()
    {
        // Nothing is rebuilt while detached from the visual tree.
        if (!_isAttachedToVisualTree) {
            return;
        }

        // Bumping the version makes any already-posted request stale, and clearing the flag lets
        // the next RequestRefreshSections schedule again.
        _refreshSectionsScheduleVersion++;
        _refreshSectionsScheduled = false;
        RefreshSectionsCore();
    }

    private void RequestRefreshSections()
    {
        // While one post is pending, further requests return early, so a burst of calls produces a
        // single rebuild.
        if (!_isAttachedToVisualTree || _refreshSectionsScheduled) {
            return;
        }

        _refreshSectionsScheduled = true;
        // The posted callback captures this version to detect whether it has been superseded.
        var requestVersion = ++_refreshSectionsScheduleVersion;
        Dispatcher.UIThread.Post(() =>
        {
            // A mismatch means RefreshSections, or a newer request, ran after this post, so this
            // rebuild is skipped and the flag is left to that caller.
            if (requestVersion != _refreshSectionsScheduleVersion) {
                return;
            }

            _refreshSectionsScheduled = false;
            // Attachment is checked again because the control may have been detached between
            // posting and dispatch.
            if (_isAttachedToVisualTree) {
                RefreshSectionsCore();
            }
        }, DispatcherPriority.Loaded);
    }

    private void RefreshSectionsCore()
    {
        // Every visual and lookup is rebuilt from scratch, so drag state, sticky header, anchors
        // and all per-indicator caches are cleared first. The drag overlay is re-added straight
        // after clearing, so it is the first child of _sectionsHost.
        ResetFavoriteDragState();
        ResetStickySectionHeader();
        _sectionHeaderAnchors.Clear();
        _virtualizedSectionAnchors = [];
        _virtualizedListOffsetY = 0;
        _sectionsHost.Children.Clear();
        _sectionsHost.Children.Add(_favoriteDragOverlay);
        _sectionsNavigationHost.Children.Clear();
        _itemVisualsByIndicatorId.Clear();
        _detachedItemVisuals.Clear();
        _indicatorIdsByRow.Clear();
        _reorderGroupKeys.Clear();
        _customGroupEmptyStates.Clear();

        var isKlineMode = IsKlineCatalogMode;
        var isLibraryNavigationMode = IsLibraryNavigationMode;
        // Library navigation mode adds an Auto row above the viewport for the navigation bar;
        // otherwise the viewport fills a single star row.
        _sectionsShell.RowDefinitions = isLibraryNavigationMode
            ? new Avalonia.Controls.RowDefinitions("Auto,*")
            : new Avalonia.Controls.RowDefinitions("*");
        Avalonia.Controls.Grid.SetRow(_sectionsViewport, isLibraryNavigationMode ? 1 : 0);
        _footer.IsVisible = isKlineMode;

        if (isLibraryNavigationMode) {
            _sectionsNavigationHost.Children.Add(BuildLibraryNavigation());
        }

        var sections = BuildCatalogSections(
            GetCatalogCandidateIndicatorIds(),
            _activeIndicatorIds,
            _searchBox.Text);
        // The virtualized list is used only when there is at least one section and reordering is
        // disabled; reordering always uses the full StackPanel layout. The scroll viewer and list
        // box are toggled in opposite directions, so exactly one is visible.
        _isVirtualizedListActive = sections.Count > 0 && !IsIndicatorReorderEnabled;
        _sectionsScrollViewer!.IsVisible = !_isVirtualizedListActive;
        _virtualizedSectionsListBox.IsVisible = _isVirtualizedListActive;

        if (_isVirtualizedListActive) {
            // Section anchors are assigned inside BuildVirtualizedListEntries, and clearing the
            // selection before swapping ItemsSource keeps no old row selected.
            _virtualizedListEntries = BuildVirtualizedListEntries(sections);
            _virtualizedSectionsListBox.SelectedItem = null;
            _virtualizedSectionsListBox.ItemsSource = _virtualizedListEntries;
            ScheduleStickySectionHeaderUpdate();
            return;
        }

        // On the non-virtualized path, entries and anchors are emptied and the list box gets an
        // empty source, so it holds no stale rows.
        _virtualizedListEntries = [];
        _virtualizedSectionAnchors = [];
        _virtualizedSectionsListBox.ItemsSource = Array.Empty<IndicatorListEntry>();

        if (sections.Count == 0) {
            // Whitespace-only search text counts as no search, so it shows the selection message
            // rather than the search-result message.
            var isSearchResultEmpty = !string.IsNullOrWhiteSpace(_searchBox.Text);
            _emptyStateContent.Text = isSearchResultEmpty
                ? EmptyIndicatorSearchMessage
                : EmptyIndicatorSelectionMessage;
            _emptyStateContent.IconKey = isSearchResultEmpty
                ? FigmaIconKeys.SpecialEmptyState80
                : FigmaIconKeys.SpecialSearchHistoryEmptyState80;
            Avalonia.Controls.Grid.SetRow(_emptyStateContent, 0);
            _sectionsHost.Children.Add(_emptyStateContent);
            ScheduleStickySectionHeaderUpdate();
            return;
        }

        var sectionStackPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Top
        };
        sectionStackPanel.SetSpacingMetric(ComponentMetricKeys.GapMd);
        // Dividers go only between sections: three sections give the children S0, divider, S1,
        // divider, S2.
        for (var index = 0; index < sections.Count; index++) {
            if (index > 0) {
                sectionStackPanel.Children.Add(BuildSectionDivider());
            }

            sectionStackPanel.Children.Add(BuildSection(sections[index]));
        }

        Avalonia.Controls.Grid.SetRow(sectionStackPanel, 0);
        _sectionsHost.Children.Add(sectionStackPanel);
        ScheduleStickySectionHeaderUpdate();
    }

    private ListBox BuildVirtualizedSectionsListBox()
    {
        // The ListBox is used for virtualization only. Every selection is cleared at once, and
        // item backgrounds stay transparent in every interaction state, so each row draws its own
        // visuals.
        var listBox = new ListBox
        {
            SelectionMode = SelectionMode.Single,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsVisible = false,
            ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel>(
                () => new FxVirtualizingStackPanel())
        };
        listBox.SetBackgroundKey("Brush.Transparent");
        listBox.BorderThickness = new Thickness(0);
        listBox.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone);
        ScrollViewer.SetHorizontalScrollBarVisibility(listBox, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(listBox, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        // Passing false as the second argument turns off template recycling, so every realized
        // entry is built fresh by BuildVirtualizedListEntry.
        listBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<IndicatorListEntry>(
            (IndicatorListEntry entry, Avalonia.Controls.INameScope _) => BuildVirtualizedListEntry(entry),
            false);
        // Setting SelectedItem back to null whenever selection changes means a click never leaves
        // a row selected.
        listBox.SelectionChanged += (_, _) => listBox.SelectedItem = null;

        // Adds a transparent background for the ContentPresenter inside the ListBoxItem template
        // under one pseudo-class, so that state cannot paint a background behind the row either.
        void AddTransparentItemContainerBackgroundStyle(ListBox target, string pseudoClass)
        {
            target.Styles.Add(new Avalonia.Styling.Style(selector =>
                    selector.OfType<ListBoxItem>()
                        .Class(pseudoClass)
                        .Template()
                        .OfType<ContentPresenter>())
                {
                    Setters =
                    {
                        new Setter(
                            TemplatedControl.BackgroundProperty,
                            new DynamicResourceExtension("Brush.Transparent"))
                    }
                });
        }

        // The base item style clears the hover, pressed and selected brushes, removes padding and
        // the minimum height, and stretches content. Row height then comes only from the
        // fixed-height grid that each template builds.
        listBox.Styles.Add(new Avalonia.Styling.Style(selector => selector.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(FxItemState.HoverBackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(FxItemState.PressedBackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(FxItemState.SelectedBackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(FxItemState.SelectedHoverBackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Avalonia.Layout.Layoutable.MinHeightProperty, 0d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        listBox.Styles.Add(new Avalonia.Styling.Style(selector =>
                selector.OfType<ListBoxItem>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(
                    TemplatedControl.BackgroundProperty,
                    new DynamicResourceExtension("Brush.Transparent"))
            }
        });
        AddTransparentItemContainerBackgroundStyle(listBox, ":focus-visible");
        AddTransparentItemContainerBackgroundStyle(listBox, ":pointerover");
        AddTransparentItemContainerBackgroundStyle(listBox, ":pressed");
        AddTransparentItemContainerBackgroundStyle(listBox, ":selected");
        AddTransparentItemContainerBackgroundStyle(listBox, ":selected:pointerover");
        return listBox;
    }

    internal void SetEditorSnapshot(
        IndicatorCatalogSnapshot snapshot,
        string? selectedIndicatorId)
    {
        // Throws on a null snapshot or outside editor picker mode. A null selected id becomes the
        // empty string and any other id is trimmed; the rebuild is posted, so repeated calls merge
        // into one.
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!IsEditorPickerMode) {
            throw new InvalidOperationException("只有编辑器选择模式可以设置编辑器目录快照。");
        }

        LoadCatalogSnapshot(snapshot);
        _editorSelectedIndicatorId = selectedIndicatorId?.Trim() ?? string.Empty;
        EnsureEditorNavigationSelection();
        RequestRefreshSections();
    }

    internal void FocusSearchBox()
    {
        // Focusing and then selecting all means the next keystroke replaces the current query.
        _searchBox.Focus(Avalonia.Input.NavigationMethod.Unspecified);
        _searchBox.SelectAll();
    }

    /// <summary>把分区状态展平为 ListBox 虚拟化用的列表项，供侧栏滚动时按需生成行。</summary>
    private IReadOnlyList<IndicatorListEntry> BuildVirtualizedListEntries(
        IReadOnlyList<IndicatorSelectorSectionState> sections)
    {
        // Flattening rules: each section adds a header entry, and only the first header has no top
        // divider. A collapsed section adds nothing more, an expanded empty one adds one
        // EmptyState entry, and any other section adds one Indicator entry per item.
        var entries = new List<IndicatorListEntry>();
        for (var index = 0; index < sections.Count; index++) {
            var section = sections[index];
            entries.Add(new IndicatorListEntry(
                IndicatorListEntryKind.SectionHeader,
                section,
                null,
                HasTopDivider: index > 0));

            if (!section.IsExpanded) {
                continue;
            }

            if (section.IsEmpty) {
                entries.Add(new IndicatorListEntry(
                    IndicatorListEntryKind.EmptyState,
                    section,
                    null,
                    HasTopDivider: false));
                continue;
            }

            foreach (var item in section.Items) {
                entries.Add(new IndicatorListEntry(
                    IndicatorListEntryKind.Indicator,
                    null,
                    item));
            }
        }

        for (var index = 0; index < entries.Count - 1; index++) {
            var current = entries[index];
            var next = entries[index + 1];
            if (current.Kind == IndicatorListEntryKind.SectionHeader ||
                (next.Kind == IndicatorListEntryKind.SectionHeader && next.HasTopDivider)) {
                entries[index] = current with { HasSectionSpacingAfter = true };
            }
        }

        // Anchors are computed from the finished list, after the spacing pass has replaced the
        // flagged entries.
        _virtualizedSectionAnchors = BuildVirtualizedSectionAnchors(entries);
        return entries;
    }

    private static IReadOnlyList<IndicatorVirtualizedSectionAnchor> BuildVirtualizedSectionAnchors(
        IReadOnlyList<IndicatorListEntry> entries)
    {
        var anchors = new List<IndicatorVirtualizedSectionAnchor>();
        // offsetY is the running sum of every earlier entry's height. For a header with a top
        // divider, its anchor is that sum plus 1 + Doubles.GapMd; for example, entries summing to
        // 200 before the second header give an anchor of 201 + Doubles.GapMd.
        var offsetY = 0d;
        foreach (var entry in entries) {
            if (entry.Kind == IndicatorListEntryKind.SectionHeader && entry.Section is not null) {
                anchors.Add(new IndicatorVirtualizedSectionAnchor(
                    entry.Section,
                    offsetY + (entry.HasTopDivider ? 1 + Doubles.GapMd : 0)));
            }

            offsetY += GetVirtualizedListEntryHeight(entry);
        }

        return anchors;
    }

    /// <summary>虚拟化侧面板条目的模板：在列表项内容下保留和普通分区布局一致的间距。</summary>
    private Control BuildVirtualizedListEntry(IndicatorListEntry entry)
    {
        // A null entry yields an empty border rather than throwing inside the template.
        if (entry is null) {
            return new Avalonia.Controls.Border();
        }

        // The item's active flag is re-read from IsIndicatorActive each time a row is realized,
        // via a record copy, so rows show the current active set. A kind whose payload is null
        // falls through to an empty border.
        Control content = entry.Kind switch
        {
            IndicatorListEntryKind.SectionHeader when entry.Section is not null =>
                BuildSectionHeader(entry.Section, entry.HasTopDivider),
            IndicatorListEntryKind.Indicator when entry.Item is not null =>
                BuildIndicatorItem(entry.Item with
                {
                    IsActive = IsIndicatorActive(entry.Item.IndicatorId)
                }),
            IndicatorListEntryKind.EmptyState when entry.Section is not null =>
                BuildSectionEmptyState(entry.Section),
            _ => new Avalonia.Controls.Border()
        };
        // The row is a fixed-height grid of a content row plus a spacing row: content 32 and
        // spacing 8 give a height of 40 with the rows "32,8".
        var contentHeight = GetVirtualizedListEntryContentHeight(entry);
        var spacingHeight = GetVirtualizedListEntrySpacing(entry);
        var itemGrid = new Avalonia.Controls.Grid
        {
            Height = contentHeight + spacingHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            RowDefinitions = new Avalonia.Controls.RowDefinitions($"{contentHeight},{spacingHeight}")
        };
        Avalonia.Controls.Grid.SetRow(content, 0);
        itemGrid.Children.Add(content);

        // The spacer is transparent and not hit-testable, so the gap takes no pointer input and
        // only reserves space.
        var spacer = new Avalonia.Controls.Border
        {
            Height = spacingHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = false
        };
        spacer.SetBackgroundKey("Brush.Transparent");
        Avalonia.Controls.Grid.SetRow(spacer, 1);
        itemGrid.Children.Add(spacer);
        return itemGrid;
    }
}
