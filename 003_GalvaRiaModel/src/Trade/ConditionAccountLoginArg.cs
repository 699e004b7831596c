/*
 * Carries an investor's credentials and client details for logging in to the condition-order
 * gateway.
 */
namespace GalvaRia.Model;

/// <summary>
/// Account login to the condition-order gateway.
/// </summary>
public class ConditionAccountLoginArg
{
    public string QsId { get; set; }
    public string WtId { get; set; }
    public string ClientId { get; set; }
    public string InvestorId { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// Chooses which counter interface the account logs in through.
    /// </summary>
    public ConditionInterfaceType InterfaceType { get; set; }
    public string CollectInfo { get; set; }
    public string ClientInfo { get; set; }
    public string AccountType { get; set; }
    public bool AutoConfirmSettlement { get; set; }
    public bool SyncPosition { get; set; }
    public string UserProductInfo { get; set; }
}
