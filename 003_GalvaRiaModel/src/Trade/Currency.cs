namespace GalvaRia.Model;

/// <summary>
/// Currency of a trading account.
/// </summary>
public enum Currency
{
    CNY,
}
