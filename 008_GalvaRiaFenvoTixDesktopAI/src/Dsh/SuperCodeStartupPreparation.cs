/*
 * Starts preparing the SuperCode installation as soon as it is constructed and exposes the result
 * through Ready. PrepareAsync passes the install directory and a verification cache path to the
 * manifest reader. It logs the elapsed milliseconds whether it succeeds or fails. DisposeAsync
 * cancels the preparation, waits for it to end and then disposes the token source. The lock and
 * the cached task make repeated or concurrent dispose calls share a single teardown.
 */
using GalvaRia.Ai.Runtime;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class SuperCodeStartupPreparation : System.IAsyncDisposable
{
    readonly System.Threading.CancellationTokenSource _cancellation = new();
    readonly System.Threading.Lock _gate = new();
    System.Threading.Tasks.Task _dispose;

    internal SuperCodeStartupPreparation() => Ready = PrepareAsync(_cancellation.Token);

    internal System.Threading.Tasks.Task<SuperCodePreparedInstallation> Ready { get; }
    internal static string VerificationCachePath => System.IO.Path.Combine(
        AppPaths.ConfigDir, "ai-product", "super-code", "closure-verification.json");

    static async System.Threading.Tasks.Task<SuperCodePreparedInstallation> PrepareAsync(
        System.Threading.CancellationToken token)
    {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        // Stays null when preparation throws, so the log then omits the reuse suffix.
        bool? reused = null;
        try
        {
            var prepared = await SuperCodeManifestReader.PrepareInstallationAsync(
                    AppPaths.GetInstallPath("ai", "super-code"),
                    VerificationCachePath,
                    token)
                .ConfigureAwait(false);
            reused = prepared.ContentHashReused;
            return prepared;
        }
        finally
        {
            string diagnostics = reused == null ? string.Empty :
                $" contentHashReused={(reused.Value ? "true" : "false")}";
            LogHelper.Quote.LogInfo(
                $"[SuperCode] installation preparation ms={(long)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds}{diagnostics}");
        }
    }

    public System.Threading.Tasks.ValueTask DisposeAsync()
    {
        using (_gate.EnterScope())
            return new(_dispose ??= DisposeCoreAsync());
    }

    async System.Threading.Tasks.Task DisposeCoreAsync()
    {
        _cancellation.Cancel();
        try
        {
            // Awaiting Ready before disposing the token source keeps the token alive while
            // preparation may still be using it.
            await Ready.ConfigureAwait(false);
        }
        catch (System.OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (System.Exception ex)
        {
            // Cancellation caused by this dispose is swallowed by the filter above; any other
            // failure is logged only by its exception type name.
            LogHelper.Quote.LogWarn($"[SuperCode] installation preparation ended: {ex.GetType().Name}");
        }
        finally
        {
            _cancellation.Dispose();
        }
    }
}
