/*
 * Opens the indicator windows (editor, Square, detail, publish) from an owning Window and serves
 * backtest data. Notifying a closed publish window and opening a backtest can be awaited, while
 * the other open calls return void.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace GalvaRia.Interface.Chart
{
    public interface IIndicatorWorkspaceService
    {
        void OpenEditor(IndicatorWorkspaceOpenRequest request);
        void OpenSquare(Window owner);
        void OpenIndicatorDetail(Window owner, string indicatorId, string indicatorType);
        void OpenIndicatorPublish(
            Window owner,
            string indicatorId,
            string type,
            string? title = null);
        Task NotifyIndicatorPublishClosedAsync(string indicatorId);

        Task<IndicatorBacktestNativeData> GetBacktestNativeDataAsync(
            string indicatorId);
        Task OpenBacktestAsync(IndicatorBacktestOpenRequest request);
    }
}
