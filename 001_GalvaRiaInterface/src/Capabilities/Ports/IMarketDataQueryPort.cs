/*
 * Reads candle data for a security in three forms. These are a research snapshot at a given time
 * and price adjustment, a series for a period limited by count, and a bar list limited by count
 * and by start and end date strings.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMarketDataQueryPort
{
    Task<ResearchCandleSnapshot> GetResearchCandleSnapshotAsync(
        Security security,
        DateTimeOffset asOf,
        ResearchPriceAdjustment adjustment,
        CancellationToken cancellationToken = default);

    Task<CandleSeriesSnapshot> GetCandleSeriesAsync(
        Security security,
        string period,
        int count,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CandleBarSnapshot>> GetCandleBarsAsync(
        Security security,
        string period,
        int count,
        string startDate,
        string endDate,
        CancellationToken cancellationToken = default);
}
