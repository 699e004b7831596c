namespace GalvaRia.Model;

/// <summary>
/// Token for the CFMMC (margin monitoring center) login of a trade account.
/// </summary>
public class CFMMCTradingAccount
{
    public string BrokerID { get; set; }
    public string ParticipantID { get; set; }
    public string AccountID { get; set; }
    public int KeyID { get; set; }
    public string Token { get; set; }
}
