/*
 * Holds limit-up statistics and records for one code; NaturalSuccessRate derives a percentage from
 * the natural-success and broken counts.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Model.StockAnalysis;

public sealed record StockLimitUpSnapshot(
    string Code,
    DateOnly? UpdatedDate,
    int? SuccessCount,
    int? NaturalSuccessCount,
    int? BrokenCount,
    decimal? HighOpenProbability,
    decimal? AverageOpenGain,
    decimal? NextDayRiseProbability,
    decimal? AverageCloseGain,
    IReadOnlyList<StockLimitUpRecord> Records)
{
    public decimal? NaturalSuccessRate
    {
        get
        {
            // The sum is taken as long so two large ints cannot overflow. The rate is null if
            // either count is missing or they total 0 or less. For example, 3 natural successes
            // and 1 broken gives 75.
            if (NaturalSuccessCount is not { } naturalSuccessCount ||
                BrokenCount is not { } brokenCount ||
                ((long)naturalSuccessCount + brokenCount) <= 0)
            {
                return null;
            }

            return (decimal)naturalSuccessCount * 100m / ((decimal)naturalSuccessCount + brokenCount);
        }
    }
}
