/*
 * Rank order reply: an error code and a list named list.
 */
namespace GalvaRia.Interface.QuoteResponse;

public interface IAllRankOrderReplyDataV2
{
    int ErrorCode { get; }
    List<RankOrder_ReplyDataV2> list { get; }
}
