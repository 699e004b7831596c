using GalvaRia.Model;

namespace GalvaRia.TradeCenter;

/// <summary>
/// One pending order taken into a two-key (一键两平) action, or one order to send in its place:
/// the pending order's ID, price, volume, offset, time and hedge flag.
/// </summary>
public class TwoKeyTradeArgs
{
    public string OrderID { get; set; } = string.Empty;

    public double Price { get; set; }

    public int Volume { get; set; }

    public Offset Offset { get; set; }

    public DateTime OrderTime { get; set; }

    public HedgeFlag HedgeFlag { get; set; }
}
