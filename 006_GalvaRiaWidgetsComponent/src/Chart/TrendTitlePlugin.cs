/*
 * Shows a one-line chart title built from native controls in the overlay container: the security's
 * display code, a latest-price value and an average (or lead) value, each coloured against a
 * reference price. OnAttached builds and docks the panel, and every delivered host event re-runs
 * UpdateTitle, which reads the current state from DataProvider. With a trend data provider the
 * values come from the hovered point or the last trend item, with PreClose as the reference, and
 * the average shows only while the trend average indicator is active. Any other provider must
 * offer an IChartPriceSummaryProvider feature, or the values show "--" and the average is hidden.
 * Render draws nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Business.CodeDecimal;
using System.Collections.Generic;
using System;

namespace GalvaRia.Widgets.Component.Chart
{
    /// <summary>
    /// 走势图标题栏插件，在覆盖区域上方显示股票名称、最新价、均价。
    /// </summary>
    public class TrendTitlePlugin : IChartPlugin
    {
        public ChartPluginType PluginType => ChartPluginType.TrendTitle;
        public IChartDataProvider? DataProvider { get; set; }
        public IChartViewContext? ViewContext { get; set; }
        public IOverlayUIContainer? OverlayUIContainer { get; set; }
        public ChartRenderScope RenderScope => ChartRenderScope.None;
        /// <summary>
        /// The host delivers only these types to ReceiveHostEvent: security and data changes (the
        /// tick chart's data arrives as a viewport change), the hovered point, the trend average
        /// indicator, the tick chart's reference price and the theme brushes.
        /// </summary>
        public IReadOnlyList<ChartEventType>? NeededEvents { get; } =
        [
            ChartEventType.SecurityChanged, ChartEventType.DataLoaded, ChartEventType.CandlePushed,
            ChartEventType.ViewPortChanged, ChartEventType.CrosshairMoved, ChartEventType.CrosshairVisibilityChanged,
            ChartEventType.IndicatorActivated, ChartEventType.IndicatorDeactivated,
            ChartEventType.IndicatorValuesUpdated, ChartEventType.ThemeChanged
        ];
        public event ChartNotifyHostHandler? NotifyHost
        {
            add => _notifyHost += value;
            remove => _notifyHost -= value;
        }
        private ChartNotifyHostHandler? _notifyHost;

        private StackPanel? _titlePanel;
        private TextBlock? _nameText;
        private TextBlock? _latestLabel;
        private TextBlock? _latestValue;
        private TextBlock? _avgLabel;
        private TextBlock? _avgValue;
        private bool _isAttached;
        private bool _isAverageIndicatorActive;

        public void OnAttached()
        {
            // Without a container nothing is built, and every later UpdateTitle returns at once
            // because the labels stay null.
            if (OverlayUIContainer == null) return;

            // 标题栏：> 股票名称    最新    --.--    均价    --.--
            _titlePanel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                IsHitTestVisible = false,
                Margin = new Thickness(4, 0, 0, 0),
            };

            // The value and name labels start empty and are filled by the UpdateTitle call at the
            // end of this method.
            _nameText = CreateLabel("");
            _latestLabel = CreateLabel("最新");
            _latestValue = CreateLabel("");
            _avgLabel = CreateLabel("均价");
            _avgValue = CreateLabel("");

            _titlePanel.Children.Add(_nameText);
            _titlePanel.Children.Add(_latestLabel);
            _titlePanel.Children.Add(_latestValue);
            _titlePanel.Children.Add(_avgLabel);
            _titlePanel.Children.Add(_avgValue);

            OverlayUIContainer.AddControl(_titlePanel, OverlayDock.TopLeft);
            _isAttached = true;

            // Filling the title here keeps it from staying empty until the first host event
            // arrives.
            UpdateTitle();
        }

        public void OnDetached()
        {
            // Removes the panel only if this instance actually added it.
            if (_isAttached && _titlePanel != null && OverlayUIContainer != null)
            {
                OverlayUIContainer.RemoveControl(_titlePanel);
            }
            _titlePanel = null;
            _isAttached = false;
        }

        public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
        {
            // Only events for the trend average indicator change the flag: IndicatorActivated turns
            // it on, and any other event type for that id turns it off. Every event, matching or
            // not, refreshes the title.
            if (args is IndicatorEventArgs indicatorArgs &&
                indicatorArgs.IndicatorId == IndicatorIds.TrendAverageIndicatorId)
            {
                _isAverageIndicatorActive = type == ChartEventType.IndicatorActivated;
            }

            UpdateTitle();
        }

        public void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            // 标题栏是 OverlayUIContainer 中的原生控件，不需要在此渲染。
        }

        private void UpdateTitle()
        {
            // Before OnAttached has built the labels, or with no data provider, updates do
            // nothing.
            if (_nameText == null) return;
            if (DataProvider == null) return;

            var sec = DataProvider.CurrentSecurity;
            _nameText.Text = ChartSecurityDisplayFormatter.ResolveDisplayCode(sec);

            if (DataProvider is ITrendDataProvider trend)
            {
                if (_latestLabel != null)
                    _latestLabel.Text = trend.HoveredTrendItem != null ? "选中点" : "分时末点";

                // A null security counts as not supporting the lead index, so the label reads the
                // average caption and no lead brush is used.
                var canSupportLeadIndex = sec?.Market.CanSupportLeadIndex() ?? false;
                if (_avgLabel != null)
                    _avgLabel.Text = canSupportLeadIndex ? "领先" : "均价";

                UpdateAverageVisibility(_isAverageIndicatorActive);

                var item = trend.HoveredTrendItem;
                // With no hovered point the last trend item is shown; with an empty series as
                // well, summary stays null and both values show "--".
                if (item == null && trend.TrendItems.Count > 0)
                    item = trend.TrendItems[^1];

                ChartPriceSummary? summary = item == null
                    ? null
                    : new ChartPriceSummary(item.Price, item.AveragePrice);

                // The lead brush colours both the label and a finite value, so the lead value
                // stands apart from the rise and fall colours.
                var leadBrush = canSupportLeadIndex ? Themes.Brushes["Brush.DataAveLine"] : null;
                UpdateTitleValues(sec, summary, trend.PreClose, _isAverageIndicatorActive, leadBrush);
            }
            else
            {
                // Providers that do not implement the accessor, or lack the feature, end up here
                // with the average hidden and NaN as the reference, which gives neutral colours.
                var featureProvider = (DataProvider as IChartFeatureProviderAccessor)?.GetFeatureProvider<IChartPriceSummaryProvider>();
                if (featureProvider == null)
                {
                    UpdateAverageVisibility(false);
                    UpdateTitleValues(sec, null, double.NaN, false);
                    return;
                }

                if (_avgLabel != null)
                    _avgLabel.Text = featureProvider.AverageLabel;
                // The same IsAverageVisible flag both shows the average controls and lets
                // UpdateTitleValues fill in the average value.
                UpdateAverageVisibility(featureProvider.IsAverageVisible);
                UpdateTitleValues(
                    sec,
                    featureProvider.DisplayedSummary,
                    featureProvider.ReferencePrice,
                    featureProvider.IsAverageVisible);
            }
        }

        /// <summary>
        /// 更新标题中的数值文本和颜色。
        /// </summary>
        private void UpdateTitleValues(Security? security, ChartPriceSummary? summary, double referencePrice, bool showAverage, IBrush? leadBrush = null)
        {
            if (_latestValue == null) return;

            if (_avgLabel != null)
                _avgLabel.Foreground = leadBrush ?? Themes.Brushes["Brush.TextSecondary"];

            if (summary == null)
            {
                _latestValue.Text = "--";
                // NaN inputs make GetPriceBrush return the neutral secondary brush.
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

            // When the average is not shown, its text is left as it was; the caller has already
            // hidden the label and value.
            if (showAverage && _avgValue != null)
            {
                _avgValue.Text = FormatPriceValue(security, summary.Value.AveragePrice);
                var displayedAverage = summary.Value.AveragePrice;
                // A non-finite average shows "--" and falls back to GetPriceBrush, which returns
                // the neutral colour, even when a lead brush is given.
                _avgValue.Foreground = double.IsFinite(displayedAverage) && leadBrush != null
                    ? leadBrush
                    : GetPriceBrush(displayedAverage, referencePrice);
            }
        }

        internal static string FormatPriceValue(Security? security, double price)
        {
            // NaN and infinities show "--"; only finite prices are formatted for the given
            // security, which may be null.
            if (!double.IsFinite(price)) return "--";
            return CodeDecimalHelper.FormatDisplayPrice(security, price);
        }

        private void UpdateAverageVisibility(bool isVisible)
        {
            if (_avgLabel != null)
                _avgLabel.IsVisible = isVisible;
            if (_avgValue != null)
                _avgValue.IsVisible = isVisible;
        }

        /// <summary>
        /// 根据价格与基准价的比较返回对应的涨跌颜色。
        /// </summary>
        private static IBrush GetPriceBrush(double price, double basePrice)
        {
            // Example with basePrice 10.00: 10.05 gives the rise brush, 9.98 the fall brush, and
            // 10.00 the secondary brush. A base of zero or a non-finite input is treated as having
            // no reference and also gives the secondary brush.
            if (!double.IsFinite(price) || !double.IsFinite(basePrice) || Math.Abs(basePrice) < 1e-10)
                return Themes.Brushes["Brush.TextSecondary"];
            if (price > basePrice + 1e-10)
                return Themes.Brushes["Brush.CandleRise"];
            if (price < basePrice - 1e-10)
                return Themes.Brushes["Brush.CandleFall"];
            return Themes.Brushes["Brush.TextSecondary"];
        }

        private static TextBlock CreateLabel(string text)
        {
            var tb = new FxTextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };
            tb.SetFontSizeKey(FontKeys.Smallest);
            tb.SetForegroundKey("Brush.TextSecondary");
            return tb;
        }
    }
}
