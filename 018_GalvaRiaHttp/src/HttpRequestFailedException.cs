/*
 * Wraps an HttpRequestResult in an exception, rejecting null, so catch blocks can read its status
 * code and failure category.
 */
using System;
using System.Net;

namespace GalvaRia.Http;

/// <summary>
/// HTTP 请求失败异常。
/// 用于承载统一 HTTP 请求失败的分类、状态码和原始失败 payload。
/// 不负责发起请求、解释业务错误或决定 UI 展示方式。
/// </summary>
public sealed class HttpRequestFailedException : Exception
{
    public HttpRequestFailedException(
        HttpRequestResult result,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Result = result ?? throw new ArgumentNullException(nameof(result));
    }

    public HttpRequestResult Result { get; }

    /// <summary>
    /// Falls back to Unexpected when the result carries no Failure payload.
    /// </summary>
    internal HttpRequestErrorKind Kind => Result.Failure?.Kind
        ?? HttpRequestErrorKind.Unexpected;

    public HttpStatusCode? StatusCode => Result.StatusCode;
}
