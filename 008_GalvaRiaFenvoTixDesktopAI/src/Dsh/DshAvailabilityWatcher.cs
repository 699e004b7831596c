/*
 * Polls a probe once a second on a timer and calls every live observer when the probed value
 * flips. Observers are held only through weak references, so each caller must keep its own
 * delegate alive, and collected delegates are pruned on the next tick. The timer starts with the
 * first Observe. It stops when the last subscription is disposed or the last delegate has been
 * collected. One lock guards the observer list, the timer and the last probed value.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshAvailabilityWatcher(Func<bool> probe)
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    private readonly object _gate = new();
    private readonly List<WeakReference<Action>> _observers = new();
    private System.Threading.Timer? _timer;
    private bool _last;

    public IDisposable Observe(Action changed)
    {
        lock (_gate)
        {
            var entry = new WeakReference<Action>(changed);
            _observers.Add(entry);
            if (_timer is null)
            {
                // Records the baseline when the timer starts, so the first tick reports only a
                // change since subscribing, not the initial state.
                _last = Probe();
                _timer = new System.Threading.Timer(_ => Tick(), null, Interval, Interval);
            }
            return new Subscription(this, entry);
        }
    }

    internal int ObserverCount
    {
        get
        {
            lock (_gate)
                return _observers.Count;
        }
    }

    private bool Probe()
    {
        // A throwing probe counts as unavailable, so the exception never reaches the timer thread.
        try { return probe(); }
        catch (Exception) { return false; }
    }

    private sealed class Subscription(DshAvailabilityWatcher owner, WeakReference<Action> entry) : IDisposable
    {
        public void Dispose()
        {
            lock (owner._gate)
            {
                owner._observers.Remove(entry);
                if (owner._observers.Count == 0)
                {
                    owner._timer?.Dispose();
                    owner._timer = null;
                }
            }
        }
    }

    private void Tick()
    {
        List<Action> snapshot = [];
        bool changed;
        lock (_gate)
        {
            // Drops entries whose delegate has been garbage collected; if none remain, the timer
            // stops itself.
            _observers.RemoveAll(item => !item.TryGetTarget(out _));
            if (_observers.Count == 0)
            {
                _timer?.Dispose();
                _timer = null;
                return;
            }

            bool next = Probe();
            changed = next != _last;
            _last = next;
            foreach (WeakReference<Action> item in _observers)
            {
                if (item.TryGetTarget(out Action? action))
                    snapshot.Add(action);
            }
        }

        // Callbacks run outside the lock from a snapshot, so a slow callback, or one that
        // subscribes or disposes, does not hold the gate.
        if (!changed)
            return;
        foreach (Action item in snapshot)
        {
            // A failing observer is ignored so the remaining ones are still notified.
            try { item(); }
            catch (Exception) { }
        }
    }
}
