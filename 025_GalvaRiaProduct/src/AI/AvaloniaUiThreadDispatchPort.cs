using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Product.AI;

/// <summary>
/// Runs capability work on Avalonia's UI thread. A caller already on the UI thread runs the work at
/// once; any other caller queues it on the dispatcher.
/// </summary>
public sealed class AvaloniaUiThreadDispatchPort : IUiThreadDispatchPort
{
    public Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled<T>(cancellationToken);
        if (Dispatcher.UIThread.CheckAccess())
        {
            try
            {
                return Task.FromResult(action());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }
        return Dispatcher.UIThread.InvokeAsync(action, DispatcherPriority.Normal, cancellationToken).GetTask();
    }

    public Task InvokeAsync(Action action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        return InvokeAsync(() =>
        {
            action();
            return true;
        }, cancellationToken);
    }
}
