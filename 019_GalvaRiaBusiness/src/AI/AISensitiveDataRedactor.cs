/*
 * Free text gets two regex passes, Bearer tokens first and key=value pairs second; JSON text is
 * parsed and walked in place, so a sensitive property loses its whole value and each string value
 * gets the free-text passes, and text that does not parse falls back to free text.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalvaRia.Business.AI;

/// <summary>
/// Masks secrets before text reaches the assistant or an audit read: values of credential-like
/// keys (password, token, secret, api key, cookie, authorization, session) and Bearer tokens become
/// "[REDACTED]". Everything else is left as it is.
/// </summary>
public static class AISensitiveDataRedactor
{
    private const string Mask = "[REDACTED]";

    /// <summary>
    /// Matches anywhere inside a key, not only the whole key, so "userToken" and "x-api-key" count
    /// as sensitive; the same test is applied to JSON property names.
    /// </summary>
    private static readonly Regex SensitiveKey = new(
        @"(pass(word|wd)?|token|secret|api[_-]?key|cookie|authorization|session[_-]?id|sign(valid)?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A quoted value is taken whole with its quotes, so password="a b" becomes
    /// password=[REDACTED]; an unquoted value ends at whitespace, comma, semicolon, ampersand or a
    /// quote, and the separator is kept as written.
    /// </summary>
    private static readonly Regex KeyValue = new(
        @"(?<key>[A-Za-z_][A-Za-z0-9_\-]*)(?<sep>\s*[=:]\s*)(?<value>""[^""]*""|[^\s,;&""]+)",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    private static readonly Regex Bearer = new(
        @"(?i)\bBearer\s+[A-Za-z0-9\-._~+/]+=*",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static string? RedactFreeText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Bearer runs first, so "Authorization: Bearer abc" becomes "Authorization: Bearer
        // [REDACTED]", and the key=value pass then masks the word Bearer as the key's value,
        // giving "Authorization: [REDACTED] [REDACTED]".
        var result = Bearer.Replace(text, "Bearer " + Mask);
        return KeyValue.Replace(result, match => SensitiveKey.IsMatch(match.Groups["key"].Value)
            ? match.Groups["key"].Value + match.Groups["sep"].Value + Mask
            : match.Value);
    }

    /// <summary>
    /// Text that does not parse as JSON is redacted as free text.
    /// </summary>
    public static string RedactJsonText(string text)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
            return RedactFreeText(text) ?? string.Empty;
        }

        if (root is null)
        {
            return text;
        }

        Redact(root);
        return root.ToJsonString();
    }

    private static void Redact(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied first because assigning obj[key] while enumerating the object
                // would change the collection being enumerated.
                foreach (var key in obj.Select(pair => pair.Key).ToArray())
                {
                    if (SensitiveKey.IsMatch(key))
                    {
                        obj[key] = Mask;
                    }
                    else if (obj[key] is { } child)
                    {
                        Redact(child);
                    }
                }
                break;
            case JsonArray array:
                foreach (var child in array)
                {
                    if (child is not null)
                    {
                        Redact(child);
                    }
                }
                break;
            case JsonValue value when value.TryGetValue<string>(out var text):
                var redacted = RedactFreeText(text);
                if (!string.Equals(redacted, text, StringComparison.Ordinal))
                {
                    value.ReplaceWith(redacted);
                }
                break;
        }
    }
}
