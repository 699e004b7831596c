namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// オプションチェーンの母集合サマリを表します。
/// </summary>
public sealed record OptionChainSummary(string TargetCode, string TargetMarket, string TargetName, int TotalContractCount, int ScannedContractCount, int ReturnedContractCount, int CallCount, int PutCount, IReadOnlyList<string> ExpiryDates);
