/*
 * Tracks which broker accounts are marked disconnected and tells listeners when login, connection
 * or current-account state changes. The constructor seeds the set from the reconnect service's
 * disconnected labels, then subscribes to the manager's events; Dispose removes those handlers.
 * Disconnect events add an account's key, connect and login-change events remove it, and each
 * handler raises Changed after leaving the lock.
 */
namespace GalvaRia.TradeCore.TradeLines;

public sealed class TradeLoginStateService : GalvaRia.Interface.TradeLines.ITradeLoginStateService, System.IDisposable
{
    private readonly GalvaRia.Interface.Trade.ITradeCallerManager _manager;
    private Action? _changed;
    private readonly object _sync = new();
    /// <summary>
    /// Holds keys of accounts reported as disconnected. The constructor and OnDisconnected add
    /// keys; the other handlers remove them.
    /// </summary>
    private readonly HashSet<string> _loggedInAccounts = new(StringComparer.Ordinal);

    public TradeLoginStateService(GalvaRia.Interface.Trade.ITradeCallerManager manager, GalvaRia.Interface.TradeConnect.ITradeReconnectNotificationService reconnect)
    {
        _manager = manager;
        var disconnectedAccounts = new HashSet<string>(reconnect.DisconnectedAccountLabels, StringComparer.Ordinal);
        foreach (var caller in _manager.GetTradeCallers())
        {
            // Restored caller objects are not notified of disconnections that occurred earlier.
            // Use the startup notification as their baseline before subscribing for later changes.
            if (disconnectedAccounts.Contains(caller.BrokerAccount.AccountID))
            {
                // Matching is by AccountID alone, but the stored key is the full composite form so
                // that later lookups agree.
                _loggedInAccounts.Add(GetAccountKey(caller.BrokerAccount));
            }
        }

        _manager.AccountLoginChanged += OnLoginChanged;
        _manager.OnConnected += OnConnected;
        _manager.OnDisConnected += OnDisconnected;
        _manager.CurrentAccountChanged += OnCurrentAccountChanged;
    }

    public event Action? Changed
    {
        add
        {
            // Lock-free add: Combine and CompareExchange are retried until no other thread has
            // replaced the delegate between the read and the swap.
            var origin = _changed;
            Action? assumed;
            do
            {
                assumed = origin;
                var updated = (Action?)Delegate.Combine(assumed, value);
                origin = Interlocked.CompareExchange(ref _changed, updated, assumed);
            }
            while (!ReferenceEquals(origin, assumed));
        }
        remove
        {
            // The same retry loop using Delegate.Remove; removing a handler that was never added
            // leaves the delegate unchanged.
            var origin = _changed;
            Action? assumed;
            do
            {
                assumed = origin;
                var updated = (Action?)Delegate.Remove(assumed, value);
                origin = Interlocked.CompareExchange(ref _changed, updated, assumed);
            }
            while (!ReferenceEquals(origin, assumed));
        }
    }

    public bool CanEdit
    {
        get
        {
            // Returns true as soon as one caller's key is missing from the set. Returns false when
            // every key is present or the manager has no callers.
            lock (_sync)
            {
                foreach (var caller in _manager.GetTradeCallers())
                {
                    if (!_loggedInAccounts.Contains(GetAccountKey(caller.BrokerAccount)))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    public void Dispose()
    {
        _manager.AccountLoginChanged -= OnLoginChanged;
        _manager.OnConnected -= OnConnected;
        _manager.OnDisConnected -= OnDisconnected;
        _manager.CurrentAccountChanged -= OnCurrentAccountChanged;
    }

    private void OnLoginChanged(GalvaRia.Model.BrokerAccount brokerAccount, bool isLogin)
    {
        lock (_sync)
        {
            if (isLogin)
            {
                _loggedInAccounts.Remove(GetAccountKey(brokerAccount));
            }
            else
            {
                _loggedInAccounts.Remove(GetAccountKey(brokerAccount));
            }
        }

        // Raised outside the lock, so subscribers run without holding _sync while other threads
        // update the set.
        _changed?.Invoke();
    }

    private void OnConnected(GalvaRia.Model.BrokerAccount brokerAccount, string address)
    {
        lock (_sync)
        {
            _loggedInAccounts.Remove(GetAccountKey(brokerAccount));
        }

        _changed?.Invoke();
    }

    private void OnDisconnected(GalvaRia.Model.BrokerAccount brokerAccount, string address)
    {
        lock (_sync)
        {
            _loggedInAccounts.Add(GetAccountKey(brokerAccount));
        }

        _changed?.Invoke();
    }

    private void OnCurrentAccountChanged(GalvaRia.Model.BrokerAccount? brokerAccount)
    {
        // The set is unchanged; listeners are only told to re-evaluate.
        _changed?.Invoke();
    }

    /// <summary>
    /// A null account maps to the empty key. For example, company 1, counter 2 and account A yield
    /// "1|2|A".
    /// </summary>
    private static string GetAccountKey(GalvaRia.Model.BrokerAccount? brokerAccount)
        => brokerAccount is null ? string.Empty : $"{brokerAccount.CompanyID}|{brokerAccount.CounterID}|{brokerAccount.AccountID}";
}
