/*
 * Turns raw follow-price trade settings into a normalized value. The trigger interval is raised to
 * at least one second, the price mode string becomes a boolean flag, and the stop-after text
 * becomes a tick count.
 */
using System;
using System.Globalization;
using GalvaRia.Business.TradeSettings;

namespace GalvaRia.Trade.Widgets.OrderListWidget;

internal readonly record struct ContinuousFollowPriceSettings(
    int TriggerIntervalSeconds,
    bool UseMarketPrice,
    int StopAfterTicks)
{
    internal static ContinuousFollowPriceSettings From(TradeFollowPriceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var triggerIntervalSeconds = Math.Max(1, settings.TriggerIntervalSeconds);
        var useMarketPrice = string.Equals(settings.PriceMode, "市价", StringComparison.Ordinal);
        var stopAfterTicks = ParseStopAfterTicks(settings.StopAfterTicks);
        return new ContinuousFollowPriceSettings(triggerIntervalSeconds, useMarketPrice, stopAfterTicks);
    }

    private static int ParseStopAfterTicks(string? value)
    {
        if (string.Equals(value, "不终止", StringComparison.Ordinal))
        {
            return 0;
        }

        // The literal above maps to 0. Parsed numbers are clamped to 1..10, so "25" gives 10 and
        // "0" gives 1. Null or unparsable text gives 1.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
            ? Math.Clamp(ticks, 1, 10)
            : 1;
    }
}
