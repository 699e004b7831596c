/*
 * Runs a cancellable asynchronous callback on the Avalonia UI thread and returns its result.
 */
using Avalonia.Threading;

namespace GalvaRia.Business.AI.CallaTro
{
    /// <summary>
    /// Run UI-affected flows on the Avalonia UI thread.
    /// </summary>
    public sealed class AvaloniaCallaTroUiDispatcher : ICallaTroUiDispatcher
    {
        public async Task<T> InvokeAsync<T>(
            Func<CancellationToken, Task<T>> action,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(action);

            // When the caller is already on the UI thread, the callback runs inline rather than
            // being queued on the dispatcher.
            if (Dispatcher.UIThread.CheckAccess())
                return await action(cancellationToken).ConfigureAwait(false);

            return await Dispatcher.UIThread.InvokeAsync(() => action(cancellationToken));
        }
    }
}
