using System.Text.Json;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Provides strict shared parsers for the block request methods.
/// </summary>
internal static class DshBlockParameters
{
    internal static bool Int(JsonElement parameters, string name, out int value)
    {
        // On any failure, value is left at 0.
        value = default;
        // The Number check rejects numeric strings such as "5". TryGetInt32 rejects fractions and
        // values outside the int range.
        return DshHostApi.TryReadProperty(parameters, name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt32(out value);
    }

    /// <summary>
    /// Names are matched case-sensitively. None of the names is required, so an empty object
    /// passes.
    /// </summary>
    internal static bool Only(JsonElement parameters, params string[] names)
        => parameters.ValueKind == JsonValueKind.Object
           && parameters.EnumerateObject().All(property => names.Contains(
               property.Name, StringComparer.Ordinal));
}

/// <summary>
/// Describes a candle request by count or by start and end time.
/// </summary>
internal sealed record DshCandleRange(int? Count, string? StartTime, string? EndTime);
