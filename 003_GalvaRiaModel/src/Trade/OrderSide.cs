namespace GalvaRia.Model;

/// <summary>
/// Buy or sell direction of an order or trade.
/// </summary>
public enum OrderSide
{
    Buy,
    Sell,
}
