namespace GalvaRia.Model;

/// <summary>
/// How a trade group splits an order quantity across its accounts.
/// </summary>
public enum TradeGroupStrategy
{
    OrderVol,
    Balance,
    Available,
    Average,
    AccountShare,
    BalancePro,
}
