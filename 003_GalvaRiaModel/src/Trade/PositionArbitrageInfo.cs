namespace GalvaRia.Model;

/// <summary>
/// Arbitrage (combination) data of a position leg.
/// </summary>
public class PositionArbitrageInfo
{
    public bool HasCombineLeg { get; set; }
    public int ArbitragePosition { get; set; }
    public double FirstLegAvgPrice { get; set; }
    public double SecondLegAvgPrice { get; set; }
    public double PriceDiff { get; set; }

    public PositionArbitrageInfo DeepCopy() => (PositionArbitrageInfo)MemberwiseClone();
}
