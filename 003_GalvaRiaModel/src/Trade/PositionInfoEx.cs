namespace GalvaRia.Model;

/// <summary>
/// Values of a position that are worked out from quotes and the account.
/// </summary>
public class PositionInfoEx
{
    public decimal LastPrice { get; set; }
    public double FundRatio { get; set; }
    public double PositionRatio { get; set; }
    public double ProfitRatio { get; set; }
    public double ProfitUnit { get; set; }
    public decimal TodayProfit { get; set; }

    public PositionInfoEx DeepCopy() => (PositionInfoEx)MemberwiseClone();
}
