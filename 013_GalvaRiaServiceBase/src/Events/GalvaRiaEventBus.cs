/*
 * Delivers published events in-process to handlers registered for an exact runtime type. Subscribe
 * wraps each handler in a Subscription and stores it in a per-type list guarded by one lock.
 * Publish copies that list under the lock, then invokes the copies outside it, synchronously on
 * the publishing thread. Disposing a Subscription clears its handler and removes it from the list,
 * and the type's entry is dropped once its list is empty.
 */
using GalvaRia.Interface.Events;
using GalvaRia.Logging;

namespace GalvaRia.ServiceBase.Events;

/// <summary>
/// GalvaRia 默认进程内事件总线。
/// <para>
/// 同类型的多个订阅各收到一次回调；订阅句柄释放后停止接收后续事件。当前同步投递，订阅方应自行保证轻量与线程安全。
/// </para>
/// </summary>
public sealed class GalvaRiaEventBus : CalreVioEventBus
{
    /// <summary>
    /// 进程共享默认总线。订阅方依赖 <see cref="CalreVioEventBus"/> 接口即可。
    /// </summary>
    public static GalvaRiaEventBus Shared { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the exact type given to Subscribe; Remove deletes a key as soon as its list becomes
    /// empty.
    /// </summary>
    private readonly Dictionary<Type, List<Subscription>> _subscriptions = new();

    public void Publish<T>(T eventData) where T : class
    {
        ArgumentNullException.ThrowIfNull(eventData);

        // Lookup uses only the runtime type, so a handler subscribed to a base class or interface
        // never matches. A derived event reaches only subscribers of that exact class.
        var concreteType = eventData.GetType();
        Subscription[] snapshot;
        lock (_gate)
        {
            // Copying under the lock lets handlers subscribe or dispose during delivery without
            // changing the list being iterated. A handler disposed after the copy is still in the
            // snapshot, but its cleared delegate makes Invoke do nothing.
            if (!_subscriptions.TryGetValue(concreteType, out var typed) || typed.Count == 0) return;
            snapshot = typed.ToArray();
        }

        foreach (var subscription in snapshot)
        {
            // A failing handler is logged and the remaining handlers still run; exceptions never
            // reach the publisher.
            try
            {
                subscription.Invoke(eventData);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[EventBus] 订阅方处理事件失败：event={concreteType.FullName}, error={ex}");
            }
        }
    }

    public IDisposable Subscribe<T>(Action<T> handler) where T : class
    {
        ArgumentNullException.ThrowIfNull(handler);

        var eventType = typeof(T);
        if (eventType.IsInterface || eventType.IsAbstract)
        {
            LogHelper.Quote.LogWarn("[EventBus] 订阅了接口或抽象类型，将永远收不到事件：event=" + eventType.FullName);
        }

        // The cast to T cannot fail, because Publish routes an event only to subscribers of its
        // exact runtime type.
        var registration = new Subscription(this, eventType, eventData => handler((T)eventData));
        lock (_gate)
        {
            if (!_subscriptions.TryGetValue(eventType, out var items))
            {
                items = [];
                _subscriptions[eventType] = items;
            }

            items.Add(registration);
        }

        return registration;
    }

    public IReadOnlyDictionary<string, int> GetSubscriberCounts()
    {
        lock (_gate)
        {
            var counts = new Dictionary<string, int>(_subscriptions.Count, StringComparer.Ordinal);
            foreach (var pair in _subscriptions)
                counts[pair.Key.FullName ?? pair.Key.Name] = pair.Value.Count;
            return counts;
        }
    }

    private void Remove(Type eventType, Subscription subscription)
    {
        lock (_gate)
        {
            if (!_subscriptions.TryGetValue(eventType, out var items)) return;
            items.Remove(subscription);
            if (items.Count == 0) _subscriptions.Remove(eventType);
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly GalvaRiaEventBus _owner;
        private readonly Type _eventType;
        // 释放后清零，回调可快速判空。
        private Action<object>? _handler;

        public Subscription(GalvaRiaEventBus owner, Type eventType, Action<object> handler)
        {
            _owner = owner;
            _eventType = eventType;
            _handler = handler;
        }

        /// <summary>
        /// Reading the field once keeps Dispose from clearing it between the null check and the
        /// call.
        /// </summary>
        public void Invoke(object eventData) => Volatile.Read(in _handler)?.Invoke(eventData);

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call sees a non-null handler and
            // removes the registration.
            if (Interlocked.Exchange(ref _handler, null) == null) return;
            _owner.Remove(_eventType, this);
        }
    }
}
