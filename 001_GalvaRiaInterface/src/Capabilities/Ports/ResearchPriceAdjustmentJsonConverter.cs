/*
 * Maps ResearchPriceAdjustment to and from the JSON strings forward and raw, so the wire format
 * does not depend on the enum's member names or numeric values.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 将复权口径编码为稳定小写字符串。
/// </summary>
public sealed class ResearchPriceAdjustmentJsonConverter : JsonConverter<ResearchPriceAdjustment>
{
    /// <summary>
    /// 读取稳定字符串口径。
    /// </summary>
    public override ResearchPriceAdjustment Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any token other than a string, such as the number 0, throws instead of being read as an
        // enum value.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("复权口径必须是字符串。");
        }

        return reader.GetString() switch
        {
            "forward" => ResearchPriceAdjustment.Forward,
            "raw" => ResearchPriceAdjustment.Raw,
            _ => throw new JsonException("不支持的复权口径。"),
        };
    }

    /// <summary>
    /// 写入稳定字符串口径。
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ResearchPriceAdjustment value, JsonSerializerOptions options)
    {
        // Any value other than the two named members, such as an out-of-range cast integer, throws
        // instead of writing text.
        writer.WriteStringValue(value switch
        {
            ResearchPriceAdjustment.Forward => "forward",
            ResearchPriceAdjustment.Raw => "raw",
            _ => throw new JsonException("不支持的复权口径。"),
        });
    }
}
