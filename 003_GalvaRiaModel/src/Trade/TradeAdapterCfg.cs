namespace GalvaRia.Model;

/// <summary>
/// Connection and login settings that a trade adapter uses. BrokerAccount is the account id text.
/// </summary>
public class TradeAdapterCfg
{
    public string CompanyID { get; set; }
    public string Address { get; set; }
    public string QryAddress { get; set; }
    /// <summary>
    /// No initializer: BackupAddresses is null until set, not an empty list.
    /// </summary>
    public List<string> BackupAddresses { get; set; }
    public string BrokerAccount { get; set; }
    public string Password { get; set; }
    public string PIN { get; set; }
    public string BrokerID { get; set; }
    public string BrokerName { get; set; }
    public string Mac { get; set; }
    public string AppID { get; set; }
    public string AuthCode { get; set; }
    public string AuthFile { get; set; }
    public string EntrustWay { get; set; }
    public string License { get; set; }
    public bool IsInnerUser { get; set; }
    public string InnerUserID { get; set; }
    /// <summary>
    /// Defaults to ProfitAlgorithm.None, the 0 member.
    /// </summary>
    public ProfitAlgorithm ProfitAlgorithm { get; set; }
    /// <summary>
    /// Also null until it is set.
    /// </summary>
    public TradeAdapterCfgEx TradeAdapterCfgEx { get; set; }
}
