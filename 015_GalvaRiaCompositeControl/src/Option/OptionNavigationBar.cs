/*
 * Builds a single-row option toolbar with a kind selector button that opens a grouped popup of
 * kinds, a month tab bar, a set of segmented filter tab bars chosen by mode, and an optional
 * trailing slot. A private panel lays these out from left to right. The months get whatever width
 * the other parts leave, and the trailing content is pinned to the right edge. Public Set methods
 * replace or select items inside ApplyState, which raises _isApplyingState so
 * RaiseSelectionChanged stays silent. User clicks in the tab bars or the popup raise
 * SelectionChanged with a snapshot of every dimension. Popup content is built when the popup
 * opens, rebuilt if kinds change while it is open, and dropped when it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GalvaRia.UI;
using Icon = GalvaRia.UI.GalvaRiaIcon;

namespace GalvaRia.CompositeControl.Option;

/// <summary>
/// 期权工具栏中的复合导航栏：左侧品种选择，右侧固定筛选，中间月份切换。
/// </summary>
public sealed class OptionNavigationBar : Border
{
    /// <summary>
    /// Fixed height given to the layout panel in BuildLayout; the panel arranges every child at
    /// this full height.
    /// </summary>
    private const double ToolbarHeight = 36;
    /// <summary>
    /// Width bounds for the kind trigger; past the maximum, the label's CharacterEllipsis trimming
    /// shortens long kind names.
    /// </summary>
    private const double KindSelectorMinWidth = 150;
    private const double KindSelectorMaxWidth = 260;
    private const double KindSelectorIconSize = 12;
    /// <summary>
    /// Fixed popup width, split evenly by the star columns built in CreateMarketGroupSection.
    /// </summary>
    private const double KindPopupWidth = 500;
    /// <summary>
    /// CalculateKindPopupHeight clamps the space below the trigger into this range, so a cramped
    /// window still gets a usable popup and a tall one gets a capped popup.
    /// </summary>
    private const double KindPopupMinHeight = 160;
    private const double KindPopupMaxHeight = 640;
    private const double KindPopupHeaderHeight = 28;
    /// <summary>
    /// Subtracted together with KindPopupVerticalOffset from the room below the trigger, so the
    /// popup stops short of the window's bottom edge.
    /// </summary>
    private const double KindPopupBottomSafeGap = 12;
    /// <summary>
    /// Used both as the popup's placement offset and in the height calculation, so the computed
    /// height matches where the popup actually starts.
    /// </summary>
    private const double KindPopupVerticalOffset = 4;
    /// <summary>
    /// Kinds fill each market section in rows of this many; for example, 9 kinds give 3 rows, with
    /// the last holding one card.
    /// </summary>
    private const int KindPopupColumns = 4;
    /// <summary>
    /// Class switched on only for the card of the currently selected kind in CreateKindPopupItem.
    /// </summary>
    private const string ButtonPreviewPressedClass = "fx-preview-pressed";
    /// <summary>
    /// Typography key shared by the kind label, the month tab bar and every filter tab bar, so
    /// their text uses one font size and line height.
    /// </summary>
    private const string ToolbarTypographyComponentKey = "avalonia.navigation.moduleSecondaryTabBar";
    private const double FilterGroupGap = 8;
    /// <summary>
    /// Size of the thin separator that CreateDivider places between the kind trigger and the
    /// months.
    /// </summary>
    private const double DividerWidth = 1;
    private const double DividerHeight = 10;
    /// <summary>
    /// Standard mode offers "All" as the first option type, and the constructor selects it by
    /// default.
    /// </summary>
    private static readonly OptionNavigationFilterItem<OptionNavigationOptionType>[] StandardOptionTypeItems =
    [
        new("全部", OptionNavigationOptionType.All),
        new("认购", OptionNavigationOptionType.Call),
        new("认沽", OptionNavigationOptionType.Put)
    ];

    /// <summary>
    /// Scan mode leaves out "All", so one of call or put is always selected; SetOptionType maps an
    /// incoming All to Call to match this list.
    /// </summary>
    private static readonly OptionNavigationFilterItem<OptionNavigationOptionType>[] ScanOptionTypeItems =
    [
        new("认购", OptionNavigationOptionType.Call),
        new("认沽", OptionNavigationOptionType.Put)
    ];

    /// <summary>
    /// Trade direction items; this tab bar is placed in the layout only in Scan mode.
    /// </summary>
    private static readonly OptionNavigationFilterItem<OptionNavigationTradeDirection>[] TradeDirectionItems =
    [
        new("买入", OptionNavigationTradeDirection.Buy),
        new("卖出", OptionNavigationTradeDirection.Sell)
    ];

    /// <summary>
    /// Moneyness items; this tab bar is placed in the layout only in Standard mode.
    /// </summary>
    private static readonly OptionNavigationFilterItem<OptionNavigationMoneyness>[] MoneynessItems =
    [
        new("全部", OptionNavigationMoneyness.All),
        new("实值", OptionNavigationMoneyness.InTheMoney),
        new("虚值", OptionNavigationMoneyness.OutOfTheMoney)
    ];

    /// <summary>
    /// The trigger, its label and its arrow icon are kept so the label text and caret direction can
    /// be updated after construction.
    /// </summary>
    private readonly Border _kindDropdownButton;
    private readonly FxTextBlock _kindDropdownText;
    private readonly Icon _kindDropdownArrowIcon;
    /// <summary>
    /// One popup instance is reused for every opening; only its Child is rebuilt.
    /// </summary>
    private readonly FxPopup _kindDropdownPopup;
    private readonly FxOverflowTabBar _monthTabBar;
    private readonly FxOverflowTabBar _tradeDirectionTabBar;
    private readonly FxOverflowTabBar _optionTypeTabBar;
    private readonly FxOverflowTabBar _moneynessTabBar;
    private readonly ContentControl _trailingContentHost;
    /// <summary>
    /// Fixed at construction; it decides the option type list, the default option type, which
    /// filters are laid out and whether an "all" month is dropped.
    /// </summary>
    private readonly OptionNavigationBarMode _mode;
    /// <summary>
    /// Either StandardOptionTypeItems or ScanOptionTypeItems; the same list feeds the tab bar and
    /// SetOptionType's lookup, so the two always agree.
    /// </summary>
    private readonly IReadOnlyList<OptionNavigationFilterItem<OptionNavigationOptionType>> _optionTypeItems;
    /// <summary>
    /// The kind selection lives here rather than in a tab bar, because kinds are shown only as
    /// buttons inside the popup.
    /// </summary>
    private OptionNavigationKindItem? _selectedKind;
    /// <summary>
    /// True while a programmatic Set call runs; RaiseSelectionChanged checks it to avoid echoing
    /// caller-driven changes back as events.
    /// </summary>
    private bool _isApplyingState;
    /// <summary>
    /// Starts empty; while it stays empty, pressing the trigger does not open the popup.
    /// </summary>
    private IReadOnlyList<OptionNavigationKindItem> _kindItems = Array.Empty<OptionNavigationKindItem>();

    /// <summary>
    /// Lays its five role controls out in a single row: kind, divider, months, fixed filters, and
    /// right actions at the far right edge. The months are measured last and get the leftover
    /// width.
    /// </summary>
    private sealed class OptionNavigationLayoutPanel : Panel
    {
        /// <summary>
        /// Every child except the months is measured with unlimited space, so each reports its
        /// natural width.
        /// </summary>
        private static readonly Size InfiniteSize = new(double.PositiveInfinity, double.PositiveInfinity);

        /// <summary>
        /// The role properties only tell the panel where each control goes; the controls must still
        /// be added to Children, which BuildLayout does in the same order.
        /// </summary>
        public required Control Kind { get; init; }

        public required Control KindMonthDivider { get; init; }

        public required Control Months { get; init; }

        public required Control FixedFilters { get; init; }

        public required Control RightActions { get; init; }

        /// <summary>
        /// Measures the fixed parts first, then offers the months only the remaining width. For
        /// example, with 800 available, a 160 kind, a 17 divider, 220 of filters and hidden actions
        /// (0), the months are measured against 403.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // A negative available width is clamped to 0; an infinite width is kept, so the months
            // measure at full size.
            var maxWidth = double.IsPositiveInfinity(availableSize.Width)
                ? double.PositiveInfinity
                : Math.Max(0, availableSize.Width);

            var kindSize = MeasureChild(Kind, InfiniteSize);
            var divider = MeasureChild(KindMonthDivider, InfiniteSize);
            var filterSize = MeasureChild(FixedFilters, InfiniteSize);
            var actionSize = MeasureChild(RightActions, InfiniteSize);
            var monthMaxWidth = double.IsPositiveInfinity(maxWidth)
                ? double.PositiveInfinity
                : Math.Max(0, maxWidth - kindSize.Width - divider.Width - filterSize.Width - actionSize.Width);
            // The months are measured last, with the leftover width and the available height.
            var monthSize = MeasureChild(Months, new Size(monthMaxWidth, availableSize.Height));
            var desiredWidth = kindSize.Width + divider.Width + monthSize.Width + filterSize.Width + actionSize.Width;
            // With a finite width the panel claims all of it, so the row stretches. Only under
            // infinite width does it report the sum of the children.
            var width = double.IsPositiveInfinity(availableSize.Width)
                ? desiredWidth
                : availableSize.Width;
            // The row is as tall as its tallest visible child; hidden children measure as a zero
            // size.
            var height = new[] { kindSize.Height, divider.Height, monthSize.Height, filterSize.Height, actionSize.Height }.Max();
            return new Size(width, height);
        }

        /// <summary>
        /// Places kind and divider from the left, then the months, with the filters directly after
        /// the months, and pins the actions to the right edge. For example, with a width of 1000,
        /// actions of 100 and kind plus divider ending at 177, filters of 220 leave the months
        /// 1000-100-220-177 = 503.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Hidden trailing content takes no width, so the right region starts at
            // finalSize.Width.
            var rightWidth = RightActions?.IsVisible == true ? RightActions.DesiredSize.Width : 0;
            var fixedRightStart = Math.Max(0, finalSize.Width - rightWidth);
            var x = ArrangeChild(Kind, 0, finalSize.Height);
            x = ArrangeChild(KindMonthDivider, x, finalSize.Height);
            var fixedDesiredWidth = FixedFilters?.DesiredSize.Width ?? 0;
            // Room for the months is whatever lies between the divider's end and the start of the
            // filters' reserved width; it never goes below 0.
            var availableMonthWidth = Math.Max(0, fixedRightStart - fixedDesiredWidth - x);
            // The months are measured again with the width actually available at arrange time,
            // which can differ from the width used during measure.
            MeasureChild(Months, new Size(availableMonthWidth, finalSize.Height));
            // An overflow tab bar reports how much of the offered width it really occupies, so the
            // filters can sit right after the last visible month tab.
            var monthWidth = ResolveOverflowAwareWidth(Months, availableMonthWidth);
            ArrangeControl(Months, new Rect(x, 0, monthWidth, finalSize.Height));
            x += monthWidth;
            // The filters follow the months directly rather than being right-aligned, so any spare
            // space stays to the right of the filters.
            ArrangeChild(FixedFilters, x, finalSize.Height);

            // The right actions start at the right edge minus their own width, whatever width the
            // months took.
            ArrangeControl(RightActions, new Rect(fixedRightStart, 0, rightWidth, finalSize.Height));
            return finalSize;
        }

        /// <summary>
        /// Hidden or null controls are not measured and count as a zero size in every sum above.
        /// </summary>
        private static Size MeasureChild(Control? control, Size availableSize)
        {
            if (control?.IsVisible != true)
            {
                return default;
            }

            control.Measure(availableSize);
            return control.DesiredSize;
        }

        /// <summary>
        /// Arranges the control at x using its desired width and returns the x where the next child
        /// starts; a hidden control advances x by 0.
        /// </summary>
        private static double ArrangeChild(Control? control, double x, double height)
        {
            var width = control?.IsVisible == true ? control.DesiredSize.Width : 0;
            ArrangeControl(control, new Rect(x, 0, width, height));
            return x + width;
        }

        /// <summary>
        /// A plain control gets its desired width, capped to the space available. An overflow tab
        /// bar is asked for its occupied width at that space, and the result is capped the same
        /// way.
        /// </summary>
        private static double ResolveOverflowAwareWidth(Control? control, double availableWidth)
        {
            if (control is not FxOverflowTabBar overflowTabBar)
            {
                return Math.Min(control?.DesiredSize.Width ?? 0, availableWidth);
            }

            return Math.Min(availableWidth, overflowTabBar.MeasureOccupiedWidth(availableWidth));
        }

        /// <summary>
        /// Hidden controls are never arranged, which matches their zero width in the calculations
        /// above.
        /// </summary>
        private static void ArrangeControl(Control? control, Rect rect)
        {
            if (control?.IsVisible == true)
            {
                control.Arrange(rect);
            }
        }

    }

    /// <summary>
    /// The steps depend on field order. _optionTypeItems must be set before its tab bar is created,
    /// and _kindDropdownButton before CreateKindDropdownPopup reads it as the placement target.
    /// </summary>
    public OptionNavigationBar(
        bool useNativeKindDropDown = false,
        OptionNavigationBarMode mode = OptionNavigationBarMode.Standard)
    {
        _mode = mode;
        // The option type list is chosen here, once; the same list is later used for both display
        // and lookup.
        _optionTypeItems = mode == OptionNavigationBarMode.Scan
            ? ScanOptionTypeItems
            : StandardOptionTypeItems;
        var kindDropdown = CreateKindDropdownButton();
        _kindDropdownButton = kindDropdown.Trigger;
        _kindDropdownText = kindDropdown.Text;
        _kindDropdownArrowIcon = kindDropdown.ArrowIcon;
        // This must follow the trigger assignment, because the popup's PlacementTarget reads
        // _kindDropdownButton.
        _kindDropdownPopup = CreateKindDropdownPopup(useNativeKindDropDown);
        _monthTabBar = CreateMonthTabBar();
        _tradeDirectionTabBar = CreateFilterTabBar(TradeDirectionItems);
        _optionTypeTabBar = CreateFilterTabBar(_optionTypeItems);
        _moneynessTabBar = CreateFilterTabBar(MoneynessItems);
        // The trailing slot starts hidden, so the panel gives it no width until TrailingContent is
        // set.
        _trailingContentHost = new ContentControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };

        // User interaction enters through these handlers; each one funnels into
        // RaiseSelectionChanged with its own dimension.
        _kindDropdownButton.PointerPressed += OnKindDropdownPressed;
        _kindDropdownPopup.Closed += OnKindDropdownClosed;
        _monthTabBar.SelectionChanged += OnMonthSelectionChanged;
        _tradeDirectionTabBar.SelectionChanged += OnTradeDirectionSelectionChanged;
        _optionTypeTabBar.SelectionChanged += OnOptionTypeSelectionChanged;
        _moneynessTabBar.SelectionChanged += OnMoneynessSelectionChanged;

        // The layout is built after every tab bar exists, because BuildLayout picks the filters to
        // show by _mode.
        Child = BuildLayout();
        BorderThickness = new Thickness(0, 0, 0, 1);
        this.BindBackgroundBrush("Brush.SurfaceSecondary");
        this.BindBorderBrush("Brush.Border04");

        // The initial filters are set through ApplyState, so construction raises no
        // SelectionChanged.
        SetTradeDirection(OptionNavigationTradeDirection.Buy);
        // Scan mode has no "All" entry, so it starts on Call; Standard mode starts on All.
        SetOptionType(mode == OptionNavigationBarMode.Scan
            ? OptionNavigationOptionType.Call
            : OptionNavigationOptionType.All);
        SetMoneyness(OptionNavigationMoneyness.All);
    }

    /// <summary>
    /// 品种下拉弹层随导航栏移出视图树后立即关闭，避免重复创建时泄漏弹层。
    /// </summary>
    /// <param name="e">可视树移除事件参数。</param>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _kindDropdownPopup.IsOpen = false;
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// 获取品种下拉当前是否使用操作系统原生窗口显示。
    /// </summary>
    public bool UsesNativeKindDropDown => !_kindDropdownPopup.ShouldUseOverlayLayer;

    /// <summary>
    /// 复合导航栏语义选择变化事件。
    /// </summary>
    public event EventHandler<OptionNavigationChangedEventArgs>? SelectionChanged;

    /// <summary>
    /// 请求按当前工具栏条件排序轮询表格的事件；由查看容器决定排序并刷新表格。
    /// </summary>
    public event EventHandler? SortRequested;

    /// <summary>
    /// 获取品种级选择项。
    /// </summary>
    public OptionNavigationKindItem? SelectedKind => _selectedKind;

    /// <summary>
    /// 获取当前月份或日期键。
    /// </summary>
    public string SelectedMonth => (_monthTabBar.SelectedItem as OptionNavigationMonthItem)?.Key ?? string.Empty;

    /// <summary>
    /// 获取当前交易方向。
    /// </summary>
    public OptionNavigationTradeDirection SelectedTradeDirection =>
        (_tradeDirectionTabBar.SelectedItem as OptionNavigationFilterItem<OptionNavigationTradeDirection>)?.Value
        ?? OptionNavigationTradeDirection.Buy;

    /// <summary>
    /// 获取当前期权类型。
    /// </summary>
    public OptionNavigationOptionType SelectedOptionType =>
        (_optionTypeTabBar.SelectedItem as OptionNavigationFilterItem<OptionNavigationOptionType>)?.Value
        ?? (_mode == OptionNavigationBarMode.Scan
            ? OptionNavigationOptionType.Call
            : OptionNavigationOptionType.All);

    /// <summary>
    /// 获取当前虚实值筛选。
    /// </summary>
    public OptionNavigationMoneyness SelectedMoneyness =>
        (_moneynessTabBar.SelectedItem as OptionNavigationFilterItem<OptionNavigationMoneyness>)?.Value
        ?? OptionNavigationMoneyness.All;

    /// <summary>
    /// 导航栏右侧的动态工具栏插槽。
    /// </summary>
    public Control? TrailingContent
    {
        // Content that is not a Control reads back as null.
        get => _trailingContentHost.Content as Control;
        set
        {
            _trailingContentHost.Content = value;
            // The slot's visibility follows the content, so clearing it gives the slot zero width
            // in the layout.
            _trailingContentHost.IsVisible = value is not null;
        }
    }

    /// <summary>
    /// 替换品种选项并按键恢复选择。
    /// </summary>
    public void SetKinds(IReadOnlyList<OptionNavigationKindItem> items, string? selectedKey = null)
    {
        // A null list throws before any state changes.
        ArgumentNullException.ThrowIfNull(items);

        ApplyState(() =>
        {
            // The kinds are copied into a new array, so later changes to the caller's list do not
            // alter the popup.
            var itemArray = items.ToArray();
            _kindItems = itemArray;
            // The selection is always reset from selectedKey. A blank or unknown key clears it,
            // and the label goes back to its placeholder.
            _selectedKind = FindByKey(itemArray, selectedKey);
            UpdateKindDropdownLabel();
            // If the popup is open, it is rebuilt right away so it shows the new kinds and
            // highlight.
            RefreshOpenKindPopup();
        });
    }

    /// <summary>
    /// 按品种键设置当前品种。
    /// </summary>
    public void SetSelectedKind(string? key)
    {
        ApplyState(() =>
        {
            // The key is looked up only among the kinds set last; an unknown key clears the
            // selection instead of keeping the old one.
            _selectedKind = FindByKey(_kindItems, key);
            UpdateKindDropdownLabel();
            RefreshOpenKindPopup();
        });
    }

    /// <summary>
    /// 替换月份或日期选项并按键恢复选择。
    /// </summary>
    public void SetMonths(IReadOnlyList<OptionNavigationMonthItem> items, string? selectedKey)
    {
        ArgumentNullException.ThrowIfNull(items);

        ApplyState(() =>
        {
            // In Scan mode, an item whose key is "all" (compared case-insensitively) is removed
            // before display.
            var visibleItems = _mode == OptionNavigationBarMode.Scan
                ? items.Where(item => !string.Equals(item.Key, "all", StringComparison.OrdinalIgnoreCase))
                : items;
            var monthItems = visibleItems.ToArray();
            _monthTabBar.ItemsSource = monthItems;
            // If the key is missing or not found, the first month is selected; an empty list
            // leaves no selection, and SelectedMonth then returns an empty string.
            _monthTabBar.SelectedItem = FindByKey(monthItems, selectedKey)
                ?? monthItems.FirstOrDefault();
            // The month count can change the tab bar's width, so layout is asked to run again.
            _monthTabBar.InvalidateMeasure();
        });
    }

    /// <summary>
    /// 按月份键设置当前月份。
    /// </summary>
    public void SetSelectedMonth(string? key)
    {
        ApplyState(() =>
        {
            // The ItemsSource set by SetMonths is an OptionNavigationMonthItem array, so this
            // check passes. Before any SetMonths call, nothing changes.
            if (_monthTabBar.ItemsSource is IEnumerable<OptionNavigationMonthItem> items)
            {
                // Unlike SetMonths, there is no fallback here; an unknown key clears the month
                // selection.
                _monthTabBar.SelectedItem = FindByKey(items, key);
            }
        });
    }

    /// <summary>
    /// 设置期权类型筛选。
    /// </summary>
    public void SetOptionType(OptionNavigationOptionType value)
    {
        // In Scan mode, All is not offered, so SetOptionType(All) selects Call; any other value
        // passes through unchanged.
        var normalized = _mode == OptionNavigationBarMode.Scan && value == OptionNavigationOptionType.All
            ? OptionNavigationOptionType.Call
            : value;
        // A value missing from the current list leaves the tab bar with no selection;
        // SelectedOptionType then falls back to the mode's default.
        ApplyState(() => SelectFilter(_optionTypeTabBar, _optionTypeItems, normalized));
    }

    /// <summary>
    /// 设置交易方向筛选。
    /// </summary>
    public void SetTradeDirection(OptionNavigationTradeDirection value)
    {
        // The value is looked up in TradeDirectionItems; in Standard mode this tab bar is not
        // placed in the layout but still keeps its value.
        ApplyState(() => SelectFilter(_tradeDirectionTabBar, TradeDirectionItems, value));
    }

    /// <summary>
    /// 设置虚实值筛选。
    /// </summary>
    public void SetMoneyness(OptionNavigationMoneyness value)
    {
        // In Scan mode the moneyness tab bar is never laid out, yet the value set here is still
        // reported in SelectionChanged.
        ApplyState(() => SelectFilter(_moneynessTabBar, MoneynessItems, value));
    }

    /// <summary>
    /// Scan mode shows trade direction and option type; Standard mode shows option type and
    /// moneyness. The tab bar left out still exists and still reports its value.
    /// </summary>
    private Control BuildLayout()
    {
        var fixedFilters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        if (_mode == OptionNavigationBarMode.Scan)
        {
            fixedFilters.Children.Add(_tradeDirectionTabBar);
            fixedFilters.Children.Add(_optionTypeTabBar);
        }
        else
        {
            fixedFilters.Children.Add(_optionTypeTabBar);
            fixedFilters.Children.Add(_moneynessTabBar);
        }
        // The panel gets each control's role here; the same controls are added to Children below.
        var layout = new OptionNavigationLayoutPanel
        {
            Height = ToolbarHeight,
            VerticalAlignment = VerticalAlignment.Center,
            Kind = _kindDropdownButton,
            KindMonthDivider = CreateDivider(),
            Months = _monthTabBar,
            FixedFilters = fixedFilters,
            RightActions = _trailingContentHost
        };
        // The theme's large gap is used as the left margin only, offsetting the whole row from the
        // left edge.
        layout.SetMarginMetrics(
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        _trailingContentHost.Margin = new Thickness(8, 0, 8, 0);
        // These five adds make the role controls real visual children; without them the panel
        // would measure and arrange controls it does not host.
        layout.Children.Add(_kindDropdownButton);
        layout.Children.Add(layout.KindMonthDivider);
        layout.Children.Add(_monthTabBar);
        layout.Children.Add(fixedFilters);
        layout.Children.Add(_trailingContentHost);
        return layout;
    }

    /// <summary>
    /// Returns the label and the arrow together with the trigger, so the constructor can keep them
    /// for later label and caret updates.
    /// </summary>
    private static (Border Trigger, FxTextBlock Text, Icon ArrowIcon) CreateKindDropdownButton()
    {
        var label = new FxTextBlock
        {
            Text = "选择品种",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.BindForegroundBrush("Brush.TextPrimary");
        // Font size and line height come from dynamic resources under the shared toolbar key, so a
        // theme change updates them without rebuilding.
        label.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension(
            FxComponentThemeTokens.MetricKey(ToolbarTypographyComponentKey, "FontSize")));
        label.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(
            FxComponentThemeTokens.MetricKey(ToolbarTypographyComponentKey, "LineHeight")));

        var arrowIcon = new Icon
        {
            IconKey = FigmaIconKeys.FillCaretDown24,
            FillColorKey = FxComponentThemeTokens.BrushKey("avalonia.datetime.comboBox.filled.medium", "iconForeground"),
            SizePattern = IconSizePattern.Adaptive,
            Width = KindSelectorIconSize,
            Height = KindSelectorIconSize,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The label takes the star column and the caret the auto column, so a long name is trimmed
        // while the caret stays visible at the right.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(label);
        Grid.SetColumn(arrowIcon, 1);
        content.Children.Add(arrowIcon);

        // The min and max widths bound the trigger, and the left alignment keeps it from
        // stretching inside the panel.
        var trigger = new Border
        {
            Child = content,
            MinWidth = KindSelectorMinWidth,
            MaxWidth = KindSelectorMaxWidth,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ApplyKindDropdownChrome(trigger);
        return (trigger, label, arrowIcon);
    }

    /// <summary>
    /// When native mode is not requested, the popup is drawn in the overlay layer;
    /// UsesNativeKindDropDown reads the same flag back.
    /// </summary>
    private FxPopup CreateKindDropdownPopup(bool useNativeKindDropDown)
    {
        return new FxPopup
        {
            PlacementTarget = _kindDropdownButton,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = true,
            VerticalOffset = KindPopupVerticalOffset,
            ShouldUseOverlayLayer = !useNativeKindDropDown
        };
    }

    /// <summary>
    /// Month items display their DisplayText; these settings stay fixed for the life of the bar.
    /// </summary>
    private static FxOverflowTabBar CreateMonthTabBar()
    {
        var tabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Navigation,
            TypographyComponentKey = ToolbarTypographyComponentKey,
            DisplayMemberPath = nameof(OptionNavigationMonthItem.DisplayText),
            OverflowText = "更多",
            UseSelectedOverflowText = true,
            AllowFullCollapse = true,
            ContentMarginOverride = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        return tabBar;
    }

    /// <summary>
    /// Overflow is turned off for the segmented filters, so every option stays visible; the generic
    /// constraint limits values to enums.
    /// </summary>
    private static FxOverflowTabBar CreateFilterTabBar<T>(IReadOnlyList<OptionNavigationFilterItem<T>> items)
        where T : struct, Enum
    {
        return new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Segmented,
            TypographyComponentKey = ToolbarTypographyComponentKey,
            ItemsSource = items,
            DisplayMemberPath = nameof(OptionNavigationFilterItem<T>.Text),
            IsOverflowEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Spacing comes from small and extra-small theme gaps, and the color from the divider brush,
    /// so the separator follows the theme.
    /// </summary>
    private static Control CreateDivider()
    {
        var divider = new Border
        {
            Width = DividerWidth,
            Height = DividerHeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        divider.BindBackgroundBrush("Brush.Divider12");
        divider.SetMarginMetrics(
            ComponentMetricKeys.GapSm,
            ComponentMetricKeys.GapXs,
            ComponentMetricKeys.GapSm,
            ComponentMetricKeys.GapXs);
        return divider;
    }

    /// <summary>
    /// Only a left-button press acts; it toggles the popup and builds fresh content sized to the
    /// current room below the trigger.
    /// </summary>
    private void OnKindDropdownPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_kindDropdownButton).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The press is marked handled before the toggle, so it does not also reach parent
        // controls.
        e.Handled = true;

        if (_kindDropdownPopup.IsOpen)
        {
            _kindDropdownPopup.IsOpen = false;
            return;
        }

        // With no kinds there is nothing to show, so the press does nothing more.
        if (_kindItems.Count == 0)
        {
            return;
        }

        // The content is built before IsOpen is set, so the popup opens already filled and sized.
        _kindDropdownPopup.Child = BuildKindPopupContent(CalculateKindPopupHeight());
        SetKindDropdownOpenState(isOpen: true);
        _kindDropdownPopup.IsOpen = true;
    }

    private void OnKindDropdownClosed(object? sender, EventArgs e)
    {
        // 关闭后及时清空内容，避免滚动内容继续被弹层树引用。
        _kindDropdownPopup.Child = null;
        // Once the popup closes, whatever closed it, the caret returns to pointing down.
        SetKindDropdownOpenState(isOpen: false);
    }

    /// <summary>
    /// Closes the popup, stores the kind and notifies listeners. It runs outside ApplyState, so the
    /// event is raised even when the same kind is clicked again.
    /// </summary>
    private void SelectKindFromPopup(OptionNavigationKindItem item)
    {
        _kindDropdownPopup.IsOpen = false;
        _selectedKind = item;
        UpdateKindDropdownLabel();
        RaiseSelectionChanged(OptionNavigationDimension.Kind);
    }

    private void UpdateKindDropdownLabel()
    {
        // With no kind selected, the label shows the placeholder text again.
        _kindDropdownText.Text = _selectedKind?.DisplayText ?? "选择品种";
    }

    /// <summary>
    /// Does nothing while the popup is closed, because the next open builds content anyway.
    /// </summary>
    private void RefreshOpenKindPopup()
    {
        if (_kindDropdownPopup.IsOpen)
        {
            _kindDropdownPopup.Child = BuildKindPopupContent(CalculateKindPopupHeight());
        }
    }

    /// <summary>
    /// Fits the popup between the trigger's bottom and the window's bottom. For example, with a
    /// client height of 900 and the trigger's bottom at 40: 900-40-4-12 = 844, clamped to 640. With
    /// the bottom at 800, the result of 84 is raised to 160.
    /// </summary>
    private double CalculateKindPopupHeight()
    {
        // When the trigger is not in a window, or has no transform to it, the maximum height is
        // used.
        var topLevel = TopLevel.GetTopLevel(_kindDropdownButton);
        if (topLevel is null)
        {
            return KindPopupMaxHeight;
        }

        var origin = _kindDropdownButton.TransformToVisual(topLevel);
        if (origin is null)
        {
            return KindPopupMaxHeight;
        }

        // Maps the trigger's bottom-left corner into window coordinates; its Y is where the space
        // below the trigger begins.
        var topLeft = origin.Value.Transform(new Point(0, _kindDropdownButton.Bounds.Height));
        var availableHeight = topLevel.ClientSize.Height - topLeft.Y - KindPopupVerticalOffset - KindPopupBottomSafeGap;
        return Math.Clamp(availableHeight, KindPopupMinHeight, KindPopupMaxHeight);
    }

    /// <summary>
    /// Groups kinds by market name in order of first appearance and stacks one section per group
    /// inside a vertical scroll viewer, in a fixed-size border.
    /// </summary>
    private Control BuildKindPopupContent(double popupHeight)
    {
        var sections = new StackPanel
        {
            Orientation = Orientation.Vertical
        };
        // Only the first section gets the sort button, so it appears once, at the top of the
        // popup.
        bool showSortAction = true;

        foreach (var marketGroup in _kindItems.GroupBy(GetKindMarketName).ToArray())
        {
            sections.Children.Add(CreateMarketGroupSection(
                marketGroup.Key,
                marketGroup.ToArray(),
                showSortAction));
            showSortAction = false;
        }

        // Vertical scrolling handles more kinds than fit the height; horizontal scrolling is off,
        // because the width is fixed.
        var content = new FxScrollViewer
        {
            Content = sections,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Background = Brushes.Transparent
        };

        // Height and MaxHeight are both set to the computed height, and clipping keeps the scroll
        // content inside the rounded border.
        var popupBorder = new FxBorder
        {
            Width = KindPopupWidth,
            Height = popupHeight,
            MaxHeight = popupHeight,
            Child = content,
            ClipToBounds = true,
            BorderThickness = new Thickness(0),
        };
        popupBorder.SetBackgroundKey("Brush.SurfaceTertiary");
        popupBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        return popupBorder;
    }

    /// <summary>
    /// A section is a header row with the market name (and, for the first section, the sort button)
    /// above a grid of kind cards. A bottom border separates it from the next section.
    /// </summary>
    private Control CreateMarketGroupSection(
        string marketName,
        IReadOnlyList<OptionNavigationKindItem> items,
        bool showSortAction)
    {
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = KindPopupHeaderHeight
        };
        var marketLabel = new FxTextBlock
        {
            Text = marketName,
            VerticalAlignment = VerticalAlignment.Center
        };
        marketLabel.BindForegroundBrush("Brush.TextSecondary");
        headerGrid.Children.Add(marketLabel);

        if (showSortAction)
        {
            var sortAction = new FxButton
            {
                Content = "排序",
                Variant = GalvaRiaButtonVariant.Ghost,
                Size = GalvaRiaControlSize.Small,
                LeadingIconKey = FigmaIconKeys.CommonAlignLeft24,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The popup closes before SortRequested fires; the sort itself is left to whoever
            // handles the event.
            sortAction.Click += (_, _) =>
            {
                _kindDropdownPopup.IsOpen = false;
                SortRequested?.Invoke(this, EventArgs.Empty);
            };
            Grid.SetColumn(sortAction, 1);
            headerGrid.Children.Add(sortAction);
        }

        var itemGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        itemGrid.SetGridSpacingMetric(ComponentMetricKeys.GapSm, ComponentMetricKeys.GapSm);
        for (var column = 0; column < KindPopupColumns; column++)
        {
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        // The rows are ceil(count / columns); for example, 9 kinds give ceil(2.25) = 3 auto-height
        // rows.
        var rowCount = (int)Math.Ceiling(items.Count / (double)KindPopupColumns);
        for (var row = 0; row < rowCount; row++)
        {
            itemGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (var index = 0; index < items.Count; index++)
        {
            var card = CreateKindPopupItem(items[index]);
            // Cards are placed row by row: index 5 goes to row 1, column 1.
            Grid.SetRow(card, index / KindPopupColumns);
            Grid.SetColumn(card, index % KindPopupColumns);
            itemGrid.Children.Add(card);
        }

        var section = new StackPanel
        {
            Orientation = Orientation.Vertical
        };
        section.SetSpacingMetric(ComponentMetricKeys.PaddingXs);
        section.Children.Add(headerGrid);
        section.Children.Add(itemGrid);
        var sectionBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = section
        };
        sectionBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
        sectionBorder.SetBorderBrushKey("Brush.Divider04");
        return sectionBorder;
    }

    private Control CreateKindPopupItem(OptionNavigationKindItem item)
    {
        // The key comparison ignores case, to match FindByKey, so the highlighted card is the kind
        // that FindByKey selects.
        var isSelected = string.Equals(item.Key, _selectedKind?.Key, StringComparison.OrdinalIgnoreCase);
        var itemLabel = new FxTextBlock
        {
            Text = GetKindItemText(item),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        itemLabel.BindForegroundBrush(isSelected
            ? "Brush.TextBrand"
            : "Brush.TextPrimary");

        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Medium,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = itemLabel
        };
        // These overrides replace the secondary button's default background, hover and pressed
        // brushes for kind cards only.
        button.OverrideBrushToken(
            "button.secondary",
            "background",
            "Brush.SurfaceButtonBase");
        button.OverrideBrushToken(
            "button.secondary",
            "hoverBackground",
            "Brush.SurfaceHover");
        button.OverrideBrushToken(
            "button.secondary",
            "pressedBackground",
            "Brush.SurfaceButtonBrand10");
        button.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        // A selected card gets a brand-colored border and text plus the preview-pressed class;
        // other cards get a transparent border.
        button.SetBorderBrushKey(isSelected ? "Brush.BorderBrand" : "Brush.Transparent");
        button.Classes.Set(ButtonPreviewPressedClass, isSelected);
        // Each card captures its own item, so a click selects exactly that kind.
        button.Click += (_, _) => SelectKindFromPopup(item);
        return button;
    }

    private void SetKindDropdownOpenState(bool isOpen)
    {
        // The caret points up while the popup is open and down otherwise.
        _kindDropdownArrowIcon.IconKey = isOpen
            ? FigmaIconKeys.FillCaretUp24
            : FigmaIconKeys.FillCaretDown24;
    }

    /// <summary>
    /// Prefers MarketName; otherwise takes the display text before its first space, so "Market
    /// Kind" groups under "Market". Text with no space, or a leading space, goes to the fallback
    /// group.
    /// </summary>
    private static string GetKindMarketName(OptionNavigationKindItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.MarketName))
        {
            return item.MarketName;
        }

        var separatorIndex = item.DisplayText.IndexOf(' ');
        if (separatorIndex <= 0)
        {
            return "其他";
        }

        return item.DisplayText[..separatorIndex];
    }

    /// <summary>
    /// Prefers ItemText; otherwise takes the text after the first space, so "Market Kind" shows
    /// "Kind". Text with no space, or with a space as its last character, is shown whole.
    /// </summary>
    private static string GetKindItemText(OptionNavigationKindItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.ItemText))
        {
            return item.ItemText;
        }

        var separatorIndex = item.DisplayText.IndexOf(' ');
        if (separatorIndex < 0 || separatorIndex + 1 >= item.DisplayText.Length)
        {
            return item.DisplayText;
        }

        return item.DisplayText[(separatorIndex + 1)..];
    }

    /// <summary>
    /// Styles the trigger like a filled medium combo box: background and border come from dynamic
    /// brushes, and size, padding, border and radius come from metrics recomputed by the callback
    /// for the listed keys.
    /// </summary>
    private static void ApplyKindDropdownChrome(Border trigger)
    {
        const string selectInputComponentKey = "avalonia.datetime.comboBox.filled.medium";
        var backgroundKey = FxComponentThemeTokens.BrushKey(selectInputComponentKey, "background");
        var hoverBackgroundKey = FxComponentThemeTokens.BrushKey(selectInputComponentKey, "hoverBackground");
        trigger.Bind(Border.BackgroundProperty, new DynamicResourceExtension(backgroundKey));
        trigger.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(
            FxComponentThemeTokens.BrushKey(selectInputComponentKey, "border")));
        trigger.BindThemeTokens(() =>
        {
            var height = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(
                selectInputComponentKey, "Height"));
            var paddingX = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(
                selectInputComponentKey, "Padding.X"));
            var paddingY = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(
                selectInputComponentKey, "Padding.Y"));
            // Each side's padding uses its own metric when valid and falls back to the shared X or
            // Y padding.
            var paddingLeft = ResolveComponentMetric(
                selectInputComponentKey,
                "Padding.Left",
                paddingX);
            var paddingTop = ResolveComponentMetric(
                selectInputComponentKey,
                "Padding.Top",
                paddingY);
            var paddingRight = ResolveComponentMetric(
                selectInputComponentKey,
                "Padding.Right",
                paddingX);
            var paddingBottom = ResolveComponentMetric(
                selectInputComponentKey,
                "Padding.Bottom",
                paddingY);
            var borderThickness = ResolveComponentMetric(
                selectInputComponentKey,
                "BorderThickness",
                0.5);
            var radius = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(
                selectInputComponentKey, "Radius.Medium"));

            // A non-positive height metric leaves the trigger's height unset, so it sizes to its
            // content.
            if (height > 0)
            {
                trigger.Height = height;
                trigger.MinHeight = height;
            }

            trigger.Padding = new Thickness(paddingLeft, paddingTop, paddingRight, paddingBottom);
            // Negative thickness or radius values are clamped to 0 before use.
            trigger.BorderThickness = new Thickness(Math.Max(0, borderThickness));
            trigger.CornerRadius = new CornerRadius(Math.Max(0, radius));
        },
        [
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "Height"),
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "Padding.X"),
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "Padding.Y"),
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "Padding.Left"),
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "Padding.Top"),
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "Padding.Right"),
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "Padding.Bottom"),
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "BorderThickness"),
            FxComponentThemeTokens.MetricKey(selectInputComponentKey, "Radius.Medium")
        ]);
        // Hovering rebinds the background to the hover brush, and leaving restores the base brush;
        // both stay dynamic, so theme changes still apply.
        trigger.PointerEntered += (_, _) =>
            trigger.Bind(Border.BackgroundProperty, new DynamicResourceExtension(hoverBackgroundKey));
        trigger.PointerExited += (_, _) =>
            trigger.Bind(Border.BackgroundProperty, new DynamicResourceExtension(backgroundKey));
    }

    /// <summary>
    /// Returns the metric only when it is finite and non-negative; NaN, infinity or a negative
    /// value gives the fallback, for example Padding.X in place of a bad Padding.Left.
    /// </summary>
    private static double ResolveComponentMetric(string componentKey, string metricName, double fallback)
    {
        var value = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, metricName));
        return double.IsFinite(value) && value >= 0 ? value : fallback;
    }

    /// <summary>
    /// Each filter handler only names its dimension; the full snapshot is built in
    /// RaiseSelectionChanged.
    /// </summary>
    private void OnMonthSelectionChanged(object? sender, EventArgs e)
    {
        RaiseSelectionChanged(OptionNavigationDimension.Month);
    }

    private void OnOptionTypeSelectionChanged(object? sender, EventArgs e)
    {
        RaiseSelectionChanged(OptionNavigationDimension.OptionType);
    }

    private void OnTradeDirectionSelectionChanged(object? sender, EventArgs e)
    {
        RaiseSelectionChanged(OptionNavigationDimension.TradeDirection);
    }

    private void OnMoneynessSelectionChanged(object? sender, EventArgs e)
    {
        RaiseSelectionChanged(OptionNavigationDimension.Moneyness);
    }

    /// <summary>
    /// Skipped while ApplyState runs. Otherwise every dimension is sent together, so a handler
    /// never has to query the bar again.
    /// </summary>
    private void RaiseSelectionChanged(OptionNavigationDimension dimension)
    {
        if (_isApplyingState)
        {
            return;
        }

        SelectionChanged?.Invoke(this, new OptionNavigationChangedEventArgs(
            dimension,
            SelectedKind,
            SelectedMonth,
            SelectedOptionType,
            SelectedMoneyness,
            SelectedTradeDirection));
    }

    /// <summary>
    /// Saves and restores the previous flag rather than clearing it, so a nested ApplyState does
    /// not re-enable events too early. The finally block restores the flag even when the action
    /// throws.
    /// </summary>
    private void ApplyState(Action action)
    {
        var wasApplyingState = _isApplyingState;
        _isApplyingState = true;
        try
        {
            action();
        }
        finally
        {
            _isApplyingState = wasApplyingState;
        }
    }

    /// <summary>
    /// Selects the first item whose value equals the given one; with no match, the selection
    /// becomes null.
    /// </summary>
    private static void SelectFilter<T>(
        FxOverflowTabBar tabBar,
        IReadOnlyList<OptionNavigationFilterItem<T>> items,
        T value)
        where T : struct, Enum
    {
        tabBar.SelectedItem = items.FirstOrDefault(item => EqualityComparer<T>.Default.Equals(item.Value, value));
    }

    /// <summary>
    /// A null, empty or whitespace key, or a null sequence, yields null. Otherwise the first
    /// case-insensitive key match wins, so with duplicate keys the earlier item is chosen.
    /// </summary>
    private static TItem? FindByKey<TItem>(
        IEnumerable<TItem>? items,
        string? key)
        where TItem : class, IOptionNavigationKeyedItem
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        return items?.FirstOrDefault(item =>
            string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
    }
}
