/*
 * String helpers that parse separator-delimited key=value text into a dictionary, join pairs with
 * '&', and strip line feeds and tabs.
 */
namespace GalvaRia.Util;

public static class TextHelper
{
    /// <summary>
    /// 按指定分隔符拆分"k1=v1;k2=v2"单行内容为 Dictionary。
    /// 不含等号的条目可选保留为空字符串值或忽略。
    /// </summary>
    public static Dictionary<string, string> ParseKeyValuePairs(
        string content,
        bool ignoreEntriesWithoutValue = true,
        params char[] separators)
    {
        var dict = new Dictionary<string, string>();
        // With no separators given, Split breaks on whitespace. Empty pieces are dropped, and null
        // content throws.
        var pairs = content.Split(separators, StringSplitOptions.RemoveEmptyEntries);

        foreach (var pair in pairs)
        {
            var idx = pair.IndexOf('=');
            // Splits at the first '=', so "b=x=y" gives key b and value x=y. An entry starting
            // with '=' counts as having no key, and later duplicate keys overwrite earlier ones.
            if (idx > 0)
            {
                var key = pair[..idx];
                var value = pair[(idx + 1)..];
                dict[key] = value;
            }
            else if (!ignoreEntriesWithoutValue)
            {
                dict[pair] = string.Empty;
            }
        }
        return dict;
    }

    /// <summary>
    /// 将键值对集合序列化为"k1=v1&k2=v2"形式的查询串
    /// </summary>
    public static string BuildQueryString(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        var sb = new System.Text.StringBuilder();
        // Keys and values are appended without escaping, so pairs (a,1) and (b,2) give a=1&b=2.
        foreach (var kv in pairs)
        {
            if (sb.Length > 0) sb.Append('&');
            sb.Append(kv.Key);
            sb.Append('=');
            sb.Append(kv.Value);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 移除从源格式数据转换而来的换行符和制表符，保留单行显示所需的其他内容。
    /// </summary>
    public static string NormalizeInlineText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value!;
        }

        // Only line feeds and tabs are removed; carriage returns and spaces stay.
        return value.Replace("\n", string.Empty).Replace("\t", string.Empty);
    }
}
