namespace GalvaRia.Model;

/// <summary>
/// Result of an account login to the condition-order gateway.
/// </summary>
public class ConditionAccountLoginResult
{
    public ulong InvestorKey { get; set; }
    public string TradeToken { get; set; }
}
