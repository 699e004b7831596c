/*
 * A search result list in which each item carries raw and display strings for market and code,
 * plus a name and a Market value.
 */
using System.Diagnostics.CodeAnalysis;
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public interface ICodeListItem
{
    String MarketStr { get; }
    String CodeStr { get; }
    String Name { get; }
    String MarketDisplay { get; }
    String CodeDisplay { get; }
    Market Market { get; }
}

public interface ICodeListReplyData
{
    List<ICodeListItem> Data { get; }
}
