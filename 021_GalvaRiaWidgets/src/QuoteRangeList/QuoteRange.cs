/*
 * Identifies a quote range by Type, Block and Key; equality and hashing use only these three, with
 * an ordinal Key comparison, and Name is for display only.
 */
namespace GalvaRia.Widgets.QuoteRangeList;

/// <summary>
/// 行情板块范围。强类型模型：
/// <list type="bullet">
/// <item><see cref="Type"/> = 节点所属分类</item>
/// <item><see cref="Block"/> = 数值域块号</item>
/// <item><see cref="Key"/> = 品种类型名 / 交易所代码 等业务键</item>
/// </list>
/// ID 通过本类型稳定拼装。
/// </summary>
public sealed class QuoteRange : IEquatable<QuoteRange>
{
    public QuoteRangeType Type { get; init; }
    public int Block { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// 序列化ID，格式：Type:Block[:Key]（Key 为空时省略）。
    /// </summary>
    public string Id
    {
        get
        {
            // For example, Variety, 0, "X" gives "Variety:0:X", and MainContract, 0, with an empty
            // key gives "MainContract:0".
            return !string.IsNullOrEmpty(Key)
                ? $"{Type}:{Block}:{Key}"
                : $"{Type}:{Block}";
        }
    }

    /// <summary>
    /// Two ranges with different Names but the same Type, Block and Key compare equal.
    /// </summary>
    public bool Equals(QuoteRange? other)
    {
        return other is not null
               && other.Type == Type
               && other.Block == Block
               && string.Equals(other.Key, Key, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj) => obj is QuoteRange other && Equals(other);

    public override int GetHashCode() => HashCode.Combine((int)Type, Block, Key);

    public override string ToString() => $"{Name}({Id})";
}
