/*
 * Turns one GMS push, given as a raw header string and a JSON body, into a GmsPushEnvelope by
 * reading fixed top-level fields of the body. Each field reader is lenient: a missing or null
 * field becomes an empty string, zero or an empty dictionary rather than an error, and numbers
 * written as strings are accepted. TryParse returns false only when an exception escapes parsing
 * or reading, for example when the root is not a JSON object, because TryGetProperty then throws.
 */
using GalvaRia.Model.Gms;
using GalvaRia.Util;
using System.Globalization;

namespace GalvaRia.ServiceBase.Gms;

/// <summary>
/// 解析 GMS 推送正文和响应头，补齐 SDK 原始字典与标准化消息模型的映射。
/// </summary>
internal static class GmsPushEnvelopeParser
{
    /// <summary>
    /// 解析推送头与正文中的字段，将其转换为统一消息对象。
    /// </summary>
    public static bool TryParse(string rawHeader, string rawBody, out GmsPushEnvelope envelope, out string errorMessage)
    {
        // The envelope is filled with the raw texts before parsing, so the caller gets the
        // original header and body even on a false return; a null input is stored as an empty
        // string.
        envelope = new GmsPushEnvelope
        {
            RawHeader = rawHeader ?? string.Empty,
            RawBody = rawBody ?? string.Empty
        };
        errorMessage = string.Empty;

        try
        {
            using var document = JsonHelper.ParseDocument(envelope.RawBody);
            var root = document.RootElement;
            envelope.Id = ReadString(root, "id");
            envelope.EndTime = ReadInt64(root, "endtime");
            envelope.Priority = ReadInt32(root, "priority");
            envelope.PushType = ReadInt32(root, "push_type");
            envelope.LogType = ReadInt32(root, "log_type");
            envelope.AppId = ReadString(root, "app_id");
            envelope.Key = ReadString(root, "key");
            envelope.Data = ReadRawCompatibleString(root, "data");
            envelope.ClientUploadCustomize = ReadDictionary(root, "client_upload_customize");
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 从 JSON 对象中读取字符串字段，非字符串值回退为其文本表示。
    /// </summary>
    private static string ReadString(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return string.Empty;
        }

        // A number such as 42 comes back as "42", and a nested object or array comes back as its
        // JSON text.
        return property.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => property.GetString() ?? string.Empty,
            System.Text.Json.JsonValueKind.Null => string.Empty,
            _ => property.ToString()
        };
    }

    /// <summary>
    /// 读取 data 等结构化字段时，优先保留字符串原值；若源数据是对象则回退为原始 JSON 文本。
    /// </summary>
    private static string ReadRawCompatibleString(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return string.Empty;
        }

        // A string value is unwrapped, so data sent as the escaped string "{\"a\":1}" and data
        // sent as the object {"a":1} both end up as the text {"a":1}.
        return property.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => property.GetString() ?? string.Empty,
            System.Text.Json.JsonValueKind.Null => string.Empty,
            _ => property.GetRawText()
        };
    }

    /// <summary>
    /// 读取整数字段，并兼容响应中的数值型与数字字符串两种表达方式。
    /// </summary>
    private static int ReadInt32(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return 0;
        }

        // TryGetInt32 fails for values like 5.5 or 3000000000, and int.TryParse then rejects their
        // text too, giving 0; a string "7" skips this branch and parses to 7.
        if (property.ValueKind == System.Text.Json.JsonValueKind.Number && property.TryGetInt32(out var value))
        {
            return value;
        }

        return int.TryParse(property.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            ? value
            : 0;
    }

    /// <summary>
    /// 读取长整型字段，并兼容响应中的数值型与数字字符串两种表达方式。
    /// </summary>
    private static long ReadInt64(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return 0L;
        }

        // Same rules as ReadInt32 over a 64-bit range, so 5000000000, too large for int, is read
        // intact, while a fractional value still yields 0.
        if (property.ValueKind == System.Text.Json.JsonValueKind.Number && property.TryGetInt64(out var value))
        {
            return value;
        }

        return long.TryParse(property.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            ? value
            : 0L;
    }

    /// <summary>
    /// 读取字符串键值字典，兼容响应既可能是 JSON 对象，也可能是内嵌 JSON 字符串的两种场景。
    /// </summary>
    private static Dictionary<string, string> ReadDictionary(System.Text.Json.JsonElement element, string propertyName)
    {
        var dictionary = new Dictionary<string, string>();
        // Both a missing field and an explicit null give an empty dictionary, never null, so
        // callers can enumerate the result directly.
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return dictionary;
        }

        if (property.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var child in property.EnumerateObject())
            {
                // Non-string values are stored as their text, and a key repeated in the object
                // keeps its last value because the indexer overwrites.
                dictionary[child.Name] = child.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? child.Value.GetString() ?? string.Empty
                    : child.Value.ToString();
            }

            return dictionary;
        }

        if (property.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var rawText = property.GetString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(rawText))
            {
                // Handles a dictionary sent as an escaped JSON string; if deserialization gives
                // null, the empty dictionary is returned instead.
                var parsed = JsonHelper.DeserializeObjectByString<Dictionary<string, string>>(rawText);
                if (parsed is not null)
                {
                    return parsed;
                }
            }
        }

        // Numbers, booleans, arrays and blank strings all end here with an empty dictionary.
        return dictionary;
    }
}
