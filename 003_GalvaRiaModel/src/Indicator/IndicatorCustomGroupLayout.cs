/*
 * Holds an ordered list of group names and, for each group, the indicator ids placed in it.
 */
namespace GalvaRia.Model.Indicator;

public sealed record IndicatorCustomGroupLayout(
    IReadOnlyList<string> GroupNames,
    IReadOnlyDictionary<string, IReadOnlyList<string>> IndicatorIdsByGroup)
{
    /// <summary>
    /// Shared empty layout whose dictionary matches group names by ordinal, case-sensitive
    /// comparison.
    /// </summary>
    public static IndicatorCustomGroupLayout Empty { get; } = new(
        Array.Empty<string>(),
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal));
}
