using System;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 证券快照投影。
/// </summary>
public sealed record MarketSecuritySnapshot(
    Security Security,
    string Name,
    string MarketCode,
    string DisplayCode,
    string VarietyCode,
    string ProductClass,
    string ProductClassDisplayName,
    bool IsMainContract,
    string TradeCode = "");

/// <summary>
/// 行情摘要快照，包含价格、涨跌、成交与涨跌停等字段。
/// </summary>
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
    double? PreviousClose,
    double? PreviousSettlement,
    double? ChangeReferencePrice,
    string ChangeReferenceKind,
    DateTimeOffset? EffectiveAt = default,
    double? UpperLimit = default,
    double? LowerLimit = default,
    string? PriceLimitStatus = null,
    double? Amount = default);
