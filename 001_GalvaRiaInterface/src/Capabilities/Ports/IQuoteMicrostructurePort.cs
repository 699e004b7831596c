/*
 * Five order-book and trade-flow queries for one security: bid/ask levels, trade history,
 * big-order buckets, and price-volume distribution and statistics. Each takes the same
 * QuoteDataQueryOptions and returns a QuoteDataEnvelope that pairs a summary type with its row
 * type, so callers can handle all five the same way.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IQuoteMicrostructurePort
{
    /// <summary>
    /// Bid/ask rows come as QuoteBidAskLevel and big-order rows as QuoteBigOrderBucket. The other
    /// three calls use *Detail row types.
    /// </summary>
    Task<QuoteDataEnvelope<QuoteBidAskSummary, QuoteBidAskLevel>> GetBidAskAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<QuoteTradeHistorySummary, QuoteTradeHistoryDetail>> GetTradeHistoryAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<QuoteBigOrderSummary, QuoteBigOrderBucket>> GetBigOrdersAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The two price-volume queries are separate calls with separate summary and detail types, even
    /// though their names differ only in the last word.
    /// </summary>
    Task<QuoteDataEnvelope<QuotePriceVolumeDistributionSummary, QuotePriceVolumeDistributionDetail>>
        GetPriceVolumeDistributionAsync(
            Security security,
            QuoteDataQueryOptions options,
            CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<QuotePriceVolumeStatisticsSummary, QuotePriceVolumeStatisticsDetail>>
        GetPriceVolumeStatisticsAsync(
            Security security,
            QuoteDataQueryOptions options,
            CancellationToken cancellationToken = default);
}
