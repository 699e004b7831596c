/*
 * Searches a parameter grid for one strategy on one security. It resolves the security, fetches
 * the latest bars with no date range, and expands the grid string into parameter strings. It
 * backtests at most the first 80 of them with fixed capital and fee, so that scores can be
 * compared. Results are ranked by a combined score and cut to the requested top N. Bar count and
 * top N are clamped rather than rejected. The response reports how many sets existed, how many
 * were evaluated and how many are returned, so callers can tell when the grid or the list was cut.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Strategy;
using Security = GalvaRia.Model.Security;

public sealed class StrategyOptimizeParametersCapabilityRequest
{
    public string? Keyword { get; set; }
    public string? Code { get; set; }
    public string? Market { get; set; }
    public string Strategy { get; set; } = "ma_cross";
    public string ParameterGrid { get; set; } = "fast=3|5|8|10;slow=20|30|60";
    public string Period { get; set; } = "1d";
    public int Count { get; set; } = 120;
    /// <summary>
    /// The Range attribute states the bounds, and ExecuteAsync also clamps the value to 1–80
    /// itself.
    /// </summary>
    [Description("返回评分最高的已评估参数组数，默认 10，最大 80；80 等于单次评估预算，可读取全部已评估结果")]
    [DefaultValue(10)] [Range(1, 80)] public int TopN { get; set; } = 10;
}

public sealed class StrategyOptimizeParametersCapability(ISecurityResolverPort securityResolverPort, IMarketDataQueryPort marketDataQueryPort) : ClientCapabilityBase<StrategyOptimizeParametersCapabilityRequest>
{
    public override CapabilityDescriptor Descriptor { get; } = StrategyCapabilityDescriptors.OptimizeParameters;

    public override async Task<CapabilityResult> ExecuteAsync(
        StrategyOptimizeParametersCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolved = await securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
            cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail("security_not_found", "没有找到可优化的目标合约");
        }

        // Unlike the backtest capability, the count is clamped into 30–500 instead of failing.
        // Null dates request the most recent bars.
        var bars = await marketDataQueryPort.GetCandleBarsAsync(
            resolved.Security,
            request.Period,
            StrategyCapabilityMath.Clamp(request.Count, 30, 500),
            null,
            null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (bars is null || bars.Count < 30) return CapabilityResult.Fail("candle_unavailable", "参数优化至少需要 30 根 K 线数据");

        // The strategy name is not validated here. An unknown strategy or an unparsable grid shows
        // up as an empty set list, which is reported as parameter_grid_invalid.
        var generated = StrategyCapabilityMath.BuildParameterSets(request.Strategy, request.ParameterGrid);
        // The first 80 sets are kept in generated order. For example, a grid yielding 100 sets
        // evaluates 80 of them and reports truncated with the narrow_parameter_grid continuation.
        var evaluated = generated.Take(80).ToList();
        if (evaluated.Count == 0) return CapabilityResult.Fail("parameter_grid_invalid", "没有解析到有效参数组合");
        var evaluatedResults = evaluated.Select(parameters =>
        {
            // Fixed capital of 1,000,000 and fee 0.0001 keep the scores comparable across calls.
            var result = StrategyCapabilityMath.RunStrategyBacktest(bars, request.Strategy, parameters, 1_000_000, 0.0001);
            return new
            {
                parameters,
                returnPercent = result.ReturnPercent,
                maxDrawdownPercent = result.MaxDrawdownPercent,
                winRatePercent = result.WinRatePercent,
                tradeCount = result.Trades.Count,
                score = result.ReturnPercent - Math.Abs(result.MaxDrawdownPercent) * 0.7 + result.WinRatePercent * 0.05
            };
        })
            .OrderByDescending(item => item.score)
            .ThenBy(item => item.parameters, StringComparer.Ordinal)
            .ToArray();
        var resultCount = StrategyCapabilityMath.Clamp(request.TopN, 1, 80);
        var results = evaluatedResults.Take(resultCount).ToArray();
        // At least one set was evaluated and resultCount is at least 1, so best is always the same
        // entry as results[0].
        var best = evaluatedResults.FirstOrDefault();
        bool effectiveGridTruncated = generated.Count > evaluated.Count;
        return CapabilityResult.Ok(
            $"参数网格共 {generated.Count} 组，已评估 {evaluated.Count} 组，返回 Top{results.Length}",
            new
            {
                code = resolved.Security.Code.ToString(),
                market = resolved.Security.Market.ToString(),
                strategy = StrategyCapabilityMath.NormalizeStrategyName(request.Strategy),
                request.Period,
                totalParameterSets = generated.Count,
                evaluatedParameterSets = evaluated.Count,
                maxParameterSetsPerCall = 80,
                truncated = effectiveGridTruncated,
                returnedResults = results.Length,
                topN = resultCount,
                resultTruncated = results.Length < evaluatedResults.Length,
                continuation = effectiveGridTruncated ? new[] { "narrow_parameter_grid" } : Array.Empty<string>(),
                best,
                results
            });
    }
}
