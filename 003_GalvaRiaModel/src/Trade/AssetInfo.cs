/*
 * Holds the fund figures of one trade account in one currency as plain settable values. Nothing
 * here derives one figure from another or checks that the balances add up.
 */
namespace GalvaRia.Model;

/// <summary>
/// Funds of a trade account.
/// </summary>
public class AssetInfo
{
    /// <summary>
    /// The account the figures belong to. AccountID is also kept as a separate string that is not
    /// tied to it.
    /// </summary>
    public BrokerAccount BrokerAccount { get; set; }
    public string AccountID { get; set; }
    public Currency Currency { get; set; }
    public double PreBalance { get; set; }
    public double CurrentBalance { get; set; }
    public double Available { get; set; }
    public double Withdraw { get; set; }
    public double InBalance { get; set; }
    public double OutBalance { get; set; }
    public double Margin { get; set; }
    public double FrozenMargin { get; set; }
    public double FrozenBalance { get; set; }
    public double FrozenCommission { get; set; }
    public double Commission { get; set; }
    public double CloseProfit { get; set; }
    public double DropIncome { get; set; }
    public double Premium { get; set; }
    public double MortgageIn { get; set; }
    public double MortgageOut { get; set; }
    public double MortgageableFund { get; set; }
    public double MortgageAvailable { get; set; }
    public double OptionBalance { get; set; }
    public double MarketValue { get; set; }
}
