/*
 * File reply from the info server, with its content as one string.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.Interface.QuoteResponse;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public interface IInfoServerFileReplyData
{
    String data { get; }
}
