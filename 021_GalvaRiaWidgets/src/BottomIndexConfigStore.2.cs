/*
 * Loads and saves the per-account list of indices for the bottom index bar, kept as an XML file
 * whose path depends on the current user's storage identity. LoadOrCreate reads the Futures
 * section first and falls back to the A section. It returns the defaults when neither section
 * yields a valid entry or when reading throws. A stored list equal to the earlier default list is
 * rewritten with the current defaults. Saving writes the same list into both sections, so either
 * read path finds it.
 */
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
    /// IsPreviousDefaultConfig matches against this list entry by entry. Only a config identical to
    /// it in order, market, code and name is migrated.
    /// </summary>
    private static readonly IReadOnlyList<BottomIndexSpec> PreviousDefaultFuturesSpecs =
    [
        new(new(Markets.ShanghaiIndex, "1A0001"), "沪指"),
        new(new(Markets.CommodityIndex, "850001"), "同花顺商品"),
        new(new(Markets.CommodityIndex, "850002"), "期货通商品"),
        new(new(Markets.ShenzhenIndex, "399006"), "创指"),
    ];

    private static readonly IReadOnlyList<BottomIndexSpec> DefaultFuturesSpecs =
    [
        new(new(Markets.CommodityIndex, "850001"), "同花顺商品"),
        new(new(Markets.CommodityIndex, "850002"), "期货通商品"),
        new(new(Markets.ShanghaiIndex, "1A0001"), "上证指数"),
        new(new(Markets.ShenzhenIndex, "399006"), "创业板指数"),
    ];

    public static IReadOnlyList<BottomIndexSpec> LoadOrCreate()
    {
        // The path is resolved outside the try, so a failure to get the account key is not logged
        // here and reaches the caller.
        string configPath = GetConfigPath();
        try
        {
            // The factory builds a document from the current defaults; if the helper uses it, that
            // document is parsed the same way as a stored one.
            XDocument document = XmlFileHelper.LoadOrCreateDocument(configPath, () => CreateConfigDocument(DefaultFuturesSpecs), true, LoadOptions.None);

            List<BottomIndexSpec> futures = ParseSection(document.Root?.Element("Futures"), "CF");
            if (futures.Count > 0)
            {
                // A list equal to the old defaults is overwritten on disk with the new defaults,
                // so later loads return the new list directly.
                if (IsPreviousDefaultConfig(futures))
                {
                    SaveFutures(DefaultFuturesSpecs);
                    return DefaultFuturesSpecs;
                }

                return futures;
            }

            // Files that only have the A section are read the same way, including the old-default
            // migration.
            List<BottomIndexSpec> legacyIndices = ParseSection(document.Root?.Element("A"), "A");
            if (legacyIndices.Count > 0)
            {
                if (IsPreviousDefaultConfig(legacyIndices))
                {
                    SaveFutures(DefaultFuturesSpecs);
                    return DefaultFuturesSpecs;
                }

                return legacyIndices;
            }
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[BottomIndexWidget] 读取底部指数栏配置失败: {exception}");
        }

        // Reached when both sections are empty or invalid, or when reading failed. These defaults
        // are returned without being written.
        return DefaultFuturesSpecs;
    }

    public static void SaveFutures(IReadOnlyList<BottomIndexSpec> specs)
    {
        string configPath = GetConfigPath();
        try
        {
            XmlFileHelper.SaveDocument(configPath, CreateConfigDocument(specs), true);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[BottomIndexWidget] 保存底部指数栏配置失败: {exception}");
        }
    }

    private static string GetConfigPath()
    {
        return AppPaths.GetBottomIndexConfigPath(GetCurrentAccountKey());
    }

    private static string GetCurrentAccountKey()
    {
        return CurrentUserStorageIdentity.Require(nameof(BottomIndexConfigStore));
    }

    /// <summary>
    /// Both A (entries A1..An plus an acount attribute) and Futures (CF1..CFn) get the same specs.
    /// For two specs the file holds A1 and A2 with acount "2", and CF1 and CF2. The State flags and
    /// the empty HK, USA and Self sections are fixed.
    /// </summary>
    private static XDocument CreateConfigDocument(IReadOnlyList<BottomIndexSpec> specs)
    {
        return new XDocument(
            new XElement(
                "UserIndexConfig",
                new XElement(
                    "State",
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
    /// Keeps document order. Children are skipped rather than failing the load when their name
    /// doesn't start with the prefix (case-insensitive), when market, code or name is blank, or
    /// when IsNullOrBad rejects the Security. A missing section gives an empty list.
    /// </summary>
    private static List<BottomIndexSpec> ParseSection(XElement? section, string prefix)
    {
        List<BottomIndexSpec> result = new();
        if (section == null)
        {
            return result;
        }

        foreach (XElement child in section.Elements())
        {
            if (child.Name.LocalName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == false)
            {
                continue;
            }

            string market = child.Attribute("market")?.Value ?? string.Empty;
            string code = child.Attribute("code")?.Value ?? string.Empty;
            string name = DecodeLegacyName(child.Attribute("name")?.Value ?? string.Empty);
            if (string.IsNullOrWhiteSpace(market) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            Security security = new(market, code);
            if (Security.IsNullOrBad(security))
            {
                continue;
            }

            result.Add(new BottomIndexSpec(security, name));
        }

        return result;
    }

    private static XElement CreateConfigEntry(string elementName, BottomIndexSpec spec)
    {
        return new XElement(
            elementName,
            new XAttribute("market", spec.Security.Market.ToString()),
            new XAttribute("code", spec.Security.Code.ToString()),
            new XAttribute("name", spec.Name),
            new XAttribute("IsWhereFrom", "userControl"));
    }

    /// <summary>
    /// Compares by position with ordinal string equality, so the same entries in another order, or
    /// with one renamed, don't count as the old default.
    /// </summary>
    private static bool IsPreviousDefaultConfig(IReadOnlyList<BottomIndexSpec> specs)
    {
        if (specs.Count != PreviousDefaultFuturesSpecs.Count)
        {
            return false;
        }

        for (int i = 0; i < specs.Count; i++)
        {
            BottomIndexSpec current = specs[i];
            BottomIndexSpec expected = PreviousDefaultFuturesSpecs[i];
            if (!string.Equals(current.Security.Market.ToString(), expected.Security.Market.ToString(), StringComparison.Ordinal) ||
                !string.Equals(current.Security.Code.ToString(), expected.Security.Code.ToString(), StringComparison.Ordinal) ||
                !string.Equals(current.Name, expected.Name, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A name containing any of the marker characters is re-encoded as GB18030 bytes and read back
    /// as UTF-8. This reverses text whose UTF-8 bytes were once read as GB18030. If the encoding is
    /// unavailable or the conversion throws, the stored value is kept.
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
            Encoding gb18030 = Encoding.GetEncoding("GB18030");
            return Encoding.UTF8.GetString(gb18030.GetBytes(value));
        }
        catch
        {
            return value;
        }
    }

    /// <summary>
    /// One match from the fixed character set is enough to trigger the repair. Names without any of
    /// these characters pass through unchanged.
    /// </summary>
    private static bool LooksLikeMojibake(string value)
    {
        const string suspiciousCharacters = "娌鍚椤哄揣閫鍒涙鎸暟";
        return value.IndexOfAny(suspiciousCharacters.ToCharArray()) >= 0;
    }
}
