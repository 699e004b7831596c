/*
 * Fetches realtime snapshots for a batch of securities, taking the same security snapshot type
 * that the universe port returns.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMarketRealtimeQuotePort
{
    Task<IReadOnlyList<MarketRealtimeSnapshot>> GetSnapshotsAsync(
        IReadOnlyList<MarketSecuritySnapshot> securities,
        CancellationToken cancellationToken = default);
}
