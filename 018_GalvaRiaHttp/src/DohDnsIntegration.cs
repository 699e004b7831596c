/*
 * Wraps a lazily opened native DoH SDK client behind async static calls, and is enabled only when
 * a public directory holding bootstrap.json and ca.pem exists. The client is created once and
 * thread-safely on the first Client.Value access, with DohHttpsTransport as its HTTPS transport.
 * InitializeAsync forces that creation plus a refresh before any request. Resolve and emergency
 * calls run the blocking SDK work on the thread pool through RunAsync. Emergency updates and
 * network-address changes also clear HttpClientFactory's DoH clients so they get rebuilt.
 */
using System.Collections.Concurrent;
using GalvaRia.Logging;

namespace GalvaRia.Http;

public static class DohDnsIntegration
{
    /// <summary>
    /// Computed once during type initialization; a null value makes Enabled false.
    /// </summary>
    private static readonly string? PublicDir = GetPublicDirectory();
    /// <summary>
    /// ExecutionAndPublication makes concurrent first callers share a single CreateClient run, and
    /// an exception from that run is cached and rethrown on every later Value access.
    /// </summary>
    private static readonly Lazy<DnsDohSdk.DnsDohClient?> Client = new(
        CreateClient,
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Subscribes only when enabled, and the handler still does nothing until the client exists.
    /// </summary>
    static DohDnsIntegration()
    {
        if (Enabled)
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    public static bool Enabled => !string.IsNullOrWhiteSpace(PublicDir);

    public static async Task InitializeAsync()
    {
        if (!Enabled)
            return;

        // No token is passed, so startup waits until the client open and the first refresh either
        // finish or throw.
        await RunAsync(() =>
        {
            // Observe the committed bootstrap synchronously before the first request.
            Client.Value!.Refresh();
            LogHelper.Quote.LogInfo("[DoH.SDK] event=sdk.startup_ready discovery=verified");
            return true;
        }, CancellationToken.None).ConfigureAwait(false);
    }

    private static string? GetPublicDirectory()
    {
        // GetDebugOverride always returns null, so the environment variable only produces a
        // warning and the default directory is used.
        var overridden = GetDebugOverride("GALVARIA_DOH_PUBLIC_DIR");
        if (overridden is not null)
            return overridden;

        var directory = HttpPaths.GetDohPublicDirectory();
        // If either file is missing, the integration stays disabled rather than opening a client
        // with partial inputs.
        return File.Exists(Path.Combine(directory, "bootstrap.json")) &&
               File.Exists(Path.Combine(directory, "ca.pem"))
            ? directory
            : null;
    }

    private static string? GetDebugOverride(string variable)
    {
        if (Environment.GetEnvironmentVariable(variable) is not null)
            LogHelper.Quote.LogWarn($"[DoH.SDK] event=override.ignored variable={variable} reason=release_build");
        return null;
    }

    public static Task<bool> IsManagedAsync(string host, CancellationToken cancellationToken = default)
        => Enabled ? Task.Run(() => Client.Value!.IsManaged(host), cancellationToken) : Task.FromResult(false);

    public static Task<DnsDohSdk.DnsDohAnswer?> ResolveAsync(string host, ushort qtype, CancellationToken cancellationToken = default)
        => RunAsync(() => Client.Value!.Resolve(host, qtype, DnsDohSdk.DohResolveOptions.None), cancellationToken);

    public static Task<DnsDohSdk.DnsDohAnswer?> ResolveFreshAsync(string host, ushort qtype, CancellationToken cancellationToken = default)
        => RunAsync(() => Client.Value!.ResolveFresh(host, qtype, DnsDohSdk.DohResolveOptions.None), cancellationToken);

    public static Task<DnsDohSdk.DnsDohAnswer?> ResolveSystemAsync(string host, ushort qtype, CancellationToken cancellationToken = default)
        => RunAsync(() => Client.Value!.ResolveSystem(host, qtype), cancellationToken);

    public static async Task SetEmergencyHostsAsync(IReadOnlyDictionary<string, DateTimeOffset> hosts, CancellationToken cancellationToken = default)
    {
        // Checked before Enabled, so a null dictionary throws even when DoH is off.
        ArgumentNullException.ThrowIfNull(hosts);
        if (!Enabled)
            return;

        await Task.Run(() =>
        {
            Client.Value!.SetEmergencyHosts(hosts);
            // Runs only after SetEmergencyHosts returns; if that call throws, the pool is not
            // cleared.
            HttpClientFactory.ClearDohClients();
            LogHelper.Quote.LogInfo($"[DoH.SDK] event=emergency.synced hostCount={hosts.Count} httpPool=rebuilt");
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// Invalidate exactly the names touched by a newly verified emergency
    /// file.
    public static async Task NotifyEmergencyAsync(IReadOnlyList<string> hosts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        if (!Enabled || hosts.Count == 0)
            return;

        // Example: a.com, A.com and b.com become two names, so the log counts distinct hosts.
        var names = hosts.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        await RunAsync(() =>
        {
            var client = Client.Value!;
            // Sent in batches of at most 256 names; 600 names make three calls of 256, 256 and 88.
            foreach (var chunk in names.Chunk(256))
                client.InvalidateDns(chunk);
            HttpClientFactory.ClearDohClients();
            LogHelper.Quote.LogInfo($"[DoH.SDK] event=dns.invalidated hostCount={names.Length} httpPool=rebuilt");
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// Detach the caller on cancellation while still observing a later
    /// fault of the work item.
    private static async Task<T?> RunAsync<T>(Func<T?> call, CancellationToken cancellationToken)
    {
        // Task.Run's token only prevents a start; once running, the SDK call finishes on its own.
        var work = Task.Run(call, cancellationToken);
        // Reading Exception marks a late fault as observed, so a task abandoned after a cancelled
        // wait raises no unobserved-exception event.
        _ = work.ContinueWith(
            static failed => _ = failed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // On cancellation this throws while the work keeps running; otherwise the work's result or
        // exception reaches the caller.
        return await work.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static void OnNetworkAddressChanged(object? sender, EventArgs args)
    {
        // A network event never opens the SDK; only an already created client is notified.
        if (!Client.IsValueCreated)
            return;
        // Failures are logged and swallowed so they do not escape the event handler.
        try
        {
            Client.Value?.NetworkChanged();
            HttpClientFactory.ClearDohClients();
        }
        catch (Exception error)
        {
            LogHelper.Quote.LogWarn($"DoH network change handling failed: {error.Message}");
        }
    }

    private static DnsDohSdk.DnsDohClient? CreateClient()
    {
        if (!Enabled)
            return null;

        // The override is always null, so the library always comes from the app base directory.
        var library = GetDebugOverride("GALVARIA_DOH_LIBRARY_PATH") ??
            Path.Combine(AppContext.BaseDirectory, "libdns_doh_sdk.dylib");
        // Unlike the library and public paths, the state directory can be taken from the
        // environment variable.
        var state = Environment.GetEnvironmentVariable("GALVARIA_DOH_STATE_DIR") ?? HttpPaths.GetDohStateDirectory();
        // Taken before the open so both the success log and the failure log report elapsed time.
        var openStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        LogHelper.Quote.LogDebug("[DoH.SDK] event=sdk.open_begin expectedAbi=11 expectedContract=2 transport=host");
        try
        {
            // PublicDir is non-null here because Enabled was checked above; the SDK logs through
            // LogInfo and sends its HTTPS traffic through a new DohHttpsTransport.
            var sdk = new DnsDohSdk.DnsDohClient(library!, PublicDir!, state, new DohHttpsTransport(), LogHelper.Quote.LogInfo);
            // elapsedMs covers the client open.
            LogHelper.Quote.LogInfo($"[DoH.SDK] event=sdk.open_ready abi=11 contract=2 transport=host elapsedMs={(long)System.Diagnostics.Stopwatch.GetElapsedTime(openStarted).TotalMilliseconds}");
            return sdk;
        }
        catch (Exception error)
        {
            LogHelper.Quote.LogError($"[DoH.SDK] event=sdk.open_failed error={error.GetType().Name} sdkCode={(error as DnsDohSdk.DohSdkException)?.Code.ToString() ?? "none"} hresult=0x{error.HResult:X8} elapsedMs={(long)System.Diagnostics.Stopwatch.GetElapsedTime(openStarted).TotalMilliseconds}");
            // Rethrowing leaves the Lazy faulted, so later Client.Value calls rethrow instead of
            // retrying.
            throw;
        }
    }
}
