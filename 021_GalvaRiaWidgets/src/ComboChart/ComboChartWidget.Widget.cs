/*
 * Exposes the widget to AI tooling and defines the widget-owned indicator library host.
 * GetAIStateJson combines the widget's own security and period facts with fragments taken from the
 * active child's AI state. InstanceHint reports the selected period in its AI form.
 * IndicatorLibraryHost wraps one indicator library view per profile kind and re-raises its events
 * with the host attached, so the widget can tell which profile an event belongs to.
 */
using GalvaRia.Widgets.Chart;
using ChartIndicatorLibraryView = GalvaRia.Widgets.Chart.IndicatorLibraryView;
using ChartIndicatorRuntimeHost = GalvaRia.Widgets.Chart.ChartIndicatorRuntimeHost;
using ChartPeriodSettings = GalvaRia.Widgets.Chart.ChartPeriodSettings;
using ChartPeriodSettingsService = GalvaRia.Widgets.Chart.ChartPeriodSettingsService;
using ChartTrendWidget = GalvaRia.Widgets.Chart.TrendChartWidget;
using IndicatorModel = GalvaRia.Widgets.Chart.IndicatorModel;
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

namespace GalvaRia.Widgets.ComboChart;

public sealed partial class ComboChartWidget
{
    /// <summary>
    /// 处理 WidgetTypeKey 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 用于控件类型识别与键值查询。
    /// </remarks>
    public string WidgetTypeKey => "ComboChart";

    /// <summary>
    /// 处理 InstanceHint 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 补充实例级提示，避免 Manager 只按类型推断业务含义。
    /// </remarks>
    public string? InstanceHint
    {
        get
        {
            // The hint changes with each period switch; for example it is the trend key while a
            // trend tab is selected.
            return ResolveAISelectedPeriodKey(out _);
        }
    }

    /// <summary>
    /// 处理 GetAIStateJson 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 输出组合图自身的品种与周期信息，并从当前激活子图的 AI 状态中摘取各片段；
    /// 可见区间与画线片段仅在子图的合约、市场与周期与组合图一致时返回。
    /// </remarks>
    public string GetAIStateJson()
    {
        // The fields describing the widget itself never depend on a child, while child fragments
        // are null for tick periods or before the child exists. visibleRange and drawings pass
        // through the requireMatchingChart check, and the other fragments are copied as the child
        // reports them. supportedPeriods lists only the visible tabs, in AI key form.
        string period = ResolveAISelectedPeriodKey(out ComboChartPeriodDefinition? definition);
        return JsonHelper.SerializeObjectByModel(new
        {
            widgetType = WidgetTypeKey,
            hasSecurity = !Security.IsNullOrBad(_security),
            security = Security.IsNullOrBad(_security) ? null : _security.Code.ToString(),
            market = Security.IsNullOrBad(_security) ? null : _security.Market.ToString(),
            securityName = ResolveActiveChildStateFragment("securityName"),
            visibleRange = ResolveActiveChildStateFragment("visibleRange", requireMatchingChart: true),
            period,
            periodText = definition?.Text,
            supportedAIConfigs = definition?.IsTick == true
                ? PeriodOnlyAIConfigs
                : FullChartAIConfigs,
            supportedPeriods = _periodDefinitions.Select(ToAISupportedPeriodKey).ToArray(),
            drawings = ResolveActiveChildStateFragment("drawings", requireMatchingChart: true),
            activeIndicators = ResolveActiveChildStateFragment("activeIndicators"),
            supportedIndicators = ResolveActiveChildStateFragment("supportedIndicators"),
            adjustType = ResolveActiveChildStateFragment("adjustType"),
            activeCatalogIndicators = ResolveActiveChildStateFragment("activeCatalogIndicators"),
            pineIndicators = ResolveActiveChildStateFragment("pineIndicators"),
            activePineIndicators = ResolveActiveChildStateFragment("activePineIndicators"),
            indicatorCatalog = ResolveActiveChildStateFragment("indicatorCatalog")
        });
    }

    /// <summary>
    /// 组合图自有的指标库宿主，把指标库视图事件连同宿主一起转发给组合图。
    /// </summary>
    private sealed class IndicatorLibraryHost : IIndicatorSelectorHost
    {
        public IndicatorLibraryHost(ChartIndicatorProfileKind profileKind)
        {
            // Creates its own library view, passing the runtime host's settings check, and
            // subscribes to every view event it forwards.
            ProfileKind = profileKind;
            IndicatorSelectorView = new ChartIndicatorLibraryView(ChartIndicatorRuntimeHost.HasIndicatorSettings);
            IndicatorSelectorView.IndicatorToggled += OnIndicatorToggled;
            IndicatorSelectorView.IndicatorOrderChanged += OnIndicatorOrderChanged;
            IndicatorSelectorView.IndicatorSettingsRequested += OnIndicatorSettingsRequested;
            IndicatorSelectorView.CloseRequested += OnCloseRequested;
            IndicatorSelectorView.ChartProfileRequested += OnChartProfileRequested;
        }

        public ChartIndicatorProfileKind ProfileKind { get; }

        public ChartIndicatorLibraryView IndicatorSelectorView { get; }

        public event Action<IndicatorLibraryHost, string, bool>? IndicatorToggled;

        public event Action<IndicatorLibraryHost, IReadOnlyList<string>, IReadOnlyList<string>>? IndicatorOrderChanged;

        public event Action<IndicatorLibraryHost, string>? IndicatorSettingsRequested;

        public event Action? CloseRequested;

        public event Action<ChartIndicatorProfileKind>? ChartProfileRequested;

        /// <summary>
        /// Removes the view handlers and clears the public events, which drops the widget's
        /// handlers, so the host no longer calls back into the widget even if the view lives on.
        /// </summary>
        public void Dispose()
        {
            IndicatorSelectorView.IndicatorToggled -= OnIndicatorToggled;
            IndicatorSelectorView.IndicatorOrderChanged -= OnIndicatorOrderChanged;
            IndicatorSelectorView.IndicatorSettingsRequested -= OnIndicatorSettingsRequested;
            IndicatorSelectorView.CloseRequested -= OnCloseRequested;
            IndicatorSelectorView.ChartProfileRequested -= OnChartProfileRequested;
            IndicatorToggled = null;
            IndicatorOrderChanged = null;
            IndicatorSettingsRequested = null;
            CloseRequested = null;
            ChartProfileRequested = null;
        }

        /// <summary>
        /// The forwarders add the host as the first argument; close and profile requests are
        /// forwarded without the host.
        /// </summary>
        private void OnIndicatorToggled(string indicatorId, bool isChecked)
        {
            IndicatorToggled?.Invoke(this, indicatorId, isChecked);
        }

        private void OnIndicatorOrderChanged(IReadOnlyList<string> mainOrderIds, IReadOnlyList<string> viceOrderIds)
        {
            IndicatorOrderChanged?.Invoke(this, mainOrderIds, viceOrderIds);
        }

        private void OnIndicatorSettingsRequested(string indicatorId)
        {
            IndicatorSettingsRequested?.Invoke(this, indicatorId);
        }

        private void OnCloseRequested()
        {
            CloseRequested?.Invoke();
        }

        private void OnChartProfileRequested(ChartIndicatorProfileKind profileKind)
        {
            ChartProfileRequested?.Invoke(profileKind);
        }
    }
}
