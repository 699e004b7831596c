/*
 * Estimates buying power for one account over a batch of requests. The side and hedge flag are
 * plain strings given once for the whole batch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMarketBuyingPowerPort
{
    Task<MarketBuyingPowerSnapshot> EstimateAsync(string accountId,
        IReadOnlyList<MarketBuyingPowerRequest> requests,
        string side,
        string hedgeFlag,
        CancellationToken cancellationToken = default);
}
