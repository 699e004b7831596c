/*
 * Recognises sentinel values in pushed quote data. The four uint properties expose HxLong
 * sentinels through static fields that are read once when the type is initialised. The
 * IsPushNoUpdate overloads report whether a pushed double means no change. That is always the case
 * when the value equals HxLong.PushNoUpdateDouble. The two overloads that take a security also
 * report no change when the value is exactly zero for latest, open, prev_close, high or low on a
 * market whose IsLatestValEqualZeroUnSupportMarket check returns true.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Protocols
{
    /// <summary>
    /// Helpers for recognizing sentinel values in pushed quote data.
    /// </summary>
    public static class DoubleExtension
    {
        public static uint HxLongPushBad{get {return _pushBad; }}
        public static uint HxLongPushNoUpdate{get {return _pushNoUpdate; }}
        public static uint HxLongBadResponse1{get {return _badResponse1; }}
        public static uint HxLongBadResponse2{get {return _badResponse2; }}

        public static bool IsPushNoUpdate(this double value)
        {
            return value == HxLong.PushNoUpdateDouble;
        }

        public static bool IsPushNoUpdate(this double value, Security security, QuoteField field)
        {
            if (value == 0d && security.Market.IsLatestValEqualZeroUnSupportMarket())
            {
                if (field.Equals(QuoteFields.latest) ||
                    field.Equals(QuoteFields.open) ||
                    field.Equals(QuoteFields.prev_close) ||
                    field.Equals(QuoteFields.high) ||
                    field.Equals(QuoteFields.low))
                {
                    return true;
                }
            }
            return value == HxLong.PushNoUpdateDouble;
        }

        /// <summary>
        /// Matches columns named "Field_" followed by the field id, so for an id of N only
        /// "Field_N" counts. Any other naming falls through to the sentinel check.
        /// </summary>
        public static bool IsPushNoUpdate(this double value, Security security, string Column_name)
        {
            if (value == 0d && security.Market.IsLatestValEqualZeroUnSupportMarket())
            {
                if (Column_name == $"Field_{QuoteFields.latest.FieldID}" ||
                    Column_name == $"Field_{QuoteFields.open.FieldID}" ||
                    Column_name == $"Field_{QuoteFields.prev_close.FieldID}" ||
                    Column_name == $"Field_{QuoteFields.high.FieldID}" ||
                    Column_name == $"Field_{QuoteFields.low.FieldID}")
                {
                    return true;
                }
            }
            return value == HxLong.PushNoUpdateDouble;
        }

        private static readonly uint _pushBad = HxLong.PushBad;
        private static readonly uint _pushNoUpdate = HxLong.PushNoUpdate;
        private static readonly uint _badResponse1 = HxLong.BadResponse1;
        private static readonly uint _badResponse2 = HxLong.BadResponse2;
    }
}
