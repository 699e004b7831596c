using System;

namespace GalvaRia.Http;

/// <summary>
/// HTTP 请求失败的结构化 payload。
/// 它允许 <see cref="HttpRequestResult"/> 保留失败分类、尝试次数和底层异常，
/// 避免调用方通过解析展示文案获取自动化判断所需的事实。
/// </summary>
internal sealed class HttpRequestFailure
{
    /// <summary>
    /// Callers make automated decisions from this value and not from Message.
    /// </summary>
    public HttpRequestErrorKind Kind { get; init; }

    public string Message { get; init; } = string.Empty;

    public Exception? Exception { get; init; }

    /// <summary>
    /// The number of attempts that were made before the request was given up.
    /// </summary>
    public int AttemptCount { get; init; }
}
