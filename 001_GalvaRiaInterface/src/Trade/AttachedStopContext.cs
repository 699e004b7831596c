/*
 * Holds the mutable order settings for an attached stop: account, instrument, price step, open
 * side, volume, order types for each leg, close offset, validity and base price.
 */
namespace GalvaRia.Interface.Trade;

using GalvaRia.Model;
using GalvaRia.Model.Models;

public sealed class AttachedStopContext
{
    public BrokerAccount Account { get; set; }

    public string Symbol { get; set; } = string.Empty;

    public string ExchangeId { get; set; } = string.Empty;

    public bool IsOption { get; set; }

    /// <summary>
    /// Defaults to 1 rather than 0 when a caller leaves it unset.
    /// </summary>
    public double PriceStep { get; set; } = 1;

    public OrderSide OpenSide { get; set; }

    public int Volume { get; set; }

    /// <summary>
    /// The loss and profit legs both start as LIMIT orders and the close offset as CLOSE unless a
    /// caller overrides them.
    /// </summary>
    public OrderType LossOrderType { get; set; } = OrderType.LIMIT;

    public OrderType ProfitOrderType { get; set; } = OrderType.LIMIT;

    public Offset CloseOffset { get; set; } = Offset.CLOSE;

    public int ValidDays { get; set; }

    public LimitStopBasePrice BasePrice { get; set; }
}
