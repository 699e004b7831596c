/*
 * Defines navigation data: kind and month items keyed by strings, and event args carrying the
 * whole navigation state. That state is the dimension that changed, the kind, an optional month,
 * option type, moneyness, and trade direction, which defaults to Buy.
 */
using System;

namespace GalvaRia.CompositeControl.Option;

public sealed record OptionNavigationKindItem(
    string Key,
    string DisplayText,
    string MarketName = "",
    string ItemText = "") : IOptionNavigationKeyedItem
{
    /// <summary>
    /// Returning DisplayText means anything that renders the item through ToString shows that text
    /// rather than the record's default member listing.
    /// </summary>
    public override string ToString()
    {
        return DisplayText;
    }
}

public sealed record OptionNavigationMonthItem(
    string Key,
    string DisplayText) : IOptionNavigationKeyedItem;

public sealed class OptionNavigationChangedEventArgs : EventArgs
{
    public OptionNavigationChangedEventArgs(
        OptionNavigationDimension dimension,
        OptionNavigationKindItem kind,
        string? month,
        OptionNavigationOptionType optionType,
        OptionNavigationMoneyness moneyness,
        OptionNavigationTradeDirection tradeDirection = OptionNavigationTradeDirection.Buy)
    {
        Dimension = dimension;
        Kind = kind;
        Month = month;
        OptionType = optionType;
        Moneyness = moneyness;
        TradeDirection = tradeDirection;
    }

    public OptionNavigationDimension Dimension { get; }

    public OptionNavigationKindItem Kind { get; }

    public string? Month { get; }

    public OptionNavigationOptionType OptionType { get; }

    public OptionNavigationMoneyness Moneyness { get; }

    public OptionNavigationTradeDirection TradeDirection { get; }
}
