/*
 * Describes one tradable contract. It holds its codes, exchange and product class, lot size, price
 * step, margin ratios, order volume limits, lifecycle dates and whether it is trading.
 */
namespace GalvaRia.Model;

/// <summary>
/// A tradable contract as the counter or the code list describes it.
/// </summary>
public class ContractInfo
{
    public string Symbol { get; set; }
    public string Code { get; set; }
    public string DisplayCode { get; set; }
    public string ContractName { get; set; }
    public Exchange_F Exchange { get; set; }
    public string MarketCode { get; set; }
    public string VarietyCode { get; set; }
    public ProductClass ProductClass { get; set; }
    public double Lots { get; set; }
    public double PricStep { get; set; }
    public double LongMarginRatio { get; set; }
    public double ShortMarginRatio { get; set; }
    public int MaxLimitOrderVolume { get; set; }
    public int MinLimitOrderVolume { get; set; }
    /// <summary>
    /// These dates are ints, unlike the string ExpiryDate of CodeModel.
    /// </summary>
    public int CreateDate { get; set; }
    public int OpenDate { get; set; }
    public int ExpireDate { get; set; }
    public int StartDelivDate { get; set; }
    public int EndDelivDate { get; set; }
    public bool IsTrading { get; set; }
}
