/*
 * Wraps a nested quote-value dictionary in an IRealTimeReplyData reply object and exposes it
 * through a get-only property.
 */
namespace GalvaRia.Product.Pages;

using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using System.Collections.Generic;

/// <summary>
/// 推送套利观察/持仓页的实时行情数据。
/// 第一级 key = Security，第二级 = QuoteField 字段字典。
/// </summary>
internal sealed class ArbitrageExtraRealtimeData : IRealTimeReplyData
{
    public Dictionary<Security, Dictionary<QuoteField, object>> data { get; }

    public ArbitrageExtraRealtimeData(Dictionary<Security, Dictionary<QuoteField, object>> data)
    {
        // Stores the caller's dictionary reference rather than a copy, so the caller's later edits
        // show here.
        this.data = data;
    }
}
