/*
 * Declares the strategy domain's capability descriptors as static read-only properties, each built
 * once with an identifier, display name, domain, risk level, description text, example prompts and
 * a JSON schema of the result shape. All five are marked CapabilityRisk.ReadOnly, and capability
 * classes such as StrategyPaperRunCapability take their descriptor from here.
 */
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Strategy;

/// <summary>
/// 集中声明「策略(strategy)」域的 Capability 描述符。
/// </summary>
internal static class StrategyCapabilityDescriptors
{
    /// <summary>
    /// Generate's schema exposes hypotheses and candidateStrategies arrays. Its description
    /// requires an explicit style value (trend, breakout or reversion) and tells callers that grid
    /// requests can only be approximated as mean reversion.
    /// </summary>
    public static CapabilityDescriptor Generate { get; } = new(
        "strategy_generate",
        "生成策略假设",
        "strategy",
        CapabilityRisk.ReadOnly,
        false,
        "根据研究目标生成策略假设、候选策略和参数空间；只生成可独立审阅的研究设计，不读取行情、不执行回测、不规划或调用其它工具，也不发出交易信号。用户判断方向时必须显式传 style：趋势=trend，突破=breakout，震荡/区间/网格=reversion；不传就默认按趋势生成。回测引擎只有 ma_cross、breakout、rsi_reversion 三个原型，没有网格下单策略，网格类需求只能作为均值回归研究近似。",
        [
            "围绕趋势跟踪生成策略研究假设",
            "生成一个均值回归策略研究方案",
            "看好震荡，用 style=reversion 生成区间策略假设"
        ],
        "{\"type\":\"object\",\"properties\":{\"hypotheses\":{\"type\":\"array\"},\"candidateStrategies\":{\"type\":\"array\"}}}",
        false);

    /// <summary>
    /// The result schema pairs a summary with detailProjection, trades and equityCurve. Per the
    /// description, trades and equity points are only the latest 30 and 120, while summary reflects
    /// the full run.
    /// </summary>
    public static CapabilityDescriptor Backtest { get; } = new(
        "strategy_backtest",
        "策略回测",
        "strategy",
        CapabilityRisk.ReadOnly,
        false,
        "对一个明确合约执行基于历史 K 线的轻量策略回测，支持 ma_cross、breakout、rsi_reversion 等原型；支持 StartDate/EndDate 指定样本窗口（为空时取最近 N 根），研究回放建议用上一交易日截止；summary 使用完整计算结果，明细仅投影最近 30 笔交易和最近 120 个权益点，并通过 detailProjection 声明完整计数。结果是历史样本模拟，不代表未来表现，不执行真实或纸面交易。",
        [
            "回测螺纹主力 MA5/MA20 金叉策略",
            "回测 PVC 主力 120 根日线突破策略"
        ],
        "{\"type\":\"object\",\"properties\":{\"summary\":{\"type\":\"object\"},\"detailProjection\":{\"type\":\"object\"},\"trades\":{\"type\":\"array\"},\"equityCurve\":{\"type\":\"array\"}}}",
        true);

    /// <summary>
    /// The schema carries separate evaluation and result truncation flags plus their counts and
    /// limits. A caller can therefore tell when a grid exceeded the stated budget of 80 evaluated
    /// combinations.
    /// </summary>
    public static CapabilityDescriptor OptimizeParameters { get; } = new(
        "strategy_optimize_parameters",
        "策略参数优化",
        "strategy",
        CapabilityRisk.ReadOnly,
        false,
        "对一个明确合约的策略参数网格做历史样本优化，返回收益、回撤、胜率和交易次数排序；单次最多评估 80 组，topN 最大 80，可读取全部已评估结果。网格超过预算时回包会声明 evaluationTruncated，并要求收窄 parameterGrid；不保证全局最优且必须提示过拟合风险。",
        [
            "优化螺纹主力 MA 交叉参数",
            "比较 PVC 主力不同突破窗口"
        ],
        "{\"type\":\"object\",\"properties\":{\"gridCombinationCount\":{\"type\":\"integer\"},\"testedCount\":{\"type\":\"integer\"},\"evaluationLimit\":{\"type\":\"integer\"},\"evaluationTruncated\":{\"type\":\"boolean\"},\"returnedCount\":{\"type\":\"integer\"},\"resultLimit\":{\"type\":\"integer\"},\"resultTruncated\":{\"type\":\"boolean\"},\"continuation\":{\"type\":\"array\"},\"items\":{\"type\":\"array\"},\"best\":{\"type\":\"object\"}}}",
        true);

    /// <summary>
    /// Describes the single-shot signal computed by StrategyPaperRunCapability. The schema's
    /// signal, reason and state fields match the anonymous object that capability returns.
    /// </summary>
    public static CapabilityDescriptor PaperRun { get; } = new(
        "strategy_paper_run",
        "策略纸面运行",
        "strategy",
        CapabilityRisk.ReadOnly,
        false,
        "基于一个明确合约的最近历史窗口计算一次纸面信号、状态和触发原因；不会创建订单、持续监控或连接真实交易。",
        [
            "用 MA5/MA20 对螺纹主力跑一次纸面信号",
            "查看 PVC 主力当前突破策略信号"
        ],
        "{\"type\":\"object\",\"properties\":{\"signal\":{\"type\":\"string\"},\"reason\":{\"type\":\"string\"},\"state\":{\"type\":\"object\"}}}",
        true);

    /// <summary>
    /// Unlike the other four, this identifier uses a dot and hyphen instead of underscores. The
    /// call also omits the final argument that the other descriptors pass.
    /// </summary>
    public static CapabilityDescriptor ResearchWorkflow { get; } = new(
        "strategy.research-workflow",
        "策略研究闭环",
        "strategy",
        CapabilityRisk.ReadOnly,
        false,
        "生成包含假设、选池、回测、参数优化、纸面运行和复盘的研究计划；只返回计划和评估指标，不自动执行计划中的子工具，也不产生交易。",
        ["围绕趋势跟踪生成完整策略研究闭环", "为铁矿主力设计从筛选到回测的研究流程"],
        "{\"type\":\"object\",\"properties\":{\"workflow\":{\"type\":\"array\"},\"toolPlan\":{\"type\":\"array\"},\"evaluationMetrics\":{\"type\":\"array\"}}}");
}
