/*
 * Code wraps one string and treats it as the identity of a code. Equality and hashing both use
 * that string, so two Code instances with the same text are interchangeable as dictionary keys. An
 * empty string marks a bad code, and BadCode is the shared empty instance.
 */
namespace GalvaRia.Model;

public class Code : IEquatable<Code>
{
    public static Code BadCode { get; } = new Code(string.Empty);

    /// <summary>
    /// A null string also counts as bad, for example when null is passed to the constructor.
    /// </summary>
    public bool IsBad => string.IsNullOrEmpty(this.code_string);

    private string code_string { get; set; } = string.Empty;

    public Code(string code) { this.code_string = code; }

    public override string ToString()
    {
        return this.code_string;
    }

    public static bool IsNullOrBad(Code value)
    {
        // == compares strings rather than references, so any Code built from an empty string
        // matches BadCode here.
        return (value == null) || (value == Code.BadCode);
    }

    public static bool IsGood(Code value)
    {
        return !Code.IsNullOrBad(value);
    }

    public override bool Equals(object? obj)
    {
        //Check for null and compare run-time types.
        if (object.ReferenceEquals(this, obj)) return true;
        if (obj is not Code value) return false;
        return Code.EqualsHelper(this, value);
    }

    public bool Equals(Code? value)
    {
        if (object.ReferenceEquals(this, value)) return true;
        if (value is null) return false;
        return Code.EqualsHelper(this, value);
    }

    public static bool Equals(Code? codeA, Code? codeB)
    {
        if (object.ReferenceEquals(codeA, codeB)) return true;
        if ((codeA is null) || (codeB is null)) return false;
        return Code.EqualsHelper(codeA, codeB);
    }

    private static bool EqualsHelper(Code codeA, Code codeB)
    {
        // string.Equals(string) compares ordinally and is case-sensitive, so "ab" and "AB" are
        // different codes.
        return codeA.code_string.Equals(codeB.code_string);
    }

    public static bool operator ==(Code? left, Code? right)
    {
        if (left is null) return right is null;
        if (right is null) return false;
        return Code.Equals(left, right);
    }

    public static bool operator !=(Code? left, Code? right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        // A null string hashes like an empty string, which matches how IsBad groups null and empty
        // together.
        if (this.code_string == null)
        {
            return (string.Empty.GetHashCode());
        }
        else
        {
            return (code_string.GetHashCode());
        }
    }
}
