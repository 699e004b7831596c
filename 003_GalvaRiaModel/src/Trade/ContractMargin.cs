/*
 * Holds a contract's long and short margin rates, each by money and by volume, keyed by symbol and
 * exchange.
 */
namespace GalvaRia.Model;

/// <summary>
/// Margin rates of a contract.
/// </summary>
public class ContractMargin
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public double LongMarginRatioByMoney { get; set; }
    public double LongMarginRatioByVolume { get; set; }
    public double ShortMarginRatioByMoney { get; set; }
    public double ShortMarginRatioByVolume { get; set; }
}
