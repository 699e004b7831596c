/*
 * Runs one media-capture permission decision and reports it through the callback given at
 * construction, at most once. RunAsync denies a request that is no longer current and falls back
 * to Prompt when no decide delegate is given. Otherwise it races that delegate against a timeout
 * and the finished signal. Finish takes the callback atomically, so whichever of RunAsync or
 * Dispose reaches it first wins. Timeout, invalidation, a thrown error or disposal all end in
 * Deny.
 */
using Avalonia.Platform;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Explicit fail-closed first-responder WebRTC media-capture policy state.
/// </summary>
internal sealed class GalvaRiaWebMediaCapturePolicy : IDisposable
{
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Finish sets this to null, so it is what guarantees the callback runs once.
    /// </summary>
    private Action<GalvaRiaWebMediaCaptureDecision, string, Exception?>? _complete;
    /// <summary>
    /// Completed by the first Finish. Continuations run asynchronously, so RunAsync's awaits do not
    /// resume inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _finished;

    public GalvaRiaWebMediaCapturePolicy(Action<GalvaRiaWebMediaCaptureDecision, string, Exception?> complete)
    {
        _complete = complete;
        _finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal static long ToWKDecision(GalvaRiaWebMediaCaptureDecision decision) => decision switch
    {
        GalvaRiaWebMediaCaptureDecision.Allow => 1, // WKPermissionDecisionGrant
        GalvaRiaWebMediaCaptureDecision.Prompt => 0, // WKPermissionDecisionPrompt
        _ => 2 // WKPermissionDecisionDeny fail-closed sentinel
    };

    internal async Task RunAsync(
        GalvaRiaWebMediaCaptureRequest request,
        Func<GalvaRiaWebMediaCaptureRequest, Task<GalvaRiaWebMediaCaptureDecision>>? decide,
        Func<bool> isCurrent,
        TimeSpan? timeout = null)
    {
        // Finish or Dispose has already run, so there is nothing left to decide.
        if (_finished.Task.IsCompleted) return;
        using var timer = new CancellationTokenSource();
        try
        {
            if (!isCurrent())
            {
                Finish(GalvaRiaWebMediaCaptureDecision.Deny, "invalidated");
                return;
            }

            if (decide is null)
            {
                Finish(GalvaRiaWebMediaCaptureDecision.Prompt, "default");
                return;
            }

            // The timer token is cancelled in finally, so the delay does not outlive the decision.
            var deadline = Task.Delay(timeout ?? DefaultTimeout, timer.Token);
            var policy = ObserveAsync(decide, request);
            // Waiting on _finished too lets Dispose end the wait early; the next line then returns
            // because the callback is already spent.
            var completed = await Task.WhenAny(policy, deadline, _finished.Task);
            if (_finished.Task.IsCompleted) return;
            if (ReferenceEquals(completed, deadline) || deadline.IsCompleted)
            {
                Finish(GalvaRiaWebMediaCaptureDecision.Deny, "timeout");
                return;
            }

            (var decision, var error) = await policy;
            // The request may have gone stale while the policy was awaited, so currency is checked
            // again before its answer is used.
            if (!isCurrent())
            {
                Finish(GalvaRiaWebMediaCaptureDecision.Deny, "invalidated");
                return;
            }
            Finish(error is null ? decision : GalvaRiaWebMediaCaptureDecision.Deny, error is null ? "policy" : "policy-failed", error);
        }
        catch (Exception ex)
        {
            Finish(GalvaRiaWebMediaCaptureDecision.Deny, "failed", ex);
        }
        finally
        {
            timer.Cancel();
        }
    }

    /// <summary>
    /// Any exception from decide, including a synchronous throw, becomes a Deny tuple, so the
    /// awaited task never faults.
    /// </summary>
    private static async Task<(GalvaRiaWebMediaCaptureDecision Decision, Exception? Error)> ObserveAsync(
        Func<GalvaRiaWebMediaCaptureRequest, Task<GalvaRiaWebMediaCaptureDecision>> decide,
        GalvaRiaWebMediaCaptureRequest request)
    {
        try
        {
            var decision = await decide(request);
            return (decision, null);
        }
        catch (Exception ex)
        {
            return (GalvaRiaWebMediaCaptureDecision.Deny, ex);
        }
    }

    private void Finish(
        GalvaRiaWebMediaCaptureDecision decision,
        string stage,
        Exception? error = null)
    {
        var complete = Interlocked.Exchange(ref _complete, null);
        if (complete is null) return;
        // Signalled before the callback runs, so RunAsync waiters see completion even if the
        // callback throws.
        _finished.TrySetResult();
        // An undefined cast value, for example (GalvaRiaWebMediaCaptureDecision)99, is reported as
        // Deny.
        if (!Enum.IsDefined(decision)) decision = GalvaRiaWebMediaCaptureDecision.Deny;
        complete(decision, stage, error);
    }

    public void Dispose() => Finish(GalvaRiaWebMediaCaptureDecision.Deny, "disposed");
}
