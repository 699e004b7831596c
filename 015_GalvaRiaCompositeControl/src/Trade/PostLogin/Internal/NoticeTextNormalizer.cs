using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

/// <summary>
///	<para>
///  将交易公告 / 公司通告中的 HTML 内容转换为适合普通 <c>TextBlock</c> 展示的纯文本。
/// </para>
/// <para>
///  背景：通知接口返回的 <c>NoticeContent</c>、公司通告接口返回的 <c>content</c>
///  都是富文本 HTML 片段，直接当作 <c>Text</c> 会原文显示 <c>&lt;div&gt;...&amp;nbsp;</c>。
/// </para>
/// <para>
///  核心职责：
///  1. 块级标签 → 换行、<c>&lt;br/&gt;</c> → 换行。
///  2. 剥离其它 HTML 标签。
///  3. 最多 3 轮 <see cref="WebUtility.HtmlDecode"/>，覆盖 <c>&amp;amp;nbsp;</c> 这类二次转义。
///  4. UTF-8 被当 GBK 读出来的典型混淆字（如 <c>璇</c>、<c>鎴</c>），做一次逆向修复。
///  5. 横向空白 → 空格、段落间多余空行 → 压成单空行、首尾裁剪。
/// </para>
/// </summary>
internal static class NoticeTextNormalizer
{
    // <br> 及块级结束标签（</p>、</div>、</li>）。
    private static readonly Regex BreakTagRegex = new(
        @"<\s*(br|/p|/div|/li)\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 块级开始标签（不含换行符的 <p   style="...">，同样要换行）。
    private static readonly Regex BlockStartTagRegex = new(
        @"<\s*(p|div|li)\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 剩余任意 HTML 标签。
    private static readonly Regex AnyTagRegex = new(
        @"<[^>]+>",
        RegexOptions.Compiled);

    // 行内连续水平空白合并为单空格（不碰换行）。
    private static readonly Regex HorizontalWhitespaceRegex = new(
        @"[ \t\f\v]+",
        RegexOptions.Compiled);

    // 行首尾的空格/制表。
    private static readonly Regex LinePaddingRegex = new(
        @"[ \t]*(\r?\n)[ \t]*",
        RegexOptions.Compiled);

    // 3 个及以上连续换行压成 2 个（即最多一个空行）。
    private static readonly Regex MultiBlankLineRegex = new(
        @"(\r?\n){3,}",
        RegexOptions.Compiled);

    /// <summary>
    /// 将原始富文本（常见为 HTML）转换为普通文本（换行、去标签、解码实体、必要时修复 UTF-8/GBK 错位）。
    /// </summary>
    /// <param name="raw">接口返回或控件里的原始字符串。</param>
    /// <param name="convertCaretToNewLine">
    /// 为 <see langword="true"/> 时先把 <c>^</c> 折成换行符再做其它处理。
    /// </param>
    public static string ToPlainText(string raw, bool convertCaretToNewLine = false)
    {
        // Null, empty or whitespace-only input returns an empty string, never null.
        if(string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        string text = raw;

        // The caret is replaced before entity decoding. An encoded caret therefore stays a caret.
        if(convertCaretToNewLine)
        {
            text = text.Replace("^", Environment.NewLine);
        }

        // 1) 实体解码最多 3 轮，应对 &amp;nbsp; 这种二次转义。
        text = DecodeHtmlRepeatedly(text);

        // 2) 块级/分行标签 → 换行。必须在删除其它标签之前执行，否则换行结构丢失。
        text = BreakTagRegex.Replace(text, Environment.NewLine);
        // Opening tags also break lines. For example, "<p>a</p><p>b</p>" becomes "\na\n\nb\n",
        // which the whitespace step trims to "a", a blank line, "b". Decoding runs first, so
        // escaped markup such as "&lt;br&gt;" also turns into a line break.
        text = BlockStartTagRegex.Replace(text, Environment.NewLine);

        // 3) 剥离其它 HTML 标签。
        text = AnyTagRegex.Replace(text, string.Empty);

        // 4) 标签剥掉后可能又暴露出新的实体，再解码一轮。
        text = DecodeHtmlRepeatedly(text);

        // 5) UTF-8/GBK 错位修复（在空白归一之前执行）。
        text = RepairUtf8ReadAsGbkIfNeeded(text);

        // 6) 合并水平空白、行尾空白、多余空行、首尾裁剪。
        return NormalizeWhitespace(text);
    }

    /// <summary>
    /// Each pass removes one layer of escaping, and the loop stops early when a pass changes
    /// nothing. For example, "&amp;amp;amp;lt;" becomes "&amp;amp;lt;", then "&amp;lt;", then
    /// "&lt;". Text escaped more than three times stays partly encoded.
    /// </summary>
    private static string DecodeHtmlRepeatedly(string text)
    {
        string decoded = text;
        for(int i = 0; i < 3; i++)
        {
            string next = WebUtility.HtmlDecode(decoded);
            if(string.Equals(next, decoded, StringComparison.Ordinal))
            {
                return next;
            }

            decoded = next;
        }

        return decoded;
    }

    private static string NormalizeWhitespace(string text)
    {
        // CRLF and lone CR become LF first, so the regexes below see one newline form. The output
        // always uses "\n", even where Environment.NewLine was inserted earlier.
        string text1 = text.Replace("\r\n", "\n").Replace('\r', '\n');
        text1 = HorizontalWhitespaceRegex.Replace(text1, " ");
        // Removes spaces and tabs around every line break.
        text1 = LinePaddingRegex.Replace(text1, "\n");
        // For example, "\n\n\n\n" becomes "\n\n", leaving at most one empty line.
        text1 = MultiBlankLineRegex.Replace(text1, "\n\n");
        return text1.Trim();
    }

    /// <summary>
    /// 检测 UTF-8 被当成 GBK 读出来的典型混淆，如果符合则执行逆向修复。
    /// </summary>
    /// <remarks>
    /// 原理简单来说可以通过如下语句进行示范：<br/><br/>
    /// //在GBK环境下读取UTF-8文件时出现的文字<br/>
    /// Encoding.Default.GetString(Encoding.UTF8.GetBytes(text));<br/>
    /// //在UTF-8环境下读取GBK文件时出现的文字<br/>
    /// Encoding.UTF8.GetString(Encoding.Default.GetBytes(text));
    /// </remarks>
    private static string RepairUtf8ReadAsGbkIfNeeded(string text)
    {
        // At least 3 distinct markers must be present before any repair is tried.
        if(!LooksLikeUtf8ReadAsGbk(text))
        {
            return text;
        }

        try
        {
            // Re-encodes as GBK and decodes as UTF-8 to reverse the mis-read. The result is kept
            // only if it strictly lowers the marker count; otherwise, or on any exception, the
            // input is returned.
            string repaired = System.Text.Encoding.UTF8.GetString(EncodingHelper.GbkEncoding.GetBytes(text));
            int originalMarkers = CountMojibakeMarkers(text);
            int repairedMarkers = CountMojibakeMarkers(repaired);
            return repairedMarkers < originalMarkers ? repaired : text;
        }
        catch
        {
            return text;
        }
    }

    private static bool LooksLikeUtf8ReadAsGbk(string text)
    {
        int markerCount = CountMojibakeMarkers(text);
        return markerCount >= 3;
    }

    private static int CountMojibakeMarkers(string text)
    {
        // Counts how many distinct markers occur, not how often each occurs. Matching is ordinal.
        string[] garbledMarkers =
        [
            "璇", "偍", "淇", "濈", "鐨", "勬", "湡", "璐", "处", "鎴", "瀵", "嗙", "爜", "绛", "楠",
            "岃", "瘉", "鐮", "瀹", "㈡", "湇", "佃", "瘽", "鍏", "崟", "杩"
        ];

        int count = 0;
        foreach(string marker in garbledMarkers)
        {
            if(text.Contains(marker, StringComparison.Ordinal))
            {
                count++;
            }
        }

        return count;
    }
}
