namespace GalvaRia.Model.StockConnect;

using System;
using System.Collections.Generic;

/// <summary>
/// Represents one side of Stock Connect fund information and its independent update times.
/// </summary>
/// <param name="Direction">Trading direction represented by this snapshot.</param>
/// <param name="AmountTime">Last balance and turnover update time, or no value when unknown.</param>
/// <param name="StatusTime">Last trading-status update time, or no value when unknown.</param>
/// <param name="Quotes">Known channel quotes for this direction.</param>
public sealed record StockConnectFundSnapshot(
    StockConnectDirection Direction,
    DateTimeOffset? AmountTime,
    DateTimeOffset? StatusTime,
    IReadOnlyList<StockConnectFundQuote> Quotes)
{
    /// <summary>
    /// Gets the quota-balance update time independently tracked from the quote list.
    /// </summary>
    /// <returns>
    /// Last quota-balance update time, or no value when unknown.
    /// </returns>
    public DateTimeOffset? QuotaTime { get; init; }

    /// <summary>
    /// Gets the turnover-only update time independently tracked from the quote list.
    /// </summary>
    /// <returns>
    /// Last turnover update time, or no value when unknown.
    /// </returns>
    public DateTimeOffset? TurnoverTime { get; init; }

    /// <summary>
    /// Gets the cumulative turnover-change update time.
    /// </summary>
    /// <returns>
    /// Last cumulative turnover-change update time, or no value when unknown.
    /// </returns>
    public DateTimeOffset? TurnoverChangeTime { get; init; }
}
