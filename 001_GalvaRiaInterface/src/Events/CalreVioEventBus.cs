/*
 * Publishes class-typed events, and Subscribe returns an IDisposable handle owned by the
 * subscriber.
 */
namespace GalvaRia.Interface.Events;

public interface CalreVioEventBus
{
    void Publish<T>(T eventData) where T : class;

    IDisposable Subscribe<T>(Action<T> handler) where T : class;
}
