/*
 * Holds number and color mark indexes for one security key, with -1 meaning no mark; HasAnyMark is
 * true when either index is non-negative, and Copy duplicates all three values.
 */
namespace GalvaRia.Model.QuoteMark
{
    public sealed class QuoteMarkModel
    {
        public string SecurityKey { get; set; } = string.Empty;

        public int NumberMarkIndex { get; set; } = -1;

        public int ColorMarkIndex { get; set; } = -1;

        public bool HasAnyMark => NumberMarkIndex >= 0 || ColorMarkIndex >= 0;

        public QuoteMarkModel Copy() => new QuoteMarkModel
        {
            SecurityKey = SecurityKey,
            NumberMarkIndex = NumberMarkIndex,
            ColorMarkIndex = ColorMarkIndex,
        };
    }
}
