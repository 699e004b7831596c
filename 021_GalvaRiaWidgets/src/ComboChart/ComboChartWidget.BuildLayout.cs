/*
 * Builds the widget's visual tree and wires its toolbar and pointer input. BuildLayout stacks the
 * inline header, the period tab bar container and the chart host in a three-row grid.
 * BuildHeaderLayout and BuildPanelTitleLayout fill two separate quote strips that show the same
 * header fields. The tab bar's restore, increase and decrease requests go to whichever chart child
 * is showing: the tick view is checked first, then the trend or candle widget, and each action is
 * reported through Cbas before it is applied. The two nested panel classes lay out the quote
 * strips so the name stays visible while price and change parts drop out or truncate when width
 * runs short.
 */
using System;
using GalvaRia.Business.Layout;
using ChartHelpers = GalvaRia.Widgets.Chart.ChartHelpers;
using ChartCandleWidget = GalvaRia.Widgets.Chart.CandleChartWidget;
using ChartPeriodSettingsChangedEventArgs = GalvaRia.Widgets.Chart.ChartPeriodSettingsChangedEventArgs;
using ChartTrendWidget = GalvaRia.Widgets.Chart.TrendChartWidget;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.FutureSecurityList;
using Widget = GalvaRia.Business.Layout.Widget;

namespace GalvaRia.Widgets.ComboChart;

public sealed partial class ComboChartWidget
{
    /// <summary>
    /// Row 0 holds the header border, row 1 the period bar container and row 2 the chart host; with
    /// rows Auto,Auto,* the chart host gets whatever height the two strips leave. This must run
    /// after BuildHeaderLayout, because it adds _headerBorder as it stands. It must also run before
    /// any chart child is created, because EnsureTrendWidget, EnsureCandleWidget and EnsureTickView
    /// add into _chartHost. Assigning Content makes this grid the widget's only visual child.
    /// </summary>
    private void BuildLayout()
    {
        // Zero minimums with stretch alignment let the grid shrink with a narrow or short panel
        // instead of imposing its children's minimum sizes on the host.
        Grid layout = new()
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            ColumnDefinitions = new ColumnDefinitions("*"),
            MinWidth = 0,
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        Grid.SetRow(_headerBorder, 0);
        layout.Children.Add(_headerBorder);
        // The container is fixed at the tab bar's design height so row 1 keeps a constant height.
        // TakePeriodToolbar later clears this container's child and hides it, which collapses the
        // Auto row.
        double periodBarDesignHeight = ComboChartPeriodTabBar.DesignBarHeight;
        _periodBarContainer = new Border
        {
            Height = periodBarDesignHeight,
            MinHeight = periodBarDesignHeight,
            Padding = new Thickness(
                ChartHelpers.ChromeOuterLeftInset,
                0),
            // 与 DIY Page 面板结合处统一无分隔线；仅保留背景层级区分。
            BorderThickness = new Thickness(0),
            Child = _periodTabBar
        };
        _periodBarContainer.SetBackgroundKey("Brush.SurfaceSecondary");
        Grid.SetRow(_periodBarContainer, 1);
        layout.Children.Add(_periodBarContainer);
        // The chart host takes the remaining star row. Its zero minimums and stretch alignment let
        // the chart children, each stretched by ApplyChartChildLayoutDefaults, fill the whole row
        // however small the panel gets.
        Grid.SetRow(_chartHost, 2);
        _chartHost.MinWidth = 0;
        _chartHost.MinHeight = 0;
        _chartHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _chartHost.VerticalAlignment = VerticalAlignment.Stretch;
        layout.Children.Add(_chartHost);

        Content = layout;
    }

    /// <summary>
    /// Assembles the inline header: the name block goes in column 0 of _headerContent, and a quote
    /// group in column 1 holds the latest price followed by a change group of amount, percentage
    /// and arrow. RefreshHeaderIdentityPresentation runs before the strip is attached so the border
    /// and name start with the right visibility. With the constructor's defaults (host shows the
    /// title, nothing clipped) the header border therefore starts hidden.
    /// </summary>
    private void BuildHeaderLayout()
    {
        _headerBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone);
        _headerBorder.SetBackgroundKey("Brush.Transparent");

        _headerNameBlock.SetMarginMetrics(
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);

        // The change group also uses Spacing = HeaderChangeSpacing (8), so these margins add on
        // top of it: amount and percentage end up 8 + 8 = 16 apart, and percentage and arrow 6 + 8
        // = 14 apart.
        _headerRiseAmountBlock.Margin = new Thickness(0, 0, HeaderChangeSpacing, 0);
        _headerRisePercentageBlock.Margin = new Thickness(0, 0, HeaderArrowSpacing, 0);
        // 涨跌额 + 涨跌幅 + 方向箭头同组，箭头作为此组尾部的独立 icon。
        _headerChangeGroup.Children.Add(_headerRiseAmountBlock);
        _headerChangeGroup.Children.Add(_headerRisePercentageBlock);
        _headerChangeGroup.Children.Add(_headerRiseDirectionIcon);

