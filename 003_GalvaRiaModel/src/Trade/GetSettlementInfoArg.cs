namespace GalvaRia.Model;

/// <summary>
/// Query of the settlement statement of a trading day.
/// </summary>
public class GetSettlementInfoArg
{
    public int TradingDay { get; set; }
}
