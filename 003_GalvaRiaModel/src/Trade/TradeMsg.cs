namespace GalvaRia.Model;

/// <summary>
/// Message that a trade adapter pushes; Data holds the payload of the MsgType.
/// </summary>
public class TradeMsg
{
    public TradeMsgType MsgType { get; set; }
    public object Data { get; set; }
    public int MsgID { get; set; }
    public bool IsLast { get; set; }
}
