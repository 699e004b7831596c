namespace GalvaRia.Model;

/// <summary>
/// Query of a bank balance.
/// </summary>
public class GetBankBalanceArg
{
    public string BankID { get; set; }
    public string BankAccount { get; set; }
    public string BankPassword { get; set; }
    public string FundPassword { get; set; }
}
