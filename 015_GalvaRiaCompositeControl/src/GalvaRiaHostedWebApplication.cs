/*
 * Describes a web application shown in the browser: a loopback document, an optional preview page
 * on the same server, and the host callback the page uses to call methods. The constructors
 * validate everything up front and throw ArgumentException on bad input. IsNavigationAllowed and
 * IsDocumentAllowed later compare URIs against the stored document. GalvaRiaHostedWebProtocol
 * fixes the callable method names, the distinct handshake and close methods, and per-request
 * timeout rules.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace GalvaRia.CompositeControl;

/// <summary>
/// HTML 仅能通过构造参数取得的 API 调用宿主载荷；宿主拥有权限授予与实际方法。
/// </summary>
public sealed class GalvaRiaHostedWebApplication(
    Uri documentUri,
    Func<string, string, JsonElement, CancellationToken, Task<object?>> invokeAsync,
    Action<string>? documentClosed = null,
    Uri? previewDocumentUri = null,
    GalvaRiaHostedWebProtocol? protocol = null)
{
    public Uri DocumentUri { get; } = documentUri.Scheme == Uri.UriSchemeHttp
        && documentUri.Host == "127.0.0.1"
        && string.IsNullOrEmpty(documentUri.UserInfo)
        && string.IsNullOrEmpty(documentUri.Query)
            ? documentUri
            : throw new ArgumentException("受管 Web 应用必须使用宿主拥有的 loopback 文档。", nameof(documentUri));
    internal GalvaRiaHostedWebProtocol? Protocol { get; } = protocol;
    /// <summary>
    /// A null callback throws ArgumentNullException at construction.
    /// </summary>
    internal Func<string, string, JsonElement, CancellationToken, Task<object?>> InvokeAsync { get; } = invokeAsync ?? throw new ArgumentNullException(nameof(invokeAsync));
    internal Action<string>? DocumentClosed { get; } = documentClosed;
    /// <summary>
    /// A preview page must share scheme and authority (host and port) with the document and carry
    /// no query or user info. Because &amp;&amp; binds tighter than ||, a null preview passes
    /// without the other checks and disables preview navigation.
    /// </summary>
    private Uri? PreviewDocumentUri { get; } = previewDocumentUri is null
        || previewDocumentUri.Scheme == documentUri.Scheme
        && previewDocumentUri.Authority == documentUri.Authority
        && string.IsNullOrEmpty(previewDocumentUri.Query)
        && string.IsNullOrEmpty(previewDocumentUri.UserInfo)
            ? previewDocumentUri
            : throw new ArgumentException("预览页必须由同一本机资源服务提供。", nameof(previewDocumentUri));

    /// <summary>
    /// Beyond the document itself, this also admits the preview page and about:srcdoc (an iframe
    /// filled through srcdoc), but only when a preview page was given.
    /// </summary>
    public bool IsNavigationAllowed(Uri uri)
        => IsDocumentAllowed(uri)
            || PreviewDocumentUri is not null && (uri == PreviewDocumentUri || uri.AbsoluteUri == "about:srcdoc");

    public bool IsDocumentAllowed(Uri uri)
        => uri.Scheme == DocumentUri.Scheme
            && uri.Host == DocumentUri.Host
            && uri.Port == DocumentUri.Port
            && uri.AbsolutePath == DocumentUri.AbsolutePath
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.UserInfo);
}

public sealed class GalvaRiaHostedWebProtocol
{
    public GalvaRiaHostedWebProtocol(
        string handshakeMethod, string documentClosedMethod, IEnumerable<string> methods,
        IEnumerable<GalvaRiaWebRequestTimeout>? timeouts = null, string? diagnosticLogPrefix = null)
    {
        // The handshake is always added to the allowed set, while the close method must stay out
        // of it.
        ArgumentException.ThrowIfNullOrWhiteSpace(handshakeMethod);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentClosedMethod);
        if (handshakeMethod == documentClosedMethod)
            throw new ArgumentException("握手与关闭方法必须不同。");
        // For example, the prefix "Web2" passes, while "web-2" or an empty string throws. Null
        // means no prefix.
        if (diagnosticLogPrefix is not null
            && (diagnosticLogPrefix.Length is < 1 or > 32 || diagnosticLogPrefix.Any(c => !char.IsAsciiLetterOrDigit(c))))
            throw new ArgumentException("诊断日志前缀必须为 1 至 32 位 ASCII 字母或数字。", nameof(diagnosticLogPrefix));
        HandshakeMethod = handshakeMethod;
        DocumentClosedMethod = documentClosedMethod;
        DiagnosticLogPrefix = diagnosticLogPrefix;
        // Uses an ordinal set, so method names are case-sensitive and duplicates collapse. A blank
        // name, or listing the close method, makes the check below throw.
        Methods = methods.Append(handshakeMethod)
            .ToFrozenSet(StringComparer.Ordinal);
        if (Methods.Any(string.IsNullOrWhiteSpace) || Methods.Contains(documentClosedMethod))
            throw new ArgumentException("授权方法无效。", nameof(methods));
        // Each rule must name an allowed method (the handshake counts), a non-blank parameter and
        // a non-null value, with 1 to 3,600,000 ms, that is, at most one hour.
        Timeouts = (timeouts ?? []).ToArray();
        if (Timeouts.Any(rule => !Methods.Contains(rule.Method) || string.IsNullOrWhiteSpace(rule.Parameter)
            || rule.Value is null || rule.Milliseconds is < 1 or > 3_600_000))
            throw new ArgumentException("请求期限必须属于已授权方法且在一小时以内。", nameof(timeouts));
    }
    public string HandshakeMethod { get; }
    public string DocumentClosedMethod { get; }
    internal FrozenSet<string> Methods { get; }
    internal GalvaRiaWebRequestTimeout[] Timeouts { get; }
    internal string? DiagnosticLogPrefix { get; }
}

/// <summary>
/// The record does no checking of its own. GalvaRiaHostedWebProtocol validates the rules it is
/// given.
/// </summary>
public sealed record GalvaRiaWebRequestTimeout(
    string Method, string Parameter, string Value, int Milliseconds);
