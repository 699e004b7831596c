namespace GalvaRia.Model;

/// <summary>
/// Speculation, arbitrage, hedge or market-maker flag of an order or position.
/// </summary>
public enum HedgeFlag
{
    Speculation,
    Arbitrage,
    Hedge,
    MarketMaker,
}
