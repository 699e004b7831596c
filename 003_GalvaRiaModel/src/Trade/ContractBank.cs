namespace GalvaRia.Model;

/// <summary>
/// A bank that is signed to a trade account.
/// </summary>
public class ContractBank
{
    public string BankID { get; set; }
    public string BankName { get; set; }
    public string BankAccount { get; set; }
}
