/*
 * Provides the AI configuration side of the widget. The selected period is reported in an
 * AI-facing form, and fragments of the active child's AI state JSON are read back by property
 * name. TryApplyAIConfig switches periods itself and forwards adjust, drawing and indicator keys
 * to the trend or candle child for the selected period. Tick periods have no AI-capable child, so
 * only the period key is accepted for them.
 */
using GalvaRia.Widgets.Chart;
using System.Text.Json;
using ChartCandleWidget = GalvaRia.Widgets.Chart.CandleChartWidget;
using ChartIndicatorProfileKind = GalvaRia.Widgets.Chart.ChartIndicatorProfileKind;
using ChartIndicatorProfileResolver = GalvaRia.Widgets.Chart.ChartIndicatorProfileResolver;
using ChartTrendWidget = GalvaRia.Widgets.Chart.TrendChartWidget;
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// 处理 ResolveAISelectedPeriodKey 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 统一解析当前周期及其可选项。
    /// </remarks>
    private string ResolveAISelectedPeriodKey(out ComboChartPeriodDefinition? definition)
    {
        // An unresolved selection is returned as the raw stored key; a resolved one goes through
        // ToAISupportedPeriodKey.
        if (!TryResolveDefinition(_selectedPeriodKey, out definition) || definition == null)
        {
            return _selectedPeriodKey;
        }

        return ToAISupportedPeriodKey(definition);
    }

    /// <summary>
    /// 处理 ResolveActiveChildStateFragment 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 从当前激活子图的 AI 状态中读取指定字段。
    /// </remarks>
    private object? ResolveActiveChildStateFragment(string propertyName, bool requireMatchingChart = false)
    {
        // Parses the child's AI state JSON and returns one top-level property, deserialized as a
        // plain object. Null comes back when there is no child, no state or no such property.
        IAICapableWidget? child = ActiveChildAICapableWidget;
        string? childState = child?.GetAIStateJson();
        if (string.IsNullOrWhiteSpace(childState))
        {
            return null;
        }

        using JsonDocument document = JsonHelper.ParseDocument(childState);
        // With requireMatchingChart, the child's security code, market and period must each equal
        // the widget's own, compared as strings, so the fragment is returned only while the child
        // shows the same chart as the widget.
        if (requireMatchingChart)
        {
            if (Security.IsNullOrBad(_security)
                || !document.RootElement.TryGetProperty("security", out JsonElement securityElement)
                || securityElement.GetString() != _security.Code.ToString()
                || !document.RootElement.TryGetProperty("market", out JsonElement marketElement)
                || marketElement.GetString() != _security.Market.ToString()
                || !document.RootElement.TryGetProperty("period", out JsonElement periodElement)
                || periodElement.GetString() != ResolveAISelectedPeriodKey(out _))
            {
                return null;
            }
        }

        return document.RootElement.TryGetProperty(propertyName, out JsonElement value)
            ? JsonHelper.DeserializeObjectByString<object>(value.GetRawText())
            : null;
    }

    /// <summary>
    /// 处理 TryApplyAIConfig 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 周期在组合图内切换；复权、画线与指标配置转发到当前激活的子图。
    /// </remarks>
    public bool TryApplyAIConfig(string key, string value, out string message)
    {
        // Period values are unquoted, resolved against the visible tabs and applied. An unknown
        // period returns a message listing the supported AI period keys joined with "/". Adjust,
        // drawing and indicator keys need an AI-capable child for the selected period and
        // otherwise fail with a tick-specific or generic message. Any other key fails with the
        // list of keys valid for the current period.
        if (string.Equals(key, "period", StringComparison.OrdinalIgnoreCase))
        {
            // 周期值先去掉 JSON 引号再查定义表。
            string resolvedValue = NormalizeAIConfigPeriod(value);
            if (!TryResolveDefinition(resolvedValue, out ComboChartPeriodDefinition? definition)
                || definition == null)
            {
                message = $"不支持的周期 \"{resolvedValue}\"，ComboChart 支持：" +
                          string.Join("/", _periodDefinitions.Select(ToAISupportedPeriodKey));
                return false;
            }

            ApplySelectedPeriod(definition, broadcast: true);
            message = $"组合图已切换到 {definition.Text}";
            return true;
        }

        if (string.Equals(key, "adjust", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("drawing.", StringComparison.OrdinalIgnoreCase)
            || AIIndicatorConfigHelper.IsIndicatorConfigKey(key))
        {
            // 转发到当前激活的 child widget。
            if (ActiveChildAICapableWidget is not IAICapableWidget child)
            {
                message = IsTickPeriodSelected()
                    ? "Tick 图当前只支持 period 配置，不支持画线和指标配置"
                    : "当前没有可用的图表子控件";
                return false;
            }

            return child.TryApplyAIConfig(key, value, out message);
        }

        message = $"不支持的配置项 \"{key}\"，ComboChart 当前支持：" +
                  string.Join("、", IsTickPeriodSelected() ? PeriodOnlyAIConfigs : FullChartAIConfigs);
        return false;
    }

    /// <summary>
    /// 去掉 AI 传入周期值外层的 JSON 字符串引号（最多两层）。
    /// </summary>
    private static string NormalizeAIConfigPeriod(string? value)
    {
        // Removes at most two layers of JSON string quoting: the text "\"K\"" becomes "K" and then
        // K. It stops early when the text is not wrapped in quotes or does not decode to a string.
        string normalized = (value ?? string.Empty).Trim();
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (normalized.Length < 2 || normalized[0] != '"' || normalized[^1] != '"')
            {
                break;
            }

            string? unquoted = JsonHelper.DeserializeObjectByString<string>(normalized);
            if (unquoted == null)
            {
                break;
            }

            normalized = unquoted.Trim();
        }

        return normalized;
    }

    /// <summary>
    /// 当前选中周期是否为 Tick。
    /// </summary>
    private bool IsTickPeriodSelected() =>
        TryResolveDefinition(_selectedPeriodKey, out ComboChartPeriodDefinition? definition)
        && definition?.IsTick == true;

    /// <summary>
    /// 当前周期对应的 AI 子控件；Tick 周期或子图尚未创建时为 null。
    /// </summary>
    private IAICapableWidget? ActiveChildAICapableWidget =>
        TryResolveDefinition(_selectedPeriodKey, out ComboChartPeriodDefinition? definition)
        && definition != null
        && !definition.IsTick
            ? (definition.IsTrend ? _trendWidget : _candleWidget) as IAICapableWidget
            : null;
}
