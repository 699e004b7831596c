/*
 * Holds a fixed table pairing legacy indicator IDs with canonical ones; ToCanonical rewrites a
 * single ID through it.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorIdMigrationPolicy
{
    internal static IReadOnlyList<(string LegacyId, string CanonicalId, string CanonicalName, bool KeepBackgroundCanvas)> Mappings { get; } =
    [
        (IndicatorIds.CandleNewDMAIndicatorId, IndicatorIds.CandleNewDMACloudIndicatorId, "新DMA", false),
        (IndicatorIds.CandleSARViceIndicatorId, IndicatorIds.CandleSARViceCloudIndicatorId, "SAR", false),
        (IndicatorIds.CandleDonchianIndicatorId, IndicatorIds.CandleDonchianCloudIndicatorId, "唐奇安通道", true)
    ];

    public static string ToCanonical(string indicatorId)
    {
        // Linear, ordinal, case-sensitive scan; an ID not in the table, null included, comes back
        // unchanged. Only CanonicalId is read here, not the name or the flag.
        foreach (var mapping in Mappings)
        {
            if (string.Equals(mapping.LegacyId, indicatorId, StringComparison.Ordinal))
            {
                return mapping.CanonicalId;
            }
        }

        return indicatorId;
    }
}
