/*
 * Maintains a horizontal strip of text labels naming the indicators active on the visible chart.
 * The strip is created on the first GetSelectedIndicatorsView call. RefreshSelectedIndicators
 * rebuilds it after period switches and on indicator activation or deactivation events from either
 * chart child. A signature built from the joined names skips the rebuild when the list has not
 * changed.
 */
using GalvaRia.Widgets.Chart;
using ChartCandleWidget = GalvaRia.Widgets.Chart.CandleChartWidget;
using ChartIndicatorProfileKind = GalvaRia.Widgets.Chart.ChartIndicatorProfileKind;
using ChartIndicatorProfileResolver = GalvaRia.Widgets.Chart.ChartIndicatorProfileResolver;
using ChartTrendWidget = GalvaRia.Widgets.Chart.TrendChartWidget;
using System;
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
using GalvaRia.Business.Layout;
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
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.FutureSecurityList;
using Widget = GalvaRia.Business.Layout.Widget;
using Avalonia.Controls.Primitives;

namespace GalvaRia.Widgets.ComboChart;

public sealed partial class ComboChartWidget
{
    /// <summary>
    /// 返回展示当前已选指标名称的横向滚动视图。
    /// </summary>
    public Control GetSelectedIndicatorsView()
    {
        // Both controls are created once and reused by later calls. Until this runs,
        // RefreshSelectedIndicators returns early because _selectedIndicatorLabels is null.
        _selectedIndicatorLabels ??= new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = HeaderSpacing,
            VerticalAlignment = VerticalAlignment.Center
        };
        _selectedIndicatorsView ??= new FxScrollViewer
        {
            Content = _selectedIndicatorLabels,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        RefreshSelectedIndicators();
        return _selectedIndicatorsView;
    }

    /// <summary>
    /// 处理 OnSummaryChartEvent 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 指标增删时刷新已选指标列表。
    /// </remarks>
    private void OnSummaryChartEvent(ChartEventType type, ChartEventArgs args)
    {
        if (type is ChartEventType.IndicatorActivated or ChartEventType.IndicatorDeactivated)
        {
            RefreshSelectedIndicators();
        }
    }

    /// <summary>
    /// 处理 RefreshSelectedIndicators 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 从数据结构重建当前展示内容。
    /// </remarks>
    private void RefreshSelectedIndicators()
    {
        if (_isDisposed || _selectedIndicatorLabels == null)
        {
            return;
        }

        // Names come from the visible trend or candle child. The tick view gets a fixed volume
        // label, and with nothing visible the list is empty.
        Widget? activeWidget = GetActiveChartWidget();
        IReadOnlyList<string> indicatorNames = activeWidget switch
        {
            ChartCandleWidget candleWidget => candleWidget.GetSelectedIndicatorNames(),
            ChartTrendWidget trendWidget => trendWidget.GetSelectedIndicatorNames(),
            // Tick 视图自带成交量副图，组合图标题条用固定文案即可，无需子控件支持
            _ => _tickView?.IsVisible == true ? new[] { "成交量" } : Array.Empty<string>()
        };

        // Names joined by newlines form the signature; [A, B] becomes "A\nB", so the same names in
        // a different order count as a change and rebuild the labels.
        string signature = string.Join("\n", indicatorNames);
        if (string.Equals(_selectedIndicatorSignature, signature, StringComparison.Ordinal))
        {
            return;
        }

        _selectedIndicatorSignature = signature;
        _selectedIndicatorLabels.Children.Clear();
        foreach (string name in indicatorNames)
        {
            // Each label takes the smaller font key and the primary text brush key.
            var indicatorLabel = new FxTextBlock
            {
                Text = name,
                VerticalAlignment = VerticalAlignment.Center
            };
            indicatorLabel.SetFontSizeKey(FontKeys.Smaller);
            indicatorLabel.SetForegroundKey("Brush.TextPrimary");
            _selectedIndicatorLabels.Children.Add(indicatorLabel);
        }
    }
}
