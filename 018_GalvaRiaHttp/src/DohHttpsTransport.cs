/*
 * Performs SDK DoH POSTs synchronously over a pool of HttpClients, keyed by host, optional connect
 * IP, port, HTTP/2 requirement and a SHA-256 digest of the CA PEM. Post blocks on PostAsync, which
 * acquires a pooled entry, enforces the request's time and size budgets and releases the entry in
 * finally. Each entry trusts only its own CA, skips proxies, cookies, redirects and decompression,
 * and dials through ConnectAsync. Entries are reference-counted under _gate. Retiring removes
 * entries from the map, and a busy retired entry is disposed by its last Release.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DnsDohSdk;
using GalvaRia.Logging;

namespace GalvaRia.Http;

/// Host-owned transport invoked by the SDK for exactly one sealed DoH request.
/// The SDK never sees clients, sockets, proxies, cookies, or cancellation APIs.
internal sealed class DohHttpsTransport : IDohHttpsTransport, IDisposable
{
    /// <summary>
    /// Guards _clients and _disposed, plus every Entry's Users and Retired fields.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<PoolKey, Entry> _clients = new();
    private bool _disposed;

    public DohHttpsResponse Post(DohHttpsRequest request)
    {
        // Thread pools run without that context; this rejects an accidental UI caller.
        if (SynchronizationContext.Current is not null)
            throw new InvalidOperationException("DoH SDK transport must run on a background thread");
        // Blocks the calling thread until the async pipeline ends; GetResult rethrows the original
        // exception unwrapped.
        return PostAsync(request).GetAwaiter().GetResult();
    }

    private async Task<DohHttpsResponse> PostAsync(DohHttpsRequest value)
    {
        // TimeoutMs must be non-zero and fit the int millisecond delay below; a negative size
        // budget is rejected before any network work.
        if (value.TimeoutMs == 0 || value.TimeoutMs > int.MaxValue || value.MaxResponseBytes < 0)
            throw new ArgumentException("Invalid SDK request budget");

        // This one token is passed to every await, so it bounds connect, headers and the whole
        // body read together.
        using var budget = new CancellationTokenSource(checked((int)value.TimeoutMs));
        Entry? entry = null;
        try
        {
            // Acquired inside try so finally releases it on any later failure; if Acquire itself
            // throws, entry stays null and nothing is released.
            entry = Acquire(value);
            // The URI host drives TLS name validation even when ConnectAsync dials a fixed IP.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri($"https://{value.Host}:{value.Port}{value.Path}"));
            // Request and negotiated protocol policy stay fail-closed.
            request.Version = System.Net.HttpVersion.Version20;
            // RequestVersionExact fails the request if HTTP/2 cannot be negotiated; otherwise the
            // handler may fall back to HTTP/1.1.
            request.VersionPolicy = value.RequireHttp2
                ? HttpVersionPolicy.RequestVersionExact
                : HttpVersionPolicy.RequestVersionOrLower;
            request.Content = new ByteArrayContent(value.Body);
            // A malformed content type throws FormatException, which neither catch below wraps.
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(value.ContentType);
            request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse(value.ContentType));
            HttpCaptureDiagnostics.Begin(request, "SDK发现/DoH传输");
            HttpCaptureDiagnostics.Route(request, "不走sdk", "SDK专用HTTPS · " + (value.ConnectIp ?? "系统解析"));
            // ResponseHeadersRead returns after the headers, leaving the body to the bounded loop
            // instead of buffering it whole.
            using var response = await entry.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token).ConfigureAwait(false);
            if (value.RequireHttp2 && response.Version != System.Net.HttpVersion.Version20)
                throw new HttpRequestException("DoH endpoint did not negotiate HTTP/2");
            // Reject a single over-declared body without allocating it. The
            // cumulative post-read check below still enforces chunked streams.
            if (response.Content.Headers.ContentLength is { } declared && declared > value.MaxResponseBytes)
                throw new HttpRequestException("SDK HTTPS response exceeds the size limit");
            using var stream = await response.Content.ReadAsStreamAsync(budget.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                // Overflow is only observable above the byte budget, and the
                // one-byte overread must never surface as a real payload byte.
                var remaining = checked(value.MaxResponseBytes - (int)body.Length);
                // With a budget of 100 and 100 bytes already stored, remaining is 0 and one byte
                // is requested, so any byte returned means the limit was exceeded.
                var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining + 1)), budget.Token).ConfigureAwait(false);
                if (read == 0)
                    break;
                // Example: budget 10000 with 9000 stored leaves 1000 and allows a read of up to
                // 1001; 1001 bytes throw, 1000 bytes are kept.
                if (read > remaining)
                    throw new HttpRequestException("SDK HTTPS response exceeds the size limit");
                body.Write(buffer, 0, read);
            }
            return new DohHttpsResponse(
                (ushort)response.StatusCode,
                checked((byte)response.Version.Major),
                checked((byte)response.Version.Minor),
                response.Content.Headers.ContentType?.ToString() ?? "",
                body.ToArray());
        }
        catch (OperationCanceledException error) when (budget.IsCancellationRequested)
        {
            // The filter converts only cancellations caused by the budget; any other cancellation
            // propagates unchanged.
            throw new TaskCanceledException(
                $"SDK HTTPS timeout: host={value.Host} connectIp={value.ConnectIp ?? "system"} budgetMs={value.TimeoutMs}",
                error,
                budget.Token);
        }
        catch (HttpRequestException build)
        {
            // Also catches the size and protocol errors thrown above; the rewrap keeps
            // HttpRequestError and the status code and adds host, connect IP and the innermost
            // cause.
            var root = build.GetBaseException();
            throw new HttpRequestException(
                build.HttpRequestError,
                $"SDK HTTPS failed: host={value.Host} connectIp={value.ConnectIp ?? "system"} error={build.Message} cause={root.GetType().Name}: {root.Message}",
                build,
                build.StatusCode);
        }
        finally
        {
            // The using-scoped response and stream are already disposed here, so an entry is never
            // disposed while its response is open.
            if (entry is not null)
                Release(entry);
        }
    }

    private Entry Acquire(DohHttpsRequest request)
    {
        // The hex digest keeps record equality value-based, so requests with different trust roots
        // never share a client.
        var key = new PoolKey(request.Host, request.ConnectIp, request.Port, request.RequireHttp2, Convert.ToHexString(SHA256.HashData(request.CaPem)));
        lock (_gate)
        {
            // Checked under the lock, so no entry is created after Dispose has retired the pool.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_clients.TryGetValue(key, out var entry))
            {
                // Avoid least-recently-used eviction here: a busy entry owns the
                // CA certificate and proxy-disabled callback captured by its handler.
                if (_clients.Count >= 64)
                    RetireAll();
                entry = CreateEntry(key, request.CaPem);
                _clients.Add(key, entry);
            }
            // The count rises under the lock before returning, so a concurrent RetireAll cannot
            // dispose the entry while the caller uses it.
            entry.Users++;
            return entry;
        }
    }

    private static Entry CreateEntry(PoolKey key, byte[] caPem)
    {
        var certificate = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(caPem).AsSpan());
        SocketsHttpHandler? handler = null;
        try
        {
            // The given CA becomes the only accepted root, with no revocation checks and no
            // certificate downloads.
            var policy = new X509ChainPolicy
            {
                TrustMode = X509ChainTrustMode.CustomRootTrust,
                RevocationMode = X509RevocationMode.NoCheck,
                DisableCertificateDownloads = true,
            };
            policy.CustomTrustStore.Add(certificate);
            // ConnectCallback captures key, so every connection of this client dials that key's IP
            // or host and port.
            handler = new SocketsHttpHandler
            {
                UseProxy = false,
                UseCookies = false,
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
                // Bound the header section (in KiB) in addition to the body budget.
                MaxResponseHeadersLength = 16,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectCallback = (_, token) => ConnectAsync(key, token),
            };
            handler.SslOptions.CertificateChainPolicy = policy;
            // The infinite Timeout leaves the budget token as the only time limit; requests pass
            // through HttpCaptureHandler before the sockets handler.
            return new Entry(new HttpClient(new HttpCaptureHandler(handler, "SDK发现/DoH传输")) { Timeout = Timeout.InfiniteTimeSpan }, certificate);
        }
        catch
        {
            handler?.Dispose();
            certificate.Dispose();
            throw;
        }
    }

    private static async ValueTask<Stream> ConnectAsync(PoolKey key, CancellationToken token)
    {
        // A malformed ConnectIp throws here, before any socket exists.
        var address = key.Ip is null ? null : IPAddress.Parse(key.Ip);
        // Host names use the constructor with no address family, because the family is not known
        // until resolution.
        var socket = address is null
            ? new Socket(SocketType.Stream, ProtocolType.Tcp)
            : new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            // Disables Nagle's algorithm so small DoH messages are not held back for coalescing.
            socket.NoDelay = true;
            if (address is null)
                await socket.ConnectAsync(key.Host, key.Port, token).ConfigureAwait(false);
            else
                await socket.ConnectAsync(new IPEndPoint(address, key.Port), token).ConfigureAwait(false);
            // The stream owns the socket from here on; before this point the catch disposes it on
            // connect failure or cancellation.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private void Release(Entry entry)
    {
        lock (_gate)
        {
            // Disposal waits for the last user of a retired entry; live entries only drop their
            // count.
            entry.Users--;
            if (entry.Retired && entry.Users == 0)
                entry.Dispose();
        }
    }

    /// <summary>
    /// Caller must hold _gate; busy entries are only marked and unmapped, and they stay alive until
    /// Release brings Users to zero.
    /// </summary>
    private void RetireAll()
    {
        foreach (var entry in _clients.Values)
        {
            entry.Retired = true;
            if (entry.Users == 0)
                entry.Dispose();
        }
        _clients.Clear();
    }

    /// <summary>
    /// Retires every pooled client so the next request builds a new handler and new connections.
    /// </summary>
    public void NetworkChanged()
    {
        lock (_gate)
            RetireAll();
    }

    /// <summary>
    /// A second call returns early; after this, Acquire throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            RetireAll();
        }
    }

    /// <summary>
    /// Record equality compares all five fields, and because CaDigest is a string, identical PEMs
    /// give equal keys.
    /// </summary>
    private sealed record PoolKey(string Host, string? Ip, ushort Port, bool Http2, string CaDigest);

    /// <summary>
    /// Pairs a client with its CA certificate so both are disposed together.
    /// </summary>
    private sealed class Entry : IDisposable
    {
        // The trust root must outlive the client that validates against it.
        private X509Certificate2 _ca;
        /// <summary>
        /// Read and written only while holding the transport's _gate.
        /// </summary>
        public int Users;
        public bool Retired;

        public Entry(HttpClient client, X509Certificate2 ca)
        {
            _ca = ca;
            Client = client;
        }

        public HttpClient Client { get; }

        public void Dispose()
        {
            // Disposes the client first and then the trust root it validates against.
            Client.Dispose();
            _ca.Dispose();
        }
    }
}
