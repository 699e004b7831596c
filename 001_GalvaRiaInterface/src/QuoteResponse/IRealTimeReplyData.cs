/*
 * Realtime reply keyed by security, mapping each field to a value that may be null.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface IRealTimeReplyData
{
    Dictionary<Security, Dictionary<QuoteField, Object?>> data { get; }
}
