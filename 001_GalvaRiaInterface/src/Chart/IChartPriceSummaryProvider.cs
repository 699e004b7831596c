/*
 * Exposes a nullable displayed summary together with the reference price and the average label
 * state.
 */
namespace GalvaRia.Interface.Chart;

/// <summary>
/// 图表价格摘要契约
/// </summary>
public interface IChartPriceSummaryProvider
{
    ChartPriceSummary? DisplayedSummary { get; }
    double ReferencePrice { get; }
    bool IsAverageVisible { get; }
    string AverageLabel { get; }
}
