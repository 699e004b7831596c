/*
 * Holds follow-price options; the normalizer restores the two text defaults with the same literals
 * when they load as null.
 */
namespace GalvaRia.Business.TradeSettings;

/// <summary>
/// 跟价策略参数。
/// </summary>
public sealed class TradeFollowPriceSettings
{
    public int TriggerIntervalSeconds { get; set; } = 3;

    public string PriceMode { get; set; } = "阶梯追价";

    public string StopAfterTicks { get; set; } = "不终止";

    public static TradeFollowPriceSettings CreateDefault() => new();
}
