/*
 * An immutable record returned from an indicator calculation, holding the resolved target and
 * settings, named indicator values that may be null, and price comparisons.
 */
using System.Collections.Generic;

namespace GalvaRia.Capabilities.Quote;

public sealed record CalculateIndicatorCapabilityResult(
    string ResolvedCode,
    string ResolvedMarket,
    string Period,
    string Indicator,
    string Parameters,
    string Summary,
    IReadOnlyDictionary<string, double?> Values,
    string? WindowEndBarTime,
    string WindowTimeSemantics,
    double? ReferenceClose,
    IReadOnlyList<IndicatorPriceComparison> PriceComparisons);
