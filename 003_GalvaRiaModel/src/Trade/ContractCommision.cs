/*
 * Holds a contract's commission rates for opening, closing and closing today, each by money and by
 * volume, keyed by symbol and exchange.
 */
namespace GalvaRia.Model;

/// <summary>
/// Commission rates of a contract.
/// </summary>
public class ContractCommision
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public double OpenRatioByMoney { get; set; }
    public double OpenRatioByVolume { get; set; }
    public double CloseRatioByMoney { get; set; }
    public double CloseRatioByVolume { get; set; }
    public double CloseTodayRatioByMoney { get; set; }
    public double CloseTodayRatioByVolume { get; set; }
}
