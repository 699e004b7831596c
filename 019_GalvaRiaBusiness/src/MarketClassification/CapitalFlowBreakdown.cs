namespace GalvaRia.Business.MarketClassification;

/// <summary>
/// 资金流向拆分：主力流入、流出、净流入，以及按单量大小分列的各类资金。缺失的金额为 null。
/// </summary>
public sealed record CapitalFlowBreakdown(
    double? MainInflow,
    double? MainOutflow,
    double? MainNetInflow,
    IReadOnlyList<CapitalFlowCategory> Categories);

/// <summary>
/// 一类单量（特大单、大单、中单、小单）的流入与流出金额。
/// </summary>
public sealed record CapitalFlowCategory(
    string Name,
    double? Inflow,
    double? Outflow)
{
    /// <summary>净流入（流入减流出）；任一金额缺失时为 null。</summary>
    public double? NetInflow => Inflow - Outflow;
}
