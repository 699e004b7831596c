namespace GalvaRia.Model;

/// <summary>
/// Trade cost of an option.
/// </summary>
public class OptionTradeCost
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public double Royalty { get; set; }
    public double FixedMargin { get; set; }
    public double MiniMargin { get; set; }
}
