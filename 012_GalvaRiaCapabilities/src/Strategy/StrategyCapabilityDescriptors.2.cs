/*
 * Holds the five descriptors of the strategy capability group as static get-only properties, each
 * built once when the type initializes and then shared by reference. Capability classes such as
 * the optimize, paper-run and research-workflow ones point their Descriptor at these instances.
 * Every entry uses the "strategy" category and ReadOnly risk. Its output schema string names the
 * top-level keys that the matching capability puts in its result payload.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
namespace GalvaRia.Capabilities.Strategy;

internal static class StrategyCapabilityDescriptors
{
    
    /// <summary>
    /// The output schema only declares property types and has no required list, so a payload
    /// missing either array still conforms.
    /// </summary>
    public static CapabilityDescriptor Generate { get; } = new CapabilityDescriptor(
        "strategy.generate",
        "生成策略假设",
        "strategy",
        CapabilityRisk.ReadOnly,
        description: "根据研究目标生成策略假设、候选策略、参数空间和后续研究步骤；只生成研究方案，不读取行情执行回测，也不发出交易信号。",
        examples: ["围绕趋势跟踪生成策略研究假设", "生成一个均值回归策略研究方案"],
        outputJsonSchema: "{\"type\":\"object\",\"properties\":{\"hypotheses\":{\"type\":\"array\"},\"candidateStrategies\":{\"type\":\"array\"}}}");


    public static CapabilityDescriptor Backtest { get; } = new CapabilityDescriptor(
        "strategy.backtest",
        "策略回测",
        "strategy",
        CapabilityRisk.ReadOnly,
        description: "对一个明确合约执行基于历史 K 线的轻量策略回测，支持 ma_cross、breakout、rsi_reversion 等原型；结果是历史样本模拟，不代表未来表现，不执行真实或纸面交易。",
        examples: ["回测螺纹主力 MA5/MA20 金叉策略", "回测 PVC 主力 120 根日线突破策略"],
        outputJsonSchema: "{\"type\":\"object\",\"properties\":{\"summary\":{\"type\":\"object\"},\"trades\":{\"type\":\"array\"},\"equityCurve\":{\"type\":\"array\"}}}");


    /// <summary>
    /// The schema keys items and best match the anonymous payload built by
    /// StrategyOptimizeParametersCapability.
    /// </summary>
    public static CapabilityDescriptor OptimizeParameters { get; } = new CapabilityDescriptor(
        "strategy.optimize-parameters",
        "策略参数优化",
        "strategy",
        CapabilityRisk.ReadOnly,
        description: "对一个明确合约的策略参数网格做历史样本优化，返回收益、回撤、胜率和交易次数排序；最多测试受限参数组合，不保证最优且必须提示过拟合风险。",
        examples: ["优化螺纹主力 MA 交叉参数", "比较 PVC 主力不同突破窗口"],
        outputJsonSchema: "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\"},\"best\":{\"type\":\"object\"}}}");


    /// <summary>
    /// signal is declared a string because the paper-run capability puts the derived state label
    /// there, not the numeric signal.
    /// </summary>
    public static CapabilityDescriptor PaperRun { get; } = new CapabilityDescriptor(
        "strategy.paper-run",
        "策略纸面运行",
        "strategy",
        CapabilityRisk.ReadOnly,
        description: "基于一个明确合约的最近历史窗口计算一次纸面信号、状态和触发原因；不会创建订单、持续监控或连接真实交易。",
        examples: ["用 MA5/MA20 对当前合约跑一次纸面信号", "查看 PVC 主力当前突破策略信号"],
        outputJsonSchema: "{\"type\":\"object\",\"properties\":{\"signal\":{\"type\":\"string\"},\"reason\":{\"type\":\"string\"},\"state\":{\"type\":\"object\"}}}");


    /// <summary>
    /// Matches the research-workflow payload, which also carries goal, universe, period, count and
    /// candidateStrategies beyond the three declared keys.
    /// </summary>
    public static CapabilityDescriptor ResearchWorkflow { get; } = new CapabilityDescriptor(
        "strategy.research-workflow",
        "策略研究闭环",
        "strategy",
        CapabilityRisk.ReadOnly,
        description: "生成包含假设、选池、回测、参数优化、纸面运行和复盘的研究计划；只返回计划和评估指标，不自动执行计划中的子工具，也不产生交易。",
        examples: ["围绕趋势跟踪生成完整策略研究闭环", "为铁矿主力设计从筛选到回测的研究流程"],
        outputJsonSchema: "{\"type\":\"object\",\"properties\":{\"workflow\":{\"type\":\"array\"},\"toolPlan\":{\"type\":\"array\"},\"evaluationMetrics\":{\"type\":\"array\"}}}");

}
