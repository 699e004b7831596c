/*
 * Resolves sets of market securities. It handles a named universe filtered by keyword and
 * exchange, the option securities of an exchange, and single code-and-market aliases. Each list
 * call is limited by maxCount.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMarketUniversePort
{
    Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveUniverseAsync(
        string universe,
        int maxCount,
        string keyword,
        string exchange,
        CancellationToken cancellationToken = default);

    Task<MarketSecuritySnapshot> ResolveSecurityAliasAsync(
        string code,
        string market,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveOptionUniverseAsync(
        int maxCount,
        string exchange,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The ranked variant adds a sort metric and direction to the same universe, keyword and
    /// exchange filters.
    /// </summary>
    Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveRankedUniverseAsync(
        string universe,
        int maxCount,
        string sortMetric,
        bool ascending,
        string keyword,
        string exchange,
        CancellationToken cancellationToken = default);
}
