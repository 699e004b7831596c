/*
 * Lists the fundamental datasets available for a futures security. It also fetches one dataset's
 * series, chosen by datasetId and limited by maxPoints, as a summary-plus-points envelope.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IFuturesFundamentalPort
{
    Task<FuturesFundamentalCatalog> ListDatasetsAsync(
        Security security,
        CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<FuturesFundamentalSeriesSummary, FuturesFundamentalSeriesPoint>> GetSeriesAsync(
        Security security,
        string datasetId,
        int maxPoints,
        CancellationToken cancellationToken = default);
}
