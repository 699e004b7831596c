namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Result types of IFuturesReadPort and IFuturesBasisReadPort. Nothing reads their fields yet, so
/// they carry none.
/// </summary>
public sealed record FuturesContractSummary;

public sealed record FuturesContractRankItem;

public sealed record FuturesBasisDistribution;
