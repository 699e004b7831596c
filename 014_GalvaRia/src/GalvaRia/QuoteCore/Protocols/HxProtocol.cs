/*
 * Defines the kinds of a decoded field, and a struct with one typed slot for each kind of value.
 */
namespace GalvaRia.QuoteCore.Protocols;

internal enum HxFieldKind : byte
{
    None = 0,
    Int32 = 1,
    Int64 = 2,
    Double = 3,
    String = 4,
    DbNull = 5,
}

internal struct HxFieldRead
{
    public HxFieldKind Kind;
    public int IntValue;
    public long LongValue;
    public double DoubleValue;
    public string StringValue;
}
