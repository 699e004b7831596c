/*
 * Maps string indicator ids to factories that build special indicator plugins, held in one static
 * table that uses ordinal (case-sensitive) keys. Create looks up an id and runs its factory, so
 * each call builds a new plugin; an unknown id gives null. IsSpecialIndicator and
 * RegisteredIndicatorIds read the same table. The shared Instance keeps no state of its own, so
 * every caller sees the same registrations.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;
using GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators;

/// <summary>
/// 特殊指标工厂。按 indicatorId 返回对应的 ISpecialIndicatorPlugin 实例。
/// </summary>
public class SpecialIndicatorFactory : ISpecialIndicatorFactory
{
    /// <summary>
    /// Shared entry point; the registry is static, so any other instance of this class would behave
    /// the same way.
    /// </summary>
    public static readonly SpecialIndicatorFactory Instance = new SpecialIndicatorFactory();

    /// <summary>
    /// 特殊指标 indicatorId -> 工厂方法
    /// </summary>
    private static readonly Dictionary<string, Func<ISpecialIndicatorPlugin>> s_registry =
        new Dictionary<string, Func<ISpecialIndicatorPlugin>>(StringComparer.Ordinal)
        {
            [IndicatorIds.Trend9ZhuanIndicatorId] = () => new Trend9ZhuanPlugin(),
            [IndicatorIds.TrendVolumeIndicatorId] = () => new TrendVolumePlugin(),
            [IndicatorIds.TrendPositionIndicatorId] = () => new TrendPositionPlugin(),
            [IndicatorIds.TrendBigVolumeIndicatorId] = () => new TrendBigVolumePlugin(),
            [IndicatorIds.TrendYesterdayVolumeIndicatorId] = () => new TrendYesterdayVolumePlugin(),
            [IndicatorIds.TrendBeatIndicatorId] = () => new TrendBeatPlugin(),
            [IndicatorIds.TrendFutureQZXVolumeIndicatorId] = () => new TrendFutureQZXVolumePlugin(),

            [IndicatorIds.Candle9ZhuanIndicatorId] = () => new Candle9ZhuanPlugin(),
            [IndicatorIds.CandlePositionIndicatorId] = () => new CandlePositionPlugin(),
            [IndicatorIds.CandleCommodityIndicatorId] = () => new CandleCommodityPlugin(),
            [IndicatorIds.CandleWuXianPuIndicatorId] = () => new CandleWuxianpuPlugin(),
            [IndicatorIds.CandleBasisIndicatorId] = () => new CandleBasisPlugin(),
            [IndicatorIds.CandleVIXIndicatorId] = () => new CandleVixPlugin(),
            [IndicatorIds.CandleFutureQZXIndicatorId] = () => new CandleFutureQZXPlugin(),
            [IndicatorIds.CandleZLJEIndicatorId] = () => new CandleMainNetAmountPlugin(),
        };

    public ISpecialIndicatorPlugin Create(string indicatorId)
    {
        // Lookup is exact and case-sensitive because of StringComparer.Ordinal; a null id makes
        // Dictionary.TryGetValue throw ArgumentNullException rather than return null.
        if (!s_registry.TryGetValue(indicatorId, out var factory))
        {
            // Unregistered ids give null, so callers must check the result before using it.
            return null;
        }

        // The factory runs on every call, so two Create calls with the same id return two separate
        // plugin objects.
        return factory();
    }

    public bool IsSpecialIndicator(string indicatorId) => s_registry.ContainsKey(indicatorId);

    /// <summary>
    /// Exposes the dictionary's live key collection; it lists the same ids that Create and
    /// IsSpecialIndicator accept.
    /// </summary>
    public static IReadOnlyCollection<string> RegisteredIndicatorIds => s_registry.Keys;
}
