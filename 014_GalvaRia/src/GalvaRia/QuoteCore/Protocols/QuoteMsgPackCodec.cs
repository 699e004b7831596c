/*
 * Declares two value-kind enums whose numbering differs, for example Double is 3 in one and 2 in
 * the other.
 */
namespace GalvaRia.QuoteCore.Protocols;

public enum QuoteDecodedValueKind : byte
{
    None = 0,
    Int32 = 1,
    Int64 = 2,
    Double = 3,
    String = 4,
    DbNull = 5,
    SecurityRef = 6,
}

internal enum QuoteValueKind : byte
{
    None = 0,
    Int32 = 1,
    Double = 2,
    String = 3,
    DbNull = 4,
    Other = 5,
}
