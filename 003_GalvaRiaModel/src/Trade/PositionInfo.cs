namespace GalvaRia.Model;

/// <summary>
/// A position of a trade account in one contract, direction and hedge flag.
/// </summary>
public class PositionInfo
{
    public BrokerAccount BrokerAccount { get; set; }
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public ProductClass ProductClass { get; set; }
    public PosSide PosSide { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public int Position { get; set; }
    public int TodayPositon { get; set; }
    public int TodayEnablePosition { get; set; }
    public int Frozen { get; set; }
    public int TasPosition { get; set; }
    public double TasPositionCost { get; set; }
    public double OpenAvgPrice { get; set; }
    public double HoldAvgPrice { get; set; }
    public double Margin { get; set; }
    public double MarketValue { get; set; }
    public double DropIncome { get; set; }
    public double DropIncomeFloat { get; set; }
    /// <summary>
    /// No initializer: PosArbiInfo stays null until set, unlike the two members below.
    /// </summary>
    public PositionArbitrageInfo PosArbiInfo { get; set; }
    public PositionOptionInfo OptionInfo { get; set; } = new();
    public PositionInfoEx PositionInfoEx { get; set; } = new();

    public PositionInfo DeepCopy()
    {
        // BrokerAccount stays shared with the original. The three nested objects are cloned below,
        // and a null one stays null.
        var copy = (PositionInfo)MemberwiseClone();
        copy.PosArbiInfo = PosArbiInfo?.DeepCopy();
        copy.OptionInfo = OptionInfo?.DeepCopy();
        copy.PositionInfoEx = PositionInfoEx?.DeepCopy();
        return copy;
    }
}
