/*
 * Three contracts for chart indicators. The first is a runtime per indicator, carrying its id,
 * model, whether it is main and whether it is special. The second is the chart surface that adds,
 * replaces and removes main indicators and recalculates formula engines. The third is the host
 * that attaches, replaces and removes runtimes and their headers. Formula and special indicators
 * have parallel members throughout, chosen by whether a FormulaEngine or an
 * ISpecialIndicatorPlugin is passed.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal interface IChartIndicatorRuntime
{
    string IndicatorId { get; }
    IndicatorModel Model { get; }
    bool IsMain { get; }
    bool IsSpecialRuntime { get; }
    void Attach();
    void Detach();
    /// <summary>
    /// Returns false on failure, with the reason in errorMessage.
    /// </summary>
    bool TryRebuild(IndicatorModel model, out string errorMessage);
    Task RefreshExternalDataAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken);
}

internal interface IChartIndicatorSurface
{
    int DataCount { get; }
    IChartPluginHost PluginHost { get; }
    SubChartManager SubChartManager { get; }
    /// <summary>
    /// includeInPriceAxis defaults to true on every add and replace member of this interface.
    /// </summary>
    void AddMainIndicator(string indicatorId, FormulaEngine engine, bool includeInPriceAxis = true);
    void ReplaceMainIndicator(string indicatorId, FormulaEngine engine, bool includeInPriceAxis = true);
    void RemoveMainIndicator(string indicatorId);
    void UpdateMainIndicatorResult(string indicatorId, FormulaResult result);
    FormulaResult GetMainIndicatorResult(string indicatorId);
    void AddMainSpecialIndicator(string indicatorId, ISpecialIndicatorPlugin plugin, bool includeInPriceAxis = true);
    void ReplaceMainSpecialIndicator(string indicatorId, ISpecialIndicatorPlugin plugin, bool includeInPriceAxis = true);
    void RegisterPlugin(IChartPlugin plugin);
    void NotifyLayoutChanged();
    void RefreshIndicators();
    FormulaResult RecalculateEngine(FormulaEngine engine);
}

internal interface IChartIndicatorRuntimeHost
{
    bool HasData { get; }
    void AttachFormulaRuntime(string indicatorId, IndicatorModel model, FormulaEngine engine, bool isMain);
    void ReplaceFormulaRuntime(string indicatorId, IndicatorModel model, FormulaEngine engine, bool isMain);
    void RefreshFormulaRuntime(string indicatorId, FormulaEngine engine, bool isMain);
    void AttachSpecialRuntime(string indicatorId, IndicatorModel model, ISpecialIndicatorPlugin plugin, bool isMain);
    /// <summary>
    /// Takes the outgoing and incoming plugins together.
    /// </summary>
    void ReplaceSpecialRuntime(
        string indicatorId,
        IndicatorModel model,
        ISpecialIndicatorPlugin oldPlugin,
        ISpecialIndicatorPlugin newPlugin,
        bool isMain);
    void RemoveRuntime(string indicatorId, ISpecialIndicatorPlugin specialPlugin, bool isMain);
    /// <summary>
    /// Headers are managed apart from runtimes and are keyed by indicator id and the main flag.
    /// </summary>
    void AddHeader(string indicatorId, IndicatorModel model, bool isMain);
    void UpdateHeader(string indicatorId, IndicatorModel model, bool isMain);
    void RemoveHeader(string indicatorId, bool isMain);
}
