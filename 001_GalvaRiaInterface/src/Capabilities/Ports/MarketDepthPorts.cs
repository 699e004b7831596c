/*
 * Immutable records carrying quote and option-chain data as plain values; nullable doubles mark
 * figures that may be absent.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public sealed record QuoteSummarySnapshot(
    string Name,
    double? LastPrice,
    double? ChangeAmount,
    double? ChangePercent,
    double? Open,
    double? High,
    double? Low,
    double? Volume,
    double? Position,
    double? PreviousClose);

/// <summary>
/// Each row links the option to its target security; the expiry date stays a string.
/// </summary>
public sealed record OptionChainRowSnapshot(
    Security OptionSecurity,
    Security TargetSecurity,
    string Name,
    string OptionType,
    double? Strike,
    double? Latest,
    double? ChangePercent,
    double? Volume,
    double? Position,
    string ExpireDate,
    double? ImpliedVolatility,
    double? Delta,
    double? Gamma,
    double? Rho,
    double? Theta,
    double? Vega);

/// <summary>
/// Counts are stored as given; nothing here ties CallCount plus PutCount to ContractCount.
/// </summary>
public sealed record OptionChainSummary(
    string TargetCode,
    string TargetMarket,
    string TargetName,
    int ContractCount,
    int CallCount,
    int PutCount,
    IReadOnlyList<string> ExpiryDates);
