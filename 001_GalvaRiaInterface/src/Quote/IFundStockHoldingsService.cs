/*
 * Loads a stock holdings snapshot for one fund security, asynchronously and with cancellation.
 */
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;

namespace GalvaRia.Interface.Quote;

public interface IFundStockHoldingsService
{
    Task<FundStockHoldingsSnapshot> GetAsync(Security fund, CancellationToken cancellationToken = default);
}
