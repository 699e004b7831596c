/*
 * Stores one application-wide login notice state file, and provides the HTML-to-plain-text cleanup
 * used for notice text. NoticeRepository reads and writes a fixed path. It returns an empty
 * NoticeInfo when the file is missing or unreadable, and logs save failures instead of throwing.
 * NoticeTextNormalizer.ToPlainText works in order: it decodes entities, turns line-breaking tags
 * into newlines, strips the remaining tags, decodes again, may repair mis-decoded text, and
 * finally collapses whitespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

internal static class NoticeRepository
{
    private const string NoticeFileName = "login-notice-state.xml";

    public static NoticeInfo Load()
    {
        string filePath = GetFilePath();
        if (!File.Exists(filePath))
        {
            return new NoticeInfo();
        }

        try
        {
            return XmlFileHelper.DeserializeFromFile<NoticeInfo>(filePath);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"NoticeRepository.Load failed: {ex}");
        }

        return new NoticeInfo();
    }

    public static void Save(NoticeInfo info)
    {
        // A null state is ignored, which leaves the existing file untouched.
        if (info == null)
        {
            return;
        }

        string filePath = GetFilePath();
        try
        {
            XmlFileHelper.SerializeToFile(filePath, info);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"NoticeRepository.Save failed: {ex}");
        }
    }

    private static string GetFilePath()
    {
        return AppPaths.GetLoginNoticeStatePath();
    }
}

[XmlRoot("NoticeInfo")]
public sealed class NoticeInfo
{
    public string LastClearDate { get; set; } = string.Empty;
    public bool TradeRiskDisclosureAcknowledged { get; set; }
    public string TradeRiskDisclosureAcknowledgedAt { get; set; } = string.Empty;

    /// <summary>
    /// These element names define the file's XML layout. Renaming them stops existing entries from
    /// being read back.
    /// </summary>
    [XmlArray("LastLoginList")]
    [XmlArrayItem("LastLoginInfo")]
    public List<LastLoginInfo> LastLoginList { get; set; } = new();

    [XmlArray("BrokerNoticeList")]
    [XmlArrayItem("BrokerNotice")]
    public List<BrokerNotice> BrokerNoticeList { get; set; } = new();
}

public sealed class LastLoginInfo
{
    public string LastLoginDate { get; set; } = string.Empty;
    public string LastLoginAccount { get; set; } = string.Empty;

    /// <summary>
    /// XmlSerializer needs this public parameterless constructor to build instances while
    /// deserializing.
    /// </summary>
    public LastLoginInfo() { }
    public LastLoginInfo(string lastLoginDate, string lastLoginAccount)
    {
        LastLoginDate = lastLoginDate;
        LastLoginAccount = lastLoginAccount;
    }
}

public sealed class BrokerNotice
{
    public string BrokerName { get; set; } = string.Empty;

    [XmlArray("NoticeList")]
    [XmlArrayItem("Notice")]
    public List<Notice> NoticeList { get; set; } = new();
}

public sealed class Notice
{
    public string NoticeDate { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

internal static partial class NoticeTextNormalizer
{
    /// <summary>
    /// Matches br and closing p, div and li tags, with any attributes and in any case. The \b
    /// keeps, for example, "&lt;brx&gt;" from matching while "&lt;br/&gt;" still matches.
    /// </summary>
    [GeneratedRegex(@"<\s*(br|/p|/div|/li)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex BreakTagRegex();

    /// <summary>
    /// Opening p, div and li tags also become line breaks. The \b keeps "&lt;pre&gt;" from being
    /// taken as "&lt;p&gt;".
    /// </summary>
    [GeneratedRegex(@"<\s*(p|div|li)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex BlockStartTagRegex();

    [GeneratedRegex("<[^>]+>", RegexOptions.Compiled)]
    private static partial Regex AnyTagRegex();

    /// <summary>
    /// Collapses runs of spaces, tabs, form feeds and vertical tabs into one space. Newlines are
    /// not included, so line structure survives.
    /// </summary>
    [GeneratedRegex(@"[ \t\f\v]+", RegexOptions.Compiled)]
    private static partial Regex HorizontalWhitespaceRegex();

    /// <summary>
    /// Removes spaces and tabs on either side of each line break, so lines have no leading or
    /// trailing padding.
    /// </summary>
    [GeneratedRegex(@"[ \t]*(\r?\n)[ \t]*", RegexOptions.Compiled)]
    private static partial Regex LinePaddingRegex();

    /// <summary>
    /// Three or more line breaks in a row become two, which leaves at most one blank line.
    /// </summary>
    [GeneratedRegex(@"(\r?\n){3,}", RegexOptions.Compiled)]
    private static partial Regex MultiBlankLineRegex();

    /// <summary>
    /// Null or whitespace input returns an empty string. Example:
    /// "&lt;p&gt;A&amp;amp;amp;B&lt;/p&gt;" decodes to "&lt;p&gt;A&amp;B&lt;/p&gt;", the tags
    /// become newlines, and trimming leaves "A&amp;B".
    /// </summary>
    public static string ToPlainText(string? raw, bool convertCaretToNewLine = false)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        string normalized = raw;
        // Off by default. The replacement runs before decoding, so a caret written as an entity
        // stays a caret.
        if (convertCaretToNewLine)
        {
            normalized = normalized.Replace("^", Environment.NewLine);
        }

        // Decoding before tags are stripped means escaped markup such as "&lt;br&gt;" also becomes
        // a line break.
        normalized = DecodeHtmlRepeatedly(normalized);
        normalized = BreakTagRegex().Replace(normalized, Environment.NewLine);
        normalized = BlockStartTagRegex().Replace(normalized, Environment.NewLine);
        normalized = AnyTagRegex().Replace(normalized, string.Empty);
        // The second decode handles entities that are still left after the first pass's three
        // rounds.
        normalized = DecodeHtmlRepeatedly(normalized);
        normalized = RepairUtf8ReadAsGbkIfNeeded(normalized);
        return NormalizeWhitespace(normalized);
    }

    private static string DecodeHtmlRepeatedly(string text)
    {
        string current = text;
        // At most three passes, enough for double escaping such as "&amp;lt;" to "&lt;" to "<".
        // Stops early once a pass changes nothing.
        for (int i = 0; i < 3; i++)
        {
            string decoded = System.Net.WebUtility.HtmlDecode(current);
            if (string.Equals(decoded, current, StringComparison.Ordinal))
            {
                return decoded;
            }

            current = decoded;
        }

        return current;
    }

    private static string NormalizeWhitespace(string text)
    {
        // All line endings become \n first so the regexes below only see \n. The result therefore
        // uses \n even where Environment.NewLine was inserted.
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        normalized = HorizontalWhitespaceRegex().Replace(normalized, " ");
        normalized = LinePaddingRegex().Replace(normalized, "\n");
        normalized = MultiBlankLineRegex().Replace(normalized, "\n\n");
        return normalized.Trim();
    }

    /// <summary>
    /// Re-encodes the text with the GBK encoding and decodes those bytes as UTF-8. The result is
    /// kept only if it contains fewer marker strings than the input. An encoding error returns the
    /// input unchanged.
    /// </summary>
    private static string RepairUtf8ReadAsGbkIfNeeded(string text)
    {
        if (!LooksLikeUtf8ReadAsGbk(text))
        {
            return text;
        }

        try
        {
            string repaired = System.Text.Encoding.UTF8.GetString(EncodingHelper.GbkEncoding.GetBytes(text));
            return CountMojibakeMarkers(repaired) < CountMojibakeMarkers(text) ? repaired : text;
        }
        catch
        {
            return text;
        }
    }

    private static bool LooksLikeUtf8ReadAsGbk(string text)
    {
        // At least three distinct markers are needed before a repair is tried. Text with two
        // markers is returned unchanged.
        return CountMojibakeMarkers(text) >= 3;
    }

    /// <summary>
    /// Counts how many different markers appear, not how often they appear, so a text repeating one
    /// marker many times counts 1.
    /// </summary>
    private static int CountMojibakeMarkers(string text)
    {
        string[] markers =
        [
            "璇", "偍", "淇", "濈", "鐨", "勬", "湡", "璐", "处", "鎴", "瀵", "嗙", "爜",
            "绛", "楠", "岃", "瘉", "鐮", "瀹", "㈡", "湇", "佃", "瘽", "鍏", "崟", "杩"
        ];

        int count = 0;
        foreach (string marker in markers)
        {
            if (text.Contains(marker, StringComparison.Ordinal))
            {
                count++;
            }
        }

        return count;
    }
}
