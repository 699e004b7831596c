/*
 * Keeps a handle to the latest scheduled UI-thread operation so Cancel can abort it. Schedule
 * overwrites that handle without aborting the earlier operation. RunAsync dispatches untracked
 * work that Cancel cannot reach.
 */
using System.Threading.Tasks;
using Avalonia.Threading;

namespace GalvaRia.Widgets;

internal sealed class UiOperationController
{
    private readonly object _sync = new();
    private DispatcherOperation? _operation;

    public void Cancel()
    {
        lock (_sync)
        {
            // Aborts the tracked operation, then drops the handle; with no handle this does
            // nothing.
            _operation?.Abort();
            _operation = null;
        }
    }

    public void Schedule(Action action)
    {
        lock (_sync)
        {
            DispatcherOperation? operation = null;
            // Assigning the local variable lets the callback later compare itself against the
            // field.
            _operation = operation = Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    // Clears this operation's handle in finally, so a throwing action does not leave it set.
                    lock (_sync)
                    {
                        // Only the operation that is still current clears the handle, so an older
                        // one finishing cannot null out a newer scheduled operation.
                        if (ReferenceEquals(_operation, operation))
                        {
                            // The nested lock does not block, since C# lock is reentrant on the
                            // same thread.
                            ClearCompletedOperation();
                        }
                    }
                }
            });
        }
    }

    public Task RunAsync(Action action)
    {
        return Dispatcher.UIThread.InvokeAsync(action).GetTask();
    }

    private void ClearCompletedOperation()
    {
        lock (_sync)
        {
            _operation = null;
        }
    }
}
