/*
 * Stores HTML under the SHA-256 of its UTF-8 bytes and serves it over a local HTTP listener.
 * TryPublish hashes the content and writes it once, and the asset server's request loop maps GET
 * /{hash}.html to TryRead. TryRead checks the hash format before building any path, then tries the
 * current path function and, if one was given, the previous one. The server picks a free loopback
 * port in its constructor, starts listening and runs its loop in the background until Dispose
 * stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 组合 HTML 的内容寻址存储：文件名即内容的 SHA-256（64 位小写十六进制），同一内容只写一次。
/// </summary>
internal sealed class DiyCompositionHtmlStore
{
    /// <summary>
    /// Maps a hash to its file path; TryPublish writes there and TryRead looks there first.
    /// </summary>
    private readonly Func<string, string> _getHtmlPath;
    /// <summary>
    /// Optional second lookup used only by TryRead; TryPublish never writes to it.
    /// </summary>
    private readonly Func<string, string>? _getPreviousHtmlPath;

    public DiyCompositionHtmlStore(Func<string, string> getHtmlPath, Func<string, string>? getPreviousHtmlPath = null)
    {
        _getHtmlPath = getHtmlPath ?? throw new ArgumentNullException(nameof(getHtmlPath));
        _getPreviousHtmlPath = getPreviousHtmlPath;
    }

    public static bool IsValidSha256(string? hash)
    {
        // 64 characters is the 32 SHA-256 bytes in hex; null also fails this pattern.
        if (hash is not { Length: 64 })
        {
            return false;
        }

        foreach (var c in hash)
        {
            // Only lowercase hex passes, matching Convert.ToHexStringLower, so an uppercase hash
            // is rejected before any path is built from it.
            if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An expected hash, when given, must equal the hash of the content; the file is written only
    /// when no file with that hash exists yet.
    /// </summary>
    public bool TryPublish(string? html, string? expectedHash, out string hash, out string failure)
    {
        hash = string.Empty;
        // Null and empty HTML fail here; whitespace-only HTML is still hashed and stored.
        if (string.IsNullOrEmpty(html))
        {
            failure = "HTML 内容为空。";
            return false;
        }

        var bytes = Encoding.UTF8.GetBytes(html);
        var computed = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // A blank expected hash skips the check; a given one is trimmed and compared ordinally, so
        // it must be lowercase to match.
        if (!string.IsNullOrWhiteSpace(expectedHash) && !string.Equals(expectedHash.Trim(), computed, StringComparison.Ordinal))
        {
            failure = "HTML 内容哈希不匹配。";
            return false;
        }

        try
        {
            var path = _getHtmlPath(computed);
            // An existing file with this hash is taken to hold the same bytes, so publishing the
            // same content again does no write.
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The bytes go to a uniquely named temp file first, so the final path only appears
                // once they are fully written; overwrite covers another publish of the same
                // content finishing first.
                var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temporaryPath, bytes);
                File.Move(temporaryPath, path, overwrite: true);
            }
        }
        catch (Exception exception)
        {
            // Any IO failure is reported through failure, and hash stays empty.
            failure = "HTML 内容保存失败：" + exception.Message;
            return false;
        }

        hash = computed;
        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Reads the current location first and the pre-upgrade location second.
    /// </summary>
    public bool TryRead(string hash, out byte[] content)
    {
        content = Array.Empty<byte>();
        // Checking the format first keeps arbitrary request text away from the path functions.
        if (!IsValidSha256(hash))
        {
            return false;
        }

        try
        {
            // Without a previous-path function the second entry is null, and the loop skips it.
            foreach (var path in new[] { _getHtmlPath(hash), _getPreviousHtmlPath?.Invoke(hash) })
            {
                if (path is not null && File.Exists(path))
                {
                    content = File.ReadAllBytes(path);
                    return true;
                }
            }
        }
        catch (Exception)
        {
            // A read error counts as a missing hash, so the server answers 404.
            content = Array.Empty<byte>();
        }

        return false;
    }
}

/// <summary>
/// 本机回环 HTTP 服务，按内容哈希向内嵌浏览器提供已发布的组合 HTML（仅 GET /{hash}.html）。
/// </summary>
internal sealed class DiyCompositionAssetServer : IDisposable
{
    private readonly DiyCompositionHtmlStore _store;
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;

    public DiyCompositionAssetServer(DiyCompositionHtmlStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _baseUrl = $"http://localhost:{GetFreePort()}/";
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // The loop runs in the background and ends once Dispose stops the listener.
        _ = Task.Run(ServeAsync);
    }

    public string GetUrl(string hash) => _baseUrl + hash + ".html";

    public void Dispose()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }

        _listener.Close();
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free port; the probe is stopped right after its port is
    /// read, so the listener can bind to it.
    /// </summary>
    private static int GetFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            try
            {
                var name = context.Request.Url?.AbsolutePath.TrimStart('/') ?? string.Empty;
                // For "/abc.html" the name is "abc.html" and the hash "abc", which fails TryRead's
                // format check and gets 404; a path without ".html" gives an empty hash.
                var hash = name.EndsWith(".html", StringComparison.Ordinal) ? name[..^5] : string.Empty;
                if (context.Request.HttpMethod == "GET" && _store.TryRead(hash, out var content))
                {
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = content.Length;
                    await context.Response.OutputStream.WriteAsync(content);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception)
            {
                // A client that went away mid-response only ends that response.
            }
            finally
            {
                // Closing in finally ends every response, whether served, answered 404 or broken
                // off.
                context.Response.Close();
            }
        }
    }
}
