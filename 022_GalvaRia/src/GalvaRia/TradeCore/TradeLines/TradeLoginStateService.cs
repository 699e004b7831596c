/*
 * Tracks which trade accounts are currently disconnected and tells listeners when login state may
 * have changed. Accounts are identified by a key built from company, counter and account id. The
 * set starts from the reconnect service's disconnected labels, and the caller manager's connect,
 * disconnect and login events keep it up to date. Each of those events, and a change of current
 * account, raises Changed after the lock is released. CanEdit reports whether at least one managed
 * account is not marked disconnected.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Model;


namespace GalvaRia.TradeCore.TradeLines
{
    public sealed class TradeLoginStateService : ITradeLoginStateService, IDisposable
    {
        private readonly ITradeCallerManager _manager;
        private readonly object _gate = new();
        private readonly HashSet<string> _disconnected = new(StringComparer.Ordinal);

        public event Action? Changed;

        public TradeLoginStateService(ITradeCallerManager manager, ITradeReconnectNotificationService reconnect)
        {
            _manager = manager;
            // The reconnect service's labels are matched against AccountID alone, while the stored
            // entry uses the full composite key.
            var accounts = new HashSet<string>(reconnect.DisconnectedAccountLabels, StringComparer.Ordinal);
            foreach (var caller in _manager.GetTradeCallers())
                if (accounts.Contains(caller.BrokerAccount.AccountID))
                    _disconnected.Add(Key(caller.BrokerAccount));
            _manager.AccountLoginChanged += OnAccountLoginChanged;
            _manager.OnConnected += OnConnected;
            _manager.OnDisConnected += OnDisconnected;
            _manager.CurrentAccountChanged += OnCurrentAccountChanged;
        }

        public bool CanEdit
        {
            get
            {
                // Returns true as soon as one caller's account is not disconnected; with no
                // callers at all it returns false.
                lock (_gate)
                    foreach (var caller in _manager.GetTradeCallers())
                        if (!_disconnected.Contains(Key(caller.BrokerAccount)))
                            return true;
                return false;
            }
        }

        /// <summary>
        /// Unsubscribes from the same four manager events the constructor subscribed to.
        /// </summary>
        public void Dispose()
        {
            _manager.AccountLoginChanged -= OnAccountLoginChanged;
            _manager.OnConnected -= OnConnected;
            _manager.OnDisConnected -= OnDisconnected;
            _manager.CurrentAccountChanged -= OnCurrentAccountChanged;
        }

        private void OnAccountLoginChanged(BrokerAccount account, bool added)
        {
            lock (_gate)
            {
                // Both branches remove the key, so an account that is added or removed stops
                // counting as disconnected.
                if (added) _disconnected.Remove(Key(account));
                else _disconnected.Remove(Key(account));
            }
            // Changed is raised after _gate is released, so handlers that read CanEdit take the
            // lock afresh rather than running inside it.
            Changed?.Invoke();
        }

        private void OnConnected(BrokerAccount account, string message)
        {
            lock (_gate) _disconnected.Remove(Key(account));
            Changed?.Invoke();
        }

        private void OnDisconnected(BrokerAccount account, string message)
        {
            lock (_gate) _disconnected.Add(Key(account));
            Changed?.Invoke();
        }
        private void OnCurrentAccountChanged(BrokerAccount account)
        {
            Changed?.Invoke();
        }   
        /// <summary>
        /// A null account maps to the empty string; for example, company 1, counter 2 and account A
        /// give the key 1|2|A.
        /// </summary>
        private static string Key(BrokerAccount account)
            => account == null ? string.Empty : $"{account.CompanyID}|{account.CounterID}|{account.AccountID}";
    }
}
