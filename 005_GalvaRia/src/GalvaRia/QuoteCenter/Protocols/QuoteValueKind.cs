/*
 * Tags which kind of value a quote field holds.
 */
namespace GalvaRia.QuoteCenter.Protocols
{
    internal enum QuoteValueKind : byte
    {
        None,
        Int32,
        Double,
        String,
        DbNull,
        Other
    }

}
