/*
 * Reads and writes the per-account XML settings for the bottom index strip. LoadOrCreate lets
 * XmlFileHelper load the account's file or create it from the defaults. It then takes the Futures
 * section, falls back to the A section, and finally to the defaults when both parse empty or
 * loading throws. SaveFutures checks a list and writes it through CreateConfigDocument, which puts
 * the same entries in both sections, so a saved file is read back from Futures.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Widgets;

internal static class BottomIndexConfigStore
{
    /// <summary>
    /// Four built-in entries with no short name, used when the caller passes no defaults; four is
    /// within SaveFutures' limit of 1 to 5.
    /// </summary>
    internal static readonly IReadOnlyList<BottomIndexSpec> DefaultFuturesSpecs = new[]
    {
        new BottomIndexSpec(
            new Security(Markets.CommodityIndex, "850001"),
            "同花顺商品",
            null,
            null),
        new BottomIndexSpec(
            new Security(Markets.CommodityIndex, "850002"),
            "期货通商品",
            null,
            null),
        new BottomIndexSpec(
            new Security(Markets.ShanghaiIndex, "1A0001"),
            "上证指数",
            null,
            null),
        new BottomIndexSpec(
            new Security(Markets.ShenzhenIndex, "399006"),
            "创业板指数",
            null,
            null)
    };

    /// <summary>
    /// An empty or unreadable file yields the defaults rather than an empty list; a null accountKey
    /// means the current user's key.
    /// </summary>
    public static IReadOnlyList<BottomIndexSpec> LoadOrCreate(
        IReadOnlyList<BottomIndexSpec>? defaults = null,
        string? accountKey = null)
    {
        defaults ??= DefaultFuturesSpecs;

        var path = AppPaths.GetBottomIndexConfigPath(accountKey ?? GetCurrentAccountKey());
        try
        {
            var document = XmlFileHelper.LoadOrCreateDocument(
                path,
                () => CreateConfigDocument(defaults),
                false,
                LoadOptions.None);
            // Futures wins whenever it yields at least one valid entry; the A section is read only
            // when Futures is missing or parses to nothing.
            var futures = ParseSection(document.Root?.Element("Futures"), "CF");
            if (futures.Count > 0)
            {
                return futures;
            }

            var singleLine = ParseSection(document.Root?.Element("A"), "A");
            if (singleLine.Count > 0)
            {
                return singleLine;
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and execution falls through to the defaults.
            LogHelper.Quote.LogError($"[BottomIndexWidget] 读取底部指数栏配置失败: {ex.GetType().Name}");
        }

        return defaults;
    }

    public static void SaveFutures(IReadOnlyList<BottomIndexSpec> specs, string? accountKey = null)
    {
        // Example: three specs where two share a Security give a Distinct count of 2, not 3, so
        // the call throws. Zero or six specs, or any bad Security, also throw, and nothing is
        // written.
        if (specs.Count is < 1 or > 5 ||
            specs.Any(spec => Security.IsNullOrBad(spec.Security)) ||
            specs.Select(spec => spec.Security).Distinct().Count() != specs.Count)
        {
            throw new ArgumentException("底部指数须保留 1 至 5 个不同的有效标的。", nameof(specs));
        }

        XmlFileHelper.SaveDocument(AppPaths.GetBottomIndexConfigPath(accountKey ?? GetCurrentAccountKey()), CreateConfigDocument(specs), true);
    }

    private static string GetCurrentAccountKey()
    {
        return CurrentUserStorageIdentity.Require(nameof(BottomIndexConfigStore));
    }

    private static XDocument CreateConfigDocument(IReadOnlyList<BottomIndexSpec> specs)
    {
        // Example: two specs produce A1 and A2 under A with acount set to "2", and CF1 and CF2
        // under Futures. HK, USA and Self stay empty.
        return new XDocument(
            new XElement("UserIndexConfig",
                new XElement("State",
                    new XAttribute("IsA", "true"),
                    new XAttribute("IsHK", "false"),
                    new XAttribute("IsUSA", "false"),
                    new XAttribute("IsSelf", "false"),
                    new XAttribute("IsFutures", "true")),
                new XElement("A",
                    new XAttribute("acount", specs.Count.ToString()),
                    specs.Select((spec, index) => CreateConfigEntry($"A{index + 1}", spec))),
                new XElement("HK"),
                new XElement("USA"),
                new XElement("Futures",
                    specs.Select((spec, index) => CreateConfigEntry($"CF{index + 1}", spec))),
                new XElement("Self")));
    }

    /// <summary>
    /// A missing section returns an empty list, so LoadOrCreate moves on to the next source.
    /// Children are skipped silently when their name lacks the prefix (matched case-insensitively),
    /// when market, code or the decoded name is blank, or when the Security is rejected. File order
    /// is kept.
    /// </summary>
    private static List<BottomIndexSpec> ParseSection(XElement? section, string prefix)
    {
        var specs = new List<BottomIndexSpec>();
        if (section is null)
        {
            return specs;
        }

        foreach (var child in section.Elements())
        {
            if (!child.Name.LocalName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var market = child.Attribute("market")?.Value ?? string.Empty;
            var code = child.Attribute("code")?.Value ?? string.Empty;
            var name = DecodeLegacyName(child.Attribute("name")?.Value ?? string.Empty);
            if (string.IsNullOrWhiteSpace(market) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var security = new Security(market, code);
            if (!Security.IsNullOrBad(security))
            {
                // A blank short-name, which CreateConfigEntry writes for a null ShortName, reads
                // back as null.
                var shortName = child.Attribute("short-name")?.Value;
                specs.Add(new BottomIndexSpec(
                    security,
                    name,
                    string.IsNullOrWhiteSpace(shortName) ? null : shortName,
                    null));
            }
        }

        return specs;
    }

    private static XElement CreateConfigEntry(string elementName, BottomIndexSpec spec)
    {
        return new XElement(
            elementName,
            new XAttribute("market", spec.Security.Market.ToString()),
            new XAttribute("code", spec.Security.Code.ToString()),
            new XAttribute("name", spec.Name),
            new XAttribute("short-name", spec.ShortName ?? string.Empty),
            new XAttribute("IsWhereFrom", "userControl"));
    }

    /// <summary>
    /// Blank input returns empty, which makes ParseSection drop the entry. Text with none of the
    /// marker characters is returned unchanged. Otherwise the text is turned into GB18030 bytes,
    /// those bytes are read as UTF-8, and any failure returns the input as is.
    /// </summary>
    private static string DecodeLegacyName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (!LooksLikeMojibake(value))
        {
            return value;
        }

        try
        {
            var bytes = Encoding.GetEncoding("GB18030").GetBytes(value);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return value;
        }
    }

    private static readonly SearchValues<char> MojibakeChars = SearchValues.Create("娌鍚椤哄揣閫鍒涙鎸暟");

    private static bool LooksLikeMojibake(string value) =>
        value.AsSpan().IndexOfAny(MojibakeChars) >= 0;
}
