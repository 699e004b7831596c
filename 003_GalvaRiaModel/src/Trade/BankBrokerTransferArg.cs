/*
 * Carries the bank, account, both passwords and amount of one transfer. The type has no field for
 * direction.
 */
namespace GalvaRia.Model;

/// <summary>
/// A bank-futures transfer.
/// </summary>
public class BankBrokerTransferArg
{
    public string BankID { get; set; }
    public string BankAccount { get; set; }
    public string BankPassword { get; set; }
    public string FundPassword { get; set; }
    public double TradeAmount { get; set; }
}
