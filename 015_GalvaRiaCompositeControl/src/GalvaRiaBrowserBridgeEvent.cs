namespace GalvaRia.CompositeControl;

/// <summary>
/// Browser surface 与宿主之间流转的异步桥接事件。
/// </summary>
/// <param name="EventName">事件名称。</param>
/// <param name="Payload">事件负载。</param>
public sealed record GalvaRiaBrowserBridgeEvent(string EventName, object? Payload = null);
