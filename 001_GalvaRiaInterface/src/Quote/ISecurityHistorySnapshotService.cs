/*
 * Fetches, for one date, a per-security map of per-field nullable doubles, tagged with a source id
 * and cancellable.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Quote;

public interface ISecurityHistorySnapshotService
{
    Task<IReadOnlyDictionary<Security, IReadOnlyDictionary<QuoteField, double?>>> GetAsync(
        DateOnly date,
        IReadOnlyList<Security> securities,
        IReadOnlyList<QuoteField> fields,
        string sourceId,
        CancellationToken cancellationToken = default);
}
