/*
 * Unusual event reply items plus an extra field-value map.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface IUnusualEventReplyData
{
    List<UnusualEventReplyDataItem> data { get; }
    Dictionary<QuoteField, FieldValue> data_ex { get; }
}
