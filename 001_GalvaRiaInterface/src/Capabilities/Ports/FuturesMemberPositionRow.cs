/*
 * Holds one ranked row of futures member positions, pairing each rank with a volume member, a long
 * member and a short member, each with an amount and its change.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Member names are non-nullable strings while every amount is a nullable long, so a row can name a
/// member yet carry no figure.
/// </summary>
public sealed record FuturesMemberPositionRow(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("volumeMember")] string VolumeMember,
    [property: JsonPropertyName("volume")] long? Volume,
    [property: JsonPropertyName("volumeChange")] long? VolumeChange,
    [property: JsonPropertyName("longMember")] string LongMember,
    [property: JsonPropertyName("longPosition")] long? LongPosition,
    [property: JsonPropertyName("longPositionChange")] long? LongPositionChange,
    [property: JsonPropertyName("shortMember")] string ShortMember,
    [property: JsonPropertyName("shortPosition")] long? ShortPosition,
    [property: JsonPropertyName("shortPositionChange")] long? ShortPositionChange);
