namespace GalvaRia.Model;

/// <summary>
/// Price type of an order (how its price is chosen).
/// </summary>
public enum OrderType
{
    Limit,
    Market,
    CounterParty,
    LineUp,
    OverPrice,
    Middle,
    Last,
    AnyPrice,
    FV,
    Best,
    Simple,
    UpDown,
    AckMarket,
}
