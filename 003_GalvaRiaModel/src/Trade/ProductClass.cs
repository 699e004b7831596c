namespace GalvaRia.Model;

/// <summary>
/// Product class of a contract. All is the query filter for every class.
/// </summary>
public enum ProductClass
{
    None,
    Futures,
    Option,
    Arbitrage,
    Stock,
    StockOption,
    All,
    IndexFuture,
    Index,
    ForeignFuture,
    Fund,
    Bond,
    // Algorithmic spread orders; the trade lists leave them out under All.
    SpreadAlgo,
}
