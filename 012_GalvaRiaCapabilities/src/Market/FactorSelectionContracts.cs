using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// 多因子筛选条件。
/// </summary>
internal sealed record FactorCondition(
    string Field,
    string Op,
    object? Value,
    object? Value2);

/// <summary>
/// 多因子筛选命中项。
/// </summary>
internal sealed record FactorSelectionItem(
    MarketSecuritySnapshot Info,
    Dictionary<string, object?> Values,
    List<string> Reasons,
    double Score);
