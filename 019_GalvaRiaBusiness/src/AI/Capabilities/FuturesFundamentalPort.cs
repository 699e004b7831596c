/*
 * Both methods answer at once with a completed task and an Unavailable envelope tagged with this
 * port's source, naming the missing part and one warning; nothing is fetched, and the security
 * only fills the context.
 */
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Fundamental datasets (inventory, supply, demand series) of one futures product. No client
/// service or endpoint here carries these series, so the catalog and every series are reported
/// unavailable rather than filled with guessed values.
/// </summary>
public sealed class FuturesFundamentalPort : IFuturesFundamentalPort
{
    private const string Source = "futures_fundamental";
    private const string UnavailableWarning = "期货基本面数据源暂不可用";

    public Task<FuturesFundamentalCatalog> ListDatasetsAsync(
        Security security,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the result is built, since no other work follows.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new FuturesFundamentalCatalog(
            Context(security),
            DateTimeOffset.Now,
            QuoteDataStatuses.Unavailable,
            Source,
            Array.Empty<FuturesFundamentalDataset>(),
            ["datasets"],
            [UnavailableWarning]));
    }

    public Task<QuoteDataEnvelope<FuturesFundamentalSeriesSummary, FuturesFundamentalSeriesPoint>> GetSeriesAsync(
        Security security,
        string datasetId,
        int maxPoints,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null dataset id is echoed back as empty; every other summary field is empty, null or
        // zero.
        var summary = new FuturesFundamentalSeriesSummary(
            datasetId ?? string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null,
            Array.Empty<FuturesFundamentalMetric>(), 0, 0, string.Empty);
        return Task.FromResult(new QuoteDataEnvelope<FuturesFundamentalSeriesSummary, FuturesFundamentalSeriesPoint>(
            Context(security),
            DateTimeOffset.Now,
            QuoteDataStatuses.Unavailable,
            Source,
            summary,
            Array.Empty<FuturesFundamentalSeriesPoint>(),
            ["series"],
            [UnavailableWarning]));
    }

    /// <summary>
    /// The security name is left null here; only the code and market are filled.
    /// </summary>
    private static QuoteSecurityContext Context(Security security) =>
        new(security.Code.ToString()!, security.Market.ToString(), null!);
}
