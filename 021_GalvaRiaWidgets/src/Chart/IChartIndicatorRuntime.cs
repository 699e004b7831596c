/*
 * Contract for one attached indicator: its id, optional model and kind flags, attach and detach, a
 * rebuild reporting failure through a message, and async external data refresh.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal interface IChartIndicatorRuntime
{
    string IndicatorId { get; }
    IndicatorModel? Model { get; }
    bool IsMain { get; }
    bool IsSpecialRuntime { get; }

    void Attach();
    void Detach();
    bool TryRebuild(IndicatorModel model, out string errorMessage);
    System.Threading.Tasks.Task RefreshExternalDataAsync(IIndicatorDataFeedContext context, System.Threading.CancellationToken cancellationToken);
}
