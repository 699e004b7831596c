/*
 * Defines the data passed around option navigation: kind and month entries carrying a Key, event
 * arguments holding the whole selection after a change, and text/enum pairs for filters.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GalvaRia.CompositeControl.Option;

public sealed record OptionNavigationKindItem(
    string Key,
    string DisplayText,
    string MarketName = "",
    string ItemText = "") : IOptionNavigationKeyedItem
{
    /// <summary>
    /// Controls that show items through ToString display DisplayText rather than the record's
    /// default member list.
    /// </summary>
    public override string ToString() => DisplayText;
}

public sealed record OptionNavigationMonthItem(
    string Key,
    string DisplayText) : IOptionNavigationKeyedItem;

/// <summary>
/// Each change carries the full selection; Dimension gives the part that changed, and
/// TradeDirection defaults to Buy when not given.
/// </summary>
public sealed class OptionNavigationChangedEventArgs(
    OptionNavigationDimension dimension,
    OptionNavigationKindItem kind,
    string month,
    OptionNavigationOptionType optionType,
    OptionNavigationMoneyness moneyness,
    OptionNavigationTradeDirection tradeDirection = OptionNavigationTradeDirection.Buy)
    : EventArgs
{
    public OptionNavigationDimension Dimension { get; } = dimension;
    public OptionNavigationKindItem Kind { get; } = kind;
    public string Month { get; } = month;
    public OptionNavigationOptionType OptionType { get; } = optionType;
    public OptionNavigationMoneyness Moneyness { get; } = moneyness;
    public OptionNavigationTradeDirection TradeDirection { get; } = tradeDirection;
}

/// <summary>
/// Pairs display text with an enum value; the struct, Enum constraint admits only enum types.
/// </summary>
internal sealed record OptionNavigationFilterItem<T>(string Text, T Value) where T : struct, Enum;
