/*
 * Checks an outgoing request before it is sent. A blank string is refused, and so is one whose
 * marked field lists more than RequestFieldCountLimit comma-separated items; in both cases the
 * reason text includes requestKind.
 */
namespace GalvaRia.QuoteCore.Protocols;

using System;
using global::App.Core;
using global::App.Strings;

public static class QuoteRequestGuard
{
    public const int RequestFieldCountLimit = 50;

    public static bool TryValidateOutgoingRequest(string requestString, string requestKind, out string rejectReason)
    {
        if (string.IsNullOrWhiteSpace(requestString))
        {
            rejectReason = StringDecoder.GetString330() + requestKind + StringDecoder.GetString331();
            return false;
        }
        var fieldCount = CountFields(requestString);
        if (fieldCount > RequestFieldCountLimit)
        {
            rejectReason = StringDecoder.GetString330() + requestKind + StringDecoder.GetString332() + fieldCount + StringDecoder.GetString333() + RequestFieldCountLimit;
            return false;
        }
        rejectReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Takes the text after the first ordinal match of the marker, up to the next '&amp;', '\n' or
    /// '\r' or the end. For example a marker followed by "a,b&amp;x" gives "a,b". A missing marker
    /// or blank value counts as 0.
    /// </summary>
    private static int CountFields(string requestString)
    {
        var markerIndex = requestString.IndexOf(StringDecoder.GetString334(), StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return 0;
        }
        var valueStart = markerIndex + StringDecoder.GetString334().Length;
        var valueEnd = requestString.IndexOfAny(new char[3] { '&', '\n', '\r' }, valueStart);
        string fieldValue = ((valueEnd >= 0) ? requestString.Substring(valueStart, valueEnd - valueStart) : requestString.Substring(valueStart));
        if (string.IsNullOrWhiteSpace(fieldValue))
        {
            return 0;
        }
        return CommaCounter.CountItems(fieldValue);
    }
}
