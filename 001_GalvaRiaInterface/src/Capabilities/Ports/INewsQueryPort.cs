/*
 * Fetches news related to one security, one page at a time, as a summary-plus-items envelope.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface INewsQueryPort
{
    Task<QuoteDataEnvelope<RelatedNewsSummary, RelatedNewsItemSnapshot>> GetRelatedAsync(
        Security security,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);
}
