using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Widgets;

/// <summary>
/// Detached trend reply for the bottom index, carrying its accumulated push rows.
/// </summary>
internal sealed class BottomIndexTrendSnapshot : ITrendReplyData
{
    /// <summary>
    /// Push rows received after the reply, kept apart from the reply rows in data.
    /// </summary>
    internal ITrendPushData PushData { get; init; }

    public List<TrendReplyDataItem> data { get; init; } = new List<TrendReplyDataItem>();

    /// <summary>
    /// Extra quote fields that are not tied to a row, keyed by field.
    /// </summary>
    public Dictionary<QuoteField, FieldValue> data_ex { get; set; } = new Dictionary<QuoteField, FieldValue>();
}

/// <summary>
/// Detached trend push rows for the bottom index.
/// </summary>
internal sealed partial class BottomIndexTrendPushSnapshot : ITrendPushData
{
    public Security FullCode { get; set; }

    public List<TrendPushDataItemV2> data { get; set; }
}
