/*
 * Ranks parameter combinations for one strategy on one contract by backtesting each one over the
 * same historical bars. A request goes through the security resolver port, then the market data
 * port, then StrategyCapabilityMath for grid expansion, backtests and name normalization. Each
 * stage can end early with its own failure code. Results are scored, sorted best first and cut to
 * the requested top count.
 */
using GalvaRia.Model;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace GalvaRia.Capabilities.Strategy
{
	public sealed class StrategyOptimizeParametersCapability : ClientCapabilityBase<StrategyOptimizeParametersCapabilityRequest>
	{
		private readonly ISecurityResolverPort _securityResolverPort;

		private readonly IMarketDataQueryPort _marketDataQueryPort;

		public override CapabilityDescriptor Descriptor { get; } = StrategyCapabilityDescriptors.OptimizeParameters;
		public StrategyOptimizeParametersCapability(ISecurityResolverPort securityResolverPort, IMarketDataQueryPort marketDataQueryPort)
		{
			_securityResolverPort = securityResolverPort;
			_marketDataQueryPort = marketDataQueryPort;
		}

		public override async Task<CapabilityResult> ExecuteAsync(StrategyOptimizeParametersCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
		{
			SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (!resolved.Success || resolved.Security.IsNullOrBad())
			{
				return CapabilityResult.Fail("security_not_found", "没有找到可优化的目标合约");
			}

			// The requested bar count passes through Clamp with bounds 30 and 500 before the
			// query. The bar check below is still needed because the port can return fewer bars or
			// null.
			IReadOnlyList<CandleBarSnapshot> bars = await _marketDataQueryPort.GetCandleBarsAsync(resolved.Security, request.Period, StrategyCapabilityMath.Clamp(request.Count, 30, 500), null, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (bars is null || bars.Count < 30)
			{
				return CapabilityResult.Fail("candle_unavailable", "参数优化至少需要 30 根 K 线数据");
			}

			// At most 80 combinations are kept, and combinations in the result reports this capped
			// count, not the full size of the grid.
			List<string> parameterSets = StrategyCapabilityMath.BuildParameterSets(request.Strategy, request.ParameterGrid).Take(80).ToList();
			if (parameterSets.Count == 0)
			{
				return CapabilityResult.Fail("parameter_grid_invalid", "没有解析到有效参数组合");
			}

			// Every combination runs with the same fixed backtest arguments, so the scores are
			// comparable. Score = return - 0.7 × |drawdown| + 0.05 × win rate. For example, return
			// 12, drawdown -8 and win rate 50 give 12 - 5.6 + 2.5 = 8.9. Math.Abs makes the
			// penalty work whether drawdown is stored as a negative or a positive number.
			var items = (from parameters in parameterSets
				let backtest = StrategyCapabilityMath.RunStrategyBacktest(bars, request.Strategy, parameters, 1000000.0, 0.0001)
				select new
				{
					parameters = parameters,
					returnPercent = backtest.ReturnPercent,
					maxDrawdownPercent = backtest.MaxDrawdownPercent,
					winRatePercent = backtest.WinRatePercent,
					tradeCount = backtest.Trades.Count,
					score = backtest.ReturnPercent - Math.Abs(backtest.MaxDrawdownPercent) * 0.7 + backtest.WinRatePercent * 0.05
				} into item
				orderby item.score descending
				select item).Take(StrategyCapabilityMath.Clamp(request.TopN, 1, 80)).ToArray();
			// best is the highest-scoring item, or null when items is empty.
			object best = items.FirstOrDefault();
			return CapabilityResult.Ok($"已完成 {parameterSets.Count} 组参数优化，返回 Top{items.Length}", new
			{
				security = resolved.Security.Code.ToString(),
				market = resolved.Security.Market.ToString(),
				strategy = StrategyCapabilityMath.NormalizeStrategyName(request.Strategy),
				period = request.Period,
				combinations = parameterSets.Count,
				best = best,
				items = items
			});
		}
	}
}
