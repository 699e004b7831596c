/*
 * Turns decoded quote values into the model's field values and securities, turns securities and
 * fields back into protocol identifiers, and keeps a few field IDs for quick equality checks.
 * ToFieldValue wraps ToRawValue, which maps each decoded kind to a boxed number, a string, the
 * text of a security, or DBNull. TryGetRawValue reuses ToRawValue and counts DBNull as no value.
 * ToSecurity serves both the SecurityRef branch of ToRawValue and direct callers. The
 * QuoteFieldIds tests compare against IDs read from QuoteFields once, when that class is first
 * used.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.QuoteAdapters
{
    internal static class ValueConverter
    {
        internal static FieldValue ToFieldValue(in QuoteDecodedValue value)
            => new FieldValue(ToRawValue(value));

        /// <summary>
        /// Int32 and Int64 come back boxed at their own width, so a caller that casts the result
        /// must match the kind. A null string becomes empty, and an unknown kind falls through to
        /// DBNull just as DbNull does.
        /// </summary>
        internal static object ToRawValue(in QuoteDecodedValue value)
        {
            switch (value.Kind)
            {
                case QuoteDecodedValueKind.Int32:
                    return value.Int32Value;
                case QuoteDecodedValueKind.Int64:
                    return value.Int64Value;
                case QuoteDecodedValueKind.Double:
                    return value.DoubleValue;
                case QuoteDecodedValueKind.String:
                    return value.StringValue ?? string.Empty;
                case QuoteDecodedValueKind.SecurityRef:
                    // A SecurityRef is returned as the text of the built Security, not as a
                    // Security object.
                    return ToSecurity(value).ToString();
                case QuoteDecodedValueKind.DbNull:
                    return DBNull.Value;
                default:
                    return DBNull.Value;
            }
        }

        /// <summary>
        /// A SecurityRef combines the legacy market ID with the string as the code. A non-empty
        /// String is handed whole to the single-argument Security constructor. Any other kind, or
        /// an empty or null string, yields Security.BadSecurity.
        /// </summary>
        internal static Security ToSecurity(in QuoteDecodedValue value)
        {
            if (value.Kind == QuoteDecodedValueKind.SecurityRef)
                return new Security(MarketEx.ParseFromOldID((short)value.OldMarketId), value.StringValue ?? string.Empty);

            if (value.Kind == QuoteDecodedValueKind.String && !string.IsNullOrEmpty(value.StringValue))
                return new Security(value.StringValue);

            return Security.BadSecurity;
        }

        /// <summary>
        /// Returns false for DBNull, which includes unknown kinds, and val still holds DBNull then.
        /// A String whose value is null still succeeds, because it comes back as an empty string.
        /// </summary>
        internal static bool TryGetRawValue(in QuoteDecodedValue value, out object val)
        {
            val = ToRawValue(value);
            return val != null && !ReferenceEquals(val, DBNull.Value);
        }
    }

    internal static class SecurityConverter
    {
        internal static ProtocolSecurityRef ToProtocolRef(Security security)
            => new ProtocolSecurityRef(security.Market.ToString(), security.Code.ToString());

        internal static IEnumerable<ProtocolSecurityRef> ToCodeStrings(IEnumerable<Security> securities)
            => securities.Select(ToProtocolRef);

        /// <summary>
        /// This overload yields the numeric field IDs, not strings, despite its name.
        /// </summary>
        internal static IEnumerable<uint> ToCodeStrings(IEnumerable<QuoteField> fields)
            => fields.Select(static field => field.FieldID);

        internal static IEnumerable<string> ToCodeStrings(IEnumerable<Code> codes)
            => codes.Select(static code => code.ToString());

        /// <summary>
        /// Joins with a bare comma and no spaces; an empty sequence gives an empty string.
        /// </summary>
        internal static string JoinCodes(IEnumerable<Code> codes)
            => string.Join(",", codes.Select(static code => code.ToString()));
    }

    internal static class QuoteFieldIds
    {
        internal static readonly uint FullCodeId = QuoteFields.full_code.FieldID;
        internal static readonly uint DateTimeId = QuoteFields.date_time.FieldID;
        internal static readonly uint TradeTimeId = QuoteFields.trade_time.FieldID;
        internal static readonly uint TimeStampId = QuoteFields.TimeStamp.FieldID;
        internal static readonly uint TransactionAmountId = QuoteFields.transaction_amount.FieldID;

        internal static QuoteField GetQuoteField(uint fieldId)
            => DataModelConstants.GetQuoteField(fieldId, 1);

        internal static bool IsFullCode(uint fieldId) => fieldId == FullCodeId;
        internal static bool IsDateTime(uint fieldId) => fieldId == DateTimeId;
        internal static bool IsTradeTime(uint fieldId) => fieldId == TradeTimeId;
        internal static bool IsTimeStamp(uint fieldId) => fieldId == TimeStampId;
        internal static bool IsTransactionAmount(uint fieldId) => fieldId == TransactionAmountId;
    }
}
