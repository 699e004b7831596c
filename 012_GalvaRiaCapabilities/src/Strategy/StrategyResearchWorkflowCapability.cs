/*
 * Builds a fixed research plan for a strategy goal without calling any port or running any tool,
 * then returns it as an already completed task. The candidate strategy list drives the plan. It is
 * parsed from the request or defaulted, then fanned out into the backtest and optimize tool
 * entries, while the paper-run entry takes only its first element. Request fields are copied into
 * the plan as given.
 */
using GalvaRia.Interface.Capabilities;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace GalvaRia.Capabilities.Strategy
{
	public sealed class StrategyResearchWorkflowCapability : ClientCapabilityBase<StrategyResearchWorkflowCapabilityRequest>
	{
		public override CapabilityDescriptor Descriptor { get; } = StrategyCapabilityDescriptors.ResearchWorkflow;
		public override Task<CapabilityResult> ExecuteAsync(StrategyResearchWorkflowCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
		{
			string[] candidates = StrategyCapabilityMath.ParseCsv(request.CandidateStrategies);
			// An empty parse falls back to three built-in prototypes, which keeps candidates
			// non-empty for the candidates[0] access in the plan.
			if (candidates.Length == 0)
			{
				candidates = new string[3] { "ma_cross", "breakout", "rsi_reversion" };
			}

			object[] workflow = new object[6]
			{
				new
				{
					step = "hypothesis",
					action = "生成策略假设与参数空间",
					outputs = "候选策略、变量、失败条件"
				},
				new
				{
					step = "universe",
					action = "从合约池中筛选可研究标的",
					outputs = "候选合约清单与筛选理由"
				},
				new
				{
					step = "backtest",
					action = "对候选策略做基线回测",
					outputs = "收益、回撤、胜率、交易次数、样本数量"
				},
				new
				{
					step = "optimize",
					action = "对表现较好的策略做参数搜索",
					outputs = "参数排行榜与过拟合风险提示"
				},
				new
				{
					step = "paper",
					action = "把候选策略切到纸面运行",
					outputs = "最新信号、触发原因、观察清单"
				},
				new
				{
					step = "review",
					action = "复盘策略表现并生成下一轮实验",
					outputs = "保留/淘汰/改造建议"
				}
			};
			// order fixes the intended call sequence. Entries 3 and 4 hold one argument object per
			// candidate, so three candidates yield three backtest argument sets and three optimize
			// argument sets.
			object[] toolPlan = new object[5]
			{
				new
				{
					order = 1,
					toolName = "strategy_generate",
					arguments = new
					{
						goal = request.Goal,
						universe = request.Universe,
						period = request.Period,
						count = request.Count
					}
				},
				new
				{
					order = 2,
					toolName = "market_factor_select",
					arguments = new
					{
						universe = request.Universe,
						period = request.Period,
						count = request.Count,
						maxContracts = request.MaxContracts
					}
				},
				new
				{
					order = 3,
					toolName = "strategy_backtest",
					arguments = candidates.Select((string strategy) => new
					{
						strategy = strategy,
						period = request.Period,
						count = request.Count
					}).ToArray()
				},
				new
				{
					order = 4,
					toolName = "strategy_optimize_parameters",
					arguments = candidates.Select((string strategy) => new
					{
						strategy = strategy,
						period = request.Period,
						count = request.Count
					}).ToArray()
				},
				new
				{
					order = 5,
					toolName = "strategy_paper_run",
					arguments = new
					{
						strategy = candidates[0],
						period = request.Period
					}
				}
			};
			// The first four names match the fields in the ranking items of the optimize
			// capability.
			string[] evaluationMetrics = new string[7] { "returnPercent", "maxDrawdownPercent", "winRatePercent", "tradeCount", "profitFactor", "signalFreshness", "sampleCount" };
			// candidateStrategies echoes the resolved list, defaults included, so callers can see
			// which strategies were planned.
			return Task.FromResult(CapabilityResult.Ok("已生成 L6 策略研究闭环计划", new
			{
				goal = request.Goal,
				universe = request.Universe,
				period = request.Period,
				count = request.Count,
				candidateStrategies = candidates,
				workflow = workflow,
				toolPlan = toolPlan,
				evaluationMetrics = evaluationMetrics
			}));
		}
	}
}
