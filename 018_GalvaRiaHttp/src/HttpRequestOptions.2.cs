using System.Collections.Generic;
using System.Net.Http;

namespace GalvaRia.Http;

/// <summary>
/// HTTP 请求配置。
/// 承载 SDK 内部统一 HTTP 请求所需的 URL、方法、消息体、Cookie 和 Header 配置。
/// 不负责执行请求、封装响应或维护会话状态。
/// </summary>
internal sealed class HttpRequestOptions
{
    public string Url { get; init; } = string.Empty;

    public byte[]? Body { get; init; }

    public HttpMethod Method { get; init; } = HttpMethod.Get;

    /// <summary>
    /// Sent with Body; a request that does not use form encoding must set this.
    /// </summary>
    public string ContentType { get; init; } = "application/x-www-form-urlencoded";

    public string? Cookie { get; init; }

    /// <summary>
    /// Default of 4000; the unit is not fixed by the code shown here.
    /// </summary>
    public int Timeout { get; init; } = 4000;

    /// <summary>
    /// Null means no extra headers are added.
    /// </summary>
    public Dictionary<string, string>? Headers { get; init; }
}
