/*
 * Holds the condition-order settings section: counter-party default price type, one
 * price-protection tick with protection switched off, a text validity, and the signed flag
 * starting false.
 */
using GalvaRia.Model;

namespace GalvaRia.Business.TradeSettings;

public sealed class TradeConditionOrderSettings
{
    public OrderType DefaultOrderPriceType { get; set; } = OrderType.CounterParty;

    public string Validity { get; set; } = "永久有效";

    public int PriceProtectionTicks { get; set; } = 1;

    public bool CondiOrderSigned { get; set; }

    public bool PriceProtectionEnabled { get; set; }

    public static TradeConditionOrderSettings CreateDefault() => new();
}
