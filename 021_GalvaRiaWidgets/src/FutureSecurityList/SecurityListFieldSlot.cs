/*
 * Holds one security-list column's settings as an immutable value, and offers an identity check
 * that is looser than the record's built-in equality, which compares every member.
 */
using GalvaRia.Business.Formatting;
using GalvaRia.Model;

namespace GalvaRia.Widgets.FutureSecurityList
{
    internal readonly record struct SecurityListFieldSlot(
        string Key,
        string DisplayName,
        QuoteField QuoteField,
        double Width,
        bool IsTrend,
        FieldValueFormat DisplayFormat)
    {
        /// <summary>
        /// Ignores DisplayName and Width, so a renamed or resized slot still matches. Key is
        /// compared ordinally, so "Bid" and "bid" differ.
        /// </summary>
        public bool SameIdentity(SecurityListFieldSlot other)
        {
            return string.Equals(Key, other.Key, System.StringComparison.Ordinal)
                && IsTrend == other.IsTrend
                && QuoteField == other.QuoteField
                && DisplayFormat == other.DisplayFormat;
        }
    }
}
