/*
 * Reverses a position in two stages. SendBackHandOrder sends limit close orders for part of a
 * position and records each returned order ID with its price and symbol, per account. Order
 * updates swap that ID for the one fills carry, and each new close fill on a recorded order
 * triggers an open order for the filled volume at the recorded price. One async lock serializes
 * sending, recording and every event handler, and a logout drops that account's records and
 * handled-fill keys.
 */
using App.ConditionalOrder;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.TradeAdapter.Helpers;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// 反手操作服务(单例)。
    /// 提供两类反手能力：
    /// 1) SendBackHandOrder：主动反手——按指定数量平掉持仓并记录待反手成交(_opeOrders)；
    /// 2) 成交回传驱动反手——订阅订单/成交变更事件，在平仓成交后自动补回开仓单。
    /// </summary>
    public class BackHandOperate : IBackHandService
    {
        /// <summary>
        /// Double-checked locking creates a single instance. The event subscriptions are made in
        /// the constructor, so no reversal happens until this property is first read.
        /// </summary>
        public static BackHandOperate Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                            _instance = new BackHandOperate();
                    }
                }
                return _instance;
            }
        }
        private static readonly object _lockObj = new();
        private static BackHandOperate? _instance;

        /// <summary>
        /// Resolved from the service locator on every access, not cached.
        /// </summary>
        private static ITradeQuoteService QuoteService { get => ServiceLocator.GetService<ITradeQuoteService>(); }

        //账号-正在操作的订单
        private static readonly Dictionary<BrokerAccount, List<OrderRecord>> _opeOrders = [];
        /// <summary>
        /// Held by SendBackHandOrder around each send and record, and by every event handler. This
        /// way a fill callback cannot search the records while a close order has been sent but its
        /// ID is not yet stored.
        /// </summary>
        private static readonly AsyncLock _backhandAsyncLock = new();

        //账号-已处理的成交
        private static Dictionary<BrokerAccount, List<string>> _processedTransactions = [];

        private BackHandOperate()
        {
            DataCenterManger.OrderCenter.OrderDataChanged += OnOrderDataChanged;
            DataCenterManger.TradeCenter.TransactionDataChanged += OnTransactionDataChanged;
            TradeCallerManager.Instance.AccountLoginChanged += OnAccountLoginChanged;
        }

        private async void OnAccountLoginChanged(BrokerAccount BrokerAccount, bool isLogined)
        {
            // Only logout matters here. The account's pending records and fill keys are dropped,
            // so fills seen after a new login are not matched against old orders.
            if (isLogined) return;
            // Exceptions are caught and logged because an async void handler would otherwise raise
            // them on the event caller's context.
            try
            {
                using var _ = await _backhandAsyncLock.LockAsync();
                if (_opeOrders.ContainsKey(BrokerAccount))
                {
                    _opeOrders.Remove(BrokerAccount);
                }
                if (_processedTransactions.ContainsKey(BrokerAccount))
                {
                    _processedTransactions.Remove(BrokerAccount);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("backhand OnAccountLoginChanged exception: " + ex);
            }
        }

        /// <summary>
        /// 发送反手单(主动反手)
        /// 按给定的委托价格对持仓进行平仓，并在排队时记录一个待反手成交对象，
        /// 在平仓成交后由成交回传(OnTransactionDataChanged)自动补回开仓单。
        /// </summary>
        public async Task<ResultInfo> SendBackHandOrder(BrokerAccount account, PositionInfo position, int backHandCount, OrderType orderType, double price = double.NaN)
        {
            if (position == null)
                return new ResultInfo(-1, "未指定反手的持仓！");
            if (backHandCount <= 0)
                return new ResultInfo(-1, "反手数量必须大于0！");

            // A long is reversed by selling and a short by buying; this side also selects the
            // quote below.
            var orderSide = position.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            // NaN means no price was given, so the quote service supplies one for the order type
            // and side. If that lookup fails, nothing is sent.
            if (double.IsNaN(price))
            {
                if (!QuoteService.GetOrderQuote(position.Symbol, position.Exchange, orderType, orderSide, out price))
                    return new ResultInfo(-1, $"{position.Symbol}{orderType.GetEnumDescription()}行情获取失败！");
            }

            // Only unfrozen quantity can be closed. Position 10 with Frozen 3 leaves 7, so a
            // request of 8 fails, while a request of 5 goes on with 5.
            var canBackHandCount = position.Position - position.Frozen;
            if (canBackHandCount < backHandCount)
                return new ResultInfo(-1, $"持仓可用数量不足！");
            canBackHandCount = backHandCount;

            //发送平仓单
            var trader = TradeCallerManager.Instance.Get(position.BrokerAccount);
            if (trader == null)
                return new ResultInfo(-1, $"{position.BrokerAccount.AccountID}交易账号已退出！");

            // Close orders are always limit orders at the chosen price; orderType only decided
            // which quote was used. The helper may return several args, and each is sent and
            // recorded separately.
            var closeOrderArgs = TradeHelper.Instance.CloseOrderArgs(position, canBackHandCount, price, OrderType.Limit);
            foreach (SendOrderArg closeOrderArg in closeOrderArgs)
            {
                LogHelper.Trade.LogInfo($"backhand close order,account:{account} symbol:{closeOrderArg.Symbol} quantity:{closeOrderArg.Quantity} price:{closeOrderArg.Price} orderside:{closeOrderArg.OrderSide}");
                // The lock is held until the ID is recorded, so a fill arriving meanwhile waits
                // and then finds the record.
                using var _ = await _backhandAsyncLock.LockAsync();

                var result = await trader.SendOrder(closeOrderArg);
                // An error stops the loop, but args already sent stay recorded and can still
                // trigger reversals.
                if (result.IsError)
                {
                    LogHelper.Trade.LogError($"backhand close order failed {result.ErrorMsg} {trader.BrokerAccount} {position.Symbol} {canBackHandCount} {price}");
                    return new ResultInfo(-1, $"平仓委托失败{result.ErrorMsg}！");
                }
                // Without an order ID there is nothing for fills to match, so no reversal is
                // recorded for this arg.
                if (!string.IsNullOrEmpty(result.Data))
                {
                    LogHelper.Trade.LogInfo($"backhand close order result OrderID {result.Data}");
                    // Records are kept per account and are removed only when that account logs
                    // out.
                    if (_opeOrders.TryGetValue(account, out var opeOrders))
                        opeOrders.Add(new OrderRecord() { OrderID = result.Data, Price = price, Symbol = position.Symbol });
                    else
                    {
                        var opeOrders1 = new List<OrderRecord>();
                        opeOrders1.Add(new OrderRecord() { OrderID = result.Data, Price = price, Symbol = position.Symbol });
                        _opeOrders[account] = opeOrders1;
                    }
                }
            }

            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// 订单变化时更新对应账号反手队列中的 OrderID(主动反手排队成功后写入)
        /// </summary>
        private async void OnOrderDataChanged(BrokerAccount BrokerAccount, OrderInfo order)
        {
            if (order == null || string.IsNullOrEmpty(order.OrderID)) return;
            try
            {
                using var _ = await _backhandAsyncLock.LockAsync();
                if (!_opeOrders.TryGetValue(BrokerAccount, out var _opeOrder)) return;

                var index = -1;
                foreach (var item in _opeOrder)
                {
                    // A stored ID that splits on '|' into at least three parts is matched by front
                    // ID, session ID and order reference. For example, "2|7|15" matches an order
                    // with FrontID 2, SessionID "7" and OrderRef "15".
                    var orderIDSplit = item.OrderID.Split('|');
                    if (orderIDSplit.Length >= 3 && order.FrontID.ToString() == orderIDSplit[0] && order.SessionID == orderIDSplit[1] && order.OrderRef == orderIDSplit[2])
                    {
                        index = _opeOrder.IndexOf(item);
                        break;
                    }
                }
                // The record is replaced, keeping its price and symbol, so its ID becomes
                // order.OrderID, which is later compared with transaction.OrderID. IDs not in
                // three parts never match and stay unchanged.
                if (index >= 0)
                    _opeOrder[index] = new OrderRecord { OrderID = order.OrderID, Price = _opeOrder[index].Price, Symbol = _opeOrder[index].Symbol };
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("backhand OnOrderDataChanged exception: " + ex);
            }
        }

        /// <summary>
        /// 成交回传：当某个平仓成交(对应队列中的反手平仓单)后，自动发送对应的开仓单完成反手
        /// </summary>
        private async void OnTransactionDataChanged(BrokerAccount BrokerAccount, TransactionInfo transaction)
        {
            if (transaction == null)
                return;
            // Only close fills drive a reversal. Open offsets return here.
            if (transaction.Offset == Offset.Open)
            {
                return;
            }

            try
            {
                using var _ = await _backhandAsyncLock.LockAsync();
                if (!_opeOrders.TryGetValue(BrokerAccount, out var _opeOrder)) return;

                // A fill counts only if its order ID equals a recorded one. For a combined symbol,
                // only fills whose leg ID is 0 go on.
                var opeOrder = _opeOrder.Find(s => s.OrderID == transaction.OrderID);
                if (opeOrder == null || ArbitrageHelper.IsCombineSymbol(opeOrder.Symbol) && ArbitrageHelper.GetLegID(opeOrder.Symbol, transaction.Symbol) != 0)
                    return;

                // Execution ID plus side identifies a fill. A repeated callback for the same fill
                // finds its key and sends nothing, while each partial fill of one close order gets
                // its own open order.
                var transKey = $"{transaction.ExecutionID}-{transaction.OrderSide}";
                if (!_processedTransactions.TryGetValue(BrokerAccount, out var transactions) || !transactions.Contains(transKey))
                {
                    if (_processedTransactions.TryGetValue(BrokerAccount, out transactions))
                        transactions.Add(transKey);
                    else
                    {
                        transactions = [transKey];
                        _processedTransactions[BrokerAccount] = transactions;
                    }
                    // The open order takes the fill's side, so a sell close of a long becomes a
                    // sell open. It uses the fill's volume at the recorded close price, and a
                    // combined record keeps the combined symbol.
                    var backHand = new SendOrderArg
                    {
                        Symbol = opeOrder.Symbol,
                        Exchange = transaction.Exchange,
                        Offset = Offset.Open,
                        OrderSide = transaction.OrderSide,
                        HedgeFlag = transaction.HedgeFlag,
                        OrderType = OrderType.Limit,
                        Price = opeOrder.Price,
                        Quantity = transaction.Volume
                    };
                    // Awaited under the lock, so the next fill is handled only after this open
                    // order is sent.
                    await SendBackHandOpenOrder(BrokerAccount, backHand);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("backhand OnTransactionDataChanged exception: " + ex);
            }
        }

        /// <summary>
        /// Failures here are only logged. The fill key stays recorded, so the same fill is not
        /// retried.
        /// </summary>
        private async Task SendBackHandOpenOrder(BrokerAccount account, SendOrderArg sendOrderArg)
        {
            var trader = TradeCallerManager.Instance.Get(account);
            if (trader == null)
            {
                LogHelper.Trade.LogError($"backhand open order get trader fail,account: {account}");
                return;
            }

            LogHelper.Trade.LogInfo($"backhand open order,account:{account} symbol:{sendOrderArg.Symbol} quantity:{sendOrderArg.Quantity} price:{sendOrderArg.Price} orderside:{sendOrderArg.OrderSide}");

            var result = await SendOrderAutoStop(account, sendOrderArg);
            if (result.IsError)
            {
                LogHelper.Trade.LogError($"backhand open order failed {result.ErrorMsg} {trader.BrokerAccount}");
            }
        }

        /// <summary>
        /// Returns an error result if the account has no trader, otherwise the trader's result for
        /// the order. Non-open orders are sent unchanged.
        /// </summary>
        public async Task<ResultInfo<string>> SendOrderAutoStop(BrokerAccount account, SendOrderArg sendOrderArg)
        {
            var trader = TradeCallerManager.Instance.Get(account);
            if (trader == null)
                return new ResultInfo<string>(-1, $"{account.AccountID}账号已退出或未登录", null!);

            //非开仓单直接发送
            if (sendOrderArg.Offset != Offset.Open)
            {
                return await trader.SendOrder(sendOrderArg);
            }

            var code_F = new Code_F(sendOrderArg.Symbol, sendOrderArg.Exchange);
            if(!VarietyManager.VarietyInfos.TryGetValue(code_F.GetVarietyCode(), out var varietyInfo))
            {
                //此合约无对应品种信息
                return await trader.SendOrder(sendOrderArg);
            }
            return await trader.SendOrder(sendOrderArg);
        }
    }
}
