/*
 * Reads typed values out of a JSON object element without throwing. Each reader looks up a
 * property, optionally ignoring case, and then accepts a small set of JSON kinds and string
 * spellings for the wanted type. TryGetProperty is the single lookup that every other method
 * routes through, so its rules on non-object elements and blank names apply to all of them. Each
 * ReadX method wraps its TryReadX and returns the caller's default whenever the Try form returns
 * false. A missing property, a wrong kind and an unparsable string therefore all look the same to
 * ReadX callers.
 */
using System.Globalization;
using System.Text.Json;
namespace GalvaRia.Util
{
    public static class JsonElementHelper
    {
        public static bool TryGetProperty(
            JsonElement element,
            string propertyName,
            out JsonElement value,
            bool ignoreCase = false)
        {
            // The out value must be assigned before the early return. On every false path it stays
            // the default JsonElement, whose ValueKind is Undefined.
            value = default;
            // Arrays, scalars, null and an Undefined element have no properties, and a blank name
            // can never match a useful key, so both cases return false.
            if(element.ValueKind != JsonValueKind.Object ||
                string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }
            if(!ignoreCase)
            {
                // The case-sensitive path is left to System.Text.Json's own exact-name lookup.
                return element.TryGetProperty(
                    propertyName,
                    out value);
            }
            // A linear scan in document order, where the first name that matches ignoring case
            // wins. For example, {"Name":1,"name":2} looked up as "NAME" yields 1.
            foreach(var property in element.EnumerateObject())
            {
                if(string.Equals(
                    property.Name,
                    propertyName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
            return false;
        }
        public static bool TryGetPropertyIgnoreCase(
            JsonElement element,
            string propertyName,
            out JsonElement value)
        {
            return TryGetProperty(
                element,
                propertyName,
                out value,
                true);
        }
        public static string? ReadString(
            JsonElement element,
            string propertyName,
            string? defaultValue = null,
            bool ignoreCase = false)
        {
            if(!TryGetProperty(
                element,
                propertyName,
                out var value,
                ignoreCase))
            {
                return defaultValue;
            }
            // Only a JSON string counts here, so a number such as 5 or a JSON null returns
            // defaultValue rather than "5" or null.
            return value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : defaultValue;
        }
        public static string ReadJsonString(
            JsonElement element,
            string propertyName,
            string defaultValue = "",
            bool ignoreCase = false)
        {
            if(!TryGetProperty(
                element,
                propertyName,
                out var value,
                ignoreCase))
            {
                return defaultValue;
            }

            // Unlike ReadString, this turns any non-null value into text. Objects, arrays and
            // numbers come back as their raw source text, so [1, 2] keeps its spacing and 1.50
            // stays "1.50". Booleans become lowercase words, while null and Undefined fall to
            // defaultValue.
            return value.ValueKind switch
            {
                JsonValueKind.String =>
                    value.GetString() ?? defaultValue,

                JsonValueKind.Object or JsonValueKind.Array =>
                    value.GetRawText(),

                JsonValueKind.Number =>
                    value.GetRawText(),

                JsonValueKind.True =>
                    "true",

                JsonValueKind.False =>
                    "false",

                _ => defaultValue
            };
        }
        public static int ReadInt32(
            JsonElement element,
            string propertyName,
            int defaultValue = 0,
            bool ignoreCase = false)
        {
            return TryReadInt32(
                element,
                propertyName,
                out var value,
                ignoreCase)
                ? value
                : defaultValue;
        }
        public static bool TryReadInt32(
            JsonElement element,
            string propertyName,
            out int result,
            bool ignoreCase = false)
        {
            // Assigned up front because the early-return path must still set the out parameter.
            result = 0;
            if(!TryGetProperty(
                element,
                propertyName,
                out var value,
                ignoreCase))
            {
                return false;
            }
            // Takes a JSON number only if it fits Int32 exactly. A value like 3.5 or 3000000000
            // fails here, and because its kind is Number rather than String, the method returns
            // false.
            if(value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out result))
            {
                return true;
            }
            // Numeric strings are parsed with the invariant culture, and NumberStyles.Integer
            // allows surrounding whitespace and a leading sign. So " -42 " reads as -42, while
            // "1,000" is rejected.
            return value.ValueKind == JsonValueKind.String &&
                int.TryParse(
                    value.GetString(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out result);
        }
        public static double ReadDouble(
            JsonElement element,
            string propertyName,
            double defaultValue = 0d,
            bool ignoreCase = false)
        {
            return TryReadDouble(
                element,
                propertyName,
                out var value,
                ignoreCase)
                ? value
                : defaultValue;
        }
        public static bool TryReadDouble(
            JsonElement element,
            string propertyName,
            out double result,
            bool ignoreCase = false)
        {
            result = 0d;
            if(!TryGetProperty(
                element,
                propertyName,
                out var value,
                ignoreCase))
            {
                return false;
            }
            if(value.ValueKind == JsonValueKind.Number &&
                value.TryGetDouble(out result))
            {
                return true;
            }

            // NumberStyles.Any also admits thousands separators and exponents, so "1,234.5" reads
            // as 1234.5. Strings that parse to NaN or infinity, such as "NaN" or "1e400", are
            // rejected, so ReadDouble returns its default for them.
            return value.ValueKind == JsonValueKind.String &&
                double.TryParse(
                    value.GetString(),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out result) &&
                !double.IsNaN(result) &&
                !double.IsInfinity(result);
        }
        public static bool ReadBool(
            JsonElement element,
            string propertyName,
            bool defaultValue = false,
            bool ignoreCase = false)
        {
            return TryReadBool(
                element,
                propertyName,
                out var value,
                ignoreCase)
                ? value
                : defaultValue;
        }
        public static bool TryReadBool(
            JsonElement element,
            string propertyName,
            out bool result,
            bool ignoreCase = false)
        {
            result = false;
            if(!TryGetProperty(
                element,
                propertyName,
                out var value,
                ignoreCase))
            {
                return false;
            }
            // Native JSON booleans are taken as they are.
            if(value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                result = value.GetBoolean();
                return true;
            }
            // Among numbers, only 0 and 1 map to a boolean; a JSON 2 or -1 returns false.
            if(value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out var intValue) &&
                intValue is 0 or 1)
            {
                result = intValue == 1;
                return true;
            }
            // Objects, arrays and null stop here; only strings go on to the text rules.
            if(value.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            return TryParseBool(value.GetString(), out result);
        }
        private static bool TryParseBool(
            string? text,
            out bool result)
        {
            result = false;
            if(string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // Trimming first lets padded input such as " yes " match the word lists below.
            var normalized = text.Trim();
            // bool.TryParse accepts "true" and "false" in any letter case.
            if(bool.TryParse(normalized, out result))
            {
                return true;
            }
            // Extra spellings for true: "1", "yes" and "on", compared ignoring case, so "ON" gives
            // true.
            if(string.Equals(
                normalized,
                "1",
                StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    normalized,
                    "yes",
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    normalized,
                    "on",
                    StringComparison.OrdinalIgnoreCase))
            {
                result = true;
                return true;
            }
            // Matching spellings for false: "0", "no" and "off". Any other text, such as "maybe",
            // reaches the final return false with result false.
            if(string.Equals(
                normalized,
                "0",
                StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    normalized,
                    "no",
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    normalized,
                    "off",
                    StringComparison.OrdinalIgnoreCase))
            {
                result = false;
                return true;
            }
            return false;
        }
    }
}
