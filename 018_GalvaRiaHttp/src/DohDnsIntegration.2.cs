/*
 * Gates a native DoH SDK client on a public directory (an environment override, or a default
 * directory holding bootstrap.json and ca.pem), creates that client at most once, and runs SDK
 * calls on the thread pool. Setting emergency hosts, invalidating DNS names and network address
 * changes each end by clearing the pooled DoH HTTP clients in HttpClientFactory. DohHttpsTransport
 * is handed to the SDK when the client is built and serves the SDK's own HTTPS POSTs
 * synchronously. It caches one HttpClient per host, connect IP, port, HTTP/2 flag and CA digest,
 * and counts users so a retired client is disposed only after its last request releases it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using GalvaRia.Logging;
using JalsavanDomainResolver;

namespace GalvaRia.Http;

/// <summary>Owns the host's signed DoH governor for name resolution and sockets.</summary>
public static class DohDnsIntegration
{
	/// <summary>
	/// Computed once during type initialization, before the static constructor body runs, so
	/// Enabled already has its final value there.
	/// </summary>
	private static readonly string? PublicDir = GetPublicDirectory();
	/// <summary>
	/// ExecutionAndPublication runs CreateClient at most once. If it throws, the Lazy caches that
	/// exception and every later Value access rethrows it.
	/// </summary>
	private static readonly Lazy<DnsDohSdk.DnsDohClient?> Client = new(
		CreateClient, LazyThreadSafetyMode.ExecutionAndPublication);

	static DohDnsIntegration()
	{
		if (Enabled)
		{
			// Subscribed only when enabled. The handler still skips work until the client exists,
			// so a network event never forces the SDK to load.
			NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
		}
	}

	public static bool Enabled => !string.IsNullOrWhiteSpace(PublicDir);

	/// <summary>Load the bundled SDK and refresh its discovery state.</summary>
	public static async Task InitializeAsync()
	{
		if (!Enabled)
		{
			return;
		}

		await RunAsync(() =>
		{
			// Accessing Value opens the SDK on first use, so a load failure surfaces from
			// InitializeAsync rather than from the first resolve.
			Client.Value!.Refresh();
			LogHelper.Quote.LogInfo("[DoH.SDK] event=sdk.startup_ready discovery=verified");
			return true;
		}, CancellationToken.None).ConfigureAwait(false);
	}

	private static string? GetPublicDirectory()
	{
		// Any set value wins without checking for files; a whitespace-only value therefore
		// disables the integration through Enabled.
		if (Environment.GetEnvironmentVariable("GALVARIA_DOH_PUBLIC_DIR") is { } overridden)
		{
			return overridden;
		}
		var directory = HttpPaths.GetDohPublicDirectory();
		// Both bootstrap.json and ca.pem must exist in the default directory; otherwise null is
		// returned and the integration stays disabled.
		return File.Exists(Path.Combine(directory, "bootstrap.json")) &&
			File.Exists(Path.Combine(directory, "ca.pem"))
			? directory
			: null;
	}

	/// <summary>
	/// When disabled this answers false without touching the client, so the SDK is never loaded.
	/// </summary>
	public static Task<bool> IsManagedAsync(string host, CancellationToken cancellationToken = default) =>
		Enabled ? Task.Run(() => Client.Value!.IsManaged(host), cancellationToken)
			: Task.FromResult(false);

	/// <summary>Resolve used by every HTTP attempt.</summary>
	public static Task<DnsDohSdk.DnsDohAnswer> ResolveAsync(
		string host, ushort qtype, CancellationToken cancellationToken = default) =>
		RunAsync(() => Client.Value!.Resolve(host, qtype, DnsDohSdk.DohResolveOptions.None), cancellationToken);

	/// <summary>Diagnostic resolve that bypasses the bounded DNS cache for this attempt.</summary>
	public static Task<DnsDohSdk.DnsDohAnswer> ResolveFreshAsync(
		string host, ushort qtype, CancellationToken cancellationToken = default) =>
		RunAsync(() => Client.Value!.ResolveFresh(host, qtype, DnsDohSdk.DohResolveOptions.None), cancellationToken);

	/// <summary>System DNS baseline.</summary>
	public static Task<DnsDohSdk.DnsDohAnswer> ResolveSystemAsync(
		string host, ushort qtype, CancellationToken cancellationToken = default) =>
		RunAsync(() => Client.Value!.ResolveSystem(host, qtype), cancellationToken);

	public static async Task SetEmergencyHostsAsync(
		IReadOnlyDictionary<string, DateTimeOffset> hosts,
		CancellationToken cancellationToken = default)
	{
		// The null check comes before the Enabled test, so a null argument throws even when the
		// integration is disabled.
		ArgumentNullException.ThrowIfNull(hosts);
		if (!Enabled)
		{
			return;
		}

		await Task.Run(() =>
		{
			Client.Value!.SetEmergencyHosts(hosts);
			// Pooled DoH clients are dropped so that new connections are made after the emergency
			// set changes.
			HttpClientFactory.ClearDohClients();
			LogHelper.Quote.LogInfo(
				$"[DoH.SDK] event=emergency.synced hostCount={hosts.Count} httpPool=rebuilt");
			return true;
		}, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Discard SDK cache for these hosts and all pooled DoH sockets.</summary>
	public static async Task NotifyEmergencyAsync(
		IReadOnlyList<string> hosts,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(hosts);
		// An empty list returns early and leaves the HTTP pool untouched.
		if (!Enabled || hosts.Count == 0)
		{
			return;
		}

		// Names are deduplicated case-insensitively, so "A.example" and "a.example" count once in
		// hostCount.
		var names = hosts.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		await RunAsync(() =>
		{
			var client = Client.Value!;
			// Invalidation is sent in batches of at most 256 names; for example, 600 names go as
			// 256, 256 and 88.
			foreach (string[] chunk in names.Chunk(256))
			{
				client.InvalidateDns(chunk);
			}
			HttpClientFactory.ClearDohClients();
			LogHelper.Quote.LogInfo(
				$"[DoH.SDK] event=dns.invalidated hostCount={names.Length} httpPool=rebuilt");
			return true;
		}, cancellationToken).ConfigureAwait(false);
	}

	private static async Task<T> RunAsync<T>(Func<T> call, CancellationToken cancellationToken)
	{
		// If the token is already cancelled, Task.Run never starts the call.
		Task<T> task = Task.Run(call, cancellationToken);
		// This continuation runs only for a faulted task and reads its Exception. A call abandoned
		// by WaitAsync on cancellation therefore never leaves an unobserved exception.
		_ = task.ContinueWith(static failed => _ = failed.Exception,
			CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously |
				TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
			TaskScheduler.Default);
		// WaitAsync returns on cancel; the SDK call still owns and completes its admitted budget.
		return await task.WaitAsync(cancellationToken).ConfigureAwait(false);
	}

	private static void OnNetworkAddressChanged(object? sender, EventArgs args)
	{
		// With no client yet there is no cached state to reset, and reading Value here would
		// create one.
		if (!Client.IsValueCreated)
		{
			return;
		}
		try
		{
			Client.Value?.NetworkChanged();
			HttpClientFactory.ClearDohClients();
		}
		catch (Exception ex)
		{
			// Failures are logged and swallowed because this runs as an event handler with no
			// caller to receive them.
			LogHelper.Quote.LogWarn("DoH network change handling failed: " + ex.Message);
		}
	}

	private static DnsDohSdk.DnsDohClient? CreateClient()
	{
		if (!Enabled)
		{
			return null;
		}
		// The library path defaults to the SDK file name for the current OS, placed next to the
		// application.
		string library = Environment.GetEnvironmentVariable("GALVARIA_DOH_LIBRARY_PATH") ??
			Path.Combine(AppContext.BaseDirectory,
				OperatingSystem.IsMacOS() ? "libdns_doh_sdk.dylib" :
					OperatingSystem.IsWindows() ? "dns_doh_sdk.dll" : "libdns_doh_sdk.so");
		string state = Environment.GetEnvironmentVariable("GALVARIA_DOH_STATE_DIR") ??
			HttpPaths.GetDohStateDirectory();
		// A single timestamp feeds the elapsed time in both the success log and the failure log.
		long open = Stopwatch.GetTimestamp();
		LogHelper.Quote.LogDebug("[DoH.SDK] event=sdk.open_begin expectedAbi=11 expectedContract=2 " +
			"transport=host");
		try
		{
			var result = new DnsDohSdk.DnsDohClient(library, PublicDir!, state, new DohHttpsTransport(),
				LogHelper.Quote.LogInfo);
			LogHelper.Quote.LogInfo("[DoH.SDK] event=sdk.open_ready abi=11 contract=2 " +
				$"transport=host elapsedMs={(long)Stopwatch.GetElapsedTime(open).TotalMilliseconds}");
			return result;
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[DoH.SDK] event=sdk.open_failed error={ex.GetType().Name} " +
				$"sdkCode={(ex as DnsDohSdk.DohSdkException)?.Code.ToString() ?? "none"} " +
				$"hresult=0x{ex.HResult:X8} elapsedMs={(long)Stopwatch.GetElapsedTime(open).TotalMilliseconds}");
			// The rethrown exception is cached by the Lazy, so a failed open is not retried.
			throw;
		}
	}
}

/// <summary>Fresh, pinned-CA HTTPS path used only by the SDK's own discovery/governor endpoints.</summary>
internal sealed class DohHttpsTransport : DnsDohSdk.IDohHttpsTransport, IDisposable
{
	/// <summary>
	/// The gate guards _clients, every Entry's Users and Retired fields, and _disposed.
	/// </summary>
	private readonly object _gate = new();
	private readonly Dictionary<PoolKey, Entry> _clients = new();
	private bool _disposed;

	public DnsDohSdk.DohHttpsResponse Post(DnsDohSdk.DohHttpsRequest request)
	{
		// Post blocks on the async path. A thread with a SynchronizationContext is refused rather
		// than blocked.
		if (SynchronizationContext.Current is not null)
		{
			throw new InvalidOperationException("DoH SDK transport must run on a background thread");
		}
		return PostAsync(request).GetAwaiter().GetResult();
	}

	private async Task<DnsDohSdk.DohHttpsResponse> PostAsync(DnsDohSdk.DohHttpsRequest value)
	{
		// The timeout becomes an int millisecond count below, so zero or anything above
		// int.MaxValue is rejected, as is a negative size limit.
		if (value.TimeoutMs is 0 or > int.MaxValue || value.MaxResponseBytes < 0)
		{
			throw new ArgumentException("Invalid SDK request budget");
		}
		// One budget covers connecting, sending, the headers and the whole body read.
		using var budget = new CancellationTokenSource((int)value.TimeoutMs);
		// Acquire runs outside the try, so its Users increment is paired with the Release in
		// finally only once it has succeeded.
		var entry = Acquire(value);
		try
		{
			// The URI carries the host name even when ConnectIp is set, and ConnectAsync decides
			// where the socket actually goes.
			using var request = new HttpRequestMessage(HttpMethod.Post,
				new Uri($"https://{value.Host}:{value.Port}{value.Path}"))
			{
				Version = HttpVersion.Version20,
				VersionPolicy = value.RequireHttp2 ? HttpVersionPolicy.RequestVersionExact :
					HttpVersionPolicy.RequestVersionOrLower,
				Content = new ByteArrayContent(value.Body)
			};
			request.Content.Headers.ContentType =
				System.Net.Http.Headers.MediaTypeHeaderValue.Parse(value.ContentType);
			request.Headers.Accept.Add(
				System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse(value.ContentType));
			HttpCaptureDiagnostics.Begin(request, "SDK发现/DoH传输", null);
			HttpCaptureDiagnostics.Route(request, "不走sdk", "SDK专用HTTPS · " + (value.ConnectIp ?? "系统解析"));

			using var response = await entry.Client.SendAsync(request,
				HttpCompletionOption.ResponseHeadersRead, budget.Token).ConfigureAwait(false);
			// Under RequestVersionExact the handler should already refuse a downgrade; this check
			// also rejects any non-2.0 response.
			if (value.RequireHttp2 && response.Version != HttpVersion.Version20)
			{
				throw new HttpRequestException("DoH endpoint did not negotiate HTTP/2");
			}
			// A declared Content-Length over the limit is rejected before any body is read.
			if (response.Content.Headers.ContentLength is { } declared &&
				declared > value.MaxResponseBytes)
			{
				throw new HttpRequestException("SDK HTTPS response exceeds the size limit");
			}
			using var stream = await response.Content.ReadAsStreamAsync(budget.Token).ConfigureAwait(false);
			using var body = new MemoryStream();
			byte[] buffer = new byte[8192];
			while (true)
			{
				// Reading up to remaining+1 bytes exposes overflow. With a limit of 100 and 100
				// bytes held, remaining is 0; a 1-byte read exceeds it and throws, while a read of
				// 0 ends the loop.
				int remaining = checked(value.MaxResponseBytes - (int)body.Length);
				int read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining + 1)),
					budget.Token).ConfigureAwait(false);
				if (read == 0)
				{
					break;
				}
				if (read > remaining)
				{
					throw new HttpRequestException("SDK HTTPS response exceeds the size limit");
				}
				body.Write(buffer, 0, read);
			}
			// The checked casts throw rather than truncate if a version part does not fit in a
			// byte.
			return new DnsDohSdk.DohHttpsResponse((ushort)response.StatusCode,
				checked((byte)response.Version.Major), checked((byte)response.Version.Minor),
				response.Content.Headers.ContentType?.ToString() ?? "", body.ToArray());
		}
		catch (OperationCanceledException caught) when (budget.IsCancellationRequested)
		{
			// Only the budget's own timeout is rewritten; a cancellation from any other source
			// passes through unchanged.
			throw new TaskCanceledException(
				$"SDK HTTPS timeout: host={value.Host} connectIp={value.ConnectIp ?? "system"} " +
				$"budgetMs={value.TimeoutMs}", caught, budget.Token);
		}
		catch (HttpRequestException caught)
		{
			// The innermost exception's type and message are appended so the SDK log shows the
			// socket or TLS cause.
			Exception root = caught.GetBaseException();
			throw new HttpRequestException(caught.HttpRequestError,
				$"SDK HTTPS failed: host={value.Host} connectIp={value.ConnectIp ?? "system"} " +
				$"error={caught.Message} cause={root.GetType().Name}: {root.Message}",
				caught, caught.StatusCode);
		}
		finally
		{
			Release(entry);
		}
	}

	private Entry Acquire(DnsDohSdk.DohHttpsRequest request)
	{
		// The key includes a SHA-256 of the CA PEM, so requests pinned to different CAs never
		// share a client.
		var key = new PoolKey(request.Host, request.ConnectIp, request.Port, request.RequireHttp2,
			Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(request.CaPem)));
		lock (_gate)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			if (!_clients.TryGetValue(key, out var entry))
			{
				// Retired entries remain alive until their active requests release them.
				if (_clients.Count >= 64)
				{
					RetireAll();
				}
				entry = CreateEntry(key, request.CaPem);
				_clients.Add(key, entry);
			}
			entry.Users++;
			return entry;
		}
	}

	private static Entry CreateEntry(PoolKey key, byte[] caPem)
	{
		// Only this CA is trusted as a root, with no revocation check and no certificate
		// downloads.
		var ca = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(
			System.Text.Encoding.UTF8.GetString(caPem));
		SocketsHttpHandler? handler = null;
		try
		{
			var policy = new System.Security.Cryptography.X509Certificates.X509ChainPolicy
			{
				TrustMode = System.Security.Cryptography.X509Certificates.X509ChainTrustMode.CustomRootTrust,
				RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
				DisableCertificateDownloads = true
			};
			policy.CustomTrustStore.Add(ca);
			// No proxy, cookies, redirects or decompression; response headers are capped at 16 KiB
			// and connections are recycled after five minutes.
			handler = new SocketsHttpHandler
			{
				UseProxy = false, UseCookies = false, AllowAutoRedirect = false,
				AutomaticDecompression = DecompressionMethods.None,
				MaxResponseHeadersLength = 16,
				PooledConnectionLifetime = TimeSpan.FromMinutes(5),
				ConnectCallback = (_, token) => ConnectAsync(key, token)
			};
			handler.SslOptions.CertificateChainPolicy = policy;
			// The HttpClient timeout is infinite because the per-request budget token enforces the
			// deadline.
			return new Entry(new HttpClient(new HttpCaptureHandler(handler, "SDK发现/DoH传输"))
				{ Timeout = Timeout.InfiniteTimeSpan }, ca);
		}
		catch
		{
			// On any failure the handler and the certificate are released, since no Entry exists
			// yet to own them.
			handler?.Dispose();
			ca.Dispose();
			throw;
		}
	}

	private static async ValueTask<Stream> ConnectAsync(PoolKey key, CancellationToken token)
	{
		// Without an IP the socket connects by host name; otherwise the IP is parsed and dialed
		// directly on its address family.
		IPAddress? address = key.Ip is null ? null : IPAddress.Parse(key.Ip);
		Socket socket = address is null
			? new Socket(SocketType.Stream, ProtocolType.Tcp)
			: new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
		try
		{
			socket.NoDelay = true;
			if (address is null)
			{
				await socket.ConnectAsync(key.Host, key.Port, token).ConfigureAwait(false);
			}
			else
			{
				await socket.ConnectAsync(new IPEndPoint(address, key.Port), token).ConfigureAwait(false);
			}
			// The returned stream owns the socket, so disposing the connection closes it.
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
			entry.Users--;
			// A retired entry that was busy during RetireAll is disposed by its last releaser.
			if (entry.Retired && entry.Users == 0)
			{
				entry.Dispose();
			}
		}
	}

	private void RetireAll()
	{
		// The caller holds _gate. Idle entries are disposed now, busy ones later in Release, and
		// clearing the map makes the next Acquire build fresh clients.
		foreach (var entry in _clients.Values)
		{
			entry.Retired = true;
			if (entry.Users == 0)
			{
				entry.Dispose();
			}
		}
		_clients.Clear();
	}

	/// <summary>Discard every idle connection after a local route change without interrupting streams.</summary>
	public void NetworkChanged()
	{
		lock (_gate)
		{
			RetireAll();
		}
	}

	public void Dispose()
	{
		lock (_gate)
		{
			// Repeated calls do nothing. After the first call, Acquire throws
			// ObjectDisposedException.
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			RetireAll();
		}
	}

	/// <summary>
	/// Record value equality lets requests with identical settings share one cached client.
	/// </summary>
	private sealed record PoolKey(string Host, string? Ip, ushort Port, bool Http2, string CaDigest);

	/// <summary>
	/// Owns the HttpClient and the CA certificate and disposes both together. Users and Retired
	/// change only under the transport's gate.
	/// </summary>
	private sealed class Entry(HttpClient client, System.Security.Cryptography.X509Certificates.X509Certificate2 ca) : IDisposable
	{
		public HttpClient Client { get; } = client;
		public int Users;
		public bool Retired;

		public void Dispose()
		{
			Client.Dispose();
			ca.Dispose();
		}
	}
}
