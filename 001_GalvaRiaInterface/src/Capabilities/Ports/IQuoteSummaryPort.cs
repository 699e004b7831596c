/*
 * Interface for fetching quote summary snapshots, either for one security or as a dictionary keyed
 * by security for a batch request.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IQuoteSummaryPort
{
    Task<QuoteSummarySnapshot> GetSummaryAsync(
        Security security,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<Security, QuoteSummarySnapshot>> GetSummariesAsync(
        IReadOnlyCollection<Security> securities,
        CancellationToken cancellationToken = default);
}
