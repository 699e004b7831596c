/*
 * Holds the follow-price settings section: a three-second trigger interval by default, with the
 * price mode and the stop rule kept as fixed text choices.
 */
namespace GalvaRia.Business.TradeSettings;

public sealed class TradeFollowPriceSettings
{
    public int TriggerIntervalSeconds { get; set; } = 3;

    public string PriceMode { get; set; } = "阶梯追价";

    public string StopAfterTicks { get; set; } = "不终止";

    public static TradeFollowPriceSettings CreateDefault() => new();
}
