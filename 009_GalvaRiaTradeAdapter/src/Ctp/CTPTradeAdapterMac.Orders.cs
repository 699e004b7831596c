/*
 * Handles trade fills, order entry and cancellation, and broker queries against the native trading
 * API through CtpWrapper. Each request takes the next _requestID, calls the native function, turns
 * a non-zero return into an error result, and otherwise blocks on _waitFor keyed by that id's
 * string until a response arrives or a timeout passes. Fills go through FillTradeInfo, which keeps
 * _investorPositionDetailsTimeFirst current for opens and works out close-today volume for closes.
 * PushTradeInfo then computes the fee on a background task, stores the trade in _tradeInfos and
 * raises Notify. Contract queries fill the shared ContractDict, which CalCommision and
 * GetContractInfo read back.
 */
using System.Text;
using System.Text.Json;
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.TradeAdapter.Ctp;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Helpers;

namespace GalvaRia.TradeAdapter.Ctp;

public partial class CTPTradeAdapterMac : ITradeAdapter, IDisposable ,ITradeCache, IContractCommision,IOptTradeAdapter
{
    /// <summary>
    /// Open trades update the local position details first, and if a cached fee is found the trade
    /// is stored and the method returns, so no background push or Notify happens for it. Close
    /// trades have their profit calculated and their close-today volume derived by replaying the
    /// stored trades, then go to PushTradeInfo with that volume; open trades with no cached fee go
    /// with 0.
    /// </summary>
    private void FillTradeInfo(TransactionInfo trade, TradeField data)
    {
        var todayClose = 0;
        if (trade.Offset == 
            Offset.Open)
        {

            UpdatePositionDetailLocal(data);
            //开仓
            if (GetCacheFee(trade, out var fee))
            {
                trade.Fee = fee;
                AddTradeInfos(trade);
                return;
            }
        }
        else
        {

            // Until position details have been loaded, a close trade is dropped here: no profit,
            // fee, storage or notification.
            if (_investorPositionDetailsTimeFirst == null) return;

            //先计算平仓盈亏
            BeginCalCloseProfit(_investorPositionDetailsTimeFirst, trade, true);
             
            // The replay below runs against the object returned by Clone rather than against
            // _investorPositionDetailsTimeFirst directly.
            var detail = CtpconvertMac.Clone(_investorPositionDetailsTimeFirst);

            //已存储的成交按时间优先顺序计算持仓明细
            foreach (var item in _tradeInfos.OrderByTimeThenID())
            {
                CalFeeCloseToday(detail, item);
            }

            //计算当前合约手续费
            todayClose = CalFeeCloseToday(detail, trade);
        }

        // Fee calculation and notification run off the caller's thread; todayClose is captured by
        // value for the task.
        Task.Run(() =>
        {
            PushTradeInfo(trade, todayClose);
        });
    }

    /// <summary>
    /// Only when CalFee returns true is the trade stored and published, as a one-item list with
    /// IsLast set and MsgID taken from the current _requestID counter rather than from any specific
    /// request.
    /// </summary>
    private void PushTradeInfo(TransactionInfo trade, int todayClose)
    {
        var comp = CalFee(trade, todayClose);
        if (comp)
        {
            AddTradeInfos(trade);
            var list = new List<TransactionInfo>() { trade };
            var tradeMsg = new TradeMsg()
            {
                MsgType = TradeMsgType.Trade,
                Data = list,
                MsgID = _requestID,
                IsLast = true,
            };
            Notify?.Invoke(tradeMsg);

        }
    }

    /// <summary>
    /// Only fills whose OffsetFlag is 48 are recorded; any other flag returns at once. If details
    /// were never loaded, a full background query is started instead of appending, so this fill is
    /// expected to come back from that query.
    /// </summary>
    private void UpdatePositionDetailLocal(TradeField rtnTrade)
    {
        if (rtnTrade.OffsetFlag != 48) return;
        if (_investorPositionDetailsTimeFirst == null)
        {
            Task.Run(() =>
            {
                GetPositionDetailInternal();
            });
        }
        else
        {
            AddPositionDetail(rtnTrade);
        }
    }

