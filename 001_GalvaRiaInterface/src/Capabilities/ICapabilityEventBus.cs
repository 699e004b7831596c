namespace GalvaRia.Interface.Capabilities;

public interface ICapabilityEventBus
{
    void Publish(CapabilityEvent capabilityEvent);

    /// <summary>
    /// Returns at most maxCount events, 50 by default.
    /// </summary>
    IReadOnlyList<CapabilityEvent> GetRecent(int maxCount = 50);

    /// <summary>
    /// Disposing the returned handle is how a handler stops receiving events.
    /// </summary>
    IDisposable Subscribe(Action<CapabilityEvent> handler);
}
