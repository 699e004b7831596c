/*
 * Holds the outcome of one HTTP attempt: success flag, optional status, raw body bytes,
 * case-insensitive header and cookie maps, and on failure an HttpRequestFailure record. Callers
 * read Data directly, decode it with GetString, or call EnsureSuccess, which turns a failed result
 * into HttpRequestFailedException built from Failure, StatusCode, Method and the URLs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace GalvaRia.Http
{
    /// <summary>
    /// HTTP 请求结果。
    /// </summary>
    public sealed class HttpRequestResult
    {
        /// <summary>
        /// 获取或初始化请求是否成功（2xx 状态码）。
        /// </summary>
        /// <value>请求是否成功（2xx 状态码）（true: 请求成功, 2xx 状态码; false: 请求失败, 非 2xx 状态码）。</value>

        public bool IsSuccess { get; init; }

        /// <summary>
        /// 获取或初始化 HTTP 状态码。
        /// </summary>
        /// <value>HTTP 状态码。</value>

        public HttpStatusCode? StatusCode { get; init; }

        /// <summary>
        /// 失败类型标识。
        /// </summary>
        /// <value>失败类型标识。</value>
        public HttpRequestErrorKind? ErrorKind => Failure?.Kind;

        /// <summary>
        /// OriginalUrl is the caller's URL and RequestUrl is what was actually sent, possibly
        /// rewritten by DNS override; failure messages prefer RequestUrl and fall back to
        /// OriginalUrl when it is blank.
        /// </summary>
        internal string OriginalUrl { get; init; } = string.Empty;
        internal string RequestUrl { get; init; } = string.Empty;

        /// <summary>
        /// Empty on results built before any request exists, such as invalid-option results, in
        /// which case failure messages print "HTTP" instead of a verb.
        /// </summary>
        internal string Method { get; init; } = string.Empty;

        /// <summary>
        /// 响应体字节数组, 上层调用方自行把它解释成字符串、JSON 或 XML。
        /// </summary>
        /// <value>响应体字节数组, 上层调用方自行把它解释成字符串、JSON 或 XML。</value>
        public byte[] Data { get; init; } = Array.Empty<byte>();

        /// <summary>
        /// 获取或初始化响应头字典。
        /// </summary>
        /// <value>响应头字典。</value>

        public IReadOnlyDictionary<string, string> Headers { get; init; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Name-to-value pairs taken from Set-Cookie headers by the transport; lookups ignore case.
        /// </summary>
        internal Dictionary<string, string> Cookies { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null on success; the exception's Kind reads it and reports Unexpected when it is absent.
        /// </summary>
        internal HttpRequestFailure? Failure { get; init; }

        /// <summary>
        /// Returns the same instance on success so calls can chain; a non-blank context becomes a
        /// prefix of the exception message.
        /// </summary>
        internal HttpRequestResult EnsureSuccess(string? context = null)
        {
            if (IsSuccess)
            {
                return this;
            }

            throw CreateFailureException(context);
        }

        /// <summary>
        /// 把响应体字节按指定编码转换成字符串。
        /// 这里不猜 JSON/XML/HTML, 仅提供转换能力, 调用方按业务自己解释内容。
        /// <para>
        /// 解码回退链: 显式 encoding -&gt; 响应 Content-Type 声明的 charset -&gt; UTF-8。
        /// </para>
        /// </summary>
        /// <param name="encoding">调用方显式指定的编码; 为 <c>null</c> 时先尝试响应头 charset, 再回退 UTF-8。</param>
        /// <returns>解码后的字符串。</returns>
        public string GetString(Encoding? encoding = null)
        {
            // Data is still null-checked because an init accessor can set it to null. E.g. with no
            // argument and Content-Type "text/html; charset=iso-8859-1", Latin-1 is used; an
            // unknown charset falls to UTF-8.
            return (encoding ?? TryResolveEncodingFromHeaders() ?? Encoding.UTF8).GetString(Data ?? Array.Empty<byte>());
        }

        private HttpRequestFailedException CreateFailureException(string context = null)
        {
            // E.g. context "load quote" with a GET that got 404 "Not Found" gives "load quote: GET
            // <url> failed with status 404 (NotFound): Not Found".
            var errorMessage = string.IsNullOrWhiteSpace(context)
                ? BuildFailureMessage()
                : $"{context}: {BuildFailureMessage()}";

            return new HttpRequestFailedException(this, errorMessage, BuildInnerException());
        }

        private string BuildFailureMessage()
        {
            var method = string.IsNullOrWhiteSpace(Method) ? "HTTP" : Method;
            var target = string.IsNullOrWhiteSpace(RequestUrl) ? OriginalUrl : RequestUrl;
            var failureMessage = Failure?.Message ?? "HTTP request failed.";
            // No status means no response headers were recorded, so the status part is left out of
            // the message.
            if (StatusCode is null)
            {
                return $"{method} {target} failed: {failureMessage}";
            }

            return $"{method} {target} failed with status {(int)StatusCode} ({StatusCode}): {failureMessage}";
        }

        /// <summary>
        /// Chooses the captured exception, else a new HttpRequestException carrying the status
        /// code, else an InvalidOperationException, so the thrown exception always has a non-null
        /// inner exception.
        /// </summary>
        private Exception BuildInnerException()
        {
            if (Failure?.Exception is not null)
            {
                return Failure.Exception;
            }

            if (StatusCode is not null)
            {
                return new HttpRequestException(Failure?.Message ?? "HTTP status error.", null, StatusCode);
            }

            return new InvalidOperationException(Failure?.Message ?? "HTTP request failed.");
        }

        /// <summary>
        /// Returns null for a missing or blank Content-Type, no charset parameter, an empty value,
        /// or a name Encoding.GetEncoding rejects.
        /// </summary>
        private Encoding? TryResolveEncodingFromHeaders()
        {
            if (!Headers.TryGetValue("Content-Type", out var contentType) || string.IsNullOrWhiteSpace(contentType))
            {
                return null;
            }

            var charsetIndex = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (charsetIndex < 0)
            {
                return null;
            }

            // Takes the text after "charset=", trims it, then cuts at the next semicolon; e.g.
            // "text/html; charset=iso-8859-1; x=1" yields "iso-8859-1".
            var charsetValue = contentType[(charsetIndex + "charset=".Length)..].Trim().Trim('"', '\'');
            var semi = charsetValue.IndexOf(';');
            if (semi >= 0)
            {
                charsetValue = charsetValue[..semi].Trim();
            }

            if (string.IsNullOrWhiteSpace(charsetValue))
            {
                return null;
            }

            try
            {
                return Encoding.GetEncoding(charsetValue);
            }
            catch
            {
                // 不识别的 charset 按缺失处理, 回退 UTF-8。
                return null;
            }
        }
    }
}
