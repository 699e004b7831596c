/*
 * Builds a funding analysis for one contract. After resolving the target, it fetches the quote
 * summary and then starts five microstructure queries together, each wrapped so that any failure
 * other than cancellation of this token yields null. Missing branches are recorded by name and
 * replaced with zero or null summaries before being merged with the quote into one
 * QuoteFundingSummary. The result is complete only when nothing is missing, and partial otherwise.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;
using Security = GalvaRia.Model.Security;

public sealed class AnalyzeFundingCapability : ClientCapabilityBase<AnalyzeFundingCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteSummaryPort _quoteSummaryPort;
    private readonly IQuoteMicrostructurePort _microstructurePort;
    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.AnalyzeFunding;
    public AnalyzeFundingCapability(ISecurityResolverPort securityResolverPort, IQuoteSummaryPort quoteSummaryPort, IQuoteMicrostructurePort microstructurePort) => (_securityResolverPort, _quoteSummaryPort, _microstructurePort) = (securityResolverPort, quoteSummaryPort, microstructurePort);
    /// <summary>说明：在目标合约解析成功后，组合实时行情、盘口、成交和统计组件生成资金面分析结果；其中各盘口统计分支独立取数，任一分支不可用时仍返回可用分支和缺失字段。</summary>
    public override async Task<CapabilityResult> ExecuteAsync(AnalyzeFundingCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(false);
        // This also fails when the resolver reports success but returns a null or bad security; a
        // null ErrorCode then falls back to security_not_found inside Failure.
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security)) return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        var options = QuoteMicrostructureCapabilityHelpers.ToOptions(request);
        // This call is awaited directly and is not wrapped by SafeGetAsync, so its exceptions
        // propagate. A null result only adds quote_summary to the missing list and leaves the
        // quote fields null.
        var quote = await _quoteSummaryPort.GetSummaryAsync(resolved.Security!, cancellationToken).ConfigureAwait(false);
        // All five tasks start here before any is awaited, so the queries overlap.
        var bidAskTask = SafeGetAsync(() => _microstructurePort.GetBidAskAsync(resolved.Security!, options, cancellationToken), cancellationToken);
        var tradeTask = SafeGetAsync(() => _microstructurePort.GetTradeHistoryAsync(resolved.Security!, options, cancellationToken), cancellationToken);
        var bigOrderTask = SafeGetAsync(() => _microstructurePort.GetBigOrdersAsync(resolved.Security!, options, cancellationToken), cancellationToken);
        var distributionTask = SafeGetAsync(() => _microstructurePort.GetPriceVolumeDistributionAsync(resolved.Security!, options, cancellationToken), cancellationToken);
        var statisticsTask = SafeGetAsync(() => _microstructurePort.GetPriceVolumeStatisticsAsync(resolved.Security!, options, cancellationToken), cancellationToken);
        // SafeGetAsync absorbs all non-cancellation errors, so WhenAll faults only on
        // cancellation. The awaits below just read results from tasks that have already finished.
        await Task.WhenAll(bidAskTask, tradeTask, bigOrderTask, distributionTask, statisticsTask).ConfigureAwait(false);
        var bidAsk = await bidAskTask.ConfigureAwait(false);
        var trade = await tradeTask.ConfigureAwait(false);
        var bigOrders = await bigOrderTask.ConfigureAwait(false);
        var distribution = await distributionTask.ConfigureAwait(false);
        var statistics = await statisticsTask.ConfigureAwait(false);
        // A null envelope adds microstructure_source, so two failed branches add it twice; the
        // Distinct call in the result keeps one copy.
        var missing = new List<string>(); AddMissing(missing, bidAsk); AddMissing(missing, trade); AddMissing(missing, bigOrders); AddMissing(missing, distribution); AddMissing(missing, statistics);
        if (quote is null) missing.Add("quote_summary");
        // These fallbacks stand in for absent branches, so a zero volume or percent in the result
        // can mean the data was missing; the missing list tells which.
        var bidAskSummary = bidAsk?.Summary ?? new QuoteBidAskSummary(0, 0, null);
        var distributionSummary = distribution?.Summary ?? new QuotePriceVolumeDistributionSummary(0, 0, 0, null, null, 0, 0);
        var bigOrderSummary = bigOrders?.Summary ?? new QuoteBigOrderSummary(0, 0, 0, 0, 0, 0, 0);
        var statisticsSummary = statistics?.Summary ?? new QuotePriceVolumeStatisticsSummary(null, null, null, 0, 0, 0, 0, Array.Empty<QuoteTurnoverBucket>());
        // Average prices prefer the statistics branch and fall back to distribution. For example,
        // a null statistics BuyAveragePrice with a distribution value of 100.5 gives 100.5.
        var summary = new QuoteFundingSummary(quote?.LastPrice, quote?.ChangePercent, quote?.Volume, quote?.Position, bidAskSummary.TotalBidVolume, bidAskSummary.TotalAskVolume, bidAskSummary.BidAskImbalancePercent, distributionSummary.BuyVolume, distributionSummary.SellVolume, distributionSummary.BuyPercent, distributionSummary.SellPercent, statisticsSummary.BuyAveragePrice ?? distributionSummary.BuyAveragePrice, statisticsSummary.SellAveragePrice ?? distributionSummary.SellAveragePrice, bigOrderSummary.BigOrderPercent, bigOrderSummary.BigOrderVolumePercent, bigOrderSummary.Threshold, statisticsSummary.Turnover);
        var status = missing.Count == 0 ? "complete" : "partial";
        // The timestamp is local time from DateTimeOffset.Now. Code and market come from the
        // resolved security, and the name is null when the quote is missing.
        var result = new QuoteFundingAnalysisResult(new QuoteSecurityContext(resolved.Security!.Code.ToString(), resolved.Security.Market.ToString(), quote?.Name), DateTimeOffset.Now, status, "quote-summary+bid-ask+trade-history+big-orders+price-volume", summary, missing.Distinct(StringComparer.Ordinal).ToArray(), new[] { "资金面为现有行情组件公式计算的代理指标，不等同于交易所官方净资金流。" });
        return CapabilityResult.Ok("已完成资金面分析", result);
    }
    private static void AddMissing<TSummary, TDetail>(List<string> target, QuoteDataEnvelope<TSummary, TDetail>? data) { if (data is null) { target.Add("microstructure_source"); return; } target.AddRange(data.MissingFields); }
    /// <summary>
    /// The delegate runs inside try, so synchronous throws are caught too. An
    /// OperationCanceledException is rethrown only when this token is cancelled; any other
    /// exception becomes null, including cancellation from another source.
    /// </summary>
    private static async Task<T?> SafeGetAsync<T>(Func<Task<T?>> operation, CancellationToken cancellationToken) where T : class { try { cancellationToken.ThrowIfCancellationRequested(); return await operation().ConfigureAwait(false); } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; } catch { return null; } }
}
