/*
 * Describes one authentication HTTP call as plain data: name, method, URL, body, headers, content
 * type and text encoding. A pluggable transport can send it from these values alone, and every
 * property must be set at construction and is read-only afterwards.
 */
using System.Text;
using AuthInternal;

namespace GalvaRia.AuthCore;

/// <summary>
/// 认证HTTP请求描述，便于对接插件可配置传输层。
/// </summary>
public sealed class AuthCoreHttpRequest
{
    public required string Name { get; init; } = string.Empty;

    public required string Method { get; init; } = "GET";

    public required string Url { get; init; } = string.Empty;

    public required string Body { get; init; } = string.Empty;

    public required Dictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();

    public required string ContentType { get; init; } = "application/x-www-form-urlencoded";

    public required Encoding RequestEncoding { get; init; } = CryptoUtils.GbkEncoding;
}
