/*
 * Market wraps a market string. Its constructor normalises the text, and the string then decides
 * equality and hashing. Empty or null input becomes an empty string, "SPECIAL" is kept as is, and
 * text that starts with 'U' or 'u' is uppercased. Both the empty market and "SPECIAL" count as
 * bad. Strings convert to Market implicitly, so callers can pass literals wherever a Market is
 * expected, including to IsOneOf.
 */
namespace GalvaRia.Model;

public class Market : IEquatable<Market>
{
    public static Market BadMarket {get;} = new Market(string.Empty);

    public static Market SpecailMarket {get;} = new Market("SPECIAL");

    public bool IsBad
    {
        get
        {
            // SpecailMarket is itself bad under this rule, so IsGood rejects it just as it rejects
            // BadMarket.
            return string.IsNullOrEmpty(this.market_string) || (this.market_string == "SPECIAL");
        }
    }

    private string market_string { get; set; } = string.Empty;

    public static implicit operator Market(string market_string)
    {
        return new Market(market_string);
    }

    /// <summary>主市场的2位名字是不是本市场的2-3位名字</summary>
    public bool IsMatchMainMarketName(string mainMarketName)
    {
        // Only a two-character name is checked, and this market needs at least three characters.
        // "UAB" matches "AB", while a two-character market always fails.
        if (mainMarketName.Length != 2 || this.market_string.Length < 3)
        {
            return false;
        }
        else
        {
            // Characters 1 and 2 of this market are compared with characters 0 and 1 of the given
            // name. The first character of this market is skipped.
            return (this.market_string[1] == mainMarketName[0] && this.market_string[2] == mainMarketName[1]);
        }
    }

    public static bool IsNullOrBad(Market value)
    {
        return (value == null) || (value.IsBad);
    }

    public static bool IsGood(Market value)
    {
        return !Market.IsNullOrBad(value);
    }

    public bool IsOneOf(params Market[] markets)
    {
        // Contains uses Market.Equals, so the match is by string value, not by reference.
        return markets.Contains(this);
    }

    public static bool IsNewMarket(byte m_ch)
    {
        // Only an uppercase 'U' byte counts here, although the constructor also treats a leading
        // 'u' as a marker for uppercasing.
        if (m_ch == 'U')
        {
            return true;
        }
        return false;
    }

    public static Market Parse(string new_or_old_string)
    {
        return new Market(new_or_old_string);
    }

    private Market(string new_or_old_string)
    {
        // Null and empty input both become the empty string, so market_string is set on every
        // path.
        if (string.IsNullOrEmpty(new_or_old_string))
        {
            this.market_string = string.Empty;
            return;
        }
        else if (new_or_old_string == "SPECIAL")
        {
            this.market_string = new_or_old_string;
            return;
        }
        // Input that is neither empty nor "SPECIAL" has at least one character, so index 0 exists.
        var ch = new_or_old_string[0];
        if (ch == 'U' || ch == 'u')
        {
            // ToUpper follows the current culture and uppercases the whole string, so "uab"
            // becomes "UAB". Other strings keep their case, so "ab" and "AB" stay different
            // markets.
            this.market_string = new_or_old_string.ToUpper();
        }
        else
        {
            this.market_string = new_or_old_string;
        }
    }

    public override string ToString()
    {
        return this.market_string;
    }

    public override bool Equals(object? obj)
    {
        //Check for null and compare run-time types.
        if (object.ReferenceEquals(this, obj)) return true;
        if (obj is not Market value) return false;
        return Market.EqualsHelper(this, value);
    }

    public bool Equals(Market? value)
    {
        if (object.ReferenceEquals(this, value)) return true;
        if (value is null) return false;
        return Market.EqualsHelper(this, value);
    }

    public static bool Equals(Market? marketA, Market? marketB)
    {
        if (object.ReferenceEquals(marketA, marketB)) return true;
        if ((marketA is null) || (marketB is null)) return false;
        return Market.EqualsHelper(marketA, marketB);
    }

    private static bool EqualsHelper(Market marketA, Market marketB)
    {
        // The comparison is ordinal and case-sensitive, which is why the constructor's
        // normalisation matters for equality.
        return marketA.market_string.Equals(marketB.market_string);
    }

    public static bool operator ==(Market? left, Market? right)
    {
        if (left is null) return right is null;
        if (right is null) return false;
        return Market.Equals(left, right);
    }
    public static bool operator !=(Market? left, Market? right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        if (this.market_string == null)
        {
            return (string.Empty.GetHashCode());
        }
        else
        {
            return (market_string.GetHashCode());
        }
    }
}
