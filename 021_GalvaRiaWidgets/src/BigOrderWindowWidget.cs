/*
 * Shows a big-order volume breakdown for one security: a donut chart with a center total, an outer
 * percentage label, a four-row legend and a hover card that follows the pointer. The controller
 * pushes snapshots through SnapshotChanged into ApplySnapshot, which feeds the chart, the labels
 * and the legend rows. Hover events from the chart place the card inside the donut section. Size
 * changes drive UpdateResponsiveLayout, which chooses a side-by-side layout above a width
 * threshold and a stacked layout below it. It resizes the donut parts through ApplyDonutSizing and
 * rebuilds the content grid's rows and columns. The cached donut-section width and height are
 * shared by layout and hover clamping, so they must be refreshed before either uses them.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Globalization;
using System.Linq;
using AvaloniaControl = Avalonia.Controls;
using AvaloniaLayout = Avalonia.Layout;

namespace GalvaRia.Widgets
{
    public sealed class BigOrderWindowWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
    {
        /// <summary>
        /// Total widget widths strictly greater than this use the side-by-side layout; widths at or
        /// below it stack the donut above the legend.
        /// </summary>
        private const double ResponsiveWideThreshold = 598d;
        private const double DonutHostPadding = 6d;
        private const double DonutSectionLabelBandHeight = 22d;
        private const double PanelHorizontalPadding = 8d;
        private const double PanelVerticalPadding = 12d;
        /// <summary>
        /// Donut and legend sizes in device-independent pixels; the wide layout grows the legend
        /// from its base to its max width, then the donut from its base to its max size, then the
        /// gap up to its max.
        /// </summary>
        private const double VerticalDonutVisualSize = 188d;
        private const double HorizontalDonutBaseVisualSize = 188d;
        private const double HorizontalDonutVisualMaxSize = 248d;
        private const double HorizontalLegendBaseWidth = 280d;
        private const double WideLegendMaxWidth = 324d;
        private const double WideGapMaxWidth = 32d;
        private const double NarrowLegendBaseTopMargin = 4d;
        private const double NarrowLegendMaxTopMargin = 32d;
        private const double LegendSectionSpacing = 4d;
        /// <summary>
        /// Used only to estimate the stacked legend height; it must match the four legend rows
        /// added in BuildLegendSection.
        /// </summary>
        private const int LegendRowCount = 4;
        /// <summary>
        /// The hover card is built with this fixed size, and the clamping in
        /// OnDonutHoverStateChanged relies on these same values to keep the card inside the donut
        /// section.
        /// </summary>
        private const double HoverCardWidth = 128d;
        private const double HoverCardHeight = 69d;
        private const double HoverCardPointerOffsetX = 14d;
        private const double HoverCardPointerOffsetY = 10d;
        private const double HoverCardSafeMargin = 8d;

        /// <summary>
        /// Owns the data feed; its SnapshotChanged event is the only path by which live data
        /// reaches the visuals.
        /// </summary>
        private readonly BigOrderWindowController _controller = new BigOrderWindowController();
        private readonly BigOrderDonutChart _donutChart = new BigOrderDonutChart();
        private readonly FxGrid _contentGrid = new FxGrid();
        private readonly AvaloniaControl.Grid _donutSection = new AvaloniaControl.Grid();
        private readonly FxStackPanel _legendSection = new FxStackPanel();
        private readonly BigOrderDonutArcLabel _outerSummaryLabel = new BigOrderDonutArcLabel();
        private readonly BigOrderDonutCenterLabel _centerLabel = new BigOrderDonutCenterLabel();
        private readonly BigOrderLegendRow _bigBuyRow = new BigOrderLegendRow();
        private readonly BigOrderLegendRow _otherBuyRow = new BigOrderLegendRow();
        private readonly BigOrderLegendRow _bigSellRow = new BigOrderLegendRow();
        private readonly BigOrderLegendRow _otherSellRow = new BigOrderLegendRow();
        /// <summary>
        /// These are assigned once in the constructor from BuildHoverCard's tuple, so later code
        /// can restyle and retext the card without searching the visual tree.
        /// </summary>
        private readonly FxBorder _hoverCard;
        private readonly FxBorder _hoverCardMarker;
        private readonly FxTextBlock _hoverCardTitleText;
        private readonly FxTextBlock _hoverCardVolumeText;
        private readonly FxTextBlock _hoverCardPercentText;
        private readonly AvaloniaControl.Canvas _hoverCardCanvas = new AvaloniaControl.Canvas();
        private readonly AvaloniaControl.Grid _donutVisualHost = new AvaloniaControl.Grid();
        /// <summary>
        /// Starts as Security.BadSecurity, so the first real assignment always passes the equality
        /// check in the setter and reaches the controller.
        /// </summary>
        private Security _security = Security.BadSecurity;
        /// <summary>
        /// Seeded from the base donut size so BuildDonutSection has valid dimensions before the
        /// first responsive pass: 188 + 12 = 200 wide and 200 + 22 = 222 high.
        /// </summary>
        private double _currentDonutSectionWidth = GetDonutSectionWidth(HorizontalDonutBaseVisualSize);
        private double _currentDonutSectionHeight = GetDonutSectionHeight(HorizontalDonutBaseVisualSize);
        /// <summary>
        /// Horizontal space between the donut and the legend in the wide layout; the stacked layout
        /// resets it to zero.
        /// </summary>
        private double _currentWideGapWidth;

        public bool IsDiyWidget { get; set; }

        /// <summary>
        /// The hover card must be built before BuildLayout, because BuildDonutSection adds
        /// _hoverCard to the canvas and would otherwise see null. Subscriptions come after the tree
        /// exists so the first snapshot can reach every control. Before the first layout pass
        /// Bounds is normally zero, so the widget starts in the stacked layout and is corrected on
        /// the first SizeChanged.
        /// </summary>
        public BigOrderWindowWidget()
        {
            (_hoverCard, _hoverCardMarker, _hoverCardTitleText, _hoverCardVolumeText, _hoverCardPercentText) = BuildHoverCard();
            MinWidth = HorizontalLegendBaseWidth;
            MinHeight = 210d;
            HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch;
            VerticalAlignment = AvaloniaLayout.VerticalAlignment.Stretch;
            Content = BuildLayout();
            SizeChanged += OnSizeChanged;
            _controller.SnapshotChanged += ApplySnapshot;
            _donutChart.HoverStateChanged += OnDonutHoverStateChanged;
            ApplySnapshot(BigOrderWindowSnapshot.Empty(5d));
            UpdateResponsiveLayout(Bounds.Width, Bounds.Height);
        }

        /// <summary>
        /// Setting the same security again does nothing. A new value is handed to the controller
        /// before the feed restarts, so the restart uses the new security.
        /// </summary>
        public Security security
        {
            get => _security;
            set
            {
                if (value == _security)
                    return;
                _security = value;
                _controller.Security = value;
                RestartDataFeed();
            }
        }

        public override void StartDataFeed()
        {
            _controller.Start();
        }

        public override void StopDataFeed()
        {
            _controller.Stop();
        }

        /// <summary>
        /// Restarts only when the base-class match check accepts the market; other markets leave
        /// the feed running as it is.
        /// </summary>
        public override void MarketInitial(string market)
        {
            if (IsMatchedMarketInitial(market))
                RestartDataFeed();
        }

        /// <summary>
        /// Detaches all three handlers before disposing the controller, so a late snapshot or hover
        /// event cannot reach controls that are being torn down.
        /// </summary>
        public override void Dispose()
        {
            SizeChanged -= OnSizeChanged;
            _controller.SnapshotChanged -= ApplySnapshot;
            _donutChart.HoverStateChanged -= OnDonutHoverStateChanged;
            _controller.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// The shell supplies the themed background, corner radius and padding. Its 8/12 padding is
        /// subtracted again in UpdateResponsiveLayout to get the space available inside. Row and
        /// column placement of the two sections is left to the responsive pass.
        /// </summary>
        private AvaloniaControl.Control BuildLayout()
        {
            var shell = new FxBorder
            {
                HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch,
                VerticalAlignment = AvaloniaLayout.VerticalAlignment.Stretch,
                Padding = new Avalonia.Thickness(PanelHorizontalPadding, PanelVerticalPadding)
            };
            shell.SetBackgroundKey("Brush.SurfaceSecondary");
            shell.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);

            BuildDonutSection();
            BuildLegendSection();

            _contentGrid.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch;
            _contentGrid.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
            _contentGrid.Children.Add(_donutSection);
            _contentGrid.Children.Add(_legendSection);
            shell.Child = _contentGrid;
            return shell;
        }

        /// <summary>
        /// Layers four things in one grid cell. The host is bottom-aligned inside a section 22
        /// pixels taller than itself, which leaves a label band above the donut for the outer
        /// summary label. The chart and center label overlap inside the host. The summary label and
        /// hover canvas span the whole section and are not hit-testable, so pointer events pass
        /// through to the chart underneath.
        /// </summary>
        private void BuildDonutSection()
        {
            _donutSection.Width = _currentDonutSectionWidth;
            _donutSection.Height = _currentDonutSectionHeight;
            _donutSection.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Center;
            _donutSection.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;

            _donutVisualHost.Width = GetDonutHostSize(HorizontalDonutBaseVisualSize);
            _donutVisualHost.Height = GetDonutHostSize(HorizontalDonutBaseVisualSize);
            _donutVisualHost.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Center;
            _donutVisualHost.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Bottom;

            _donutChart.Width = HorizontalDonutBaseVisualSize;
            _donutChart.Height = HorizontalDonutBaseVisualSize;
            _donutChart.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Center;
            _donutChart.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
            _donutVisualHost.Children.Add(_donutChart);

            _centerLabel.Width = HorizontalDonutBaseVisualSize;
            _centerLabel.Height = HorizontalDonutBaseVisualSize;
            _centerLabel.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Center;
            _centerLabel.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
            _donutVisualHost.Children.Add(_centerLabel);

            _donutSection.Children.Add(_donutVisualHost);

            _outerSummaryLabel.Width = _currentDonutSectionWidth;
            _outerSummaryLabel.Height = _currentDonutSectionHeight;
            _outerSummaryLabel.DonutVisualSize = HorizontalDonutBaseVisualSize;
            _outerSummaryLabel.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch;
            _outerSummaryLabel.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Stretch;
            _outerSummaryLabel.IsHitTestVisible = false;
            _donutSection.Children.Add(_outerSummaryLabel);

            _hoverCardCanvas.Width = _currentDonutSectionWidth;
            _hoverCardCanvas.Height = _currentDonutSectionHeight;
            _hoverCardCanvas.IsHitTestVisible = false;
            _hoverCard.IsVisible = false;
            _hoverCardCanvas.Children.Add(_hoverCard);
            _donutSection.Children.Add(_hoverCardCanvas);
        }

        /// <summary>
        /// Row order is big buy, other buy, big sell, other sell, and ApplySnapshot updates the
        /// rows in that same order.
        /// </summary>
        private void BuildLegendSection()
        {
            _legendSection.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch;
            _legendSection.Spacing = LegendSectionSpacing;
            _legendSection.Margin = new Avalonia.Thickness(0, NarrowLegendBaseTopMargin, 0, 0);
            _legendSection.Children.Add(_bigBuyRow);
            _legendSection.Children.Add(_otherBuyRow);
            _legendSection.Children.Add(_bigSellRow);
            _legendSection.Children.Add(_otherSellRow);
        }

        private void OnSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
        {
            UpdateResponsiveLayout(e.NewSize.Width, e.NewSize.Height);
        }

        /// <summary>
        /// Sizing runs before the grid definitions are rebuilt, because the new columns read
        /// _currentDonutSectionWidth, _legendSection.Width and _contentGrid.Width, which the sizing
        /// methods set. Definitions are cleared on every call so repeated resizes do not pile up
        /// rows or columns. Example: width 700 is wide and its inner width is 700 - 16 = 684; width
        /// 400 is stacked.
        /// </summary>
        private void UpdateResponsiveLayout(double width, double height)
        {
            bool isWide = width > ResponsiveWideThreshold;
            double innerWidth = Math.Max(0, width - (PanelHorizontalPadding * 2d));
            double innerHeight = Math.Max(0, height - (PanelVerticalPadding * 2d));

            _contentGrid.RowDefinitions.Clear();
            _contentGrid.ColumnDefinitions.Clear();
            _contentGrid.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Center;
            _contentGrid.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;

            if (isWide)
            {
                ApplyWideSizing(innerWidth);
                _contentGrid.RowDefinitions.Add(new AvaloniaControl.RowDefinition(AvaloniaControl.GridLength.Auto));
                _contentGrid.ColumnDefinitions.Add(new AvaloniaControl.ColumnDefinition(_currentDonutSectionWidth, AvaloniaControl.GridUnitType.Pixel));
                _contentGrid.ColumnDefinitions.Add(new AvaloniaControl.ColumnDefinition(_legendSection.Width, AvaloniaControl.GridUnitType.Pixel));
                _contentGrid.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
                _donutSection.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Left;
                _donutSection.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
                _legendSection.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch;
                _legendSection.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
                _legendSection.MaxWidth = WideLegendMaxWidth;
                _legendSection.Margin = new Avalonia.Thickness(_currentWideGapWidth, 0, 0, 0);
                AvaloniaControl.Grid.SetRow(_donutSection, 0);
                AvaloniaControl.Grid.SetColumn(_donutSection, 0);
                AvaloniaControl.Grid.SetRow(_legendSection, 0);
                AvaloniaControl.Grid.SetColumn(_legendSection, 1);
                return;
            }

            // Stacked layout: one pixel column as wide as the content grid, with the donut in row
            // 0 and the legend in row 1. MaxWidth is reset because the wide branch caps the legend
            // at 324.
            ApplyVerticalSizing(innerWidth, innerHeight);
            _contentGrid.RowDefinitions.Add(new AvaloniaControl.RowDefinition(AvaloniaControl.GridLength.Auto));
            _contentGrid.RowDefinitions.Add(new AvaloniaControl.RowDefinition(AvaloniaControl.GridLength.Auto));
            _contentGrid.ColumnDefinitions.Add(new AvaloniaControl.ColumnDefinition(_contentGrid.Width, AvaloniaControl.GridUnitType.Pixel));
            _contentGrid.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
            _donutSection.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Center;
            _donutSection.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
            _legendSection.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch;
            _legendSection.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
            _legendSection.MaxWidth = double.PositiveInfinity;
            AvaloniaControl.Grid.SetRow(_donutSection, 0);
            AvaloniaControl.Grid.SetColumn(_donutSection, 0);
            AvaloniaControl.Grid.SetRow(_legendSection, 1);
            AvaloniaControl.Grid.SetColumn(_legendSection, 0);
        }

        /// <summary>
        /// Uses the fixed 188 donut. It pushes the legend down by up to 28 extra pixels of spare
        /// height. Example: inner height 376 and content 222 + 100 + 4 = 326 give 50 spare, so the
        /// top margin becomes 4 + 28 = 32. The grid is never narrower than the donut section (200).
        /// </summary>
        private void ApplyVerticalSizing(double innerWidth, double innerHeight)
        {
            double contentWidth = Math.Max(0, innerWidth);
            _currentWideGapWidth = 0;
            ApplyDonutSizing(VerticalDonutVisualSize);

            double legendHeight = GetLegendSectionHeight();
            double totalContentHeight = _currentDonutSectionHeight + legendHeight + LegendSectionSpacing;
            double availableTopSpace = Math.Max(0, innerHeight - totalContentHeight);
            double legendTopSpace = Math.Min(availableTopSpace, 28d);
            double anchoredTopMargin = NarrowLegendBaseTopMargin + legendTopSpace;

            _contentGrid.Width = Math.Max(contentWidth, _currentDonutSectionWidth);
            _legendSection.Width = _contentGrid.Width;
            _legendSection.Margin = new Avalonia.Thickness(0, anchoredTopMargin, 0, 0);
        }

        /// <summary>
        /// Spends leftover width in a fixed order: legend, then donut, then gap, each up to its own
        /// cap. Example: inner width 684 minus base 200 + 280 leaves 204. The legend gains 44 to
        /// reach 324, leaving 160. The donut gains 60 to reach 248, leaving 100. The gap takes 32.
        /// The grid is 260 + 32 + 324 = 616 wide.
        /// </summary>
        private void ApplyWideSizing(double innerWidth)
        {
            double legendWidth = HorizontalLegendBaseWidth;
            double donutVisualSize = HorizontalDonutBaseVisualSize;
            double baseContentWidth = GetDonutSectionWidth(donutVisualSize) + legendWidth;
            double remainingWidth = Math.Max(0, innerWidth - baseContentWidth);

            double extraLegendWidth = Math.Min(remainingWidth, WideLegendMaxWidth - HorizontalLegendBaseWidth);
            legendWidth += extraLegendWidth;
            double remainingAfterLegend = remainingWidth - extraLegendWidth;

            double extraDonutSize = Math.Min(remainingAfterLegend, HorizontalDonutVisualMaxSize - HorizontalDonutBaseVisualSize);
            donutVisualSize += extraDonutSize;
            double remainingAfterDonut = remainingAfterLegend - extraDonutSize;

            double gapWidth = Math.Min(remainingAfterDonut, WideGapMaxWidth);

            ApplyDonutSizing(donutVisualSize);
            _currentWideGapWidth = gapWidth;
            _legendSection.Width = legendWidth;
            _contentGrid.Width = _currentDonutSectionWidth + gapWidth + legendWidth;
        }

        /// <summary>
        /// The only place that changes the donut size; it updates the cached section size first so
        /// that every child and the hover clamping use matching numbers.
        /// </summary>
        private void ApplyDonutSizing(double donutVisualSize)
        {
            _currentDonutSectionWidth = GetDonutSectionWidth(donutVisualSize);
            _currentDonutSectionHeight = GetDonutSectionHeight(donutVisualSize);

            _donutSection.Width = _currentDonutSectionWidth;
            _donutSection.Height = _currentDonutSectionHeight;
            _donutVisualHost.Width = GetDonutHostSize(donutVisualSize);
            _donutVisualHost.Height = GetDonutHostSize(donutVisualSize);

            _donutChart.Width = donutVisualSize;
            _donutChart.Height = donutVisualSize;
            _centerLabel.Width = donutVisualSize;
            _centerLabel.Height = donutVisualSize;

            _outerSummaryLabel.Width = _currentDonutSectionWidth;
            _outerSummaryLabel.Height = _currentDonutSectionHeight;
            _outerSummaryLabel.DonutVisualSize = donutVisualSize;

            _hoverCardCanvas.Width = _currentDonutSectionWidth;
            _hoverCardCanvas.Height = _currentDonutSectionHeight;
        }

        /// <summary>
        /// The host is the donut plus 12 pixels, and the section adds the 22-pixel label band above
        /// that. For 248 the host is 260 and the section is 260 x 282.
        /// </summary>
        private static double GetDonutHostSize(double donutVisualSize) => donutVisualSize + PanelVerticalPadding;

        private static double GetDonutSectionWidth(double donutVisualSize) => GetDonutHostSize(donutVisualSize);

        private static double GetDonutSectionHeight(double donutVisualSize)
            => GetDonutHostSize(donutVisualSize) + DonutSectionLabelBandHeight;

        /// <summary>
        /// Assumes 22-pixel legend rows: 4 × 22 + 3 × 4 = 100.
        /// </summary>
        private static double GetLegendSectionHeight() => (LegendRowCount * 22d) + ((LegendRowCount - 1) * LegendSectionSpacing);

        /// <summary>
        /// Runs for the initial empty snapshot and for every controller update. The center total
        /// uses invariant N0 grouping, so 1234567 shows as "1,234,567". Buckets are looked up by
        /// exact title, so a missing one becomes an empty placeholder instead of leaving a stale
        /// row.
        /// </summary>
        private void ApplySnapshot(BigOrderWindowSnapshot snapshot)
        {
            _donutChart.Snapshot = snapshot;
            _centerLabel.ValueText = snapshot.TotalVolume.ToString("N0", CultureInfo.InvariantCulture);
            _centerLabel.TitleText = "总成交量";
            _outerSummaryLabel.Text = $"大单成交 {snapshot.BigOrderPercent:F1}%";

            var bigBuy = GetBucket(snapshot, "大单主买");
            var bigSell = GetBucket(snapshot, "大单主卖");
            var otherBuy = GetBucket(snapshot, "散单主买");
            var otherSell = GetBucket(snapshot, "散单主卖");

            _bigBuyRow.Update(bigBuy);
            _otherBuyRow.Update(otherBuy);
            _bigSellRow.Update(bigSell);
            _otherSellRow.Update(otherSell);
        }

        /// <summary>
        /// A null state hides the card. Otherwise the card is offset from the pointer and clamped
        /// to an 8-pixel margin inside the section. Example: a 200-wide section allows a left value
        /// of at most max(8, 200 - 128 - 8) = 64, so pointer X 100 becomes 114 and is clamped to
        /// 64. The inner Max keeps the upper bound at or above the lower bound when the section is
        /// smaller than the card.
        /// </summary>
        private void OnDonutHoverStateChanged(BigOrderDonutHoverState? state)
        {
            if (state is null)
            {
                _hoverCard.IsVisible = false;
                return;
            }

            UpdateHoverCard(state.Value.Bucket);
            double left = Math.Clamp(
                state.Value.PointerPosition.X + HoverCardPointerOffsetX,
                HoverCardSafeMargin,
                Math.Max(HoverCardSafeMargin, _currentDonutSectionWidth - HoverCardWidth - HoverCardSafeMargin));
            double top = Math.Clamp(
                state.Value.PointerPosition.Y + HoverCardPointerOffsetY,
                HoverCardSafeMargin,
                Math.Max(HoverCardSafeMargin, _currentDonutSectionHeight - HoverCardHeight - HoverCardSafeMargin));
            AvaloniaControl.Canvas.SetLeft(_hoverCard, left);
            AvaloniaControl.Canvas.SetTop(_hoverCard, top);
            _hoverCard.IsVisible = true;
        }

        /// <summary>
        /// The marker takes the bucket's own brush key, so the card's swatch matches the slice the
        /// pointer is over.
        /// </summary>
        private void UpdateHoverCard(BigOrderBucket bucket)
        {
            _hoverCardMarker.SetBackgroundKey(bucket.BrushKey);
            _hoverCardTitleText.Text = bucket.Title;
            _hoverCardVolumeText.Text = $"{FormatVolume(bucket.Volume)}手";
            _hoverCardPercentText.Text = $"{bucket.Percent:F1}%";
        }

        /// <summary>
        /// Takes the first bucket whose title matches ordinally. If none matches, it builds an
        /// empty bucket whose brush depends on the title: titles containing 散单 get the 40 variants,
        /// and titles containing 买 get the rise brush while the rest get the fall brush.
        /// </summary>
        private static BigOrderBucket GetBucket(BigOrderWindowSnapshot snapshot, string title)
        {
            return snapshot.Buckets.FirstOrDefault(bucket => string.Equals(bucket.Title, title, StringComparison.Ordinal))
                ?? BigOrderBucket.Empty(title, title.Contains("散单", StringComparison.Ordinal)
                    ? title.Contains("买", StringComparison.Ordinal) ? "Brush.DataRise40" : "Brush.DataFall40"
                    : title.Contains("买", StringComparison.Ordinal) ? "Brush.DataRise" : "Brush.DataFall");
        }

        /// <summary>
        /// Returns the card and the controls that change per hover as a tuple, so the constructor
        /// can assign the readonly fields in one step. The header row uses columns 8, 4 and *: the
        /// marker sits in column 0, column 1 is a spacer and the title goes in column 2.
        /// </summary>
        private static (FxBorder card, FxBorder marker, FxTextBlock titleText, FxTextBlock volumeText, FxTextBlock percentText) BuildHoverCard()
        {
            var stack = new FxStackPanel
            {
                Spacing = 4
            };

            var headerRow = new FxGrid
            {
                Height = 15,
                ColumnDefinitions = new AvaloniaControl.ColumnDefinitions("8,4,*")
            };
            var marker = new FxBorder
            {
                Width = 8,
                Height = 6,
                VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center,
                CornerRadius = new Avalonia.CornerRadius(2)
            };
            var titleText = new FxTextBlock
            {
                VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Left
            };
            titleText.SetForegroundKey("Brush.TextSecondary");
            titleText.SetFontSizeKey(FontKeys.Smallest);
            titleText.Bind(AvaloniaControl.TextBlock.LineHeightProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(LineHeightKeys.Height15));
            headerRow.Children.Add(marker);
            AvaloniaControl.Grid.SetColumn(titleText, 2);
            headerRow.Children.Add(titleText);
            stack.Children.Add(headerRow);

            stack.Children.Add(BuildHoverMetricRow("成交量", out var volumeText));
            stack.Children.Add(BuildHoverMetricRow("成交占比", out var percentText));

            var card = new FxBorder
            {
                Width = HoverCardWidth,
                Height = HoverCardHeight,
                Child = stack,
                IsHitTestVisible = false
            };
            card.SetBackgroundKey("Brush.Menu.Background");
            card.SetBorderBrushKey("Brush.Border04");
            card.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
            card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            card.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd);
            card.SetShadowMetrics(
                "ShadowMdColor",
                ComponentMetricKeys.ShadowSmOffsetY,
                ComponentMetricKeys.ShadowSmBlur,
                0,
                0);

            return (card, marker, titleText, volumeText, percentText);
        }

        /// <summary>
        /// The label goes in an Auto column and the value is right-aligned in the star column, so
        /// values line up on the card's right edge. The value block is handed back through out so
        /// UpdateHoverCard can rewrite its text later.
        /// </summary>
        private static AvaloniaControl.Control BuildHoverMetricRow(string label, out FxTextBlock valueText)
        {
            var row = new FxGrid
            {
                Height = 15,
                ColumnDefinitions = new AvaloniaControl.ColumnDefinitions("Auto,*")
            };

            var labelText = new FxTextBlock
            {
                Text = label,
                VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Left
            };
            labelText.SetForegroundKey("Brush.TextPrimary");
            labelText.SetFontSizeKey(FontKeys.Smaller);
            labelText.Bind(AvaloniaControl.TextBlock.LineHeightProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(LineHeightKeys.Height18));

            valueText = new FxTextBlock
            {
                HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Right,
                VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Right
            };
            valueText.SetForegroundKey("Brush.TextPrimary");
            valueText.SetFontSizeKey(FontKeys.Smaller);
            valueText.Bind(AvaloniaControl.TextBlock.LineHeightProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(LineHeightKeys.Height18));
            valueText.Bind(AvaloniaControl.TextBlock.FontFamilyProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));

            row.Children.Add(labelText);
            AvaloniaControl.Grid.SetColumn(valueText, 1);
            row.Children.Add(valueText);
            return row;
        }

        /// <summary>
        /// NaN shows "--". Values of 10000 or more are divided by 10000 and shown with one decimal
        /// followed by 万, so 12345 gives 1.2 then 万. Smaller values are rounded to whole numbers
        /// with the invariant culture, so 9999.6 gives "10000".
        /// </summary>
        internal static string FormatVolume(double value)
        {
            if (double.IsNaN(value))
                return "--";

            return value >= 10000d
                ? $"{value / 10000d:F1}万"
                : value.ToString("F0", CultureInfo.InvariantCulture);
        }
    }
}
