/*
 * Interface that opens indicator editor, square, detail, publish and backtest views and fetches
 * backtest data.
 */
using Avalonia.Controls;

namespace GalvaRia.Interface.Chart;

public interface IIndicatorWorkspaceService
{
    void OpenEditor(IndicatorWorkspaceOpenRequest request);

    void OpenSquare(Window owner);

    void OpenIndicatorDetail(Window owner, string indicatorId, string indicatorType);

    void OpenIndicatorPublish(Window owner, string indicatorId, string type, string? title = null);

    Task NotifyIndicatorPublishClosedAsync(string indicatorId);

    Task<IndicatorBacktestNativeData> GetBacktestNativeDataAsync(string indicatorId);

    Task OpenBacktestAsync(IndicatorBacktestOpenRequest request);
}
