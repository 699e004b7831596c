namespace GalvaRia.Model;

/// <summary>
/// Query of bank-futures transfers.
/// </summary>
public class GetTransferSerialArg
{
    public string BankID { get; set; }
}
