/*
 * Shows a horizontal row of labels (security name, latest label and value, average label and
 * value) at the top of the overlay container, and refreshes them on every host event. UpdateTitle
 * picks the data source. A trend provider supplies the hovered or last trend item and the previous
 * close. Otherwise an optional price-summary feature provider supplies the summary, reference
 * price, average label and its visibility. With neither, the values show "--". Values are colored
 * rise, fall or neutral against the reference price. Labels exist only after OnAttached runs with
 * OverlayUIContainer set; until then UpdateTitle does nothing.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 标准 K 线和分时共用的 OverlayUIContainer 标题插件。
/// 标题左侧名称通过 ChartSecurityDisplayFormatter 生成展示文本。
/// </summary>
public class TrendTitlePlugin : IChartPlugin
{
    private ChartNotifyHostHandler _notifyHost;
    private StackPanel _titlePanel;
    private TextBlock _nameText;
    private TextBlock _latestLabel;
    private TextBlock _latestValue;
    private TextBlock _avgLabel;
    private TextBlock _avgValue;
    private bool _isAttached;
    /// <summary>
    /// Changed only by events for the trend average indicator, and read only on the trend-provider
    /// path.
    /// </summary>
    private bool _isAverageIndicatorActive;

    public ChartPluginType PluginType => ChartPluginType.Pane;

    public IChartDataProvider DataProvider { get; set; }

    public IChartViewContext ViewContext { get; set; }

    public IOverlayUIContainer OverlayUIContainer { get; set; }

    public ChartRenderScope RenderScope => ChartRenderScope.WholeWindow;

    /// <summary>
    /// ReceiveHostEvent refreshes the title for every event the host delivers; the list does not
    /// filter it further.
    /// </summary>
    public IReadOnlyList<ChartEventType> NeededEvents { get; } = new[] { ChartEventType.ChartDataChanged, ChartEventType.IndicatorStateChanged, ChartEventType.ThemeChanged };

    public event ChartNotifyHostHandler NotifyHost
    {
        add { _notifyHost += value; }
        remove { _notifyHost -= value; }
    }

    public void OnAttached()
    {
        // Without a container no labels are built, so _nameText stays null and every later
        // UpdateTitle returns early.
        if (OverlayUIContainer == null)
        {
            return;
        }

        _titlePanel = new FxStackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            IsHitTestVisible = false,
            Margin = new Avalonia.Thickness(4, 0, 0, 0),
        };
        _nameText = CreateLabel(string.Empty);
        _latestLabel = CreateLabel("最新");
        _latestValue = CreateLabel(string.Empty);
        _avgLabel = CreateLabel("均价");
        _avgValue = CreateLabel(string.Empty);

        // The order the children are added sets their left-to-right order in the row.
        _titlePanel.Children.Add(_nameText);
        _titlePanel.Children.Add(_latestLabel);
        _titlePanel.Children.Add(_latestValue);
        _titlePanel.Children.Add(_avgLabel);
        _titlePanel.Children.Add(_avgValue);

        OverlayUIContainer.AddControl(_titlePanel, OverlayDock.Top);
        _isAttached = true;
        // Fills the title right away instead of waiting for the first host event.
        UpdateTitle();
    }

    public void OnDetached()
    {
        // Only removes the panel it added; detaching twice or without attaching skips the removal.
        if (_isAttached && _titlePanel != null && OverlayUIContainer != null)
        {
            OverlayUIContainer.RemoveControl(_titlePanel);
        }
        _titlePanel = null;
        _isAttached = false;
    }

    public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
    {
        // 是否显示均价由当前激活指标状态驱动，供标准 K 线和分时复用。
        if (args is IndicatorEventArgs indicatorArgs && indicatorArgs.IndicatorId == IndicatorIds.TrendAverageIndicatorId)
        {
            // Any event with average-indicator args sets the flag: true for IndicatorActivated,
            // false for any other event type carrying those args.
            _isAverageIndicatorActive = type == ChartEventType.IndicatorActivated;
        }

        UpdateTitle();
    }

    /// <summary>
    /// Nothing to draw here; the title is made of overlay controls.
    /// </summary>
    public void Render(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx)
    {
    }

    private void UpdateTitle()
    {
        // Returns early before attachment or before a data provider is set.
        if (_nameText == null || DataProvider == null)
        {
            return;
        }

        var security = DataProvider.CurrentSecurity;
        // 名称文本是纯展示副本。
        _nameText.Text = ChartSecurityDisplayFormatter.ResolveDisplayCode(security);

        if (DataProvider is ITrendDataProvider trendProvider)
        {
            if (_avgLabel != null)
            {
                // Uses "领先" when the security's market supports a lead index, otherwise "均价"; a
                // null security gives "均价".
                _avgLabel.Text = security != null && MarketTypeExtension.CanSupportLeadIndex(security.Market) ? "领先" : "均价";
            }

            UpdateAverageVisibility(_isAverageIndicatorActive);

            // The hovered item wins; with nothing hovered, the last item (^1) is used; an empty
            // list leaves item null, so the values show "--".
            var item = trendProvider.HoveredTrendItem;
            if (item == null && trendProvider.TrendItems.Count > 0)
            {
                item = trendProvider.TrendItems[^1];
            }

            ChartPriceSummary? summary = item == null
                ? null
                : new ChartPriceSummary(item.Price, item.AveragePrice);
            // On this path the previous close is the reference for the rise and fall colors.
            UpdateTitleValues(security, summary, trendProvider.PreClose, _isAverageIndicatorActive);
            return;
        }

        // The feature lookup yields null when the provider does not implement the accessor or has
        // no summary feature.
        var summaryProvider = (DataProvider as IChartFeatureProviderAccessor)
            ?.GetFeatureProvider<IChartPriceSummaryProvider>();
        if (summaryProvider == null)
        {
            UpdateAverageVisibility(false);
            // A NaN reference makes GetPriceBrush return the neutral brush.
            UpdateTitleValues(security, null, double.NaN, false);
            return;
        }

        if (_avgLabel != null)
        {
            _avgLabel.Text = summaryProvider.AverageLabel;
        }
        UpdateAverageVisibility(summaryProvider.IsAverageVisible);
        UpdateTitleValues(
            security,
            summaryProvider.DisplayedSummary,
            summaryProvider.ReferencePrice,
            summaryProvider.IsAverageVisible);
    }

    /// <summary>
    /// With a null summary both values become "--" in the neutral color. With showAverage false the
    /// average text is not touched; UpdateAverageVisibility hides it instead.
    /// </summary>
    private void UpdateTitleValues(Security security, ChartPriceSummary? summary, double referencePrice, bool showAverage)
    {
        if (_latestValue == null)
        {
            return;
        }

        if (summary == null)
        {
            _latestValue.Text = "--";
            _latestValue.Foreground = GetPriceBrush(double.NaN, double.NaN);
            if (_avgValue != null)
            {
                _avgValue.Text = "--";
                _avgValue.Foreground = GetPriceBrush(double.NaN, double.NaN);
            }
            return;
        }

        _latestValue.Text = FormatPriceValue(security, summary.Value.LatestPrice);
        _latestValue.Foreground = GetPriceBrush(summary.Value.LatestPrice, referencePrice);

        if (showAverage && _avgValue != null)
        {
            _avgValue.Text = FormatPriceValue(security, summary.Value.AveragePrice);
            _avgValue.Foreground = GetPriceBrush(summary.Value.AveragePrice, referencePrice);
        }
    }

    internal static string FormatPriceValue(Security security, double price)
    {
        // NaN and infinities show as "--"; finite prices are formatted by the security's decimal
        // rules.
        return double.IsFinite(price) ? CodeDecimalHelper.FormatDisplayPrice(security, price) : "--";
    }

    private void UpdateAverageVisibility(bool isVisible)
    {
        if (_avgLabel != null)
        {
            _avgLabel.IsVisible = isVisible;
        }
        if (_avgValue != null)
        {
            _avgValue.IsVisible = isVisible;
        }
    }

    private static IBrush GetPriceBrush(double price, double basePrice)
    {
        // Neutral when either value is not finite or the base is about zero. Otherwise a 1e-10
        // tolerance applies; e.g. 10.5 against 10.2 is rise, and 10.2 against 10.2 is neutral.
        if (!double.IsFinite(price) || !double.IsFinite(basePrice) || Math.Abs(basePrice) < 1e-10)
        {
            return GalvaRia.UI.Themes.Brushes["Brush.TextSecondary"];
        }

        if (price > basePrice + 1e-10)
        {
            return GalvaRia.UI.Themes.Brushes["Brush.CandleRise"];
        }

        if (price < basePrice - 1e-10)
        {
            return GalvaRia.UI.Themes.Brushes["Brush.CandleFall"];
        }

        return GalvaRia.UI.Themes.Brushes["Brush.TextSecondary"];
    }

    private static TextBlock CreateLabel(string text)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Font size and color come from theme keys; GetPriceBrush later sets Foreground directly
        // on the value labels.
        textBlock.SetFontSizeKey(GalvaRia.UI.FontKeys.Smallest);
        textBlock.SetForegroundKey("Brush.TextSecondary");
        return textBlock;
    }
}
