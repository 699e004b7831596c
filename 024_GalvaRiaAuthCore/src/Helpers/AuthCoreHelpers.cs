using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace GalvaRia.AuthCore.Helpers;

/// <summary>
/// Byte, text and XML helpers shared by the passport, public-key and session parsers.
/// </summary>
public static class AuthCoreHelpers
{
    /// <summary>
    /// 客户端随机串（crnd）：16 位小写十六进制，每次调用重新生成。
    /// </summary>
    public static string GetCord()
    {
        return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    }

    public static byte[] ConcatBytes(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }

        return result;
    }

    /// <summary>
    /// Writes each pair as "key=value" followed by the separator, in the dictionary's order.
    /// </summary>
    public static string BuildLines(IDictionary<string, string> values, string separator)
    {
        var builder = new StringBuilder();
        foreach (var kv in values)
        {
            builder.Append(kv.Key).Append('=').Append(kv.Value).Append(separator);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reads hex digits given as ASCII bytes; an odd count is left-padded with '0'.
    /// </summary>
    public static byte[] HexToBytes(byte[] hexText)
    {
        return AuthPublicKeyV1.HexToBytes(Encoding.ASCII.GetString(hexText));
    }

    public static XElement? GetChildElement(XElement? parent, string name)
    {
        return parent?.Element(name);
    }

    public static string GetAttributeValue(XElement? element, string name, string defaultValue)
    {
        return element?.Attribute(name)?.Value ?? defaultValue;
    }

    public static bool TryGetAttributeInt(XElement? element, string name, out int value)
    {
        value = 0;
        return int.TryParse(element?.Attribute(name)?.Value, out value);
    }

    public static bool TryGetStringValue(IDictionary<string, object>? values, string key, out string value)
    {
        value = string.Empty;
        if (values is null || !values.TryGetValue(key, out var raw) || raw is null)
        {
            return false;
        }

        value = raw.ToString() ?? string.Empty;
        return true;
    }

    public static string GetStringValue(IDictionary<string, object>? values, string key, string defaultValue)
    {
        return TryGetStringValue(values, key, out var value) ? value : defaultValue;
    }
}
