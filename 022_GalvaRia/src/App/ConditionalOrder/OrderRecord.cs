/*
 * Pairs a sent order's ID with its price and symbol.
 */
using GalvaRia.Model;

namespace App.ConditionalOrder
{
    internal class OrderRecord
    {
        internal string OrderID { get; set; } = null!;
        internal double Price { get; set; }
        internal string Symbol { get; set; } = null!;
    }
}
