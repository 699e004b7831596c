using System.Text.RegularExpressions;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// Reads a futures keyword such as "RB2410.SHF", "rb2410", "RB" or "螺纹钢": an optional exchange
/// suffix (SHF, INE, DCE, CZC, CFE, GFE), then a contract code (letters and 3–4 digits), a
/// variety code (letters) or a variety name.
/// </summary>
internal sealed class FuturesKeywordResolver
{
    private static readonly string[] Exchanges = ["SHF", "INE", "DCE", "CZC", "CFE", "GFE"];
    private readonly string? _varietyCode;
    private readonly string? _name;

    public FuturesKeywordResolver(string keyword)
    {
        var text = keyword.Trim();
        var dot = text.LastIndexOf('.');
        if (dot > 0 && Exchanges.Contains(text[(dot + 1)..].ToUpperInvariant(), StringComparer.Ordinal))
        {
            Exchange = text[(dot + 1)..].ToUpperInvariant();
            text = text[..dot];
        }

        var match = Regex.Match(text, "^([A-Za-z]{1,8})([0-9]{3,4})?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!match.Success)
        {
            _name = text;
            return;
        }

        _varietyCode = match.Groups[1].Value.ToUpperInvariant();
        if (match.Groups[2].Success) ContractCode = text.ToUpperInvariant();
    }

    /// <summary>The contract the keyword names, upper case, or null for a variety.</summary>
    public string? ContractCode { get; }

    /// <summary>The exchange suffix the keyword carries, or null.</summary>
    public string? Exchange { get; }

    /// <summary>
    /// Whether a catalog row fits the keyword. A given exchange must be equal. A contract keyword
    /// fits its own code and, with <paramref name="exactCodeOnly"/> (a list of one main contract
    /// per variety), the row of its variety. A variety code fits rows of that variety; a name fits a
    /// row whose name is equal, or, without <paramref name="exactCodeOnly"/>, contains it.
    /// </summary>
    public bool Matches(string code, string? varietyCode, string? name, string? exchange, bool exactCodeOnly)
    {
        if (Exchange != null && !string.Equals(Exchange, exchange, StringComparison.OrdinalIgnoreCase)) return false;
        var rowVariety = varietyCode ?? new string(code.TakeWhile(char.IsAsciiLetter).ToArray());
        if (ContractCode != null)
            return string.Equals(code, ContractCode, StringComparison.OrdinalIgnoreCase)
                   || exactCodeOnly && string.Equals(rowVariety, _varietyCode, StringComparison.OrdinalIgnoreCase);
        if (_varietyCode != null) return string.Equals(rowVariety, _varietyCode, StringComparison.OrdinalIgnoreCase);
        return name != null && (exactCodeOnly
            ? string.Equals(name, _name, StringComparison.Ordinal)
            : name.Contains(_name!, StringComparison.Ordinal));
    }
}
