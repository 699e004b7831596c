using System.Security.Cryptography;
using System.Text;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Makes web page addresses and document ids safe for the log: query, fragment and user info are
/// dropped from URLs, and document ids are logged as a short hash only.
/// </summary>
internal static class GalvaRiaWebLogSanitizer
{
    /// <summary>
    /// Scheme, host, port and path only, e.g. "https://a.example/p?token=x#y" logs as
    /// "https://a.example/p". Empty input logs as "&lt;empty&gt;", text that is no absolute URL as
    /// "&lt;invalid-url&gt;".
    /// </summary>
    internal static string SafeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "<empty>";
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return "<invalid-url>";
        }

        // GetLeftPart keeps user info; it is rebuilt without it.
        return uri.IsFile
            ? uri.Scheme + "://" + uri.AbsolutePath
            : uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
    }

    /// <summary>
    /// First 8 hex digits of the id's SHA-256, so log lines of one document can be matched
    /// without writing the id (which carries the bridge nonce). Empty ids log as "-".
    /// </summary>
    internal static string DocumentTag(string? documentId)
    {
        if (string.IsNullOrEmpty(documentId))
        {
            return "-";
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(documentId));
        return Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }
}
