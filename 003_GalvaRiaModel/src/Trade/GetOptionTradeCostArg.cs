namespace GalvaRia.Model;

/// <summary>
/// Query of the trade cost of an option.
/// </summary>
public class GetOptionTradeCostArg
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public double InputPrice { get; set; }
}
