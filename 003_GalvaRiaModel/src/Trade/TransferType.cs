namespace GalvaRia.Model;

/// <summary>
/// Direction of a bank-futures transfer.
/// </summary>
public enum TransferType
{
    None,
    BankToFuture,
    FutureToBank,
    QueryBalance,
}
