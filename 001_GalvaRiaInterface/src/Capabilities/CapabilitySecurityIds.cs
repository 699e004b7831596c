/*
 * Builds canonical identifier strings for securities and state scopes. FromResolved turns a
 * market, instrument type and symbol into a four-part REGION:MIC:TYPE:SYMBOL id.
 * CapabilityScopeIds.Instrument accepts such a four-part id and prefixes it to form an instrument
 * scope. Collection forms a collection scope from a domain and a fingerprint. Each part must be
 * non-empty and made only of letters, digits, '-', '.' or '_', and any method returns null when a
 * part fails that rule.
 */
using System.Linq;

namespace GalvaRia.Interface.Capabilities;

public static class CapabilityScopeIds
{
    public static string? Instrument(string? canonicalSecurityId)
    {
        // Empty segments are dropped before counting, so "cn::xshg:equity:600000" still yields
        // four parts; "cn:xshg:equity:600000" becomes "state:instrument:CN:XSHG:EQUITY:600000".
        var parts = (canonicalSecurityId ?? string.Empty)
            .Trim()
            .Split(':', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        return parts.Length == 4 && parts.All(IsCanonicalPart)
            ? "state:instrument:" + string.Join(':', parts.Select(part => part.ToUpperInvariant()))
            : null;
    }

    /// <summary>
    /// Both inputs are trimmed and upper-cased, so (" watch ", "ab12") gives
    /// "state:collection:WATCH:AB12"; a part containing ':' or spaces gives null.
    /// </summary>
    public static string? Collection(string? domain, string? scopeFingerprint)
    {
        var normalizedDomain = (domain ?? string.Empty).Trim().ToUpperInvariant();
        var normalizedFingerprint = (scopeFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        return IsCanonicalPart(normalizedDomain) && IsCanonicalPart(normalizedFingerprint)
            ? $"state:collection:{normalizedDomain}:{normalizedFingerprint}"
            : null;
    }

    /// <summary>
    /// char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII.
    /// </summary>
    private static bool IsCanonicalPart(string value) =>
        value.Length > 0 && value.All(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_');
}

public static class CapabilitySecurityIds
{
    /// <summary>
    /// Returns null if any part normalizes to empty, including an unrecognized instrument type; for
    /// example ("usha", "stock", "600000") gives "CN:XSHG:EQUITY:600000".
    /// </summary>
    public static string? FromResolved(string? market, string? instrumentType, string? symbol)
    {
        var normalizedMarket = NormalizePart(market);
        var normalizedInstrumentType = NormalizeInstrumentType(instrumentType);
        var normalizedSymbol = NormalizePart(symbol);
        if (normalizedMarket.Length == 0 || normalizedInstrumentType.Length == 0 || normalizedSymbol.Length == 0)
            return null;

        var (region, mic) = ResolveVenue(normalizedMarket);
        return $"{region}:{mic}:{normalizedInstrumentType}:{normalizedSymbol}";
    }

    /// <summary>
    /// Unlisted markets fall back to region "ZZ" and MIC "GALVARIA-&lt;market&gt;", so this never
    /// fails.
    /// </summary>
    private static (string Region, string Mic) ResolveVenue(string market) => market switch
    {
        "USHA" or "USHB" or "USHI" or "USHJ" or "USHT" or "USHC" or "USHD" => ("CN", "XSHG"),
        "USZA" or "USZB" or "USZI" or "USZJ" or "USZC" or "USZP" or "USZD" => ("CN", "XSHE"),
        "UNQQ" or "UNQS" or "UUSA" or "UNQI" => ("US", "XNAS"),
        "UNYN" or "UNYC" or "UUSD" or "UNYI" => ("US", "XNYS"),
        "UNYA" => ("US", "XASE"),
        "UFII" => ("US", "US-INDEX"),
        "UCFS" or "UCFX" or "USOO" => ("CN", "SHFE"),
        "UCFD" or "UDEF" or "UCFT" or "UDLO" => ("CN", "DCE"),
        "UCFZ" or "UCFL" or "UZCO" => ("CN", "CZCE"),
        "UGFF" or "UGFO" => ("CN", "GFEX"),
        "UIFF" or "UIFB" => ("CN", "CFFEX"),
        "USGG" => ("CN", "SGE"),
        "UHKM" or "UHKG" or "UHKT" or "UHKI" => ("HK", "XHKG"),
        _ => ("ZZ", $"GALVARIA-{market}")
    };

    /// <summary>
    /// Folds synonyms onto one canonical name, for example "futures" to FUTURE and "fx" to FOREX.
    /// EQUITY, FUTURE, OPTION and SECURITY pass through unchanged. Any other value maps to empty,
    /// which makes FromResolved return null.
    /// </summary>
    private static string NormalizeInstrumentType(string? value) => NormalizePart(value) switch
    {
        "STOCK" => "EQUITY",
        "FUTURES" => "FUTURE",
        "OPTIONS" or "STOCKOPTION" => "OPTION",
        "FUND" => "FUND",
        "ETF" => "ETF",
        "INDEX" => "INDEX",
        "BOND" => "BOND",
        "FOREX" or "FX" => "FOREX",
        var normalized when normalized is "EQUITY" or "FUTURE" or "OPTION" or "SECURITY" => normalized,
        _ => string.Empty
    };

    /// <summary>
    /// An invalid character rejects the whole value rather than being stripped, so "600 000"
    /// normalizes to empty.
    /// </summary>
    private static string NormalizePart(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        return normalized.Length > 0 && normalized.All(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
            ? normalized
            : string.Empty;
    }
}
