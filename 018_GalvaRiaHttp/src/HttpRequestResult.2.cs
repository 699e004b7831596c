/*
 * Carries the outcome of one HTTP call: a success flag, an optional status, the body bytes,
 * case-insensitive headers and cookies, and failure details. Callers either decode the body with
 * GetString, which picks a charset from the Content-Type header, or call EnsureSuccess.
 * EnsureSuccess turns a failed result into an HttpRequestFailedException whose message and inner
 * exception come from the stored Failure and status.
 */
using System.Net;
using System.Text;

namespace GalvaRia.Http;

/// <summary>
/// HTTP 请求适配结果 DTO。
/// 常规成功/失败仅靠 IsSuccess；只有显式需要写库记账时才读 StatusCode。
/// </summary>
public sealed class HttpRequestResult
{
    internal string OriginalUrl { get; init; } = string.Empty;
    internal string RequestUrl { get; init; } = string.Empty;
    internal string Method { get; init; } = string.Empty;

    public bool IsSuccess { get; init; }
    public HttpStatusCode? StatusCode { get; init; }
    public byte[] Data { get; init; } = Array.Empty<byte>();
    internal Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, string> Cookies { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    internal HttpRequestFailure? Failure { get; init; }

    /// <summary>
    /// Returns the same instance on success so calls can be chained; otherwise it throws, putting
    /// the optional context in front of the message.
    /// </summary>
    internal HttpRequestResult EnsureSuccess(string? context = null)
    {
        if (IsSuccess)
        {
            return this;
        }

        throw CreateFailureException(context);
    }

    public string GetString(Encoding? encoding = null)
    {
        // Encoding precedence is the explicit argument, then the charset from the headers, then
        // UTF-8; a null Data decodes as an empty string.
        return (encoding ?? TryResolveEncodingFromHeaders() ?? Encoding.UTF8).GetString(Data ?? Array.Empty<byte>());
    }

    private HttpRequestFailedException CreateFailureException(string? context = null)
    {
        string message = string.IsNullOrWhiteSpace(context)
            ? BuildFailureMessage()
            : context + ": " + BuildFailureMessage();
        Exception inner = BuildInnerException();
        return new HttpRequestFailedException(this, message, inner);
    }

    private string BuildFailureMessage()
    {
        string method = string.IsNullOrWhiteSpace(Method) ? "HTTP" : Method;
        string target = string.IsNullOrWhiteSpace(RequestUrl) ? OriginalUrl : RequestUrl;
        string detail = Failure?.Message ?? "HTTP request failed.";
        // Example: method GET, status 404 and Failure message Not Found give "GET <target> failed
        // with status 404 (NotFound): Not Found"; the target falls back to OriginalUrl when
        // RequestUrl is blank.
        return StatusCode.HasValue
            ? $"{method} {target} failed with status {(int)StatusCode.Value} ({StatusCode.Value}): {detail}"
            : $"{method} {target} failed: {detail}";
    }

    private Exception BuildInnerException()
    {
        // The stored exception comes first. Without one, a status yields an HttpRequestException
        // carrying that status, and anything else yields an InvalidOperationException.
        if (Failure?.Exception != null)
        {
            return Failure.Exception;
        }

        if (StatusCode.HasValue)
        {
            return new HttpRequestException(Failure?.Message ?? "HTTP status error.", null, StatusCode);
        }

        return new InvalidOperationException(Failure?.Message ?? "HTTP request failed.");
    }

    private Encoding? TryResolveEncodingFromHeaders()
    {
        if (!Headers.TryGetValue("Content-Type", out string? contentType) || string.IsNullOrWhiteSpace(contentType))
        {
            return null;
        }

        int charsetIndex = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
        if (charsetIndex < 0)
        {
            return null;
        }

        // Example: "text/html; charset=utf-8; q=1" gives "utf-8; q=1", which is cut at the
        // semicolon to "utf-8"; a value written as charset="utf-8" loses its surrounding quotes.
        string charset = contentType[(charsetIndex + "charset=".Length)..].Trim().Trim('"', '\'');
        int separatorIndex = charset.IndexOf(';');
        if (separatorIndex >= 0)
        {
            charset = charset[..separatorIndex].Trim();
        }

        if (string.IsNullOrWhiteSpace(charset))
        {
            return null;
        }

        try
        {
            // An unknown charset name makes GetEncoding throw; returning null lets GetString fall
            // back to UTF-8.
            return Encoding.GetEncoding(charset);
        }
        catch
        {
            return null;
        }
    }
}
