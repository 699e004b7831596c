/*
 * Info reply: items plus a settable string Offset used for paging.
 */
namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义资讯返回数据的条目集合与分页偏移访问方式。
/// </summary>
public interface IInfoReplyData
{
    List<InfoReplyDataItem> data { get; }
    string Offset { get; set; }
}
