/*
 * Trend reply rows plus a settable extra-field map. IQuoteDataCore.CreateTrendData builds one from
 * these two parts.
 */
using GalvaRia.Model;
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.Interface.QuoteResponse;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public interface ITrendReplyData
{
    List<TrendReplyDataItem> data { get; }
    Dictionary<QuoteField, FieldValue> data_ex { get; set; }
}
