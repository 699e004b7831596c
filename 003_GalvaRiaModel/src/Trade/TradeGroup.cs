namespace GalvaRia.Model;

/// <summary>
/// A group of trade accounts that orders are placed for together.
/// </summary>
public class TradeGroup
{
    public string GroupID { get; set; }
    public string GroupName { get; set; }
    public TradeGroupStrategy OrderStrategy { get; set; }
    public int Sequence { get; set; }
    public DateTime CreateTime { get; set; }
}