    /// <summary>
    /// A new detail starts with Volume and TimeFirstVolume both equal to the filled volume and
    /// CloseVolume 0, and its OpenDate is the fill's trading day.
    /// </summary>
    private void AddPositionDetail(TradeField rtnTrade)
    {
        var detail = new InvestorPositionDetailField()
        {
            InvestorId = rtnTrade.InvestorId,
            HedgeFlag = rtnTrade.HedgeFlag,
            Direction = rtnTrade.Direction,
            OpenDate = rtnTrade.TradingDay,
            TradeId = rtnTrade.TradeId,
            Volume = rtnTrade.Volume,
            TimeFirstVolume = rtnTrade.Volume,
            OpenPrice = rtnTrade.Price,
            TradingDay = rtnTrade.TradingDay,
            ExchangeId = rtnTrade.ExchangeId,
            InstrumentId = rtnTrade.InstrumentId,
            CloseVolume = 0,
            TradeType = rtnTrade.TradeType,





        };
        _investorPositionDetailsTimeFirst.Add(detail);
    }



    /// <summary>
    /// 计算手续费
    /// </summary>
    /// <param name="commision"></param>
    /// <param name="price"></param>
    /// <param name="vol"></param>
    /// <param name="offset"></param>
    /// <returns></returns>
    private double CalCommision(string symbol, ContractCommision commision, double price, int vol, Offset offset)
    {
        // Returns 0 for a null commission, a non-positive volume, a symbol missing from
        // ContractDict, or any offset other than the three below.
        if (commision == null || vol <= 0) return 0;
        if (!ContractDict.TryGetValue(symbol, out var contractInfo)) return 0;
        switch (offset)
        {
            // Fee is per-lot charge plus turnover times rate, with turnover = price × volume ×
            // contract Lots. Example: vol 2, price 3500, Lots 10, ByVolume 3, ByMoney 0.0001 gives
            // 2×3 + 3500×2×10×0.0001 = 6 + 7 = 13.
            case Offset.Open:
                return vol * commision.OpenRatioByVolume + price * vol * contractInfo.Lots * commision.OpenRatioByMoney;
            case Offset.Close:
                return vol * commision.CloseRatioByVolume + price * vol * contractInfo.Lots * commision.CloseRatioByMoney;
            case Offset.CloseToday:
                return vol * commision.CloseTodayRatioByVolume + price * vol * contractInfo.Lots * commision.CloseTodayRatioByMoney;
            default:
                return 0;
        }
    }

    /// <summary>
    /// 查询成交
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<TransactionInfo>> GetTransactionInfo()
    {
        // Error codes 90 and -3 get exactly one more attempt; whatever the second attempt returns
        // is passed back unchanged.
        var ret = WaitForReqQry(ReqTransactionInfo);
        if (ret.ErrorNo == 90 || ret.ErrorNo == -3)
        {
            ret = WaitForReqQry(ReqTransactionInfo);
        }
        return ret;
    }


