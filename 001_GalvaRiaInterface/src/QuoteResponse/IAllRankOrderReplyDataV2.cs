/*
 * An error code plus a list of rank order entries. The attribute silences the naming warning for
 * the lower-case list property.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.Interface.QuoteResponse;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public interface IAllRankOrderReplyDataV2
{
    Int32 ErrorCode { get; }
    List<RankOrder_ReplyDataV2> list { get; }
}
