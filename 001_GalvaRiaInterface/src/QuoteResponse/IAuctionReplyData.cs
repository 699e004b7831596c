/*
 * Auction reply given as field-map rows plus one extra field map.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface IAuctionReplyData
{
    List<Dictionary<QuoteField, FieldValue>> data { get; }
    Dictionary<QuoteField, FieldValue> data_ex { get; }
}
