/*
 * Quote detail queries for one security: bid/ask levels, trade history, big orders, price-volume
 * distribution and price-volume statistics. Every method takes the same QuoteDataQueryOptions and
 * returns a QuoteDataEnvelope that pairs a summary type with a detail row type. Callers therefore
 * handle all five results through one generic envelope shape and differ only in the two type
 * arguments.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IQuoteMicrostructurePort
{
    Task<QuoteDataEnvelope<QuoteBidAskSummary, QuoteBidAskLevel>> GetBidAskAsync(Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<QuoteTradeHistorySummary, QuoteTradeHistoryDetail>> GetTradeHistoryAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<QuoteBigOrderSummary, QuoteBigOrderBucket>> GetBigOrdersAsync(Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<QuotePriceVolumeDistributionSummary, QuotePriceVolumeDistributionDetail>>
        GetPriceVolumeDistributionAsync(Security security,
            QuoteDataQueryOptions options,
            CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<QuotePriceVolumeStatisticsSummary, QuotePriceVolumeStatisticsDetail>>
        GetPriceVolumeStatisticsAsync(Security security,
            QuoteDataQueryOptions options,
            CancellationToken cancellationToken = default);
}
