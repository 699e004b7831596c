/*
 * Lets callers wait until quote initialization for one account has been signalled ready. Prepare
 * starts a new generation for an account, cancels any earlier pending wait and returns the new
 * generation number. MarkReady completes the wait only when given the current generation, so a
 * signal from an earlier Prepare is ignored. WaitAsync takes the task under the lock, awaits it
 * with a timeout, then checks the account again through a callback. Cancel cancels the pending
 * wait and clears the account.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class SuperCodeQuoteInitializationGate
{
    readonly System.Threading.Lock _sync = new();
    System.Threading.Tasks.TaskCompletionSource<bool> _ready;
    string _account;
    long _generation;

    internal long Prepare(string account, bool quoteReadyAlreadyObserved = false)
    {
        if (string.IsNullOrWhiteSpace(account))
            throw new System.ArgumentException("An authenticated account is required.", nameof(account));
        using (_sync.EnterScope())
        {
            _ready?.TrySetCanceled();
            _account = account;
            // RunContinuationsAsynchronously stops code awaiting this task from running inline
            // inside the lock when TrySetResult or TrySetCanceled is called.
            _ready = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // Lets a caller that already saw readiness start with a completed task, so WaitAsync
            // returns at once.
            if (quoteReadyAlreadyObserved) _ready.TrySetResult(true);
            return ++_generation;
        }
    }

    internal void MarkReady(long generation)
    {
        using (_sync.EnterScope())
        {
            if (generation != _generation) return;
            _ready?.TrySetResult(true);
        }
    }

    internal async System.Threading.Tasks.Task WaitAsync(string account,
        System.Func<string> currentAccount, System.TimeSpan timeout, System.Threading.CancellationToken token)
    {
        System.Threading.Tasks.Task ready;
        using (_sync.EnterScope())
        {
            if (_account != account || _ready == null)
                throw new System.InvalidOperationException(
                    "Quote initialization is not prepared for this account.");
            ready = _ready.Task;
        }
        await ready.WaitAsync(timeout, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The account can change while waiting, so a completed wait is rejected if the current
        // account no longer matches.
        if (currentAccount() != account)
            throw new System.InvalidOperationException(
                "The authenticated account changed before quote initialization completed.");
    }

    internal void Cancel()
    {
        using (_sync.EnterScope())
        {
            _ready?.TrySetCanceled();
            _ready = null;
            _account = null;
        }
    }
}
