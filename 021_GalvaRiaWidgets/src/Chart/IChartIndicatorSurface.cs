/*
 * Chart surface operations that indicator code drives: adding, replacing and removing main-chart
 * formula or special indicators, reading and storing their results, registering plugins and
 * triggering layout or refresh. Add and replace default includeInPriceAxis to true, so callers opt
 * out of axis scaling.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal interface IChartIndicatorSurface
{
    int DataCount { get; }
    IChartPluginHost? PluginHost { get; }
    SubChartManager SubChartManager { get; }

    void AddMainIndicator(string indicatorId, FormulaEngine engine, bool includeInPriceAxis = true);
    void ReplaceMainIndicator(string indicatorId, FormulaEngine engine, bool includeInPriceAxis = true);
    void RemoveMainIndicator(string indicatorId);
    void UpdateMainIndicatorResult(string indicatorId, FormulaResult result);
    /// <summary>
    /// Nullable return: there may be no stored result for that id.
    /// </summary>
    FormulaResult? GetMainIndicatorResult(string indicatorId);
    void AddMainSpecialIndicator(string indicatorId, ISpecialIndicatorPlugin plugin, bool includeInPriceAxis = true);
    void ReplaceMainSpecialIndicator(string indicatorId, ISpecialIndicatorPlugin plugin, bool includeInPriceAxis = true);
    void RegisterPlugin(IChartPlugin plugin);
    void NotifyLayoutChanged();
    void RefreshIndicators();
    /// <summary>
    /// Nullable result, so callers must handle no result.
    /// </summary>
    FormulaResult? RecalculateEngine(FormulaEngine engine);
}
