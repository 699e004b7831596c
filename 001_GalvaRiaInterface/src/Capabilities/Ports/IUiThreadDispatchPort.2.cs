/*
 * Runs a delegate on the UI thread asynchronously, with one overload for value-returning functions
 * and one for void actions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IUiThreadDispatchPort
{
    Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken = default);

    Task InvokeAsync(Action action, CancellationToken cancellationToken = default);
}