        _headerQuoteGroup.Children.Add(_headerLatestBlock);
        _headerQuoteGroup.Children.Add(_headerChangeGroup);

        _headerContent.Children.Add(_headerNameBlock);
        // QuoteTitleGrid.MeasureOverride reads Children[0] as the name and Children[1] as the
        // quote group, so the name must be added first and the quote group second.
        Grid.SetColumn(_headerQuoteGroup, 1);
        _headerContent.Children.Add(_headerQuoteGroup);
        RefreshHeaderIdentityPresentation();

        _headerBorder.Child = _headerContent;
    }

    /// <summary>
    /// Fills _panelTitleContent, a QuoteTitlePanel, with the name, the latest price and the change
    /// group in that order. QuoteTitlePanel.ArrangeOverride indexes Children[0], [1] and [2], so
    /// this order is part of its contract. Unlike the inline header, the latest price here is a
    /// direct child of the panel and not inside a quote group.
    /// </summary>
    private void BuildPanelTitleLayout()
    {
        _panelTitleNameBlock.SetMarginMetrics(
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        // Same margin scheme as the inline header. This change group is also built with Spacing =
        // HeaderChangeSpacing, so the gaps come out the same: 16 between amount and percentage, 14
        // before the arrow.
        _panelTitleRiseAmountBlock.Margin = new Thickness(0, 0, HeaderChangeSpacing, 0);
        _panelTitleRisePercentageBlock.Margin = new Thickness(0, 0, HeaderArrowSpacing, 0);
        _panelTitleChangeGroup.Children.Add(_panelTitleRiseAmountBlock);
        _panelTitleChangeGroup.Children.Add(_panelTitleRisePercentageBlock);
        _panelTitleChangeGroup.Children.Add(_panelTitleRiseDirectionIcon);

        _panelTitleContent.Children.Add(_panelTitleNameBlock);
        // 现价必须独立于变更组，且保留从品种名右侧开始的裁剪能力。
        // 把它塞进 StackPanel 会让它同时承担品种名间距，并导致窄面板裁剪消失。
        _panelTitleLatestBlock.ClipToBounds = true;
        _panelTitleContent.Children.Add(_panelTitleLatestBlock);
        _panelTitleContent.Children.Add(_panelTitleChangeGroup);
    }

    /// <summary>
    /// 订阅共享周期设置、周期页签与图表宿主双击事件。
    /// </summary>
    private void WireEvents()
    {
        // Every subscription made here is removed again in Dispose; any handler added here needs a
        // matching removal there.
        _periodSettingsService.SettingsChanged += OnSharedPeriodSettingsChanged;
        _periodTabBar.PeriodInvoked += OnPeriodTabInvoked;
        _periodTabBar.RestoreRequested += OnRestoreChartRequested;
        _periodTabBar.IncreaseRequested += OnIncreaseChartRequested;
        _periodTabBar.DecreaseRequested += OnDecreaseChartRequested;
        _periodTabBar.PeriodSettingsRequested += OnPeriodSettingsRequested;
        // A tunnel-phase handler sees the press on its way down to the chart children, so a double
        // click reaches OnChartHostPointerPressed even when a child handles the bubbling event.
        _chartHost.AddHandler(InputElement.PointerPressedEvent, OnChartHostPointerPressed, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// The event may arrive off the UI thread. The refresh touches controls, so it runs inline when
    /// already on the UI thread and is otherwise posted there with the same event args.
    /// </summary>
    private void OnSharedPeriodSettingsChanged(object? sender, ChartPeriodSettingsChangedEventArgs e)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            RefreshPeriodsFromSharedSettings(e);
        }
        else
        {
            Dispatcher.UIThread.Post(() => RefreshPeriodsFromSharedSettings(e));
        }
    }

    /// <summary>
    /// Rebuilds the tabs without applying a selection, then switches only when it must. If the
    /// settings replaced the selected key (compared ignoring case), the replacement key is
    /// preferred and applied. If the old key simply vanished from the new lookup,
    /// ResolveVisibleDefinitionOrFallback picks day, then the first trend period, then the first
    /// tab. Example: selected key A replaced by B gives tabs rebuilt with B highlighted, then
    /// ApplySelectedPeriod(B). If A is still present and was not replaced, only the tab rebuild
    /// happens.
    /// </summary>
    private void RefreshPeriodsFromSharedSettings(ChartPeriodSettingsChangedEventArgs eventArgs)
    {
        // A posted refresh can run after Dispose; the flag keeps it away from disposed children
        // and services.
        if (_isDisposed)
        {
            return;
        }

        string previousSelectedKey = _selectedPeriodKey;
        bool selectedPeriodReplaced = string.Equals(
            eventArgs.ReplacedPeriodKey,
            previousSelectedKey,
            StringComparison.OrdinalIgnoreCase);
        string preferredKey = selectedPeriodReplaced
            ? eventArgs.ReplacementPeriodKey
            : previousSelectedKey;
        ReloadPeriodDefinitions(preferredKey, applySelection: false);

        if (selectedPeriodReplaced || !_periodLookup.ContainsKey(previousSelectedKey))
        {
            ApplySelectedPeriod(ResolveVisibleDefinitionOrFallback(preferredKey), broadcast: false);
        }
    }

    /// <summary>
    /// Only a left-button double click, with the feature enabled, a usable security and a
    /// dispatcher present, becomes a selection request; anything else is left alone. The request
    /// asks for the main page scope and names the combo chart widget and the current period as the
    /// preferred contract page settings. The event is marked handled only when the dispatcher
    /// reports it took the request, so a double click it declines still reaches the chart children.
    /// </summary>
    private void OnChartHostPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_doubleClickNavigateToContractEnabled
            || e.ClickCount != 2
            || !e.GetCurrentPoint(_chartHost).Properties.IsLeftButtonPressed
            || Security.IsNullOrBad(_security)
            || _securitySelectionDispatcher == null)
        {
            return;
        }

        bool handled = _securitySelectionDispatcher.Dispatch(
            new SecuritySelectionRequest
            {
                SourceControl = this,
                Security = _security,
                PreferredScope = SecuritySelectionScopeKind.MainPage,
                SelectionSource = SecuritySelectionSource.UserInteraction,
                PreferredContractPageWidgetKey = WidgetKeys.ComboChart,
                PreferredContractPagePeriodKey = _selectedPeriodKey
            });
        if (handled)
        {
            e.Handled = true;
        }
    }


    /// <summary>
    /// The tick view is checked first because it sits beside the trend and candle widgets and
    /// GetActiveChartWidget never returns it. When the tick view is visible it resets its zoom and
    /// the method returns. Otherwise a trend chart goes back to single-day mode and a candle chart
    /// resets its zoom. With no visible chart nothing happens and nothing is reported.
    /// </summary>
    private void OnRestoreChartRequested()
    {
        if (_tickView?.IsVisible == true)
        {
            ReportChartAction(
                TickChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "恢复默认缩放");
            _tickView.ResetZoom();
            return;
        }

        Widget? activeWidget = GetActiveChartWidget();
        if (activeWidget is ChartTrendWidget trendWidget)
        {
            ReportChartAction(
                TrendChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "恢复单日");
            trendWidget.RestoreSingleTrendMode();
        }
        else if (activeWidget is ChartCandleWidget candleWidget)
        {
            ReportChartAction(
                CandleChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "恢复默认缩放");
            candleWidget.ResetZoom();
        }
    }

    /// <summary>
    /// Same dispatch order as restore. For the trend chart, increase adds a day to the multi-day
    /// view, while the tick and candle views zoom in.
    /// </summary>
    private void OnIncreaseChartRequested()
    {
        if (_tickView?.IsVisible == true)
        {
            ReportChartAction(
                TickChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "放大");
            _tickView.ZoomIn();
            return;
        }

        Widget? activeWidget = GetActiveChartWidget();
        if (activeWidget is ChartTrendWidget trendWidget)
        {
            ReportChartAction(
                TrendChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "增加天数");
            trendWidget.AddMultipleTrendDay();
        }
        else if (activeWidget is ChartCandleWidget candleWidget)
        {
            ReportChartAction(
                CandleChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "放大");
            candleWidget.ZoomIn();
        }
    }

    /// <summary>
    /// Mirror of OnIncreaseChartRequested: the trend chart removes a day, while the tick and candle
    /// views zoom out.
    /// </summary>
    private void OnDecreaseChartRequested()
    {
        if (_tickView?.IsVisible == true)
        {
            ReportChartAction(
                TickChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "缩小");
            _tickView.ZoomOut();
            return;
        }

        Widget? activeWidget = GetActiveChartWidget();
        if (activeWidget is ChartTrendWidget trendWidget)
        {
            ReportChartAction(
                TrendChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "减少天数");
            trendWidget.RemoveMultipleTrendDay();
        }
        else if (activeWidget is ChartCandleWidget candleWidget)
        {
            ReportChartAction(
                CandleChartCbasPageName,
                ChartToolbarCbasActionGroup,
                "缩小");
            candleWidget.ZoomOut();
        }
    }

    /// <summary>
    /// 面板标题条布局：品种名、现价、涨跌组依次排列，空间不足时先隐藏现价与涨跌组。
    /// </summary>
    private sealed class QuoteTitlePanel : Panel
    {
        /// <summary>
        /// Starts as null so the first arrange always reports visibility; after that the callback
        /// fires only when visibility flips.
        /// </summary>
        private bool? _changeVisible;

        /// <summary>
        /// The constructor sets this to post an update of _isPanelTitleQuoteClipped, which decides
        /// whether the inline header is shown as a fallback.
        /// </summary>
        public Action<bool>? ChangeVisibilityChanged { get; set; }

        /// <summary>
        /// Each child is measured at unlimited width so DesiredSize holds its full natural width.
        /// The desired width is a fixed 24 plus the sum of those widths, capped at the available
        /// width, and the height is that of the tallest child. Example: children 60, 50 and 90 wide
        /// with 150 available give min(150, 24 + 200) = 150.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double desiredWidth = 24;
            double desiredHeight = 0;
            foreach (Control child in Children)
            {
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                desiredWidth += child.DesiredSize.Width;
                desiredHeight = Math.Max(desiredHeight, child.DesiredSize.Height);
            }

            return new Size(Math.Min(availableSize.Width, desiredWidth), desiredHeight);
        }

        /// <summary>
        /// Places name, latest price and change group left to right, and drops any part that does
        /// not fit rather than squeezing it. The name gets its full desired width, capped at the
        /// final width. The price appears only if it fits completely after PanelTitleSpacing (14).
        /// The change group appears only if the price is shown and the group fits after
        /// PanelTitleQuoteSpacing (10). Example at 200 wide, with name 80, price 50 and group 60:
        /// the price spans 94 to 144, but the group needs 154 + 60 = 214 &gt; 200, so it is hidden
        /// and false is reported.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            Control nameBlock = Children[0];
            Control latestBlock = Children[1];
            Control changeGroup = Children[2];
            double nameWidth = Math.Min(nameBlock.DesiredSize.Width, finalSize.Width);
            double latestLeft = nameWidth + PanelTitleSpacing;
            double latestWidth = latestLeft + latestBlock.DesiredSize.Width <= finalSize.Width
                ? latestBlock.DesiredSize.Width
                : 0;
            double changeLeft = latestLeft + latestWidth + PanelTitleQuoteSpacing;
            bool changeVisible = latestWidth > 0
                                 && changeLeft + changeGroup.DesiredSize.Width <= finalSize.Width;
            // The notification is raised inside the arrange pass. The constructor's listener
            // therefore defers its work with a dispatcher post rather than acting during this
            // layout.
            if (_changeVisible != changeVisible)
            {
                _changeVisible = changeVisible;
                ChangeVisibilityChanged?.Invoke(changeVisible);
            }

            nameBlock.Arrange(new Rect(0, 0, nameWidth, finalSize.Height));
            // Arranging a part into default, an empty rect, gives it zero size without touching
            // IsVisible, so a later arrange with more width can bring it back.
            latestBlock.Arrange(latestWidth > 0
                ? new Rect(latestLeft, 0, latestWidth, finalSize.Height)
                : default);
            changeGroup.Arrange(changeVisible
                ? new Rect(changeLeft, 0, changeGroup.DesiredSize.Width, finalSize.Height)
                : default);
            return finalSize;
        }
    }

    /// <summary>
    /// 内联标题网格：优先保证报价组宽度，品种名按剩余宽度截断。
    /// </summary>
    private sealed class QuoteTitleGrid : FxGrid
    {
        public QuoteTitleGrid()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto");
        }

        /// <summary>
        /// Measures the quote group first at unlimited width. It then caps the name block's
        /// MaxWidth to what remains after the group, ColumnSpacing and the name's horizontal
        /// margins, never below zero, and only then lets the base grid measure. The quote group
        /// therefore always keeps its natural width, and only the name, which trims with an
        /// ellipsis, is cut. Example: 300 available, quote group 180, spacing 12 and a name left
        /// margin m leave the name at most 108 - m.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            Control nameBlock = Children[0];
            Control quoteGroup = Children[1];
            quoteGroup.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            nameBlock.MaxWidth = Math.Max(
                0,
                availableSize.Width
                - quoteGroup.DesiredSize.Width
                - ColumnSpacing
                - nameBlock.Margin.Left
                - nameBlock.Margin.Right);
            return base.MeasureOverride(availableSize);
        }
    }
}
