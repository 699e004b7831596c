/*
 * Immutable record pairing an indicator's name, parameters, summary and nullable values.
 */
namespace GalvaRia.Business.AI;

public sealed record IndicatorResult(
    string Indicator,
    string Parameters,
    string Summary,
    IReadOnlyDictionary<string, double?> Values);
