/*
 * String utilities for simple key=value text: parsing separated pairs into a dictionary, joining
 * pairs with ampersands, and stripping newlines and tabs from inline text.
 */
using System.Collections.Generic;
using System.Text;

namespace GalvaRia.Util
{
    public static class TextHelper
    {
        public static Dictionary<string, string> ParseKeyValuePairs(string content, bool ignoreEntriesWithoutValue = true, params char[] separators)
        {
            var result = new Dictionary<string, string>();
            foreach (var item in content.Split(separators, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first '='. With ';' as separator, "a=1;b=;k=x=y;c" gives a:"1",
                // b:"", k:"x=y", and c:"" only when ignoreEntriesWithoutValue is false. "=x" has
                // no key and is handled like c. A later duplicate key overwrites an earlier one.
                var value = item.IndexOf('=');
                if (value > 0)
                {
                    var key = item[..value];
                    var val = item[(value + 1)..];
                    result[key] = val;
                }
                else if (!ignoreEntriesWithoutValue)
                {
                    result[item] = string.Empty;
                }
            }
            return result;
        }

        public static string BuildQueryString(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            var sb = new StringBuilder();
            foreach (var kv in pairs)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(kv.Key); sb.Append('='); sb.Append(kv.Value);
            }
            return sb.ToString();
        }

        public static string NormalizeInlineText(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return value.Replace("\n", string.Empty).Replace("\t", string.Empty);
        }
    }
}
