/*
 * Shows a floating panel, hidden at first, that lists the widget capabilities from the given
 * groups as a four-column grid of preview cards. The grid can be narrowed by a category tab, a
 * market filter combo box and search text. RefreshResults is the single place that rebuilds the
 * card grid and the _widgetCards list, and it runs after every change to those inputs;
 * _updatingFilters holds it off while several inputs are set in code. Card clicks and drags are
 * passed on to the host through events, and the card being dragged is remembered so that Escape or
 * closing can cancel that drag. Dragging the title bar either reports screen-pixel deltas through
 * MoveRequested or, with no subscriber, moves the overlay inside its parent.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.AI;
using GalvaRia.CompositeControl.ComponentLibrary;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

public sealed class ToolboxOverlay : Border
{
    /// <summary>
    /// Fixed at construction: one tab button is built per group, and _selectedCategory indexes into
    /// this list.
    /// </summary>
    private readonly IReadOnlyList<WidgetCapabilityGroup> _groups;
    /// <summary>
    /// Pairs each widget key with the card now on screen; cleared and refilled on every
    /// RefreshResults, and used to reapply availability and the selected thumbnail border.
    /// </summary>
    private readonly List<(string Key, Control Card)> _widgetCards = [];
    /// <summary>
    /// When null, ApplyWidgetAvailability treats every widget as addable.
    /// </summary>
    private Func<string, bool>? _widgetAvailability;
    private const double CardWidth = 93;
    private const int ColumnCount = 4;
    private const double ThumbnailWidth = 93;
    private const double ThumbnailHeight = 59;
    private const double ToolboxVisibleHorizontalInset = (ColumnCount - 1) * ToolboxCardOuterMargin;
    private const double ToolboxCardOuterMargin = 4;
    /// <summary>
    /// Width of one grid column: 93 + 4 * 2 = 101, so a row of four columns takes 404 units.
    /// </summary>
    private const double ToolboxCardLayoutWidth = ThumbnailWidth + ToolboxCardOuterMargin * 2;
    private const double TabHeaderPaddingHorizontal = 8;
    private const double TabHeaderPaddingVertical = 4;
    private const double TabHeaderSpacing = 8;
    private const double TabHeaderTop = 12;
    private const double TabHeaderBottom = 12;
    private const double ScrollTopFadeHeight = 12;
    private const double ScrollBottomFadeHeight = 16;
    private const double MacTrafficLightSize = 12;
    private const double MacTrafficLightSpacing = 8;
    private const double MacTrafficLightLeft = 12;
    /// <summary>
    /// 12 + 12 * 3 + 8 * 2 = 64; the title bar gives this width to both outer columns so the title
    /// stays centred between them.
    /// </summary>
    private const double MacTrafficLightReservedWidth = MacTrafficLightLeft + MacTrafficLightSize * 3 + MacTrafficLightSpacing * 2;
    /// <summary>
    /// Move state for the title bar; _moveStart is in overlay coordinates for the Canvas fallback,
    /// and _moveStartScreen is updated on each move so deltas stay incremental.
    /// </summary>
    private bool _moving;
    private Point _moveStart;
    private PixelPoint _moveStartScreen;
    private FxButton? _resetButton;
    private readonly FxTextBlock _componentCount = new();
    private readonly FxTextBox _search = new()
    {
        Variant = FxTextBoxVariant.Default,
        Size = GalvaRiaControlSize.Small,
        PlaceholderText = "请输入组件名称",
        Width = double.NaN,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Height = 24,
        MinHeight = 24,
    };

    private readonly FxComboBox _filter = new()
    {
        Variant = FxComboBoxVariant.TextMedium,
        Size = GalvaRiaControlSize.Small,
        Height = 24,
        MinHeight = 24,
        MinWidth = 80,
        MaxWidth = 120,
        DisplayMemberPath = nameof(ToolboxFilterOption.DisplayName),
        IsVisible = false
    };

    private readonly FxContentControl _results = new();
    private readonly List<FxButton> _categoryButtons = [];
    /// <summary>
    /// Index into _groups for the active tab; ResetFilters sets it back to 0.
    /// </summary>
    private int _selectedCategory;
    /// <summary>
    /// Survives rebuilds of the results, so a newly built card for this key gets the active
    /// thumbnail border again.
    /// </summary>
    private string? _selectedWidgetKey;
    /// <summary>
    /// Setting the search text or the combo box items and selection in code raises TextChanged or
    /// SelectionChanged, and this flag makes those refreshes return early.
    /// </summary>
    private bool _updatingFilters;
    /// <summary>
    /// Set when a card starts dragging and cleared when the drag completes or is cancelled, so that
    /// Escape and CloseToolbox can cancel a drag in progress.
    /// </summary>
    private DraggableToolboxButton? _activeDragButton;

    public event EventHandler<string>? WidgetClicked;
    /// <summary>
    /// The key of the dragged widget and the pointer position in screen pixels.
    /// </summary>
    public event Action<string, PixelPoint>? WidgetDragStarted;
    public event Action<PixelPoint>? WidgetDragDelta;
    public event Action<PixelPoint>? WidgetDragCompleted;
    public event Action? WidgetDragCanceled;
    public event Action<Vector>? MoveRequested;
    public event Action? CloseRequested;
    public event Action? ResetLayoutRequested;

    public ToolboxOverlay(IReadOnlyList<WidgetCapabilityGroup> groups)
    {
        _groups = groups ?? throw new ArgumentNullException(nameof(groups));
        Width = 418;
        Height = 464;
        ZIndex = 50;
        this.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        ClipToBounds = true;
        IsVisible = false;
        this.SetBackgroundKey("Brush.SurfaceTertiary");
        this.SetBorderBrushKey("Brush.Border04");
        BorderThickness = new Thickness(1);
        this.SetShadowMetrics("Brush.ShadowLg", ComponentMetricKeys.ShadowLgOffsetY, ComponentMetricKeys.ShadowLgBlur, 0, 0);
        Child = BuildContent();
        // While a card is dragging, Escape cancels only the drag; otherwise it closes the toolbox.
        // Input that is already handled is ignored.
        KeyDown += (_, e) =>
        {
            if (!e.Handled && e.Key == Key.Escape)
            {
                if (_activeDragButton is not null)
                {
                    _activeDragButton.CancelDrag();
                }
                else
                {
                    CloseToolbox();
                }
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// The reset button is created in BuildFooter during construction, so the null check matters
    /// only if this is called earlier.
    /// </summary>
    public void SetResetEnabled(bool enabled)
    {
        if (_resetButton is not null)
        {
            _resetButton.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Stores the callback and applies it at once to the cards on screen; cards built later get it
    /// from BuildTabContent.
    /// </summary>
    public void SetWidgetAvailability(Func<string, bool>? canAddWidget)
    {
        _widgetAvailability = canAddWidget;
        foreach (var (key, card) in _widgetCards)
        {
            ApplyWidgetAvailability(key, card);
        }
    }

    /// <summary>
    /// Clears the search, tab and selected widget under the guard so the text change does not
    /// refresh. The guard is then dropped, and UpdateFilters performs the single refresh.
    /// </summary>
    public void ResetFilters(IReadOnlyList<ToolboxFilterOption> options, string? selectedKey)
    {
        _updatingFilters = true;
        _search.Text = string.Empty;
        _selectedCategory = 0;
        _selectedWidgetKey = null;
        _updatingFilters = false;
        UpdateFilters(options, selectedKey);
    }

    public void UpdateFilters(IReadOnlyList<ToolboxFilterOption> options, string? selectedKey = null)
    {
        // With no key given, the current selection is kept if the new options still contain its
        // key.
        if (selectedKey is null)
        {
            selectedKey = (_filter.SelectedItem as ToolboxFilterOption)?.Key;
        }

        _updatingFilters = true;
        _filter.ItemsSource = options;
        // Falls back to the first option when the key is not found, or to null when options is
        // empty; e.g. key "b" with options [a, c] selects a.
        _filter.SelectedItem = options.FirstOrDefault(option => option.Key == selectedKey) ?? (options.Count > 0 ? options[0] : null);
        // The market filter is hidden when there is nothing to choose from.
        _filter.IsVisible = options.Count > 0;
        _updatingFilters = false;
        RefreshResults();
    }

    public void SetComponentCount(int count)
    {
        // Negative counts are shown as 0.
        _componentCount.Text = $"当前布局已添加{Math.Max(0, count)}个组件";
    }

    private void ApplyWidgetAvailability(string key, Control card)
    {
        // A disabled card stays visible but is dimmed to 38% opacity and cannot be used.
        var enabled = _widgetAvailability?.Invoke(key) ?? true;
        card.IsEnabled = enabled;
        card.Opacity = enabled ? 1 : 0.38;
    }

    public void SetDragCursor(Cursor? cursor)
    {
        if (_activeDragButton is not null)
        {
            _activeDragButton.Cursor = cursor;
        }
    }

    private void ClearDragCursor()
    {
        if (_activeDragButton is not null)
        {
            _activeDragButton.Cursor = null;
            _activeDragButton = null;
        }
    }

    private Control BuildContent()
    {
        // Rows are the 36-unit title bar, the search box, the tabs and results filling the
        // remaining height, and the footer.
        var root = new FxGrid { RowDefinitions = new RowDefinitions("36,Auto,*,Auto") };
        var titleBar = BuildTitleBar();
        Grid.SetRow(titleBar, 0);
        root.Children.Add(titleBar);

        _search.Margin = new Thickness(12, 0, 12, 0);
        _search.SetFontSizeKey(FontKeys.Smaller);
        AutomationProperties.SetName(_search, "搜索组件");
        _search.TextChanged += (_, _) => RefreshResults();
        Grid.SetRow(_search, 1);
        root.Children.Add(_search);

        var tabs = BuildTabControl();
        Grid.SetRow(tabs, 2);
        root.Children.Add(tabs);

        var footer = BuildFooter();
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);
        return root;
    }

    private Control BuildTitleBar()
    {
        // The SizeAll cursor marks the whole title bar as a drag handle for moving the overlay.
        var border = new FxBorder { Cursor = new Cursor(StandardCursorType.SizeAll) };
        border.SetBackgroundKey("Brush.SurfaceTertiary");

        var content = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"{MacTrafficLightReservedWidth},*,{MacTrafficLightReservedWidth}")
        };
        var trafficLights = BuildMacTrafficLights();
        Grid.SetColumn(trafficLights, 0);
        content.Children.Add(trafficLights);

        var title = new FxTextBlock { Text = "组件工具箱", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        title.SetForegroundKey("Brush.TextPrimary");
        Grid.SetColumn(title, 1);
        Grid.SetColumnSpan(title, 1);
        content.Children.Add(title);
        border.Child = content;
        border.PointerPressed += OnTitleBarPressed;
        border.PointerMoved += OnTitleBarMoved;
        border.PointerReleased += OnTitleBarReleased;
        return border;
    }

    private Control BuildMacTrafficLights()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = MacTrafficLightSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(MacTrafficLightLeft, 0, 0, 0)
        };

        // Only the first light closes the toolbox; the other two only consume pointer events.
        panel.Children.Add(CreateMacTrafficLight("Brush.StatusError100", closesToolbox: true));
        panel.Children.Add(CreateMacTrafficLight("Brush.IconDisable", closesToolbox: false));
        panel.Children.Add(CreateMacTrafficLight("Brush.IconDisable", closesToolbox: false));
        return panel;
    }

    private Border CreateMacTrafficLight(string brushKey, bool closesToolbox)
    {
        var light = new Border
        {
            Width = MacTrafficLightSize,
            Height = MacTrafficLightSize,
            CornerRadius = new CornerRadius(MacTrafficLightSize / 2),
            Cursor = new Cursor(closesToolbox ? StandardCursorType.Hand : StandardCursorType.Arrow),
        };
        light.SetBackgroundKey(brushKey);
        // Marking the press handled keeps it from reaching the title bar's PointerPressed, so
        // clicking a light does not start a move.
        light.PointerPressed += (_, e) => e.Handled = true;
        light.PointerReleased += (_, e) =>
        {
            e.Handled = true;
            if (closesToolbox)
            {
                CloseToolbox();
            }
        };
        return light;
    }

    private void CloseToolbox()
    {
        // Any drag in progress is cancelled before the overlay hides and the host hears
        // CloseRequested.
        _activeDragButton?.CancelDrag();
        IsVisible = false;
        CloseRequested?.Invoke();
    }

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a move; capturing the pointer on the title bar keeps
        // move events coming when the pointer leaves it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && sender is Control source)
        {
            _moving = true;
            _moveStart = e.GetPosition(this);
            _moveStartScreen = GetPointerScreenPosition(e);
            e.Pointer.Capture(source);
        }
    }

    private void OnTitleBarMoved(object? sender, PointerEventArgs e)
    {
        if (!_moving)
        {
            return;
        }

        // When the host subscribes, it handles positioning. The delta is measured in screen pixels
        // from the last event, e.g. last (100,200) and now (105,198) give (5,-2), and (105,198)
        // becomes the new baseline.
        if (MoveRequested is not null)
        {
            var current = GetPointerScreenPosition(e);
            var delta = new Vector(current.X - _moveStartScreen.X, current.Y - _moveStartScreen.Y);
            _moveStartScreen = current;
            MoveRequested(delta);
            return;
        }

        // Without a subscriber the overlay moves itself, keeping the grab point under the pointer;
        // the Canvas attached properties affect layout only when the parent is a Canvas.
        if (Parent is not Visual parent)
        {
            return;
        }

        var position = e.GetPosition(parent);
        Canvas.SetLeft(this, position.X - _moveStart.X);
        Canvas.SetTop(this, position.Y - _moveStart.Y);
    }

    private PixelPoint GetPointerScreenPosition(PointerEventArgs e) => this.PointToScreen(e.GetPosition(this));

    /// <summary>
    /// Ends a move and releases the capture taken in OnTitleBarPressed.
    /// </summary>
    private void OnTitleBarReleased(object? sender, PointerReleasedEventArgs e)
    {
        _moving = false;
        e.Pointer.Capture(null);
    }

    private Control BuildFooter()
    {
        var footer = new FxBorder { BorderThickness = new Thickness(0) };
        footer.SetPaddingMetrics(ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg);
        footer.SetBorderBrushKey("Brush.Border04");
        _resetButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            Content = "重置当前布局",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _resetButton.SetBackgroundKey("Brush.White7");
        _resetButton.Click += (_, _) => ResetLayoutRequested?.Invoke();
        var content = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        _componentCount.SetFontSizeKey(FontKeys.Smallest);
        _componentCount.SetForegroundKey("Brush.TextSecondary");
        _componentCount.VerticalAlignment = VerticalAlignment.Center;
        _componentCount.TextTrimming = TextTrimming.CharacterEllipsis;
        // Shows the text for zero components until the host calls SetComponentCount.
        SetComponentCount(0);
        content.Children.Add(_componentCount);
        Grid.SetColumn(_resetButton, 1);
        content.Children.Add(_resetButton);
        footer.Child = content;
        return footer;
    }

    private Control BuildTabControl()
    {
        var grid = new FxGrid { RowDefinitions = new RowDefinitions("Auto,*"), };
        var topRow = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(12, 12, 12, 12),
        };
        var tabs = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };

        // The index is copied into a local so each Click lambda keeps its own tab index rather
        // than sharing the loop variable.
        for (var i = 0; i < _groups.Count; i++)
        {
            var index = i;
            var button = new FxButton
            {
                Content = _groups[i].GroupName,
                Variant = GalvaRiaButtonVariant.Secondary,
                Padding = new Thickness(8, 4),
                MinHeight = 24,
                BorderThickness = new Thickness(1),
                MinWidth = 0,
            };
            button.SetFontSizeKey(FontKeys.Smaller);
            button.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            button.SetBackgroundKey("Brush.Transparent");
            button.Click += (_, _) =>
            {
                _selectedCategory = index;
                RefreshResults();
            };
            _categoryButtons.Add(button);
            tabs.Children.Add(button);
        }

        topRow.Children.Add(tabs);
        _filter.SetFontSizeKey(FontKeys.Smaller);
        AutomationProperties.SetName(_filter, "组件适用市场");
        // Changing the market filter rebuilds the results unless _updatingFilters is set.
        _filter.SelectionChanged += (_, _) => RefreshResults();
        Grid.SetColumn(_filter, 1);
        topRow.Children.Add(_filter);

        grid.Children.Add(topRow);
        _results.SetBackgroundKey("Brush.SurfaceTertiary");
        Grid.SetRow(_results, 1);
        grid.Children.Add(_results);
        // First fill of the results during construction; the filter has no items yet, so only the
        // category applies.
        RefreshResults();
        return grid;
    }

    /// <summary>
    /// Restyles the tabs, then builds the result list: current category items, then the market
    /// filter, then the search text, and finally either an empty state or the card grid.
    /// </summary>
    private void RefreshResults()
    {
        if (_updatingFilters)
        {
            return;
        }

        for (var i = 0; i < _categoryButtons.Count; i++)
        {
            var selected = i == _selectedCategory;
            var categoryButton = _categoryButtons[i];
            categoryButton.SetBorderBrushKey(selected
                ? "Brush.Border12"
                : "Brush.Border04");
            categoryButton.SetForegroundKey(selected
                ? "Brush.TextPrimary"
                : "Brush.TextSecondary");
            AutomationProperties.SetHelpText(categoryButton, selected ? "当前分类" : "切换组件分类");
        }

        // The old cards go with the old content, so their entries are dropped before new cards are
        // added.
        _widgetCards.Clear();
        var query = _search.Text?.Trim() ?? string.Empty;
        IEnumerable<WidgetCapabilityMetadata> capabilities =
            (_groups.Count == 0 ? [] : _groups[_selectedCategory].Items);
        if (_filter.SelectedItem is ToolboxFilterOption filter)
        {
            capabilities = capabilities.Where(item => filter.Matches(item.WidgetKey));
        }

        // The search is trimmed and case-insensitive, and matches the display name or any alias.
        if (query.Length > 0)
        {
            capabilities = capabilities.Where(item =>
                item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Aliases.Any(alias => alias.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        var items = capabilities.Select(item => (item.DisplayName, item.WidgetKey)).ToArray();
        // The empty state uses a different message and icon depending on whether a search query
        // caused it.
        if (items.Length == 0)
        {
            var empty = new GalvaRiaEmptyStatePanel(query.Length > 0 ? "搜索的组件不存在" : "暂无当前类型组件")
            {
                IconKey = query.Length > 0 ? IconKeys.SpecialEmptyState : IconKeys.SpecialSearchHistoryEmptyState
            };
            empty.SetBackgroundKey("Brush.SurfaceTertiary");
            _results.Content = empty;
            return;
        }

        _results.Content = BuildTabContent(items);
    }

    /// <summary>
    /// Cards fill rows of ColumnCount left to right; e.g. 9 items give rows of 4, 4 and 1, and item
    /// index 5 goes to row two, column 1.
    /// </summary>
    private Control BuildTabContent((string Label, string WidgetKey)[] items)
    {
        var scroll = new FxScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            AllowAutoHide = true
        };
        FxComponentThemeBinder.SetStyleOwnsVisual(scroll, true);
        scroll.SetBackgroundKey("Brush.SurfaceTertiary");
        var panel = new FxStackPanel { Orientation = Orientation.Vertical, Spacing = 0, HorizontalAlignment = HorizontalAlignment.Left };
        panel.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        Grid? row = null;

        for (var i = 0; i < items.Length; i++)
        {
            if (i % ColumnCount == 0)
            {
                row = CreateToolboxGridRow();
                panel.Children.Add(row);
            }

            var item = items[i];
            var label = item.Label;
            var widgetKey = item.WidgetKey;
            var card = BuildToolboxCard(label, widgetKey, false);
            _widgetCards.Add((widgetKey, card));
            ApplyWidgetAvailability(widgetKey, card);
            Grid.SetColumn(card, i % ColumnCount);
            // Index 0 always creates a row first, so row is set by the time a card is added.
            row!.Children.Add(card);
        }

        scroll.Content = panel;
        return BuildScrollViewportWithEdgeFades(scroll);
    }

    /// <summary>
    /// The fades sit in the same grid cell as the scroll viewer, layered over its top and bottom
    /// edges; clipping keeps them inside the viewport.
    /// </summary>
    private static Control BuildScrollViewportWithEdgeFades(Control scrollContent)
    {
        var viewport = new FxGrid { ClipToBounds = true };
        viewport.Children.Add(scrollContent);

        var topFade = CreateScrollEdgeFade(true);
        topFade.VerticalAlignment = VerticalAlignment.Top;
        viewport.Children.Add(topFade);

        var bottomFade = CreateScrollEdgeFade(false);
        bottomFade.VerticalAlignment = VerticalAlignment.Bottom;
        viewport.Children.Add(bottomFade);

        return viewport;
    }

    private static Border CreateScrollEdgeFade(bool isTop)
    {
        // Not hit-testable, so wheel scrolling and clicks on cards under a fade still reach them.
        var fade = new Border
        {
            Height = isTop ? ScrollTopFadeHeight : ScrollBottomFadeHeight,
            IsHitTestVisible = false
        };
        // The mask runs from opaque to transparent down the strip for the top fade, and the
        // reverse for the bottom. Painted in the surface brush, it makes content look as if it
        // fades out at the edges.
        fade.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(isTop ? Colors.Black : Colors.Transparent, 0),
                new GradientStop(isTop ? Colors.Transparent : Colors.Black, 1),
            },
        };
        fade.SetBackgroundKey("Brush.SurfaceTertiary");
        return fade;
    }

    private static Grid CreateToolboxGridRow()
    {
        var row = new FxGrid();
        for (var i = 0; i < ColumnCount; i++)
        {
            // Fixed-width columns keep cards aligned across rows, even in a row that holds fewer
            // than ColumnCount cards.
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(ToolboxCardLayoutWidth)));
        }
        return row;
    }

    /// <summary>
    /// A card built with isDisabled is dimmed, not hit-testable and returned before any tooltip,
    /// selection or event wiring.
    /// </summary>
    private Control BuildToolboxCard(string label, string widgetKey, bool isDisabled)
    {
        var btn = new DraggableToolboxButton
        {
            WidgetType = widgetKey,
            Variant = GalvaRiaButtonVariant.Secondary,
            Width = ThumbnailWidth,
            Margin = new Thickness(ToolboxCardOuterMargin),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(isDisabled
                ? StandardCursorType.No
                : StandardCursorType.Hand)
        };

        var thumbnail = BuildThumbnail(widgetKey, isDisabled);
        var textBlock = new FxTextBlock
        {
            Text = label,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 89,
        };
        textBlock.SetFontSizeKey(FontKeys.Smallest);
        textBlock.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginXs, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        textBlock.SetForegroundKey(isDisabled ? "Brush.TextDisable" : "Brush.TextSecondary");
        var stack = new FxStackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(thumbnail);
        stack.Children.Add(textBlock);
        btn.Content = stack;

        if (isDisabled)
        {
            btn.Opacity = 0.38;
            btn.IsHitTestVisible = false;
            return btn;
        }
        // The tooltip adds the group name from the catalog when the lookup finds a non-blank one.
        var category = WidgetCapabilityCatalog.Find(widgetKey)?.GroupName;
        ToolTip.SetTip(btn, string.IsNullOrWhiteSpace(category) ? label : $"{label}（{category}）");
        AutomationProperties.SetName(btn, label);
        if (_selectedWidgetKey == widgetKey)
        {
            thumbnail.SetBorderBrushKey("Brush.BorderActive");
        }

        // A click records the selection and restyles every card on screen, reaching each thumbnail
        // as the first child of the card's stack, before raising WidgetClicked.
        btn.WidgetClicked += (_, key) =>
        {
            _selectedWidgetKey = widgetKey;
            foreach (var (itemKey, itemCard) in _widgetCards)
            {
                if (itemCard is DraggableToolboxButton button
                    && button.Content is StackPanel cardStack
                    && cardStack.Children[0] is Border thumb)
                {
                    thumb.SetBorderBrushKey(itemKey == widgetKey
                        ? "Brush.BorderActive"
                        : "Brush.Border04");
                }
            }

            WidgetClicked?.Invoke(this, key);
        };
        // Starting a drag selects the card in the same way, dims it to 0.32 and records it as the
        // active drag before the host is told.
        btn.DragStarted += (key, pt) =>
        {
            _selectedWidgetKey = widgetKey;
            foreach (var (itemKey, itemCard) in _widgetCards)
            {
                if (itemCard is DraggableToolboxButton button
                    && button.Content is StackPanel cardStack
                    && cardStack.Children[0] is Border thumb)
                {
                    thumb.SetBorderBrushKey(itemKey == widgetKey
                        ? "Brush.BorderActive"
                        : "Brush.Border04");
                }
            }

            btn.Opacity = 0.32;
            _activeDragButton = btn;
            WidgetDragStarted?.Invoke(key, pt);
        };
        // Drag positions are passed on unchanged.
        btn.DragDelta += pt => WidgetDragDelta?.Invoke(pt);
        btn.DragCompleted += pt =>
        {
            // Reapplying availability restores opacity to 1 or 0.38, undoing the drag dimming. The
            // cursor and active button are cleared before the host is notified.
            ApplyWidgetAvailability(widgetKey, btn);
            ClearDragCursor();
            WidgetDragCompleted?.Invoke(pt);
        };
        btn.DragCanceled += () =>
        {
            // Same cleanup as a completed drag, so a cancelled card does not stay dimmed or hold
            // the drag cursor.
            ApplyWidgetAvailability(widgetKey, btn);
            ClearDragCursor();
            WidgetDragCanceled?.Invoke();
        };
        btn.PointerEntered += (_, _) =>
        {
            // Opacity is at least 1 only for enabled cards that are not being dragged, so dimmed
            // cards get no hover border.
            if (btn.Opacity >= 1)
            {
                thumbnail.SetBorderBrushKey("Brush.BorderActive");
            }
        };
        // On exit the border goes back to active only if this card is the selected widget.
        btn.PointerExited += (_, _) =>
            thumbnail.SetBorderBrushKey(_selectedWidgetKey == widgetKey
                ? "Brush.BorderActive"
                : "Brush.Border04");
        return btn;
    }

    private Border BuildThumbnail(string widgetKey, bool isDisabled)
    {
        // The preview is not hit-testable, so pointer input on the thumbnail reaches the draggable
        // button.
        var preview = ToolboxWidgetPreviewFactory.Build(widgetKey, isDisabled);
        preview.IsHitTestVisible = false;
        var wrapper = new FxBorder
        {
            Width = ThumbnailWidth,
            Height = ThumbnailHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = preview
        };
        wrapper.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        wrapper.SetBackgroundKey("Brush.SurfaceSecondary");
        wrapper.SetBorderBrushKey("Brush.Border04");
        return wrapper;
    }
}
