namespace GalvaRia.Model;

/// <summary>
/// A futures, option or arbitrage variety.
/// </summary>
public class VarietyInfo
{
    public Exchange_F Market { get; set; }
    public string MarketId { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string ExchangeType { get; set; }
    public ProductClass ProductClass { get; set; }
    public double TradeUnit { get; set; }
    public double BidUnit { get; set; }
    public string PriceUnit { get; set; }
    public string UnitName { get; set; }
    public double PriceStep { get; set; }
    public bool IsNightTrading { get; set; }
    public List<TradeTimeSpan> TradeTimeList { get; set; }
}
