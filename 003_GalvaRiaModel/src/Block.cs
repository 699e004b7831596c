/*
 * Block is a value type for an integer id with an optional name and show key. Equals, the == and
 * != operators and GetHashCode all use only the id, so the name and show key never affect
 * equality. IsBad marks ids 0 and -100 as bad, and the static IsNullOrBad and IsGood add a null
 * check. The >= and <= operators also order blocks by id.
 */
namespace GalvaRia.Model;

public class Block
{
    /// <summary>
    /// Built with id 0, so IsBad is true for this instance.
    /// </summary>
    public static Block BadBlock { get; } = new Block(0, string.Empty);

    public bool IsBad => (this.id == -100) || (this.id == 0);

    public int id {get;}

    public string name {get;}

    public string ShowKey {get;}

    public Block(int id, string name = "") 
    {
        this.id = id;
        this.name = name;
        this.ShowKey = string.Empty;
    }

    public Block(int id, string show_key, string name) 
    {
        this.id = id;
        this.name = name;
        this.ShowKey = show_key;
    }

    public static bool IsNullOrBad(Block value)
    {
        return (value == null) || (value.IsBad);
    }

    public static bool IsGood(Block value)
    {
        return !Block.IsNullOrBad(value);
    }

    public bool TotalilyEquals(Block other)
    {
        // Unlike Equals, this also compares names, so Block(5, "a") and Block(5, "b") are Equals
        // but not TotalilyEquals. The other block must be non-null.
        return this.id.Equals(other.id) && this.name.Equals(other.name);
    }

    public override bool Equals(object? obj)
    {
        //Check for null and compare run-time types.
        if (ReferenceEquals(this, obj)) return true;
        if (obj is not Block value) return false;
        return Block.EqualsHelper(this, value);
    }

    public bool Equals(Block value)
    {
        if (ReferenceEquals(this, value)) return true;
        if (value is null) return false;
        return Block.EqualsHelper(this, value);
    }

    public static bool Equals(Block blockA, Block blockB)
    {
        if (ReferenceEquals(blockA, blockB)) return true;
        if ((blockA is null) || (blockB is null)) return false;
        return Block.EqualsHelper(blockA, blockB);
    }

    private static bool EqualsHelper(Block blockA, Block blockB)
    {
        // Equality rests on the id alone. GetHashCode hashes the same id, so equal blocks land in
        // the same hash bucket.
        return blockA.id == blockB.id;
    }

    public static bool operator ==(Block? left, Block? right)
    {
        // Null checks come before Block.Equals so that comparing with null never dereferences a
        // missing operand.
        if (left is null) return right is null;
        if (right is null) return false;
        return Block.Equals(left, right);
    }

    public static bool operator !=(Block left, Block right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        return id.GetHashCode();
    }

    public static bool operator >=(Block lhs, Block rhs)
    {
        // Both operands must be non-null, because the ids are read directly.
        return lhs.id >= rhs.id;
    }

    public static bool operator <=(Block lhs, Block rhs)
    {
        return lhs.id <= rhs.id;
    }
}
