/*
 * Turns trading events into short, account-tagged text entries and raises them through
 * EntryPublished. The constructor wires four ITrade events (connect, disconnect, order change,
 * transaction) plus the counter's OnOrderChanged, which supplies the reason text for rejected
 * orders and failed cancels. Each handler formats a message and passes it to Publish. Publish
 * drops blank text, logs and drops messages with no account, stamps the local time, and shields
 * the caller from subscriber exceptions. The order and transaction handlers skip formatting while
 * nobody listens to EntryPublished.
 */
using System;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter.Trade
{
    /// <summary>
    /// 交易日志服务实现。<br />
    /// 通过构造注入的 ITrade 订阅交易连接、委托、成交事件并发布结构化日志条目。<br />
    /// 不维护任何按账号隔离的文件流 / 流写锁——文件输出由 LogHelper 负责。
    /// </summary>
    public sealed class UserTradeLogService : IUserTradeLogService
    {
        private const int PriceDisplayDigits = 4;
        private const string ConnectedMessage = "交易已连接";
        private const string DisconnectedMessage = "交易连接被断开";
        private const string OrderFailedPrefix = "委托失败 原因：";
        private const string CancelFailedPrefix = "撤单失败 原因：";

        private readonly ITrade _trade;
        /// <summary>
        /// Not readonly because SubscribeCounterOrderFailures may fill it from the ServiceLocator
        /// when nothing was injected.
        /// </summary>
        private ITradeCallerService _tradeCallerService;

        /// <inheritdoc />
        public event Action<UserTradeLogEntry> EntryPublished;

        // 防护：无订阅者时跳过事件派发。
        private bool HasSubscriber => EntryPublished != null;

        public UserTradeLogService(ITrade trade, ITradeCallerService tradeCallerService = null)
        {
            _trade = trade;
            _tradeCallerService = tradeCallerService;
            // Runs before the null check on _trade, so counter failure messages can still be
            // published when no ITrade is supplied.
            SubscribeCounterOrderFailures();
            if (_trade == null)
            {
                return;
            }

            _trade.TradeCallerManagerService.OnConnected += OnTradeConnected;
            _trade.TradeCallerManagerService.OnDisConnected += OnTradeDisconnected;
            _trade.OrderDataCenter.OrderDataChanged += OnOrderDataChanged;
            _trade.TransactionDataCenter.TransactionDataChanged += OnTransactionDataChanged;
        }

        private void SubscribeCounterOrderFailures()
        {
            if (_tradeCallerService == null)
            {
                // If the locator also yields no service, counter rejection reasons are never
                // published.
                _tradeCallerService = ServiceLocator.TryGetService<ITradeCallerService>();
            }

            if (_tradeCallerService != null)
            {
                _tradeCallerService.OnOrderChanged += OnCounterOrderChanged;
            }
        }

        private void OnCounterOrderChanged(BrokerAccount account, OrderInfo order)
        {
            if (order == null || account == null || !HasSubscriber)
            {
                return;
            }

            // Only Rejected and OrderCancelFailed produce a prefix. For example, a Rejected order
            // with a non-blank Note publishes OrderFailedPrefix followed by that Note; any other
            // status ends here.
            string prefix = order.Status switch
            {
                OrderStatus.Rejected => OrderFailedPrefix,
                OrderStatus.OrderCancelFailed => CancelFailedPrefix,
                _ => null
            };
            if (prefix == null)
            {
                return;
            }

            // A blank or whitespace-only Note yields no entry, so a counter failure without a
            // reason is not logged at all.
            if (string.IsNullOrWhiteSpace(order.Note))
            {
                return;
            }

            Publish(prefix + order.Note, account);
        }

        /// <summary>
        /// 显式启动入口，当前不做任何工作。
        /// </summary>
        public void EnsureInitialized()
        {
        }

        /// <inheritdoc />
        public void Publish(string message, BrokerAccount account)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (account == null)
            {
                LogHelper.Trade.LogWarn("[UserTradeLog] drop message without account.");
                return;
            }

            UserTradeLogEntry entry = new UserTradeLogEntry
            {
                AddTime = DateTime.Now,
                Account = account,
                Message = message
            };

            try
            {
                // Publish is public and may run with no subscriber, which the null-conditional
                // invoke covers. A throwing subscriber is logged, and later subscribers in the
                // invocation list are not reached for that entry.
                EntryPublished?.Invoke(entry);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[UserTradeLog] publish failed: {ex}");
            }
        }

        private void OnTradeConnected(BrokerAccount account, string address)
        {
            Publish(ConnectedMessage, account);
        }

        private void OnTradeDisconnected(BrokerAccount account, string address)
        {
            Publish(DisconnectedMessage, account);
        }

        private void OnOrderDataChanged(BrokerAccount account, OrderInfo order)
        {
            if (order == null || !HasSubscriber)
            {
                return;
            }

            // Orders still Unknown or Submitting have no outcome yet and are not reported.
            if (order.Status == OrderStatus.Unknown || order.Status == OrderStatus.Submitting)
            {
                return;
            }

            // Rejected (拒单) / OrderFailed (撤单请求被拒)
            // 由 OnCounterOrderChanged 通过独立事件发布，避免与下单响应重复记一条。
            if (order.Status == OrderStatus.Rejected || order.Status == OrderStatus.OrderCancelFailed)
            {
                return;
            }

            // Price is rounded to four decimals for display, so 3521.123456 becomes 3521.1235. The
            // enum descriptions supply the status, side and offset words.
            string message = $"{order.Status.GetEnumDescription()} {order.Symbol} {order.OrderSide.GetEnumDescription()} {order.Offset.GetEnumDescription()} {Math.Round(order.Price, PriceDisplayDigits)} {order.Quantity}手";
            Publish(message, account);
        }

        private void OnTransactionDataChanged(BrokerAccount account, TransactionInfo transaction)
        {
            if (transaction == null || !HasSubscriber)
            {
                return;
            }

            // Transactions are not filtered by status. Every non-null fill becomes one entry, with
            // the same price rounding as orders.
            string message = $"成交 {transaction.Symbol} {transaction.OrderSide.GetEnumDescription()} {transaction.Offset.GetEnumDescription()} {Math.Round(transaction.Price, PriceDisplayDigits)} {transaction.Volume}手";
            Publish(message, account);
        }
    }
}
