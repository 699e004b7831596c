/*
 * Realtime push payload: field-map rows, extra fields, and a lookup that returns one security's
 * row or null.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface IRealTimePushData
{
    List<Dictionary<QuoteField, Object?>> data { get; }
    Dictionary<QuoteField, FieldValue> ExtraData { get; }
    Dictionary<QuoteField, Object?>? FindDataBySecurity(Security security);
}
