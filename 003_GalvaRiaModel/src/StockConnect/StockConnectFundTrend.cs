namespace GalvaRia.Model.StockConnect;

using System;
using System.Collections.Generic;

/// <summary>
/// Represents historical channel asset values for one trade day.
/// </summary>
/// <param name="Date">Trade date of the snapshot payload.</param>
/// <param name="Series">Historical asset points keyed by Stock Connect channel.</param>
public sealed record StockConnectFundTrend(
    DateOnly Date,
    IReadOnlyDictionary<StockConnectChannel, IReadOnlyList<StockConnectFundPoint>> Series);
