namespace GalvaRia.Model.StockConnect;

using System;

/// <summary>
/// Represents one Stock Connect historical asset-trend point.
/// </summary>
/// <param name="Time">Asset snapshot time.</param>
/// <param name="Value">Asset value for the point's channel, or no value when omitted.</param>
public sealed record StockConnectFundPoint(
    DateTimeOffset Time,
    decimal? Value);
