using System;
using System.Net;

namespace GalvaRia.Http
{
    /// <summary>
    /// HTTP 请求异常。
    /// 普通请求失败应通过 <see cref="HttpRequestResult.EnsureSuccess"/> 抛出强类型异常,
    /// 调用方通过异常语义处理。
    /// </summary>
    public sealed class HttpRequestFailedException : Exception
    {
        /// <summary>
        /// 创建请求异常。
        /// </summary>
        /// <param name="result">失败结果。</param>
        /// <param name="message">异常说明。</param>
        /// <param name="innerException">原始异常。</param>
        public HttpRequestFailedException(HttpRequestResult result, string message, Exception innerException = null)
            : base(message, innerException)
        {
            // A failure exception always carries its result, because Kind and StatusCode read
            // through it with no null check. A result whose Failure is null still works: Kind then
            // reports Unexpected, and StatusCode is null when the failure came before any
            // response.
            Result = result ?? throw new ArgumentNullException(nameof(result));
        }

        /// <summary>
        /// 获取本次失败请求的结果对象。
        /// </summary>
        /// <value>本次失败请求的结果对象。</value>
        public HttpRequestResult Result { get; }

        /// <summary>
        /// 获取最终失败类型, 便于调用方区分超时 / 响应超大 / HTTP 状态错误等。
        /// </summary>
        /// <value>请求失败类型。</value>
        internal HttpRequestErrorKind Kind => Result.Failure?.Kind ?? HttpRequestErrorKind.Unexpected;

        /// <summary>
        /// 获取 HTTP 状态码; 如果失败发生在收到响应之前, 则返回 <c>null</c>。
        /// </summary>
        /// <value>HTTP 状态码, 如果失败发生在收到响应之前, 则返回 <c>null</c>。</value>
        public HttpStatusCode? StatusCode => Result.StatusCode;
    }

    /// <summary>
    /// HTTP 失败信息。
    /// </summary>
    internal sealed class HttpRequestFailure
    {
        /// <summary>
        /// 获取本次失败的错误类型。
        /// </summary>
        /// <value>本次失败的错误类型。</value>
        public HttpRequestErrorKind Kind { get; init; }

        /// <summary>
        /// 获取本次失败的可读错误消息。
        /// </summary>
        /// <value>本次失败的可读错误消息。</value>
        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// 获取或初始化本次操作失败时附带的异常。
        /// </summary>
        /// <value>本次操作失败时附带的异常。</value>
        public Exception? Exception { get; init; }

        /// <summary>
        /// 获取参与原始请求处理的 HTTP 尝试次数。
        /// </summary>
        /// <value>参与原始请求处理的 HTTP 尝试次数。</value>
        public int AttemptCount { get; init; }
    }
}
