/*
 * Keeps the parent orders for the current trade date, along with the child order each broker
 * account placed under them, persisted through the trade config accessor under the date as
 * yyyyMMdd. Once its arguments pass, each public method takes _objLock and calls EnsureLoaded,
 * which reloads the working copy when the date changes or a config change notification has
 * invalidated it. Changes are written back at once and reads hand out copies. Child IDs with three
 * or more '|'-separated parts are treated as temporary, and order feed updates later replace them
 * with the real order ID.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.TradeCenter.Configuration;

namespace GalvaRia.TradeCenter.Operate
{
    public class OrderParentManager : IOrderParentService
    {
        /// <summary>
        /// A child order ID with this many or more '|'-separated segments is taken as temporary.
        /// ConvertTempOrderID rebuilds the same shape from FrontID, SessionID and OrderRef.
        /// </summary>
        private const int TempOrderIDSegmentCount = 3;
        private const char TempOrderIDSeparator = '|';
        private static readonly object _instanceLock = new object();
        private static OrderParentManager _instance;
        public static OrderParentManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new OrderParentManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private readonly object _objLock = new object();
        /// <summary>
        /// Working copy for _loadedTradeDate. EnsureLoaded replaces it wholesale, and it is only
        /// touched under _objLock.
        /// </summary>
        private List<ParentOrder> ParentOrders { get; set; } = new List<ParentOrder>();
        private string _loadedTradeDate = string.Empty;
        private string _subscribedTradeDate = string.Empty;
        /// <summary>
        /// Maps each pending temporary child ID to its parent order ID. It is concurrent because
        /// the order feed reads it outside _objLock.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _tempOrderIDs = new ConcurrentDictionary<string, string>();
        private bool _orderFeedAttached;
        /// <summary>
        /// Cleared by the config change callback, so the next EnsureLoaded reloads even when the
        /// date is unchanged.
        /// </summary>
        private bool _workingCopyValid;

        private OrderParentManager()
        {
        }

        public ParentOrder GetParentOrder(string orderID, string tradeGroupID = "")
        {
            if (string.IsNullOrEmpty(orderID))
            {
                return null;
            }

            lock (_objLock)
            {
                EnsureLoaded();
                // With a group ID, only that group's parents are searched. The first parent whose
                // child IDs contain orderID wins, and a miss returns null through Copy.
                var orders = string.IsNullOrEmpty(tradeGroupID)
                    ? ParentOrders
                    : ParentOrders.FindAll(x => x.GroupID == tradeGroupID);
                return Copy(orders.Find(x => x.ChildOrderIDs.ContainsValue(orderID)));
            }
        }

        public Task<ParentOrder> GetParentOrderByID(string parentOrderID)
        {
            lock (_objLock)
            {
                EnsureLoaded();
                return Task.FromResult(Copy(ParentOrders.Find(x => x.ParentOrderID == parentOrderID)));
            }
        }

        public Task AddParentOrder(ParentOrder parentOrder)
        {
            if (string.IsNullOrEmpty(parentOrder?.ParentOrderID))
            {
                return Task.CompletedTask;
            }

            lock (_objLock)
            {
                EnsureLoaded();
                if (ParentOrders.Exists(x => x.ParentOrderID == parentOrder.ParentOrderID))
                {
                    return Task.CompletedTask;
                }
                // A fresh record is stored, so child IDs on the argument are not carried over;
                // children are added one per account through AddOrder. A duplicate parent ID is
                // ignored.
                ParentOrders.Add(new ParentOrder()
                {
                    ParentOrderID = parentOrder.ParentOrderID,
                    GroupID = parentOrder.GroupID,
                    ChildOrderIDs = new Dictionary<string, string>(),
                });
                SaveFile();
            }
            return Task.CompletedTask;
        }

        public Task AddOrder(string parentOrderID, BrokerAccount account, string orderID)
        {
            if (string.IsNullOrEmpty(parentOrderID) || string.IsNullOrEmpty(orderID) || account is null)
            {
                return Task.CompletedTask;
            }

            var tempOrder = false;
            lock (_objLock)
            {
                EnsureLoaded();
                var parentOrder = ParentOrders.Find(x => x.ParentOrderID == parentOrderID);
                if (parentOrder is null)
                {
                    return Task.CompletedTask;
                }

                // Each account gets at most one child per parent, and the same order ID cannot be
                // attached twice. Either repeat is ignored without saving.
                if (parentOrder.ChildOrderIDs.ContainsKey(account.AccountID) ||
                    parentOrder.ChildOrderIDs.ContainsValue(orderID))
                {
                    return Task.CompletedTask;
                }

                parentOrder.ChildOrderIDs[account.AccountID] = orderID;
                SaveFile();
                tempOrder = true;
            }

            // Temporary ID tracking runs after the lock is released, and the flag is set only when
            // the child was actually added.
            if (tempOrder && IsTempOrderID(orderID))
            {
                TrackTempOrderID(parentOrderID, orderID);
            }
            return Task.CompletedTask;
        }

        public Task Remove(BrokerAccount account)
        {
            if (account is null)
            {
                return Task.CompletedTask;
            }

            lock (_objLock)
            {
                EnsureLoaded();
                var changed = false;
                foreach (var parentOrder in ParentOrders)
                {
                    // Drops the account's child from every parent but keeps the parents
                    // themselves. The file is written only when something was removed.
                    if (parentOrder.ChildOrderIDs.Remove(account.AccountID))
                    {
                        changed = true;
                    }
                }
                if (changed)
                {
                    SaveFile();
                }
            }
            return Task.CompletedTask;
        }

        public Task Remove(string groupID)
        {
            if (string.IsNullOrEmpty(groupID))
            {
                return Task.CompletedTask;
            }

            lock (_objLock)
            {
                EnsureLoaded();
                if (ParentOrders.RemoveAll(x => x.GroupID == groupID) > 0)
                {
                    SaveFile();
                }
            }
            return Task.CompletedTask;
        }

        private static bool IsTempOrderID(string orderID)
        {
            // For example, "1|2|3" splits into three parts and counts as temporary, while an ID
            // without '|' gives one part.
            return orderID.Split(TempOrderIDSeparator).Length >= TempOrderIDSegmentCount;
        }

        private void TrackTempOrderID(string parentOrderID, string tempOrderID)
        {
            // The mapping is recorded before the feed is attached, so an update arriving right
            // after attaching can already be matched. If attaching throws, the flag stays false
            // and the next temporary ID tries again.
            _tempOrderIDs[tempOrderID] = parentOrderID;
            lock (_instanceLock)
            {
                if (_orderFeedAttached)
                {
                    return;
                }
                try
                {
                    DataCenterManger.OrderCenter.OrderDataChanged += OnOrderDataChanged;
                    _orderFeedAttached = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError(ex.ToString());
                }
            }
        }

        private void OnOrderDataChanged(BrokerAccount account, OrderInfo order)
        {
            // Raised by the order feed for every order change. It returns at once while no
            // temporary IDs are pending.
            if (order?.BrokerAccount is null || _tempOrderIDs.IsEmpty)
            {
                return;
            }
            ConvertTempOrderID(order);
        }

        private void ConvertTempOrderID(OrderInfo order)
        {
            var tempOrderID = string.Join(TempOrderIDSeparator, order.FrontID.ToString(), order.SessionID, order.OrderRef);
            if (!_tempOrderIDs.TryGetValue(tempOrderID, out var parentOrderID))
            {
                return;
            }
            // If there is no real ID yet, or the update still carries the temporary one, the entry
            // stays so a later update can convert it.
            if (string.IsNullOrEmpty(order.OrderID) || order.OrderID == tempOrderID)
            {
                return;
            }

            ParentOrder parentOrder;
            string accountID;
            string currentOrderID;
            lock (_objLock)
            {
                parentOrder = ParentOrders.Find(x => x.ParentOrderID == parentOrderID);
                accountID = order.BrokerAccount.AccountID;
                // This uses the working copy as it is, without calling EnsureLoaded. If the parent
                // is gone or the account's child is no longer this temporary ID, the entry is
                // dropped and nothing is written.
                if (parentOrder is null || !parentOrder.ChildOrderIDs.TryGetValue(accountID, out currentOrderID) || currentOrderID != tempOrderID)
                {
                    _tempOrderIDs.TryRemove(tempOrderID, out _);
                    return;
                }
                parentOrder.ChildOrderIDs[accountID] = order.OrderID;
                SaveFile();
            }
            _tempOrderIDs.TryRemove(tempOrderID, out _);
        }

        /// <summary>
        /// Clones the child dictionary, so the returned object does not share it with the working
        /// copy.
        /// </summary>
        private static ParentOrder Copy(ParentOrder source)
        {
            if (source is null)
            {
                return null;
            }

            return new ParentOrder()
            {
                ParentOrderID = source.ParentOrderID,
                GroupID = source.GroupID,
                ChildOrderIDs = new Dictionary<string, string>(source.ChildOrderIDs),
            };
        }

        private void EnsureLoaded()
        {
            // Until the config accessor is ready, the current working copy is used as it is and
            // nothing is loaded.
            if (!TradeConfigAccess.IsReady)
            {
                return;
            }

            var currentTradeDate = ServiceBase.MarketData.TradeDate.GetTradeDate().ToString("yyyyMMdd");
            if (currentTradeDate == _loadedTradeDate && _workingCopyValid)
            {
                return;
            }

            try
            {
                // On a trade date change, the old date is unsubscribed and evicted from the
                // accessor. Pending temporary IDs are also discarded, since they point at the old
                // date's parents.
                if (_loadedTradeDate.Length > 0 && currentTradeDate != _loadedTradeDate)
                {
                    UnsubscribeTradeDate(_loadedTradeDate);
                    TradeConfigAccess.Accessor.EvictInstance<ParentOrderListModel>(_loadedTradeDate);
                    _tempOrderIDs.Clear();
                    _loadedTradeDate = string.Empty;
                }

                var file = TradeConfigAccess.TryGet<ParentOrderListModel>(currentTradeDate);
                // When there is no file or list for the date, the working copy is emptied and
                // _loadedTradeDate stays empty. SaveFile then writes nothing, and the next call
                // tries to load again.
                if (file?.ParentOrderList is null)
                {
                    ParentOrders = new List<ParentOrder>();
                    return;
                }
                // Loaded entries are copied, so edits to the working copy do not change the object
                // TryGet returned.
                ParentOrders = file.ParentOrderList.Select(Copy).ToList();
                SubscribeTradeDate(currentTradeDate);
                _loadedTradeDate = currentTradeDate;
                _workingCopyValid = true;
            }
            catch (Exception ex)
            {
                // A failed load for a new date leaves an empty list. A failed reload of the same
                // date keeps the previous working copy, and _workingCopyValid stays false so the
                // next call retries.
                if (currentTradeDate != _loadedTradeDate)
                {
                    ParentOrders = new List<ParentOrder>();
                }
                LogHelper.Trade.LogError(ex.ToString());
            }
        }

        private void SubscribeTradeDate(string tradeDate)
        {
            // Subscribes at most once per date, with InvalidateWorkingCopy as the change callback.
            // Without an IConfigAccessor, no subscription is made.
            if (_subscribedTradeDate == tradeDate)
            {
                return;
            }
            var accessor = ServiceLocator.TryGetService<IConfigAccessor>();
            if (accessor is null)
            {
                return;
            }
            accessor.Subscribe<ParentOrderListModel, ParentOrderListModel>(config => config, InvalidateWorkingCopy, tradeDate);
            _subscribedTradeDate = tradeDate;
        }

        private void UnsubscribeTradeDate(string tradeDate)
        {
            if (_subscribedTradeDate != tradeDate || tradeDate.Length == 0)
            {
                return;
            }
            var accessor = ServiceLocator.TryGetService<IConfigAccessor>();
            if (accessor is null)
            {
                return;
            }
            accessor.Unsubscribe<ParentOrderListModel, ParentOrderListModel>(config => config, InvalidateWorkingCopy, tradeDate);
            _subscribedTradeDate = string.Empty;
        }

        private void InvalidateWorkingCopy()
        {
            lock (_objLock)
            {
                _workingCopyValid = false;
            }
        }

        private void SaveFile()
        {
            // Writes only once a date has been loaded, and stores a separate copy of the list
            // under that date. On failure the error is logged and the working copy keeps the
            // change.
            if (_loadedTradeDate.Length == 0 || !TradeConfigAccess.IsReady)
            {
                return;
            }
            try
            {
                var file = new ParentOrderListModel()
                {
                    ParentOrderList = ParentOrders.Select(Copy).ToList(),
                };
                TradeConfigAccess.Accessor.Set(file, _loadedTradeDate);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError(ex.ToString());
            }
        }
    }
}
