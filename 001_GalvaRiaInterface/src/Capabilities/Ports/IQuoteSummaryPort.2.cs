/*
 * Asynchronously fetches a summary snapshot of a security's quote.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IQuoteSummaryPort
{
    Task<QuoteSummarySnapshot> GetSummaryAsync(Security security, CancellationToken cancellationToken = default);
}