    private ResultInfo<List<TransactionInfo>> ReqTransactionInfo()
    {
        // Empty filter strings below ask for all of the account's trades; the wait is 5000 ms.
        if (_traderHandle == IntPtr.Zero || _isStopped)
            return new ResultInfo<List<TransactionInfo>>((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录", null);
        var requestId = Interlocked.Increment(ref _requestID);
        var ret = CtpWrapper.TraderApi_ReqQryTrade(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount,
            "", "", "", "",  "", requestId    );
        if (ret != 0) return ReqError<List<TransactionInfo>>(ret, "查询成交失败");
        var result = _waitFor.WaitFor<List<TransactionInfo>>(requestId.ToString(), 5000, "ReqTransactionInfo", false);
        // An error or an empty list goes back unchanged; only a non-empty list is passed to
        // FillTradeInfos before returning.
        if (result.IsError || result.Data is not { Count: > 0 })
        {
            return result;
        }

        FillTradeInfos(result.Data);
        return result;
    }

    public ResultInfo<List<ContractInfo>> GetContractInfo(GetContractArg arg)
    {
        if (arg == null) return new ResultInfo<List<ContractInfo>>(-1, "参数为空", null);

        // With a populated cache and no exchange filter, the answer comes straight from
        // ContractDict and Symbol is not consulted; a non-None ProductClass narrows the list.
        if (ContractDict.Count > 0 && arg.Exchange == Exchange_F.NONE)
        {
            if (arg.ProductClass == ProductClass.None) return new ResultInfo<List<ContractInfo>>(0, "OK", ContractDict.Values.ToList());
            else return new ResultInfo<List<ContractInfo>>(0, "OK", ContractDict.Values.Where(x => x.ProductClass == arg.ProductClass).ToList());
        }
        // A cached symbol returns a one-item list without any request; anything else falls through
        // to a live query.
        if (!string.IsNullOrWhiteSpace(arg.Symbol) && ContractDict.ContainsKey(arg.Symbol))
        {
            var contract = ContractDict[arg.Symbol];
            return new ResultInfo<List<ContractInfo>>(0, "OK", [contract]);
        }

        return WaitForReqQry(ReqInstrumentInfo, arg);
    }

    public ContractInfo GetContractInfo(string symbol)
    {
        // Returns null for an unknown symbol.
        return ContractDict.TryGetValue(symbol, out var contractInfo) ? contractInfo : null;
    }

    /// <summary>
    /// The body runs synchronously and each path wraps its result in Task.FromResult; login is
    /// checked via _hasLogined here rather than _isStopped.
    /// </summary>
    private Task<ResultInfo<List<ContractInfo>>> QueryInstrumentsAsync()
    {
        if (_traderHandle == IntPtr.Zero || !_hasLogined)
        {
            return Task.FromResult(new ResultInfo<List<ContractInfo>>(-1, "未登录", null));
        }

        try
        {
            _instrumentQueryThrottle.Wait();
            ResultInfo<List<ContractInfo>> result;
            List<ContractInfo> list;

            // Sending and waiting happen under _queryLock, so only one instrument query is in
            // flight through this method; the wait allows 20000 ms.
            lock (_queryLock)
            {
                var requestId = Interlocked.Increment(ref _requestID);
                var ret = CtpWrapper.TraderApi_ReqQryInstrument(_traderHandle, "", "", "", "", requestId);
                if (ret != 0)
                {
                    LogError($"Query instrument request failed: {ret}");
                    return Task.FromResult(new ResultInfo<List<ContractInfo>>(-1, $"查询请求失败: {ret}", null));
                }

                result = _waitFor.WaitFor<List<ContractInfo>>(requestId.ToString(), 20000, "QueryInstruments", false);
            }

            if (result.IsError || result.Data == null)
            {
                return Task.FromResult(new ResultInfo<List<ContractInfo>>(result.ErrorNo, result.ErrorMsg, null));
            }

            list = result.Data;

            // On success ContractDict is rebuilt from scratch, so contracts missing from the
            // response disappear; a duplicated symbol keeps its last entry.
            ContractDict.Clear();
            foreach (var item in list) ContractDict[item.Symbol] = item;
            return Task.FromResult(new ResultInfo<List<ContractInfo>>(0, "查询成功", list));
        }
        catch (Exception ex)
        {
            LogError($"Query instrument exception: {ex.Message}");
            return Task.FromResult(new ResultInfo<List<ContractInfo>>(-1, $"查询失败: {ex.Message}", null));
        }
    }

    /// <summary>
    /// 查询合约信息
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    private ResultInfo<List<ContractInfo>> ReqInstrumentInfo(GetContractArg arg)
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
            return new ResultInfo<List<ContractInfo>>((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录", null);
        // The exchange goes out as the enum member's name, or empty for NONE; a null Symbol
        // becomes empty, which leaves that filter open.
        var exchangeID = arg.Exchange == Exchange_F.NONE ? "" : arg.Exchange.ToString();
        var instrumentID = arg.Symbol ?? "";
        var requestId = Interlocked.Increment(ref _requestID);

        var ret = CtpWrapper.TraderApi_ReqQryInstrument(_traderHandle, instrumentID, exchangeID, "", "", requestId);
        if (ret != 0)
            return ReqError<List<ContractInfo>>(ret,"查询合约信息失败");
        var result = _waitFor.WaitFor<List<ContractInfo>>(requestId.ToString(), 20000, "ReqInstrumentInfo", false);
        if (result.IsError || result.Data == null) return result;

        // ProductClass filtering is done locally after the response, not sent in the request.
        if (arg.ProductClass != ProductClass.None)
        {
            result.Data = result.Data.FindAll(a => a.ProductClass == arg.ProductClass);
        }

        // New contracts are merged under _objLock without replacing existing entries, yet the
        // returned list holds every filtered contract, including those already cached.
        lock (_objLock)
        {


            foreach (var item in result.Data)
            {
                if (!ContractDict.ContainsKey(item.Symbol))
                    ContractDict.Add(item.Symbol, item);
            }

            return result;

        }
    }


    /// <summary>
    /// 下单
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    public ResultInfo<string> SendOrder(SendOrderArg arg)
    {
        // Only a missing handle or no login is checked; the symbol, exchange and quantity go out
        // as given.
        if (_traderHandle == IntPtr.Zero || !_hasLogined)
        {
            return new ResultInfo<string>(-1, "未登录", null);
        }

        try
        {
            var requestId = Interlocked.Increment(ref _requestID);

            string priceType;
            double price;
            // Symbols ending in "TAS" always go out with price type "2" and price 0, even when a
            // limit price is set; market orders use "1" with price 0, and everything else is "2"
            // with arg.Price.
            if (arg.Symbol.EndsWith("TAS"))
            {
                priceType = "2";
                price = 0;
            }
            else if (arg.OrderType == OrderType.Market)
            {
                priceType = "1";
                price = 0;
            }
            else
            {
                priceType = "2";
                price = arg.Price;
            }

            // These two go out as the time and volume conditions: GFD (51) and any volume (49) by
            // default; FAK and FOK send IOC (49), FOK also needs the whole volume (51), and GIS
            // sends good-for-section (50).
            sbyte orderPriceType = 51;
            sbyte timeCondition = 49;

            // Example: an FOK order leaves orderPriceType at 49 and timeCondition at 51, while a
            // plain order keeps 51 and 49.
            if (arg.OrderCommand == OrderCommand.FAK || arg.OrderCommand == OrderCommand.FOK)
            {
                orderPriceType = 49;
                if (arg.OrderCommand == OrderCommand.FOK)
                {
                    timeCondition = 51;
                }
            }

            if (arg.OrderCommand == OrderCommand.GIS)
            {
                orderPriceType = 50;
            }

            var offsetFlag = GalvaRia.TradeAdapter.Ctp.CTPConvert.ToCombOffsetFlag(arg);
            var hedgeFlag = GalvaRia.TradeAdapter.Ctp.CTPConvert.ToCombHedgeFlag(arg);
            // Any side other than Buy, including unexpected values, is sent as 49.
            sbyte direction = (sbyte)(arg.OrderSide == OrderSide.Buy ? 48 : 49);

            string orderRef;
            // The lock keeps concurrent orders from sharing a reference; pre-increment means the
            // first order uses the field's starting value plus one.
            lock (_orderLock)
            {
                orderRef = (++_orderRef).ToString();
            }

            var exchangeId = arg.Exchange.ToString();

            // Only the first character of priceType is sent, cast to sbyte.
            var ret = CtpWrapper.TraderApi_ReqOrderInsert(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount,
                arg.Symbol, orderRef, AdapterCfg.BrokerAccount,
                (sbyte)priceType[0], direction, offsetFlag, hedgeFlag,
                price, arg.Quantity, orderPriceType,
                timeCondition, 1, 49, 
                0, 48, 0, exchangeId, requestId);


            

            if (ret != 0)   //send failed 
            {
                return ReqError<string>(ret, "调用下单接口失败");
            }

            // The parent link is recorded only after a successful send, keyed by the request id
            // string, so the response handler can match it later.
            if (!string.IsNullOrEmpty(arg.ParentOrderID))
            {
                _parentOrderDict.Add(requestId.ToString(), arg.ParentOrderID);
            }

            // The wait is only 900 ms. When it ends with error -2, the order is still reported as
            // accepted and a key is built from session data. For example, front 1, session 8, ref
            // 7 and symbol "X" give "1|8|7|X", the pipe form CancelOrder parses.
            var result = _waitFor.WaitFor<string>(requestId.ToString(), 900, "SendOrder", false);
            if (result.ErrorNo == -2)
            {
                var key = $"{_frontID}|{_sessionID}|{orderRef}|{arg.Symbol}";
                return new ResultInfo<string>(0, "OK", key);
            }
            return result;
        }
        catch (Exception ex)
        {
            LogError($"Order placement exception: {ex.Message}");
            return new ResultInfo<string>(-1, $"下单失败: {ex.Message}", null);
        }
    }


    /// <summary>
    /// 撤单
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    public ResultInfo CancelOrder(CancelOrderArg arg)
    {
        if (_traderHandle == IntPtr.Zero)
        {
            return new ResultInfo<int>((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录", 0);
        }

        // A null argument or empty OrderID is refused before any request is made.
        if (arg == null || string.IsNullOrEmpty(arg.OrderID)) return new ResultInfo(-1, "撤单失败：该状态不允许撤单");
        try
        {
            string orderSysId = "";
            string orderRef = "";
            string orderToken = "";
            string instrumentId = arg.Symbol ?? "";
            int frontId = _frontID;
            int sessionId = _sessionID;

            // Two ID forms are accepted: "sysId-ref", which must split into exactly two parts, or
            // "front|session|token[|symbol]". Example: "1|8|7|X" sends front 1, session 8, token
            // "7" and instrument "X". Any other form falls through with empty sysId, ref and token
            // plus this session's front and session.
            var orderIDSplIt = arg.OrderID.Split('-');
            if (orderIDSplIt.Length == 2)
            {
                orderSysId = orderIDSplIt[0];
                orderRef = orderIDSplIt[1];
            }
            else
            {
                orderIDSplIt = arg.OrderID.Split('|');
                if (orderIDSplIt.Length >= 3)
                {
                    // A non-numeric front or session field throws here and comes back through the
                    // catch as a -1 result.
                    frontId = Convert.ToInt32(orderIDSplIt[0]);
                    sessionId = Convert.ToInt32(orderIDSplIt[1]);
                    orderToken = orderIDSplIt[2];
                    if (orderIDSplIt.Length >= 4)
                    {
                        instrumentId = orderIDSplIt[3];
                    }
                }
            }

            var requestId = Interlocked.Increment(ref _requestID);

            var ret = CtpWrapper.TraderApi_ReqOrderAction(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount,
                requestId, orderToken, frontId, sessionId, orderRef, orderSysId,
                48, instrumentId, requestId);

            if (ret != 0)
            {
                return ReqError(ret, "调用撤单接口失败");
            }

            // The wait uses QueryIntervalMs as its timeout, with the final flag set to true,
            // unlike the other requests in this class.
            return _waitFor.WaitFor<object>(requestId.ToString(), QueryIntervalMs, "CancelOrder", true);
        }
        catch (Exception ex)
        {
            LogError($"Order cancellation exception: {ex.Message}");
            return new ResultInfo(-1, $"撤单失败: {ex.Message}");
        }
    }

    public ResultInfo<List<string>> GetNoticeInfo()
    {
        return WaitForReqQry(ReqNoticeInfo);
    }

    public ResultInfo<int> GetSettlementInfoConfirm()
    {
        return WaitForReqQry(QrySettlementInfoConfirm);
    }
    public ResultInfo<string> GetSettlementInfo(GetSettlementInfoArg arg)
    {
        var ret = WaitForReqQry(ReqSettlementInfo, arg);
        // As with trades, error codes 90 and -3 get exactly one more attempt.
        if (ret.ErrorNo == 90 || ret.ErrorNo == -3)
        {
            ret = WaitForReqQry(ReqSettlementInfo, arg);
        }
        return ret;
    }

    public ResultInfo SettlementInfoConfirm()
    {
        // Only the handle is checked here; the wait below allows 5000 ms.
        if (_traderHandle == IntPtr.Zero)
        {
            return new ResultInfo((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录");
        }

        try
        {
            var requestId = Interlocked.Increment(ref _requestID);
            var ret = CtpWrapper.TraderApi_ReqSettlementInfoConfirm(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount, requestId);
            if (ret != 0)
            {
                return new ResultInfo(ret, "请求投资者结算结果确认错误");
            }

            return _waitFor.WaitFor<object>(requestId.ToString(), 5000, "SettlementInfoConfirm", false);
        }
        catch (Exception ex)
        {
            return new ResultInfo(-1, $"确认异常: {ex.Message}");
        }
    }


    public ResultInfo<InvestorInfo> GetInvestorInfo()
    {
        return WaitForReqQry(QryInvestorInfo);
    }

    public ResultInfo<TradeLoginInfo> GetTradeLoginInfo()
    {
        // Answers from the stored LoginInfo without contacting the server; null means not logged
        // in.
        if (LoginInfo != null)
        {
            return new ResultInfo<TradeLoginInfo>(0, "查询成功", LoginInfo);
        }

        return new ResultInfo<TradeLoginInfo>(-1, "未登录", null);
    }

    private ResultInfo<List<string>> ReqNoticeInfo()
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
            return new ResultInfo<List<string>>((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录", null);
        var requestId = Interlocked.Increment(ref _requestID);

        var ret = CtpWrapper.TraderApi_ReqQryNoticeSimple(_traderHandle, AdapterCfg.BrokerID, requestId);
        if (ret != 0)
            return ReqError<List<string>>(ret,"调用查询期货公司通知接口失败");
        var result = _waitFor.WaitFor<List<string>>(requestId.ToString(), 5000, "ReqNoticeInfo", false);
        if (result.IsError)
            return new ResultInfo<List<string>>(result.ErrorNo, result.ErrorMsg, null);

        // All returned notice fragments are joined in order into one string, so success is always
        // a single-item list, holding an empty string when no data came back.
        var str = string.Empty;
        if (result.Data != null)
            foreach (var item in result.Data)
                str += item;
        return new ResultInfo<List<string>>(0, "OK", [str]);
    }

    private ResultInfo<List<string>> ReqTradingNoticeInfo()
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
            return new ResultInfo<List<string>>((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录", null);
        var qryTradingNotice = new QryTradingNoticeField()
        {
            BrokerId = AdapterCfg.BrokerID,
            InvestorId = "",
            InvestUnitId = ""
        };

        var requestId = Interlocked.Increment(ref _requestID);
        var ret = CtpWrapper.TraderApi_ReqQryTradingNotice(_traderHandle, ref qryTradingNotice, requestId);
        if (ret != 0)
            return ReqError<List<string>>(ret, "调用查询期货公司通知接口失败");
        // Same flow as ReqNoticeInfo but with a filled request struct and an empty name passed to
        // the wait.
        var result = _waitFor.WaitFor<List<string>>(requestId.ToString(), 5000, "", false);
        if (result.IsError)
            return new ResultInfo<List<string>>(result.ErrorNo, result.ErrorMsg, null);
        var str = string.Empty;
        if (result.Data != null)
            foreach (var item in result.Data)
                str += item;
        return new ResultInfo<List<string>>(0, "OK", [str]);
    }

    /// <summary>
    /// 查询投资者结算结果确认
    /// </summary>
    private ResultInfo<int> QrySettlementInfoConfirm()
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
            return new ResultInfo<int>((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录", 0);
        var requestdId = Interlocked.Increment(ref _requestID);
        var ret = CtpWrapper.TraderApi_ReqQrySettlementInfoConfirmSimple(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount, requestdId);
        if (ret != 0)
            return ReqError<int>(ret, "查询确认结算单失败");

        // The raw wait result is returned as is, with no extra mapping.
        return _waitFor.WaitFor<int>(requestdId.ToString(), 5000, "QrySettlementInfoConfirm", false);
    }


    /// <summary>
    /// 查询结算单内容
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    private ResultInfo<string> ReqSettlementInfo(GetSettlementInfoArg arg)
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
            return new ResultInfo<string>((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录", null);
        var requestId = Interlocked.Increment(ref _requestID);
        // The trading day goes out in its ToString form; the response comes back as byte segments,
        // not text.
        var ret = CtpWrapper.TraderApi_ReqQrySettlementInfoSimple(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount, arg.TradingDay.ToString(), requestId);
        if (ret != 0)
            return ReqError<string>(ret, "调用查询结算单接口失败");
        var result = _waitFor.WaitFor<List<byte[]>>(requestId.ToString(), 5000, "ReqSettlementInfo", false);
        // Any wait failure is reported as -5, and the original error number is lost; only its
        // message is kept.
        if (result.IsError)
            return new ResultInfo<string>(-5, result.ErrorMsg, null);
        var str = DecodeSettlementInfoContent(result.Data);
        return new ResultInfo<string>(0, "OK", str);
    }


    private static string DecodeSettlementInfoContent(List<byte[]> contentSegments)
    {
        // Returns an empty string for null, empty or all-empty input, so the caller never sees
        // null content.
        if (contentSegments == null || contentSegments.Count == 0)
        {
            return string.Empty;
        }

        var totalLength = contentSegments.Sum(segment => segment?.Length ?? 0);
        if (totalLength == 0)
        {
            return string.Empty;
        }

        // Segments are copied in order into one buffer, skipping null or empty ones. Example:
        // segments of 3, null and 2 bytes give a 5-byte buffer, and offset ends at 5, which is
        // passed as the length to decode.
        byte[] contentBuffer = new byte[totalLength];
        var offset = 0;
        foreach (var segment in contentSegments)
        {
            if (segment == null || segment.Length == 0)
            {
                continue;
            }

            Buffer.BlockCopy(segment, 0, contentBuffer, offset, segment.Length);
            offset += segment.Length;
        }

        return StringHelper.GetString(contentBuffer, offset);
    }
    private ResultInfo<InvestorInfo> QryInvestorInfo()
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
            return new ResultInfo<InvestorInfo>((int)ErrEnum.AccountDisConnect, "连接已断开或未初始化，请重新登录", null);
        // The query struct is passed by ref and names this account as the investor.
        var qryInvestor = new QryInvestorField
        {
            BrokerId = AdapterCfg.BrokerID,
            InvestorId = AdapterCfg.BrokerAccount
        };

        var requestId = Interlocked.Increment(ref _requestID);
        var ret = CtpWrapper.TraderApi_ReqQryInvestor(_traderHandle, ref qryInvestor, requestId);
        if (ret != 0)
            return ReqError<InvestorInfo>(ret, "查询投资者失败");
        return _waitFor.WaitFor<InvestorInfo>(requestId.ToString(), 5000, "QryInvestorInfo", false);
    }

    public ResultInfo<List<ContractMargin>> GetContractMargin(GetContractMarginArg arg)
    {

        // Calls are serialised under _marginLock. A successful single response becomes a one-item
        // list whose Symbol comes from the argument, not from the response; errors keep their
        // number and message with no data.
        if (arg == null || arg.Symbol is null) return new ResultInfo<List<ContractMargin>>(-1, "参数为空", null);
        lock (_marginLock)
        {
            var ret = WaitForReqQry(ReqContractMargin, arg);
            if (ret.ErrorNo == 0 && ret.Data != null)
            {
                var item = ret.Data;
                var margin = new ContractMargin
                {
                    Symbol = arg.Symbol,
                    Exchange = item.Exchange,
                    LongMarginRatioByMoney = item.LongMarginRatioByMoney,
                    LongMarginRatioByVolume = item.LongMarginRatioByVolume,
                    ShortMarginRatioByMoney = item.ShortMarginRatioByMoney,
                    ShortMarginRatioByVolume = item.ShortMarginRatioByVolume
                };
                return new ResultInfo<List<ContractMargin>>(0, "OK", [margin]);
            }

            return new ResultInfo<List<ContractMargin>>(ret.ErrorNo, ret.ErrorMsg, null);
        }
    }
}
