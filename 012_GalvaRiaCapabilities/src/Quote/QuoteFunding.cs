/*
 * Bundles result records for a funding analysis of a quoted security with three capabilities that
 * fetch market microstructure data: bid/ask depth, trade history and big orders. Each capability
 * follows the same path. It resolves the request's keyword, code and market to a security through
 * the resolver port. It stops with the helper's failure result if that resolution fails. Otherwise
 * it asks the microstructure port for data, passing options built from the same request, and wraps
 * the reply in a success or failure result.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// Summary figures for one security; nullable members may be left null, while the bid/ask totals,
/// buy/sell volumes and percentages and the big-order figures always carry a number.
/// </summary>
public sealed record QuoteFundingSummary(
    double? LastPrice,
    double? ChangePercent,
    double? Volume,
    double? Position,
    double TotalBidVolume,
    double TotalAskVolume,
    double? BidAskImbalancePercent,
    double BuyVolume,
    double SellVolume,
    double BuyPercent,
    double SellPercent,
    double? BuyAveragePrice,
    double? SellAveragePrice,
    double BigOrderPercent,
    double BigOrderVolumePercent,
    double BigOrderThreshold,
    IReadOnlyList<QuoteTurnoverBucket> Turnover);

/// <summary>
/// Pairs the summary with the resolved security, its timestamp, free-text status and source, and
/// lists of missing field names and warnings.
/// </summary>
public sealed record QuoteFundingAnalysisResult(
    QuoteSecurityContext Security,
    DateTimeOffset AsOf,
    string Status,
    string Source,
    QuoteFundingSummary Summary,
    IReadOnlyList<string> MissingFields,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Returns bid/ask depth for a security named in the request.
/// </summary>
public sealed class GetBidAskCapability(
    ISecurityResolverPort securityResolverPort,
    IQuoteMicrostructurePort microstructurePort) : ClientCapabilityBase<GetBidAskCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort = securityResolverPort;
    private readonly IQuoteMicrostructurePort _microstructurePort = microstructurePort;

    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.BidAsk;

    /// <summary>
    /// Resolution must finish before the port call, because the port takes the resolved security
    /// rather than the raw request fields.
    /// </summary>
    public override async Task<CapabilityResult> ExecuteAsync(GetBidAskCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        SecurityResolveResult resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        // Failure is delegated to the shared helper, so all three capabilities report resolution
        // errors the same way.
        if (!resolved.Success) return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        // The null-forgiving operator relies on a successful resolution always carrying a
        // security.
        var data = await _microstructurePort.GetBidAskAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken).ConfigureAwait(false);
        // A null reply from the port becomes the "bid_ask_unavailable" failure code; any non-null
        // object is passed through unchanged as the result payload.
        return data == null ? CapabilityResult.Fail("bid_ask_unavailable", "未能获取买卖盘数据") : CapabilityResult.Ok("已获取买卖盘数据", data);
    }

    /// <summary>
    /// Builds the resolver request from the keyword, code and market fields, with the fourth
    /// argument fixed to true.
    /// </summary>
    private Task<SecurityResolveResult> ResolveAsync(GetBidAskCapabilityRequest request, CancellationToken cancellationToken)
        => _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken);
}

/// <summary>
/// Same resolve-then-fetch flow as the bid/ask capability, but it reads trade history from the
/// port.
/// </summary>
public sealed class GetTradeHistoryCapability(
    ISecurityResolverPort securityResolverPort,
    IQuoteMicrostructurePort microstructurePort) : ClientCapabilityBase<GetTradeHistoryCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort = securityResolverPort;
    private readonly IQuoteMicrostructurePort _microstructurePort = microstructurePort;

    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.TradeHistory;

    public override async Task<CapabilityResult> ExecuteAsync(GetTradeHistoryCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        SecurityResolveResult resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        if (!resolved.Success) return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        var data = await _microstructurePort.GetTradeHistoryAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken).ConfigureAwait(false);
        // A null reply becomes "trade_history_unavailable".
        return data == null ? CapabilityResult.Fail("trade_history_unavailable", "未能获取成交明细") : CapabilityResult.Ok("已获取成交明细", data);
    }

    private Task<SecurityResolveResult> ResolveAsync(GetTradeHistoryCapabilityRequest request, CancellationToken cancellationToken)
        => _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken);
}

/// <summary>
/// Same resolve-then-fetch flow again, here for big-order statistics.
/// </summary>
public sealed class GetBigOrdersCapability(
    ISecurityResolverPort securityResolverPort,
    IQuoteMicrostructurePort microstructurePort) : ClientCapabilityBase<GetBigOrdersCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort = securityResolverPort;
    private readonly IQuoteMicrostructurePort _microstructurePort = microstructurePort;

    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.BigOrders;

    public override async Task<CapabilityResult> ExecuteAsync(GetBigOrdersCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        SecurityResolveResult resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        if (!resolved.Success) return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        var data = await _microstructurePort.GetBigOrdersAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken).ConfigureAwait(false);
        // A null reply becomes "big_orders_unavailable"; otherwise the port's object is returned
        // as the payload.
        return data == null ? CapabilityResult.Fail("big_orders_unavailable", "未能获取大单数据") : CapabilityResult.Ok("已获取大单统计", data);
    }

    private Task<SecurityResolveResult> ResolveAsync(GetBigOrdersCapabilityRequest request, CancellationToken cancellationToken)
        => _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken);
}
