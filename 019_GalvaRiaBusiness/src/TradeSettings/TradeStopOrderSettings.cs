/*
 * Holds the stop-order settings section: loss and profit price types defaulting to counter-party,
 * a text validity, an auto-create switch, the default strategy and ten-tick offsets. BasePrice has
 * no initializer, so it starts at its type's default.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Business.TradeSettings;

public sealed class TradeStopOrderSettings
{
    public LimitStopBasePrice BasePrice { get; set; }

    public OrderType LossOrderPriceType { get; set; } = OrderType.CounterParty;

    public OrderType ProfitOrderPriceType { get; set; } = OrderType.CounterParty;

    public string Validity { get; set; } = "永久有效";

    public bool AutoCreateOnOpen { get; set; }

    public TradeStopStrategy DefaultStrategy { get; set; } = TradeStopStrategy.LimitStopOrder;

    public int DefaultLossTicks { get; set; } = 10;

    public int DefaultProfitTicks { get; set; } = 10;

    public static TradeStopOrderSettings CreateDefault() => new();
}
