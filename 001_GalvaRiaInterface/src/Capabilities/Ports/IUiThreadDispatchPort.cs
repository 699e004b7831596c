/*
 * Interface that runs a delegate through a dispatcher, with one overload that returns a value and
 * one that does not.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IUiThreadDispatchPort
{
    Task<T> InvokeAsync<T>(
        Func<T> action,
        CancellationToken cancellationToken = default);

    Task InvokeAsync(
        Action action,
        CancellationToken cancellationToken = default);
}
