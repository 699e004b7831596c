/*
 * Renders a futures order book as a summary strip of total buy/sell share above a two-sided board
 * of up to five bid and ask levels. The controller pushes each new snapshot through
 * SnapshotChanged into ApplySnapshot, which fills the summary text, the summary bar and the row
 * controls. Size changes drive three separate paths: pixel widths for the bid and ask columns, a
 * width-dependent layout style that re-renders rows when it changes, and a height split that
 * decides how many levels are shown and feeds that count back into the controller. When the
 * security switches between one and five supported levels, HeightAdjustmentRequested asks the host
 * panel for a preset height. Clicking a row's price forwards that row's order request to
 * BidAskOrderInvoker together with the widget's current security.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.BidAsk;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.Widgets;

/// <summary>
/// AI callers can read state but can never change it: TryApplyAIConfig rejects every key, and the
/// reported supportedKeys list is always empty.
/// </summary>
public sealed class FuturesBidAskBoardWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IDiyPanelHeightAdjustmentProvider
{
    /// <summary>
    /// Matches the summary grid's three rows of 22, 6 and 22 pixels.
    /// </summary>
    private const double SummarySectionHeight = 50;
    private const double BoardVerticalPadding = 4;
    /// <summary>
    /// Five rows of 24 pixels plus 4 pixels of padding above and below, so 5 * 24 + 2 * 4 = 128
    /// fits exactly five levels.
    /// </summary>
    private const double BoardSectionMaxHeight = 128;
    private const double DefaultRowHeight = 24;
    private const double HostPanelHeaderHeight = 32;
    /// <summary>
    /// Subtracted from Bounds.Height before the summary and board heights are computed.
    /// </summary>
    private const double ContentChromeVerticalInset = 2;
    /// <summary>
    /// Preset host heights requested when the supported level count flips; any count above one maps
    /// to the five-level height.
    /// </summary>
    private const double DefaultSingleLevelPanelHeight = 116;
    private const double DefaultFiveLevelPanelHeight = 212;
    /// <summary>
    /// Any nonzero progress ratio draws at least this many pixels, so tiny volumes stay visible.
    /// </summary>
    private const double MinVisibleProgressWidth = 18;
    /// <summary>
    /// Used for both outer board columns and for the summary section's left and right margins,
    /// keeping the two sections horizontally aligned.
    /// </summary>
    private const double BoardOuterHorizontalInset = 8;
    private const double BoardEdgeCellPadding = 0;
    private const double BoardPriceLevelGap = 8;
    /// <summary>
    /// Zero width collapses the separator column, so the separator border in column 2 takes no
    /// space unless this changes.
    /// </summary>
    private const double BoardSeparatorWidth = 0;
    /// <summary>
    /// Owns the data feed; the widget sets its Security and VisibleLevels and only consumes
    /// snapshots.
    /// </summary>
    private readonly FuturesBidAskBoardController _controller = new();
    /// <summary>
    /// Index 0 is the top row of each side grid; ask rows are filled in reverse order, bid rows in
    /// order.
    /// </summary>
    private readonly List<BidAskLevelRowControl> _askRows = [];
    private readonly List<BidAskLevelRowControl> _bidRows = [];
    /// <summary>
    /// Kept separately so UpdateAdaptiveLayout can collapse rows to zero height without touching
    /// the row controls.
    /// </summary>
    private readonly List<RowDefinition> _askRowDefinitions = [];
    private readonly List<RowDefinition> _bidRowDefinitions = [];
    private readonly Grid _contentRoot = new FxGrid();
    private readonly FxBorder _summaryHost = new();
    private readonly FxBorder _boardHost = new();
    private readonly Grid _layoutRoot = new FxGrid();
    /// <summary>
    /// Five board columns: left inset, bid side, separator, ask side, right inset.
    /// UpdateRootColumnWidths replaces the two star widths with pixel widths once a width is known.
    /// </summary>
    private readonly ColumnDefinition _leftInsetColumnDefinition = new(BoardOuterHorizontalInset, GridUnitType.Pixel);
    private readonly ColumnDefinition _bidColumnDefinition = new(GridLength.Star);
    private readonly ColumnDefinition _separatorColumnDefinition = new(BoardSeparatorWidth, GridUnitType.Pixel);
    private readonly ColumnDefinition _askColumnDefinition = new(GridLength.Star);
    private readonly ColumnDefinition _rightInsetColumnDefinition = new(BoardOuterHorizontalInset, GridUnitType.Pixel);
    private readonly FxTextBlock _buySummaryLabel = new();
    private readonly FxTextBlock _buySummaryPercent = new();
    private readonly FxTextBlock _sellSummaryPercent = new();
    private readonly FxTextBlock _sellSummaryLabel = new();
    private readonly FxTextBlock _buyBestPrice = new();
    private readonly FxTextBlock _sellBestPrice = new();
    private readonly BidAskSummaryBarView _summaryBar = new();
    /// <summary>
    /// Null until the first UpdateAdaptiveLayout; afterwards it lets repeated calls with unchanged
    /// metrics return early.
    /// </summary>
    private BidAskBoardMetrics? _lastMetrics;
    private bool _isSingleLevelOnly;
    /// <summary>
    /// Null until the first layout pass records the supported level count; only later changes to
    /// that count trigger a host height request.
    /// </summary>
    private int? _lastResolvedHostPresetLevelCount;
    /// <summary>
    /// Guards against a HeightAdjustmentRequested handler re-entering TryRequestDefaultHostHeight
    /// while it is still running.
    /// </summary>
    private bool _isRequestingHostHeight;
    private bool _isDisposed;
    private Security _security = Security.BadSecurity;
    /// <summary>
    /// Retained so theme changes and layout style changes can re-render the rows without waiting
    /// for new data.
    /// </summary>
    private BidAskBoardSnapshot _lastSnapshot = BidAskBoardSnapshot.Empty;
    /// <summary>
    /// Starting style used until the first width change resolves one from the real Bounds.Width.
    /// </summary>
    private BidAskLayoutStyle _layoutStyle = BidAskLayoutStyle.Resolve(150);

    public event EventHandler<DiyPanelHeightAdjustmentEventArgs>? HeightAdjustmentRequested;

    public bool IsDiyWidget { get; set; }

    public Security security
    {
        get => _security;
        set
        {
            // Assigning the same security again does nothing, so no feed restart or host height
            // request happens.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // The controller gets the security before the layout pass, and the layout pass runs
            // before the restart, so five-level support and VisibleLevels are settled when the
            // feed starts.
            _controller.Security = value;
            UpdateAdaptiveLayout();
            RestartDataFeed();
        }
    }

    public FuturesBidAskBoardWidget()
    {
        // Minimum size of the widget itself; content smaller than this still shrinks through the
        // height and width calculations below.
        MinWidth = 96;
        MinHeight = 44;
        // Rows must exist before subscribing, because ApplySnapshot indexes into the row lists.
        BuildLayout();
        _controller.SnapshotChanged += ApplySnapshot;
        SizeChanged += OnSizeChanged;
        // Theme changes re-apply the last snapshot, because several row foregrounds are assigned
        // as brush values rather than bound to keys.
        this.BindThemeTokens(RefreshThemeBrushes);
    }

    /// <summary>
    /// Because this is async void, every failure is caught here: it is logged and the board falls
    /// back to the empty state.
    /// </summary>
    public override async void StartDataFeed()
    {
        try
        {
            // Without a usable security the controller is not started, and the board shows
            // placeholders.
            if (Security.IsNullOrBad(_security))
            {
                ApplySnapshot(BidAskBoardSnapshot.Empty);
                return;
            }

            await _controller.StartAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FuturesBidAskBoardWidget] StartDataFeed failed: {ex}");
            ApplySnapshot(BidAskBoardSnapshot.Empty);
        }
    }

    public override void StopDataFeed()
    {
        _controller.Stop();
    }

    /// <summary>
    /// Resizing never restarts the feed; OnSizeChanged adjusts layout and visible levels instead.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        return false;
    }

    public override void MarketInitial(string market)
    {
        // Only restarts when the initialised market matches this widget's security.
        if (IsMatchedMarketInitial(market))
        {
            RestartDataFeed();
        }
    }

    public override void Dispose()
    {
        // Set first so any late layout pass stops raising host height requests.
        _isDisposed = true;
        SizeChanged -= OnSizeChanged;
        _controller.SnapshotChanged -= ApplySnapshot;
        _controller.Dispose();
        base.Dispose();
    }

    public void ApplyHeightAdjustmentResult(DiyPanelHeightAdjustmentResult result)
    {
    }

    private void BuildLayout()
    {
        // Summary and board rows size to their fixed-height hosts, and the star row absorbs the
        // remaining height.
        _contentRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _contentRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _contentRoot.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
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

        var bidColumn = CreateSideGrid();
        var askColumn = CreateSideGrid();
        Grid.SetColumn(bidColumn, 1);
        Grid.SetColumn(askColumn, 3);
        _layoutRoot.Children.Add(bidColumn);
        _layoutRoot.Children.Add(askColumn);

        // Five levels per side are always created; levels that should not show are collapsed to
        // zero height later rather than removed.
        for (var row = 0; row < 5; row++)
        {
            var bidRow = new RowDefinition(DefaultRowHeight, GridUnitType.Pixel);
            _bidRowDefinitions.Add(bidRow);
            bidColumn.RowDefinitions.Add(bidRow);
            // Bid rows are built unmirrored and ask rows mirrored, so each side's columns are laid
            // out in the opposite order.
            var bidControl = new BidAskLevelRowControl(false);
            // Both sides share one handler, which opens an order using the row's stored request.
            bidControl.PriceInvoked += OnPriceInvokedAsync;
            _bidRows.Add(bidControl);
            Grid.SetRow(bidControl, row);
            bidColumn.Children.Add(bidControl);

            var askRow = new RowDefinition(DefaultRowHeight, GridUnitType.Pixel);
            _askRowDefinitions.Add(askRow);
            askColumn.RowDefinitions.Add(askRow);
            var askControl = new BidAskLevelRowControl(true);
            askControl.PriceInvoked += OnPriceInvokedAsync;
            _askRows.Add(askControl);
            Grid.SetRow(askControl, row);
            askColumn.Children.Add(askControl);
        }

        var separator = new FxBorder();
        BorderExtension.SetBackgroundKey(separator, "Brush.Border04");
        Grid.SetColumn(separator, 2);
        _layoutRoot.Children.Add(separator);

        _boardHost.Child = _layoutRoot;
        // Starts at the full five-level height; UpdateAdaptiveLayout lowers it when less space is
        // available.
        _boardHost.Height = BoardSectionMaxHeight;
        _boardHost.Padding = new Thickness(0, BoardVerticalPadding, 0, BoardVerticalPadding);
        _boardHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _boardHost.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(_boardHost, 1);
        _contentRoot.Children.Add(_boardHost);
        // The rounded, clipped surface hides any row or progress fill that overflows the 6-pixel
        // corners.
        var clippedSurface = new FxBorder
        {
            Child = _contentRoot,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
        };
        BorderExtension.SetBackgroundKey(clippedSurface, "Brush.SurfaceSecondary");
        BorderExtension.SetBorderBrushKey(clippedSurface, "Brush.Border12");
        Content = clippedSurface;
    }

    /// <summary>
    /// The text blocks named best price show formatted total volumes, not prices; ApplySummary
    /// fills them with FormatSummaryCount.
    /// </summary>
    private Control BuildSummarySection()
    {
        ConfigureSummaryText(_buySummaryLabel, "Brush.DataRise");
        ConfigureSummaryText(_buySummaryPercent, "Brush.DataRise", isNumber: true);
        ConfigureSummaryText(_sellSummaryPercent, "Brush.DataFall", isNumber: true);
        ConfigureSummaryText(_sellSummaryLabel, "Brush.DataFall");
        ConfigurePriceText(_buyBestPrice);
        ConfigurePriceText(_sellBestPrice);

        // Row 0 holds labels and percentages, row 1 the 6-pixel summary bar, and row 2 the volume
        // figures.
        var root = new FxGrid
        {
            Height = SummarySectionHeight,
            Margin = new Thickness(BoardOuterHorizontalInset, 0, BoardOuterHorizontalInset, 0),
            RowDefinitions = new RowDefinitions("22,6,22"),
        };

        var labels = new FxGrid
        {
            Height = 22,
            ColumnDefinitions = new ColumnDefinitions("*,*"),
        };
        Grid.SetRow(labels, 0);

        // The buy group hugs the left edge (label then percent), and the sell group mirrors it on
        // the right (percent then label).
        var buySummaryPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 4,
        };
        buySummaryPanel.Children.Add(_buySummaryLabel);
        buySummaryPanel.Children.Add(_buySummaryPercent);

        var sellSummaryPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 4,
        };
        sellSummaryPanel.Children.Add(_sellSummaryPercent);
        sellSummaryPanel.Children.Add(_sellSummaryLabel);
        Grid.SetColumn(sellSummaryPanel, 1);

        labels.Children.Add(buySummaryPanel);
        labels.Children.Add(sellSummaryPanel);

        Grid.SetRow(_summaryBar, 1);

        var bestPrices = new FxGrid
        {
            Height = 22,
            ColumnDefinitions = new ColumnDefinitions("*,*"),
        };
        Grid.SetRow(bestPrices, 2);
        _buyBestPrice.HorizontalAlignment = HorizontalAlignment.Left;
        _sellBestPrice.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(_sellBestPrice, 1);
        bestPrices.Children.Add(_buyBestPrice);
        bestPrices.Children.Add(_sellBestPrice);

        root.Children.Add(labels);
        root.Children.Add(_summaryBar);
        root.Children.Add(bestPrices);
        return root;
    }

    /// <summary>
    /// Clipping keeps any rows that exceed the side grid's height from drawing over the
    /// neighbouring section.
    /// </summary>
    private static Grid CreateSideGrid()
    {
        var grid = new FxGrid
        {
            RowSpacing = 0,
        };
        grid.ClipToBounds = true;
        return grid;
    }

    /// <summary>
    /// Width changes resize columns and may switch the layout style, and height changes recompute
    /// visible levels. Rows are re-rendered only when the style really changed and there is content
    /// to show.
    /// </summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var metricsChanged = false;
        if (e.WidthChanged)
        {
            // Uses the new size from the event, while UpdateLayoutStyle reads the current
            // Bounds.Width.
            UpdateRootColumnWidths(e.NewSize.Width);
            metricsChanged = UpdateLayoutStyle();
        }

        if (e.HeightChanged)
        {
            UpdateAdaptiveLayout();
        }

        if (metricsChanged && _lastSnapshot.HasContent)
        {
            ReapplyCurrentRows();
        }
    }

    /// <summary>
    /// A bad security supports one level. Otherwise five levels are allowed unless the market hides
    /// five-level quotes and the current user also lacks level-2 permission for that market.
    /// </summary>
    private static bool SupportsFiveLevels(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        return !security.Market.ShouldHiddenFiveQuotation() ||
               Authentication.CurrentUser.UserPermission.HasFuturesLevel2Permission(security.Market);
    }

    /// <summary>
    /// The summary is updated for every snapshot, including empty ones, so placeholders replace
    /// stale figures before the rows are cleared.
    /// </summary>
    private void ApplySnapshot(BidAskBoardSnapshot snapshot)
    {
        _lastSnapshot = snapshot;
        ApplySummary(snapshot);
        if (!snapshot.HasContent)
        {
            IsVisible = true;
            ClearRows();
            return;
        }

        IsVisible = true;
        var viewData = BidAskBoardViewData.FromSnapshot(snapshot);
        // Expects AskRows and BidRows to hold at least five entries each. Ask rows are reversed:
        // top row 0 takes AskRows[4] and bottom row 4 takes AskRows[0], so the level nearest the
        // bids sits at the bottom.
        for (var index = 0; index < _askRows.Count; index++)
        {
            _askRows[index].Apply(viewData.AskRows[_askRows.Count - 1 - index], _layoutStyle);
        }

        for (var index = 0; index < _bidRows.Count; index++)
        {
            _bidRows[index].Apply(viewData.BidRows[index], _layoutStyle);
        }
    }

    /// <summary>
    /// Hides the row controls but leaves their row heights alone, so the board keeps its size while
    /// empty.
    /// </summary>
    private void ClearRows()
    {
        foreach (var row in _askRows)
        {
            row.IsVisible = false;
        }

        foreach (var row in _bidRows)
        {
            row.IsVisible = false;
        }
    }

    private void ApplySummary(BidAskBoardSnapshot snapshot)
    {
        // The fixed buy and sell labels are reassigned on every call, including the empty case.
        _buySummaryLabel.Text = "总买";
        _sellSummaryLabel.Text = "总卖";

        if (!snapshot.HasContent)
        {
            _buySummaryPercent.Text = "--";
            _sellSummaryPercent.Text = "--";
            _buyBestPrice.Text = "--";
            _sellBestPrice.Text = "--";
            _summaryBar.Update(0, 0);
            return;
        }

        // Uses the snapshot's distribution volumes when present; otherwise falls back to summing
        // visible positive counts on each side.
        var buyVolume = snapshot.SummarySnapshot.HasDistributionVolume
            ? snapshot.SummarySnapshot.BuyVolume
            : SumVisibleCount(snapshot.BidLevels);
        var sellVolume = snapshot.SummarySnapshot.HasDistributionVolume
            ? snapshot.SummarySnapshot.SellVolume
            : SumVisibleCount(snapshot.AskLevels);
        // Example: buy 300 and sell 100 give a total of 400, so the percentages are 75.0% and
        // 25.0%. A total of zero or less yields 0 for both and an empty bar.
        var total = buyVolume + sellVolume;
        var buyPercent = total <= 0 ? 0 : buyVolume / total * 100d;
        var sellPercent = total <= 0 ? 0 : sellVolume / total * 100d;

        _buySummaryPercent.Text = $"{buyPercent:F1}%";
        _sellSummaryPercent.Text = $"{sellPercent:F1}%";
        // Volumes are formatted with the snapshot's own security, which decides the per-unit
        // divisor.
        _buyBestPrice.Text = FormatSummaryCount(snapshot.Security, buyVolume);
        _sellBestPrice.Text = FormatSummaryCount(snapshot.Security, sellVolume);
        _summaryBar.Update(buyPercent, sellPercent);
    }

    private void RefreshThemeBrushes()
    {
        // An empty snapshot is skipped, because it has no row brushes to refresh.
        if (_lastSnapshot.HasContent)
        {
            ApplySnapshot(_lastSnapshot);
        }
    }

    /// <summary>
    /// Returns true only when the resolved style differs, which is the caller's signal to re-render
    /// rows with the new columns.
    /// </summary>
    private bool UpdateLayoutStyle()
    {
        var nextLayoutStyle = BidAskLayoutStyle.Resolve(Bounds.Width);
        if (_layoutStyle.Equals(nextLayoutStyle))
        {
            return false;
        }

        _layoutStyle = nextLayoutStyle;
        foreach (var row in _askRows)
        {
            row.ApplyLayoutStyle(nextLayoutStyle);
        }

        foreach (var row in _bidRows)
        {
            row.ApplyLayoutStyle(nextLayoutStyle);
        }

        return true;
    }

    /// <summary>
    /// Example: Bounds.Height 212 leaves 210 after the inset; the summary takes 50, and the board
    /// gets min(128, 160) = 128, so metrics see 120 pixels. At height 80 the board gets 28, and
    /// metrics see 20.
    /// </summary>
    private void UpdateAdaptiveLayout()
    {
        var maxVisibleLevels = SupportsFiveLevels(_security) ? 5 : 1;
        // Runs before the early-return check below, so a change in supported levels can request a
        // host height even when the metrics are unchanged.
        TryRequestDefaultHostHeight(maxVisibleLevels);
        // The single-level flag comes from what the security supports, not from how many levels
        // fit.
        var isSingleLevelOnly = maxVisibleLevels == 1;
        var availableHeight = GetAvailableContentHeight();
        var summaryHeight = Math.Min(SummarySectionHeight, availableHeight);
        var boardAvailableHeight = Math.Max(0, availableHeight - summaryHeight);
        var boardHeight = Math.Min(BoardSectionMaxHeight, boardAvailableHeight);
        var metrics = BidAskBoardMetrics.Resolve(
            Math.Max(0, boardHeight - BoardVerticalPadding * 2),
            maxVisibleLevels,
            _controller.VisibleLevels);
        // Skips work only when the metrics, the single-level flag and both host heights (within
        // 0.1 pixel) all match the last pass.
        if (_lastMetrics is not null &&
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
        // The resolved level count goes back to the controller, so the data it produces matches
        // what is drawn.
        _controller.VisibleLevels = metrics.VisibleLevels;
        var visibleLevels = metrics.VisibleLevels;
        // Rows at or beyond the visible count get zero height, collapsing them while keeping their
        // controls in place.
        for (var index = 0; index < _askRows.Count; index++)
        {
            var visible = index < visibleLevels;
            _askRowDefinitions[index].Height = GetBidAskRowHeight(visible);
        }

        for (var index = 0; index < _bidRows.Count; index++)
        {
            var visible = index < visibleLevels;
            _bidRowDefinitions[index].Height = GetBidAskRowHeight(visible);
        }
    }

    /// <summary>
    /// The first call only records the count. Later calls request a preset height only when the
    /// count changed and a handler is attached, the widget has been laid out (height above 0.5), it
    /// is not disposed and no request is already running.
    /// </summary>
    private void TryRequestDefaultHostHeight(int maxVisibleLevels)
    {
        if (_lastResolvedHostPresetLevelCount is null)
        {
            _lastResolvedHostPresetLevelCount = maxVisibleLevels;
            return;
        }

        if (_lastResolvedHostPresetLevelCount == maxVisibleLevels)
        {
            return;
        }

        if (_isRequestingHostHeight ||
            HeightAdjustmentRequested is null ||
            Bounds.Height <= 0.5 ||
            _isDisposed)
        {
            // In these cases the recorded count stays unchanged, so a later layout pass retries
            // the request.
            return;
        }

        _isRequestingHostHeight = true;
        try
        {
            var targetHeight = ResolveDefaultPanelHeight(maxVisibleLevels);
            HeightAdjustmentRequested.Invoke(this, new DiyPanelHeightAdjustmentEventArgs(targetHeight));
            // Recorded only after the handler returns; if it throws, the count stays old, and the
            // finally block still clears the guard.
            _lastResolvedHostPresetLevelCount = maxVisibleLevels;
        }
        finally
        {
            _isRequestingHostHeight = false;
        }
    }

    private static double ResolveDefaultPanelHeight(int maxVisibleLevels)
    {
        return maxVisibleLevels > 1
            ? DefaultFiveLevelPanelHeight
            : DefaultSingleLevelPanelHeight;
    }

    /// <summary>
    /// Re-renders rows from the cached snapshot with the current layout style, using the same
    /// reversed ask mapping as ApplySnapshot; the summary is left untouched.
    /// </summary>
    private void ReapplyCurrentRows()
    {
        var viewData = BidAskBoardViewData.FromSnapshot(_lastSnapshot);
        for (var index = 0; index < _askRows.Count; index++)
        {
            _askRows[index].Apply(viewData.AskRows[_askRows.Count - 1 - index], _layoutStyle);
        }

        for (var index = 0; index < _bidRows.Count; index++)
        {
            _bidRows[index].Apply(viewData.BidRows[index], _layoutStyle);
        }
    }

    /// <summary>
    /// A zero pixel height hides a level inside the fixed five-row grid without changing the row
    /// count.
    /// </summary>
    private static GridLength GetBidAskRowHeight(bool visible)
    {
        return visible
            ? new GridLength(DefaultRowHeight, GridUnitType.Pixel)
            : new GridLength(0, GridUnitType.Pixel);
    }

    /// <summary>
    /// One price level row. The mirrored form, used for asks, reverses the column order and grows
    /// its progress fill from the left edge instead of the right.
    /// </summary>
    private sealed class BidAskLevelRowControl : Grid
    {
        /// <summary>
        /// Tabular digits give every numeral the same width, so level numbers line up across rows.
        /// </summary>
        private static readonly FontFeatureCollection TabularNumberFontFeatures = FontFeatureCollection.Parse("tnum");
        private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
        private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
        private readonly Canvas _progressHost;
        private readonly Border _progressFill;
        private readonly Border _priceCell;
        private readonly Border _countCell;
        private readonly Border _diffCell;
        private readonly FxTextBlock _levelText;
        private readonly FxTextBlock _priceText;
        private readonly FxTextBlock _countText;
        private readonly FxTextBlock _diffText;
        private readonly bool _isMirrored;
        /// <summary>
        /// Fraction of the progress host's width to fill; set on each Apply and reused whenever the
        /// host resizes.
        /// </summary>
        private double _progressRatio;
        /// <summary>
        /// Replaced on every Apply, even for hidden rows, and passed to PriceInvoked when the price
        /// is clicked.
        /// </summary>
        private BidAskOrderRequest _orderRequest;
        /// <summary>
        /// Cached keys so the price foreground and progress background are rebound only when the
        /// key actually changes.
        /// </summary>
        private string? _priceBrushKey;
        private string? _progressBrushKey;
        /// <summary>
        /// Null at first, so the first ApplyLayoutStyle always assigns columns; the columns set in
        /// the constructor are not recorded here.
        /// </summary>
        private string? _appliedColumns;

        public event Func<BidAskOrderRequest, Control?, Task>? PriceInvoked;

        public BidAskLevelRowControl(bool isMirrored)
        {
            _isMirrored = isMirrored;
            var initialStyle = BidAskLayoutStyle.Resolve(0);
            ColumnDefinitions = new ColumnDefinitions(isMirrored ? initialStyle.MirroredBoardColumns : initialStyle.BoardColumns);
            ClipToBounds = true;

            _progressFill = new FxBorder
            {
                CornerRadius = new CornerRadius(0),
                Background = Brushes.Transparent,
            };

            _progressHost = new FxCanvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true,
                IsHitTestVisible = false,
            };
            _progressHost.Children.Add(_progressFill);
            _progressHost.SizeChanged += (_, _) => UpdateProgressWidth();
            Children.Add(_progressHost);
            // The progress fill spans four columns and leaves out the count cell's column: column
            // 4 when mirrored, column 0 otherwise.
            SetColumn(_progressHost, isMirrored
                ? 0
                : 1);
            SetColumnSpan(_progressHost, 4);

            _levelText = CreateTextBlock(
                isMirrored ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                isMirrored ? TextAlignment.Left : TextAlignment.Right);
            _levelText.FontFeatures = TabularNumberFontFeatures;
            var levelCell = CreateCell(_levelText, new Thickness(BoardEdgeCellPadding, 0, BoardEdgeCellPadding, 0));

            _priceText = CreateTextBlock(HorizontalAlignment.Stretch, isMirrored ? TextAlignment.Left : TextAlignment.Right, isNumber: true);
            _priceText.Cursor = HandCursor;
            // Only a left-button press with a subscriber is handled; the event is marked handled
            // after the awaited handler completes.
            _priceText.PointerPressed += async (_, e) =>
            {
                if (e.GetCurrentPoint(_priceText).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed &&
                    PriceInvoked is not null)
                {
                    await PriceInvoked.Invoke(_orderRequest, _priceText);
                    e.Handled = true;
                }
            };
            // The gap is placed on the side facing the level cell, which sits left of the price
            // when mirrored and right of it otherwise.
            var priceCellPadding = isMirrored
                ? new Thickness(BoardPriceLevelGap, 0, 0, 0)
                : new Thickness(0, 0, BoardPriceLevelGap, 0);
            _priceCell = CreateCell(_priceText, priceCellPadding);

            _countText = CreateTextBlock(
                isMirrored ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                isMirrored ? TextAlignment.Right : TextAlignment.Left,
                isNumber: true);
            _countCell = CreateCell(_countText, new Thickness(BoardEdgeCellPadding, 0, BoardEdgeCellPadding, 0));

            _diffText = CreateTextBlock(
                isMirrored ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                isMirrored ? TextAlignment.Left : TextAlignment.Right,
                isNumber: true);
            TextBlockExtension.SetFontSizeKey(_diffText, FontKeys.Smallest);
            _diffText.Bind(
                TextBlock.LineHeightProperty,
                new DynamicResourceExtension(LineHeightKeys.Height15));
            TextBlockExtension.SetForegroundKey(_diffText, "Brush.TextTertiary");
            _diffCell = CreateCell(_diffText, new Thickness(4, 0, 4, 0));

            AddCells(levelCell, _priceCell, _diffCell, _countCell);

            TextBlockExtension.SetForegroundKey(_levelText, "Brush.TextSecondary");
            TextBlockExtension.SetForegroundKey(_countText, "Brush.TextPrimary");
        }

        /// <summary>
        /// Mirrored rows run level, price, diff, count in columns 1 to 4. Unmirrored rows run
        /// count, diff, price, level in columns 0 to 3, with count using the default column 0.
        /// </summary>
        private void AddCells(Border levelCell, Border priceCell, Border diffCell, Border countCell)
        {
            if (_isMirrored)
            {
                SetColumn(levelCell, 1);
                Children.Add(levelCell);
                SetColumn(priceCell, 2);
                Children.Add(priceCell);
                SetColumn(diffCell, 3);
                Children.Add(diffCell);
                SetColumn(countCell, 4);
                Children.Add(countCell);
                return;
            }

            Children.Add(countCell);
            SetColumn(diffCell, 1);
            Children.Add(diffCell);
            SetColumn(priceCell, 2);
            Children.Add(priceCell);
            SetColumn(levelCell, 3);
            Children.Add(levelCell);
        }

        /// <summary>
        /// The layout style is applied first, so the column set matches the style even for hidden
        /// rows. Hidden rows return before their text changes and keep their previous values.
        /// </summary>
        public void Apply(BidAskLevelViewData viewData, BidAskLayoutStyle layoutStyle)
        {
            ApplyLayoutStyle(layoutStyle);
            _orderRequest = viewData.OrderRequest;
            IsVisible = viewData.IsVisible;
            if (!viewData.IsVisible)
            {
                return;
            }

            _levelText.Text = viewData.LevelText;
            _levelText.FontWeight = viewData.LevelFontWeight;
            _levelText.Opacity = viewData.LevelOpacity;
            // Level, count and diff foregrounds are looked up once as brush values, so a theme
            // change needs a fresh Apply. Price and progress use key bindings instead.
            _levelText.Foreground = global::GalvaRia.UI.Themes.Brushes[viewData.LevelBrushKey];

            _priceText.Text = viewData.PriceText;
            _priceText.FontWeight = viewData.PriceFontWeight;
            BindPriceForeground(viewData.PriceBrushKey);
            _priceText.Opacity = viewData.PriceOpacity;
            _priceText.Cursor = viewData.OrderRequest.CursorType == StandardCursorType.Hand ? HandCursor : ArrowCursor;
            _priceText.TextDecorations = null;

            _countText.Text = viewData.CountText;
            _countText.FontWeight = viewData.CountFontWeight;
            _countText.Opacity = viewData.CountOpacity;
            _countText.Foreground = global::GalvaRia.UI.Themes.Brushes[viewData.CountBrushKey];

            _diffText.Text = viewData.DiffDisplayText;
            _diffText.FontWeight = viewData.DiffFontWeight;
            _diffText.Opacity = viewData.DiffOpacity;
            _diffText.Foreground = global::GalvaRia.UI.Themes.Brushes["Brush.TextTertiary"];

            BindProgressBackground(viewData.ProgressBrushKey);
            _progressFill.Opacity = viewData.ProgressOpacity;
            // The ratio is stored before the width update so the host's later SizeChanged
            // recomputes with the same ratio.
            _progressRatio = viewData.ProgressRatio;
            UpdateProgressWidth();
        }

        /// <summary>
        /// The diff cell's visibility is updated only together with a change of the column string.
        /// </summary>
        public void ApplyLayoutStyle(BidAskLayoutStyle layoutStyle)
        {
            var nextColumns = _isMirrored ? layoutStyle.MirroredBoardColumns : layoutStyle.BoardColumns;
            if (string.Equals(_appliedColumns, nextColumns, StringComparison.Ordinal))
            {
                return;
            }

            _appliedColumns = nextColumns;
            ColumnDefinitions = new ColumnDefinitions(nextColumns);
            _diffCell.IsVisible = layoutStyle.ShowDiff;
        }

        private void BindPriceForeground(string brushKey)
        {
            if (string.Equals(_priceBrushKey, brushKey, StringComparison.Ordinal))
            {
                return;
            }

            _priceBrushKey = brushKey;
            _priceText.BindForegroundBrush(brushKey);
        }

        private void BindProgressBackground(string brushKey)
        {
            if (string.Equals(_progressBrushKey, brushKey, StringComparison.Ordinal))
            {
                return;
            }

            _progressBrushKey = brushKey;
            _progressFill.BindBackgroundBrush(brushKey);
        }

        /// <summary>
        /// Numeric text blocks also bind the number font family so digits share the theme's numeric
        /// typeface.
        /// </summary>
        private static FxTextBlock CreateTextBlock(
            HorizontalAlignment alignment,
            TextAlignment textAlignment,
            bool isNumber = false)
        {
            var textBlock = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = textAlignment,
                FontWeight = FontWeight.Normal,
            };
            TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Smaller);
            textBlock.Bind(
                TextBlock.LineHeightProperty,
                new DynamicResourceExtension(LineHeightKeys.Height18));
            if (isNumber)
            {
                textBlock.Bind(
                    TextBlock.FontFamilyProperty,
                    new DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")));
            }
            return textBlock;
        }

        private static Border CreateCell(TextBlock textBlock, Thickness padding) =>
            new FxBorder
            {
                Padding = padding,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = textBlock,
            };

        /// <summary>
        /// Example: host width 200 and ratio 0.05 give 10, raised to 18; ratio 1.2 gives 240,
        /// clamped to 200. A ratio of zero or less gives width 0. Unmirrored rows anchor the fill
        /// to the right edge (left = 200 - 18 = 182), and mirrored rows anchor it at 0.
        /// </summary>
        private void UpdateProgressWidth()
        {
            var maxWidth = _progressHost.Bounds.Width;
            var width = Math.Max(0, maxWidth * _progressRatio);
            if (_progressRatio > 0)
            {
                width = Math.Max(MinVisibleProgressWidth, width);
            }
            width = Math.Min(width, maxWidth);
            _progressFill.Width = width;
            Canvas.SetLeft(_progressFill, _isMirrored ? 0 : Math.Max(0, maxWidth - width));
            Canvas.SetTop(_progressFill, 0);
            _progressFill.Height = Math.Max(0, _progressHost.Bounds.Height);
        }
    }

    /// <summary>
    /// Reserves 16 pixels for the two insets plus the separator. At 16 or less, both sides collapse
    /// to zero.
    /// </summary>
    private void UpdateRootColumnWidths(double totalWidth)
    {
        _leftInsetColumnDefinition.Width = new GridLength(BoardOuterHorizontalInset, GridUnitType.Pixel);
        _separatorColumnDefinition.Width = new GridLength(BoardSeparatorWidth, GridUnitType.Pixel);
        _rightInsetColumnDefinition.Width = new GridLength(BoardOuterHorizontalInset, GridUnitType.Pixel);
        var reserved = BoardOuterHorizontalInset * 2 + BoardSeparatorWidth;
        if (totalWidth <= reserved)
        {
            _bidColumnDefinition.Width = new GridLength(0, GridUnitType.Pixel);
            _askColumnDefinition.Width = new GridLength(0, GridUnitType.Pixel);
            return;
        }

        // 布局数值必须跟随 Layoutable 设备像素缩放捕捉，否则 HDPI 下三列固定宽度和子控件内部列定义会在
        // 全局舍入后互相错开，最终表现为右侧表体与内部列标题不齐。
        var layoutScale = LayoutHelper.GetLayoutScale(this);
        var roundedTotalWidth = LayoutHelper.RoundLayoutValue(Math.Max(0, totalWidth), layoutScale);
        // Example at scale 1: width 300 leaves 284, so halfSide is 142 and the ask side gets 142.
        // The ask side always takes the remainder, so the two sides add up exactly to the
        // available width.
        var sides = Math.Max(0, roundedTotalWidth - reserved);
        var halfSide = LayoutHelper.RoundLayoutValue(sides / 2, layoutScale);
        var rightSide = Math.Max(0, sides - halfSide);
        _bidColumnDefinition.Width = new GridLength(Math.Max(0, halfSide), GridUnitType.Pixel);
        _askColumnDefinition.Width = new GridLength(rightSide, GridUnitType.Pixel);
    }

    private double GetAvailableContentWidth()
    {
        return Math.Max(0, Bounds.Width - ContentChromeVerticalInset);
    }

    /// <summary>
    /// The inset is subtracted here from height; the result never drops below zero.
    /// </summary>
    private double GetAvailableContentHeight()
    {
        return Math.Max(0, Bounds.Height - ContentChromeVerticalInset);
    }

    /// <summary>
    /// Hidden levels and non-positive counts are skipped; for example, counts 5, -1, and a hidden 3
    /// sum to 5.
    /// </summary>
    private static double SumVisibleCount(IReadOnlyList<BidAskLevelSnapshot> levels)
    {
        double total = 0;
        foreach (var level in levels)
        {
            if (level.IsVisible && level.CountValue > 0)
            {
                total += level.CountValue;
            }
        }

        return total;
    }

    /// <summary>
    /// NaN, zero or negative counts, and a bad security all show placeholders. Otherwise the count
    /// is divided by the market's share count per unit unless that is zero, then rounded away from
    /// zero: 2500 over 100 gives 25, and 250 over 100 gives 2.5, which shows as 3.
    /// </summary>
    private static string FormatSummaryCount(Security security, double count)
    {
        if (double.IsNaN(count) || count <= 0 || Security.IsNullOrBad(security))
        {
            return "--";
        }

        var shareCountPerUnit = MarketEx.Info(security.Market).ShareCountPerUnit;
        if (shareCountPerUnit == 0)
        {
            return Math.Round(count, 0, MidpointRounding.AwayFromZero).ToString("F0");
        }

        var value = count / shareCountPerUnit;
        return Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("F0");
    }

    /// <summary>
    /// The summary labels and percentages take their colour from the given rise or fall brush key;
    /// only the percentages switch to the number font.
    /// </summary>
    private static void ConfigureSummaryText(FxTextBlock textBlock, string brushKey, bool isNumber = false)
    {
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Smaller);
        textBlock.Bind(
            TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height18));
        TextBlockExtension.SetForegroundKey(textBlock, brushKey);
        textBlock.FontWeight = FontWeight.Normal;
        textBlock.VerticalAlignment = VerticalAlignment.Center;
        if (isNumber)
        {
            textBlock.Bind(
                TextBlock.FontFamilyProperty,
                new DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")));
        }
    }

    private static void ConfigurePriceText(FxTextBlock textBlock)
    {
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Smaller);
        textBlock.Bind(
            TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height18));
        textBlock.Bind(
            TextBlock.FontFamilyProperty,
            new DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")));
        TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextPrimary");
        textBlock.FontWeight = FontWeight.Normal;
        textBlock.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// The order uses the widget's current security rather than the security carried by the cached
    /// snapshot.
    /// </summary>
    private async Task OnPriceInvokedAsync(BidAskOrderRequest request, Control? source)
    {
        await BidAskOrderInvoker.TryOpenAsync(_security, request, source);
    }

    /// <summary>
    /// Also reported as the type field of the AI state.
    /// </summary>
    public string WidgetTypeKey => "BidAskBoard";

    /// <summary>
    /// Code and market are null for a bad security; visibleLevels reports the count last pushed to
    /// the controller.
    /// </summary>
    public string GetAIStateJson()
    {
        var state = new
        {
            type = WidgetTypeKey,
            code = Security.IsNullOrBad(_security) ? null : _security.Code.ToString(),
            market = Security.IsNullOrBad(_security) ? null : _security.Market.ToString(),
            visibleLevels = _controller.VisibleLevels,
            supportedKeys = Array.Empty<string>(),
        };

        return JsonHelper.SerializeObjectByModel(state);
    }

    /// <summary>
    /// Every key and value is rejected with the same read-only message.
    /// </summary>
    public bool TryApplyAIConfig(string key, string value, out string message)
    {
        message = "BidAskBoard 为只读控件，不支持 AI 配置";
        return false;
    }
}
