/*
 * Computes one paper-trading signal for a single resolved contract from its recent candles,
 * without placing orders. ExecuteAsync resolves the contract through the security resolver port,
 * then loads candle bars through the market data port. It asks StrategyCapabilityMath for the
 * strategy signal at the last and second-to-last bar and turns that pair into a transition label.
 * Resolution must succeed before candles are requested, and a failure at either step returns
 * CapabilityResult.Fail with its own error code.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Strategy;
using Security = GalvaRia.Model.Security;

public sealed class StrategyPaperRunCapability : ClientCapabilityBase<StrategyPaperRunCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = StrategyCapabilityDescriptors.PaperRun;

    public StrategyPaperRunCapability(ISecurityResolverPort securityResolverPort, IMarketDataQueryPort marketDataQueryPort)
    {
        _securityResolverPort = securityResolverPort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(StrategyPaperRunCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail("security_not_found", "没有找到可纸面运行的目标合约");
        }

        // The requested count goes through Clamp with bounds 30 and 500, and no start or end date
        // is passed.
        var candles = await _marketDataQueryPort.GetCandleBarsAsync(resolved.Security!, request.Period, StrategyCapabilityMath.Clamp(request.Count, 30, 500), null, null, cancellationToken: cancellationToken).ConfigureAwait(false);
        // The port may still return fewer bars than requested, so the actual count is checked.
        // Having at least 30 bars also guarantees that index Count - 2, used below, exists.
        if (candles is null || candles.Count < 30)
        {
            return CapabilityResult.Fail("candle_unavailable", "纸面运行至少需要 30 根 K 线数据");
        }

        // Evaluating the same strategy and parameters at the last two bar indices lets the code
        // detect a change in position between those bars.
        var currentSignal = StrategyCapabilityMath.CalculateStrategySignal(candles, request.Strategy, request.Parameters, candles.Count - 1);
        var previousSignal = StrategyCapabilityMath.CalculateStrategySignal(candles, request.Strategy, request.Parameters, candles.Count - 2);
        // Only a positive value counts as long. For example, previous 1 and current 0 gives
        // close-long, previous 0 and current 1 gives open-long, both positive gives hold-long, and
        // neither gives flat.
        var signal = currentSignal > 0
            ? previousSignal > 0 ? "hold-long" : "open-long"
            : previousSignal > 0 ? "close-long" : "flat";
        var latest = candles[^1];
        var reason = StrategyCapabilityMath.BuildPaperRunReason(candles, request.Strategy, request.Parameters, currentSignal, previousSignal);
        // The text message and the structured payload carry the same signal and reason. The
        // strategy name is echoed in normalized form, while parameters are returned exactly as
        // given.
        return CapabilityResult.Ok($"{resolved.Security!.Code} {request.Strategy} 纸面信号: {signal}，{reason}", new
        {
            code = resolved.Security.Code.ToString(),
            market = resolved.Security.Market.ToString(),
            strategy = StrategyCapabilityMath.NormalizeStrategyName(request.Strategy),
            parameters = request.Parameters,
            period = request.Period,
            signal,
            reason,
            state = new
            {
                latestClose = latest.DateTime,
                close = latest.Close,
                direction = previousSignal,
                position = currentSignal,
                sampleCount = candles.Count
            }
        });
    }
}
