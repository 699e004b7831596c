/*
 * Wraps HTTP GET, POST, PUT and DELETE in one static helper: each public method builds an
 * HttpRequestOptions through CreateRequestOptions, sends it via HttpTransport.SendAsync, passes
 * the result through EnsureSuccess with a message naming the verb, then reads back a string, bytes
 * or cookies. Text bodies become bytes before sending, using the caller's encoding or UTF-8, and
 * the same encoding argument is handed to GetString for the reply. Synchronous variants block on
 * the asynchronous path, so every request reaches the transport through SendAsync.
 */
using System.Net.Http;
using System.Text;

namespace GalvaRia.Http;

public static class HttpHelper
{
    /// <summary>
    /// Every verb-specific method below ends here, so this is the only place the class touches
    /// HttpTransport.
    /// </summary>
    static Task<HttpRequestResult> SendAsync(HttpRequestOptions requestOptions, CancellationToken cancellationToken = default)
        => HttpTransport.SendAsync(requestOptions, cancellationToken);

    /// <summary>
    /// Blocks the calling thread until the send completes; GetAwaiter().GetResult() rethrows the
    /// task's exception directly rather than wrapped in an AggregateException.
    /// </summary>
    static HttpRequestResult Send(HttpRequestOptions requestOptions)
        => SendAsync(requestOptions).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>
    /// GET helpers pass a null body, yet contentType, timeout, cookie and headers still reach
    /// HttpRequestOptions unchanged.
    /// </summary>
    static Task<HttpRequestResult> GetAsync(string url, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, string? cookie = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    => SendAsync(CreateRequestOptions(HttpMethod.Get, url, null, contentType, timeout, cookie, headers), cancellationToken);

    static HttpRequestResult Get(string url, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, string? cookie = null, Dictionary<string, string>? headers = null)
       => Send(CreateRequestOptions(HttpMethod.Get, url, null, contentType, timeout, cookie, headers));

    public static Task<HttpRequestResult> PostAsync(string url, byte[]? data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, string? cookie = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
        => SendAsync(CreateRequestOptions(HttpMethod.Post, url, data, contentType, timeout, cookie, headers), cancellationToken);

    static HttpRequestResult Post(string url, byte[]? data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, string? cookie = null, Dictionary<string, string>? headers = null)
        => Send(CreateRequestOptions(HttpMethod.Post, url, data, contentType, timeout, cookie, headers));

    static Task<HttpRequestResult> PutAsync(string url, byte[]? data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, string? cookie = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
        => SendAsync(CreateRequestOptions(HttpMethod.Put, url, data, contentType, timeout, cookie, headers), cancellationToken);

    static Task<HttpRequestResult> DeleteAsync(string url, byte[]? data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, string? cookie = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
        => SendAsync(CreateRequestOptions(HttpMethod.Delete, url, data, contentType, timeout, cookie, headers), cancellationToken);

    public static async Task<string> GetStringAsync(string url, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, Encoding? encoding = null, string? cookie = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        var response = await GetAsync(url, contentType, timeout, cookie, headers, cancellationToken).ConfigureAwait(false);
        return response.EnsureSuccess("HTTP GET failed").GetString(encoding);
    }

    public static string GetString(string url, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, Encoding? encoding = null, string? cookie = null, Dictionary<string, string>? headers = null)
    {
        var response = Get(url, contentType, timeout, cookie, headers);
        return response.EnsureSuccess("HTTP GET failed").GetString(encoding);
    }

    /// <summary>
    /// Only the timeout is configurable: content type falls back to the form-urlencoded default, no
    /// cookie or headers are sent, and no cancellation token is accepted. Returns the Data of the
    /// checked response without decoding it.
    /// </summary>
    public static async Task<byte[]> GetBytesAsync(string url, int timeout = 4000)
    {
        var response = await GetAsync(url, timeout: timeout).ConfigureAwait(false);
        return response.EnsureSuccess("HTTP GET (byte[]) failed").Data;
    }

    /// <summary>
    /// Copies the response's Cookies into a new dictionary, so the caller can change the returned
    /// map without touching the response object.
    /// </summary>
    public static async Task<(string, Dictionary<string, string>)> GetWithCookiesAsync(string url, int timeout = 4000, Encoding? encoding = null)
    {
        var response = (await GetAsync(url, timeout: timeout).ConfigureAwait(false)).EnsureSuccess("HTTP GET (with cookies) failed");
        return (response.GetString(encoding), new Dictionary<string, string>(response.Cookies));
    }

    public static async Task<string> PostStringAsync(string url, string data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, Encoding? encoding = null, string? cookie = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        // Encodes the request text with the caller's encoding, or UTF-8 when none is given; for
        // example "é" becomes the two bytes 0xC3 0xA9. The same encoding argument, possibly null,
        // is passed on to GetString for the reply.
        var payload = (encoding ?? Encoding.UTF8).GetBytes(data);
        var response = await PostAsync(url, payload, contentType, timeout, cookie, headers, cancellationToken).ConfigureAwait(false);
        return response.EnsureSuccess("HTTP POST failed").GetString(encoding);
    }
    /// <summary>
    /// Blocks on PostStringAsync, so it shares its encoding rules; no cancellation token can be
    /// supplied.
    /// </summary>
    static string PostString(string url, string data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, Encoding? encoding = null, string? cookie = null, Dictionary<string, string>? headers = null)
        => PostStringAsync(url, data, contentType, timeout, encoding, cookie, headers).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>
    /// Sends the bytes as given, null included, with no encoding step; encoding is used only to
    /// decode the reply, and no cancellation token is taken.
    /// </summary>
    public static async Task<string> PostBytesAsync(string url, byte[]? data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, Encoding? encoding = null, string? cookie = null, Dictionary<string, string>? headers = null)
    {
        var response = await PostAsync(url, data, contentType, timeout, cookie, headers).ConfigureAwait(false);
        return response.EnsureSuccess("HTTP POST (byte[]) failed").GetString(encoding);
    }

    /// <summary>
    /// Unlike PostString, this goes through the blocking Post wrapper rather than through the async
    /// method.
    /// </summary>
    public static string PostBytes(string url, byte[]? data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, Encoding? encoding = null, string? cookie = null, Dictionary<string, string>? headers = null)
    {
        var response = Post(url, data, contentType, timeout, cookie, headers);
        return response.EnsureSuccess("HTTP POST (byte[]) failed").GetString(encoding);
    }
    public static async Task<string> PutStringAsync(string url, string data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, Encoding? encoding = null, string? cookie = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        // Same text-to-bytes step as PostStringAsync, so a null encoding means UTF-8 on the way
        // out.
        var payload = (encoding ?? Encoding.UTF8).GetBytes(data);
        var response = await PutAsync(url, payload, contentType, timeout, cookie, headers, cancellationToken).ConfigureAwait(false);
        return response.EnsureSuccess("HTTP PUT failed").GetString(encoding);
    }
    public static async Task<string> DeleteStringAsync(string url, string data, string contentType = "application/x-www-form-urlencoded", int timeout = 4000, Encoding? encoding = null, string? cookie = null, Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
    {
        // This DELETE carries a body: the text is encoded exactly as for POST and PUT and sent
        // through DeleteAsync.
        var payload = (encoding ?? Encoding.UTF8).GetBytes(data);
        var response = await DeleteAsync(url, payload, contentType, timeout, cookie, headers, cancellationToken).ConfigureAwait(false);
        return response.EnsureSuccess("HTTP DELETE failed").GetString(encoding);
    }

    /// <summary>
    /// Maps the wrapper arguments one-to-one onto HttpRequestOptions with no validation or defaults
    /// of its own; values such as the form-urlencoded content type come from each caller's optional
    /// parameters.
    /// </summary>
    private static HttpRequestOptions CreateRequestOptions(HttpMethod method, string url, byte[]? body, string contentType, int timeout, string? cookie, Dictionary<string, string>? headers) => new()
    {
        Method = method,
        Url = url,
        Body = body,
        ContentType = contentType,
        Timeout = timeout,
        Cookie = cookie,
        Headers = headers
    };
}
