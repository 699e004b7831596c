/*
 * Turns trade connection, order and fill events into user log entries raised through
 * EntryPublished. The constructor subscribes to ITrade's connection and data-center events, and to
 * order changes from an ITradeCallerService that is either passed in or looked up through
 * ServiceLocator. Rejected and canceled orders are published only from the caller-service handler,
 * with their note appended. The order-data handler skips those statuses and formats the rest.
 * Every entry goes through Publish, which stamps local time, requires a non-blank message and an
 * account, and logs subscriber exceptions instead of rethrowing them.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;
using System;

namespace GalvaRia.TradeCenter.Trade;

/// <summary>
/// 将连接状态、委托与成交变化作为日志条目通过 <see cref="EntryPublished"/> 推送。
/// </summary>
public sealed class UserTradeLogService : IUserTradeLogService
{
    private const string ConnectedMessage = "交易已连接";
    private const string DisconnectedMessage = "交易连接被断开";
    private const string OrderRejectedPrefix = "委托失败 原因：";
    private const string CancelFailedPrefix = "撤单失败 原因：";

    private readonly ITrade _trade;
    private ITradeCallerService? _tradeCallerService;

    /// <summary>有新条目发布时触发，用于事件流。</summary>
    public event Action<UserTradeLogEntry>? EntryPublished;

    /// <summary>
    /// Handlers check this before building any text, so no formatting is done while nobody listens.
    /// </summary>
    private bool HasSubscriber => EntryPublished != null;

    public UserTradeLogService(ITrade trade, ITradeCallerService? tradeCallerService = null)
    {
        _trade = trade;
        _tradeCallerService = tradeCallerService;
        // This runs before the null check on _trade, so the caller-service subscription is made
        // even when no ITrade is supplied.
        AttachTradeCallerService();
        if (_trade == null)
        {
            return;
        }

        _trade.TradeCallerManagerService.OnConnected += OnConnected;
        _trade.TradeCallerManagerService.OnDisConnected += OnDisconnected;
        _trade.OrderDataCenter.OrderDataChanged += OnOrderDataChanged;
        _trade.TransactionDataCenter.TransactionDataChanged += OnTransactionDataChanged;
    }

    private void AttachTradeCallerService()
    {
        // A lookup happens only when no service was injected. If the lookup finds nothing,
        // order-change messages are simply never produced.
        _tradeCallerService ??= ServiceLocator.TryGetService<ITradeCallerService>();
        if (_tradeCallerService != null)
        {
            _tradeCallerService.OnOrderChanged += OnCallerOrderChanged;
        }
    }
    private void OnCallerOrderChanged(BrokerAccount account, OrderInfo order)
    {
        if (order == null || account == null || !HasSubscriber)
        {
            return;
        }

        // Only these two statuses produce a message. Each one selects its own prefix constant, and
        // the order note is appended to it.
        string? text = order.Status switch
        {
            OrderStatus.Rejected => OrderRejectedPrefix,
            OrderStatus.Canceled => CancelFailedPrefix,
            _ => null,
        };

        if (text == null)
        {
            return;
        }
        // A rejected or canceled order without a note publishes nothing.
        if (string.IsNullOrWhiteSpace(order.Note))
        {
            return;
        }
        Publish(text + order.Note, account);
    }

    /// <summary>
    /// 确保实现类已绑定数据源并完成初始化（若构造时数据源已可用可直接调用）。
    /// </summary>
    public void EnsureInitialized()
    {
        // 构造函数已绑定事件，这里保留接口兼容性
    }

    /// <summary>
    /// 手动推送一条日志消息到 <see cref="EntryPublished"/>。
    /// </summary>
    public void Publish(string message, BrokerAccount account)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        if (account == null)
        {
            // An entry with no account is dropped and only a warning is logged.
            LogHelper.Trade.LogWarn("[UserTradeLog] drop message without account.");
            return;
        }

        UserTradeLogEntry entry = new()
        {
            AddTime = DateTime.Now,
            Account = account,
            Message = message,
        };

        try
        {
            // A throwing subscriber is caught here and logged. Handlers after it in the invocation
            // list are not called for this entry.
            EntryPublished?.Invoke(entry);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[UserTradeLog] publish failed: " + ex);
        }
    }

    private void OnConnected(BrokerAccount account, string message)
    {
        Publish(ConnectedMessage, account);
    }
    private void OnDisconnected(BrokerAccount account, string message)
    {
        Publish(DisconnectedMessage, account);
    }
    private void OnOrderDataChanged(BrokerAccount account, OrderInfo order)
    {
        if (order == null || !HasSubscriber)
        {
            return;
        }

        // Unset and Received are treated as not yet worth reporting.
        if (order.Status == OrderStatus.Unset || order.Status == OrderStatus.Received)
        {
            return;
        }

        // These are left to OnCallerOrderChanged, which adds the note text.
        if (order.Status == OrderStatus.Rejected
            || order.Status == OrderStatus.Canceled)
        {
            return;
        }

        // The message is the status, symbol, side and offset descriptions, then the price rounded
        // to 4 decimals and the quantity. For example, a price of 3512.123456 is shown as
        // 3512.1235, followed by the quantity with the 手 suffix.
        string text =
            $"{order.Status.GetEnumDescription()} {order.Symbol} {order.OrderSide.GetEnumDescription()} {order.Offset.GetEnumDescription()} {Math.Round(order.Price, 4)} {order.Quantity}手";
        Publish(text, account);
    }

    private void OnTransactionDataChanged(BrokerAccount account, TransactionInfo transaction)
    {
        if (transaction == null || !HasSubscriber)
        {
            return;
        }

        // This uses the same layout as order messages, but with a fixed leading word, the fill
        // price and Volume instead of Quantity.
        string msg =
            $"成交 {transaction.Symbol} {transaction.OrderSide.GetEnumDescription()} {transaction.Offset.GetEnumDescription()} {Math.Round(transaction.Price, 4)} {transaction.Volume}手";
        Publish(msg, account);
    }
}
