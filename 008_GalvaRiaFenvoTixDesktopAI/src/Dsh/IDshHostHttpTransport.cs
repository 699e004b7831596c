using System.Net.Http;
using GalvaRia.Http;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Sends the plugin's proxied HTTP requests.</summary>
internal interface IDshHostHttpTransport
{
    /// <summary>
    /// body and contentType are optional, the cookie travels apart from headers, and
    /// applyDnsOverride is chosen per request.
    /// </summary>
    Task<HttpRequestResult> SendAsync(HttpMethod method, Uri uri, byte[]? body, string? contentType,
        Dictionary<string, string>? headers, string? cookie, bool applyDnsOverride, CancellationToken token);
}
