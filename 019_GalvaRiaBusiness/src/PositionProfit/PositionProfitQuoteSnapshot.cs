namespace GalvaRia.Business.PositionProfit;

/// <summary>
///     时刻 t 上各标的的分钟 K 收盘价快照（close 字段）。
/// </summary>
public sealed class PositionProfitQuoteSnapshot
{
    public DateTime Time { get; init; }

    /// <summary>
    /// Holds only the symbols that had a usable close at this minute; symbols without one are
    /// absent, not zero.
    /// </summary>
    public IReadOnlyDictionary<string, double> CloseBySymbol { get; init; } = new Dictionary<string, double>();
}
