namespace GalvaRia.Model;

/// <summary>
/// Session information of a logged-in trade account.
/// </summary>
public class TradeLoginInfo
{
    public string SessionID { get; set; }
    public DateTime LoginTime { get; set; }
    public DateTime TradingDay { get; set; }
}
