/*
 * Declares records for strategy results: per-trade entry and exit times, prices, profit and return
 * percent, and dated equity values.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Strategy;

internal sealed record StrategyTrade(
    string EntryTime,
    string ExitTime,
    double EntryPrice,
    double ExitPrice,
    double Pnl,
    double ReturnPercent);

internal sealed record StrategyEquityPoint(string DateTime, double Equity);
