/*
 * Represents one history bar as JSON. The timestamp stays an unparsed string, and every numeric
 * field is nullable, so a missing price, volume or position is distinguishable from zero.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Quote
{
    public sealed record HistoryBarItem(
        [property: JsonPropertyName("dateTime")] string DateTime,
        [property: JsonPropertyName("open")] double? Open,
        [property: JsonPropertyName("high")] double? High,
        [property: JsonPropertyName("low")] double? Low,
        [property: JsonPropertyName("close")] double? Close,
        [property: JsonPropertyName("volume")] double? Volume,
        [property: JsonPropertyName("position")] double? Position);
}
