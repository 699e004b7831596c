namespace GalvaRia.Model;

/// <summary>
/// Result of a bank-futures transfer.
/// </summary>
public enum EntrustStatus
{
    Success,
    Failed,
    Running,
}
