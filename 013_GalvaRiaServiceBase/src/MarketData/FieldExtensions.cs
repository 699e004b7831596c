/*
 * Extension predicates that classify a `QuoteField` by which numeric range its `FieldID` falls in.
 * Every range is inclusive at both ends except the HQ range, whose lower bound is excluded. The
 * finance test is the only one that masks the id before comparing.
 */
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class FieldExtensions
    {
        private static readonly uint _wenCaiBegin = 0x0201_0000;
        private static readonly uint _wenCaiEnd = 0x7FFF_0000;

        private static readonly uint _webFuYaoBegin = 264900;
        private static readonly uint _webFuYaoEnd = 264911;

        private static readonly uint _localBegin = 900000;
        private static readonly uint _localEnd = 901000;

        private static readonly uint _hqBegin = 0;
        private static readonly uint _hqEnd = 300;

        private static readonly uint _financeBegin = _hqEnd + 1;
        /// <summary>
        /// Finance ids span 301 to 2101 inclusive.
        /// </summary>
        private static readonly uint _financeEnd = _financeBegin + 1800;

        public static bool IsBelongsToWenCai(this QuoteField field)
        {
            return field.FieldID >= _wenCaiBegin && field.FieldID <= _wenCaiEnd;
        }

        public static bool IsBelongsToFuYao(this QuoteField field)
        {
            return (field.FieldID >= _webFuYaoBegin && field.FieldID <= _webFuYaoEnd);
        }

        public static bool IsBelongsToLocal(this QuoteField field)
        {
            return (field.FieldID >= _localBegin && field.FieldID <= _localEnd);
        }

        public static bool IsBelongsToHQ(this QuoteField field)
        {
            // Id 0 is excluded, so HQ ids are 1 to 300.
            return (field.FieldID > _hqBegin && field.FieldID <= _hqEnd);
        }

        public static bool IsBelongsToHQFinance(this QuoteField field)
        {
            // The three masks combine to keep only the low 12 bits: 0x12345191 becomes 0x191 =
            // 401, which lies in 301..2101, so the result is true.
            long fieldId = 0xffff8fff & field.FieldID & 0xffff & (~0x8000);
            return fieldId >= _financeBegin && fieldId <= _financeEnd;
        }
    }
}
