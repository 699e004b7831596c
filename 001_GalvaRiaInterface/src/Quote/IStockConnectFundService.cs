/*
 * Provides Stock Connect fund data: a snapshot for a chosen direction, plus date-based trends for
 * southbound flows and for northbound constituents. Each call is asynchronous and cancellable.
 */
using GalvaRia.Model.StockConnect;

namespace GalvaRia.Interface.Quote;

public interface IStockConnectFundService
{
    Task<StockConnectFundSnapshot> GetSnapshotAsync(StockConnectDirection direction, CancellationToken cancellationToken = default);

    Task<StockConnectFundTrend> GetSouthboundTrendAsync(DateOnly date, CancellationToken cancellationToken = default);

    Task<StockConnectFundTrend> GetNorthboundConstituentTrendAsync(DateOnly date, CancellationToken cancellationToken = default);
}
