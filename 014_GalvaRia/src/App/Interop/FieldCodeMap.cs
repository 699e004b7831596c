/*
 * Maps protocol field sources and level-2 kinds to fixed integer codes, with one switch per code
 * family. Any enum value a switch does not list throws ArgumentOutOfRangeException.
 */
using GalvaRia.QuoteCore.Protocols;

namespace App.Interop;

internal static class FieldCodeMap
{
    internal static int FieldSourceCode(ProtocolFieldSource source) => source switch
    {
        ProtocolFieldSource.Basic => 200,
        ProtocolFieldSource.Financial => 201,
        ProtocolFieldSource.Calculated => 202,
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// Financial and Calculated both give 208, so a code from this map cannot be turned back into a
    /// single source.
    /// </summary>
    internal static int AlternateFieldSourceCode(ProtocolFieldSource source) => source switch
    {
        ProtocolFieldSource.Basic => 207,
        ProtocolFieldSource.Financial or ProtocolFieldSource.Calculated => 208,
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// Only this map accepts PreviousClose (213); the other two source maps throw for it.
    /// </summary>
    internal static int FieldSourceCodeWithClose(ProtocolFieldSource source) => source switch
    {
        ProtocolFieldSource.Basic => 210,
        ProtocolFieldSource.Financial => 211,
        ProtocolFieldSource.Calculated => 212,
        ProtocolFieldSource.PreviousClose => 213,
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// When details is true the result is in the 10201–10207 range, otherwise 220–226, in the same
    /// order of kinds; for example, Orders gives 10206 with details and 225 without.
    /// </summary>
    internal static int Level2Code(ProtocolLevel2Kind kind, bool details) => kind switch
    {
        ProtocolLevel2Kind.Trades => details ? 10201 : 220,
        ProtocolLevel2Kind.BidCancellations => details ? 10202 : 221,
        ProtocolLevel2Kind.AskCancellations => details ? 10203 : 222,
        ProtocolLevel2Kind.BestBid => details ? 10204 : 223,
        ProtocolLevel2Kind.BestAsk => details ? 10205 : 224,
        ProtocolLevel2Kind.Orders => details ? 10206 : 225,
        ProtocolLevel2Kind.Depth => details ? 10207 : 226,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}
