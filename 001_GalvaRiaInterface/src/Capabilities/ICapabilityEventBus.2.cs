/*
 * Publishes capability events, returns recent ones (up to 50 by default), and registers handlers
 * through a disposable handle.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities;

public interface ICapabilityEventBus
{
    void Publish(CapabilityEvent capabilityEvent);

    IReadOnlyList<CapabilityEvent> GetRecent(int maxCount = 50);

    IDisposable Subscribe(Action<CapabilityEvent> handler);
}
