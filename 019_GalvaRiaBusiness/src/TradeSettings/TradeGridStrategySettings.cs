/*
 * Holds the grid-strategy settings section: a close price type defaulting to counter-party, two
 * opt-in switches, and a last-test date stored as text that starts empty.
 */
using GalvaRia.Model;

namespace GalvaRia.Business.TradeSettings;

public sealed class TradeGridStrategySettings
{
    public OrderType CloseOrderPriceType { get; set; } = OrderType.CounterParty;

    public bool AutoClosePosition { get; set; }

    public bool ConfirmBeforeStop { get; set; }

    public string LastTestDate { get; set; } = string.Empty;

    public static TradeGridStrategySettings CreateDefault() => new();
}
