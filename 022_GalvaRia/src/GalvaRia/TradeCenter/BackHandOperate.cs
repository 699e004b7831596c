/*
 * Reverses a position in two stages: it sends limit orders that close part of a position, then
 * opens the same quantity in the opposite direction once those closes fill. SendBackHandOrder
 * records each close order's id, limit price and symbol per account. OnOrderDataChanged swaps a
 * recorded local id for the exchange order id once a matching order update arrives.
 * OnTransactionDataChanged matches closing fills to recorded orders and sends an opening order
 * through SendOpenOrder and SendOrderAutoStop. All shared state is static and touched only under
 * one async lock, and a logout clears that account's entries.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Abstractions;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.TradeAdapter.Helpers;
using GalvaRia.Util;
using GalvaRia.Logging;

using GalvaRia.Interface.Trade;
using System.Threading.Tasks;


namespace GalvaRia.TradeCenter
{
    public class BackHandOperate : IBackHandService
    {

        /// <summary>
        /// Close orders awaiting fills, per account; each entry starts with the id returned by
        /// SendOrder and is rewritten to the exchange OrderID by OnOrderDataChanged, and entries
        /// stay until the account logs out.
        /// </summary>
        private static readonly Dictionary<BrokerAccount, List<BackHandArg>> _closeOrderLocalId = new Dictionary<BrokerAccount, List<BackHandArg>>();

        /// <summary>
        /// Single lock serializing every read and write of both dictionaries and the sending of
        /// orders, so the handlers never see a half-recorded close order.
        /// </summary>
        private static readonly AsyncLock _threadAsyncLock = new AsyncLock();
        /// <summary>
        /// Execution keys already turned into opening orders, per account, so a repeated fill
        /// report does not open twice.
        /// </summary>
        private static Dictionary<BrokerAccount, List<string>> _tradeIdDic = new Dictionary<BrokerAccount, List<string>>();
        private static readonly object _instanceLock = new object();
        private static BackHandOperate _instance;
        public static BackHandOperate Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once created, the inner
                // one stops two racing threads each building an instance and subscribing the
                // handlers twice.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new BackHandOperate();
                        }
                    }
                }
                return _instance;
            }
        }
        /// <summary>
        /// 行情服务
        /// </summary>
        private static ITradeQuoteService QuoteService => ServiceLocator.GetService<ITradeQuoteService>();
        private BackHandOperate()
        {
            // Handlers are attached only here, so reversal tracking starts once Instance is first
            // read.
            DataCenterManger.OrderCenter.OrderDataChanged += this.OnOrderDataChanged;
            DataCenterManger.TradeCenter.TransactionDataChanged += this.OnTransactionDataChanged;
            TradeCallerManager.Instance.AccountLoginChanged += OnAccountLoginChanged;
        }


        /// <summary>
        /// 反手操作（新多空）
        /// </summary>
        /// <param name="position">用来计算反手后的方向和数量</param>
        /// <param name="backHandCount">暂时取正 </param>
        /// <param name="orderType">用来计算平仓的价格 </param>
        /// <param name="price">一般是反手的价格</param>
        /// <returns></returns>
        public async Task<ResultInfo> SendBackHandOrder(BrokerAccount account, PositionInfo position, int backHandCount, OrderType orderType, double price = double.NaN)
        {
            if (position == null)
            {
                return new ResultInfo(-1, "未指定反手的持仓！");
            }
            if (backHandCount <= 0)
            {
                return new ResultInfo(-1, "反手数量必须大于0！");
            }
            // A long is closed by selling, anything else by buying; this side is also used to pick
            // the quote.
            var reqOrderSide = position.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            // Price defaults to NaN, meaning fetch a quote for orderType and side; the fetched
            // value overwrites price and is later reused as the reopen price.
            if ((double.IsNaN(price))
                && !QuoteService.GetOrderQuote(position.Symbol, position.Exchange, orderType, reqOrderSide, out price))
            {
                return new ResultInfo(-1, position.Symbol + orderType.GetEnumDescription() + "行情获取失败！");
            }

            // Available volume is held minus frozen, e.g. Position 10 and Frozen 3 give 7, so a
            // count of 8 is refused and 5 is accepted.
            int enableVol = position.Position - position.Frozen;
            if (enableVol < backHandCount)
            {
                return new ResultInfo(-1, "持仓可用数量不足！");
            }

            // From here on only the requested count is closed, not all available volume.
            enableVol = backHandCount;

            var trader = TradeCallerManager.Instance.Get(position.BrokerAccount);
            if (trader == null)
            {
                return new ResultInfo(-1, position.BrokerAccount.AccountID + "交易账号已退出！");
            }

            // The close is always sent as a limit order at price; the helper may yield more than
            // one order argument.
            var closePosSendOrderArgs = TradeHelper.Instance.CloseOrderArgs(position, enableVol, price, OrderType.Limit);

            foreach (var orderArg in closePosSendOrderArgs)
            {
                LogHelper.Trade.LogInfo($"backhand close order,account:{account} symbol:{orderArg.Symbol} quantity:{orderArg.Quantity} price:{orderArg.Price} orderside:{orderArg.OrderSide}");

                // The lock is held across SendOrder so the id is stored before any order or fill
                // handler, which waits on the same lock, looks it up.
                using (await _threadAsyncLock.LockAsync())
                {
                    var closeSignalOrderLocalId = await trader.SendOrder(orderArg);
                    // Returns on the first failure; close orders already sent in earlier
                    // iterations stay recorded and can still trigger reopening.
                    if (closeSignalOrderLocalId.IsError)
                    {
                        LogHelper.Trade.LogError($"backhand close order failed {closeSignalOrderLocalId.ErrorMsg} {trader.BrokerAccount} {position.Symbol} {enableVol} {price}");
                        return new ResultInfo(-1, "平仓委托失败" + closeSignalOrderLocalId.ErrorMsg + "！");
                    }
                    else if (!string.IsNullOrEmpty(closeSignalOrderLocalId.Data))
                    {
                        LogHelper.Trade.LogInfo("backhand close order result OrderID " + closeSignalOrderLocalId.Data);

                        // Entries are keyed by the account argument, which the event handlers
                        // compare with the account they receive.
                        if (_closeOrderLocalId.TryGetValue(account, out var idList))
                        {
                            idList.Add(new BackHandArg() { OrderID = closeSignalOrderLocalId.Data, Price = price, Symbol = position.Symbol });
                        }
                        else
                        {
                            var tmp = new List<BackHandArg>();
                            tmp.Add(new BackHandArg() { OrderID = closeSignalOrderLocalId.Data, Price = price, Symbol = position.Symbol });
                            _closeOrderLocalId[account] = tmp;
                        }
                    }
                }
            }

            return new ResultInfo(0, "ok");
        }
        /// <summary>
        /// 交易账户变化
        /// </summary>
        /// <param name="account"></param>
        /// <param name="isAdd"></param>
        private async void OnAccountLoginChanged(BrokerAccount account, bool isAdd)
        {
            try
            {
                // Logins are ignored; only a removal clears state.
                if (isAdd)
                {
                    return;
                }
                // Drops both the pending close orders and the seen execution keys for the account,
                // so fills arriving afterwards are not reopened.
                using (await _threadAsyncLock.LockAsync())
                {
                    if (_closeOrderLocalId.TryGetValue(account, out var orderid))
                    {
                        _closeOrderLocalId.Remove(account);
                    }
                    if (_tradeIdDic.TryGetValue(account, out var list))
                    {
                        _tradeIdDic.Remove(account);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("backhand OnAccountLoginChanged exception: " + ex);
            }
        }
        /// <summary>
        /// Translates a recorded local id into the exchange OrderID so fill reports, which carry
        /// OrderID, can be matched.
        /// </summary>
        private async void OnOrderDataChanged(BrokerAccount account, OrderInfo order)
        {
            if (order == null || string.IsNullOrEmpty(order.OrderID))
            {
                return;
            }
            try
            {
                using (await _threadAsyncLock.LockAsync())
                {
                    if (!_closeOrderLocalId.TryGetValue(account, out var idList))
                    {
                        return;
                    }

                    int index = -1;
                    foreach (var value in idList)
                    {
                        // Local ids are expected as front|session|ref, e.g. "1|200|15" splits into
                        // front "1", session "200", ref "15"; entries already rewritten normally
                        // lack the separators and are skipped.
                        var splitInfo = value.OrderID.Split('|');
                        if (splitInfo.Length >= 3)
                        {
                            if (order.FrontID.ToString() == splitInfo[0] && order.SessionID == splitInfo[1] && order.OrderRef == splitInfo[2])
                            {
                                index = idList.IndexOf(value);
                                break;
                            }
                        }
                    }

                    if (index >= 0)
                    {
                        // The entry is replaced rather than edited, keeping the original price and
                        // symbol under the new id.
                        idList[index] = new BackHandArg() { OrderID = order.OrderID, Price = idList[index].Price, Symbol = idList[index].Symbol };
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("backhand OnOrderDataChanged exception: " + ex);
            }
        }
        /// <summary>
        /// 成交回报
        /// </summary>
        /// <param name="info"></param>
        private async void OnTransactionDataChanged(BrokerAccount account, TransactionInfo info)
        {
            // Only closing fills matter; open and unspecified offsets are ignored.
            if (info == null || info.Offset == Offset.Open || info.Offset == Offset.None)
            {
                return;
            }
            try
            {
                using (await _threadAsyncLock.LockAsync())
                {
                    if (!_closeOrderLocalId.TryGetValue(account, out var idList))
                    {
                        return;
                    }
                    var local = idList.Find(r => r.OrderID == info.OrderID);
                    // For a combined symbol only the fill of leg 0 triggers the reopen; fills of
                    // other legs, and fills not matching a recorded order, are ignored.
                    if (local == null || (ArbitrageHelper.IsCombineSymbol(local.Symbol) && ArbitrageHelper.GetLegID(local.Symbol, info.Symbol) != 0))
                    {
                        return;
                    }

                    // Key is the execution id plus side, e.g. side Sell gives
                    // "<ExecutionID>-Sell".
                    string tradeId = info.ExecutionID + "-" + info.OrderSide;
                    // The key is recorded before sending, so a later duplicate report is skipped
                    // even if the open fails.
                    if (!(_tradeIdDic.TryGetValue(account, out var tList) && tList.Contains(tradeId)))
                    {
                        if (_tradeIdDic.TryGetValue(account, out tList))
                        {
                            tList.Add(tradeId);
                        }
                        else
                        {
                            tList = new List<string>();
                            tList.Add(tradeId);
                            _tradeIdDic[account] = tList;
                        }

                        // Opens on the same side as the closing fill, for the fill's volume, at
                        // the recorded close price; a long closed by selling 5 at 100 and filled
                        // as 2 then 3 yields two sell opens of 2 and 3 at 100.
                        var openArg = new SendOrderArg
                        {
                            Symbol = local.Symbol,
                            Exchange = info.Exchange,
                            Offset = Offset.Open,
                            OrderSide = info.OrderSide,
                            HedgeFlag = info.HedgeFlag,
                            OrderType = OrderType.Limit,
                            Price = local.Price,
                            Quantity = info.Volume,
                        };

                        // Awaited inside the lock, so other order and fill events wait until this
                        // open is sent.
                        await this.SendOpenOrder(account, openArg);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("backhand OnTransactionDataChanged exception: " + ex);
            }
        }
        /// <summary>
        /// 发送开仓单
        /// </summary>
        /// <param name="arg"></param>
        private async Task SendOpenOrder(BrokerAccount account, SendOrderArg arg)
        {
            // Looked up again because the account may have logged out since the close was sent.
            var trader = TradeCallerManager.Instance.Get(account);
            if (trader == null)
            {
                LogHelper.Trade.LogError($"backhand open order get trader fail,account: {account}");
                return;
            }

            LogHelper.Trade.LogInfo($"backhand open order,account:{account} symbol:{arg.Symbol} quantity:{arg.Quantity} price:{arg.Price} orderside:{arg.OrderSide}");

            // Failures are only logged; there is no retry and the recorded close entry is kept.
            var stopOrder = await SendOrderAutoStop(account, arg);
            if (stopOrder.IsError)
            {
                LogHelper.Trade.LogError($"backhand open order failed {stopOrder.ErrorMsg} {trader.BrokerAccount}");
            }
        }
        /// <summary>
        /// 自动停止发单
        /// </summary>
        public async Task<ResultInfo<string>> SendOrderAutoStop(BrokerAccount account, SendOrderArg sendOrderArg)
        {
            var trader = TradeCallerManager.Instance.Get(account);
            if (trader == null)
            {
                return new ResultInfo<string>(-1, account.AccountID + "账号已退出或未登录", null);
            }
            // Orders that do not open a position go straight to the trader.
            if (sendOrderArg.Offset != Offset.Open)
            {
                return await trader.SendOrder(sendOrderArg);
            }

            // For opening orders the variety is looked up by code, but whether found or not the
            // order goes to the trader as given.
            var code = new Code_F(sendOrderArg.Symbol, sendOrderArg.Exchange);
            if (!VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out var varietyInfo))
            {
                return await trader.SendOrder(sendOrderArg);
            }
            return await trader.SendOrder(sendOrderArg);
        }
    }
}
