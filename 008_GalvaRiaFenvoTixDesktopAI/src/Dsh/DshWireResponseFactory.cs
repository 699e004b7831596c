using System.Globalization;
using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Shapes quote rows the way the other DSH quote replies carry them.</summary>
internal static class DshWireResponseFactory
{
    /// <summary>
    /// Candle rows go under the requested security's key, one object per bar keyed by field id, as
    /// trend and tick rows are. Period and adjustment already shaped the rows (dates of over-day
    /// bars, adjusted prices) and are not repeated.
    /// </summary>
    internal static IReadOnlyDictionary<string, object?> NormalizeCandleRows(DshRealtimeSecurity? security,
        Period period, RightStatus adjustment, IReadOnlyList<IReadOnlyDictionary<uint, object?>> rows) =>
        new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [security!.Key] = rows.Select(row => row.ToDictionary(
                pair => pair.Key.ToString(CultureInfo.InvariantCulture), pair => DshHostApi.Scalar(pair.Value),
                StringComparer.Ordinal)).ToArray()
        };
}
