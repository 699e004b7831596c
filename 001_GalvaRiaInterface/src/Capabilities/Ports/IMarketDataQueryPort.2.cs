/*
 * Candle queries for a security. One returns a series snapshot for a period and count. The other
 * returns a list of bars and also takes start and end dates as strings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMarketDataQueryPort
{
    Task<CandleSeriesSnapshot> GetCandleSeriesAsync(Security security,
        string period,
        int count,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CandleBarSnapshot>> GetCandleBarsAsync(Security security,
        string period,
        int count,
        string startDate,
        string endDate,
        CancellationToken cancellationToken = default);
}
