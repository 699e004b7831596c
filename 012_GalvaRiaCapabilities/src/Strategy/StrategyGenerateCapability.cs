/*
 * Returns fixed research ideas for a strategy style, without touching market data or ports. The
 * requested style is normalized by StrategyCapabilityMath and then selects one of three hard-coded
 * idea sets, each holding a strategy name and a parameter string in the comma-separated form that
 * the backtest accepts. A constant table of parameter grids for all three strategies is always
 * attached, whatever the style. The result is completed synchronously and wrapped in a finished
 * task, and the request's goal, universe and period are only echoed back.
 */
using GalvaRia.Interface.Capabilities;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Capabilities.Strategy;

public sealed class StrategyGenerateCapabilityRequest
{
    public string? Goal { get; set; }
    public string Universe { get; set; } = "main";
    public string Style { get; set; } = "trend";
    public string Period { get; set; } = "1d";
}

public sealed class StrategyGenerateCapability : ClientCapabilityBase<StrategyGenerateCapabilityRequest>
{
    public override Task<CapabilityResult> ExecuteAsync(
        StrategyGenerateCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        string normalizedStyle = StrategyCapabilityMath.NormalizeStrategyStyle(request.Style);
        // All arms build arrays of anonymous objects with the same property names, order and
        // types, so C# treats them as one type and the switch has a single result type. Any
        // normalized style other than breakout or reversion falls to the three trend ideas, so the
        // count in the message is 2 or 3.
        var ideas = normalizedStyle switch
        {
            "breakout" => new[]
            {
                new
                {
                    title = "放量突破延续",
                    hypothesis = "价格突破近期高点且成交量放大后，短周期惯性可能延续。",
                    strategy = "breakout",
                    parameters = "20,10"
                },
                new
                {
                    title = "突破后回踩确认",
                    hypothesis = "突破后不跌回关键均线，说明趋势承接较强。",
                    strategy = "ma_cross",
                    parameters = "5,20"
                }
            },
            "reversion" => new[]
            {
                new
                {
                    title = "RSI 超卖反转",
                    hypothesis = "短期快速下跌导致 RSI 进入超卖区，价格可能向均值修复。",
                    strategy = "rsi_reversion",
                    parameters = "14,30,60"
                },
                new
                {
                    title = "弱趋势均值回归",
                    hypothesis = "波动率收敛且偏离均线较大时，价格可能回归均线。",
                    strategy = "ma_cross",
                    parameters = "3,10"
                }
            },
            _ => new[]
            {
                new
                {
                    title = "均线趋势跟随",
                    hypothesis = "短均线上穿长均线代表趋势动量增强，适合趋势品种。",
                    strategy = "ma_cross",
                    parameters = "5,20"
                },
                new
                {
                    title = "中周期趋势过滤",
                    hypothesis = "用更慢均线过滤噪声，减少震荡区间误触发。",
                    strategy = "ma_cross",
                    parameters = "10,30"
                },
                new
                {
                    title = "通道突破",
                    hypothesis = "收盘价突破过去 N 根高点后，趋势可能进入扩张阶段。",
                    strategy = "breakout",
                    parameters = "20,10"
                }
            }
        };
        // The grids use the name=value|value;name=value form. The ma_cross entry is identical to
        // the default ParameterGrid of the optimize request, so it can be passed on unchanged.
        var engineRequirements = new[]
        {
            new { strategy = "ma_cross", hypothesis = "均线交叉趋势策略", parameterGrid = "fast=3|5|8|10;slow=20|30|60" },
            new { strategy = "breakout", hypothesis = "N 周期高低点通道突破策略", parameterGrid = "window=10|20|40;exit=5|10|20" },
            new { strategy = "rsi_reversion", hypothesis = "RSI 超买超卖均值回归策略", parameterGrid = "period=10|14|20;lower=25|30|35;upper=55|60|70" }
        };
        string data = $"已生成 {normalizedStyle} 策略研究假设 {ideas.Length} 条";
        // Trimming and case-insensitive comparison keep cosmetic differences from counting as
        // normalization: for example, " BREAKOUT " against "breakout" gives false. A null or blank
        // style also gives false, whatever default the normalizer chose.
        bool normalized = !string.IsNullOrWhiteSpace(request.Style) && !string.Equals(request.Style.Trim(), normalizedStyle, StringComparison.OrdinalIgnoreCase);
        if (normalized) data += $"（请求风格 {request.Style} 已归一为 {normalizedStyle}）";
        return Task.FromResult(CapabilityResult.Ok(data, new
        {
            request.Goal,
            request.Universe,
            normalizedStyle,
            requestedStyle = request.Style,
            normalized,
            request.Period,
            ideas,
            engineRequirements
        }));
    }

    public override CapabilityDescriptor Descriptor { get; } = StrategyCapabilityDescriptors.Generate;
}
