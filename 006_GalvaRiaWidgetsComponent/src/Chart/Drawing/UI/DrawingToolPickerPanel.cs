/*
 * Builds a fixed-width popup panel for picking drawing tools: a category tab bar on top, a
 * scrollable stack of sections (the favorites section first, then one per catalog group), and a
 * canvas overlay that ignores hit tests and spans both rows to carry a drag ghost. Selecting a
 * tool, toggling a favorite and reordering favorites are not applied here; they are reported
 * through the three constructor callbacks, and UpdateFavoriteTools rebuilds the sections when it
 * gets a different list. Tabs and scrolling follow each other both ways: picking a tab scrolls to
 * that section's header, and scrolling moves the selected tab. Two flags, _isSynchronizingCategory
 * and _isCategorySelectionPinned, stop these two paths from triggering each other. Favorite items
 * can be reordered by press-and-drag, with a movement threshold, a live reflow preview and
 * auto-scroll near the viewport edges; all drag state lives in the _favoriteDrag* fields and
 * ResetFavoriteDragState clears it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

internal sealed class DrawingToolPickerPanel : FxBorder
{
    /// <summary>
    /// Cursors are created once and shared by every instance. The hand cursor is the resting cursor
    /// of every item and is put back after a drag; DragMove marks a pointer over the favorites
    /// grid, and No marks one outside it.
    /// </summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor DragMoveCursor = new(StandardCursorType.DragMove);
    private static readonly Cursor InvalidDropCursor = new(StandardCursorType.No);
    private const double PanelWidth = 320;
    private const double ScrollMaxHeight = 420;
    /// <summary>
    /// Distance in pixels the pointer must move from the press point on either axis before a
    /// favorites press becomes a drag; a smaller move still counts as a click when the button is
    /// released.
    /// </summary>
    private const double DragStartThreshold = 6;
    /// <summary>
    /// Within 24 px of the viewport's top or bottom edge, each pointer move during a drag scrolls
    /// by DragAutoScrollStep (12 px).
    /// </summary>
    private const double DragAutoScrollThreshold = 24;
    private const double DragAutoScrollStep = 12;
    private const double DraggingItemOpacity = 0.35;
    private const double DragGhostOpacity = 0.8;
    private const int ToolColumnCount = 2;
    private const double ToolItemHeight = 31;
    private const double ToolIconSide = 16;
    private const double FavoriteButtonSide = 20;
    private const double FavoriteIconSide = 14;
    /// <summary>
    /// The scroll-spy line sits this fraction down the viewport. For example, offset 300 with a 420
    /// px viewport puts the line at 300 + 84 = 384 in content coordinates.
    /// </summary>
    private const double ScrollSpyActivationRatio = 0.2;
    /// <summary>
    /// An offset within 1 px of the scroll maximum counts as scrolled to the end, which selects the
    /// last category.
    /// </summary>
    private const double ScrollEndTolerance = 1;
    private readonly Action<DrawingToolType> _onSelect;
    private readonly Action<DrawingToolType, bool> _onFavoriteChanged;
    private readonly Action<IReadOnlyList<DrawingToolType>> _onFavoriteOrderChanged;
    private readonly FxOverflowTabBar _categoryTabs;
    private readonly FxScrollViewer _scrollViewer;
    private readonly FxStackPanel _sectionsHost;
    /// <summary>
    /// Maps a group name to its header host, compared ordinally; BuildSections clears and refills
    /// it, and ScrollToCategory and the scroll spy read it.
    /// </summary>
    private readonly Dictionary<string, Control> _sectionHeaders = new(StringComparer.Ordinal);
    private readonly FxCanvas _favoriteDragOverlay;
    /// <summary>
    /// The favorites name comes first, then the catalog group names in catalog order. The same list
    /// is the tab bar's ItemsSource, so a tab's SelectedItem is one of these strings, and [^1] is
    /// the last section.
    /// </summary>
    private readonly IReadOnlyList<string> _categoryNames;
    /// <summary>
    /// Always the normalized list. It is replaced, never mutated, and its indexes match the cell
    /// order AddSection gives the favorites grid, which is what drag indexes refer to.
    /// </summary>
    private IReadOnlyList<DrawingToolType> _favoriteToolTypes;
    /// <summary>
    /// Stays null when there are no favorites, because the empty-state row replaces the grid. Every
    /// rebuild resets it.
    /// </summary>
    private FxGrid? _favoriteToolGrid;
    /// <summary>
    /// Set on the left-button press of a favorite item, before any drag starts;
    /// _isFavoriteDragActive becomes true only once the movement threshold is passed.
    /// </summary>
    private FxBorder? _favoriteDragSource;
    private FxBorder? _favoriteDragGhost;
    private IPointer? _favoriteDragPointer;
    private Point _favoriteDragStartPoint;
    /// <summary>
    /// The press position inside the item, so the ghost keeps the same grab point under the pointer
    /// while it follows.
    /// </summary>
    private Point _favoriteDragPointerOffset;
    /// <summary>
    /// Both indexes are -1 when no press is pending. A target of -1 during a drag means the pointer
    /// is outside the favorites grid.
    /// </summary>
    private int _favoriteDragSourceIndex = -1;
    private int _favoriteDragTargetIndex = -1;
    private bool _isFavoriteDragActive;
    /// <summary>
    /// Raised around code-driven changes to the offset or the selected tab, so the events those
    /// changes raise do not feed back into each other.
    /// </summary>
    private bool _isSynchronizingCategory;
    /// <summary>
    /// Set when a scroll to a category is requested, so the scroll spy cannot override the chosen
    /// tab while the deferred scroll settles. Only user input on the scroll viewer clears it,
    /// through ReleaseCategorySelectionPin.
    /// </summary>
    private bool _isCategorySelectionPinned;
    /// <summary>
    /// Starts at the favorites category to match the tab bar's SelectedIndex 0.
    /// </summary>
    private string _currentCategoryName = "收藏";

    public DrawingToolPickerPanel(
        IReadOnlyList<DrawingToolType> favoriteToolTypes,
        Action<DrawingToolType> onSelect,
        Action<DrawingToolType, bool> onFavoriteChanged,
        Action<IReadOnlyList<DrawingToolType>> onFavoriteOrderChanged)
    {
        // Stores the catalog-normalized form, so the SequenceEqual check in UpdateFavoriteTools
        // compares two normalized lists.
        _favoriteToolTypes = DrawingToolGroupCatalog.NormalizeFavoriteToolTypes(favoriteToolTypes);
        _onSelect = onSelect;
        _onFavoriteChanged = onFavoriteChanged;
        _onFavoriteOrderChanged = onFavoriteOrderChanged;
        _categoryNames =
        [
            "收藏",
            .. DrawingToolGroupCatalog.AllToolGroups.Select(group => group.GroupName)
        ];

        Width = PanelWidth;
        this.SetBackgroundKey("Brush.Menu.Background");
        this.SetBorderBrushKey("Brush.Border04");
        this.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        this.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        this.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        GalvaRiaAutomation.SetControl(
            this,
            "画线选择",
            "按分类浏览并收藏画线工具",
            AutomationControlType.Pane);

        // With overflow disabled, every category tab stays in the bar. Because ItemsSource is
        // _categoryNames, the selection handler can read SelectedItem as a string.
        _categoryTabs = new FxOverflowTabBar
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Variant = FxOverflowTabBarVariant.ModulePrimaryNavigation,
            ItemsSource = _categoryNames,
            SelectedIndex = 0,
            IsOverflowEnabled = false,
            ShowSeparators = true,
        };
        _categoryTabs.SetBackgroundKey("Brush.Menu.Background");
        _categoryTabs.SelectionChanged += OnCategorySelectionChanged;

        _sectionsHost = new FxStackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _sectionsHost.SetBackgroundKey("Brush.Menu.Background");
        // The vertical bar is always visible and never auto-hides. Focus changes do not move the
        // offset on their own, so only explicit scrolling and ScrollToCategory change it.
        _scrollViewer = new FxScrollViewer
        {
            MaxHeight = ScrollMaxHeight,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            AllowAutoHide = false,
            BringIntoViewOnFocusChange = false,
            Styles =
            {
                new Style(selector => selector
                    .OfType<ScrollViewer>()
                    .Template()
                    .OfType<ScrollContentPresenter>()
                    .Name("PART_ContentPresenter"))
                {
                    Setters = { new Setter(Grid.ColumnSpanProperty, 2) }
                }
            },
            Content = _sectionsHost
        };
        _scrollViewer.SetBackgroundKey("Brush.Menu.Background");
        _scrollViewer.ScrollChanged += OnScrollChanged;
        // These three handlers tunnel and also receive handled events, because the item handlers
        // mark presses as handled. A press on any tool must still release the category pin.
        _scrollViewer.AddHandler(
            InputElement.PointerPressedEvent,
            OnScrollViewerPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _scrollViewer.AddHandler(
            InputElement.PointerWheelChangedEvent,
            OnScrollViewerPointerWheelChanged,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _scrollViewer.AddHandler(
            InputElement.KeyDownEvent,
            OnScrollViewerKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);

        // The overlay never takes hit tests, so the ghost drawn on it cannot intercept pointer
        // events meant for the items underneath.
        _favoriteDragOverlay = new FxCanvas
        {
            IsHitTestVisible = false,
            ZIndex = 10,
        };

        var mainLayout = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                _categoryTabs,
                _scrollViewer,
                _favoriteDragOverlay
            },
        };
        mainLayout.SetBackgroundKey("Brush.Menu.Background");
        Grid.SetRow(_categoryTabs, 0);
        Grid.SetRow(_scrollViewer, 1);
        // Spanning both rows lets the ghost move over the tab bar as well as the list. Ghost
        // coordinates are overlay coordinates.
        Grid.SetRowSpan(_favoriteDragOverlay, 2);
        Child = mainLayout;

        BuildSections();
    }

    public void UpdateFavoriteTools(IReadOnlyList<DrawingToolType> favoriteToolTypes)
    {
        // Any pending press or drag refers to item controls that a rebuild would discard, so it is
        // cancelled first and the pointer capture released, even when the list turns out
        // unchanged.
        ResetFavoriteDragState(releasePointer: true);
        var normalized = DrawingToolGroupCatalog.NormalizeFavoriteToolTypes(favoriteToolTypes);
        // An unchanged list keeps the existing controls and scroll position.
        if (_favoriteToolTypes.SequenceEqual(normalized))
        {
            return;
        }

        _favoriteToolTypes = normalized;
        BuildSections();
        // Header positions change after a rebuild, so the view scrolls back to the current
        // category; this also pins the scroll spy.
        ScrollToCategory(_currentCategoryName);
    }

    /// <summary>
    /// Rebuilds every section from scratch. The favorites section shows an empty-state row and
    /// hides favorited stars until hover; catalog sections keep the star visible on tools that are
    /// already favorites.
    /// </summary>
    private void BuildSections()
    {
        _sectionsHost.Children.Clear();
        _sectionHeaders.Clear();
        _favoriteToolGrid = null;
        // One set gives each tool's favorite state in every section without searching the list
        // again.
        var favoriteSet = _favoriteToolTypes.ToHashSet();

        AddSection(
            "收藏",
            _favoriteToolTypes.Select(toolType =>
                (toolType, DrawingToolGroupCatalog.ResolveDisplayName(toolType))),
            favoriteSet,
            showEmptyState: true,
            keepSavedActionVisible: false);
        foreach (var (groupName, tools) in DrawingToolGroupCatalog.AllToolGroups)
        {
            AddSection(groupName, tools, favoriteSet, showEmptyState: false, keepSavedActionVisible: true);
        }

        // 保留滚动导航的最终滚动空间，使“其他”分类可以独立停靠到顶部。
        _sectionsHost.Children.Add(new FxBorder
        {
            Height = ToolItemHeight
        });
    }

    /// <summary>
    /// Adds a header host registered in _sectionHeaders and then either the empty-state row or a
    /// two-column grid of tool items. For the favorites section, the grid is kept in
    /// _favoriteToolGrid for dragging.
    /// </summary>
    private void AddSection(
        string groupName,
        IEnumerable<(DrawingToolType ToolType, string Name)> tools,
        IReadOnlySet<DrawingToolType> favoriteSet,
        bool showEmptyState,
        bool keepSavedActionVisible)
    {
        // Being the favorites section is decided only by the group name, compared ordinally.
        var isFavoriteSection = string.Equals(groupName, "收藏", StringComparison.Ordinal);
        Control headerContent = new FxTextBlock
        {
            Text = groupName
        }
            .WithForegroundKey("Brush.TextTertiary")
            .WithFontSizeKey(
                FxComponentThemeTokens.MetricKey(
                    "avalonia.navigation.moduleTertiaryTabBar",
                    "FontSize"));
        ((FxTextBlock)headerContent).FontWeight = FontWeight.SemiBold;
        // Only the favorites header adds the second text block after the group name.
        if (isFavoriteSection)
        {
            headerContent = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    headerContent,
                    new FxTextBlock
                    {
                        Text = "（可拖动调整顺序）",
                        FontWeight = FontWeight.Normal
                    }
                        .WithForegroundKey("Brush.TextTertiary")
                        .WithFontSizeKey(
                            FxComponentThemeTokens.MetricKey(
                                "avalonia.navigation.moduleTertiaryTabBar",
                                "FontSize"))
                }
            }.WithSpacingMetric(ComponentMetricKeys.GapXs);
        }

        // The header host, not the inner text, is what ScrollToCategory and the scroll spy measure
        // positions from.
        var headerHost = new FxBorder
        {
            Tag = $"drawing-group:{groupName}",
            Child = headerContent
        }.WithPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm);

        // The indexer overwrites, so if two groups shared a name the later header would be the
        // scroll target.
        _sectionHeaders[groupName] = headerHost;
        _sectionsHost.Children.Add(headerHost);

        var toolList = tools.ToList();
        // Only the favorites section shows a placeholder. It returns before a grid exists, so
        // _favoriteToolGrid stays null. An empty catalog group gets its header and a grid with no
        // rows.
        if (toolList.Count == 0 && showEmptyState)
        {
            _sectionsHost.Children.Add(new FxBorder
            {
                Height = ToolItemHeight,
                Child = new FxTextBlock
                {
                    Text = "暂无收藏画线",
                    Variant = FxTextBlockVariant.Description,
                    VerticalAlignment = VerticalAlignment.Center
                }
                    .WithForegroundKey("Brush.TextTertiary")
                    .WithFontSizeKey(FontKeys.Smaller)
            }.WithPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone));
            return;
        }

        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        // Ceiling division for rows: 5 tools give (5 + 1) / 2 = 3 rows, and 4 tools give 5 / 2 =
        // 2.
        for (var row = 0; row < (toolList.Count + ToolColumnCount - 1) / ToolColumnCount; row++)
        {
            grid.RowDefinitions!.Add(new RowDefinition(GridLength.Auto));
        }

        for (var index = 0; index < toolList.Count; index++)
        {
            var (toolType, name) = toolList[index];
            var item = CreateToolItem(
                toolType,
                name,
                favoriteSet.Contains(toolType),
                keepSavedActionVisible,
                isFavoriteSection,
                index);
            // Cells fill row by row: index 4 lands in column 0, row 2. ApplyFavoriteVisualOrder
            // repeats this arithmetic, and FindNearestFavoriteSlotIndex reverses it.
            Grid.SetColumn(item, index % ToolColumnCount);
            Grid.SetRow(item, index / ToolColumnCount);
            grid.Children.Add(item);
        }

        _sectionsHost.Children.Add(grid);
        if (isFavoriteSection)
        {
            _favoriteToolGrid = grid;
        }
    }

    /// <summary>
    /// Builds one row: icon, trimmed label and star button inside a hoverable border whose Tag is
    /// the tool type. sectionIndex is the item's position in its section; only favorite items use
    /// it, as their drag source index.
    /// </summary>
    private Control CreateToolItem(
        DrawingToolType toolType,
        string name,
        bool isFavorite,
        bool keepSavedActionVisible,
        bool isFavoriteSection,
        int sectionIndex)
    {
        // The star stays visible only for a favorited tool in a catalog section. In the favorites
        // section, and for tools that are not favorites, it appears only on hover.
        var isFavoriteActionPersistent = isFavorite && keepSavedActionVisible;
        var icon = new GalvaRiaIcon(DrawingToolIconResolver.Resolve(toolType))
        {
            SizePattern = IconSizePattern.Large,
            FillColorKey = "Brush.IconSecondary",
            Width = ToolIconSide,
            Height = ToolIconSide,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        var label = new FxTextBlock
        {
            Text = name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        }
            .WithForegroundKey("Brush.TextSecondary")
            .WithFontSizeKey(FontKeys.Smaller);

        // The hidden star is fully transparent and ignores hit tests, so it cannot be clicked
        // while invisible. It is not focusable, so keyboard focus skips it.
        var favoriteButton = new FxButton
        {
            Width = FavoriteButtonSide,
            Height = FavoriteButtonSide,
            MinWidth = FavoriteButtonSide,
            MinHeight = FavoriteButtonSide,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = isFavorite
                ? FigmaIconKeys.FillStar24
                : FigmaIconKeys.CommonStar24,
            IconSize = FavoriteIconSide,
            IconFillColorKey = "Brush.IconSecondary",
            IsIconHighlightEnabled = true,
            Opacity = isFavoriteActionPersistent ? 1 : 0,
            IsHitTestVisible = isFavoriteActionPersistent,
            Focusable = false,
            Tag = $"drawing-favorite:{toolType}"
        };
        var favoriteActionName = isFavorite ? "取消收藏" : "收藏";
        ToolTip.SetTip(favoriteButton, $"{favoriteActionName} {name}");
        GalvaRiaAutomation.SetControl(
            favoriteButton,
            $"{favoriteActionName} {name}",
            "调整外部画线栏中的快捷线型",
            AutomationControlType.Button);
        // Reports the opposite of the state captured when the item was built. The icon and text
        // update only after a rebuild. Marking the event handled keeps the click from counting as
        // an item selection.
        favoriteButton.Click += (_, e) =>
        {
            e.Handled = true;
            _onFavoriteChanged(toolType, !isFavorite);
        };

        var content = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                icon,
                label,
                favoriteButton
            }
        }.WithColumnSpacingMetric(ComponentMetricKeys.GapXs);
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(label, 1);
        Grid.SetColumn(favoriteButton, 2);

        var itemHost = new FxBorder
        {
            Height = ToolItemHeight,
            Cursor = HandCursor,
            Tag = toolType,
            Child = content
        };
        itemHost.WithPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone)
            .WithCornerRadiusMetric(ComponentMetricKeys.RadiusSm)
            .WithBackgroundKey("Brush.Transparent");
        // The drag source keeps its placeholder look during an active drag, so hover changes are
        // skipped for it. ResetFavoriteDragState restores the hover look afterwards.
        itemHost.PointerEntered += (_, _) =>
        {
            if (_isFavoriteDragActive && ReferenceEquals(_favoriteDragSource, itemHost))
            {
                return;
            }

            itemHost.SetBackgroundKey("Brush.SurfaceHover");
            favoriteButton.Opacity = 1;
            favoriteButton.IsHitTestVisible = true;
        };
        itemHost.PointerExited += (_, _) =>
        {
            if (_isFavoriteDragActive && ReferenceEquals(_favoriteDragSource, itemHost))
            {
                return;
            }

            itemHost.SetBackgroundKey("Brush.Transparent");
            favoriteButton.Opacity = isFavoriteActionPersistent ? 1 : 0;
            favoriteButton.IsHitTestVisible = isFavoriteActionPersistent;
        };

        if (isFavoriteSection)
        {
            ConfigureFavoriteItemInteraction(itemHost, favoriteButton, toolType, name, sectionIndex);
            GalvaRiaAutomation.SetControl(
                itemHost,
                name,
                "单击选择该画线工具，按住拖动可调整收藏顺序",
                AutomationControlType.ListItem);
        }
        else
        {
            // Catalog items select on a left-button press, not on release. Presses that start on
            // the star are left to the button.
            itemHost.AddHandler(
                InputElement.PointerPressedEvent,
                (_, e) =>
                {
                    if (!e.GetCurrentPoint(itemHost).Properties.IsLeftButtonPressed ||
                        IsFavoriteButtonSource(e.Source, favoriteButton))
                    {
                        return;
                    }

                    e.Handled = true;
                    // Posting defers the callback until the current input event has finished
                    // dispatching.
                    Dispatcher.UIThread.Post(() => _onSelect(toolType));
                },
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            GalvaRiaAutomation.SetControl(itemHost, name, "选择该画线工具", AutomationControlType.ListItem);
        }
        return itemHost;
    }

    /// <summary>
    /// A press records a pending drag and captures the pointer. A move beyond the threshold starts
    /// the drag visuals. A release either commits a reorder or, if no drag started, selects the
    /// tool. Losing capture cancels everything.
    /// </summary>
    private void ConfigureFavoriteItemInteraction(
        FxBorder itemHost,
        FxButton favoriteButton,
        DrawingToolType toolType,
        string toolName,
        int sectionIndex)
    {
        itemHost.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                if (!e.GetCurrentPoint(itemHost).Properties.IsLeftButtonPressed ||
                    IsFavoriteButtonSource(e.Source, favoriteButton))
                {
                    return;
                }

                // Clears any earlier pending press before this item becomes the drag source.
                ResetFavoriteDragState(releasePointer: true);
                _favoriteDragSource = itemHost;
                _favoriteDragPointer = e.Pointer;
                _favoriteDragStartPoint = e.GetPosition(itemHost);
                _favoriteDragPointerOffset = _favoriteDragStartPoint;
                _favoriteDragSourceIndex = sectionIndex;
                _favoriteDragTargetIndex = sectionIndex;
                // Capture keeps move and release events coming to this item after the pointer
                // leaves it, which the handlers below depend on.
                e.Pointer.Capture(itemHost);
                e.Handled = true;
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);

        itemHost.AddHandler(
            InputElement.PointerMovedEvent,
            (_, e) =>
            {
                // Only the item that started the press, with the same pointer, handles moves.
                if (!ReferenceEquals(_favoriteDragSource, itemHost) ||
                    !ReferenceEquals(_favoriteDragPointer, e.Pointer))
                {
                    return;
                }

                // If the left button is no longer down, the release was missed, so the pending
                // press is dropped.
                if (!e.GetCurrentPoint(itemHost).Properties.IsLeftButtonPressed)
                {
                    ResetFavoriteDragState(releasePointer: true);
                    return;
                }

                // Below the threshold, the move is swallowed and the press stays a possible click.
                if (!_isFavoriteDragActive)
                {
                    var delta = e.GetPosition(itemHost) - _favoriteDragStartPoint;
                    if (Math.Abs(delta.X) < DragStartThreshold &&
                        Math.Abs(delta.Y) < DragStartThreshold)
                    {
                        e.Handled = true;
                        return;
                    }

                    _isFavoriteDragActive = true;
                    itemHost.Opacity = DraggingItemOpacity;
                    BeginFavoriteDragVisual(itemHost, toolType, toolName);
                    // Previewing at the source index leaves the order as it is, but turns the
                    // source cell into the highlighted placeholder.
                    ApplyFavoriteDropPreview(_favoriteDragSourceIndex);
                }

                UpdateFavoriteDragGhost(e);
                UpdateFavoriteDragTarget(e);
                e.Handled = true;
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);

        itemHost.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, e) =>
            {
                if (!ReferenceEquals(_favoriteDragSource, itemHost) ||
                    !ReferenceEquals(_favoriteDragPointer, e.Pointer))
                {
                    return;
                }

                // These values are read before the reset, because the reset sets them back to -1
                // and false.
                var isDragging = _isFavoriteDragActive;
                var sourceIndex = _favoriteDragSourceIndex;
                var targetIndex = _favoriteDragTargetIndex;
                ResetFavoriteDragState(releasePointer: true);
                e.Handled = true;

                if (isDragging)
                {
                    // A target of -1 (released outside the grid) or the source's own slot ends the
                    // drag without a reorder.
                    if (targetIndex >= 0 && targetIndex != sourceIndex)
                    {
                        CommitFavoriteReorder(sourceIndex, targetIndex);
                    }

                    return;
                }

                // A press that never passed the threshold is a click; favorite items select on
                // release, unlike catalog items.
                Dispatcher.UIThread.Post(() => _onSelect(toolType));
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // Capture is already gone here, so the reset must not try to release it again.
        itemHost.PointerCaptureLost += (_, _) =>
        {
            if (ReferenceEquals(_favoriteDragSource, itemHost))
            {
                ResetFavoriteDragState(releasePointer: false);
            }
        };
    }

    /// <summary>
    /// The ghost takes the source's current size and starts at the source's top-left corner in
    /// overlay coordinates. After that, UpdateFavoriteDragGhost moves it with the pointer.
    /// </summary>
    private void BeginFavoriteDragVisual(
        FxBorder source,
        DrawingToolType toolType,
        string toolName)
    {
        _favoriteDragGhost = BuildFavoriteDragGhost(
            toolType,
            toolName,
            source.Bounds.Width,
            source.Bounds.Height);
        _favoriteDragOverlay.Children.Add(_favoriteDragGhost);

        // TranslatePoint gives null when the two visuals share no common ancestor. The ghost is
        // then left unpositioned until the next move.
        if (source.TranslatePoint(new Point(0, 0), _favoriteDragOverlay) is { } position)
        {
            SetFavoriteDragGhostPosition(position.X, position.Y);
        }
    }

    /// <summary>
    /// Copies the item's icon and label, without the star, onto a semi-transparent bordered surface
    /// that ignores hit tests.
    /// </summary>
    private static FxBorder BuildFavoriteDragGhost(
        DrawingToolType toolType,
        string toolName,
        double width,
        double height)
    {
        var icon = new GalvaRiaIcon(DrawingToolIconResolver.Resolve(toolType))
        {
            SizePattern = IconSizePattern.Large,
            FillColorKey = "Brush.IconSecondary",
            Width = ToolIconSide,
            Height = ToolIconSide,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        var label = new FxTextBlock
        {
            Text = toolName,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        }
            .WithForegroundKey("Brush.TextPrimary")
            .WithFontSizeKey(FontKeys.Smaller);
        var content = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children = { icon, label }
        }.WithColumnSpacingMetric(ComponentMetricKeys.GapXs);
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(label, 1);

        var ghost = new FxBorder
        {
            Width = width,
            Height = height,
            Opacity = DragGhostOpacity,
            IsHitTestVisible = false,
            Child = content,
            ZIndex = 20
        };
        ghost.WithPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone)
            .WithCornerRadiusMetric(ComponentMetricKeys.RadiusSm)
            .WithBackgroundKey("Brush.Menu.Background")
            .WithBorderBrushKey("Brush.Border12")
            .WithBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        return ghost;
    }

    /// <summary>
    /// Keeps the grab point under the pointer. Grabbed at (40, 10) with the pointer at (200, 150)
    /// in the overlay, the ghost's requested top-left is (160, 140) before clamping.
    /// </summary>
    private void UpdateFavoriteDragGhost(PointerEventArgs e)
    {
        if (_favoriteDragGhost is null)
        {
            return;
        }

        var pointInOverlay = e.GetPosition(_favoriteDragOverlay);
        SetFavoriteDragGhostPosition(
            pointInOverlay.X - _favoriteDragPointerOffset.X,
            pointInOverlay.Y - _favoriteDragPointerOffset.Y);
    }

    /// <summary>
    /// Keeps the ghost fully inside the overlay. With an overlay 320 wide and a ghost 150 wide,
    /// left is clamped to 0..170. Before the overlay has a size, the upper bound equals the
    /// requested value, so only negative values are corrected, to 0.
    /// </summary>
    private void SetFavoriteDragGhostPosition(double desiredLeft, double desiredTop)
    {
        if (_favoriteDragGhost is null)
        {
            return;
        }

        var maxLeft = _favoriteDragOverlay.Bounds.Width > 0
            ? Math.Max(0, _favoriteDragOverlay.Bounds.Width - _favoriteDragGhost.Width)
            : Math.Max(0, desiredLeft);
        var maxTop = _favoriteDragOverlay.Bounds.Height > 0
            ? Math.Max(0, _favoriteDragOverlay.Bounds.Height - _favoriteDragGhost.Height)
            : Math.Max(0, desiredTop);
        Canvas.SetLeft(_favoriteDragGhost, Math.Clamp(desiredLeft, 0, maxLeft));
        Canvas.SetTop(_favoriteDragGhost, Math.Clamp(desiredTop, 0, maxTop));
    }

    /// <summary>
    /// Outside the favorites grid, the No cursor is shown and the target becomes -1, which restores
    /// the original order. Inside, the list may auto-scroll and the nearest cell becomes the
    /// target.
    /// </summary>
    private void UpdateFavoriteDragTarget(PointerEventArgs e)
    {
        if (_favoriteToolGrid is not { } favoriteGrid || _favoriteDragSource is not { } source)
        {
            return;
        }

        var pointInFavoriteGrid = e.GetPosition(favoriteGrid);
        if (!IsPointInsideFavoriteGrid(pointInFavoriteGrid, favoriteGrid))
        {
            source.Cursor = InvalidDropCursor;
            favoriteGrid.Cursor = InvalidDropCursor;
            SetFavoriteDragTarget(-1);
            return;
        }

        source.Cursor = DragMoveCursor;
        favoriteGrid.Cursor = DragMoveCursor;
        AutoScrollFavoriteSection(e);
        // The position is read again after auto-scroll, because scrolling moves the grid under the
        // pointer.
        SetFavoriteDragTarget(FindNearestFavoriteSlotIndex(e.GetPosition(favoriteGrid), favoriteGrid));
    }

    /// <summary>
    /// Edges count as inside; the point must be in the grid's own coordinates.
    /// </summary>
    private static bool IsPointInsideFavoriteGrid(Point point, FxGrid favoriteGrid)
    {
        return point.X >= 0 &&
               point.Y >= 0 &&
               point.X <= favoriteGrid.Bounds.Width &&
               point.Y <= favoriteGrid.Bounds.Height;
    }

    /// <summary>
    /// Picks the child whose center is closest by squared distance, which ranks the same as true
    /// distance without a square root. The index comes from the child's current row and column, so
    /// it reflects the previewed order, not its place in Children. If no child can be measured, -1
    /// is clamped to 0.
    /// </summary>
    private static int FindNearestFavoriteSlotIndex(Point point, FxGrid favoriteGrid)
    {
        var nearestIndex = -1;
        var nearestDistance = double.PositiveInfinity;
        for (var index = 0; index < favoriteGrid.Children.Count; index++)
        {
            if (favoriteGrid.Children[index] is not Control child)
            {
                continue;
            }

            if (child.TranslatePoint(new Point(0, 0), favoriteGrid) is not { } position)
            {
                continue;
            }

            var center = position + new Vector(child.Bounds.Width / 2, child.Bounds.Height / 2);
            var delta = point - center;
            var distance = delta.X * delta.X + delta.Y * delta.Y;
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                // Row 1, column 1 gives 1 * 2 + 1 = 3.
                nearestIndex = Grid.GetRow(child) * ToolColumnCount + Grid.GetColumn(child);
            }
        }

        return Math.Clamp(nearestIndex, 0, Math.Max(0, favoriteGrid.Children.Count - 1));
    }

    /// <summary>
    /// Repeated moves over the same slot do nothing. A change either previews the new order or, for
    /// -1, restores the original order, then updates the source placeholder.
    /// </summary>
    private void SetFavoriteDragTarget(int targetIndex)
    {
        if (_favoriteDragTargetIndex == targetIndex)
        {
            return;
        }

        _favoriteDragTargetIndex = targetIndex;
        if (targetIndex >= 0)
        {
            ApplyFavoriteDropPreview(targetIndex);
        }
        else
        {
            RestoreFavoriteVisualOrder();
        }

        UpdateFavoritePlaceholderVisual(targetIndex >= 0);
    }

    /// <summary>
    /// Starts from Children, whose order stays as built, removes the source and reinserts it at the
    /// target, then reassigns cells. For example, [A, B, C, D] with A dragged to 2 gives [B, C, A,
    /// D], so A moves to row 1, column 0.
    /// </summary>
    private void ApplyFavoriteDropPreview(int targetIndex)
    {
        if (_favoriteToolGrid is not { } favoriteGrid ||
            _favoriteDragSource is not { } source ||
            favoriteGrid.Children.Count == 0)
        {
            return;
        }

        var visualOrder = favoriteGrid.Children.OfType<Control>().ToList();
        // If the source is no longer a child of the grid, nothing is changed.
        if (!visualOrder.Remove(source))
        {
            return;
        }

        visualOrder.Insert(Math.Clamp(targetIndex, 0, visualOrder.Count), source);
        ApplyFavoriteVisualOrder(visualOrder);
        UpdateFavoritePlaceholderVisual(true);
    }

    /// <summary>
    /// Children keep the order AddSection added them in, the _favoriteToolTypes order, so
    /// reassigning cells by that order undoes any preview.
    /// </summary>
    private void RestoreFavoriteVisualOrder()
    {
        if (_favoriteToolGrid is null)
        {
            return;
        }

        ApplyFavoriteVisualOrder(_favoriteToolGrid.Children.OfType<Control>());
    }

    /// <summary>
    /// Gives consecutive cells row by row: the first two items fill row 0, the next two row 1, and
    /// so on.
    /// </summary>
    private static void ApplyFavoriteVisualOrder(IEnumerable<Control> visualOrder)
    {
        var index = 0;
        foreach (var child in visualOrder)
        {
            Grid.SetColumn(child, index % ToolColumnCount);
            Grid.SetRow(child, index / ToolColumnCount);
            index++;
        }
    }

    /// <summary>
    /// Over a valid target, the source cell shows the active background and border. Otherwise its
    /// background is transparent and its border thickness falls back to the PaddingNone metric.
    /// </summary>
    private void UpdateFavoritePlaceholderVisual(bool isValidDropTarget)
    {
        if (_favoriteDragSource is null)
        {
            return;
        }

        _favoriteDragSource.SetBackgroundKey(isValidDropTarget
            ? "Brush.SurfaceActive"
            : "Brush.Transparent");
        _favoriteDragSource.SetBorderBrushKey("Brush.BorderActive");
        _favoriteDragSource.SetBorderThicknessMetric(isValidDropTarget
            ? ComponentMetricKeys.BorderSm
            : ComponentMetricKeys.PaddingNone);
    }

    /// <summary>
    /// Scrolls by one step when the pointer is near either viewport edge. Scrolling down stops once
    /// the grid's bottom reaches the viewport bottom: a grid at y 40 and 600 tall in a 420 viewport
    /// allows offsets up to 220, while a 200-tall grid allows 0.
    /// </summary>
    private void AutoScrollFavoriteSection(PointerEventArgs e)
    {
        if (_favoriteToolGrid is not { } favoriteGrid || _scrollViewer.Viewport.Height <= 0)
        {
            return;
        }

        var pointInScrollViewer = e.GetPosition(_scrollViewer);
        if (favoriteGrid.TranslatePoint(new Point(0, 0), _sectionsHost) is not
            { } gridPositionInHost)
        {
            return;
        }

        var currentOffset = _scrollViewer.Offset.Y;
        const double minOffset = 0;
        var maxOffset = Math.Max(
            minOffset,
            gridPositionInHost.Y + favoriteGrid.Bounds.Height - _scrollViewer.Viewport.Height);
        var nextOffset = currentOffset;
        if (pointInScrollViewer.Y < DragAutoScrollThreshold)
        {
            nextOffset = Math.Max(0, currentOffset - DragAutoScrollStep);
        }
        else if (pointInScrollViewer.Y > _scrollViewer.Viewport.Height - DragAutoScrollThreshold)
        {
            nextOffset = Math.Min(maxOffset, currentOffset + DragAutoScrollStep);
        }

        // The offset is written only when it changes, which avoids needless ScrollChanged events.
        if (Math.Abs(nextOffset - currentOffset) > double.Epsilon)
        {
            _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, nextOffset);
        }
    }

    /// <summary>
    /// Validates both indexes against the stored list, moves one entry and reports the new order.
    /// _favoriteToolTypes itself is unchanged; the panel shows the new order only after
    /// UpdateFavoriteTools receives it.
    /// </summary>
    private void CommitFavoriteReorder(int sourceIndex, int targetIndex)
    {
        if (sourceIndex < 0 ||
            sourceIndex >= _favoriteToolTypes.Count ||
            targetIndex < 0 ||
            targetIndex >= _favoriteToolTypes.Count ||
            sourceIndex == targetIndex)
        {
            return;
        }

        var reordered = _favoriteToolTypes.ToList();
        var toolType = reordered[sourceIndex];
        reordered.RemoveAt(sourceIndex);
        // After removal the list is one shorter, so a target equal to the old last index becomes
        // an append. For example, [A, B, C, D] with source 0 and target 3 gives [B, C, D, A],
        // matching the preview.
        reordered.Insert(Math.Clamp(targetIndex, 0, reordered.Count), toolType);
        _onFavoriteOrderChanged(reordered);
    }

    /// <summary>
    /// Safe to call with nothing pending. It snapshots the source and pointer, undoes the preview
    /// and the ghost, restores the source's look, clears every drag field, and then optionally
    /// releases the capture.
    /// </summary>
    private void ResetFavoriteDragState(bool releasePointer)
    {
        var source = _favoriteDragSource;
        var pointer = _favoriteDragPointer;

        RestoreFavoriteVisualOrder();

        if (_favoriteDragGhost is not null)
        {
            _favoriteDragOverlay.Children.Remove(_favoriteDragGhost);
            _favoriteDragGhost = null;
        }

        if (source is not null)
        {
            source.Opacity = 1;
            source.Cursor = HandCursor;
            // Hover events were ignored for the source during the drag, so its background is set
            // from whether the pointer is over it now.
            source.SetBackgroundKey(source.IsPointerOver
                ? "Brush.SurfaceHover"
                : "Brush.Transparent");
            source.SetBorderThicknessMetric(ComponentMetricKeys.PaddingNone);
        }

        if (_favoriteToolGrid is not null)
        {
            _favoriteToolGrid.Cursor = null;
        }

        _favoriteDragSource = null;
        _favoriteDragPointer = null;
        _favoriteDragPointerOffset = default;
        _favoriteDragSourceIndex = -1;
        _favoriteDragTargetIndex = -1;
        _isFavoriteDragActive = false;

        // Capture is released only while the old source still holds it, so a capture taken by
        // another element is left alone.
        if (releasePointer && pointer is not null && source is not null && ReferenceEquals(pointer.Captured, source))
        {
            pointer.Capture(null);
        }
    }

    /// <summary>
    /// True for the star button itself or any element inside it, such as its icon, so presses there
    /// are left to the button.
    /// </summary>
    private static bool IsFavoriteButtonSource(object? source, FxButton favoriteButton)
    {
        return source is Control control &&
               (ReferenceEquals(control, favoriteButton) ||
                ReferenceEquals(control.FindAncestorOfType<FxButton>(), favoriteButton));
    }

    /// <summary>
    /// Selection changes made by the scroll spy raise this event too; the flag makes the handler
    /// skip them, so it does not scroll back.
    /// </summary>
    private void OnCategorySelectionChanged(object? sender, EventArgs e)
    {
        if (_isSynchronizingCategory ||
            _categoryTabs.SelectedItem is not string categoryName)
        {
            return;
        }

        _currentCategoryName = categoryName;
        ScrollToCategory(categoryName);
    }

    /// <summary>
    /// Unknown names do nothing. The pin is set at once, and the scroll is posted at Loaded
    /// priority so that layout, including a fresh rebuild, has placed the header before its
    /// position is measured.
    /// </summary>
    private void ScrollToCategory(string categoryName)
    {
        if (!_sectionHeaders.TryGetValue(categoryName, out var header))
        {
            return;
        }

        _isCategorySelectionPinned = true;
        Dispatcher.UIThread.Post(() =>
        {
            if (header.TranslatePoint(new Point(0, 0), _sectionsHost) is not { } point)
            {
                return;
            }

            // The flag covers only this assignment; the pin keeps suppressing the scroll spy after
            // this block ends, until user input clears it.
            _isSynchronizingCategory = true;
            _scrollViewer.Offset = new Vector(0, point.Y);
            _isSynchronizingCategory = false;
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The scroll spy. At the end of the range it selects the last category. Otherwise it selects
    /// the last header at or above the active line. With the line at 384 and headers at 0, 120 and
    /// 500, the second category wins.
    /// </summary>
    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_isSynchronizingCategory || _isCategorySelectionPinned)
        {
            return;
        }

        string nextCategoryName;
        var maximumOffset = _scrollViewer.ScrollBarMaximum.Y;
        if (maximumOffset > 0 && maximumOffset - _scrollViewer.Offset.Y <= ScrollEndTolerance)
        {
            nextCategoryName = _categoryNames[^1];
        }
        else
        {
            nextCategoryName = "收藏";
            var activeLine = _scrollViewer.Offset.Y +
                _scrollViewer.Viewport.Height * ScrollSpyActivationRatio;
            foreach (var categoryName in _categoryNames)
            {
                if (!_sectionHeaders.TryGetValue(categoryName, out var header))
                {
                    continue;
                }

                // If a header cannot be measured, the search stops and keeps the last match.
                if (header.TranslatePoint(new Point(0, 0), _sectionsHost) is not { } point)
                {
                    break;
                }

                // Headers are visited in display order, so the first one below the line ends the
                // search.
                if (point.Y > activeLine)
                {
                    break;
                }

                nextCategoryName = categoryName;
            }
        }

        if (string.Equals(_currentCategoryName, nextCategoryName, StringComparison.Ordinal))
        {
            return;
        }

        _currentCategoryName = nextCategoryName;
        // The flag stops OnCategorySelectionChanged from treating this change as a user pick and
        // scrolling back.
        _isSynchronizingCategory = true;
        _categoryTabs.SelectedItem = nextCategoryName;
        _isSynchronizingCategory = false;
    }

    /// <summary>
    /// Any press inside the list, including on items whose handlers mark it handled, returns
    /// control to the scroll spy.
    /// </summary>
    private void OnScrollViewerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        ReleaseCategorySelectionPin();
    }

    private void OnScrollViewerPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        ReleaseCategorySelectionPin();
    }

    /// <summary>
    /// Only keys that scroll a ScrollViewer release the pin; other keys leave it set.
    /// </summary>
    private void OnScrollViewerKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or
            Key.Home or Key.End or Key.Space)
        {
            ReleaseCategorySelectionPin();
        }
    }

    private void ReleaseCategorySelectionPin()
    {
        // 用户已经接管 ScrollViewer，必须立即解除分类点击造成的临时联动抑制。
        _isCategorySelectionPinned = false;
        _isSynchronizingCategory = false;
    }
}
