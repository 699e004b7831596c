/*
 * Holds the over-price settings section: a base price type, default buy and sell offsets of one
 * tick each, and a list of per-exchange, per-variety overrides that starts empty. Each override
 * row also defaults its buy and sell ticks to one and its names to empty strings.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Business.TradeSettings;

public sealed class TradeOverPriceSettings
{
    public OrderType BasePriceType { get; set; } = OrderType.CounterParty;

    public int DefaultBuyTicks { get; set; } = 1;

    public int DefaultSellTicks { get; set; } = 1;

    public List<TradeVarietyOverPriceSettings> VarietySettings { get; set; } = [];

    public static TradeOverPriceSettings CreateDefault() => new();
}

public sealed class TradeVarietyOverPriceSettings
{
    public string Exchange { get; set; } = string.Empty;

    public string Variety { get; set; } = string.Empty;

    public int BuyTicks { get; set; } = 1;

    public int SellTicks { get; set; } = 1;
}
