/*
 * Two-value price adjustment enum serialized through a custom JSON converter as the lowercase
 * strings "forward" and "raw".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

[JsonConverter(typeof(ResearchPriceAdjustmentJsonConverter))]
public enum ResearchPriceAdjustment
{
    Forward,
    Raw,
}

internal sealed class ResearchPriceAdjustmentJsonConverter
    : JsonConverter<ResearchPriceAdjustment>
{
    public override ResearchPriceAdjustment Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Any token that is not a string, including JSON null or a number, throws a JsonException.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("企业行为复权口径必须是 forward 或 raw。");
        }

        var value = reader.GetString();
        // The comparison is ordinal, so "Forward" or "RAW" are rejected and fall through to the
        // exception below.
        if (string.Equals(value, "forward", StringComparison.Ordinal))
        {
            return ResearchPriceAdjustment.Forward;
        }
        if (string.Equals(value, "raw", StringComparison.Ordinal))
        {
            return ResearchPriceAdjustment.Raw;
        }
        throw new JsonException("企业行为复权口径必须是 forward 或 raw。");
    }

    public override void Write(
        Utf8JsonWriter writer,
        ResearchPriceAdjustment value,
        JsonSerializerOptions options)
    {
        // Only Raw writes "raw". Every other value, including an undefined cast integer, is
        // written as "forward".
        writer.WriteStringValue(value == ResearchPriceAdjustment.Raw
            ? "raw"
            : "forward");
    }
}
