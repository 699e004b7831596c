/*
 * Coalesces activations: while one action is posted to the UI thread at Render priority, later
 * Queue calls and their actions are dropped.
 */
using Avalonia.Threading;

namespace GalvaRia.Widgets;

internal sealed class DeferredUiActivationController
{
    private bool _isQueued;

    public void Queue(Action action)
    {
        if (_isQueued)
        {
            return;
        }

        _isQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _isQueued = false;
            action();
        }, DispatcherPriority.Render);
    }
}
