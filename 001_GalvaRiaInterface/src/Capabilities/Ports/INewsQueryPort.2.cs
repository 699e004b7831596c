/*
 * Fetches one page of news related to a security, as an envelope that pairs a summary with news
 * items.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface INewsQueryPort
{
    Task<QuoteDataEnvelope<RelatedNewsSummary, RelatedNewsItemSnapshot>> GetRelatedAsync(Security security,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);
}
