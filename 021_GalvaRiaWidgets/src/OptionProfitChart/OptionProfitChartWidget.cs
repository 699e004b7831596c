/*
 * Shows an option's profit chart in buy or sell mode, with metric values in a header above a
 * series plot. An OptionProfitController runs the data feed. ApplySnapshot handles each snapshot
 * the controller raises through SnapshotChanged and pushes it into the text blocks and the plot. A
 * new security is handed to the controller before the feed restarts. A toggle switches between a
 * one-row summary and an eight-metric details grid. The expanded state is kept per mode, saved and
 * restored as JSON, and announced through WidgetConfigChanged. A panel menu item replaces this
 * widget with the opposite-mode one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl.OptionProfitPlot;
using GalvaRia.CompositeControl.Plotting;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.OptionProfitChart;

public sealed class OptionProfitChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor,
                                              IWidgetPersistentConfigurable
{
    /// <summary>
    /// Widget titles passed to the host when the panel menu switches modes; BuyTitle goes with the
    /// buy widget key and SellTitle with the sell widget key.
    /// </summary>
    private const string BuyTitle = "买入收益图";
    private const string SellTitle = "卖出收益图";
    /// <summary>
    /// Both metric grids use this many equal star columns, so the details grid's 4 rows hold 8
    /// metrics and the summary grid's single row holds 2.
    /// </summary>
    private const int MetricColumnCount = 2;

    private readonly OptionProfitMode _mode;
    /// <summary>
    /// Owns the data feed for the current security and raises a snapshot each time the display
    /// should change.
    /// </summary>
    private readonly OptionProfitController _controller;
    private readonly SeriesPlotControl _chartControl;
    private readonly FxTextBlock _titleText;
    private readonly FxTextBlock _latestValueText;
    private readonly FxTextBlock _expiryValueText;
    private readonly FxTextBlock _intrinsicValueText;
    private readonly FxTextBlock _ivValueText;
    private readonly FxTextBlock _theoryValueText;
    private readonly FxTextBlock _timeValueText;
    private readonly FxTextBlock _strikeValueText;
    private readonly FxTextBlock _remainingValueText;
    private readonly FxGrid _summaryPanel;
    /// <summary>
    /// The summary row has its own text blocks for latest price and implied volatility, because an
    /// Avalonia control can have only one parent. The same values therefore cannot share a block
    /// with the details grid.
    /// </summary>
    private readonly FxTextBlock _summaryLatestValueText;
    private readonly FxTextBlock _summaryIvValueText;
    private readonly FxGrid _detailsPanel;
    private readonly FxButton _toggleButton;

    /// <summary>
    /// Expansion state that drives visibility. The two per-mode flags below are what gets
    /// persisted; only the flag matching _mode is ever written from this field.
    /// </summary>
    private bool _isDetailsExpanded;
    private bool _buyDetailsExpanded;
    private bool _sellDetailsExpanded;

    public event EventHandler? WidgetConfigChanged;

    private Security _security = Security.BadSecurity;
    public Security security
    {
        get => _security;
        set
        {
            // Assigning the same security again is a no-op, so the feed is not restarted
            // needlessly.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // The controller gets the new security before RestartDataFeed runs, so the restart
            // happens while the controller already holds the new contract.
            _controller.Security = value;

            RestartDataFeed();
        }
    }

    public override bool TryApplySecuritySelection(Security security, SecuritySelectionSource selectionSource)
    {
        // A selection is refused, leaving the current security untouched, when the source is not
        // accepted, the security is null or bad, or its market is not an option market.
        if (!CanApplySecuritySelection(selectionSource) || Security.IsNullOrBad(security) || !security.Market.IsOption())
        {
            return false;
        }

        // Goes through the property, so reselecting the current contract returns true without a
        // restart.
        this.security = security;
        return true;
    }

    public OptionProfitChartWidget(OptionProfitMode mode)
    {
        _mode = mode;
        _chartControl = new SeriesPlotControl();
        _chartControl.SetOptions(OptionProfitPlotPresets.CreateOptions());
        _controller = new OptionProfitController
        {
                Mode = mode,
        };
        // Subscribing here means every snapshot, including later feed updates, flows through
        // ApplySnapshot.
        _controller.SnapshotChanged += ApplySnapshot;

        // The value text blocks must exist before the panels are built, because CreateSummaryPanel
        // and CreateDetailsPanel place these fields into their grids.
        _titleText = CreateText("Brush.TextPrimary", FontKeys.Smaller);
        _latestValueText = CreateText("Brush.DataFieldValue", FontKeys.Smaller);
        _expiryValueText = CreateText("Brush.DataFieldValue", FontKeys.Smaller);
        _intrinsicValueText = CreateText("Brush.TextPrimary", FontKeys.Smaller);
        _ivValueText = CreateText("Brush.DataFieldValue", FontKeys.Smaller);
        _theoryValueText = CreateText("Brush.DataFieldValue", FontKeys.Smaller);
        _timeValueText = CreateText("Brush.TextPrimary", FontKeys.Smaller);
        _strikeValueText = CreateText("Brush.DataFieldValue", FontKeys.Smaller);
        _remainingValueText = CreateText("Brush.TextPrimary", FontKeys.Smaller);
        _summaryLatestValueText = CreateText("Brush.DataFieldValue", FontKeys.Smaller);
        _summaryIvValueText = CreateText("Brush.DataFieldValue", FontKeys.Smaller);
        _summaryPanel = CreateSummaryPanel();
        _detailsPanel = CreateDetailsPanel();
        _toggleButton = CreateToggleButton();
        _toggleButton.Click += OnToggleButtonClicked;
        // Needs both panels and the button to exist already. With _isDetailsExpanded still false,
        // this starts in the collapsed summary view.
        UpdateDetailsToggleState();

        MinWidth = 200;
        MinHeight = 120;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Content = BuildLayout();
        // An initial empty snapshot resets the header to placeholders and makes the plot show the
        // empty message before any contract is chosen.
        ApplySnapshot(OptionProfitSnapshot.Empty(Security.BadSecurity, "请选择期权合约"));
    }

    public override void StartDataFeed()
    {
        _controller.Start();
    }

    public override void StopDataFeed()
    {
        _controller.Stop();
    }

    public string CaptureWidgetConfigJson()
    {
        // Copies the live state into this mode's flag first. The other mode's flag keeps whatever
        // was restored, so saving a buy widget does not lose the sell preference.
        SyncModeExpansionState();
        OptionProfitChartWidgetConfig config = new()
        {
                BuyDetailsExpanded  = _buyDetailsExpanded,
                SellDetailsExpanded = _sellDetailsExpanded,
        };
        return JsonHelper.SerializeObjectByModel(config)!;
    }

    public void RestoreWidgetConfigJson(string json)
    {
        OptionProfitChartWidgetConfig config;
        try
        {
            // A null result or a thrown exception both fall back to a default config, whose flags
            // are false, meaning collapsed.
            config = JsonHelper.DeserializeObjectByString<OptionProfitChartWidgetConfig>(json) ?? new OptionProfitChartWidgetConfig();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionProfitChartWidget] RestoreWidgetConfigJson failed: {ex}");
            config = new OptionProfitChartWidgetConfig();
        }

        _buyDetailsExpanded  = config.BuyDetailsExpanded;
        _sellDetailsExpanded = config.SellDetailsExpanded;
        // Only the flag for this widget's own mode decides what is shown; the other flag is held
        // so it can be written back on capture.
        _isDetailsExpanded   = _mode == OptionProfitMode.Buy ? _buyDetailsExpanded : _sellDetailsExpanded;
        // Visibility is refreshed here, but WidgetConfigChanged is not raised, because restoring
        // is not a user change.
        UpdateDetailsToggleState();
    }

    public IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context)
    {
        // Each switch target is derived from the opposite mode. For example, a Buy widget yields
        // the Sell mode, the sell widget key and SellTitle.
        OptionProfitMode targetMode = _mode == OptionProfitMode.Buy ? OptionProfitMode.Sell : OptionProfitMode.Buy;
        string targetWidgetKey = targetMode == OptionProfitMode.Buy ? WidgetKeys.OptionBuyProfitChart : WidgetKeys.OptionSellProfitChart;
        string targetTitle = targetMode == OptionProfitMode.Buy ? BuyTitle : SellTitle;

        FxMenuItem switchItem = new()
        {
                Header = targetMode == OptionProfitMode.Buy ? "切换为买入收益图" : "切换为卖出收益图",
        };
        // The host swaps this widget out for the other mode's widget, using the key and title
        // captured above.
        switchItem.Click += (_, _) => context.ReplaceCurrentWidget(targetWidgetKey, targetTitle);

        return
        [
                switchItem,
        ];
    }

    public override void Dispose()
    {
        // Handlers are detached before the controller is disposed, so no late snapshot can reach
        // the chart after it is disposed. The base class is disposed last.
        _toggleButton.Click -= OnToggleButtonClicked;
        _controller.SnapshotChanged -= ApplySnapshot;
        _controller.Dispose();
        _chartControl.Dispose();
        base.Dispose();
    }

    private void ApplySnapshot(OptionProfitSnapshot snapshot)
    {
        // An empty snapshot clears every header value to "--" and shows its message in the plot
        // instead of data.
        if (snapshot.IsEmpty)
        {
            ClearHeader();
            _chartControl.ShowEmptyState(snapshot.EmptyMessage);
            return;
        }

        _titleText.Text = snapshot.Title;
        _latestValueText.Text = snapshot.LatestText;
        _expiryValueText.Text = snapshot.ExpiryDateText;
        _intrinsicValueText.Text = snapshot.IntrinsicValueText;
        _ivValueText.Text = snapshot.ImpliedVolatilityText;
        _theoryValueText.Text = snapshot.TheoreticalPriceText;
        _timeValueText.Text = snapshot.TimeValueText;
        _strikeValueText.Text = snapshot.StrikePriceText;
        _remainingValueText.Text = snapshot.RemainingDaysText;
        // Summary and details fields are both filled on every snapshot, so toggling shows current
        // values at once.
        _summaryLatestValueText.Text = snapshot.LatestText;
        _summaryIvValueText.Text = snapshot.ImpliedVolatilityText;

        PlotData data = CreateLinePlotData(snapshot);
        // The snapshot dictates the Y range rather than letting the plot scale to the data; its
        // markers are added on top of the single profit line.
        data.FixedYMin = snapshot.YMin;
        data.FixedYMax = snapshot.YMax;
        data.Markers.AddRange(snapshot.Markers);
        _chartControl.SetData(data);
    }

    private Control BuildLayout()
    {
        FxBorder root = new()
        {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment   = VerticalAlignment.Stretch,
                Padding             = new Thickness(6, 4, 6, 6),
        };
        root.SetBackgroundKey("Brush.SurfaceSecondary");

        // All docked rows stack at the top in the order added: summary, details, toggle, then
        // chart header. Because LastChildFill is set, the chart border added last takes the
        // remaining space. Only one of summary and details is visible at a time.
        FxDockPanel content = new()
        {
                LastChildFill = true,
        };

        DockPanel.SetDock(_summaryPanel, Dock.Top);
        content.Children.Add(_summaryPanel);

        DockPanel.SetDock(_detailsPanel, Dock.Top);
        content.Children.Add(_detailsPanel);

        Control toggleRow = BuildToggleRow();
        DockPanel.SetDock(toggleRow, Dock.Top);
        content.Children.Add(toggleRow);

        Control chartHeader = BuildChartHeader();
        DockPanel.SetDock(chartHeader, Dock.Top);
        content.Children.Add(chartHeader);

        FxBorder chartBorder = new()
        {
                BorderThickness = new Thickness(1),
                Child           = _chartControl,
        };
        chartBorder.SetBorderBrushKey("Brush.Border12");
        chartBorder.SetBackgroundKey("Brush.SurfaceSecondary");
        content.Children.Add(chartBorder);

        root.Child = content;
        return root;
    }

    private FxGrid CreateSummaryPanel()
    {
        FxGrid grid = CreateMetricGrid(1);
        AddMetric(grid, 0, 0, "最新", _summaryLatestValueText);
        AddMetric(grid, 0, 1, "隐含波动率", _summaryIvValueText);
        return grid;
    }

    private FxGrid CreateDetailsPanel()
    {
        FxGrid grid = CreateMetricGrid(4);
        AddMetric(grid, 0, 0, "最新", _latestValueText);
        AddMetric(grid, 0, 1, "隐含波动率", _ivValueText);
        AddMetric(grid, 1, 0, "行权价", _strikeValueText);
        AddMetric(grid, 1, 1, "到期日", _expiryValueText);
        AddMetric(grid, 2, 0, "理论价格", _theoryValueText);
        AddMetric(grid, 2, 1, "剩余时间", _remainingValueText);
        AddMetric(grid, 3, 0, "内在价值", _intrinsicValueText);
        AddMetric(grid, 3, 1, "时间价值", _timeValueText);
        return grid;
    }

    private static FxGrid CreateMetricGrid(int rowCount)
    {
        FxGrid grid = new()
        {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin              = new Thickness(0, 0, 0, 2),
        };

        for (int i = 0; i < MetricColumnCount; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        }

        // Rows size to their content, so a grid is as tall as its metrics.
        for (int i = 0; i < rowCount; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        grid.SetGridSpacingMetric(ComponentMetricKeys.GapXs, ComponentMetricKeys.GapMd);
        return grid;
    }

    private Control BuildToggleRow()
    {
        FxStackPanel row = new()
        {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 3),
        };
        row.Children.Add(_toggleButton);
        return row;
    }

    private Control BuildChartHeader()
    {
        FxStackPanel panel = new()
        {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                Margin = new Thickness(0, 0, 0, 6),
        };
        panel.Children.Add(_titleText);
        panel.Children.Add(BuildLegend());
        return panel;
    }

    private Control BuildLegend()
    {
        FxStackPanel panel = new()
        {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
        };
        panel.Children.Add(CreateLegendItem("策略盈亏", "Brush.DataTrendLine", true));
        panel.Children.Add(CreateLegendItem("现价", "Brush.DataAveLine"));
        panel.Children.Add(CreateLegendItem("行权价", "Brush.StatusInfo100"));
        panel.Children.Add(CreateLegendItem("盈亏平衡点", "Brush.TextSecondary"));
        return panel;
    }

    private static Control CreateLegendItem(string text, string brushKey, bool isLine = false)
    {
        FxStackPanel item = new()
        {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
        };
        // The first legend entry, the profit line, draws a short bar; every other entry draws a
        // dot.
        Shape marker = isLine
                ? new Rectangle { Width = 10, Height = 2, VerticalAlignment = VerticalAlignment.Center }
                : new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        marker.BindFillBrush(brushKey);
        item.Children.Add(marker);
        // The value column is a star column with right-aligned text, so values line up at the
        // cell's right edge. Both label and value trim with an ellipsis when the cell is narrow.
        FxTextBlock label = CreateText("Brush.TextSecondary", FontKeys.Smaller);
        label.Text = text;
        item.Children.Add(label);
        return item;
    }

    private static void AddMetric(Grid grid, int row, int column, string label, TextBlock valueText)
    {
        FxGrid metricGrid = new()
        {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
        };
        metricGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        metricGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        metricGrid.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);

        FxTextBlock labelText = CreateText("Brush.TextSecondary", FontKeys.Smaller);
        labelText.Text = label;
        labelText.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(labelText, 0);
        metricGrid.Children.Add(labelText);

        // This changes the passed-in field's alignment and trimming. Each value block is placed in
        // exactly one grid, so there is no conflict.
        valueText.HorizontalAlignment = HorizontalAlignment.Stretch;
        valueText.TextAlignment = TextAlignment.Right;
        valueText.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(valueText, 1);
        metricGrid.Children.Add(valueText);

        Grid.SetRow(metricGrid, row);
        Grid.SetColumn(metricGrid, column);
        grid.Children.Add(metricGrid);
    }

    private static FxTextBlock CreateText(string brushKey, string fontKey)
    {
        FxTextBlock text = new()
        {
                VerticalAlignment = VerticalAlignment.Center,
        };
        text.SetForegroundKey(brushKey);
        text.SetFontSizeKey(fontKey);
        return text;
    }

    private static FxButton CreateToggleButton()
    {
        FxButton button = new()
        {
                Variant = GalvaRiaButtonVariant.Ghost,
                IconKey  = FigmaIconKeys.CommonArrowDown12,
                IconSize = 16,
                Width  = 20,
                Height = 18,
                MinWidth  = 20,
                MinHeight = 18,
                Cursor                = new Cursor(StandardCursorType.Hand),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment   = VerticalAlignment.Center,
                Focusable = false,
        };
        return button;
    }

    private void OnToggleButtonClicked(object? sender, RoutedEventArgs e)
    {
        // The order matters: flip, copy into the per-mode flag, refresh the visuals, then notify
        // the host. A capture triggered by the event then sees the new value.
        _isDetailsExpanded = !_isDetailsExpanded;
        SyncModeExpansionState();
        UpdateDetailsToggleState();
        WidgetConfigChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SyncModeExpansionState()
    {
        if (_mode == OptionProfitMode.Buy)
        {
            _buyDetailsExpanded = _isDetailsExpanded;
            return;
        }

        _sellDetailsExpanded = _isDetailsExpanded;
    }

    private void UpdateDetailsToggleState()
    {
        // The summary and details panels are mutually exclusive. An up arrow and a collapse
        // tooltip show while expanded; a down arrow and an expand tooltip show while collapsed.
        _summaryPanel.IsVisible = !_isDetailsExpanded;
        _detailsPanel.IsVisible = _isDetailsExpanded;
        _toggleButton.IconKey = _isDetailsExpanded ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12;
        ToolTip.SetTip(_toggleButton, _isDetailsExpanded ? "收起收益图信息" : "展开收益图信息");
    }

    private static PlotData CreateLinePlotData(OptionProfitSnapshot snapshot)
    {
        PlotData data = new();
        // X values and the series values pair by index to form the points of one line. Its name
        // and brush key match the first legend entry.
        data.XValues.AddRange(snapshot.XValues);

        PlotSeries profitLine = new()
        {
                Name   = "策略盈亏",
                Type   = PlotSeriesType.Line,
                Color  = "Brush.DataTrendLine",
        };
        profitLine.Values.AddRange(snapshot.YValues);
        data.Series.Add(profitLine);
        return data;
    }

    private void ClearHeader()
    {
        // The title is blanked while every metric shows "--", the same placeholder the snapshot
        // uses for unset text.
        _titleText.Text = string.Empty;
        _latestValueText.Text = "--";
        _expiryValueText.Text = "--";
        _intrinsicValueText.Text = "--";
        _ivValueText.Text = "--";
        _theoryValueText.Text = "--";
        _timeValueText.Text = "--";
        _strikeValueText.Text = "--";
        _remainingValueText.Text = "--";
        _summaryLatestValueText.Text = "--";
        _summaryIvValueText.Text = "--";
    }
    
    /// <summary>
    /// Serialized shape of the persisted config; a missing property stays false, that is,
    /// collapsed.
    /// </summary>
    private sealed class OptionProfitChartWidgetConfig
    {
        public bool BuyDetailsExpanded { get; set; }
        public bool SellDetailsExpanded { get; set; }
    }
}
