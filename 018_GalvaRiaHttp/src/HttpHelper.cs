/*
 * Offers static GET, POST, PUT and DELETE helpers. Each one packs its arguments into a new
 * HttpRequestOptions through CreateRequestOptions and passes it to the private SendAsync, which
 * forwards it to HttpTransport.SendAsync. The synchronous variants block on that same asynchronous
 * path instead of using a separate transport. The wrappers that return strings or bytes pass the
 * result through EnsureSuccess with a message naming the operation, then read either Data or
 * GetString(encoding). The class holds no fields, so calls share no state here.
 */
using System.Net.Http;
using System.Text;

namespace GalvaRia.Http
{
    public static class HttpHelper
    {
        /// <summary>
        /// 異步統一發送（核心）
        /// </summary>
        private static Task<HttpRequestResult> SendAsync(HttpRequestOptions requestOptions, CancellationToken cancellationToken = default)
        {
            // Single funnel for every request built in this class: the options and token are
            // handed to HttpTransport unchanged, so any transport-level behaviour applies to all
            // helpers alike.
            return HttpTransport.SendAsync(requestOptions, cancellationToken);
        }

        /// <summary>
        /// 同步統一發送（核心）
        /// </summary>
        private static HttpRequestResult Send(HttpRequestOptions requestOptions)
        {
            // Blocks the calling thread until the asynchronous send completes.
            // GetAwaiter().GetResult() rethrows the task's original exception directly rather than
            // wrapping it in an AggregateException. No cancellation token can be passed this way,
            // so the default token is used.
            return SendAsync(requestOptions).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        #region 異步請求

        /// <summary>
        /// Convenience GET overload. It leaves applyDnsOverride out of the CreateRequestOptions
        /// call, so that option takes its default of true there. Use the longer overload to turn it
        /// off.
        /// </summary>
        public static Task<HttpRequestResult> GetAsync(string url,
                                                       string contentType = "application/x-www-form-urlencoded",
                                                       int timeout = 4000,
                                                       string? cookie = null,
                                                       Dictionary<string, string>? headers = null,
                                                       CancellationToken cancellationToken = default,
                                                       int? maxResponseBytes = null,
                                                       bool allowAutoRedirect = true,
                                                       bool suppressSensitiveLogging = false)
        {
            // A GET sends no body, so null is passed for body while the contentType argument is
            // still forwarded into the options.
            return SendAsync(CreateRequestOptions(HttpMethod.Get, url, null, contentType, timeout, cookie, headers, maxResponseBytes, allowAutoRedirect, suppressSensitiveLogging),
                             cancellationToken);
        }

        /// <summary>
        /// Same as the shorter GET overload but with no defaults and an explicit applyDnsOverride
        /// flag. Because every parameter is required, a call with nine arguments still binds to the
        /// shorter overload, not to this one.
        /// </summary>
        public static Task<HttpRequestResult> GetAsync(string url,
                                                       string contentType,
                                                       int timeout,
                                                       string? cookie,
                                                       Dictionary<string, string>? headers,
                                                       CancellationToken cancellationToken,
                                                       int? maxResponseBytes,
                                                       bool allowAutoRedirect,
                                                       bool suppressSensitiveLogging,
                                                       bool applyDnsOverride)
        {
            // Identical to the shorter overload's options except that applyDnsOverride comes from
            // the caller instead of CreateRequestOptions' default.
            return SendAsync(CreateRequestOptions(HttpMethod.Get,
                                                  url,
                                                  null,
                                                  contentType,
                                                  timeout,
                                                  cookie,
                                                  headers,
                                                  maxResponseBytes,
                                                  allowAutoRedirect,
                                                  suppressSensitiveLogging,
                                                  applyDnsOverride),
                             cancellationToken);
        }

        /// <summary>
        /// Convenience POST overload with a raw byte body. As with the short GetAsync,
        /// applyDnsOverride is not passed, so CreateRequestOptions sets it to true.
        /// </summary>
        public static Task<HttpRequestResult> PostAsync(string url,
                                                        byte[]? data,
                                                        string contentType = "application/x-www-form-urlencoded",
                                                        int timeout = 4000,
                                                        string? cookie = null,
                                                        Dictionary<string, string>? headers = null,
                                                        CancellationToken cancellationToken = default,
                                                        int? maxResponseBytes = null,
                                                        bool allowAutoRedirect = true,
                                                        bool suppressSensitiveLogging = false)
        {
            // The data array is placed in the options as-is; a null array gives a request with no
            // body.
            return SendAsync(CreateRequestOptions(HttpMethod.Post, url, data, contentType, timeout, cookie, headers, maxResponseBytes, allowAutoRedirect, suppressSensitiveLogging),
                             cancellationToken);
        }

        /// <summary>
        /// Fully explicit POST overload that also lets the caller set applyDnsOverride. Having no
        /// optional parameters, it is chosen only when all eleven arguments are supplied.
        /// </summary>
        public static Task<HttpRequestResult> PostAsync(string url,
                                                        byte[]? data,
                                                        string contentType,
                                                        int timeout,
                                                        string? cookie,
                                                        Dictionary<string, string>? headers,
                                                        CancellationToken cancellationToken,
                                                        int? maxResponseBytes,
                                                        bool allowAutoRedirect,
                                                        bool suppressSensitiveLogging,
                                                        bool applyDnsOverride)
        {
            // Only applyDnsOverride differs from the options the shorter POST overload builds.
            return SendAsync(CreateRequestOptions(HttpMethod.Post,
                                                  url,
                                                  data,
                                                  contentType,
                                                  timeout,
                                                  cookie,
                                                  headers,
                                                  maxResponseBytes,
                                                  allowAutoRedirect,
                                                  suppressSensitiveLogging,
                                                  applyDnsOverride),
                             cancellationToken);
        }
        #endregion

        #region 原始同步請求

        /// <summary>
        /// Blocking GET used by GetString. Options take the CreateRequestOptions defaults: no
        /// response size limit, redirects allowed, normal logging and DNS override on.
        /// </summary>
        private static HttpRequestResult Get(string url,
                                             string contentType = "application/x-www-form-urlencoded",
                                             int timeout = 4000,
                                             string? cookie = null,
                                             Dictionary<string, string>? headers = null)
        {
            // Goes through Send, so the request still runs on the asynchronous transport while
            // this thread waits.
            return Send(CreateRequestOptions(HttpMethod.Get, url, null, contentType, timeout, cookie, headers));
        }

        /// <summary>
        /// Blocking POST used by PostBytes, with the same CreateRequestOptions defaults as Get.
        /// </summary>
        private static HttpRequestResult Post(string url,
                                              byte[]? data,
                                              string contentType = "application/x-www-form-urlencoded",
                                              int timeout = 4000,
                                              string? cookie = null,
                                              Dictionary<string, string>? headers = null)
        {
            // Body bytes are forwarded unchanged; encoding a string is the caller's job.
            return Send(CreateRequestOptions(HttpMethod.Post, url, data, contentType, timeout, cookie, headers));
        }

        /// <summary>
        /// PUT has no public raw overload; PutStringAsync is its caller and supplies the encoded
        /// body.
        /// </summary>
        private static Task<HttpRequestResult> PutAsync(string url,
                                                        byte[]? data,
                                                        string contentType = "application/x-www-form-urlencoded",
                                                        int timeout = 4000,
                                                        string? cookie = null,
                                                        Dictionary<string, string>? headers = null,
                                                        CancellationToken cancellationToken = default)
        {
            // Unlike the public GET and POST overloads, no response size limit, redirect or
            // logging choice can be passed, so the CreateRequestOptions defaults always apply.
            return SendAsync(CreateRequestOptions(HttpMethod.Put, url, data, contentType, timeout, cookie, headers), cancellationToken);
        }

        /// <summary>
        /// DELETE here takes a body just like PUT. DeleteStringAsync always supplies one, even when
        /// the string is empty.
        /// </summary>
        private static Task<HttpRequestResult> DeleteAsync(string url,
                                                           byte[]? data,
                                                           string contentType = "application/x-www-form-urlencoded",
                                                           int timeout = 4000,
                                                           string? cookie = null,
                                                           Dictionary<string, string>? headers = null,
                                                           CancellationToken cancellationToken = default)
        {
            // Uses the same default options as PutAsync; only the HTTP method differs.
            return SendAsync(CreateRequestOptions(HttpMethod.Delete, url, data, contentType, timeout, cookie, headers),
                             cancellationToken);
        }
        #endregion

        #region 原始發送功能
        /// <summary>
        /// 根據網站網址發送Get請求，獲取網站原始編碼。
        /// </summary>
        public static async Task<string> GetStringAsync(string url,
                                                        string contentType = "application/x-www-form-urlencoded",
                                                        int timeout = 4000,
                                                        Encoding? encoding = null,
                                                        string? cookie = null,
                                                        Dictionary<string, string>? headers = null,
                                                        CancellationToken cancellationToken = default)
        {
            // The nine arguments pick the first GetAsync overload: no size limit, redirects on,
            // logging not suppressed and applyDnsOverride left at true. The encoding may be null
            // and is passed straight to GetString, which then decides how to decode.
            return (await GetAsync(url, contentType, timeout, cookie, headers, cancellationToken, null, true, false).ConfigureAwait(false))
                   .EnsureSuccess("HTTP GET failed")
                   .GetString(encoding);
        }

        /// <summary>
        /// 根據網站網址發送Get請求，獲取網站原始編碼。
        /// </summary>
        public static string GetString(string url,
                                       string contentType = "application/x-www-form-urlencoded",
                                       int timeout = 4000,
                                       Encoding? encoding = null,
                                       string? cookie = null,
                                       Dictionary<string, string>? headers = null)
        {
            // Blocking counterpart of GetStringAsync. It runs through the private Get and Send, so
            // there is no cancellation token.
            return Get(url, contentType, timeout, cookie, headers)
                   .EnsureSuccess("HTTP GET failed")
                   .GetString(encoding);
        }

        /// <summary>
        /// 根據網站網址發送Get請求，返回原始字節數據。
        /// </summary>
        public static async Task<byte[]> GetBytesAsync(string url, int timeout = 4000)
        {
            // Passes CancellationToken.None, so this call cannot be cancelled and ends only by
            // completion, failure or the timeout passed to the transport. The returned array is
            // the result's Data after the EnsureSuccess check.
            return (await GetAsync(url, "application/x-www-form-urlencoded", timeout, null, null, CancellationToken.None, null, true, false)
                    .ConfigureAwait(false))
                   .EnsureSuccess("HTTP GET (byte[]) failed")
                   .Data;
        }

        /// <summary>
        /// 根據網站網址發送Get請求，獲取網站原始編碼和Cookies。
        /// </summary>
        public static async Task<(string Html, Dictionary<string, string> Cookies)> GetWithCookiesAsync(string url,
                                                                                                        int timeout = 4000,
                                                                                                        Encoding? encoding = null)
        {
            // Same request shape as GetBytesAsync. The checked result is kept in r because both
            // its body and its cookies are read.
            var r = (await GetAsync(url, "application/x-www-form-urlencoded", timeout, null, null, CancellationToken.None, null, true, false)
                     .ConfigureAwait(false))
                    .EnsureSuccess("HTTP GET (with cookies) failed");
            // The cookies are copied into a new dictionary, so changes the caller makes do not
            // reach the result object r.
            return (r.GetString(encoding), new Dictionary<string, string>(r.Cookies));
        }

        /// <summary>
        /// 發送數據到遠程網站
        /// </summary>
        public static async Task<string> PostStringAsync(string url,
                                                         string data,
                                                         string contentType = "application/x-www-form-urlencoded",
                                                         int timeout = 4000,
                                                         Encoding? encoding = null,
                                                         string? cookie = null,
                                                         Dictionary<string, string>? headers = null,
                                                         CancellationToken cancellationToken = default)
        {
            // The string body is encoded with the caller's encoding, or UTF-8 when none is given.
            // For example, "a=1&b=ü" with the default gives 8 bytes, because ü takes two bytes in
            // UTF-8.
            var body = (encoding ?? Encoding.UTF8).GetBytes(data);
            // The same encoding argument, which may be null, is then passed to GetString for the
            // response. So a null encoding means UTF-8 for the request but leaves the response
            // decoding to GetString.
            return (await PostAsync(url, body, contentType, timeout, cookie, headers, cancellationToken).ConfigureAwait(false))
                   .EnsureSuccess("HTTP POST failed")
                   .GetString(encoding);
        }

        /// <summary>
        /// 發送數據到遠程網站
        /// </summary>
        private static string PostString(string url,
                                         string data,
                                         string contentType = "application/x-www-form-urlencoded",
                                         int timeout = 4000,
                                         Encoding? encoding = null,
                                         string? cookie = null,
                                         Dictionary<string, string>? headers = null)
        {
            // Blocks on PostStringAsync rather than on the private Send, so it follows the async
            // path in full, including the UTF-8 fallback, with the default cancellation token.
            return PostStringAsync(url, data, contentType, timeout, encoding, cookie, headers).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 發送數據到遠程網站
        /// </summary>
        public static async Task<string> PostBytesAsync(string url,
                                                        byte[] data,
                                                        string contentType = "application/x-www-form-urlencoded",
                                                        int timeout = 4000,
                                                        Encoding? encoding = null,
                                                        string? cookie = null,
                                                        Dictionary<string, string>? headers = null)
        {
            // No cancellation token parameter exists here, so PostAsync gets its default token.
            // The encoding argument only affects how the response is decoded, since the body is
            // already bytes.
            return (await PostAsync(url, data, contentType, timeout, cookie, headers).ConfigureAwait(false))
                   .EnsureSuccess("HTTP POST (byte[]) failed")
                   .GetString(encoding);
        }

        /// <summary>
        /// 發送數據到遠程網站
        /// </summary>
        public static string PostBytes(string url,
                                       byte[] data,
                                       string contentType = "application/x-www-form-urlencoded",
                                       int timeout = 4000,
                                       Encoding? encoding = null,
                                       string? cookie = null,
                                       Dictionary<string, string>? headers = null)
        {
            // Blocking variant that goes through the private Post and Send; the response is
            // decoded the same way as in PostBytesAsync.
            return Post(url, data, contentType, timeout, cookie, headers)
                   .EnsureSuccess("HTTP POST (byte[]) failed")
                   .GetString(encoding);
        }

        /// <summary>
        /// 發送數據到遠程網站
        /// </summary>
        public static async Task<string> PutStringAsync(string url,
                                                        string data,
                                                        string contentType = "application/x-www-form-urlencoded",
                                                        int timeout = 4000,
                                                        Encoding? encoding = null,
                                                        string? cookie = null,
                                                        Dictionary<string, string>? headers = null,
                                                        CancellationToken cancellationToken = default)
        {
            // Same body encoding rule as PostStringAsync: the caller's encoding, otherwise UTF-8.
            var body = (encoding ?? Encoding.UTF8).GetBytes(data);
            // PutAsync supplies the default options; the response is checked with a PUT-specific
            // message and decoded with the possibly null encoding.
            return (await PutAsync(url, body, contentType, timeout, cookie, headers, cancellationToken).ConfigureAwait(false))
                   .EnsureSuccess("HTTP PUT failed")
                   .GetString(encoding);
        }

        /// <summary>
        /// 發送數據到遠程網站
        /// </summary>
        public static async Task<string> DeleteStringAsync(string url,
                                                           string data,
                                                           string contentType = "application/x-www-form-urlencoded",
                                                           int timeout = 4000,
                                                           Encoding? encoding = null,
                                                           string? cookie = null,
                                                           Dictionary<string, string>? headers = null,
                                                           CancellationToken cancellationToken = default)
        {
            // The data string is encoded and sent as the DELETE request body. An empty string
            // gives a zero-length array, not a null body.
            var body = (encoding ?? Encoding.UTF8).GetBytes(data);
            // Result handling matches PutStringAsync apart from the method and the EnsureSuccess
            // message.
            return (await DeleteAsync(url, body, contentType, timeout, cookie, headers, cancellationToken).ConfigureAwait(false))
                   .EnsureSuccess("HTTP DELETE failed")
                   .GetString(encoding);
        }
        #endregion

        /// <summary>
        /// Central builder for request options. Its defaults (no size limit, redirects allowed,
        /// logging not suppressed, applyDnsOverride true) are what every helper that omits these
        /// arguments ends up with.
        /// </summary>
        private static HttpRequestOptions CreateRequestOptions(HttpMethod method,
                                                               string url,
                                                               byte[]? body,
                                                               string contentType,
                                                               int timeout,
                                                               string? cookie,
                                                               Dictionary<string, string>? headers,
                                                               int? maxResponseBytes = null,
                                                               bool allowAutoRedirect = true,
                                                               bool suppressSensitiveLogging = false,
                                                               bool applyDnsOverride = true)
        {
            // A new options object is created for each call, so the headers dictionary and body
            // array are referenced, not copied. Changing them before the send finishes changes
            // what the options hold.
            return new HttpRequestOptions
                   {
                       Method = method,
                       Url = url,
                       Body = body,
                       ContentType = contentType,
                       Timeout = timeout,
                       MaxResponseBytes = maxResponseBytes,
                       Cookie = cookie,
                       Headers = headers,
                       AllowAutoRedirect = allowAutoRedirect,
                       SuppressSensitiveLogging = suppressSensitiveLogging,
                       ApplyDnsOverride = applyDnsOverride
                   };
        }
    }
}
