/*
 * Identifies a quote range by type, block and key, with value equality over those three fields and
 * a composed Id string.
 */
namespace GalvaRia.Widgets.QuoteRangeList;

public sealed class QuoteRange : IEquatable<QuoteRange>
{
    public QuoteRangeType Type { get; init; }
    public int Block { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Id {
        get {
            if (!string.IsNullOrEmpty(this.Key)) {
                return $"{this.Type}:{this.Block}:{this.Key}";
            }
            return $"{this.Type}:{this.Block}";
        }
    }

    /// <summary>
    /// Key is compared ordinally, and Name takes no part in equality or hashing. Two ranges that
    /// differ only in Name are therefore equal.
    /// </summary>
    public bool Equals(QuoteRange? other)
        => other is not null && other.Type == Type && other.Block == Block && string.Equals(other.Key, Key, StringComparison.Ordinal);
    public override bool Equals(object? obj)
        => obj is QuoteRange quoteRange && Equals(quoteRange);
    public override int GetHashCode()
        => HashCode.Combine((int)Type, Block, Key);
    public override string ToString()
        => Name + "(" + Id + ")";
}
