/*
 * Decides which addresses a debug WebView may load and which page origins the bridge accepts,
 * using one case-insensitive host set for remote pages and one extension set for local files.
 * TryNormalizeTarget cleans user input and sends fully qualified paths and file URIs to the
 * local-file check and other absolute URIs to the remote check. IsBridgeAllowed applies the same
 * sets to a URI that is already loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalvaRia.CompositeControl;

public static class GalvaRiaWebBridgeDebugAccessPolicy
{
    /// <summary>
    /// Matching is on the exact host name, so a subdomain of a listed host does not pass.
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedRemoteHosts =
        new HashSet<string>(new[]
        {
            "fupage.brokerage.example",
            "sp.brokerage.example",
            "eq.brokerage.example",
            "upass.brokerage.example",
            "indicator.brokerage.example",
            "futures-test.brokerage.example",
            "news.brokerage.example",
            "goodsfu.brokerage.example",
            "indicator.brokerage.example",
            "mirror.mirrorsite.example"
        }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Path.GetExtension includes the dot, so "a.HTML" matches and a name with no extension does
    /// not.
    /// </summary>
    private static readonly HashSet<string> AllowedLocalExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".htm",
        ".html"
    };

    /// <summary>
    /// On failure normalizedUrl is empty and errorMessage holds a user-facing message; on success
    /// errorMessage stays empty.
    /// </summary>
    public static bool TryNormalizeTarget(
        string? input,
        out string normalizedUrl,
        out string errorMessage)
    {
        normalizedUrl = string.Empty;
        errorMessage = string.Empty;

        // Whitespace is trimmed before the quotes, so an input of  "C:\a.html"  (with spaces
        // outside the quotes) becomes C:\a.html.
        var trimmed = input?.Trim().Trim('"') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            errorMessage = "请输入测试 URL 或本地 HTML 文件路径。";
            return false;
        }

        // Relative paths fall through to URI parsing and are rejected unless they form an absolute
        // URI.
        if (Path.IsPathFullyQualified(trimmed))
            return TryNormalizeLocalFile(trimmed, out normalizedUrl, out errorMessage);

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            errorMessage = "地址格式无效，请输入完整 URL 或本地 HTML 绝对路径。";
            return false;
        }

        // Going through LocalPath means both a plain path and a file URI for the same file yield
        // the same normalized URL.
        if (uri.IsFile)
            return TryNormalizeLocalFile(uri.LocalPath, out normalizedUrl, out errorMessage);

        if (!IsAllowedRemoteUri(uri))
        {
            errorMessage = "该远程域名不在客户端维护的 WebView 调试白名单中。";
            return false;
        }

        normalizedUrl = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// For file URIs only the extension is checked, not whether the file exists; other URIs use the
    /// scheme and host check.
    /// </summary>
    public static bool IsBridgeAllowed(Uri uri)
    {
        if (uri.IsFile)
            return AllowedLocalExtensions.Contains(Path.GetExtension(uri.LocalPath));

        return IsAllowedRemoteUri(uri);
    }

    /// <summary>
    /// The debug lists are consulted only when the production check has already denied the URI.
    /// </summary>
    public static bool IsBridgeAllowed(Uri uri, bool productionSourceAllowed)
        => productionSourceAllowed || IsBridgeAllowed(uri);

    private static bool TryNormalizeLocalFile(
        string path,
        out string normalizedUrl,
        out string errorMessage)
    {
        normalizedUrl = string.Empty;
        errorMessage = string.Empty;

        string fullPath;
        try
        {
            // GetFullPath can throw on an invalid or unsupported path; its message is appended to
            // the error.
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception exception)
        {
            errorMessage = "本地文件路径无效：" + exception.Message;
            return false;
        }

        // Existence is checked before the extension, so a missing .txt file reports "not found".
        if (!File.Exists(fullPath))
        {
            errorMessage = "本地 HTML 文件不存在。";
            return false;
        }

        if (!AllowedLocalExtensions.Contains(Path.GetExtension(fullPath)))
        {
            errorMessage = "本地调试只允许加载 .html 或 .htm 文件。";
            return false;
        }

        normalizedUrl = new Uri(fullPath).AbsoluteUri;
        return true;
    }

    private static bool IsAllowedRemoteUri(Uri uri)
    {
        // Only http and https pass; for example, ftp to a listed host is rejected.
        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        // Loopback hosts such as localhost pass without being in the host set, but only after the
        // scheme check.
        if (uri.IsLoopback)
            return true;

        return AllowedRemoteHosts.Contains(uri.Host);
    }
}
