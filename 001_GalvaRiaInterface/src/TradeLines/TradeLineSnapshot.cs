/*
 * Immutable record describing one trade line; only kind, security and price are required, and the
 * rest default to empty strings, zero, null or default dates.
 */
namespace GalvaRia.Interface.TradeLines;

using System;

public sealed record TradeLineSnapshot(
    TradeLineKind Kind,
    string Security,
    double Price,
    string AccountKey = "",
    int Quantity = 0,
    string DirectionText = "",
    double? ProfitLoss = null,
    string InstanceKey = "",
    DateTime ModifiedAt = default,
    DateTime CreatedAt = default,
    bool IsSimulatedAccount = false,
    bool? TriggerRising = null,
    string ExecutionStyleText = "",
    string ActionText = "");
