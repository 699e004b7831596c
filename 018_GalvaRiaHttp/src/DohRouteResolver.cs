using DnsDohSdk;
using GalvaRia.Logging;

namespace GalvaRia.Http;

internal static class DohRouteResolver
{
    private static readonly TimeSpan ResolveTimeout = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Reads the answer that PrepareDohRouteAsync stored on the request. It is used only for the
    /// same host: exactHostHit is true when the names match to the letter, false when they match
    /// only after trimming, dropping a trailing dot and ignoring case.
    /// </summary>
    internal static bool TryGetCachedAnswer(HttpRequestMessage request, string host, out DnsDohAnswer? answer, out bool exactHostHit)
    {
        answer = null;
        exactHostHit = false;
        if (!request.Options.TryGetValue(HttpClientFactory.DohAnswerKey, out var prepared)
            || !string.Equals(Normalize(prepared.Host), Normalize(host), StringComparison.Ordinal))
            return false;
        answer = prepared.Answer;
        exactHostHit = string.Equals(prepared.Host, host, StringComparison.Ordinal);
        return true;
    }

    /// <summary>
    /// The system-DNS fallback, under the same budget and fallback rules as ResolveAsync.
    /// </summary>
    internal static Task<DnsDohAnswer?> ResolveSystemAsync(string host, ushort qtype, Func<CancellationToken, Task<DnsDohAnswer?>> resolve, CancellationToken requestToken)
        => ResolveAsync(host, qtype, resolve, requestToken);

    private static string Normalize(string host) => host.Trim().TrimEnd('.').ToLowerInvariant();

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
