/*
 * Host callbacks that indicator runtimes use to add, replace, refresh or remove their pieces.
 * Formula runtimes pass a FormulaEngine; special runtimes pass an ISpecialIndicatorPlugin, with
 * replacement taking both the old and new plugin. Every call carries isMain to pick the target,
 * and headers are managed by separate calls from the runtimes.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal interface IChartIndicatorRuntimeHost
{
    bool HasData { get; }

    void AttachFormulaRuntime(string indicatorId, IndicatorModel model, FormulaEngine engine, bool isMain);
    void ReplaceFormulaRuntime(string indicatorId, IndicatorModel model, FormulaEngine engine, bool isMain);
    void RefreshFormulaRuntime(string indicatorId, FormulaEngine engine, bool isMain);

    void AttachSpecialRuntime(string indicatorId, IndicatorModel model, ISpecialIndicatorPlugin plugin, bool isMain);
    void ReplaceSpecialRuntime(string indicatorId, IndicatorModel model, ISpecialIndicatorPlugin oldPlugin, ISpecialIndicatorPlugin newPlugin, bool isMain);
    /// <summary>
    /// The plugin is nullable, so formula runtimes can be removed through the same call.
    /// </summary>
    void RemoveRuntime(string indicatorId, ISpecialIndicatorPlugin? specialPlugin, bool isMain);

    void AddHeader(string indicatorId, IndicatorModel model, bool isMain);
    void UpdateHeader(string indicatorId, IndicatorModel model, bool isMain);
    void RemoveHeader(string indicatorId, bool isMain);
}
