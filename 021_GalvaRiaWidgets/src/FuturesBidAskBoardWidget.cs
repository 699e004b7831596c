/*
 * Renders a two-sided order book: a summary band with total buy and sell shares, their percentage
 * split and a split bar, then bid rows on the left and ask rows on the right. The constructor's
 * stacked flag picks one of two layouts. The default layout has up to five levels and sizes its
 * fixed sections from the widget height. The stacked layout has ten row slots and picks its level
 * count from market and user permission. The controller pushes each BidAskBoardSnapshot through
 * ApplySnapshot, which renders every row with the shared _layoutStyle. Both layouts raise
 * HeightAdjustmentRequested when the level count changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaControls = Avalonia.Controls;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Events;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.BidAsk;
using IconKeys = GalvaRia.UI.IconKeys;

namespace GalvaRia.Widgets;

/// <summary>
/// Each row is a BidAskLevelRowControl whose price text opens an order through BidAskOrderInvoker.
/// AI configuration is refused because the widget is read-only.
/// </summary>
public sealed class FuturesBidAskBoardWidget
    : Widget,
        ISecuritySettable,
        ISecuritySelectionReceiver,
        IAICapableWidget,
        IDiyPanelHeightAdjustmentProvider,
        IDiyPanelTitleProvider
{
    /// <summary>
    /// The summary grid's "22,6,22" rows add up to this value, so the summary fits its host
    /// exactly.
    /// </summary>
    private const double SummarySectionHeight = 50d;
    private const double BoardVerticalPadding = 4d;
    /// <summary>
    /// Upper bound for the default board area. UpdateAdaptiveLayout shrinks it when the widget is
    /// shorter.
    /// </summary>
    private const double BoardSectionMaxHeight = 128d;
    private const double DefaultRowHeight = 24d;
    private const double HostPanelHeaderHeight = 32d;
    private const double ContentChromeVerticalInset = 2d;
    /// <summary>
    /// Works out to 50 + 24 + 8 + 32 + 2 = 116 px: one row plus the summary, board padding, host
    /// header and chrome.
    /// </summary>
    private const double DefaultSingleLevelPanelHeight = SummarySectionHeight + DefaultRowHeight + (BoardVerticalPadding * 2d) + HostPanelHeaderHeight + ContentChromeVerticalInset;
    /// <summary>
    /// Works out to 50 + 120 + 8 + 32 + 2 = 212 px: five 24 px rows plus the same fixed parts as
    /// the single-level height.
    /// </summary>
    private const double DefaultFiveLevelPanelHeight = SummarySectionHeight + (DefaultRowHeight * 5d) + (BoardVerticalPadding * 2d) + HostPanelHeaderHeight + ContentChromeVerticalInset;
    /// <summary>
    /// Any positive progress ratio draws at least this wide, so small levels still show a visible
    /// bar.
    /// </summary>
    private const double MinVisibleProgressWidth = 18d;
    /// <summary>
    /// Together with BoardSeparatorWidth these form the fixed 8 + 8 + 0 = 16 px that
    /// UpdateRootColumnWidths subtracts before splitting the width between the two sides.
    /// </summary>
    private const double BoardOuterHorizontalInset = 8d;
    private const double BoardEdgeCellPadding = 0d;
    private const double BoardPriceLevelGap = 8d;
    private const double BoardSeparatorWidth = 0d;
    /// <summary>
    /// The OpenType "tnum" feature gives every digit the same width, so level numbers line up from
    /// row to row.
    /// </summary>
    private static readonly FontFeatureCollection TabularNumberFontFeatures = FontFeatureCollection.Parse("tnum");
    /// <summary>
    /// Shared cursor instances; each row switches its price text between them instead of creating
    /// new cursors.
    /// </summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);

    /// <summary>
    /// Supplies snapshots through SnapshotChanged. Its VisibleLevels is written by the layout code,
    /// and GetAIStateJson reads it.
    /// </summary>
    private readonly FuturesBidAskBoardController _controller = new();
    /// <summary>
    /// The row lists and the row definition lists share one index. Slot i of a side is the same
    /// level in both lists. The default layout fills five slots per side and the stacked layout
    /// fills ten.
    /// </summary>
    private readonly List<BidAskLevelRowControl> _askRows = [];
    private readonly List<BidAskLevelRowControl> _bidRows = [];
    private readonly List<RowDefinition> _askRowDefinitions = [];
    private readonly List<RowDefinition> _bidRowDefinitions = [];
    /// <summary>
    /// Used only by the default layout: three rows for the summary, the board and a star filler.
    /// </summary>
    private readonly Grid _contentRoot = new FxGrid();
    private readonly FxBorder _summaryHost = new();
    private readonly FxBorder _boardHost = new();
    private readonly Grid _layoutRoot = new FxGrid();
    /// <summary>
    /// Column 0 of the five board columns: left inset, bid, separator, ask, right inset.
    /// UpdateRootColumnWidths rewrites all five widths on every width change.
    /// </summary>
    private readonly ColumnDefinition _leftInsetColumnDefinition = new(8d, GridUnitType.Pixel);
    private readonly ColumnDefinition _bidColumnDefinition = new(GridLength.Star);
    private readonly ColumnDefinition _separatorColumnDefinition = new(0d, GridUnitType.Pixel);
    private readonly ColumnDefinition _askColumnDefinition = new(GridLength.Star);
    private readonly ColumnDefinition _rightInsetColumnDefinition = new(8d, GridUnitType.Pixel);
    private readonly FxTextBlock _buySummaryLabel = new();
    private readonly FxTextBlock _buySummaryPercent = new();
    private readonly FxTextBlock _sellSummaryPercent = new();
    private readonly FxTextBlock _sellSummaryLabel = new();
    /// <summary>
    /// Despite the name, ApplySummary fills these with the formatted total buy and sell counts from
    /// FormatSummaryCount.
    /// </summary>
    private readonly FxTextBlock _buyBestPrice = new();
    private readonly FxTextBlock _sellBestPrice = new();
    private readonly BidAskSummaryBarView _summaryBar = new();

    /// <summary>
    /// A sentinel that means no instrument. The security setter compares against it, and
    /// IsNullOrBad checks throughout treat it as empty.
    /// </summary>
    private Security _security = Security.BadSecurity;
    /// <summary>
    /// Kept so theme changes and layout style changes can redraw without waiting for the next
    /// controller push.
    /// </summary>
    private BidAskBoardSnapshot _lastSnapshot = BidAskBoardSnapshot.Empty;
    /// <summary>
    /// Starting style until the first width change resolves one from the real bounds.
    /// </summary>
    private BidAskLayoutStyle _layoutStyle = BidAskLayoutStyle.Resolve(150d);
    /// <summary>
    /// Null until the first UpdateAdaptiveLayout pass. Later passes compare against it to skip work
    /// when nothing changed.
    /// </summary>
    private BidAskBoardMetrics? _lastMetrics;
    private bool _isSingleLevelOnly;
    /// <summary>
    /// Level count whose default host height has already been settled. Both layouts use it so a
    /// height request is made once per level count change, not on every layout pass.
    /// </summary>
    private int? _lastResolvedHostPresetLevelCount;
    /// <summary>
    /// Guard against re-entry: the host's handler may resize the widget, and the resulting
    /// SizeChanged can reach TryRequestDefaultHostHeight again.
    /// </summary>
    private bool _isRequestingHostHeight;
    private bool _isDisposed;
    private IDisposable? _riseTypeSubscription;
    /// <summary>
    /// Market names here force a single level. Matching ignores case because lookups pass
    /// Market.ToString().
    /// </summary>
    private HashSet<string> _singleLevelMarkets = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler<DiyPanelHeightAdjustmentEventArgs>? HeightAdjustmentRequested;
    public bool IsDiyWidget { get; set; }

    public IReadOnlyCollection<string> SingleLevelMarkets
    {
        get => _singleLevelMarkets;
        set
        {
            // The value is copied into a new case-insensitive set, and null becomes an empty set.
            // Layout is re-run at once because the visible level count may change.
            _singleLevelMarkets = new HashSet<string>(value ?? [], StringComparer.OrdinalIgnoreCase);
            UpdateAdaptiveLayout();
        }
    }

    public Security security
    {
        get => _security;
        set
        {
            // Assigning the same security does nothing, so the feed is not restarted.
            if (value == _security) return;
            _security = value;
            // The controller receives the security before UpdateAdaptiveLayout writes its
            // VisibleLevels. The feed is restarted only after both are set.
            _controller.Security = value;
            UpdateAdaptiveLayout();
            RestartDataFeed();
        }
    }

    public FuturesBidAskBoardWidget()
        : this(stacked: false)
    {
    }

    internal FuturesBidAskBoardWidget(bool stacked)
    {
        // Must be set before BuildLayout, which branches on it. The stacked fields are already
        // built by their field initializers at this point.
        _stacked = stacked;
        MinWidth = 96d;
        MinHeight = 44d;
        BuildLayout();
        // Controller pushes and rise-type events both end in ApplySnapshot. The subscription
        // handle is kept so Dispose can release it.
        _controller.SnapshotChanged += ApplySnapshot;
        _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<GalvaRia.Model.Events.Quote.RiseTypeChangedEvent>(_ => OnRiseTypeChanged());
        SizeChanged += OnSizeChanged;
        ((Avalonia.Visual)this).BindThemeTokens(RefreshThemeBrushes);
    }

    /// <summary>
    /// An async void override, so any failure is caught here and logged. The board then falls back
    /// to the empty snapshot rather than keeping stale rows.
    /// </summary>
    public override async void StartDataFeed()
    {
        try
        {
            // With no usable security the controller is never started, and the board shows
            // placeholders.
            if (Security.IsNullOrBad(_security))
            {
                ApplySnapshot(BidAskBoardSnapshot.Empty);
                return;
            }
            // Runs before StartAsync so the controller already has its VisibleLevels for this
            // security.
            UpdateAdaptiveLayout();
            await _controller.StartAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(FuturesBidAskBoardWidget)}] StartDataFeed failed: {ex}");
            ApplySnapshot(BidAskBoardSnapshot.Empty);
        }
    }

    public override void StopDataFeed()
    {
        _controller.Stop();
    }

    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        // Size changes are handled by OnSizeChanged as pure relayout, so the data feed is never
        // restarted for them.
        return false;
    }

    public override void MarketInitial(string market)
    {
        // Only a market-initialisation notice that IsMatchedMarketInitial accepts triggers a
        // restart.
        if (IsMatchedMarketInitial(market))
            RestartDataFeed();
    }

    public override void Dispose()
    {
        // The flag is set first so callbacks already posted to the UI thread, and queued stacked
        // height requests, see it and stop.
        _isDisposed = true;
        _riseTypeSubscription?.Dispose();
        _riseTypeSubscription = null;
        SizeChanged -= OnSizeChanged;
        // The snapshot handler is detached before the controller is disposed, so a late push
        // cannot reach this widget.
        _controller.SnapshotChanged -= ApplySnapshot;
        _controller.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Redraws from the controller's cached data under the new rise-type setting, without
    /// refetching.
    /// </summary>
    private void OnRiseTypeChanged()
    {
        if (_isDisposed) return;
        // Marshalled to the UI thread. The disposed flag is checked again inside because Dispose
        // may run between posting and execution.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_isDisposed)
                ApplySnapshot(_controller.BuildSnapshotFromCache());
        });
    }

    public void ApplyHeightAdjustmentResult(DiyPanelHeightAdjustmentResult result)
    {
    }

    /// <summary>
    /// The default branch builds a rounded surface with the summary host in row 0 and the board
    /// host in row 1. The board is two side grids of five fixed slots each, whose heights
    /// UpdateAdaptiveLayout later sets to 24 or 0.
    /// </summary>
    private void BuildLayout()
    {
        if (_stacked) { BuildStackedLayout(); return; }
        _contentRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _contentRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _contentRoot.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        _contentRoot.HorizontalAlignment = HorizontalAlignment.Stretch;
        _contentRoot.VerticalAlignment = VerticalAlignment.Stretch;

        _summaryHost.Child = BuildSummarySection();
        _summaryHost.Height = SummarySectionHeight;
        _summaryHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _summaryHost.VerticalAlignment = VerticalAlignment.Top;
        _contentRoot.Children.Add(_summaryHost);

        _layoutRoot.RowSpacing = 0;
        _layoutRoot.ColumnDefinitions.Add(_leftInsetColumnDefinition);
        _layoutRoot.ColumnDefinitions.Add(_bidColumnDefinition);
        _layoutRoot.ColumnDefinitions.Add(_separatorColumnDefinition);
        _layoutRoot.ColumnDefinitions.Add(_askColumnDefinition);
        _layoutRoot.ColumnDefinitions.Add(_rightInsetColumnDefinition);

        var bidGrid = CreateSideGrid();
        var askGrid = CreateSideGrid();
        Grid.SetColumn(bidGrid, 1);
        Grid.SetColumn(askGrid, 3);
        _layoutRoot.Children.Add(bidGrid);
        _layoutRoot.Children.Add(askGrid);

        // Bid and ask rows are created in pairs so slot i of each side shares one index across all
        // four lists.
        for (int i = 0; i < 5; i++)
        {
            var bidDefinition = new RowDefinition(DefaultRowHeight, GridUnitType.Pixel);
            _bidRowDefinitions.Add(bidDefinition);
            bidGrid.RowDefinitions.Add(bidDefinition);
            // Bid rows use the unmirrored column order and ask rows the mirrored one. Level
            // numbers therefore sit next to the centre and counts sit at the outer edges.
            var bidRow = new BidAskLevelRowControl(isMirrored: false);
            bidRow.PriceInvoked += OnPriceInvokedAsync;
            _bidRows.Add(bidRow);
            Grid.SetRow(bidRow, i);
            bidGrid.Children.Add(bidRow);

            var askDefinition = new RowDefinition(DefaultRowHeight, GridUnitType.Pixel);
            _askRowDefinitions.Add(askDefinition);
            askGrid.RowDefinitions.Add(askDefinition);
            var askRow = new BidAskLevelRowControl(isMirrored: true);
            askRow.PriceInvoked += OnPriceInvokedAsync;
            _askRows.Add(askRow);
            Grid.SetRow(askRow, i);
            askGrid.Children.Add(askRow);
        }

        // Placed in the separator column (2), whose width comes from BoardSeparatorWidth.
        var separator = new FxBorder();
        separator.SetBackgroundKey("Brush.Border04");
        Grid.SetColumn(separator, 2);
        _layoutRoot.Children.Add(separator);

        _boardHost.Child = _layoutRoot;
        // Starts at the maximum. UpdateAdaptiveLayout lowers it once the real height is known.
        _boardHost.Height = BoardSectionMaxHeight;
        _boardHost.Padding = new Thickness(0, BoardVerticalPadding, 0, BoardVerticalPadding);
        _boardHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _boardHost.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(_boardHost, 1);
        _contentRoot.Children.Add(_boardHost);

        // Clipping to the 6 px rounded corners keeps progress fills and rows inside the surface.
        var contentBorder = new FxBorder
        {
            Child = _contentRoot,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true
        };
        contentBorder.SetBackgroundKey("Brush.SurfaceSecondary");
        contentBorder.SetBorderBrushKey("Brush.Border12");
        Content = contentBorder;
    }

    /// <summary>
    /// Builds the 50 px band in three rows: labels with percentages (buy left, sell right), the
    /// split bar, and the total counts. This mirrors the bid-left, ask-right board below. Both
    /// layouts call it, and they share the same text block fields.
    /// </summary>
    private Control BuildSummarySection()
    {
        // Buy text uses the rise brush and sell text the fall brush. Only the percentage blocks
        // get the numeric font.
        ConfigureSummaryText(_buySummaryLabel, "Brush.DataRise", useNumericFont: false);
        ConfigureSummaryText(_buySummaryPercent, "Brush.DataRise", useNumericFont: true);
        ConfigureSummaryText(_sellSummaryPercent, "Brush.DataFall", useNumericFont: true);
        ConfigureSummaryText(_sellSummaryLabel, "Brush.DataFall", useNumericFont: false);

        ConfigurePriceText(_buyBestPrice);
        ConfigurePriceText(_sellBestPrice);

        var host = new FxGrid
        {
            Height = SummarySectionHeight,
            Margin = new Thickness(8, 0, 8, 0),
            RowDefinitions = new RowDefinitions("22,6,22")
        };

        FxGrid summaryRow = new FxGrid
        {
            Height = 22,
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        Grid.SetRow(summaryRow, 0);

        var buyPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 4
        };
        buyPanel.Children.Add(_buySummaryLabel);
        buyPanel.Children.Add(_buySummaryPercent);

        var sellPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 4
        };
        sellPanel.Children.Add(_sellSummaryPercent);
        sellPanel.Children.Add(_sellSummaryLabel);
        Grid.SetColumn(sellPanel, 1);

        summaryRow.Children.Add(buyPanel);
        summaryRow.Children.Add(sellPanel);

        Grid.SetRow(_summaryBar, 1);

        var bestPriceRow = new FxGrid
        {
            Height = 22,
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        Grid.SetRow(bestPriceRow, 2);

        _buyBestPrice.HorizontalAlignment = HorizontalAlignment.Left;
        _sellBestPrice.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(_sellBestPrice, 1);

        bestPriceRow.Children.Add(_buyBestPrice);
        bestPriceRow.Children.Add(_sellBestPrice);

        host.Children.Add(summaryRow);
        host.Children.Add(_summaryBar);
        host.Children.Add(bestPriceRow);

        return host;
    }

    /// <summary>
    /// Clipping is needed because row definitions collapse to 0 px for hidden levels, and their
    /// content must not draw outside.
    /// </summary>
    private static Grid CreateSideGrid()
    {
        return new FxGrid
        {
            RowSpacing = 0,
            ClipToBounds = true
        };
    }

    /// <summary>
    /// In stacked mode a width change only invalidates measure, so MeasureOverride recalculates
    /// columns, and a host height request is queued. In default mode a width change resizes the
    /// columns and may switch layout style, and a height change re-runs the level budget.
    /// </summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (_stacked)
        {
            if (e.WidthChanged) InvalidateMeasure();   // re-run MeasureOverride so column widths follow the host
            QueueStackedHostHeight();
            return;
        }
        var layoutStyleChanged = false;

        if (e.WidthChanged)
        {
            UpdateRootColumnWidths(e.NewSize.Width);
            layoutStyleChanged = UpdateLayoutStyle();
        }

        if (e.HeightChanged)
            UpdateAdaptiveLayout();

        // Rows are re-applied only when the style changed and there is data. Empty boards have
        // nothing to redraw.
        if (layoutStyleChanged && _lastSnapshot.HasContent)
            ReapplyCurrentRows();
    }

    /// <summary>
    /// Equity markets get five levels when the user's order book depth is at least 5. Other markets
    /// get five unless the market hides five-level quotes and the user lacks futures level-2
    /// permission there.
    /// </summary>
    private static bool SupportsFiveLevels(Security security)
    {
        if (Security.IsNullOrBad(security))
            return false;

        if (MarketTypeExtension.IsEquityStockMarket(security.Market))
            return EquityQuoteCapabilities.GetOrderBookDepth(
                       security.Market,
                       CurrentUser.UserPermission) >= 5;

        return !MarketTypeExtension.ShouldHiddenFiveQuotation(security.Market)
               || CurrentUser.UserPermission.HasFuturesLevel2Permission(security.Market);
    }

    /// <summary>
    /// The stacked layout takes its own path. The default path stores the snapshot, fills the
    /// summary and then maps view data onto the fixed rows.
    /// </summary>
    private void ApplySnapshot(BidAskBoardSnapshot snapshot)
    {
        if (_stacked) { ApplyStackedSnapshot(snapshot); return; }
        _lastSnapshot = snapshot;
        ApplySummary(snapshot);
        _boardHost.IsVisible = true;

        // An empty snapshot hides the split bar and every row but keeps the widget and board
        // visible, so the summary's "--" placeholders stay on screen.
        if (!snapshot.HasContent)
        {
            _summaryBar.IsVisible = false;
            IsVisible = true;
            ClearRows();
            return;
        }

        IsVisible = true;
        var viewData = BidAskBoardViewData.FromSnapshot(snapshot);
        // Ask rows are filled in reverse. With five rows, _askRows[0] (top) gets AskRows[4] and
        // _askRows[4] gets AskRows[0]. Both loops index view data by row slot, so each side's view
        // data must hold at least as many entries as there are rows.
        for (int i = 0; i < _askRows.Count; i++)
            _askRows[i].Apply(viewData.AskRows[_askRows.Count - 1 - i], _layoutStyle);

        for (int i = 0; i < _bidRows.Count; i++)
            _bidRows[i].Apply(viewData.BidRows[i], _layoutStyle);
    }

    private void ClearRows()
    {
        foreach (var row in _askRows)
            row.IsVisible = false;

        foreach (var row in _bidRows)
            row.IsVisible = false;
    }

    /// <summary>
    /// The volume for each side comes from the snapshot's distribution figures when present, and
    /// otherwise from summing visible level counts. Example: buy 300 and sell 100 give 75.0% and
    /// 25.0%, with the bar split the same way.
    /// </summary>
    private void ApplySummary(BidAskBoardSnapshot snapshot)
    {
        _buySummaryLabel.Text = "总买";
        _sellSummaryLabel.Text = "总卖";

        if (!snapshot.HasContent)
        {
            _buySummaryPercent.Text = "--";
            _sellSummaryPercent.Text = "--";
            _buyBestPrice.Text = "--";
            _sellBestPrice.Text = "--";
            _summaryBar.Update(0d, 0d);
            return;
        }

        var totalBuyVolume = snapshot.SummarySnapshot.HasDistributionVolume
            ? snapshot.SummarySnapshot.BuyVolume
            : SumVisibleCount(snapshot.BidLevels);
        var totalSellVolume = snapshot.SummarySnapshot.HasDistributionVolume
            ? snapshot.SummarySnapshot.SellVolume
            : SumVisibleCount(snapshot.AskLevels);
        var totalVolume = totalBuyVolume + totalSellVolume;

        // This also covers both sides summing to zero or NaN. The bar is hidden instead of drawing
        // an empty split.
        if (!(totalVolume > 0))
        {
            _buySummaryPercent.Text = "--";
            _sellSummaryPercent.Text = "--";
            _buyBestPrice.Text = "--";
            _sellBestPrice.Text = "--";
            _summaryBar.IsVisible = false;
            return;
        }

        _summaryBar.IsVisible = true;
        var buyPercent = totalVolume <= 0d ? 0d : totalBuyVolume / totalVolume * 100d;
        var sellPercent = totalVolume <= 0d ? 0d : totalSellVolume / totalVolume * 100d;
        _buySummaryPercent.Text = $"{buyPercent:F1}%";
        _sellSummaryPercent.Text = $"{sellPercent:F1}%";
        _buyBestPrice.Text = FormatSummaryCount(snapshot.Security, totalBuyVolume);
        _sellBestPrice.Text = FormatSummaryCount(snapshot.Security, totalSellVolume);
        _summaryBar.Update(buyPercent, sellPercent);
    }

    /// <summary>
    /// Rows assign brushes looked up once from Themes.Brushes, so a theme change only reaches them
    /// when the last snapshot is applied again. With no content there is nothing to recolour.
    /// </summary>
    private void RefreshThemeBrushes()
    {
        if (!_lastSnapshot.HasContent)
            return;

        ApplySnapshot(_lastSnapshot);
    }

    /// <summary>
    /// Resolves a style from the current bounds width and pushes its columns to every row only when
    /// it differs. The return value tells OnSizeChanged whether row contents need re-applying.
    /// </summary>
    private bool UpdateLayoutStyle()
    {
        var bounds = Bounds;
        var layoutStyle = BidAskLayoutStyle.Resolve(bounds.Width);
        if (_layoutStyle.Equals(layoutStyle))
            return false;

        _layoutStyle = layoutStyle;
        foreach (var row in _askRows)
            row.ApplyLayoutStyle(layoutStyle);
        foreach (var row in _bidRows)
            row.ApplyLayoutStyle(layoutStyle);
        return true;
    }

    /// <summary>
    /// Picks the maximum level count (five when supported, one otherwise or for markets in
    /// SingleLevelMarkets), then splits the height. Example: Bounds.Height 150 gives available 148,
    /// summary 50, board min(128, 98) = 98 and inner height 90, which goes to
    /// BidAskBoardMetrics.Resolve.
    /// </summary>
    private void UpdateAdaptiveLayout()
    {
        if (_stacked) { UpdateStackedLevels(); return; }
        var supportsFiveLevels = SupportsFiveLevels(_security);
        var maxVisibleLevels = supportsFiveLevels ? 5 : 1;
        if (!Security.IsNullOrBad(_security) &&
            _singleLevelMarkets.Contains(_security.Market.ToString()))
            maxVisibleLevels = 1;
        var isSingleLevelOnly = maxVisibleLevels == 1;
        // Called on every pass, even passes that end in the early return below, so a level count
        // change always reaches the host.
        TryRequestDefaultHostHeight(maxVisibleLevels);
        var availableHeight = GetAvailableContentHeight();
        var summaryHeight = Math.Min(SummarySectionHeight, availableHeight);
        var remainingHeight = Math.Max(0, availableHeight - summaryHeight);
        var boardHeight = Math.Min(BoardSectionMaxHeight, remainingHeight);
        var innerBoardHeight = Math.Max(0, boardHeight - (BoardVerticalPadding * 2));
        var metrics = BidAskBoardMetrics.Resolve(innerBoardHeight, maxVisibleLevels, _controller.VisibleLevels);
        // Nothing is written when metrics, the single-level state and both host heights match the
        // previous pass within 0.1 px. This avoids layout churn on repeated calls.
        if (_lastMetrics.HasValue &&
            _lastMetrics.Value.Equals(metrics) &&
            _isSingleLevelOnly == isSingleLevelOnly &&
            Math.Abs(_summaryHost.Height - summaryHeight) < 0.1 &&
            Math.Abs(_boardHost.Height - boardHeight) < 0.1)
        {
            return;
        }

        _lastMetrics = metrics;
        _isSingleLevelOnly = isSingleLevelOnly;
        _summaryHost.Height = summaryHeight;
        _boardHost.Height = boardHeight;
        // The resolved count goes to the controller and decides which slots get a 24 px row. For
        // example, a count of 3 keeps slots 0 to 2 at 24 px and collapses slots 3 and 4 to 0.
        _controller.VisibleLevels = metrics.VisibleLevels;
        var visibleLevelCount = metrics.VisibleLevels;

        for (int i = 0; i < _askRows.Count; i++)
        {
            var visible = i < visibleLevelCount;
            _askRowDefinitions[i].Height = GetBidAskRowHeight(visible);
        }

        for (int i = 0; i < _bidRows.Count; i++)
        {
            var visible = i < visibleLevelCount;
            _bidRowDefinitions[i].Height = GetBidAskRowHeight(visible);
        }
    }

    /// <summary>
    /// The first call with more than one level only records the count, so the host keeps its
    /// current height. A first call with one level, and every later count change, asks the host for
    /// the default height.
    /// </summary>
    private void TryRequestDefaultHostHeight(int maxVisibleLevels)
    {
        if (!_lastResolvedHostPresetLevelCount.HasValue && maxVisibleLevels > 1)
        {
            _lastResolvedHostPresetLevelCount = maxVisibleLevels;
            return;
        }

        if (_lastResolvedHostPresetLevelCount == maxVisibleLevels)
            return;

        if (_isRequestingHostHeight)
            return;

        // Without a listener, before the widget has a real height, or after disposal, nothing is
        // recorded, so a later call retries.
        if (HeightAdjustmentRequested is null || Bounds.Height <= 0.5 || _isDisposed)
            return;

        _isRequestingHostHeight = true;
        try
        {
            HeightAdjustmentRequested(this, new DiyPanelHeightAdjustmentEventArgs(ResolveDefaultPanelHeight(maxVisibleLevels)));
            // Recorded only after the handler returns. If the handler throws, the count stays
            // unrecorded and the next pass asks again, while finally still clears the re-entry
            // flag.
            _lastResolvedHostPresetLevelCount = maxVisibleLevels;
        }
        finally
        {
            _isRequestingHostHeight = false;
        }
    }

    /// <summary>
    /// Any count above one maps to the 212 px five-level height, and one maps to 116 px.
    /// </summary>
    private static double ResolveDefaultPanelHeight(int maxVisibleLevels)
    {
        return maxVisibleLevels > 1
            ? DefaultFiveLevelPanelHeight
            : DefaultSingleLevelPanelHeight;
    }

    /// <summary>
    /// Same mapping as ApplySnapshot, including the reversed ask order, used to redraw the stored
    /// snapshot with a new layout style.
    /// </summary>
    private void ReapplyCurrentRows()
    {
        var viewData = BidAskBoardViewData.FromSnapshot(_lastSnapshot);
        for (int i = 0; i < _askRows.Count; i++)
            _askRows[i].Apply(viewData.AskRows[_askRows.Count - 1 - i], _layoutStyle);

        for (int i = 0; i < _bidRows.Count; i++)
            _bidRows[i].Apply(viewData.BidRows[i], _layoutStyle);
    }

    private static GridLength GetBidAskRowHeight(bool visible)
    {
        if (!visible)
            return new GridLength(0d, GridUnitType.Pixel);

        return new GridLength(DefaultRowHeight, GridUnitType.Pixel);
    }

    /// <summary>
    /// Widths at or below the 16 px of fixed insets give both sides 0. Otherwise the width is
    /// rounded to the device pixel grid, the fixed part is removed, and the left side gets the
    /// rounded half while the right side takes the remainder. Example at scale 1: 200 gives 184,
    /// split 92 and 92. The two sides always add up to the measured width.
    /// </summary>
    private void UpdateRootColumnWidths(double totalWidth)
    {
        _leftInsetColumnDefinition.Width = new GridLength(BoardOuterHorizontalInset, GridUnitType.Pixel);
        _separatorColumnDefinition.Width = new GridLength(BoardSeparatorWidth, GridUnitType.Pixel);
        _rightInsetColumnDefinition.Width = new GridLength(BoardOuterHorizontalInset, GridUnitType.Pixel);

        var contentWidth = totalWidth;
        var fixedWidth = BoardOuterHorizontalInset * 2 + BoardSeparatorWidth;
        if (contentWidth <= fixedWidth)
        {
            _bidColumnDefinition.Width = new GridLength(0, GridUnitType.Pixel);
            _askColumnDefinition.Width = new GridLength(0, GridUnitType.Pixel);
            return;
        }

        var scale = LayoutHelper.GetLayoutScale(this);
        var roundedTotalWidth = LayoutHelper.RoundLayoutValue(Math.Max(0, totalWidth), scale);
        var measuredTotalWidth = Math.Max(0, roundedTotalWidth - fixedWidth);
        var sideWidth = LayoutHelper.RoundLayoutValue(measuredTotalWidth / 2d, scale);
        var rightSideWidth = Math.Max(0, measuredTotalWidth - sideWidth);

        _bidColumnDefinition.Width = new GridLength(Math.Max(0, sideWidth), GridUnitType.Pixel);
        _askColumnDefinition.Width = new GridLength(rightSideWidth, GridUnitType.Pixel);
    }

    private double GetAvailableContentWidth()
    {
        return Math.Max(0, Bounds.Width - 2);
    }

    /// <summary>
    /// Removes the 2 px content chrome. It is never negative, so later Math.Min budgets stay at
    /// zero or above.
    /// </summary>
    private double GetAvailableContentHeight()
    {
        return Math.Max(0, Bounds.Height - ContentChromeVerticalInset);
    }

    /// <summary>
    /// Fallback total used when the snapshot has no distribution volume.
    /// </summary>
    private static double SumVisibleCount(IReadOnlyList<BidAskLevelSnapshot> levels)
    {
        double total = 0;
        foreach (var level in levels)
        {
            // Hidden levels and non-positive or NaN counts are skipped, so they never lower the total.
            if (!level.IsVisible || !(level.CountValue > 0))
                continue;
            total += level.CountValue;
        }

        return total;
    }

    /// <summary>
    /// A missing, non-positive or NaN count, or a bad security, shows "--". Otherwise the count is
    /// divided by the market's shares per unit (unless that is 0) and rounded half away from zero.
    /// Example: 250 with 100 per unit is 2.5, shown as "3".
    /// </summary>
    private static string FormatSummaryCount(Security security, double count)
    {
        if (double.IsNaN(count) || count <= 0 || Security.IsNullOrBad(security))
            return "--";

        var shareCountPerUnit = MarketEx.Info(security.Market).ShareCountPerUnit;
        var displayedCount = shareCountPerUnit == 0
            ? count
            : count / shareCountPerUnit;

        return Math.Round(displayedCount, 0, MidpointRounding.AwayFromZero).ToString("F0");
    }

    private static void ConfigureSummaryText(FxTextBlock textBlock, string brushKey, bool useNumericFont)
    {
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        textBlock.Bind(AvaloniaControls.TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height18));
        textBlock.SetForegroundKey(brushKey);
        textBlock.FontWeight = FontWeight.Normal;
        textBlock.VerticalAlignment = VerticalAlignment.Center;
        if (useNumericFont)
            textBlock.Bind(AvaloniaControls.TextBlock.FontFamilyProperty,
                new DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey(
                    "avalonia.text.number", "FontFamily")));
    }

    /// <summary>
    /// Always uses the numeric font family, unlike ConfigureSummaryText where it is optional.
    /// </summary>
    private static void ConfigurePriceText(FxTextBlock textBlock)
    {
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        textBlock.Bind(AvaloniaControls.TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height18));
        textBlock.Bind(AvaloniaControls.TextBlock.FontFamilyProperty,
            new DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey(
                "avalonia.text.number", "FontFamily")));
        textBlock.SetForegroundKey("Brush.TextPrimary");
        textBlock.FontWeight = FontWeight.Normal;
        textBlock.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Forwards each price click with the widget's current security, so a click made after the
    /// security changed uses the new one.
    /// </summary>
    private async Task OnPriceInvokedAsync(BidAskOrderRequest request, Control source)
    {
        await BidAskOrderInvoker.TryOpenAsync(_security, request, source);
    }

    public string WidgetTypeKey => "BidAskBoard";

    /// <summary>
    /// The security code and market are null when there is no usable security. writableKeys is
    /// empty, matching TryApplyAIConfig, which accepts no key.
    /// </summary>
    public string GetAIStateJson()
    {
        return JsonHelper.SerializeObjectByModel(new
        {
            widgetType = WidgetTypeKey,
            securityCode = Security.IsNullOrBad(_security) ? null : _security.Code.ToString(),
            market = Security.IsNullOrBad(_security) ? null : _security.Market.ToString(),
            visibleLevels = _controller.VisibleLevels,
            writableKeys = Array.Empty<string>()
        });
    }

    /// <summary>
    /// Every key is rejected, with a read-only message.
    /// </summary>
    public bool TryApplyAIConfig(string key, string value, out string message)
    {
        message = "BidAskBoard 为只读控件，不支持 AI 配置";
        return false;
    }

    public event Action<string>? TitleChanged;
    /// <summary>
    /// Stacked mode reports the heading text, falling back to a fixed title when it is null.
    /// Default mode always reports a fixed title.
    /// </summary>
    public string? CurrentTitle => _stacked ? (_stackedTitle.Text ?? "盘口") : "买卖盘";

    public bool IsRuntimeTitleDisplayedByHost
    {
        // The setter hides the stacked heading whenever the host shows the title itself, so the
        // title never appears twice.
        get => _isRuntimeTitleDisplayedByHost;
        set
        {
            _isRuntimeTitleDisplayedByHost = value;
            _stackedHeading.IsVisible = !value;   // heading visible only when the host doesn't own the title
        }
    }

    // =============================================================
    // Stocks edition (_stacked == true)
    // =============================================================
    private const double StockRowHeight = 26d;

    /// <summary>
    /// Fixed at construction. Every public entry point checks it to pick the stacked or default
    /// code path.
    /// </summary>
    private readonly bool _stacked;
    private readonly FxStackPanel _stackedRoot = new FxStackPanel();
    private readonly FxTextBlock _stackedTitle = new();
    private readonly FxButton _stackedMenuButton = new();
    /// <summary>
    /// Starts at 0, so the first UpdateStackedLevels that resolves a nonzero count always applies
    /// its changes.
    /// </summary>
    private int _stackedLevelCount;
    private readonly FxGrid _stackedHeading = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Height = 20 };
    private bool _isRuntimeTitleDisplayedByHost;
    /// <summary>
    /// Coalesces size changes and level changes into a single posted height calculation.
    /// </summary>
    private bool _stackedHeightRequestQueued;

    /// <summary>
    /// Stacked layout: a heading with a title and menu button, then the shared summary without side
    /// margin, then ten row slots per side in a two-column board. The summary counts are recoloured
    /// with the unchanged-data brush.
    /// </summary>
    private void BuildStackedLayout()
    {
        _stackedRoot.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm);
        _stackedRoot.SetSpacingMetric(ComponentMetricKeys.GapXs);

        _stackedTitle.SetFontSizeKey(FontKeys.Normal);
        _stackedTitle.SetForegroundKey("Brush.TextPrimary");
        _stackedTitle.VerticalAlignment = VerticalAlignment.Center;
        _stackedHeading.Children.Add(_stackedTitle);

        _stackedMenuButton.Variant = GalvaRiaButtonVariant.TextPrimary;
        _stackedMenuButton.IconSize = 16d;
        _stackedMenuButton.Width = _stackedMenuButton.MinWidth = 20d;
        _stackedMenuButton.Height = _stackedMenuButton.MinHeight = 20d;
        _stackedMenuButton.Padding = new Thickness(0d);
        _stackedMenuButton.BorderThickness = new Thickness(0d);
        _stackedMenuButton.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        AutomationProperties.SetName(_stackedMenuButton, "买卖盘操作");
        // A new menu with a single refresh item is built on every click. Its popup is moved to the
        // overlay layer once the menu attaches to the logical tree.
        _stackedMenuButton.Click += (_, _) =>
        {
            var menu = new FxContextMenu { Variant = FxContextMenuVariant.Default, Placement = PlacementMode.BottomEdgeAlignedRight };
            menu.AttachedToLogicalTree += (_, _) =>
            {
                if (menu.Parent is Popup popup) popup.ShouldUseOverlayLayer = true;
            };
            var refresh = new FxMenuItem { Header = "刷新盘口" };
            refresh.Click += (_, _) => RestartDataFeed();
            menu.Items.Add(refresh);
            _stackedMenuButton.ContextMenu = menu;
            menu.Open(_stackedMenuButton);
        };
        _stackedHeading.Children.Add(_stackedMenuButton);
        Grid.SetColumn(_stackedMenuButton, 1);
        _stackedRoot.Children.Add(_stackedHeading);

        var summary = BuildSummarySection();
        summary.Margin = new Thickness(0);
        _buyBestPrice.SetForegroundKey("Brush.DataUnchanged");
        _sellBestPrice.SetForegroundKey("Brush.DataUnchanged");
        _summaryBar.ShowAngledSeparator = true;
        _stackedRoot.Children.Add(summary);

        var board = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,*"), ClipToBounds = true };
        board.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginSm);
        var bidGrid = CreateSideGrid();
        var askGrid = CreateSideGrid();
        Grid.SetColumn(askGrid, 1);
        board.Children.Add(bidGrid);
        board.Children.Add(askGrid);

        // All ten slots are always created. UpdateStackedLevels later decides how many are
        // visible.
        for (int i = 0; i < 10; i++)
        {
            AddRow(bidGrid, _bidRows, _bidRowDefinitions, false, i);
            AddRow(askGrid, _askRows, _askRowDefinitions, true, i);
        }

        _stackedRoot.Children.Add(board);
        Content = _stackedRoot;
        // At construction the security is still BadSecurity, so this resolves one level. The empty
        // snapshot then fills every slot with a placeholder before any data arrives.
        UpdateStackedLevels();
        ApplyStackedSnapshot(BidAskBoardSnapshot.Empty);

        void AddRow(Grid host, List<BidAskLevelRowControl> rows, List<RowDefinition> definitions, bool isAsk, int index)
        {
            var definition = new RowDefinition(StockRowHeight, GridUnitType.Pixel);
            definitions.Add(definition);
            host.RowDefinitions.Add(definition);
            var row = new BidAskLevelRowControl(isMirrored: isAsk);
            row.PriceInvoked += OnPriceInvokedAsync;
            rows.Add(row);
            Grid.SetRow(row, index);
            host.Children.Add(row);
        }
    }

    /// <summary>
    /// Priority order: a listed single-level market gives 1, an equity market gives the user's
    /// order book depth, and anything else gives 5 or 1 from SupportsFiveLevels. All later steps
    /// run only when the count actually changes.
    /// </summary>
    private void UpdateStackedLevels()
    {
        int count = !Security.IsNullOrBad(_security) && _singleLevelMarkets.Contains(_security.Market.ToString())
            ? 1
            : !Security.IsNullOrBad(_security) && MarketTypeExtension.IsEquityStockMarket(_security.Market)
                ? EquityQuoteCapabilities.GetOrderBookDepth(_security.Market, CurrentUser.UserPermission)
            : SupportsFiveLevels(_security) ? 5 : 1;
        if (_stackedLevelCount != count)
        {
            _stackedLevelCount = count;
            _stackedTitle.Text = "盘口";
            TitleChanged?.Invoke(CurrentTitle!);
            // The menu icon is CommonMenu only at exactly ten levels, and CommonEllipsis
            // otherwise.
            _stackedMenuButton.IconKey = count == 10 ? IconKeys.CommonMenu : IconKeys.CommonEllipsis;
            // Slots below the count get 26 px and become visible. The rest collapse to 0 px and
            // are hidden on both sides.
            for (int i = 0; i < 10; i++)
            {
                var height = new GridLength(i < count ? StockRowHeight : 0, GridUnitType.Pixel);
                _bidRowDefinitions[i].Height = height;
                _askRowDefinitions[i].Height = height;
                _bidRows[i].IsVisible = _askRows[i].IsVisible = i < count;
            }
            _controller.VisibleLevels = count;
            // Clearing any explicit height lets the widget size to its new content before the host
            // height is measured.
            Height = double.NaN;
            QueueStackedHostHeight();
        }
    }

    /// <summary>
    /// Skipped while a request is already queued, when this level count was already resolved, when
    /// there is no security, or after disposal.
    /// </summary>
    private void QueueStackedHostHeight()
    {
        if (_stackedHeightRequestQueued ||
            _lastResolvedHostPresetLevelCount == _stackedLevelCount ||
            Security.IsNullOrBad(_security) ||
            _isDisposed)
            return;

        _stackedHeightRequestQueued = true;
        // Posted at Loaded priority so children's DesiredSize reflects the new row count. Every
        // precondition is checked again inside because state can change before the callback runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _stackedHeightRequestQueued = false;
            if (_isDisposed ||
                Bounds.Height <= 0.5 ||
                HeightAdjustmentRequested is null ||
                Security.IsNullOrBad(_security) ||
                _lastResolvedHostPresetLevelCount == _stackedLevelCount)
                return;

            // Content height is the root margins plus each visible child's desired height plus
            // spacing between those children. The request adds the 32 px header and 2 px chrome,
            // so content of 200 asks for 234.
            var contentHeight = _stackedRoot.Margin.Top + _stackedRoot.Margin.Bottom;
            int visibleRows = 0;
            foreach (var child in _stackedRoot.Children)
            {
                if (!child.IsVisible) continue;
                contentHeight += child.DesiredSize.Height;
                visibleRows++;
            }
            contentHeight += Math.Max(0, visibleRows - 1) * _stackedRoot.Spacing;

            // The first resolution of a multi-level board that already fits only records the
            // count. A resize is requested for single-level boards, for later changes, or when the
            // current height is too small.
            bool presetOrFirst = _stackedLevelCount == 1 || _lastResolvedHostPresetLevelCount.HasValue
                                 || Bounds.Height < contentHeight;
            _lastResolvedHostPresetLevelCount = _stackedLevelCount;
            if (presetOrFirst)
                HeightAdjustmentRequested(this, new DiyPanelHeightAdjustmentEventArgs(contentHeight + HostPanelHeaderHeight + ContentChromeVerticalInset));
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Column widths depend on the width on offer, so they are recalculated before the base
        // measure, and only for finite widths.
        if (_stacked && double.IsFinite(availableSize.Width))
            UpdateStackedColumns(availableSize.Width);
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Measures the widest current text per column across visible levels on both sides. It then
    /// adds columns as half the usable width permits: count first, then level, then diff, with diff
    /// only when level fits. Example: side 100, price 40 + 8 = 48, count 30, level 10, diff 20 + 8
    /// = 28 shows count and level but not diff, giving "30,0,*,10,8" and "8,10,*,0,30".
    /// </summary>
    private void UpdateStackedColumns(double width)
    {
        double levelWidth = 0d, priceWidth = 0d, countWidth = 0d, diffWidth = 0d;
        void Measure(BidAskLevelRowControl row)
        {
            var (lw, pw, cw, dw) = row.MeasureColumns();
            levelWidth = Math.Max(levelWidth, lw);
            priceWidth = Math.Max(priceWidth, pw);
            countWidth = Math.Max(countWidth, cw);
            diffWidth = Math.Max(diffWidth, dw);
        }

        // Text comes from the last applied snapshot, which is why ApplyStackedSnapshot invalidates
        // measure after binding.
        for (int i = 0; i < _stackedLevelCount; i++) { Measure(_bidRows[i]); Measure(_askRows[i]); }
        double usableWidth = Math.Max(0, width - _stackedRoot.Margin.Left - _stackedRoot.Margin.Right);
        double sideWidth = Math.Max(0, usableWidth) / 2d;
        int levelTextWidth = (int)Math.Ceiling(levelWidth);
        int priceTextWidth = (int)Math.Ceiling(priceWidth) + 8;
        int countTextWidth = (int)Math.Ceiling(countWidth);
        int diffTextWidth = Math.Max(24, (int)Math.Ceiling(diffWidth) + 8);
        bool showCount = sideWidth >= priceTextWidth + countTextWidth + 8;
        bool showLevel = sideWidth >= priceTextWidth + countTextWidth + levelTextWidth + 8;
        bool showDiff = showLevel && sideWidth >= priceTextWidth + countTextWidth + levelTextWidth + diffTextWidth + 8;
        levelTextWidth = showLevel ? levelTextWidth : 0;
        countTextWidth = showCount ? countTextWidth : 0;
        diffTextWidth = showDiff ? diffTextWidth : 0;
        var layoutStyle = new BidAskLayoutStyle(
            $"{countTextWidth},{diffTextWidth},*,{levelTextWidth},8",
            $"8,{levelTextWidth},*,{diffTextWidth},{countTextWidth}",
            showDiff, showLevel, showCount);
        // Applies the style before it is stored, because BindLevel passes _layoutStyle to each row
        // later.
        foreach (var row in _bidRows) row.ApplyLayoutStyle(layoutStyle);
        foreach (var row in _askRows) row.ApplyLayoutStyle(layoutStyle);
        _layoutStyle = layoutStyle;
    }

    /// <summary>
    /// Binds all ten slots per side and fills gaps with numbered placeholders. Asks run in reverse:
    /// with five ask entries, slot 0 gets AskRows[4], slot 4 gets AskRows[0], and slots 5 to 9
    /// become placeholders for levels 6 to 10.
    /// </summary>
    private void ApplyStackedSnapshot(BidAskBoardSnapshot snapshot)
    {
        _lastSnapshot = snapshot;
        ApplySummary(snapshot);
        // Runs before binding so BindLevel's visibility test uses the count for this snapshot's
        // security.
        UpdateStackedLevels();
        var viewData = BidAskBoardViewData.FromSnapshot(snapshot);
        for (int i = 0; i < 10; i++)
        {
            BindLevel(_bidRows[i], i < viewData.BidRows.Count ? viewData.BidRows[i] : PlaceholderLevel(i + 1, false), i);
            int askIndex = viewData.AskRows.Count - 1 - i;
            BindLevel(_askRows[i], askIndex >= 0 ? viewData.AskRows[askIndex] : PlaceholderLevel(i + 1, true), i);
        }
        // New texts can change column widths, so measure is invalidated to re-run
        // UpdateStackedColumns.
        InvalidateMeasure();
    }

    /// <summary>
    /// Overrides visibility with the stacked level count and sets the progress colour by side.
    /// Opacity steps with the ratio: 0 or below gives 0, below 0.33 gives 0.05, 0.33 or more gives
    /// 0.10, and 0.66 or more gives 0.20. For example, 0.5 gives 0.10.
    /// </summary>
    private void BindLevel(BidAskLevelRowControl row, BidAskLevelViewData data, int index)
    {
        data = data with
        {
            IsVisible = index < _stackedLevelCount,
            ProgressBrushKey = data.IsAsk ? "Brush.DataFall" : "Brush.DataRise",
            ProgressOpacity = data.ProgressRatio <= 0 ? 0 : data.ProgressRatio >= 0.66 ? 0.20 : data.ProgressRatio >= 0.33 ? 0.10 : 0.05
        };
        row.Apply(data, _layoutStyle);
    }

    /// <summary>
    /// View data for an empty row numbered `level` on the chosen side, used when the snapshot has
    /// fewer entries than slots.
    /// </summary>
    internal static BidAskLevelViewData PlaceholderLevel(int level, bool isAsk)
    {
        return BidAskLevelViewData.FromSnapshot(BidAskLevelSnapshot.Placeholder(level, isAsk, false), 0d);
    }

    // =============================================================
    // Row control
    // =============================================================
    private sealed class BidAskLevelRowControl : Grid
    {
        /// <summary>
        /// Canvas behind the text cells that holds the depth bar. It is not hit-test visible, so
        /// clicks pass through to the price text.
        /// </summary>
        private readonly Canvas _progressHost;
        private readonly Border _progressFill;
        private readonly Border _levelCell;
        private readonly Border _priceCell;
        private readonly Border _countCell;
        private readonly Border _diffCell;
        private readonly FxTextBlock _levelText;
        private readonly FxTextBlock _priceText;
        private readonly FxTextBlock _countText;
        private readonly FxTextBlock _diffText;
        private readonly bool _isMirrored;

        /// <summary>
        /// Kept so OnProgressHostSizeChanged can recompute the bar width without new data.
        /// </summary>
        private double _progressRatio;
        /// <summary>
        /// The request sent with the next price click. Apply updates it even for hidden rows.
        /// </summary>
        private BidAskOrderRequest _orderRequest;
        /// <summary>
        /// Last bound brush keys and column string. Rebinding is skipped when they are unchanged.
        /// </summary>
        private string? _priceBrushKey;
        private string? _progressBrushKey;
        private string? _appliedColumns;

        public event Func<BidAskOrderRequest, Control, Task>? PriceInvoked;

        /// <summary>
        /// Columns start from the zero-width style until ApplyLayoutStyle sets real ones. The
        /// progress canvas spans four columns: 1 to 4 for bids and 0 to 3 for asks, covering
        /// everything except the count column.
        /// </summary>
        public BidAskLevelRowControl(bool isMirrored)
        {
            _isMirrored = isMirrored;
            var layoutStyle = BidAskLayoutStyle.Resolve(0);
            ColumnDefinitions = new ColumnDefinitions(isMirrored
                ? layoutStyle.MirroredBoardColumns
                : layoutStyle.BoardColumns);
            ClipToBounds = true;

            _progressFill = new FxBorder
            {
                CornerRadius = new CornerRadius(0),
                Background = Brushes.Transparent
            };
            _progressHost = new FxCanvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true,
                IsHitTestVisible = false
            };
            _progressHost.Children.Add(_progressFill);
            _progressHost.SizeChanged += OnProgressHostSizeChanged;
            Children.Add(_progressHost);
            Grid.SetColumn(_progressHost, isMirrored ? 0 : 1);
            Grid.SetColumnSpan(_progressHost, 4);

            _levelText = CreateTextBlock(isMirrored ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                isMirrored ? TextAlignment.Left : TextAlignment.Right);
            _levelText.FontFeatures = TabularNumberFontFeatures;
            _levelCell = CreateCell(_levelText, new Thickness(0, 0, 0, 0));

            _priceText = CreateTextBlock(HorizontalAlignment.Stretch,
                isMirrored ? TextAlignment.Left : TextAlignment.Right, useNumberFont: true);
            _priceText.Cursor = HandCursor;
            // Only a left-button press invokes the order, and only when a handler is attached. The
            // event is marked handled after the awaited handler returns.
            _priceText.PointerPressed += async (_, e) =>
            {
                if (e.GetCurrentPoint(_priceText).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
                    return;
                if (PriceInvoked is not null)
                {
                    await PriceInvoked(_orderRequest, _priceText);
                    e.Handled = true;
                }
            };
            // The gap goes on the side that faces the level cell, keeping price and level apart on
            // both sides.
            var priceCellPadding = isMirrored
                ? new Thickness(BoardPriceLevelGap, 0, 0, 0)
                : new Thickness(0, 0, BoardPriceLevelGap, 0);
            _priceCell = CreateCell(_priceText, priceCellPadding);

            _countText = CreateTextBlock(isMirrored ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                isMirrored ? TextAlignment.Right : TextAlignment.Left, useNumberFont: true);
            _countCell = CreateCell(_countText, new Thickness(0, 0, 0, 0));

            _diffText = CreateTextBlock(isMirrored ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                isMirrored ? TextAlignment.Left : TextAlignment.Right, useNumberFont: true);
            _diffText.SetFontSizeKey(FontKeys.Smallest);
            _diffText.Bind(AvaloniaControls.TextBlock.LineHeightProperty,
                new DynamicResourceExtension(LineHeightKeys.Height15));
            _diffText.SetForegroundKey("Brush.TextTertiary");
            _diffCell = CreateCell(_diffText, new Thickness(4, 0));

            AddCells(_levelCell, _priceCell, _diffCell, _countCell);
            _levelText.SetForegroundKey("Brush.TextSecondary");
            _countText.SetForegroundKey("Brush.TextPrimary");
        }

        /// <summary>
        /// Mirrored (ask) order is gap, level, price, diff, count from column 0. Unmirrored (bid)
        /// order is count, diff, price, level and then the gap column. Level therefore sits at the
        /// centre on both sides.
        /// </summary>
        private void AddCells(Border levelCell, Border priceCell, Border diffCell, Border countCell)
        {
            if (_isMirrored)
            {
                Grid.SetColumn(levelCell, 1);
                Children.Add(levelCell);
                Grid.SetColumn(priceCell, 2);
                Children.Add(priceCell);
                Grid.SetColumn(diffCell, 3);
                Children.Add(diffCell);
                Grid.SetColumn(countCell, 4);
                Children.Add(countCell);
                return;
            }

            Children.Add(countCell);
            Grid.SetColumn(diffCell, 1);
            Children.Add(diffCell);
            Grid.SetColumn(priceCell, 2);
            Children.Add(priceCell);
            Grid.SetColumn(levelCell, 3);
            Children.Add(levelCell);
        }

        /// <summary>
        /// The layout style is applied first. A hidden row returns right after storing its request
        /// and visibility and keeps its old text. Level, count and diff brushes are assigned from
        /// Themes.Brushes rather than bound, so they only change when Apply runs again.
        /// </summary>
        public void Apply(BidAskLevelViewData viewData, BidAskLayoutStyle layoutStyle)
        {
            ApplyLayoutStyle(layoutStyle);
            _orderRequest = viewData.OrderRequest;
            IsVisible = viewData.IsVisible;
            if (!viewData.IsVisible)
                return;

            _levelText.Text = viewData.LevelText;
            _levelText.FontWeight = viewData.LevelFontWeight;
            _levelText.Opacity = viewData.LevelOpacity;
            _levelText.Foreground = Themes.Brushes[viewData.LevelBrushKey];
            _priceText.Text = viewData.PriceText;
            _priceText.FontWeight = viewData.PriceFontWeight;
            BindPriceForeground(viewData.PriceBrushKey);
            _priceText.Opacity = viewData.PriceOpacity;
            // The hand cursor appears only when the order request asks for it. Otherwise the price
            // shows the arrow cursor.
            _priceText.Cursor = viewData.OrderRequest.CursorType == StandardCursorType.Hand
                ? HandCursor
                : ArrowCursor;
            _priceText.TextDecorations = null;
            _countText.Text = viewData.CountText;
            _countText.FontWeight = viewData.CountFontWeight;
            _countText.Opacity = viewData.CountOpacity;
            _countText.Foreground = Themes.Brushes[viewData.CountBrushKey];
            _diffText.Text = viewData.DiffDisplayText;
            _diffText.FontWeight = viewData.DiffFontWeight;
            _diffText.Opacity = viewData.DiffOpacity;
            _diffText.Foreground = Themes.Brushes["Brush.TextTertiary"];
            BindProgressBackground(viewData.ProgressBrushKey);
            _progressFill.Opacity = viewData.ProgressOpacity;
            // The ratio is stored before UpdateProgressWidth reads it. The same method runs again
            // whenever the canvas resizes.
            _progressRatio = viewData.ProgressRatio;
            UpdateProgressWidth();
        }

        /// <summary>
        /// Compares only the column string for this row's side. Cell visibility flags are therefore
        /// updated only when that string changes.
        /// </summary>
        public void ApplyLayoutStyle(BidAskLayoutStyle layoutStyle)
        {
            var columns = _isMirrored
                ? layoutStyle.MirroredBoardColumns
                : layoutStyle.BoardColumns;
            if (string.Equals(_appliedColumns, columns, StringComparison.Ordinal))
                return;

            _appliedColumns = columns;
            ColumnDefinitions = new ColumnDefinitions(columns);
            _diffCell.IsVisible = layoutStyle.ShowDiff;
            _levelCell.IsVisible = layoutStyle.ShowLevel;
            _countCell.IsVisible = layoutStyle.ShowCount;
        }

        /// <summary>
        /// Widths of the current texts as reported by MeasureUnwrappedTextWidth, which
        /// UpdateStackedColumns combines across rows.
        /// </summary>
        public (double Level, double Price, double Count, double Diff) MeasureColumns() =>
            (_levelText.MeasureUnwrappedTextWidth(), _priceText.MeasureUnwrappedTextWidth(),
                _countText.MeasureUnwrappedTextWidth(), _diffText.MeasureUnwrappedTextWidth());

        /// <summary>
        /// Binds the price foreground only when the key differs from the last one, so repeated
        /// Apply calls avoid rebinding.
        /// </summary>
        private void BindPriceForeground(string brushKey)
        {
            if (string.Equals(_priceBrushKey, brushKey, StringComparison.Ordinal))
                return;

            _priceBrushKey = brushKey;
            _priceText.BindForegroundBrush(brushKey);
        }

        /// <summary>
        /// Same caching as the price foreground, applied to the progress fill's background.
        /// </summary>
        private void BindProgressBackground(string brushKey)
        {
            if (string.Equals(_progressBrushKey, brushKey, StringComparison.Ordinal))
                return;

            _progressBrushKey = brushKey;
            _progressFill.BindBackgroundBrush(brushKey);
        }

        private static FxTextBlock CreateTextBlock(HorizontalAlignment alignment, TextAlignment textAlignment,
            bool useNumberFont = false)
        {
            var textBlock = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = textAlignment,
                FontWeight = FontWeight.Normal,
            };
            textBlock.SetFontSizeKey(FontKeys.Smaller);
            textBlock.Bind(AvaloniaControls.TextBlock.LineHeightProperty,
                new DynamicResourceExtension(LineHeightKeys.Height18));
            if (useNumberFont)
                textBlock.Bind(AvaloniaControls.TextBlock.FontFamilyProperty,
                    new DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey(
                        "avalonia.text.number", "FontFamily")));
            return textBlock;
        }

        private static Border CreateCell(Control child, Thickness padding)
        {
            return new FxBorder
            {
                Padding = padding,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = child
            };
        }

        /// <summary>
        /// Bar width is the canvas width times the ratio, raised to 18 px for any positive ratio
        /// and capped at the canvas width. Example on a 100 px canvas: 0.1 gives 18, 0.5 gives 50,
        /// 1.2 gives 100. Ask bars anchor left and bid bars right, so both grow outward from the
        /// centre.
        /// </summary>
        private void UpdateProgressWidth()
        {
            var width = Math.Max(0, _progressHost.Bounds.Width * _progressRatio);
            if (_progressRatio > 0)
                width = Math.Max(MinVisibleProgressWidth, width);
            width = Math.Min(width, _progressHost.Bounds.Width);
            _progressFill.Width = width;
            Canvas.SetLeft(_progressFill, _isMirrored ? 0 : Math.Max(0, _progressHost.Bounds.Width - width));
            Canvas.SetTop(_progressFill, 0);
            _progressFill.Height = Math.Max(0, _progressHost.Bounds.Height);
        }

        /// <summary>
        /// Apply can run before the canvas has its final bounds, so the bar is resized again
        /// whenever the canvas changes size.
        /// </summary>
        private void OnProgressHostSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            UpdateProgressWidth();
        }
    }
}
