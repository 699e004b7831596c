/*
 * Holds the condition-order page options with their defaults; CondiOrderSigned is the flag
 * ConditionSignStateStore reads and sets, and the normalizer restores Validity when it loads as
 * null.
 */
using GalvaRia.Model;

namespace GalvaRia.Business.TradeSettings;

/// <summary>
/// 条件单页参数。
/// </summary>
public sealed class TradeConditionOrderSettings
{
    public bool CondiOrderSigned { get; set; }

    public bool PriceProtectionEnabled { get; set; }

    public OrderType DefaultOrderPriceType { get; set; } = OrderType.Limit;

    public string Validity { get; set; } = "永久有效";

    public int PriceProtectionTicks { get; set; } = 1;

    public static TradeConditionOrderSettings CreateDefault() => new();
}
