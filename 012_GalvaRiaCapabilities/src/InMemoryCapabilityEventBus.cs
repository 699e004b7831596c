/*
 * Keeps a bounded in-memory history of capability events and passes each published event to
 * subscribers. One lock guards both the history and the subscriber list. Publish appends and trims
 * under the lock, copies the subscribers, then calls them outside it. Subscribe returns a token
 * whose first Dispose removes the handler, and GetRecent returns the newest events in publish
 * order.
 */
namespace GalvaRia.Capabilities;

/// <summary>
/// 内存能力事件总线。
/// </summary>
/// <remarks>事件总线保留有限长度的最近事实，用于回看能力执行和用户操作；它不保存完整账户数据，避免把事件总线变成第二份账本。</remarks>
public sealed class InMemoryCapabilityEventBus : Interface.Capabilities.ICapabilityEventBus
{
    /// <summary>
    /// 最近事件保留上限。
    /// </summary>
    private const int MaxRetainedEvents = 200;

    /// <summary>
    /// 并发保护锁。
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// 最近事实。
    /// </summary>
    private readonly LinkedList<Interface.Capabilities.CapabilityEvent> _recent = new();
    /// <summary>
    /// 订阅者集合。
    /// </summary>
    private readonly List<Action<Interface.Capabilities.CapabilityEvent>> _subscribers = [];

    /// <summary>
    /// 发布能力事实。
    /// </summary>
    /// <param name="capabilityEvent">能力事实。</param>
    public void Publish(Interface.Capabilities.CapabilityEvent capabilityEvent)
    {
        // A null event is dropped before any state changes, so it neither enters the history nor
        // reaches subscribers.
        if (capabilityEvent == null)
        {
            return;
        }

        Action<Interface.Capabilities.CapabilityEvent>[] handlers;
        lock (_gate)
        {
            _recent.AddLast(capabilityEvent);
            // Trimming from the front keeps at most 200 events, oldest first out; with 200 stored,
            // one more publish removes exactly the earliest.
            while (_recent.Count > MaxRetainedEvents)
            {
                _recent.RemoveFirst();
            }

            // Copying the subscribers under the lock lets handlers run unlocked; a handler added
            // or removed during this dispatch only affects later publishes.
            handlers = _subscribers.ToArray();
        }

        foreach (var handler in handlers)
        {
            // Each handler runs in its own try, so an exception from one is swallowed and later
            // handlers still receive the event.
            try
            {
                handler(capabilityEvent);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// 获取最近事实。
    /// </summary>
    /// <param name="maxCount">最大返回数量。</param>
    /// <returns>最近事实。</returns>
    public IReadOnlyList<Interface.Capabilities.CapabilityEvent> GetRecent(int maxCount = 50)
    {
        // A zero or negative count returns an empty array without taking the lock.
        if (maxCount <= 0)
        {
            return Array.Empty<Interface.Capabilities.CapabilityEvent>();
        }

        lock (_gate)
        {
            // For example, with 120 stored and maxCount 50, skip is 70 and events 71 to 120 are
            // returned in order; if maxCount exceeds the count, skip is 0 and all are returned.
            // The array is built inside the lock, so the caller gets a snapshot.
            var skip = Math.Max(0, _recent.Count - maxCount);
            return _recent.Skip(skip).ToArray();
        }
    }

    /// <summary>
    /// 订阅后续事件。
    /// </summary>
    /// <param name="handler">事件处理器。</param>
    /// <returns>取消订阅对象。</returns>
    public IDisposable Subscribe(Action<Interface.Capabilities.CapabilityEvent> handler)
    {
        // A null handler is rejected before it can be added to the list.
        ArgumentNullException.ThrowIfNull(handler);

        lock (_gate)
        {
            // Handlers are kept in a list, so subscribing the same delegate twice registers it
            // twice and it runs twice per event.
            _subscribers.Add(handler);
        }

        return new Subscription(this, handler);
    }

    /// <summary>
    /// 移除订阅处理器。
    /// </summary>
    /// <param name="handler">事件处理器。</param>
    private void Unsubscribe(Action<Interface.Capabilities.CapabilityEvent> handler)
    {
        lock (_gate)
        {
            // List.Remove deletes only the first equal delegate, so a handler subscribed twice
            // needs both subscriptions disposed.
            _subscribers.Remove(handler);
        }
    }

    /// <summary>
    /// 内部订阅释放对象。
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        /// <summary>
        /// 事件总线。
        /// </summary>
        private readonly InMemoryCapabilityEventBus _owner;
        /// <summary>
        /// 事件处理器。
        /// </summary>
        private Action<Interface.Capabilities.CapabilityEvent>? _handler;

        /// <summary>
        /// 初始化订阅释放对象。
        /// </summary>
        /// <param name="owner">事件总线。</param>
        /// <param name="handler">事件处理器。</param>
        public Subscription(InMemoryCapabilityEventBus owner, Action<Interface.Capabilities.CapabilityEvent> handler)
        {
            _owner = owner;
            _handler = handler;
        }

        /// <summary>
        /// 释放订阅。
        /// </summary>
        public void Dispose()
        {
            // Clearing the handler after the first Dispose makes repeat calls no-ops, so one token
            // cannot remove a second registration of the same delegate.
            if (_handler == null)
            {
                return;
            }

            _owner.Unsubscribe(_handler);
            _handler = null;
        }
    }
}
