namespace GalvaRia.Model.StockAnalysis;

using System;
using System.Collections.Generic;

/// <summary>
/// Represents the latest Futunn fund holding list with its provider-stamped report date.
/// </summary>
/// <param name="UpdateDate">Date stamped by Futunn, or no value when the holdings date is unknown.</param>
/// <param name="Stocks">Security metadata for known holdings.</param>
public sealed record FundStockHoldingsSnapshot(
    DateOnly? UpdateDate,
    IReadOnlyList<Security> Stocks);
