/*
 * Maps indicator id strings to factories for the chart's special-indicator plugins, so a caller
 * can ask whether an id has a plugin and get a new instance of it. The table is static, so the
 * shared Instance and any other instance of this class see the same entries. Ids match ordinally
 * and case-sensitively; an id not in the table gives null from Create and false from
 * IsSpecialIndicator.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;
using GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators;

/// <summary>
/// 特殊指标插件工厂。
/// </summary>
public class SpecialIndicatorFactory : ISpecialIndicatorFactory
{
    public static readonly SpecialIndicatorFactory Instance = new();

    /// <summary>
    /// Each entry holds a lambda, not a plugin, so every Create call builds a fresh plugin object
    /// and no instance is shared between callers. With the indexer initializer, a repeated id would
    /// replace the earlier entry without any error.
    /// </summary>
    private static readonly Dictionary<string, Func<ISpecialIndicatorPlugin>> s_registry = new(StringComparer.Ordinal)
    {
        // Trend
        [IndicatorIds.Trend9ZhuanIndicatorId] = () => new Trend9ZhuanPlugin(),
        [IndicatorIds.TrendVolumeIndicatorId] = () => new TrendVolumePlugin(),
        [IndicatorIds.TrendPositionIndicatorId] = () => new TrendPositionPlugin(),
        [IndicatorIds.TrendBigVolumeIndicatorId] = () => new TrendBigVolumePlugin(),
        [IndicatorIds.TrendYesterdayVolumeIndicatorId] = () => new TrendYesterdayVolumePlugin(),
        [IndicatorIds.TrendBeatIndicatorId] = () => new TrendBeatPlugin(),
        [IndicatorIds.TrendFutureQZXVolumeIndicatorId] = () => new TrendFutureQZXVolumePlugin(),

        // Candle / KLine
        [IndicatorIds.Candle9ZhuanIndicatorId] = () => new Candle9ZhuanPlugin(),
        [IndicatorIds.CandlePositionIndicatorId] = () => new CandlePositionPlugin(),
        [IndicatorIds.CandleCommodityIndicatorId] = () => new CandleCommodityPlugin(),
        [IndicatorIds.CandleWuXianPuIndicatorId] = () => new CandleWuxianpuPlugin(),
        [IndicatorIds.CandleBasisIndicatorId] = () => new CandleBasisPlugin(),
        [IndicatorIds.CandleVIXIndicatorId] = () => new CandleVixPlugin(),
        [IndicatorIds.CandleFutureQZXIndicatorId] = () => new CandleFutureQZXPlugin(),
        [IndicatorIds.CandleZLJEIndicatorId] = () => new CandleMainNetAmountPlugin(),
    };

    public static IReadOnlyCollection<string> RegisteredIndicatorIds => s_registry.Keys;

    public ISpecialIndicatorPlugin? Create(string indicatorId)
    {
        // A null id throws ArgumentNullException from the dictionary lookup rather than returning
        // null.
        return s_registry.TryGetValue(indicatorId, out var factory)
            ? factory()
            : null;
    }

    public bool IsSpecialIndicator(string indicatorId) => s_registry.ContainsKey(indicatorId);
}
