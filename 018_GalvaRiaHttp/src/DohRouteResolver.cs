using DnsDohSdk;
using GalvaRia.Logging;

namespace GalvaRia.Http;

internal static class DohRouteResolver
{
    private static readonly TimeSpan ResolveTimeout = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Returns null to send the caller to normal resolution; throws only when requestToken itself
    /// is cancelled.
    /// </summary>
    internal static async Task<DnsDohAnswer?> ResolveAsync(string host, ushort qtype, Func<CancellationToken, Task<DnsDohAnswer?>> resolve, CancellationToken requestToken)
    {
        requestToken.ThrowIfCancellationRequested();
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(requestToken);
        budget.CancelAfter(ResolveTimeout);
        Task<DnsDohAnswer?>? pending = null;
        try
        {
            // WaitAsync detaches the caller on timeout; the finally clause
            // still observes a later fault of the pending task.
            pending = resolve(budget.Token);
            return await pending.WaitAsync(budget.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // A caller cancellation must propagate, never turn into a fallback.
            requestToken.ThrowIfCancellationRequested();
            // The budget fired while the caller's token did not, so this is the 1500 ms timeout.
            var reason = budget.IsCancellationRequested ? "prepare_timeout" : "sdk_error";
            LogHelper.Quote.LogWarn($"[DoH.SDK] event=route.fallback host={host} qtype={qtype} reason={reason} error={ e.GetType().Name} sdkCode={(e as DnsDohSdk.DohSdkException)?.Code.ToString() ?? "none"} route=normal");
            return null;
        }
        finally
        {
            // A successful task needs no observer; faulted, cancelled or still running ones get
            // one.
            if (pending is { IsCompletedSuccessfully: false })
            {
                _ = pending.ContinueWith(
                    static failed => _ = failed.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }
}
