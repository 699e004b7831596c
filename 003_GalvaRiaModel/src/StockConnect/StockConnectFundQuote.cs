namespace GalvaRia.Model.StockConnect;


/// <summary>
/// Represents a Stock Connect channel's balance and turnover information.
/// </summary>
/// <param name="Channel">Stock Connect channel.</param>
/// <param name="Turnover">Cumulative turnover.</param>
/// <param name="QuotaBalance">Daily quota balance.</param>
/// <param name="NetInflow">Net inflow.</param>
/// <param name="NetBuy">Net buy.</param>
/// <param name="Buy">Buy amount.</param>
/// <param name="Sell">Sell amount.</param>
/// <param name="TradeStatus">Known trading status code.</param>
/// <param name="StatusMessage">Localized current Stock Connect status message.</param>
public sealed record StockConnectFundQuote(
    StockConnectChannel Channel,
    decimal? Turnover,
    decimal? QuotaBalance,
    decimal? NetInflow,
    decimal? NetBuy,
    decimal? Buy,
    decimal? Sell,
    int? TradeStatus,
    string? StatusMessage)
{
    /// <summary>
    /// Gets the cumulative turnover change supplied by the Futunn detail index.
    /// </summary>
    /// <returns>
    /// Turnover change, or no value when the provider omits it.
    /// </returns>
    public decimal? TurnoverChange { get; init; }

    /// <summary>
    /// Gets whether the Futunn detail index places this quota in the sufficient display range.
    /// </summary>
    /// <returns>
    /// True when the quota is sufficient; otherwise false.
    /// </returns>
    public bool IsQuotaSufficient { get; init; }
}
