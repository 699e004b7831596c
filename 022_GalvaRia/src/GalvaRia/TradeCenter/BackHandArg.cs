/*
 * Carries an order ID, a price and a symbol as one settable argument object.
 */
namespace GalvaRia.TradeCenter;

internal class BackHandArg
{
    internal string OrderID { get; set; }
    internal double Price { get; set; }
    internal string Symbol { get; set; }
}
