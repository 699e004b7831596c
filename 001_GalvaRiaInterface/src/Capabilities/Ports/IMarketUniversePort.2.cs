/*
 * Resolves lists of security snapshots in three ways: a named universe narrowed by keyword and
 * exchange, the option universe narrowed by exchange, or a ranked universe ordered by a sort
 * metric in either direction. Each call takes a maxCount for the size of the list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMarketUniversePort
{
    Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveUniverseAsync(string universe,
        int maxCount,
        string keyword,
        string exchange,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveOptionUniverseAsync(int maxCount,
        string exchange,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveRankedUniverseAsync(string universe,
        int maxCount,
        string sortMetric,
        bool ascending,
        string keyword,
        string exchange,
        CancellationToken cancellationToken = default);
}
