/*
 * Computes a single paper signal for one contract from its most recent bars and reports how it
 * changed since the previous bar. It resolves the security and fetches a clamped window of bars.
 * It then evaluates the strategy at the last two bar indexes through StrategyCapabilityMath and
 * maps the pair to a position-state label. The result returns both the label and the raw signals.
 */
using GalvaRia.Model;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace GalvaRia.Capabilities.Strategy
{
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

		public override async Task<CapabilityResult> ExecuteAsync(StrategyPaperRunCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
		{
			SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (!resolved.Success || resolved.Security.IsNullOrBad())
			{
				return CapabilityResult.Fail("security_not_found", "没有找到可纸面运行的目标合约");
			}

			IReadOnlyList<CandleBarSnapshot> bars = await _marketDataQueryPort.GetCandleBarsAsync(resolved.Security, request.Period, StrategyCapabilityMath.Clamp(request.Count, 30, 500), null, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (bars is null || bars.Count < 30)
			{
				return CapabilityResult.Fail("candle_unavailable", "纸面运行至少需要 30 根 K 线数据");
			}

			// The earlier check guarantees at least 30 bars, so both the last index and the one
			// before it are valid.
			int signal = StrategyCapabilityMath.CalculateStrategySignal(bars, request.Strategy, request.Parameters, bars.Count - 1);
			int previousSignal = StrategyCapabilityMath.CalculateStrategySignal(bars, request.Strategy, request.Parameters, bars.Count - 2);
			// Only a positive signal counts as long; zero and negative both read as flat.
			// Examples: previous 0 and current 1 give open-long; previous 1 and current -1 give
			// close-long; both positive give hold-long.
			string state = ((signal > 0) ? ((previousSignal > 0) ? "hold-long" : "open-long") : ((previousSignal <= 0) ? "flat" : "close-long"));
			CandleBarSnapshot latest = bars[bars.Count - 1];
			string reason = StrategyCapabilityMath.BuildPaperRunReason(bars, request.Strategy, request.Parameters, signal, previousSignal);
			// The message shows the raw request.Strategy text, while the payload carries the
			// normalized name.
			return CapabilityResult.Ok($"{resolved.Security.Code} {request.Strategy} 纸面信号: {state}，{reason}", new
			{
				security = resolved.Security.Code.ToString(),
				market = resolved.Security.Market.ToString(),
				strategy = StrategyCapabilityMath.NormalizeStrategyName(request.Strategy),
				parameters = request.Parameters,
				period = request.Period,
				signal = state,
				reason = reason,
				state = new
				{
					latestBar = latest.DateTime,
					latestClose = latest.Close,
					previousSignal = previousSignal,
					currentSignal = signal,
					barCount = bars.Count
				}
			});
		}
	}
}
