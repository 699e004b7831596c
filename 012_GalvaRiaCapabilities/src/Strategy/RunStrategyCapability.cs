/*
 * Immutable records describing a strategy's closed trades and points on its equity curve.
 */
namespace GalvaRia.Capabilities.Strategy;

internal sealed record StrategyTrade(
    string EntryTime,
    string ExitTime,
    double EntryPrice,
    double ExitPrice,
    double Pnl,
    double ReturnPercent);

internal sealed record StrategyEquityPoint(
    string DateTime,
    double Equity);
