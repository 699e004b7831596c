/*
 * Holds grid strategy page options; LastTestDate is plain text, empty by default, and the
 * normalizer turns a loaded null back into empty.
 */
using GalvaRia.Model;

namespace GalvaRia.Business.TradeSettings;

/// <summary>
/// 网格策略页参数。
/// </summary>
public sealed class TradeGridStrategySettings
{
    public OrderType CloseOrderPriceType { get; set; } = OrderType.Limit;

    public bool AutoClosePosition { get; set; }

    public bool ConfirmBeforeStop { get; set; }

    public string LastTestDate { get; set; } = string.Empty;

    public static TradeGridStrategySettings CreateDefault() => new();
}
