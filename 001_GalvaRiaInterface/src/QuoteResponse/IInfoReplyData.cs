/*
 * Info reply with an item list and a settable string offset.
 */
namespace GalvaRia.Interface.QuoteResponse;

public interface IInfoReplyData
{
    List<InfoReplyDataItem> data { get; }
    String Offset { get; set; }
}
