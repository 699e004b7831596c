/*
 * Builds and resolves the period tabs. ReloadPeriodDefinitions reads the shared period settings
 * and orders system and custom periods with BuildAllPeriodDefinitions. It drops second and tick
 * periods the current security cannot use, keeps only visible keys, and indexes the result in
 * _periodLookup under several aliases. TryResolveDefinition and ResolveVisibleDefinitionOrFallback
 * turn keys from tabs, preferences, config and AI requests into definitions, falling back to day,
 * then trend, then the first tab. ComboChartPeriodDefinition pairs a period with its tab text and
 * its trend, tick and custom flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.Chart;
using ChartIndicatorLibraryView = GalvaRia.Widgets.Chart.IndicatorLibraryView;
using ChartPeriodSettingsChangedEventArgs = GalvaRia.Widgets.Chart.ChartPeriodSettingsChangedEventArgs;
using ChartTrendWidget = GalvaRia.Widgets.Chart.TrendChartWidget;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Interactivity;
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
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.FutureSecurityList;
using Widget = GalvaRia.Business.Layout.Widget;
using PeriodParser = GalvaRia.Model.PeriodParser;

namespace GalvaRia.Widgets.ComboChart;

public sealed partial class ComboChartWidget
{
    /// <summary>
    /// 秒级周期仅在品种所属市场支持秒 K 线时显示。
    /// </summary>
    private static bool CanShowSecondPeriods(Security security)
    {
        return Security.IsGood(security) && security.Market.IsSupportSecondPeriod();
    }

    /// <summary>
    /// Tick 周期仅对国内期货市场开放。
    /// </summary>
    private static bool CanShowTickPeriod(Security security)
    {
        return Security.IsGood(security) && security.Market.IsChinaFutures();
    }

    /// <summary>
    /// 按共享周期设置与当前品种重建周期页签，并按需应用选中周期。
    /// </summary>
    private void ReloadPeriodDefinitions(string? preferredSelectedKey, bool applySelection)
    {
        // Recomputes all three period collections from the latest settings, then the tabs. If no
        // visible key survives filtering, the day period is used alone, or the first trend period
        // when day was filtered out. The tabs are highlighted on the preferred key when it
        // resolves against the new lookup. With applySelection false the selection is left to the
        // caller. With true, an unchanged key only refreshes the indicator labels and a changed
        // one is applied.
        _periodSettings = _periodSettingsService.GetSettings();
        _allPeriodDefinitions = FilterDefinitionsForSecurity(BuildAllPeriodDefinitions(_periodSettings));
        // Visible keys compare ignoring case, the same as the lookup.
        HashSet<string> visibleKeys = new(_periodSettings.VisibleKeys, StringComparer.OrdinalIgnoreCase);
        _periodDefinitions = _allPeriodDefinitions
            .Where(item => visibleKeys.Contains(item.Key))
            .ToList();
        if (_periodDefinitions.Count == 0)
        {
            ComboChartPeriodDefinition fallback =
                _allPeriodDefinitions.FirstOrDefault(item =>
                    string.Equals(item.Key, Periods.day.Key, StringComparison.OrdinalIgnoreCase))
                ?? _allPeriodDefinitions.First(item => item.IsTrend);
            _periodDefinitions = [fallback];
        }

        _periodLookup = CreatePeriodLookup(_periodDefinitions);
        ComboChartPeriodDefinition selected = ResolveVisibleDefinitionOrFallback(preferredSelectedKey);
        _periodTabBar.SetupTabs(_periodDefinitions.Select(item => item.ToTabItem()), selected.Key);
        if (!applySelection)
        {
            return;
        }

        if (string.Equals(_selectedPeriodKey, selected.Key, StringComparison.OrdinalIgnoreCase))
        {
            RefreshSelectedIndicators();
            return;
        }

        ApplySelectedPeriod(selected, broadcast: false);
    }

    /// <summary>
    /// 先按设置中的顺序排列系统与自定义周期，再补齐未排序的系统周期和自定义周期。
    /// </summary>
    private static IReadOnlyList<ComboChartPeriodDefinition> BuildAllPeriodDefinitions(ChartPeriodSettings settings)
    {
        // Keys in settings.OrderedKeys come first, in that order, each resolved as a system or
        // custom period; unknown and repeated keys are skipped. The remaining system periods
        // follow in built-in order, then the remaining custom periods. Example: OrderedKeys [day
        // key, custom C, day key] gives day, C, then trend, tick and the other system periods
        // without day, then any other custom periods.
        Dictionary<string, ComboChartPeriodDefinition> systemDefinitions =
            SystemPeriodDefinitions.ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ChartCustomPeriod> customPeriods =
            settings.CustomPeriods.ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);
        List<ComboChartPeriodDefinition> definitions = [];
        HashSet<string> addedKeys = new(StringComparer.OrdinalIgnoreCase);
        foreach (string key in settings.OrderedKeys)
        {
            if (!addedKeys.Add(key))
            {
                continue;
            }

            if (systemDefinitions.TryGetValue(key, out ComboChartPeriodDefinition? systemDefinition))
            {
                definitions.Add(systemDefinition);
            }
            else if (customPeriods.TryGetValue(key, out var customPeriod))
            {
                definitions.Add(new ComboChartPeriodDefinition(
                    customPeriod.Name,
                    ChartPeriodSettingsService.ToPeriod(customPeriod),
                    isCustom: true));
            }
        }

        foreach (ComboChartPeriodDefinition systemDefinition in SystemPeriodDefinitions)
        {
            if (addedKeys.Add(systemDefinition.Key))
            {
                definitions.Add(systemDefinition);
            }
        }

        foreach (var customPeriod in settings.CustomPeriods)
        {
            if (addedKeys.Add(customPeriod.Key))
            {
                definitions.Add(new ComboChartPeriodDefinition(
                    customPeriod.Name,
                    ChartPeriodSettingsService.ToPeriod(customPeriod),
                    isCustom: true));
            }
        }

        return definitions;
    }

    private IReadOnlyList<ComboChartPeriodDefinition> FilterDefinitionsForSecurity(
        IReadOnlyList<ComboChartPeriodDefinition> definitions)
    {
        // The input is returned unchanged when both kinds are allowed; otherwise second periods,
        // the tick period or both are removed. With no good security both are removed, because
        // both checks require Security.IsGood.
        bool canShowSecondPeriods = CanShowSecondPeriods(_security);
        bool canShowTickPeriod = CanShowTickPeriod(_security);
        if (canShowSecondPeriods && canShowTickPeriod)
        {
            return definitions;
        }

        return definitions
            .Where(definition =>
                (canShowSecondPeriods || !IsSecondPeriodDefinition(definition))
                && (canShowTickPeriod || !definition.IsTick))
            .ToList();
    }

    private static bool IsSecondPeriodDefinition(ComboChartPeriodDefinition definition)
    {
        return definition.Period.IsSecond;
    }

    /// <summary>
    /// 建立周期查找表：同时按键、显示文本、周期名与格式化文本索引。
    /// </summary>
    private static Dictionary<string, ComboChartPeriodDefinition> CreatePeriodLookup(
        IEnumerable<ComboChartPeriodDefinition> definitions)
    {
        // Each definition is indexed by its key, tab text, period key, period name and formatted
        // period string, all ignoring case. A later definition overwrites an earlier one on a
        // shared alias. When the trend period is present, TIME and TIMELINE are added as extra
        // aliases for it.
        Dictionary<string, ComboChartPeriodDefinition> lookup = new(StringComparer.OrdinalIgnoreCase);
        foreach (ComboChartPeriodDefinition definition in definitions)
        {
            lookup[definition.Key] = definition;
            lookup[definition.Text] = definition;
            if (!string.IsNullOrWhiteSpace(definition.Period.Key))
            {
                lookup[definition.Period.Key] = definition;
            }

            if (!string.IsNullOrWhiteSpace(definition.Period.name))
            {
                lookup[definition.Period.name] = definition;
            }

            string formatted = PeriodParser.Format(definition.Period);
            if (!string.IsNullOrWhiteSpace(formatted))
            {
                lookup[formatted] = definition;
            }
        }

        if (lookup.TryGetValue(Periods.trend.Key, out ComboChartPeriodDefinition? trendDefinition))
        {
            lookup["TIME"] = trendDefinition;
            lookup["TIMELINE"] = trendDefinition;
        }

        return lookup;
    }

    public void SetInitialPeriod(string? periodKey)
    {
        // Unresolvable or blank keys are ignored, and the current period stays.
        if (!string.IsNullOrWhiteSpace(periodKey)
            && TryResolveDefinition(periodKey, out ComboChartPeriodDefinition? definition)
            && definition != null)
        {
            ApplySelectedPeriod(definition, broadcast: false);
        }
    }

    private bool TryResolveDefinition(string? key, out ComboChartPeriodDefinition? definition)
    {
        // Tries the alias lookup with the trimmed key first, then parses the text as a period and
        // looks for a visible definition with an equal period. Null is treated as empty. Both
        // paths search only the visible tabs, so a period hidden from the tabs never resolves.
        string normalized = (key ?? string.Empty).Trim();
        if (_periodLookup.TryGetValue(normalized, out definition))
        {
            return true;
        }

        if (PeriodParser.TryParse(normalized, out Period parsedPeriod))
        {
            definition = _periodDefinitions.FirstOrDefault(item => item.Period.Equals(parsedPeriod));
            if (definition != null)
            {
                return true;
            }
        }

        definition = null;
        return false;
    }

    private void ApplyInitialPeriod()
    {
        // An unresolvable initial key falls back to trend when it is visible, otherwise to day,
        // the first trend tab or the first tab.
        if (!TryResolveDefinition(_initialPeriodKey, out ComboChartPeriodDefinition? definition)
            || definition == null)
        {
            definition = ResolveVisibleDefinitionOrFallback(Periods.trend.Key);
        }

        ApplySelectedPeriod(definition, broadcast: false);
    }

    private ComboChartPeriodDefinition ResolveVisibleDefinitionOrFallback(string? preferredKey)
    {
        // Fallback order: the preferred key through the aliases, then day, then the first trend
        // period, then the first tab. ReloadPeriodDefinitions leaves at least one tab, so the last
        // step has an item.
        if (!string.IsNullOrWhiteSpace(preferredKey)
            && _periodLookup.TryGetValue(preferredKey.Trim(), out ComboChartPeriodDefinition? preferred)
            && preferred != null)
        {
            return preferred;
        }

        return _periodDefinitions.FirstOrDefault(item =>
                   string.Equals(item.Key, Periods.day.Key, StringComparison.OrdinalIgnoreCase))
               ?? _periodDefinitions.FirstOrDefault(item => item.IsTrend)
               ?? _periodDefinitions[0];
    }

    private static string ToAISupportedPeriodKey(ComboChartPeriodDefinition definition)
    {
        // Trend periods are reported with the trend key, all others with their formatted period
        // string, which CreatePeriodLookup also indexes so the text resolves back.
        if (definition.IsTrend)
        {
            return Periods.trend.Key;
        }

        return PeriodParser.Format(definition.Period);
    }

    /// <summary>
    /// 组合图周期页签的定义。
    /// </summary>
    internal sealed class ComboChartPeriodDefinition
    {
        /// <summary>
        /// Key always equals the period's key, so two definitions share a key only when their
        /// periods do.
        /// </summary>
        public ComboChartPeriodDefinition(
            string text,
            Period period,
            bool isTrend = false,
            bool isTick = false,
            bool isCustom = false)
        {
            Text = text;
            Period = period;
            Key = period.Key;
            IsTrend = isTrend;
            IsTick = isTick;
            IsCustom = isCustom;
        }

        public string Key { get; }

        public string Text { get; }

        public Period Period { get; }

        public bool IsTrend { get; }

        public bool IsTick { get; }

        public bool IsCustom { get; }

        /// <summary>
        /// Tabs carry the key and text; the third argument is always false here.
        /// </summary>
        public ComboChartPeriodTabItem ToTabItem()
        {
            return new ComboChartPeriodTabItem(Key, Text, false);
        }
    }
}
