/*
 * Candle reply with field-map rows, a lookup from a FieldValue key to a row, and a settable period
 * and request security.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface ICandleReplyData
{
    Dictionary<FieldValue, Dictionary<QuoteField, FieldValue>> TimeToDictionary { get; }
    List<Dictionary<QuoteField, FieldValue>> data { get; }

    Period period { get; set; }
    Security RequestSecurity { get; set; }
}
