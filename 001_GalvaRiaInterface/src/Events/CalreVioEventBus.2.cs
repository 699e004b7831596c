/*
 * Type-keyed publish and subscribe, where the returned IDisposable ends a subscription.
 */
using System;

namespace GalvaRia.Interface.Events;
public interface CalreVioEventBus
{
    void Publish<T>(T eventData) where T : class;

    IDisposable Subscribe<T>(Action<T> handler) where T : class;
}
