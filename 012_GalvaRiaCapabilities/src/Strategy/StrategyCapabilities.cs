/*
 * Defines five request classes for strategy capabilities and implements two capabilities that
 * consume the generate and backtest requests. The generate capability reads from no port. It picks
 * a fixed set of hypotheses from the normalized style and returns them with a static
 * parameter-grid catalogue and a four-step workflow whose first step echoes the request's
 * universe, period, count and topN. The backtest capability resolves a security through the
 * resolver port, loads candle bars through the market-data port and stops when fewer than 30 bars
 * come back. It then hands the bars to StrategyCapabilityMath for the backtest, the message and
 * the projections.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Contracts;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Capabilities.Strategy
{
    /// <summary>
    /// Input for StrategyGenerateCapability. Goal is only echoed into the payload, while Universe,
    /// Period, Count and TopN are copied into the first workflow step's arguments.
    /// </summary>
    public sealed class StrategyGenerateCapabilityRequest
    {
        public string? Goal { get; set; }

        public string Universe { get; set; } = "main";

        /// <summary>
        /// Passed through NormalizeStrategyStyle. Only the results "breakout" and "reversion" have
        /// their own hypothesis sets, and any other value gets the three trend-style entries.
        /// </summary>
        public string Style { get; set; } = "trend";

        public string Period { get; set; } = "1d";

        public int Count { get; set; } = 100;

        public int TopN { get; set; } = 5;
    }

    /// <summary>
    /// Input for StrategyBacktestCapability. Keyword, Code and Market go to the security resolver,
    /// and the remaining properties drive bar loading and the backtest.
    /// </summary>
    public sealed class StrategyBacktestCapabilityRequest
    {
        public string? Keyword { get; set; }

        public string? Code { get; set; }

        public string? Market { get; set; }

        public string Strategy { get; set; } = "ma_cross";

        /// <summary>
        /// Comma-separated values handed as a string to RunStrategyBacktest, and also echoed
        /// verbatim in the message and payload.
        /// </summary>
        public string Parameters { get; set; } = "5,20";

        public string Period { get; set; } = "1d";

        /// <summary>
        /// Requested bar count, which ExecuteAsync passes through StrategyCapabilityMath.Clamp with
        /// limits 30 and 500 before asking for bars.
        /// </summary>
        public int Count { get; set; } = 120;

        public double InitialCapital { get; set; } = 1000000;

        /// <summary>
        /// Passed unchanged to RunStrategyBacktest together with InitialCapital.
        /// </summary>
        public double FeeRate { get; set; } = 0.0001;
    }

    public sealed class StrategyOptimizeParametersCapabilityRequest
    {
        public string? Keyword { get; set; }

        public string? Code { get; set; }

        public string? Market { get; set; }

        public string Strategy { get; set; } = "ma_cross";

        /// <summary>
        /// Grid syntax as the default shows it: semicolons separate parameters and pipes separate
        /// candidate values. This default lists four fast and three slow values, twelve pairings if
        /// every combination is tried.
        /// </summary>
        public string ParameterGrid { get; set; } = "fast=3|5|8|10;slow=20|30|60";

        public string Period { get; set; } = "1d";

        public int Count { get; set; } = 120;

        public int TopN { get; set; } = 10;
    }

    public sealed class StrategyPaperRunCapabilityRequest
    {
        public string? Keyword { get; set; }

        public string? Code { get; set; }

        public string? Market { get; set; }

        public string Strategy { get; set; } = "ma_cross";

        public string Parameters { get; set; } = "5,20";

        public string Period { get; set; } = "1d";

        public int Count { get; set; } = 120;
    }

    public sealed class StrategyResearchWorkflowCapabilityRequest
    {
        public string? Goal { get; set; }

        public string Universe { get; set; } = "main";

        public string Period { get; set; } = "1d";

        public int Count { get; set; } = 100;

        public int MaxContracts { get; set; } = 30;

        /// <summary>
        /// Comma-separated strategy keys; the defaults are the same three keys catalogued in the
        /// generate capability's parameterGrid.
        /// </summary>
        public string CandidateStrategies { get; set; } = "ma_cross,breakout,rsi_reversion";
    }

    /// <summary>
    /// Builds a static research plan, so the result depends only on the request and no dependency
    /// is injected.
    /// </summary>
    public sealed class StrategyGenerateCapability : ClientCapabilityBase<StrategyGenerateCapabilityRequest>
    {
        public override CapabilityDescriptor Descriptor { get; } = StrategyCapabilityDescriptors.Generate;

        public override Task<CapabilityResult> ExecuteAsync(
            StrategyGenerateCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // The normalized style chooses the hypothesis set below and also replaces the raw
            // request value in the message and payload.
            string style = StrategyCapabilityMath.NormalizeStrategyStyle(request.Style);
            // Each hypothesis pairs a strategy key with a parameters string in the same comma form
            // as the backtest request. The fallback branch yields 3 entries, and the "breakout"
            // and "reversion" branches yield 2 each.
            object[] hypotheses = style switch
            {
                "breakout" => new object[]
                {
                    new { title = "放量突破延续", rationale = "价格突破近期高点且成交量放大后，短周期惯性可能延续。", strategy = "breakout", parameters = "20,10" },
                    new { title = "突破后回踩确认", rationale = "突破后不跌回关键均线，说明趋势承接较强。", strategy = "ma_cross", parameters = "5,20" }
                },
                "reversion" => new object[]
                {
                    new { title = "RSI 超卖反转", rationale = "短期快速下跌导致 RSI 进入超卖区，价格可能向均值修复。", strategy = "rsi_reversion", parameters = "14,30,60" },
                    new { title = "弱趋势均值回归", rationale = "波动率收敛且偏离均线较大时，价格可能回归均线。", strategy = "ma_cross", parameters = "3,10" }
                },
                _ => new object[]
                {
                    new { title = "均线趋势跟随", rationale = "短均线上穿长均线代表趋势动量增强，适合趋势品种。", strategy = "ma_cross", parameters = "5,20" },
                    new { title = "中周期趋势过滤", rationale = "用更慢均线过滤噪声，减少震荡区间误触发。", strategy = "ma_cross", parameters = "10,30" },
                    new { title = "通道突破", rationale = "收盘价突破过去 N 根高点后，趋势可能进入扩张阶段。", strategy = "breakout", parameters = "20,10" }
                }
            };

            // Same catalogue for every style; the ma_cross defaultGrid equals the optimize
            // request's default ParameterGrid.
            object[] parameterGrid = new object[]
            {
                new { strategy = "ma_cross", title = "均线交叉趋势策略", defaultGrid = "fast=3|5|8|10;slow=20|30|60" },
                new { strategy = "breakout", title = "N 周期高低点通道突破策略", defaultGrid = "window=10|20|40;exit=5|10|20" },
                new { strategy = "rsi_reversion", title = "RSI 超买超卖均值回归策略", defaultGrid = "period=10|14|20;lower=25|30|35;upper=55|60|70" }
            };

            // Step 2 always suggests ma_cross with "5,20" whatever the style. Step 3 suggests a
            // narrower grid than the optimize request default, leaving out fast=10, and step 4
            // carries no arguments.
            object[] workflow = new object[]
            {
                new { step = 1, capability = "market.factor-select", purpose = "根据目标先筛选候选合约池", arguments = new { universe = request.Universe, period = request.Period, count = request.Count, topN = request.TopN } },
                new { step = 2, capability = "strategy.backtest", purpose = "对候选策略做单合约回测", arguments = new { strategy = "ma_cross", parameters = "5,20", period = request.Period, count = request.Count } },
                new { step = 3, capability = "strategy.optimize-parameters", purpose = "对表现较好的策略做参数网格搜索", arguments = new { strategy = "ma_cross", parameterGrid = "fast=3|5|8;slow=20|30|60" } },
                new { step = 4, capability = "strategy.paper-run", purpose = "把最优参数切到纸面运行，持续观察信号稳定性" }
            };

            // All work is synchronous, so the result is wrapped in a completed task. The count in
            // the message follows hypotheses.Length, for example 3 for the trend fallback.
            return Task.FromResult(CapabilityResult.Ok(
                $"已生成 {style} 策略研究假设 {hypotheses.Length} 条",
                new
                {
                    goal = request.Goal,
                    universe = request.Universe,
                    style,
                    period = request.Period,
                    hypotheses,
                    parameterGrid,
                    workflow
                }));
        }
    }

    public sealed class StrategyBacktestCapability : ClientCapabilityBase<StrategyBacktestCapabilityRequest>
    {
        /// <summary>
        /// Turns Keyword, Code and Market into a Security, and is checked before any bar request is
        /// made.
        /// </summary>
        private readonly ISecurityResolverPort _securityResolverPort;
        private readonly IMarketDataQueryPort _marketDataQueryPort;

        public override CapabilityDescriptor Descriptor { get; } = StrategyCapabilityDescriptors.Backtest;

        public StrategyBacktestCapability(
            ISecurityResolverPort securityResolverPort,
            IMarketDataQueryPort marketDataQueryPort)
        {
            _securityResolverPort = securityResolverPort;
            _marketDataQueryPort = marketDataQueryPort;
        }

        public override async Task<CapabilityResult> ExecuteAsync(
            StrategyBacktestCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(request.Keyword, request.Code, request.Market, allowGenericCommodity: true),
                cancellationToken).ConfigureAwait(false);

            // Both the Success flag and the returned Security are checked. On failure a fixed code
            // and message are returned, not the resolver's own error details.
            if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            {
                return CapabilityResult.Fail("security_not_found", "没有找到可回测的目标合约");
            }

            // The two null arguments are passed as-is. Count goes through Clamp with 30 and 500,
            // so the request asks for between 30 and 500 bars.
            IReadOnlyList<CandleBarSnapshot> bars = await _marketDataQueryPort.GetCandleBarsAsync(
                resolved.Security!,
                request.Period,
                StrategyCapabilityMath.Clamp(request.Count, 30, 500),
                null,
                null,
                cancellationToken).ConfigureAwait(false);

            // The port can return fewer bars than requested, and a null or sub-30 result stops the
            // run before any backtest math.
            if (bars is null || bars.Count < 30)
            {
                return CapabilityResult.Fail("candle_unavailable", "回测至少需要 30 根 K 线数据");
            }

            // The raw Strategy string goes in here, while the payload below reports the normalized
            // name.
            StrategyBacktestResult result = StrategyCapabilityMath.RunStrategyBacktest(
                bars,
                request.Strategy,
                request.Parameters,
                request.InitialCapital,
                request.FeeRate);

            // The payload keeps only the last 30 trades and the last 120 equity points, so even a
            // 500-bar run returns at most those counts. evaluatedBars still reports the full bar
            // count.
            return CapabilityResult.Ok(
                StrategyCapabilityMath.BuildStrategyBacktestMessage(resolved.Security!.Code.ToString(), request.Strategy, request.Parameters, result),
                new
                {
                    code = resolved.Security!.Code.ToString(),
                    market = resolved.Security!.Market.ToString(),
                    strategy = StrategyCapabilityMath.NormalizeStrategyName(request.Strategy),
                    parameters = request.Parameters,
                    period = request.Period,
                    evaluatedBars = bars.Count,
                    result = StrategyCapabilityMath.ProjectBacktestSummary(result),
                    trades = result.Trades.TakeLast(30).Select(StrategyCapabilityMath.ProjectTrade).ToArray(),
                    equityCurve = result.EquityCurve.TakeLast(120).Select(item => new { time = item.DateTime, equity = item.Equity }).ToArray()
                });
        }
    }
}
