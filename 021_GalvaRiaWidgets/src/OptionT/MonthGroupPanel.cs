/*
 * Builds and drives one expiry month's section of an option T quote. The section has a clickable
 * header, a body grid with call rows on the left, strike rows in the middle and put rows on the
 * right, and a canvas overlay that puts an underlying-price chip on the at-the-money row. Rows
 * come from `_group.Pairs`. `BuildRenderedPairs` narrows them by the collapsed view, the ATM
 * window or the Top5 filter, then `UpdateDisplayedPairs` pushes the result into `_renderedPairs`,
 * both grids and the middle panel. Row index i means the same row in all three. `UpdateAtm`
 * inserts a reference row into `_group.Pairs` at the price's strike position. The selection APIs
 * keep at most one side selected and use `_selectionSyncing` to stop grid events from echoing
 * back.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Widgets.SecurityPaintGrid;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.OptionT;

/// <summary>
/// 期权 T 型报价中单个到期月的分组面板：组头、认购/认沽表格与 ATM 标的浮层。
/// </summary>
public sealed class MonthGroupPanel : UserControl
{
    /// <summary>
    /// Carries per-security field snapshots to a grid as its `ExtraRealtimeData`.
    /// `CreateInitialReply` builds one only when at least one security matched the stored initial
    /// data.
    /// </summary>
    private sealed class InitialRealtimeReply(Dictionary<Security, Dictionary<QuoteField, object>> data)
        : IRealTimeReplyData
    {
        public Dictionary<Security, Dictionary<QuoteField, object>> data { get; } = data;
    }

    /// <summary>
    /// The outcome of resolving a row for selection: the security to select, the grid that should
    /// hold it, the opposite grid to clear, and the row's index in `_renderedPairs`.
    /// </summary>
    private readonly struct ResolvedOptionSelection(
        Security security,
        SecurityPaintGridBaseWidget selectedGrid,
        SecurityPaintGridBaseWidget otherGrid,
        int rowIndex)
    {
        public Security Security { get; } = security;
        public SecurityPaintGridBaseWidget SelectedGrid { get; } = selectedGrid;
        public SecurityPaintGridBaseWidget OtherGrid { get; } = otherGrid;
        public int RowIndex { get; } = rowIndex;
    }

    /// <summary>
    /// Draws a single horizontal dashed divider through the vertical middle of its bounds, filling
    /// the space on either side of the ATM chip.
    /// </summary>
    private sealed class AtmDashedLine : Control
    {
        public override void Render(DrawingContext context)
        {
            base.Render(context);

            var thickness = Themes.Doubles[ComponentMetricKeys.BorderSm];
            // Puts the stroke centre half a pen thickness below a whole-pixel row. For example,
            // height 25 and thickness 1 give floor(12.5) + 0.5 = 12.5.
            var y = Math.Floor(Bounds.Height / 2) + thickness / 2;
            var pen = new Pen(Themes.Brushes["Brush.Divider12"], thickness, s_atmDashStyle);
            context.DrawLine(pen, new Avalonia.Point(0, y), new Avalonia.Point(Bounds.Width, y));
        }
    }

    /// <summary>
    /// One dash style is shared by every dashed line: equal dash and gap lengths, starting at
    /// offset 0.
    /// </summary>
    private static readonly DashStyle s_atmDashStyle = new(new[] { AtmDashLength, AtmDashGap }, 0);

    private const double AtmDashLength = 4;
    private const double AtmDashGap = 4;
    /// <summary>
    /// Pixel width of the strike column. The initial "*, 80, *" column string spells the same value
    /// until `ApplySymmetricBodyColumns` replaces it.
    /// </summary>
    private const double MiddleColumnWidth = 80;

    private readonly ExpiryGroup _group;
    private readonly Border _groupHeaderBorder;
    private readonly GalvaRiaIcon _arrowIcon;
    private readonly TextBlock _expiryDateText;
    private readonly StackPanel _monthStateBadgeHost;
    private readonly TextBlock _daysLeftText;
    private readonly TextBlock _historyVolatilityText;
    private readonly TextBlock _callSideLabel;
    private readonly TextBlock _putSideLabel;
    private readonly CallOptionTGridWidget _callGrid;
    private readonly OptionMiddlePanel _middle;
    private readonly PutOptionTGridWidget _putGrid;
    private readonly Grid _bodyGrid;
    private readonly Canvas _overlayCanvas;
    private readonly Border _atmOverlay;
    private readonly Border _atmOverlayChip;
    private readonly Border _atmOverlayChipContent;
    private readonly Border _atmOverlayChipHoverLayer;
    private readonly StackPanel _atmOverlayPanel;
    private readonly FormattedTextLabel _atmCodeText;
    private readonly FormattedTextLabel _atmNameText;
    private readonly FormattedTextLabel _atmPriceText;
    private readonly FormattedTextLabel _atmChangeText;
    private readonly FormattedTextLabel _atmChangePctText;
    private readonly Grid _bodyAndOverlay;
    /// <summary>
    /// Set while one grid's column width is copied to the other, so the copy does not bounce back.
    /// </summary>
    private bool _widthSyncing;
    /// <summary>
    /// Becomes true the first time `LoadPairs` runs and is never cleared here. After that,
    /// `TryFlushDeferredLoad` no longer consumes queued pairs.
    /// </summary>
    private bool _pairsLoaded;
    /// <summary>
    /// Set by the first `UpdateDisplayedPairs`. Before it, grids get a full security reset and a
    /// prepared but unrequested data feed.
    /// </summary>
    private bool _hasStartedDataFeed;
    /// <summary>
    /// Keeps the initial data request to at most one pending post. It is cleared only when the
    /// posted callback finds the panel hidden or unloaded.
    /// </summary>
    private bool _initialDataRequestQueuedOrStarted;
    /// <summary>
    /// Index into `_renderedPairs` of the ATM reference row, or -1 when no reference row is shown.
    /// </summary>
    private int _currentReferenceIndex = -1;
    /// <summary>
    /// Last positive underlying price passed to `UpdateAtm`. Zero means no price has arrived yet,
    /// which switches several helpers to price-free fallbacks.
    /// </summary>
    private double _currentUnderlyingPrice;
    private string _currentUnderlyingCode = string.Empty;
    private string _currentUnderlyingName = string.Empty;
    private double _currentUnderlyingChange;
    private double _currentUnderlyingChangePct;
    /// <summary>
    /// One-shot latch for automatic nearest-option selection. Any user or programmatic selection
    /// sets it; expanding, collapsing and `EnsureAutoSelection` clear it.
    /// </summary>
    private bool _hasAutoSelectedNearestOption;
    /// <summary>
    /// True while this panel changes grid selections itself, so `SyncSingleSideSelection` ignores
    /// the resulting selection events.
    /// </summary>
    private bool _selectionSyncing;
    private bool _isMainMonth;
    private OptionMoneynessFilter _moneynessFilter = OptionMoneynessFilter.All;
    private OptionTopFilter _topFilter = OptionTopFilter.None;
    /// <summary>
    /// A null set means no Top5 restriction for that side. A non-null set limits which securities
    /// on that side are displayed.
    /// </summary>
    private HashSet<Security>? _topAllowedCallSecurities;
    private HashSet<Security>? _topAllowedPutSecurities;
    private bool _showCallSide = true;
    private bool _showPutSide = true;
    /// <summary>
    /// `int.MaxValue` means the ATM window is off. Otherwise it gives the number of strikes kept
    /// around the reference row.
    /// </summary>
    private int _atmWindow = int.MaxValue;
    /// <summary>
    /// The rows currently shown, in display order. Selection, row centres and the overlay position
    /// all index into this list.
    /// </summary>
    private readonly List<OptionPairData> _renderedPairs = [];
    /// <summary>
    /// Cached rows for the collapsed summary view, rebuilt only when `_collapsedPairsDirty` is set.
    /// </summary>
    private readonly List<OptionPairData> _collapsedPairs = [];
    private Dictionary<Security, Dictionary<QuoteField, object>> _initialData = [];
    private bool _collapsedPairsDirty = true;
    /// <summary>
    /// Set when a collapsed pick had to fall back to the first pair because no price was known.
    /// `UpdateAtm` then rebuilds the collapsed rows once a price arrives.
    /// </summary>
    private bool _collapsedPairsNeedUnderlyingPrice;
    /// <summary>
    /// Pairs and snapshot waiting to be loaded. They are consumed and cleared together by
    /// `TryFlushDeferredLoad`.
    /// </summary>
    private IList<OptionPairData>? _deferredPairs;
    private Dictionary<Security, Dictionary<QuoteField, object>>? _deferredInitialData;
    /// <summary>
    /// When false, becoming visible does not trigger the deferred load or the initial data request.
    /// </summary>
    private bool _loadPairsWhenVisible = true;

    /// <summary>
    /// When false, selecting on one side no longer clears the other side. Programmatic selection
    /// through `SelectSingleSide` still clears it.
    /// </summary>
    public bool IsCrossSideSingleSelectionEnabled { get; set; } = true;

    public ExpiryGroup Group => _group;

    /// <summary>
    /// 暴露内部 CallOptionTGridWidget。
    /// </summary>
    public CallOptionTGridWidget CallGrid => _callGrid;

    /// <summary>暴露内部 PutOptionTGridWidget。</summary>
    public PutOptionTGridWidget PutGrid => _putGrid;

    /// <summary>当前分组是否有反白参考行，供外部判断是否绘制参考线。</summary>
    public bool HasReferenceRow => _currentReferenceIndex >= 0;

    /// <summary>当前参考行中心 Y 位置（相对于 MonthGroupPanel 的本地坐标）。</summary>
    public double ReferenceRowCenterY => 28 + _middle.GetRowOffsetY(_currentReferenceIndex) + _middle.RowHeight / 2;

    /// <summary>
    /// Off by default. While off, `TryAutoSelectNearestOption` returns at once, so only explicit
    /// calls select rows.
    /// </summary>
    public bool EnableAutoSelection { get; set; } = false;

    /// <summary>
    /// Skips the badge rebuild when the main-month state is unchanged.
    /// </summary>
    internal void SetMainMonth(bool isMainMonth)
    {
        if (_isMainMonth == isMainMonth)
            return;

        _isMainMonth = isMainMonth;
        UpdateMonthStateBadges();
    }

    public string SectionExpiryDateText => _expiryDateText.Text ?? string.Empty;

    public string SectionDaysLeftText => _daysLeftText.Text ?? string.Empty;

    public string SectionHistoryVolatilityText => _historyVolatilityText.Text ?? string.Empty;

    public bool SectionHasSerialMonthBadge => _group.IsSerialOption;

    public bool SectionHasMainMonthBadge => _isMainMonth;

    public double SectionHeaderHeight => 28;

    public bool IsGroupExpanded => _group.IsExpanded;

    /// <summary>
    /// Single-month mode is read back from the arrow's visibility, which `SetSingleMonthMode` turns
    /// off and on.
    /// </summary>
    public bool IsSingleMonthMode => !_arrowIcon.IsVisible;

    /// <summary>
    /// Forwards the total and viewport horizontal sizes from either grid, so one external scroll
    /// bar can serve both sides.
    /// </summary>
    public event Action<int, double>? HorizontalContentSizeChanged;

    /// <summary>
    /// Call / Put 任一侧被选中时冒泡（方案 C：单侧选中模式 — 切换一侧选中时清空另一侧）。
    /// </summary>
    public event Action<MonthGroupPanel, Security, SecuritySelectionSource>? SecuritySelected;
    /// <summary>
    /// 中间标的浮层被点击时冒泡，由上层面板处理跳转。
    /// </summary>
    public event Action<MonthGroupPanel, ExpiryGroup>? UnderlyingReferenceActivated;

    /// <summary>
    /// Builds the whole visual tree before any data arrives. The header is docked on top and the
    /// body-plus-overlay grid fills the rest. Grid events are wired here, and the constructor ends
    /// by setting the header text, applying the expansion state and subscribing to sort and
    /// visibility changes.
    /// </summary>
    public MonthGroupPanel(ExpiryGroup group)
    {
        // A null group throws here. Construction also throws later, through
        // `ResolveUnderlyingMonthTitle`, when the group's underlying name is blank.
        _group = group ?? throw new ArgumentNullException(nameof(group));
        // The arrow is not hit-testable, so taps on it fall through to the header border's
        // `Tapped` handler.
        _arrowIcon = new GalvaRiaIcon(FigmaIconKeys.CommonArrowDown12, "Brush.IconSecondary", "Brush.IconActive")
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            SizePattern = IconSizePattern.Middle,
            IsHitTestVisible = false
        };
        _expiryDateText = OptionTSectionHeaderVisuals.CreateHeaderTitleText();
        _monthStateBadgeHost = OptionTSectionHeaderVisuals.CreateMonthStateBadgeHost();
        _daysLeftText = OptionTSectionHeaderVisuals.CreateBadgeText();
        var daysLeftBadge = OptionTSectionHeaderVisuals.CreateBadge(_daysLeftText);
        _historyVolatilityText = OptionTSectionHeaderVisuals.CreateBadgeText();
        var historyVolatilityBadge = OptionTSectionHeaderVisuals.CreateBadge(_historyVolatilityText);
        var headerStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerStack.SetSpacingMetric(ComponentMetricKeys.GapXs);
        // The header row height follows the Height18 line-height theme token, not a fixed number.
        headerStack.BindThemeTokens(
            () => headerStack.Height = Themes.Fonts[LineHeightKeys.Height18],
            LineHeightKeys.Height18);
        headerStack.Children.Add(_arrowIcon);
        headerStack.Children.Add(_expiryDateText);
        headerStack.Children.Add(daysLeftBadge);
        headerStack.Children.Add(historyVolatilityBadge);
        headerStack.Children.Add(_monthStateBadgeHost);

        _callSideLabel = OptionTSectionHeaderVisuals.CreateSideHeaderLabel("认购(C)", HorizontalAlignment.Right);
        _putSideLabel = OptionTSectionHeaderVisuals.CreateSideHeaderLabel("认沽(P)", HorizontalAlignment.Left);
        var compactHeaderGrid = OptionTSectionHeaderVisuals.CreateHeaderGrid(headerStack, _callSideLabel, _putSideLabel);
        // The header is 28 pixels tall. The same 28 is added in `ReferenceRowCenterY`,
        // `GetRenderedRowCenterY` and `SectionHeaderHeight`, so all of them must change together.
        _groupHeaderBorder = new Border
        {
            Height = 28,
            Child = compactHeaderGrid,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        _groupHeaderBorder.BindBackgroundBrush("Brush.SurfaceTertiary2");
        _groupHeaderBorder.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);
        _groupHeaderBorder.Tapped += OnGroupHeaderTapped;
        // Badges are drawn from the group's serial flag and the main-month flag, which is still
        // false at this point.
        UpdateMonthStateBadges();

        _callGrid = new CallOptionTGridWidget();
        _middle = new OptionMiddlePanel();
        _putGrid = new PutOptionTGridWidget();
        // These providers return a navigation list only in the collapsed view. Otherwise they
        // return null.
        _callGrid.QuotationNavigationSourceProvider = ResolveCallQuotationNavigationSource;
        _putGrid.QuotationNavigationSourceProvider = ResolvePutQuotationNavigationSource;
        // 快照源随分组变化，标题（认购/认沽）同样随到期月变化，需一并同步。
        ApplyQuotationNavigationSourceTitles();
        // Both grids' own first-row selection is turned off, because selection is driven from this
        // panel by the nearest-option and global selection logic.
        _callGrid.AutoSelectedFirstSecurity = false;
        _putGrid.AutoSelectedFirstSecurity = false;
        // Column width changes on one side are mirrored to the same field on the other side.
        _callGrid.ColumnWidthChanged += OnCallColumnWidthChanged;
        _putGrid.ColumnWidthChanged += OnPutColumnWidthChanged;

        // The "*, 80, *" string is only the starting layout. `ApplySymmetricBodyColumns` rewrites
        // the three widths once the grid has a measured width.
        _bodyGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*, 80, *")
        };
        Grid.SetColumn(_callGrid, 0);
        Grid.SetColumn(_middle, 1);
        Grid.SetColumn(_putGrid, 2);
        _bodyGrid.Children.Add(_callGrid);
        _bodyGrid.Children.Add(_middle);
        _bodyGrid.Children.Add(_putGrid);
        // 方案 C：订阅单侧选中事件
        _callGrid.SecuritySelectionChanged += OnCallSelectionChanged;
        _putGrid.SecuritySelectionChanged += OnPutSelectionChanged;

        // 共享单一 HSB，由外部统一建立绑定。
        _callGrid.HorizontalContentSizeChanged += (total, view) => HorizontalContentSizeChanged?.Invoke(total, view);
        _putGrid.HorizontalContentSizeChanged += (total, view) => HorizontalContentSizeChanged?.Invoke(total, view);

        // Both grids get the same watch-list and mark context menu binding.
        SecurityGridHelper.BindWatchListAndMarkContextMenu(_callGrid);
        SecurityGridHelper.BindWatchListAndMarkContextMenu(_putGrid);

        // Code and name use the normal font. Price, change and change percent pass true for the
        // numeric font.
        _atmCodeText = CreateAtmTextSegment();
        _atmNameText = CreateAtmTextSegment();
        _atmPriceText = CreateAtmTextSegment(true);
        _atmChangeText = CreateAtmTextSegment(true);
        _atmChangePctText = CreateAtmTextSegment(true);
        _atmOverlayPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12
        };
        _atmOverlayPanel.Children.Add(_atmCodeText);
        _atmOverlayPanel.Children.Add(_atmNameText);
        _atmOverlayPanel.Children.Add(_atmPriceText);
        _atmOverlayPanel.Children.Add(_atmChangeText);
        _atmOverlayPanel.Children.Add(_atmChangePctText);
        // The chip content ignores hit testing, so presses land on `_atmOverlayChip`, which
        // carries the click handler and the hand cursor.
        _atmOverlayChipContent = new Border
        {
            Child = _atmOverlayPanel,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        };
        _atmOverlayChipContent.BindBackgroundBrush("Brush.SurfaceTertiary2");
        _atmOverlayChipContent.SetCornerRadiusMetric(ComponentMetricKeys.RadiusFull);
        _atmOverlayChipContent.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingXs);
        // A hover tint laid over the content in the same grid cell. It starts hidden and is shown
        // only while the pointer is over the chip.
        _atmOverlayChipHoverLayer = new Border
        {
            IsVisible = false,
            IsHitTestVisible = false
        };
        _atmOverlayChipHoverLayer.BindBackgroundBrush("Brush.SurfaceHover");
        _atmOverlayChipHoverLayer.SetCornerRadiusMetric(ComponentMetricKeys.RadiusFull);
        var atmOverlayChipVisualLayer = new Grid { IsHitTestVisible = false };
        atmOverlayChipVisualLayer.Children.Add(_atmOverlayChipContent);
        atmOverlayChipVisualLayer.Children.Add(_atmOverlayChipHoverLayer);
        // Outer chip border. Of the overlay row's parts, it is the only one created hit-testable.
        _atmOverlayChip = new Border
        {
            Child = atmOverlayChipVisualLayer,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        _atmOverlayChip.BindBackgroundBrush("Brush.SurfaceSecondary");
        _atmOverlayChip.SetCornerRadiusMetric(ComponentMetricKeys.RadiusFull);
        _atmOverlayChip.PointerEntered += (_, _) => _atmOverlayChipHoverLayer.IsVisible = true;
        _atmOverlayChip.PointerExited += (_, _) => _atmOverlayChipHoverLayer.IsVisible = false;
        // A left click on the chip raises `UnderlyingReferenceActivated`. See
        // `OnAtmOverlayChipPointerPressed`.
        _atmOverlayChip.PointerPressed += OnAtmOverlayChipPointerPressed;
        // The chip sits in the Auto column and is centred, while the two star columns hold the
        // dashed lines that run to the panel edges.
        var chipRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*, Auto, *"),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        var chipBaseline = new Border { IsHitTestVisible = false };
        chipBaseline.BindBackgroundBrush("Brush.SurfaceSecondary");
        Grid.SetColumnSpan(chipBaseline, 3);
        var leftDash = new AtmDashedLine { IsHitTestVisible = false };
        var rightDash = new AtmDashedLine { IsHitTestVisible = false };
        Grid.SetColumn(leftDash, 0);
        Grid.SetColumn(_atmOverlayChip, 1);
        Grid.SetColumn(rightDash, 2);
        // 基线放在最底层铺满整行，使中间 80px 列和两侧全宽虚线也落在同一条横轴上。
        chipRow.Children.Add(chipBaseline);
        chipRow.Children.Add(leftDash);
        chipRow.Children.Add(_atmOverlayChip);
        chipRow.Children.Add(rightDash);
        // The overlay starts hidden. Only `ApplyAtmOverlaySnapshot` makes it visible, and only
        // with a price and a reference row.
        _atmOverlay = new Border { Child = chipRow, IsVisible = false };
        // Avalonia 的 Canvas 是 Panel（非 Decorator），需要显式加 children，不能用 Child 属性
        _overlayCanvas = new Canvas();
        _overlayCanvas.Children.Add(_atmOverlay);
        // The body grid and the overlay canvas share one cell, so canvas coordinates line up with
        // body rows.
        _bodyAndOverlay = new Grid();
        _bodyAndOverlay.Children.Add(_bodyGrid);
        _bodyAndOverlay.Children.Add(_overlayCanvas);
        // The canvas draws above the grids, so the ATM chip covers the reference row.
        _bodyGrid.ZIndex = 0;
        _overlayCanvas.ZIndex = 10;
        // Any resize of the shared cell re-applies the overlay's width and top.
        _bodyAndOverlay.SizeChanged += (_, _) => UpdateAtmOverlayLayout();
        // 宿主列可能在 MonthGroupPanel 创建之后才收到真实宽度；在自身 Grid 的 SizeChanged 中重算列宽，
        // 确保拿到宽度时能立刻按正确的列宽布局。
        _bodyGrid.SizeChanged += (_, _) =>
        {
            // Recomputes pixel column widths as soon as the body has a real width.
            ApplySymmetricBodyColumns();
            UpdateAtmOverlayLayout();
        };
        // DockPanel with LastChildFill: 组头固定在顶,Body 填充剩余空间
        var rootLayout = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_groupHeaderBorder, Dock.Top);
        rootLayout.Children.Add(_groupHeaderBorder);
        rootLayout.Children.Add(_bodyAndOverlay);
        Content = rootLayout;

        // Runs before any data is loaded, so the volatility badge shows "--" until `LoadPairs`
        // supplies snapshots.
        UpdateGroupHeaderText();
        ApplyExpansionState();
        // A sort direction change made in the middle panel rebuilds the rows and resets the grids'
        // securities.
        _middle.StrikeSortDirectionChanged += _ => UpdateDisplayedPairs(true);
        this.PropertyChanged += OnPanelPropertyChanged;
    }

    /// <summary>
    /// Reacts only to changes of `IsVisible`. Other property changes are ignored.
    /// </summary>
    private void OnPanelPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != IsVisibleProperty)
            return;

        OnIsVisibleChanged();
    }

    private void OnIsVisibleChanged()
    {
        // The deferred work runs only when the panel becomes visible and deferred loading was
        // requested with `loadWhenVisible` true.
        if (!IsVisible || !_loadPairsWhenVisible)
            return;

        TryFlushDeferredLoad();

        // Retries the initial data request when the feed was prepared but its posted request found
        // the panel hidden and cleared its latch.
        if (_pairsLoaded && _hasStartedDataFeed)
            ScheduleInitialDataRequest();
    }

    /// <summary>
    /// Each call replaces any pending pairs, so the last call wins. With `loadWhenVisible` false,
    /// the pairs wait for `FlushDeferredLoadIfVisible` or `ForceRefreshDisplayedDataAsync`.
    /// </summary>
    public void QueueLoadPairs(
        IList<OptionPairData> pairs,
        Dictionary<Security, Dictionary<QuoteField, object>>? initialData = null,
        bool loadWhenVisible = true)
    {
        _deferredPairs = pairs;
        _deferredInitialData = initialData;
        _loadPairsWhenVisible = loadWhenVisible;

        // A visible panel loads immediately instead of waiting for a visibility change.
        if (IsVisible && _loadPairsWhenVisible)
            TryFlushDeferredLoad();
    }

    public bool FlushDeferredLoadIfVisible()
    {
        // Returns true only when this call performed the first load. A hidden panel, an already
        // loaded panel or a missing queue all return false.
        if (!IsVisible || _pairsLoaded || _deferredPairs == null)
            return false;

        TryFlushDeferredLoad();
        return _pairsLoaded;
    }

    private void TryFlushDeferredLoad()
    {
        // After the first load, queued pairs are kept but not consumed here. Reloading needs a
        // direct `LoadPairs` call.
        if (_pairsLoaded || _deferredPairs == null)
            return;

        var pairs = _deferredPairs;
        var initialData = _deferredInitialData;
        // The pending fields are cleared before loading, so a load started from inside `LoadPairs`
        // cannot reuse the same queue.
        _deferredPairs = null;
        _deferredInitialData = null;
        LoadPairs(pairs, initialData);
    }

    /// <summary>
    /// 加载（重置）分组的行数据。
    /// </summary>
    public void LoadPairs(IList<OptionPairData> pairs, Dictionary<Security, Dictionary<QuoteField, object>>? initialData = null)
    {
        // The pairs argument only chooses which securities get seed snapshots. The rows themselves
        // are always built from `_group.Pairs`.
        _initialData = initialData ?? new Dictionary<Security, Dictionary<QuoteField, object>>();
        // Collapsed picks rank by volume from `_initialData`, so a new snapshot invalidates them.
        InvalidateCollapsedPairs();
        // Recomputes the header, because the volatility badge reads from the snapshot just stored.
        UpdateGroupHeaderText();
        // Each grid gets a copy of only its own side's snapshot entries, or null when none match.
        _callGrid.ExtraRealtimeData = CreateInitialReply(pairs.Select(static pair => pair.CallSecurity));
        _putGrid.ExtraRealtimeData = CreateInitialReply(pairs.Select(static pair => pair.PutSecurity));
        _pairsLoaded = true;

        // The first load always passes true, so both grids receive a full security list.
        UpdateDisplayedPairs(true);
    }

    /// <summary>
    /// 强制刷新当前分组内可见 Call/Put 表格的行情数据。
    /// </summary>
    public async Task ForceRefreshDisplayedDataAsync()
    {
        // Also performs a pending load, whether or not the panel is visible, before refreshing.
        TryFlushDeferredLoad();
        if (!_pairsLoaded)
            return;

        // Only grids whose side is visible are refreshed. Both refreshes run at once and are
        // awaited together.
        var refreshTasks = new List<Task>(2);
        if (_callGrid.IsVisible)
            refreshTasks.Add(_callGrid.ForceRefreshDisplayedDataAsync());
        if (_putGrid.IsVisible)
            refreshTasks.Add(_putGrid.ForceRefreshDisplayedDataAsync());

        if (refreshTasks.Count == 0)
            return;

        await Task.WhenAll(refreshTasks);
    }

    public async Task ApplyHeaderFieldsAsync(IReadOnlyList<QuoteField> headerFields, bool refreshData)
    {
        // An empty or null field list is ignored.
        if (headerFields == null || headerFields.Count == 0)
            return;

        // Header fields applied before the first load and data feed start are dropped, not stored
        // for later.
        if (!_pairsLoaded || !_hasStartedDataFeed)
            return;

        // Reuses the caller's list when it already is a `List`, to avoid a copy.
        var fields = headerFields as List<QuoteField> ?? headerFields.ToList();
        _callGrid.SetGridColumnHeader(fields, needSave: false, isUpdate: false);
        _putGrid.SetGridColumnHeader(fields, needSave: false, isUpdate: false);
        // The middle column copies the call grid's header and row heights, so strike rows stay
        // level with the option rows.
        _middle.SetGridHeaderHeight(_callGrid.GridHeaderHeight);
        _middle.SetRowHeight(_callGrid.DataRowHeight);
        // 虚线位置依赖中间列高度，表头变化会改变该高度，可见 ATM 虚线需要同步刷新。
        UpdateAtmOverlayLayout();

        // Data is refreshed only when asked for and when the whole panel is visible.
        if (!refreshData || !IsVisible)
            return;

        var refreshTasks = new List<Task>(2);
        if (_callGrid.IsVisible)
            refreshTasks.Add(_callGrid.ForceRefreshDisplayedDataAsync());
        if (_putGrid.IsVisible)
            refreshTasks.Add(_putGrid.ForceRefreshDisplayedDataAsync());

        if (refreshTasks.Count > 0)
            await Task.WhenAll(refreshTasks);
    }

    /// <summary>
    /// Copies each matching field dictionary, so the grid never shares a dictionary with
    /// `_initialData`. For example, 3 securities of which 2 appear in the snapshot give a reply
    /// with 2 entries, and 0 matches give null.
    /// </summary>
    private InitialRealtimeReply? CreateInitialReply(IEnumerable<Security> securities)
    {
        // An empty snapshot gives null at once, so grids get no extra data.
        if (_initialData.Count == 0)
            return null;

        var data = new Dictionary<Security, Dictionary<QuoteField, object>>();
        foreach (var security in securities)
        {
            // Bad or placeholder securities, such as the blank sides of a reference row, are
            // skipped.
            if (Security.IsNullOrBad(security))
                continue;

            if (_initialData.TryGetValue(security, out var fields))
                data[security] = new Dictionary<QuoteField, object>(fields);
        }

        return data.Count > 0 ? new InitialRealtimeReply(data) : null;
    }

    // ---------------- 筛选 API ----------------

    public void SetMoneynessFilter(OptionMoneynessFilter filter)
    {
        // Setting the same moneyness filter again does nothing. A change re-renders only once
        // pairs are loaded.
        if (_moneynessFilter == filter) return;
        _moneynessFilter = filter;
        if (_pairsLoaded)
            RefreshPairRows();
    }

    public void SetTopFilter(
        OptionTopFilter filter,
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>> dataCache)
    {
        // There is no equality check, so every call recomputes the allowed sets from the given
        // cache.
        _topFilter = filter;
        if (filter == OptionTopFilter.None)
        {
            _topAllowedCallSecurities = null;
            _topAllowedPutSecurities = null;
        }
        else
        {
            // A hidden side gets an empty set rather than null. `GetDisplayed*Security` then
            // blanks every security on that side while it is hidden.
            var callSet = _showCallSide
                ? ComputeTopAllowedSet(filter, dataCache, true)
                : [];
            var putSet = _showPutSide
                ? ComputeTopAllowedSet(filter, dataCache, false)
                : [];

            // 任一可见侧尚未拿到评分数据时不启用 Top5 过滤，保留原始行。
            if ((_showCallSide && callSet.Count == 0) ||
                (_showPutSide && putSet.Count == 0))
            {
                // Clearing both sets makes `BuildRenderedPairs` fall back to all rows, even though
                // `_topFilter` is still set.
                _topAllowedCallSecurities = null;
                _topAllowedPutSecurities = null;
            }
            else
            {
                _topAllowedCallSecurities = callSet;
                _topAllowedPutSecurities = putSet;
            }
        }

        if (_pairsLoaded)
            RefreshPairRows();
    }

    public void SetAtmWindow(int window)
    {
        // Zero or negative windows are raised to 1. `int.MaxValue` is the value that turns the
        // window off.
        if (window <= 0) window = 1;
        if (_atmWindow == window) return;
        _atmWindow = window;
        if (_pairsLoaded)
            RefreshPairRows();
    }

    /// <summary>
    /// Hiding a grid also removes it from selection resolution and from forced refreshes, because
    /// both check `IsVisible`.
    /// </summary>
    public void SetSidesVisibility(bool showCall, bool showPut)
    {
        _showCallSide = showCall;
        _showPutSide = showPut;
        _callGrid.IsVisible = showCall;
        _putGrid.IsVisible = showPut;
        // 中间列固定 80，认购/认沽各占剩余一半；不参与筛选/裁剪，行高与两侧表格保持一致。
        ApplySymmetricBodyColumns();
    }

    private void ApplySymmetricBodyColumns()
    {
        // Needs the three-column layout built in the constructor.
        if (_bodyGrid.ColumnDefinitions.Count < 3)
            return;

        var totalWidth = _bodyGrid.Bounds.Width;
        // An unmeasured, NaN or infinite width keeps star sizing, with a zero width for any hidden
        // side.
        if (totalWidth <= 0 || double.IsNaN(totalWidth) || double.IsInfinity(totalWidth))
        {
            // 刚创建时宿主列还没有实测宽度，先用 1* 占位；布局测量出真实宽度后会立即重算成 80px 中间列。
            _bodyGrid.ColumnDefinitions[0].Width = _showCallSide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            _bodyGrid.ColumnDefinitions[1].Width = new GridLength(MiddleColumnWidth);
            _bodyGrid.ColumnDefinitions[2].Width = _showPutSide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            return;
        }

        // The middle column shrinks only when the whole body is narrower than 80 pixels.
        var compactMiddleWidth = Math.Min(MiddleColumnWidth, Math.Max(0, totalWidth));
        var visibleSides = (_showCallSide ? 1 : 0) + (_showPutSide ? 1 : 0);
        var remainingWidth = Math.Max(0, totalWidth - compactMiddleWidth);
        // Example: a width of 500 with both sides gives 80 + 210 + 210. With one side the visible
        // side gets 420. With no side visible, both side widths are 0.
        var sideWidth = visibleSides > 0 ? remainingWidth / visibleSides : 0;
        _bodyGrid.ColumnDefinitions[0].Width = _showCallSide ? new GridLength(sideWidth) : new GridLength(0);
        _bodyGrid.ColumnDefinitions[1].Width = new GridLength(compactMiddleWidth);
        _bodyGrid.ColumnDefinitions[2].Width = _showPutSide ? new GridLength(sideWidth) : new GridLength(0);
    }

    /// <summary>
    /// 返回当前分组参与 Top5 筛选的候选证券（按可见侧与价内外筛选）。
    /// </summary>
    internal IReadOnlyList<Security> GetTopFilterCandidateSecurities()
    {
        // A hash set removes duplicates, so the returned order is not defined. Reference rows,
        // hidden sides, moneyness-hidden options and bad securities are left out.
        var result = new HashSet<Security>();
        foreach (var pair in _group.Pairs)
        {
            if (pair.IsReferenceRow)
                continue;

            if (_showCallSide && IsPairVisibleByMoneyness(pair, true) && Security.IsGood(pair.CallSecurity))
                result.Add(pair.CallSecurity);

            if (_showPutSide && IsPairVisibleByMoneyness(pair, false) && Security.IsGood(pair.PutSecurity))
                result.Add(pair.PutSecurity);
        }

        return result.ToList();
    }

    /// <summary>
    /// 按 Top5 筛选类型计算本组的"允许入选证券集合"（Call/Put 分别计算）。
    /// - Volume/OpenInterest/RisePercent/ImpliedVolatility：降序取前 5 个。
    /// - FallPercent：按涨跌幅升序取前 5 个。
    /// </summary>
    private HashSet<Security> ComputeTopAllowedSet(OptionTopFilter filter,
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>> dataCache,
        bool isCall)
    {
        // Ranks over all of `_group.Pairs`, not the rendered rows, so the ATM window and sort
        // order do not affect Top5. Reference rows are excluded.
        var candidates = _group.Pairs
            .Where(p => !p.IsReferenceRow);

        var entries = new List<(Security Sec, double Score)>();
        foreach (var pair in candidates)
        {
            var sec = isCall ? pair.CallSecurity : pair.PutSecurity;
            if (!IsPairVisibleByMoneyness(pair, isCall))
                continue;
            if (Security.IsNullOrBad(sec))
                continue;
            // Securities without a cache entry or without a usable score are skipped, so fewer
            // than five may be chosen.
            if (!dataCache.TryGetValue(sec, out var fields))
                continue;

            if (!TryGetTopFilterScore(filter, fields, out var score))
                continue;

            entries.Add((sec, score));
        }

        // `OrderBy` is stable, so equal scores keep pair order. Example for FallPercent: scores
        // -5, -2, 1, 3, 4, 6 give the five lowest, -5 through 4.
        var sorted = filter == OptionTopFilter.FallPercent
            ? entries.OrderBy(static x => x.Score).ToList()
            : entries.OrderByDescending(static x => x.Score).ToList();

        return new HashSet<Security>(sorted.Take(5).Select(static x => x.Sec));
    }

    /// <summary>
    /// 返回 Top5 筛选类型对应的行情字段。
    /// </summary>
    internal static QuoteField GetTopFilterField(OptionTopFilter filter)
    {
        // Rise and Fall read the same field and differ only in sort direction. `None` and any
        // other value throw, so callers must check for `None` first.
        return filter switch
        {
            OptionTopFilter.Volume => QuoteFields.transaction_volume,
            OptionTopFilter.OpenInterest => QuoteFields.position,
            OptionTopFilter.RisePercent => QuoteFields.rise_percentage,
            OptionTopFilter.FallPercent => QuoteFields.rise_percentage,
            OptionTopFilter.ImpliedVolatility => QuoteFields.implied_volatility,
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, "Top5 筛选类型无对应行情字段。")
        };
    }

    /// <summary>
    /// 为 Top5 排序取得分值：
    /// Volume/OpenInterest/ImpliedVolatility 直接读取 security 快照字段；
    /// Rise/Fall 读取同一快照里的涨跌幅字段。
    /// </summary>
    private static bool TryGetTopFilterScore(
        OptionTopFilter filter,
        IReadOnlyDictionary<QuoteField, object> fields,
        out double score)
    {
        // The score stays 0 on every failure path.
        score = 0d;
        var field = GetTopFilterField(filter);
        if (!fields.TryGetValue(field, out var raw) || raw == null) return false;

        // The raw value is turned into invariant text and parsed with `NumberStyles.Any`, so a
        // boxed 12.5 gives 12.5 and thousands separators are accepted. NaN and infinities are
        // rejected.
        return double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any,
                                   CultureInfo.InvariantCulture, out score)
            && !double.IsNaN(score)
            && !double.IsInfinity(score);
    }

    // ---------------- 选择 ----------------

    public void ClearPanelSelection()
    {
        try
        {
            // The guard stops any selection event raised by clearing from running cross-side sync.
            _selectionSyncing = true;
            _callGrid.ClearSelection();
            _putGrid.ClearSelection();
        }
        finally
        {
            _selectionSyncing = false;
        }
    }

    public void EnsureAutoSelection()
    {
        // Clears the one-shot latch. The selection still happens only if auto selection is
        // enabled, pairs are loaded and a price is known.
        _hasAutoSelectedNearestOption = false;
        TryAutoSelectNearestOption();
    }

    /// <summary>
    /// 仅让当前可见表格跟随全局选择，不触发跨面板联动、不造成选择回环。
    /// </summary>
    public bool ApplyGlobalSelection(Security? security)
    {
        try
        {
            // Both sides are cleared first, so a miss leaves nothing selected in this group.
            _selectionSyncing = true;
            _callGrid.ClearSelection();
            _putGrid.ClearSelection();

            if (Security.IsNullOrBad(security))
                return false;

            // Matches each row's own call and put securities, call before put, and the first
            // matching row wins. The selection is tagged as `PanelLinkageSync`.
            for (int i = 0; i < _renderedPairs.Count; i++)
            {
                var pair = _renderedPairs[i];
                if (Security.IsGood(pair.CallSecurity) && pair.CallSecurity.Equals(security))
                {
                    _callGrid.SetSelectedSecurity(security, i, SecuritySelectionSource.PanelLinkageSync);
                    _hasAutoSelectedNearestOption = true;
                    return true;
                }

                if (Security.IsGood(pair.PutSecurity) && pair.PutSecurity.Equals(security))
                {
                    _putGrid.SetSelectedSecurity(security, i, SecuritySelectionSource.PanelLinkageSync);
                    _hasAutoSelectedNearestOption = true;
                    return true;
                }
            }

            // A miss is logged with the group's diagnostic tag before returning false.
            LogHelper.Quote.LogWarn(
                $"[MonthGroupPanel] 全局选择未命中当前分组 group={GetGroupLogTag()} security={security}");
            return false;
        }
        finally
        {
            _selectionSyncing = false;
        }
    }

    public bool TrySelectVisibleSecurityOrNearest(Security? preferredSecurity)
        => TrySelectVisibleSecurityOrNearest(preferredSecurity, out _, out _);

    public bool TrySelectVisibleSecurityOrNearest(Security? preferredSecurity, out double selectedRowCenterY, out bool matchedPreferred)
    {
        // Defaults for failure: no row centre and no preferred match.
        selectedRowCenterY = -1;
        matchedPreferred = false;
        if (!_pairsLoaded || _renderedPairs.Count == 0)
            return false;

        // The preferred security must be displayed in a visible grid. Otherwise the row nearest
        // the ATM anchor is selected and `matchedPreferred` stays false.
        if (TryResolveSelectableSecurity(preferredSecurity, out var preferred))
        {
            ApplyResolvedSelection(preferred);
            selectedRowCenterY = GetRenderedRowCenterY(preferred.RowIndex);
            matchedPreferred = true;
            return true;
        }

        var nearestRowIndex = FindNearestSelectableRenderedRowIndex();
        if (nearestRowIndex < 0 || !TryResolveSelectableRow(nearestRowIndex, out var nearest))
            return false;

        ApplyResolvedSelection(nearest);
        selectedRowCenterY = GetRenderedRowCenterY(nearest.RowIndex);
        return true;
    }

    public bool TrySelectFirstVisibleSecurity(out Security? selectedSecurity, out double selectedRowCenterY)
    {
        // On failure the caller gets `BadSecurity` and a row centre of -1.
        selectedSecurity = Security.BadSecurity;
        selectedRowCenterY = -1;
        if (!_pairsLoaded || _renderedPairs.Count == 0)
            return false;

        // Picks the first rendered row that has a displayed security in a visible grid, preferring
        // the call side.
        for (var i = 0; i < _renderedPairs.Count; i++)
        {
            if (!TryResolveSelectableRow(i, out var selection))
                continue;

            ApplyResolvedSelection(selection);
            selectedSecurity = selection.Security;
            selectedRowCenterY = GetRenderedRowCenterY(selection.RowIndex);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Row centre in panel coordinates: header 28, plus the row's offset in the middle panel, plus
    /// half a row. With offset 100 and row height 24 this is 140.
    /// </summary>
    private double GetRenderedRowCenterY(int rowIndex)
        => 28 + _middle.GetRowOffsetY(rowIndex) + _middle.RowHeight / 2;

    private void ApplyResolvedSelection(ResolvedOptionSelection selection)
    {
        // Marks the selection as done, so a later price update does not replace it with the
        // nearest option.
        _hasAutoSelectedNearestOption = true;
        SelectSingleSide(selection.SelectedGrid, selection.OtherGrid, selection.Security, selection.RowIndex);
    }

    private bool TryResolveSelectableSecurity(Security? security, out ResolvedOptionSelection selection)
    {
        selection = default;
        if (Security.IsNullOrBad(security))
            return false;

        for (var rowIndex = 0; rowIndex < _renderedPairs.Count; rowIndex++)
        {
            var pair = _renderedPairs[rowIndex];
            // Uses the displayed securities, so options blanked by the moneyness or Top5 filter
            // cannot be matched.
            var callSecurity = GetDisplayedCallSecurity(pair);
            if (_callGrid.IsVisible && !Security.IsNullOrBad(callSecurity) && callSecurity.Equals(security))
            {
                selection = new ResolvedOptionSelection(callSecurity, _callGrid, _putGrid, rowIndex);
                return true;
            }

            var putSecurity = GetDisplayedPutSecurity(pair);
            if (_putGrid.IsVisible && !Security.IsNullOrBad(putSecurity) && putSecurity.Equals(security))
            {
                selection = new ResolvedOptionSelection(putSecurity, _putGrid, _callGrid, rowIndex);
                return true;
            }
        }

        return false;
    }

    private bool TryResolveSelectableRow(int rowIndex, out ResolvedOptionSelection selection)
    {
        selection = default;
        // Out-of-range indices are rejected here, which keeps the outward search in
        // `FindNearestSelectableRenderedRowIndex` within bounds.
        if (rowIndex < 0 || rowIndex >= _renderedPairs.Count)
            return false;

        var pair = _renderedPairs[rowIndex];
        var callSecurity = GetDisplayedCallSecurity(pair);
        // Within one row the call side wins when both sides are selectable.
        if (_callGrid.IsVisible && !Security.IsNullOrBad(callSecurity))
        {
            selection = new ResolvedOptionSelection(callSecurity, _callGrid, _putGrid, rowIndex);
            return true;
        }

        var putSecurity = GetDisplayedPutSecurity(pair);
        if (_putGrid.IsVisible && !Security.IsNullOrBad(putSecurity))
        {
            selection = new ResolvedOptionSelection(putSecurity, _putGrid, _callGrid, rowIndex);
            return true;
        }

        return false;
    }

    private int FindNearestSelectableRenderedRowIndex()
    {
        // The anchor is the reference row, else the row with the strike nearest the price, else
        // row 0.
        var anchorRowIndex = _currentReferenceIndex >= 0
            ? _currentReferenceIndex
            : FindNearestOptionRowIndex(_currentUnderlyingPrice);

        if (anchorRowIndex < 0)
            anchorRowIndex = 0;

        // Searches outward, lower index first. For anchor 5 the order is 5, 4, 6, 3, 7 and so on.
        // Running as many steps as there are rows covers the whole list from any anchor.
        for (var distance = 0; distance < _renderedPairs.Count; distance++)
        {
            var lowerRowIndex = anchorRowIndex - distance;
            if (TryResolveSelectableRow(lowerRowIndex, out _))
                return lowerRowIndex;

            var higherRowIndex = anchorRowIndex + distance;
            if (distance > 0 && TryResolveSelectableRow(higherRowIndex, out _))
                return higherRowIndex;
        }

        return -1;
    }

    /// <summary>更新 ATM 参考行与标的行情浮层。</summary>
    public void UpdateAtm(double underlyingPrice, string underlyingCode, string underlyingName, double underlyingChange, double underlyingChangePct)
    {
        // An empty group or a non-positive price hides the overlay and returns before the stored
        // underlying values are overwritten, so the previous price stays in use.
        if (_group.Pairs.Count == 0 || underlyingPrice <= 0)
        {
            _atmOverlay.IsVisible = false;
            _currentReferenceIndex = -1;
            return;
        }

        _currentUnderlyingPrice = underlyingPrice;
        _currentUnderlyingCode = underlyingCode;
        _currentUnderlyingName = underlyingName;
        _currentUnderlyingChange = underlyingChange;
        _currentUnderlyingChangePct = underlyingChangePct;

        // The collapsed view has no reference row or chip. It only rebuilds its rows once if they
        // were picked before any price was known.
        if (IsCollapsedPairFilterActive)
        {
            _atmOverlay.IsVisible = false;
            _currentReferenceIndex = -1;
            if (_collapsedPairsNeedUnderlyingPrice)
            {
                InvalidateCollapsedPairs();
                UpdateDisplayedPairs(true);
            }

            TryAutoSelectNearestOption();
            return;
        }

        // May insert or move the reference row in `_group.Pairs` and re-render. It returns -1 only
        // for an empty group.
        var referenceIndex = EnsureReferenceRow(underlyingPrice);
        if (referenceIndex < 0)
        {
            _atmOverlay.IsVisible = false;
            _currentReferenceIndex = -1;
            return;
        }

        // The reference row's position is looked up in the rendered rows, because filtering and
        // descending sort change its index.
        var index = -1;
        for (var i = 0; i < _renderedPairs.Count; i++)
        {
            if (_renderedPairs[i].IsReferenceRow)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            _atmOverlay.IsVisible = false;
            _currentReferenceIndex = -1;
            return;
        }

        // Records the index before the snapshot, because `ApplyAtmOverlaySnapshot` and the overlay
        // layout both read it.
        _currentReferenceIndex = index;
        _middle.SetAtmRow(index);
        ApplyAtmOverlaySnapshot();
        TryAutoSelectNearestOption();
    }

    /// <summary>
    /// Each segment takes its font size, line height and brush from the theme once, at creation.
    /// </summary>
    private static FormattedTextLabel CreateAtmTextSegment(bool useNumericFont = false)
    {
        return new FormattedTextLabel
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = Themes.Fonts[FontKeys.Smallest],
            LineHeight = Themes.Fonts[LineHeightKeys.Height15],
            Foreground = Themes.Brushes["Brush.TextPrimary"],
            UseNumericFont = useNumericFont
        };
    }

    /// <summary>
    /// Positive values use the rise brush, negative values the fall brush, and zero the primary
    /// text brush.
    /// </summary>
    private static IBrush ResolveRiseFallBrush(double value)
    {
        if (value > 0) return Themes.Brushes["Brush.DataRise"];
        if (value < 0) return Themes.Brushes["Brush.DataFall"];
        return Themes.Brushes["Brush.TextPrimary"];
    }

    private void UpdateAtmOverlayLayout()
    {
        // Layout is skipped while the chip is hidden or no reference row is shown.
        if (!_atmOverlay.IsVisible || _currentReferenceIndex < 0)
            return;

        // Width falls back from the shared cell to the body grid to the panel itself. If all are
        // zero, the previous width is kept.
        var availableWidth = _bodyAndOverlay.Bounds.Width;
        if (availableWidth <= 0)
            availableWidth = _bodyGrid.Bounds.Width;
        if (availableWidth <= 0)
            availableWidth = Bounds.Width;
        if (availableWidth > 0)
            _atmOverlay.Width = availableWidth;
        Canvas.SetLeft(_atmOverlay, 0);
        _atmOverlay.Height = _middle.RowHeight;
        // The chip covers exactly one row, placed at the reference row's offset from the middle
        // panel.
        Canvas.SetTop(_atmOverlay, _middle.GetRowOffsetY(_currentReferenceIndex));
    }

    private void ApplyAtmOverlaySnapshot()
    {
        // With no price or no reference row, the chip is hidden and the labels keep their old
        // text.
        if (_currentUnderlyingPrice <= 0 || _currentReferenceIndex < 0)
        {
            _atmOverlay.IsVisible = false;
            return;
        }

        _atmCodeText.Text = _currentUnderlyingCode;
        _atmNameText.Text = _currentUnderlyingName;
        // "0.##" keeps at most two decimals, so 3.456 shows as 3.46 and 3.0 as 3.
        _atmPriceText.Text = $"{_currentUnderlyingPrice:0.##}";
        // Zero and positive changes get a "+", so 0 shows "+0" and -0.1 shows "-0.1". The percent
        // text follows the same rule.
        _atmChangeText.Text = $"{(_currentUnderlyingChange >= 0 ? "+" : "")}{_currentUnderlyingChange:0.##}";
        _atmChangePctText.Text = $"{(_currentUnderlyingChangePct >= 0 ? "+" : "")}{_currentUnderlyingChangePct:0.##}%";

        // Price and absolute change are coloured by the change, and the percent text by its own
        // sign.
        var priceBrush = ResolveRiseFallBrush(_currentUnderlyingChange);
        _atmPriceText.Foreground = priceBrush;
        _atmChangeText.Foreground = priceBrush;
        _atmChangePctText.Foreground = ResolveRiseFallBrush(_currentUnderlyingChangePct);

        _atmOverlay.IsVisible = true;
        UpdateAtmOverlayLayout();
    }

    /// <summary>
    /// Keeps exactly one reference row, at the price's position among real strikes. Example:
    /// strikes 2.0, R, 2.5, 3.0 with price 2.6 give insert index 2. R is removed from index 1 and
    /// reinserted before 3.0.
    /// </summary>
    private int EnsureReferenceRow(double underlyingPrice)
    {
        var existing = _group.Pairs.FirstOrDefault(p => p.IsReferenceRow);
        var existingIndex = existing == null ? -1 : _group.Pairs.IndexOf(existing);
        // The index counts only non-reference rows, so it stays valid after the old reference row
        // is removed.
        var insertIndex = GetReferenceInsertIndex(underlyingPrice);
        if (insertIndex < 0)
            return -1;

        // If the reference row is already in place, it is kept and only its ATM flag is refreshed.
        if (existingIndex == insertIndex && existing != null)
        {
            existing.IsAtmRow = true;
            return existingIndex;
        }

        if (existing != null)
            _group.Pairs.Remove(existing);

        // The reference row has no tradable securities, and its strike carries the underlying
        // price.
        var reference = new OptionPairData
        {
            StrikePrice = underlyingPrice,
            CallSecurity = Security.BadSecurity,
            PutSecurity = Security.BadSecurity,
            IsReferenceRow = true,
            IsAtmRow = true
        };

        // Only the new reference row keeps the ATM flag.
        foreach (var pair in _group.Pairs)
            pair.IsAtmRow = false;

        _group.Pairs.Insert(insertIndex, reference);

        // Re-renders once pairs are loaded, so the new reference row reaches the grids and the
        // middle panel.
        var shouldRefreshRenderedRows = existing == null || existingIndex != insertIndex;
        if (_pairsLoaded && shouldRefreshRenderedRows)
            RefreshPairRows();

        return insertIndex;
    }

    /// <summary>
    /// Rendered securities are fully reset only in the collapsed view. Other views re-render with a
    /// reorder.
    /// </summary>
    private void RefreshPairRows()
        => UpdateDisplayedPairs(IsCollapsedPairFilterActive);

    private void UpdateDisplayedPairs(bool resetLocalSecurities)
    {
        // Builders return fresh lists, so reversing here never alters `_group.Pairs` or the
        // collapsed cache.
        _renderedPairs.Clear();
        _renderedPairs.AddRange(BuildRenderedPairs());
        if (!_middle.StrikeSortAscending)
            _renderedPairs.Reverse();

        // In the collapsed view the reference index is left as `UpdateAtm` set it.
        if (!IsCollapsedPairFilterActive)
        {
            var referenceIndex = -1;
            for (var i = 0; i < _renderedPairs.Count; i++)
            {
                if (_renderedPairs[i].IsReferenceRow)
                {
                    referenceIndex = i;
                    break;
                }
            }

            _currentReferenceIndex = referenceIndex;
            if (referenceIndex >= 0)
                _middle.SetAtmRow(referenceIndex);
        }

        // Each rendered row maps to one entry on each side. Reference rows and filtered sides
        // become `BadSecurity`, so row i stays aligned across both grids and the middle panel.
        var callSecurities = _renderedPairs.Select(GetDisplayedCallSecurity).ToList();
        var putSecurities = _renderedPairs.Select(GetDisplayedPutSecurity).ToList();
        // A full reset rebuilds each grid's security list. Snapshots are kept only once the feed
        // has started, so the first call starts empty.
        if (resetLocalSecurities || !_hasStartedDataFeed)
        {
            var preserveCachedSnapshots = _hasStartedDataFeed;
            _callGrid.OutSetLocalSecurities(callSecurities, preserveCachedSnapshots);
            _putGrid.OutSetLocalSecurities(putSecurities, preserveCachedSnapshots);
        }
        else
        {
            // Without a reset, the grids keep their securities and only reorder them, for example
            // after a sort flip.
            _callGrid.OutUpdateLocalSecurityOrder(callSecurities);
            _putGrid.OutUpdateLocalSecurityOrder(putSecurities);
        }

        // On the first render the feed is prepared without a request. The request itself is posted
        // separately, so it can wait until the panel is visible.
        if (!_hasStartedDataFeed)
        {
            _callGrid.PrepareDataFeedWithoutRequest();
            _putGrid.PrepareDataFeedWithoutRequest();
            _hasStartedDataFeed = true;
            ScheduleInitialDataRequest();
        }

        // Heights are re-synced before the pairs reach the middle panel, so its row offsets match
        // the grids.
        _middle.SetGridHeaderHeight(_callGrid.GridHeaderHeight);
        _middle.SetRowHeight(_callGrid.DataRowHeight);
        _middle.SetPairs(_renderedPairs);
        if (_currentReferenceIndex >= 0)
            _middle.SetAtmRow(_currentReferenceIndex);
        // Grids are told which rows are reference rows. The collapsed view sends an empty list.
        ApplyReferenceRowIndexes();
        TryAutoSelectNearestOption();
        UpdateAtmOverlayLayout();
    }

    private void ScheduleInitialDataRequest()
    {
        // Only one request can be queued or in progress. A request that ran keeps the latch set,
        // so the initial request is never repeated.
        if (_initialDataRequestQueuedOrStarted)
            return;

        _initialDataRequestQueuedOrStarted = true;
        // Background priority lets pending layout and input run before the request.
        Dispatcher.UIThread.Post(() =>
        {
            // A hidden or unloaded panel drops this attempt and clears the latch, so
            // `OnIsVisibleChanged` can post again.
            if (!IsVisible || !_pairsLoaded)
            {
                _initialDataRequestQueuedOrStarted = false;
                return;
            }

            _callGrid.RequestPreparedDataFeed();
            _putGrid.RequestPreparedDataFeed();
        }, DispatcherPriority.Background);
    }

    private List<OptionPairData> BuildRenderedPairs()
    {
        // Precedence: the collapsed view first, then the ATM window while Top5 is off, then Top5
        // while at least one allowed set exists, then all pairs.
        if (IsCollapsedPairFilterActive)
        {
            if (_collapsedPairsDirty)
                RebuildCollapsedPairs();

            return [.. _collapsedPairs];
        }

        // Top5 过滤优先于 ATM 窗口；未启用 Top5 时才按 ATM 窗口收缩行集合。
        if (_atmWindow != int.MaxValue && _topFilter == OptionTopFilter.None)
            return BuildAtmWindowedPairs(_atmWindow);

        // Top5 chosen but without allowed sets, because there was no score data, falls through to
        // all pairs.
        if (_topFilter != OptionTopFilter.None
            && (_topAllowedCallSecurities != null || _topAllowedPutSecurities != null))
        {
            var filtered = new List<OptionPairData>(_group.Pairs.Count);
            foreach (var pair in _group.Pairs)
            {
                if (pair.IsReferenceRow)
                {
                    // ATM 参考行只是排序锚点，始终保留。
                    filtered.Add(pair);
                    continue;
                }

                // A row survives when either side is allowed. The non-allowed side of a kept row
                // is blanked later by `GetDisplayed*Security`.
                var needCall = !Security.IsNullOrBad(pair.CallSecurity)
                    && _topAllowedCallSecurities != null
                    && _topAllowedCallSecurities.Contains(pair.CallSecurity);
                var needPut = !Security.IsNullOrBad(pair.PutSecurity)
                    && _topAllowedPutSecurities != null
                    && _topAllowedPutSecurities.Contains(pair.PutSecurity);

                if (needCall || needPut)
                    filtered.Add(pair);
            }

            return filtered;
        }

        return [.. _group.Pairs];
    }

    private List<OptionPairData> BuildAtmWindowedPairs(int window)
    {
        var allPairs = _group.Pairs;
        // Example: window 6 around a reference at index 10 of 20 gives start 7 and end 13. That is
        // 7 rows, the reference plus 3 on each side.
        var half = Math.Max(1, window / 2);

        var referenceIndex = -1;
        for (var i = 0; i < allPairs.Count; i++)
        {
            if (allPairs[i].IsReferenceRow)
            {
                referenceIndex = i;
                break;
            }
        }

        if (referenceIndex < 0)
        {
            // Without a reference row, the first `window` pairs are used while the price is
            // unknown. Otherwise the `window` strikes nearest the price are used, shown in
            // ascending strike order.
            return _currentUnderlyingPrice <= 0
                ? allPairs.Take(window).ToList()
                : allPairs.OrderBy(p => Math.Abs(p.StrikePrice - _currentUnderlyingPrice))
                          .Take(window)
                          .OrderBy(p => p.StrikePrice)
                          .ToList();
        }

        // 围绕参考行上下各取 half 档；任一侧越界时把缺的档位补到另一侧，
        // 保证行数尽量达到 window。若总档位数不足，则取全部。
        var start = Math.Max(0, referenceIndex - half);
        var end = Math.Min(allPairs.Count - 1, referenceIndex + half);
        // Widens the range until it spans `window` steps. Example: a reference at 2 with window 6
        // gives 0..5, then the range is widened to 0..6 because the start is already at 0.
        while (end - start < window && (start > 0 || end < allPairs.Count - 1))
        {
            if (start > 0) start--;
            else if (end < allPairs.Count - 1) end++;
            else break;
        }

        var result = new List<OptionPairData>(end - start + 1);
        for (var i = start; i <= end; i++)
            result.Add(allPairs[i]);
        return result;
    }

    private void RebuildCollapsedPairs()
    {
        // The collapsed view shows at most two rows, the best call strike and the best put strike,
        // merged into one row when they share a strike.
        _collapsedPairs.Clear();
        _collapsedPairsNeedUnderlyingPrice = false;

        var realPairs = _group.Pairs
            .Where(static pair => !pair.IsReferenceRow)
            .ToList();
        // Zero or one real pair is shown as is, using the original objects.
        if (realPairs.Count <= 1)
        {
            _collapsedPairs.AddRange(realPairs);
            _collapsedPairsDirty = false;
            return;
        }

        var hasCallPair = TrySelectCollapsedPair(realPairs, isCall: true, out var callPair);
        var hasPutPair = TrySelectCollapsedPair(realPairs, isCall: false, out var putPair);
        // The nearest-strike fallback applies only when neither side has a single good security.
        // The chosen pair is placed in the call slot.
        if (!hasCallPair && !hasPutPair && TrySelectNearestPair(realPairs, out var nearestPair))
        {
            callPair = nearestPair;
            hasCallPair = true;
        }

        // Rows are keyed by strike, so a call and a put at the same strike end up in one row.
        var pairMap = new Dictionary<double, OptionPairData>();
        if (hasCallPair)
            AddCollapsedSidePair(pairMap, callPair!, isCall: true);

        if (hasPutPair)
            AddCollapsedSidePair(pairMap, putPair!, isCall: false);

        // The output is sorted by ascending strike. Descending display is handled by the caller's
        // reverse.
        _collapsedPairs.AddRange(
            pairMap.Values
                .OrderBy(static pair => pair.StrikePrice));
        _collapsedPairsDirty = false;
    }

    private bool TrySelectCollapsedPair(
        IReadOnlyList<OptionPairData> pairs,
        bool isCall,
        out OptionPairData? selectedPair)
    {
        // Only pairs whose side holds a good security compete.
        var entries = pairs
            .Where(pair => !Security.IsNullOrBad(isCall ? pair.CallSecurity : pair.PutSecurity))
            .ToList();
        if (entries.Count == 0)
        {
            selectedPair = null;
            return false;
        }

        // Ranks by transaction volume from the initial snapshot. Equal volumes keep list order, so
        // volumes 0, 120, 120 pick the second pair.
        var bestVolume = entries
            .Select((pair, index) => new
            {
                Pair = pair,
                Order = index,
                Volume = GetTransactionVolume(isCall ? pair.CallSecurity : pair.PutSecurity)
            })
            .OrderByDescending(item => item.Volume)
            .ThenBy(item => item.Order)
            .First();

        // If no candidate has positive volume, for example with no snapshot, the strike nearest
        // the price is used instead.
        if (bestVolume.Volume > 0)
        {
            selectedPair = bestVolume.Pair;
            return true;
        }

        return TrySelectNearestPair(entries, out selectedPair);
    }

    private static void AddCollapsedSidePair(
        IDictionary<double, OptionPairData> pairMap,
        OptionPairData sourcePair,
        bool isCall)
    {
        // Builds a new row object carrying only the chosen side. The other side stays
        // `BadSecurity` unless a later call fills it at the same strike.
        if (!pairMap.TryGetValue(sourcePair.StrikePrice, out var targetPair))
        {
            targetPair = new OptionPairData
            {
                StrikePrice = sourcePair.StrikePrice,
                CallSecurity = Security.BadSecurity,
                PutSecurity = Security.BadSecurity
            };
            pairMap[sourcePair.StrikePrice] = targetPair;
        }

        if (isCall)
            targetPair.CallSecurity = sourcePair.CallSecurity ?? Security.BadSecurity;
        else
            targetPair.PutSecurity = sourcePair.PutSecurity ?? Security.BadSecurity;
    }

    private bool TrySelectNearestPair(
        IReadOnlyList<OptionPairData> pairs,
        out OptionPairData? selectedPair)
    {
        if (pairs.Count == 0)
        {
            selectedPair = null;
            return false;
        }

        // With no price yet, the first pair is returned and the rebuild is flagged, so `UpdateAtm`
        // redoes it when a price arrives.
        if (_currentUnderlyingPrice <= 0)
        {
            _collapsedPairsNeedUnderlyingPrice = true;
            selectedPair = pairs[0];
            return true;
        }

        // Stable ordering means the earlier pair wins a distance tie.
        selectedPair = pairs
            .OrderBy(item => Math.Abs(item.StrikePrice - _currentUnderlyingPrice))
            .First();
        return true;
    }

    /// <summary>
    /// Returns 0 for bad securities and for missing, null or unparseable values, so those never
    /// outrank a traded option.
    /// </summary>
    private double GetTransactionVolume(Security security)
    {
        if (Security.IsNullOrBad(security) ||
            !_initialData.TryGetValue(security, out var fields))
        {
            return 0;
        }

        if (!fields.TryGetValue(QuoteFields.TransactionVolume, out var raw) || raw == null)
            return 0;

        // Parsed with the current culture, unlike the invariant parsing in `TryGetTopFilterScore`.
        return double.TryParse(raw.ToString(), out var volume) ? volume : 0;
    }

    private void InvalidateCollapsedPairs()
    {
        _collapsedPairsDirty = true;
        _collapsedPairsNeedUnderlyingPrice = false;
    }

    /// <summary>
    /// Returns `BadSecurity` for reference rows, options hidden by moneyness, and options outside a
    /// non-null Top5 call set. This keeps the row but leaves its call cell empty.
    /// </summary>
    private Security GetDisplayedCallSecurity(OptionPairData pair)
    {
        if (pair.IsReferenceRow || !IsPairVisibleByMoneyness(pair, isCall: true))
            return Security.BadSecurity;

        var sec = pair.CallSecurity ?? Security.BadSecurity;
        if (_topAllowedCallSecurities != null && !Security.IsNullOrBad(sec) && !_topAllowedCallSecurities.Contains(sec))
            return Security.BadSecurity;

        return sec;
    }

    /// <summary>
    /// The put counterpart of `GetDisplayedCallSecurity`, checked against the put-side Top5 set.
    /// </summary>
    private Security GetDisplayedPutSecurity(OptionPairData pair)
    {
        if (pair.IsReferenceRow || !IsPairVisibleByMoneyness(pair, isCall: false))
            return Security.BadSecurity;

        var sec = pair.PutSecurity ?? Security.BadSecurity;
        if (_topAllowedPutSecurities != null && !Security.IsNullOrBad(sec) && !_topAllowedPutSecurities.Contains(sec))
            return Security.BadSecurity;

        return sec;
    }

    private bool IsPairVisibleByMoneyness(OptionPairData pair, bool isCall)
    {
        // With no known price, every option counts as visible whatever the filter.
        if (_moneynessFilter == OptionMoneynessFilter.All || _currentUnderlyingPrice <= 0)
            return true;

        // A call is in the money below the price and a put above it. A strike equal to the price
        // counts as out of the money for both. With price 3.0, a 2.5 call is in the money and a
        // 2.5 put is not.
        var isItm = isCall ? pair.StrikePrice < _currentUnderlyingPrice : pair.StrikePrice > _currentUnderlyingPrice;
        return _moneynessFilter == OptionMoneynessFilter.InTheMoney ? isItm : !isItm;
    }

    private void ApplyReferenceRowIndexes()
    {
        // The collapsed view has no reference rows. Otherwise every reference row index is
        // collected.
        List<int> indexes = IsCollapsedPairFilterActive
            ? []
            : [.. _renderedPairs
                .Select(static (pair, index) => pair.IsReferenceRow ? index : -1)
                .Where(static index => index >= 0)];

        _callGrid.OutSetReferenceRowIndexes(indexes);
        _putGrid.OutSetReferenceRowIndexes(indexes);
    }

    private void TryAutoSelectNearestOption()
    {
        if (!EnableAutoSelection)
            return;

        // Runs once per latch reset, and only with loaded pairs and a known price.
        if (_hasAutoSelectedNearestOption || !_pairsLoaded || _currentUnderlyingPrice <= 0)
            return;

        var nearestRowIndex = FindNearestOptionRowIndex(_currentUnderlyingPrice);

        if (nearestRowIndex < 0 || nearestRowIndex >= _renderedPairs.Count)
            return;

        // Checks the pair's own securities, not the displayed ones. It prefers the call, and sets
        // the latch even if neither side could be selected.
        var pair = _renderedPairs[nearestRowIndex];
        if (!Security.IsNullOrBad(pair.CallSecurity))
            SelectSingleSide(_callGrid, _putGrid, pair.CallSecurity, nearestRowIndex);
        else if (!Security.IsNullOrBad(pair.PutSecurity))
            SelectSingleSide(_putGrid, _callGrid, pair.PutSecurity, nearestRowIndex);

        _hasAutoSelectedNearestOption = true;
    }

    /// <summary>
    /// Returns the index of the rendered row whose strike is nearest the price, or -1. Reference
    /// rows and rows with no good security are skipped.
    /// </summary>
    private int FindNearestOptionRowIndex(double underlyingPrice)
    {
        var distance = double.MaxValue;
        var rowIndex = -1;

        for (var i = 0; i < _renderedPairs.Count; i++)
        {
            var pair = _renderedPairs[i];
            if (pair.IsReferenceRow)
                continue;

            if (Security.IsNullOrBad(pair.CallSecurity) && Security.IsNullOrBad(pair.PutSecurity))
                continue;

            var candidateDistance = Math.Abs(pair.StrikePrice - underlyingPrice);
            // The strict comparison keeps the first row of a tie. With price 2.75 and ascending
            // strikes 2.5 and 3.0, the 2.5 row wins.
            if (candidateDistance >= distance)
                continue;

            distance = candidateDistance;
            rowIndex = i;
        }

        return rowIndex;
    }

    /// <summary>
    /// Call 侧被选中：清空 Put 侧的选中。
    /// </summary>
    private void OnCallSelectionChanged(object? sender, EventArgs e)
    {
        // Any call-side selection ends auto selection, clears the put side and bubbles the
        // selection upward.
        _hasAutoSelectedNearestOption = true;
        SyncSingleSideSelection(_putGrid);
        RaiseSecuritySelected(e);
    }

    /// <summary>
    /// Put 侧被选中：清空 Call 侧的选中。
    /// </summary>
    private void OnPutSelectionChanged(object? sender, EventArgs e)
    {
        // The put counterpart: it ends auto selection, clears the call side and bubbles the
        // selection upward.
        _hasAutoSelectedNearestOption = true;
        SyncSingleSideSelection(_callGrid);
        RaiseSecuritySelected(e);
    }

    private void RaiseSecuritySelected(EventArgs e)
    {
        // Only `SelectedSecuritiesArgs` with at least one entry bubble up. Only the first entry is
        // reported, and bad ones are dropped.
        if (e is SelectedSecuritiesArgs args && args.SelectedSecurities is { Count: > 0 } secs)
        {
            var sel = secs[0];
            if (!Security.IsNullOrBad(sel))
                SecuritySelected?.Invoke(this, sel, args.SelectionSource);
        }
    }

    /// <summary>
    /// 方案 C：把一侧的选中直接清掉，实现"单侧选中"模式。
    /// 使用 _selectionSyncing 防止回环。
    /// </summary>
    private void SyncSingleSideSelection(SecurityPaintGridBaseWidget otherGrid)
    {
        // Skipped while this panel is changing selections itself, or when cross-side single
        // selection is turned off.
        if (_selectionSyncing || !IsCrossSideSingleSelectionEnabled)
            return;

        try
        {
            _selectionSyncing = true;
            otherGrid.ClearSelection();
        }
        finally
        {
            _selectionSyncing = false;
        }
    }

    private void SelectSingleSide(
        SecurityPaintGridBaseWidget selectedGrid,
        SecurityPaintGridBaseWidget otherGrid,
        Security security,
        int rowIndex)
    {
        try
        {
            _selectionSyncing = true;
            // Clears the other side before selecting, with the guard set, so selection events
            // raised in between do not clear the new choice.
            otherGrid.ClearSelection();
            // 程序化把这一侧的那支证券塞进去选中，不改行选择模式（整行/单元格）。
            selectedGrid.SetSelectedSecurity(security, rowIndex);
        }
        finally
        {
            _selectionSyncing = false;
        }
    }

    private int GetReferenceInsertIndex(double underlyingPrice)
    {
        var rowIndex = 0;

        // Counts only real strikes. The result is the index of the first strike at or above the
        // price, so a price equal to a strike goes before it. A price above all strikes goes last.
        foreach (var pair in _group.Pairs)
        {
            if (pair.IsReferenceRow)
                continue;

            if (underlyingPrice <= pair.StrikePrice)
                return rowIndex;

            rowIndex++;
        }

        // An empty group gives -1. A group holding only a reference row gives 0.
        return _group.Pairs.Count == 0 ? -1 : rowIndex;
    }

    /// <summary>
    /// Header taps are unsubscribed in single-month mode, so this handler runs only in multi-month
    /// mode.
    /// </summary>
    private void OnGroupHeaderTapped(object? sender, TappedEventArgs e)
    {
        ToggleGroupExpansion();
    }

    private void OnAtmOverlayChipPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press counts. Other buttons leave the event unhandled.
        if (e.GetCurrentPoint(_atmOverlayChip).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
            return;

        // Nothing is raised when the group has no good target security.
        if (_group.TargetSecurity == null || Security.IsNullOrBad(_group.TargetSecurity))
            return;

        UnderlyingReferenceActivated?.Invoke(this, _group);
        // Marks the press handled after raising the event.
        e.Handled = true;
    }

    /// <summary>
    /// Hides the column headers of both grids and of the middle panel.
    /// </summary>
    public void HideInternalColumnHeaders()
    {
        _callGrid.GridHeaderIsHide = true;
        _putGrid.GridHeaderIsHide = true;
        _middle.SetHeaderVisible(false);
    }

    /// <summary>
    /// These handlers are added next to the panel's own width mirroring, not in place of it.
    /// </summary>
    public void AddColumnWidthChangedHandler(
        Action<ColumnArgs> callHandler,
        Action<ColumnArgs> putHandler)
    {
        _callGrid.ColumnWidthChanged += callHandler;
        _putGrid.ColumnWidthChanged += putHandler;
    }

    public void ToggleExpansion()
    {
        // Has no effect in single-month mode, where the arrow is hidden.
        if (!_arrowIcon.IsVisible)
            return;

        ToggleGroupExpansion();
    }

    private void ToggleGroupExpansion()
    {
        _group.IsExpanded = !_group.IsExpanded;
        // Re-arms auto selection, so the newly shown rows can select the nearest option.
        _hasAutoSelectedNearestOption = false;
        ApplyExpansionState();
        // Places the reference row before rendering, so the rendered rows include it.
        if (_group.IsExpanded && _currentUnderlyingPrice > 0)
            EnsureReferenceRow(_currentUnderlyingPrice);
        UpdateDisplayedPairs(true);
        // The chip is refreshed after rendering, because it needs the new reference index.
        if (_group.IsExpanded && _currentUnderlyingPrice > 0)
            ApplyAtmOverlaySnapshot();
    }

    public void SetStrikeSortAscending(bool ascending)
    {
        // An unchanged direction does nothing. A change only reorders the grids' existing
        // securities.
        if (_middle.StrikeSortAscending == ascending)
            return;

        _middle.SetSortAscending(ascending);
        UpdateDisplayedPairs(false);
    }

    public void SetSingleMonthMode(bool single)
    {
        if (single)
        {
            // Both states are captured before expanding, to decide whether rows must be rebuilt
            // and whether that needs a full reset.
            var previousCollapsed = IsCollapsedPairFilterActive;
            var wasCollapsed = !_group.IsExpanded;
            _arrowIcon.IsVisible = false;
            _groupHeaderBorder.Cursor = new Cursor(StandardCursorType.Arrow);
            _groupHeaderBorder.Tapped -= OnGroupHeaderTapped;
            // Single-month mode always shows the group expanded.
            _group.IsExpanded = true;
            ApplyExpansionState();
            // Re-renders only if the rows were hidden or collapsed. A full reset is needed only
            // when the collapsed summary rows were showing.
            if (_pairsLoaded && (wasCollapsed || previousCollapsed))
                UpdateDisplayedPairs(previousCollapsed);
        }
        else
        {
            _arrowIcon.IsVisible = true;
            _groupHeaderBorder.Cursor = new Cursor(StandardCursorType.Hand);
            // Removing before adding keeps exactly one subscription however often this branch
            // runs. The expansion state is left as it is.
            _groupHeaderBorder.Tapped -= OnGroupHeaderTapped;
            _groupHeaderBorder.Tapped += OnGroupHeaderTapped;
        }
    }

    private void ApplyExpansionState()
    {
        _arrowIcon.IconKey = _group.IsExpanded ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12;
        ApplyGroupHeaderBackground();
        // The body stays visible while collapsed when the group uses the collapsed summary view.
        _bodyAndOverlay.IsVisible = _group.UseCollapsedPairFilter || _group.IsExpanded;
    }

    private void ApplyGroupHeaderBackground()
    {
        _groupHeaderBorder.BindBackgroundBrush(_group.IsExpanded
            ? "Brush.SurfaceTertiary2"
            : "Brush.SurfaceQuaternary");
        // The call and put side labels show only while the group is expanded.
        _callSideLabel.IsVisible = _group.IsExpanded;
        _putSideLabel.IsVisible = _group.IsExpanded;
    }

    /// <summary>
    /// The summary view applies only to groups that use it, and only while they are collapsed.
    /// </summary>
    private bool IsCollapsedPairFilterActive => _group.UseCollapsedPairFilter && !_group.IsExpanded;

    /// <summary>
    /// 构建分组诊断标识，仅用于日志定位，不参与任何业务判断。
    /// </summary>
    private string GetGroupLogTag()
    {
        // Joins expiry date, underlying key, month key and serial flag with '|', for logs only.
        return $"{_group.ExpireDate:yyyyMMdd}|{_group.UnderlyingKey}|{_group.MonthKey}|" +
               $"serial={_group.IsSerialOption}";
    }

    private void UpdateGroupHeaderText()
    {
        // Days are truncated toward zero and floored at 0, so past expiries show 0.
        var daysToExpire = Math.Max(0, (int)(_group.ExpireDate - DateTime.Today).TotalDays);
        // Summary-view groups are titled by underlying name. Others show the expiry date followed
        // by "到期".
        _expiryDateText.Text = _group.UseCollapsedPairFilter
            ? ResolveTemporaryGroupTitle()
            : _group.ExpireDate.ToString("yyyy-MM-dd") + " 到期";
        _daysLeftText.Text = $"剩余 {daysToExpire} 天";
        _historyVolatilityText.Text = "历史波动率 " + ResolveHistoryVolatilityText();
    }

    private void UpdateMonthStateBadges()
    {
        OptionTSectionHeaderVisuals.RefreshMonthStateBadges(
            _monthStateBadgeHost,
            _group.IsSerialOption,
            _isMainMonth);
    }

    /// <summary>
    /// Throws, like `ResolveUnderlyingMonthTitle`, when the underlying name is blank.
    /// </summary>
    private string ResolveTemporaryGroupTitle()
    {
        return ResolveUnderlyingMonthTitle();
    }

    /// <summary>
    /// 把分组标题同步为 Call/Put 表格的显示名称。
    /// </summary>
    private void ApplyQuotationNavigationSourceTitles()
    {
        // The grids' display names are the underlying title plus a call or put suffix. A blank
        // name throws.
        var title = ResolveUnderlyingMonthTitle();
        _callGrid.DisplayName = title + "-认购";
        _putGrid.DisplayName = title + "-认沽";
    }

    private IReadOnlyList<Security>? ResolveCallQuotationNavigationSource()
    {
        return ResolveQuotationNavigationSource(isCall: true);
    }

    private IReadOnlyList<Security>? ResolvePutQuotationNavigationSource()
    {
        return ResolveQuotationNavigationSource(isCall: false);
    }

    private IReadOnlyList<Security>? ResolveQuotationNavigationSource(bool isCall)
    {
        // Outside the collapsed view, no navigation list is offered.
        if (!IsCollapsedPairFilterActive)
            return null;

        // Lists every good security on that side from all real pairs, not just the one or two
        // shown, in `_group.Pairs` order.
        var securities = _group.Pairs
            .Where(static pair => !pair.IsReferenceRow)
            .Select(pair => isCall ? pair.CallSecurity : pair.PutSecurity)
            .Where(Security.IsGood)
            .ToList();

        return securities.Count > 0 ? securities : null;
    }

    /// <summary>
    /// 返回分组标的名称作为标题；缺失时抛出异常。
    /// </summary>
    private string ResolveUnderlyingMonthTitle()
    {
        // The name is returned trimmed. A null, empty or whitespace-only name throws with the
        // group's tag.
        if (!string.IsNullOrWhiteSpace(_group.UnderlyingName))
            return _group.UnderlyingName.Trim();

        throw new InvalidOperationException("OptionT group missing UnderlyingName: " + GetGroupLogTag());
    }

    private string ResolveHistoryVolatilityText()
    {
        // Uses the first pair, in `_group.Pairs` order, whose call or put formats to a real value.
        // Reference rows have no securities, so they are skipped.
        foreach (var pair in _group.Pairs)
        {
            if (TryFormatHistoryVolatility(pair.CallSecurity, out var text)
                || TryFormatHistoryVolatility(pair.PutSecurity, out text))
            {
                return text;
            }
        }

        return "--";
    }

    private bool TryFormatHistoryVolatility(Security security, out string text)
    {
        text = string.Empty;
        if (Security.IsNullOrBad(security) ||
            !_initialData.TryGetValue(security, out var fields) ||
            !fields.TryGetValue(QuoteFields.history_volatility, out var raw) ||
            raw == null)
        {
            return false;
        }

        var formatted = FieldTextConverter.Convert(security, QuoteFields.history_volatility, raw,
            FieldValueFormat.percentage_no_plus, fields);
        // Placeholder output counts as missing, so the scan moves on to the next security.
        if (FieldTextConverter.IsPlaceholderText(formatted))
            return false;

        text = formatted;
        return true;
    }

    private void OnCallColumnWidthChanged(ColumnArgs args)
    {
        // The guard stops a width change made by the mirroring from being mirrored back.
        if (_widthSyncing)
            return;

        SyncWidthMirror(args, fromCall: true);
    }

    /// <summary>
    /// Put-side counterpart: mirrors a put column width to the call grid unless mirroring is
    /// already in progress.
    /// </summary>
    private void OnPutColumnWidthChanged(ColumnArgs args)
    {
        if (_widthSyncing)
            return;

        SyncWidthMirror(args, fromCall: false);
    }

    private void SyncWidthMirror(ColumnArgs args, bool fromCall)
    {
        try
        {
            // The guard is released in `finally`, so an exception in the sync cannot leave
            // mirroring blocked.
            _widthSyncing = true;
            // 按字段把列宽同步到另一侧（Put↔Call）。
            (fromCall ? (SecurityPaintGridBaseWidget)_putGrid : _callGrid)
                .SyncColumnWidthByField(args.QuoteField, args.ColumnWidth);
        }
        finally
        {
            _widthSyncing = false;
        }
    }
}
