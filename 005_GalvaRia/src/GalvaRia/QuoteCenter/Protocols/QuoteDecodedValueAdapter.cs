/*
 * Turns decoded QuoteCore values into the app's model types: boxed field values, Security
 * instances, merge keys and the market part of a push key. Both CreatePushKey and ToObject depend
 * on ToSecurity to interpret security references.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Protocols
{
    internal static class QuoteDecodedValueAdapter
    {
        /// <summary>
        /// The market is taken from the route's explicit market, normalized through Market.Parse,
        /// when one is present. Otherwise it comes from the first security that decodes to a good
        /// Security. If neither exists, the key is created with an empty market.
        /// </summary>
        internal static DataPushKey CreatePushKey(ProtocolPushRoute route)
        {
            if (route.Market is not null)
                return route.CreateKey(Market.Parse(route.Market).ToString());

            foreach (var value in route.Securities)
            {
                var security = ToSecurity(value);
                if (!Security.IsNullOrBad(security))
                    return route.CreateKey(security.Market.ToString());
            }

            return route.CreateKey(string.Empty);
        }

        internal static FieldValue ToFieldValue(in QuoteDecodedValue value) => new(ToObject(value));

        internal static object ToObject(in QuoteDecodedValue value)
        {
            return value.Kind switch
            {
                QuoteDecodedValueKind.Int32 => value.Int32Value,
                QuoteDecodedValueKind.Int64 => value.Int64Value,
                QuoteDecodedValueKind.Double => value.DoubleValue,
                QuoteDecodedValueKind.String => value.StringValue ?? string.Empty,
                QuoteDecodedValueKind.DbNull => DBNull.Value,
                QuoteDecodedValueKind.SecurityRef => ToSecurity(value).ToString(),
                _ => DBNull.Value
            };
        }

        internal static Security ToSecurity(in QuoteDecodedValue value)
        {
            // The old market id is narrowed to short before lookup. The code part defaults to
            // empty when absent.
            if (value.Kind == QuoteDecodedValueKind.SecurityRef)
                return new Security(MarketEx.ParseFromOldID((short)value.OldMarketId), value.StringValue ?? string.Empty);

            if (value.Kind == QuoteDecodedValueKind.String && !string.IsNullOrEmpty(value.StringValue))
                return new Security(value.StringValue);

            return Security.BadSecurity;
        }

        internal static bool TryGetMergeKey(in QuoteDecodedValue value, out object key)
        {
            key = ToObject(value);
            // Returns false for DbNull and unknown kinds, which ToObject maps to DBNull.
            return key is not null and not DBNull;
        }
    }
}
