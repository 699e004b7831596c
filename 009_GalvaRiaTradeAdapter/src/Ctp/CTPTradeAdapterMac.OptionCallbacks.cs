/*
 * Carries CTP callback handlers and query senders for the trade adapter: bank and account-register
 * replies, CFMMC tokens, exercise (exec) orders, option cost and commission rates, quote requests,
 * and account, order and position queries. Each sender reserves a request id with
 * Interlocked.Increment on _requestID, calls the native CtpWrapper, then blocks on _waitFor under
 * that id's string for up to 5000 ms. The callbacks finish those waits, either at once with
 * AddWhole or, for multi-record queries, by collecting each record with StepAdd and closing with
 * ComplateStepAdd when a record carries IsLast. Exec-order notifications also raise
 * OnExecOrderChanged. Shared state includes _waitFor, _frontID and _sessionID,
 * _execOrderInsertCache, _investorPositionDetailsTimeFirst and ContractDict.
 */
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Ctp;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace GalvaRia.TradeAdapter.Ctp
{
    /// <summary>
    /// Mac/Linux/Apple Silicon CTP 交易适配器实现
    /// </summary>
    public partial class CTPTradeAdapterMac : ITradeAdapter
    {
        #region 委托方法

        /// <summary>
        /// OnRspQryAccountregister
        /// </summary>
        private unsafe void OnRspQryAccountregister(IntPtr userData, ref AccountregisterField accountregister)
        {
            // The request id from RspInfo is the key the sender is waiting on. So every record of
            // one reply must carry the same id, or its records would go to a different waiter.
            var errId = accountregister.RspInfo.ErrorCode;
            var isfinish = accountregister.RspInfo.IsLast;
            var requestId = accountregister.RspInfo.RequestId;

            // A failed reply fails the whole list wait with -1 and the native message. No
            // ComplateStepAdd follows, so records already collected for this id are not delivered
            // as a success.
            if (errId != 0)
            {
                var errorMsg = accountregister.RspInfo.ErrorMsg;
                _waitFor.AddWhole<List<ContractBank>>(requestId.ToString(), -1, errorMsg);
                return;
            }

            // Unlike the option queries below, there is no empty-field check here. Every
            // successful record becomes a ContractBank, even one with blank bank fields.
            var contractBank = new ContractBank
            {
                BankID = accountregister.BankId,
                BankAccount = accountregister.BankAccount
            };
            _waitFor.StepAdd(requestId.ToString(), contractBank);

            // Example: three records arrive and only the third has IsLast set. That gives three
            // StepAdd calls, and the third also completes the waiter with code 0 and "OK".
            if (isfinish)
            {
                _waitFor.ComplateStepAdd<ContractBank>(requestId.ToString(), 0, "OK");
            }
        }

        /// <summary>
        /// 期货发起银行资金转期货响应
        /// </summary>
        private unsafe void OnRspFromBankToFutureByFuture(IntPtr userData, ref RspTransferField transfer)
        {
            // The request id comes from RspInfo, or from the transfer's own RequestId when RspInfo
            // carries 0. The error code and message are taken as a pair from the same source.
            // Example: RspInfo.ErrorCode 0 and transfer.ErrorCode 5 give errId 5 with
            // transfer.ErrorMsg.
            var requestId = transfer.RspInfo.RequestId != 0 ? transfer.RspInfo.RequestId : transfer.RequestId;
            var errId = transfer.RspInfo.ErrorCode != 0 ? transfer.RspInfo.ErrorCode : transfer.ErrorCode;
            var errMsg = transfer.RspInfo.ErrorCode != 0 ? transfer.RspInfo.ErrorMsg : transfer.ErrorMsg;

            if (errId != 0)
            {
                // The waiter receives -1 rather than the native code, so callers see only failure
                // plus the message.
                _waitFor.AddWhole<object>(requestId.ToString(), -1, errMsg, null);
                return;
            }

            _waitFor.AddWhole<object>(requestId.ToString(), 0, "OK", null);
        }

        /// <summary>
        /// 期货发起期货资金转银行响应
        /// </summary>
        private unsafe void OnRspFromFutureToBankByFuture(IntPtr userData, ref RspTransferField transfer)
        {
            // Same id and error selection as the bank-to-future reply. If RspInfo has a non-zero
            // error code, both code and message come from it; otherwise both come from the
            // transfer field.
            var requestId = transfer.RspInfo.RequestId != 0 ? transfer.RspInfo.RequestId : transfer.RequestId;
            var errId = transfer.RspInfo.ErrorCode != 0 ? transfer.RspInfo.ErrorCode : transfer.ErrorCode;
            var errMsg = transfer.RspInfo.ErrorCode != 0 ? transfer.RspInfo.ErrorMsg : transfer.ErrorMsg;

            if (errId != 0)
            {
                _waitFor.AddWhole<object>(requestId.ToString(), -1, errMsg, null);
                return;
            }

            _waitFor.AddWhole<object>(requestId.ToString(), 0, "OK", null);
        }

        /// <summary>
        /// 期货发起查询银行余额响应
        /// </summary>
        private unsafe void OnRspQueryBankBalanceByFuture(IntPtr userData, ref NotifyQueryAccountField queryAccount)
        {
            // A non-zero error code completes the waiter for this id with -1, the native message
            // and a balance value of 0.0.
            var errId = queryAccount.RspInfo.ErrorCode;
            var requestId = queryAccount.RspInfo.RequestId;
            if (errId != 0)
            {
                var errorMsg = queryAccount.RspInfo.ErrorMsg;
                _waitFor.AddWhole(requestId.ToString(), -1, errorMsg, 0.0);
                return;
            }
        }

        /// <summary>
        /// OnRtnCFMMCTradingAccountToken
        /// </summary>
        private unsafe void OnRtnCFMMCTradingAccountToken(IntPtr userData, ref CFMMCTradingAccountTokenField token)
        {
            // The token reply is matched through the shared _cfmmcRequestId field rather than an
            // id inside the reply. So it completes whichever CFMMC request last stored its id
            // there.
            var info = new CFMMCTradingAccount
            {
                BrokerID = token.BrokerID,
                AccountID = token.AccountID,
                ParticipantID = token.ParticipantID,
                KeyID = token.KeyID,
                Token = token.Token
            };

            _waitFor.AddWhole(_cfmmcRequestId.ToString(), 0, "OK", info);
        }

        #region 执行宣告相关回调

        /// <summary>
        /// OnRtnExecOrder - 执行宣告通知
        /// </summary>
        private unsafe void OnRtnExecOrder(IntPtr userData, ref ExecOrderField execOrder)
        {
            // Everything is wrapped in a try block, so a failing conversion or a throwing
            // OnExecOrderChanged subscriber is logged instead of leaving the callback.
            try
            {
                // OrderID and ConfirmID are both set from ExecOrderSysID. HedgeFlag is read as a
                // character and passed on as a one-character string.
                var execOrderInfo = new ExecOrderInfo
                {
                    Symbol = execOrder.InstrumentID,
                    Exchange = CtpconvertMac.ParseExchange(execOrder.ExchangeID),
                    Quantity = execOrder.Volume,
                    Status = CtpconvertMac.ConvertExecOrderStatus((EnumOrderSubmitStatusType)execOrder.OrderSubmitStatus, (EnumExecResult)execOrder.ExecResult),
                    ActionType = CtpconvertMac.GetActionType((EnumActionType)execOrder.ActionType),
                    PosSide = CtpconvertMac.GetPosSide((EnumPosiDirectionType)execOrder.PosiDirection),
                    HedgeFlag = CtpconvertMac.GetHedgeFlag(((char)execOrder.HedgeFlag).ToString()),
                    FrontID = execOrder.FrontID,
                    SessionID = execOrder.SessionID.ToString(),
                    OrderRef = execOrder.ExecOrderRef,
                    OrderID = execOrder.ExecOrderSysID,
                    ConfirmID = execOrder.ExecOrderSysID,
                    Note = execOrder.StatusMsg
                };

                LogInfo($"Exec order notification: {execOrderInfo.Symbol}, Quantity:{execOrderInfo.Quantity}, Status:{execOrderInfo.Status}");
                // Subscribers are told about every exec order, including ones from other front or
                // session ids. Only the check below limits which waiters are finished.
                OnExecOrderChanged?.Invoke(execOrderInfo);

                // 如果是响应请求中，那么通知响应成功
                // 只有自己发起的请求才响应给界面
                if (execOrder.FrontID == _frontID && execOrder.SessionID == _sessionID)
                {
                    // A RequestID of 0 means there is no pending request to complete, so the
                    // notification only feeds the event.
                    if (execOrder.RequestID != 0)
                    {
                        // Accepted only counts once the exchange has assigned a system id, because
                        // that id is returned as the result; Filled completes even without it.
                        // Other statuses leave the waiter open until a later notification or its
                        // timeout.
                        if ((execOrderInfo.Status == ExecOrderStatus.Accepted && !string.IsNullOrEmpty(execOrderInfo.OrderID))
                            || (execOrderInfo.Status == ExecOrderStatus.Filled))
                        {
                            // The waiter's data is the exchange system id. For a Filled order
                            // without one, that value may be empty.
                            _waitFor.AddWhole(execOrder.RequestID.ToString(), 0, "OK", execOrderInfo.OrderID);
                        }
                        else if (execOrderInfo.Status == ExecOrderStatus.Rejected)
                        {
                            // A rejection fails the waiter with -1 and uses the exchange's
                            // StatusMsg as the error text.
                            _waitFor.AddWhole<string>(execOrder.RequestID.ToString(), -1, execOrderInfo.Note, null);
                        }
                    }
				}
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The waiter for this request is left open
                // and will end by its timeout.
                LogError("OnRtnExecOrder exception: " + ex.Message);
            }
        }

        /// <summary>
        /// OnRspExecOrderInsert
        /// </summary>
        private unsafe void OnRspExecOrderInsert(IntPtr userData, ref RspInfoField rspInfo)
        {
            // 清理缓存
            if (rspInfo.RequestId != 0)
            {
                // The cached insert fields are dropped once the direct reply arrives. A later
                // OnErrRtnExecOrderInsert with the same request id then finds no entry and raises
                // no OnExecOrderChanged.
                _execOrderInsertCache.TryRemove(rspInfo.RequestId, out _);
            }

            // ResponeWithNoData receives the reply together with its request id so it can finish
            // the insert waiter.
            ResponeWithNoData(rspInfo, rspInfo.RequestId);
        }

        /// <summary>
        /// OnRspExecOrderAction
        /// </summary>
        private unsafe void OnRspExecOrderAction(IntPtr userData, ref RspInfoField rspInfo)
        {
            // Cancel replies carry no payload, so they go straight to the same no-data completion
            // as inserts.
            ResponeWithNoData(rspInfo, rspInfo.RequestId);
        }

        /// <summary>
        /// OnErrRtnExecOrderInsert
        /// </summary>
        private unsafe void OnErrRtnExecOrderInsert(IntPtr userData, ref RspInfoField rspInfo)
        {
            // Each insert error is logged, whether or not a cached request can be found for it.
            var errorMsg = rspInfo.ErrorMsg;
            LogError("Exec order insertion error: " + errorMsg);

            // TryRemove both fetches and deletes the cached request. Each request id can therefore
            // produce at most one rejected event here, and a request id of 0 never produces one.
            if (rspInfo.RequestId != 0 && _execOrderInsertCache.TryRemove(rspInfo.RequestId, out var orderField))
            {
                // The rejected record is rebuilt from the fields that were sent. It uses this
                // session's own front and session ids and has no OrderID, because the exchange
                // never assigned one.
                var errorInfo = new ExecOrderInfo
                {
                    Symbol = orderField.InstrumentId,
                    Exchange = ConvertHelper.GetExchange(orderField.ExchangeId),
                    Quantity = orderField.Volume,
                    Status = ExecOrderStatus.Rejected,
                    ActionType = CtpconvertMac.GetActionType((EnumActionType)orderField.ActionType),
                    PosSide = CtpconvertMac.GetPosSide((EnumPosiDirectionType)orderField.PosiDirection),
                    HedgeFlag = CtpconvertMac.GetHedgeFlag((sbyte)orderField.HedgeFlag),
                    FrontID = _frontID,
                    SessionID = _sessionID.ToString(),
                    OrderRef = orderField.ExecOrderRef
                };

                OnExecOrderChanged?.Invoke(errorInfo);
            }
        }

        /// <summary>
        /// OnRspQryExecOrder
        /// </summary>
        private unsafe void OnRspQryExecOrder(IntPtr userData, ref ExecOrderRspField execOrder)
        {
            // The query reads RspInfo first so it can decide between failing the waiter and
            // collecting a record.
            var errId = execOrder.RspInfo.ErrorCode;
            var isfinish = execOrder.RspInfo.IsLast;
            var requestId = execOrder.RspInfo.RequestId;

            if (errId != 0)
            {
                var errorMsg = execOrder.RspInfo.ErrorMsg;
                LogError("Exec order query failed: " + errorMsg);
                // Unlike most handlers here, the native error code is passed through unchanged
                // instead of -1.
                _waitFor.AddWhole<List<ExecOrderInfo>>(requestId.ToString(), errId, errorMsg);
                return;
            }

            var instrumentId = execOrder.InstrumentId;
            // Records with an empty InstrumentId are skipped. Such a record still takes part in
            // the IsLast check below, so it can end the query.
            if (!string.IsNullOrEmpty(instrumentId))
            {
                var execOrderInfo = new ExecOrderInfo
                {
                    Symbol = instrumentId,
                    Exchange = ConvertHelper.GetExchange(execOrder.ExchangeId),
                    Quantity = execOrder.Volume,
                    Status = CtpconvertMac.ConvertExecOrderStatus((EnumOrderSubmitStatusType)execOrder.OrderSubmitStatus, (EnumExecResult)execOrder.ExecResult),
                    ActionType = CtpconvertMac.GetActionType((EnumActionType)execOrder.ActionType),
                    PosSide = CtpconvertMac.GetPosSide((EnumPosiDirectionType)execOrder.PosiDirection),
                    HedgeFlag = CtpconvertMac.GetHedgeFlag((sbyte)execOrder.HedgeFlag),
                    FrontID = execOrder.FrontId,
                    SessionID = execOrder.SessionId.ToString(),
                    OrderRef = execOrder.ExecOrderRef,
                    OrderID = execOrder.ExecOrderSysId,
                    ConfirmID = execOrder.ExecOrderSysId,
                    OrderTime = CtpconvertMac.ParseDateTime(execOrder.InsertDate, execOrder.InsertTime),
                    Note = execOrder.StatusMsg
                };

                _waitFor.StepAdd(requestId.ToString(), execOrderInfo);
            }

            if (isfinish)
            {
                _waitFor.ComplateStepAdd<ExecOrderInfo>(requestId.ToString(), 0, "OK");
            }
        }

        #endregion

        #region 期权交易成本和手续费回调

        /// <summary>
        /// OnRspQryOptionInstrTradeCost
        /// </summary>
        private unsafe void OnRspQryOptionInstrTradeCost(IntPtr userData, ref OptionInstrTradeCostField tradeCost)
        {
            // Multi-record query: each non-empty record is added with StepAdd, and IsLast closes
            // the wait.
            var errId = tradeCost.RspInfo.ErrorCode;
            var isfinish = tradeCost.RspInfo.IsLast;
            var requestId = tradeCost.RspInfo.RequestId;

            if (errId != 0)
            {
                var errorMsg = tradeCost.RspInfo.ErrorMsg;
                LogError("Option trade cost query failed: " + errorMsg);
                // The native error code goes to the waiter as is, together with its message.
                _waitFor.AddWhole<List<OptionTradeCost>>(requestId.ToString(), errId, errorMsg);
                return;
            }

            var instrumentId = tradeCost.InstrumentId;
            // A blank InstrumentId adds nothing, but the IsLast check below still runs for that
            // record.
            if (!string.IsNullOrEmpty(instrumentId))
            {
                var optionTradeCost = new OptionTradeCost
                {
                    Symbol = instrumentId,
                    Exchange = ConvertHelper.GetExchange(tradeCost.ExchangeId),
                    HedgeFlag = CtpconvertMac.GetHedgeFlag((sbyte)tradeCost.HedgeFlag),
                    Royalty = tradeCost.Royalty,
                    FixedMargin = tradeCost.FixedMargin,
                    MiniMargin = tradeCost.MiniMargin
                };

                _waitFor.StepAdd(requestId.ToString(), optionTradeCost);
            }

            if (isfinish)
            {
                _waitFor.ComplateStepAdd<OptionTradeCost>(requestId.ToString(), 0, "OK");
            }
        }

        /// <summary>
        /// OnRspQryOptionInstrCommRate
        /// </summary>
        private unsafe void OnRspQryOptionInstrCommRate(IntPtr userData, ref OptionInstrCommRateField commRate)
        {
            // IsLast is not read here. The first successful record with an instrument completes
            // the wait, so later records for the same request id are not collected.
            var errId = commRate.RspInfo.ErrorCode;
            var requestId = commRate.RspInfo.RequestId;

            if (errId != 0)
            {
                var errorMsg = commRate.RspInfo.ErrorMsg;
                LogError("Option commission rate query failed: " + errorMsg);
                // On failure the native error code and message go to a single-object waiter of
                // type ContractCommision.
                _waitFor.AddWhole<ContractCommision>(requestId.ToString(), errId, errorMsg);
                return;
            }

            var instrumentId = commRate.InstrumentId;
            // A success record with an empty InstrumentId completes nothing. The caller then waits
            // until the 5000 ms timeout, or until another record arrives.
            if (!string.IsNullOrEmpty(instrumentId))
            {
                var contractCommision = new ContractCommision
                {
                    Symbol = instrumentId,
                    Exchange = ConvertHelper.GetExchange(commRate.ExchangeId),
                    OpenRatioByMoney = commRate.OpenRatioByMoney,
                    OpenRatioByVolume = commRate.OpenRatioByVolume,
                    CloseRatioByMoney = commRate.CloseRatioByMoney,
                    CloseRatioByVolume = commRate.CloseRatioByVolume,
                    CloseTodayRatioByMoney = commRate.CloseTodayRatioByMoney,
                    CloseTodayRatioByVolume = commRate.CloseTodayRatioByVolume
                };

                _waitFor.AddWhole(requestId.ToString(), 0, "OK", contractCommision);
            }
        }

        #endregion

        #region 询价相关回调

        /// <summary>
        /// OnRspForQuoteInsert
        /// </summary>
        private unsafe void OnRspForQuoteInsert(IntPtr userData, ref RspInfoField rspInfo)
        {
            // Quote-request inserts have no payload to return, so the reply only finishes the
            // waiter through ResponeWithNoData.
            ResponeWithNoData(rspInfo, rspInfo.RequestId);
        }

        /// <summary>
        /// OnErrRtnForQuoteInsert
        /// </summary>
        private unsafe void OnErrRtnForQuoteInsert(IntPtr userData, ref RspInfoField rspInfo)
        {
            // Error returns are not matched to a waiter. They are logged and passed to OnError
            // subscribers under TradeErrorType.ForQuoteInsert.
            var errorMsg = rspInfo.ErrorMsg;
            LogError("Quote insertion error: " + errorMsg);
            OnError?.Invoke(TradeErrorType.ForQuoteInsert, errorMsg);
        }

        /// <summary>
        /// OnRspQryForQuote
        /// </summary>
        private unsafe void OnRspQryForQuote(IntPtr userData, ref ForQuoteField forQuote)
        {
            var errId = forQuote.RspInfo.ErrorCode;
            var isfinish = forQuote.RspInfo.IsLast;
            var requestId = forQuote.RspInfo.RequestId;

            if (errId != 0)
            {
                var errorMsg = forQuote.RspInfo.ErrorMsg;
                LogError("Quote query failed: " + errorMsg);
                // Failure is reported as -1, not as the native code, unlike the exec-order and
                // trade-cost queries.
                _waitFor.AddWhole<List<ForQuoteInfo>>(requestId.ToString(), -1, errorMsg);
                return;
            }

            var instrumentId = forQuote.InstrumentId;
            if (!string.IsNullOrEmpty(instrumentId))
            {
                var quoteInfo = new ForQuoteInfo
                {
                    Symbol = instrumentId,
                    Exchange = ConvertHelper.GetExchange(forQuote.ExchangeId),
                    InsertTime = ConvertHelper.ConvertDateTime(forQuote.InsertDate, forQuote.InsertTime),
                    StatusMsg = forQuote.StatusMsg,
                    ForQuoteStatus = CtpconvertMac.GetForQuoteStatus((sbyte)forQuote.ForQuoteStatus)
                };

                _waitFor.StepAdd(requestId.ToString(), quoteInfo);
            }

            if (isfinish)
            {
                _waitFor.ComplateStepAdd<ForQuoteInfo>(requestId.ToString(), 0, "OK");
            }
        }

        /// <summary>
        /// OnRtnForQuoteRsp
        /// </summary>
        private unsafe void OnRtnForQuoteRsp(IntPtr userData, ref ForQuoteRspField forQuoteRsp)
        {
            // The notification is only logged; no event or waiter is touched. Any exception while
            // reading or logging is caught so it does not leave the callback.
            try
            {
                var instrumentId = forQuoteRsp.InstrumentID;
                var forQuoteTime = forQuoteRsp.ForQuoteTime;
                var exchangeId = forQuoteRsp.ExchangeID;

                LogInfo($"Quote notification: {instrumentId}, Exchange:{exchangeId}, Time:{forQuoteTime}");
            }
            catch (Exception ex)
            {
                LogError("OnRtnForQuoteRsp exception: " + ex.Message);
            }
        }

        #endregion

        #endregion

        #region 请求发送函数

        /// <summary>
        /// GetAssestInfo
        /// </summary>
        public ResultInfo<AssetInfo> GetAssestInfo()
        {
            // An error number of 90 or -3 triggers exactly one more attempt through WaitForReqQry.
            // Every other result, success or failure, is returned unchanged.
            var result = WaitForReqQry(ReqAssetInfo);
            return (result.ErrorNo == 90 || result.ErrorNo == -3) ? WaitForReqQry(ReqAssetInfo) : result;
        }

        private ResultInfo<AssetInfo> ReqAssetInfo()
        {
            // A zero native handle or a stopped adapter fails right away with code 1, without
            // sending or reserving a request id.
            if (_traderHandle == IntPtr.Zero || _isStopped)
            {
                return new ResultInfo<AssetInfo>(1, "连接已断开或未初始化，请重新登录");
            }

            // Interlocked.Increment gives concurrent callers different ids, so their replies
            // cannot finish each other's waiters.
            var iRequestId = Interlocked.Increment(ref _requestID);
            // The account query is fixed to the "CNY" currency and to the configured broker and
            // account.
            var iResult = CtpWrapper.TraderApi_ReqQryTradingAccount(
                _traderHandle,
                AdapterCfg.BrokerID,
                AdapterCfg.BrokerAccount,
                "CNY",
                iRequestId);

            // A non-zero return means the native call did not accept the request. No reply will
            // come, so the code returns through ReqError instead of waiting.
            if (iResult != 0)
            {
                return ReqError<AssetInfo>(iResult, "查询资金失败");
            }

            // The caller blocks for up to 5000 ms until the account callback completes this id
            // through _waitFor.
            return _waitFor.WaitFor<AssetInfo>(iRequestId.ToString(), 5000, "ReqAssetInfo");
        }

        /// <summary>
        /// GetOrderInfo - 查询委托信息 (带连接重试)
        /// </summary>
        public ResultInfo<List<OrderInfo>> GetOrderInfo()
        {
            // Same one-time retry rule as GetAssestInfo: only error numbers 90 and -3 cause a
            // second call.
            var result = WaitForReqQry(ReqOrderInfo);
            return (result.ErrorNo == 90 || result.ErrorNo == -3) ? WaitForReqQry(ReqOrderInfo) : result;
        }

        /// <summary>
        /// 查询委托信息 (带连接重试)
        /// </summary>
        private ResultInfo<List<OrderInfo>> ReqOrderInfo()
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
            {
                return new ResultInfo<List<OrderInfo>>(1, "连接已断开或未初始化，请重新登录");
            }

            var iRequestId = Interlocked.Increment(ref _requestID);
            // The five empty strings leave every optional argument unset, so the query is limited
            // only by broker and account.
            var iResult = CtpWrapper.TraderApi_ReqQryOrder(
                _traderHandle,
                AdapterCfg.BrokerID,
                AdapterCfg.BrokerAccount,
                "",
                "",
                "",
                "",
                "",
                iRequestId);

            if (iResult != 0)
            {
                return ReqError<List<OrderInfo>>(iResult, "查询委托失败");
            }

            // The order callbacks collect records under this id. The result is the list they
            // complete, or the timeout result after 5000 ms.
            return _waitFor.WaitFor<List<OrderInfo>>(iRequestId.ToString(), 5000, "ReqOrderInfo");
        }

        /// <summary>
        /// GetOrderInfoOld
        /// </summary>
        [Obsolete("使用 GetOrderInfo() 替代")]
        private ResultInfo<List<OrderInfo>> GetOrderInfoOld()
        {
            // Forwards to GetOrderInfo, so it gets the same connection check and one-time retry.
            return GetOrderInfo();
        }

        /// <summary>
        /// GetPositionInfo - 查询持仓信息 (带连接重试)
        /// </summary>
        public ResultInfo<List<PositionInfo>> GetPositionInfo(bool isNeedArbitrage)
        {
            // isNeedArbitrage is passed through to both attempts, so a retry repeats the same kind
            // of query.
            var result = WaitForReqQry(ReqPositionInfo, isNeedArbitrage);
            return (result.ErrorNo == 90 || result.ErrorNo == -3) ? WaitForReqQry(ReqPositionInfo, isNeedArbitrage) : result;
        }

        /// <summary>
        /// 查询持仓信息 (带连接重试)
        /// </summary>
        private ResultInfo<List<PositionInfo>> ReqPositionInfo(bool isNeedArbitrage)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
            {
                return new ResultInfo<List<PositionInfo>>(1, "连接已断开或未初始化，请重新登录");
            }

            // The combination branch returns GetCombinePosition's result directly. It skips the
            // plain position query and the merge and marking steps below.
            if (isNeedArbitrage)
            {
                return GetCombinePosition();
            }

            var iRequestId = Interlocked.Increment(ref _requestID);
            var iResult = CtpWrapper.TraderApi_ReqQryInvestorPosition(
                _traderHandle,
                AdapterCfg.BrokerID,
                AdapterCfg.BrokerAccount,
                "",
                "",
                iRequestId);

            if (iResult != 0)
            {
                return ReqError<List<PositionInfo>>(iResult, "查询持仓失败");
            }

            var reqResult = _waitFor.WaitFor<List<PositionInfo>>(iRequestId.ToString(), 5000, "ReqPositionInfo");

            // Post-processing runs only on success with data. An error or a null list is returned
            // exactly as the waiter produced it.
            if (!reqResult.IsError && reqResult.Data != null)
            {
                var mergedPositions = CTPConvert.MergeShfeInePositions(reqResult.Data);
                // MarkCombinePositionLegs receives a predicate that is true when a symbol is a key
                // in ContractDict.
                CTPConvert.MarkCombinePositionLegs(mergedPositions, symbol => ContractDict.ContainsKey(symbol));
                // A new result replaces the waiter's one, always with code 0 and "OK", and carries
                // the merged list.
                reqResult = new ResultInfo<List<PositionInfo>>(0, "OK", mergedPositions);
            }

            return reqResult;
        }

        /// <summary>
        /// GetPositionDetail - 查询持仓明细
        /// </summary>
        public ResultInfo<List<PositionDetail>> GetPositionDetail(bool isNeedArbitrage)
        {
            if (isNeedArbitrage)
            {
                // The combination query is sent directly, without the WaitForReqQry wrapper or the
                // 90/-3 retry used by the plain detail path.
                var combineResult = GetCombinePositionDetailInfo();
                if (combineResult.IsError)
                {
                    // Only the error number and message are copied; no data is returned with a
                    // failure.
                    return new ResultInfo<List<PositionDetail>>
                    {
                        ErrorNo = combineResult.ErrorNo,
                        ErrorMsg = combineResult.ErrorMsg
                    };
                }

                var combineDetails = ConvertCtpPositionDetail(combineResult.Data);
                // The combination query's message is kept as the result message instead of a fixed
                // "OK".
                return new ResultInfo<List<PositionDetail>>(0, combineResult.ErrorMsg, combineDetails);
            }

            // On failure _investorPositionDetailsTimeFirst keeps its previous contents, so an
            // error is returned instead of those details.
            if (!GetPositionDetailInternal())
            {
                return new ResultInfo<List<PositionDetail>>(-1, "查询持仓明细失败");
            }
            // The list converted is the one GetPositionDetailInternal has just replaced, already
            // sorted by open date and trade id.
            var positionDetails = ConvertCtpPositionDetail(_investorPositionDetailsTimeFirst);
            return new ResultInfo<List<PositionDetail>>(0, "OK", positionDetails);
        }

        /// <summary>
        /// Send request to query position details
        /// </summary>
        private ResultInfo<List<InvestorPositionDetailField>> ReqPositionInfoDetail()
        {
            // Same guard as the other senders: code 1 with no request sent when the handle is zero
            // or the adapter is stopped.
            if (_traderHandle == IntPtr.Zero || _isStopped)
            {
                return new ResultInfo<List<InvestorPositionDetailField>>(1, "连接已断开或未初始化，请重新登录");
            }

            // Every filter except broker and investor is an empty string, so no narrowing value is
            // supplied for exchange, unit or instrument.
            var queryField = new QryInvestorPositionDetailField
            {
                BrokerId = AdapterCfg.BrokerID,
                InvestorId = AdapterCfg.BrokerAccount,
                Reserve1 = "",
                ExchangeId = "",
                InvestUnitId = "",
                InstrumentId = ""
            };

            var iRequestId = Interlocked.Increment(ref _requestID);
            var iResult = CtpWrapper.TraderApi_ReqQryInvestorPositionDetail(_traderHandle, ref queryField, iRequestId);

            if (iResult != 0)
            {
                return ReqError<List<InvestorPositionDetailField>>(iResult, "查询持仓明细失败");
            }

            // Raw native detail records are returned; conversion to PositionDetail happens later
            // in ConvertCtpPositionDetail.
            return _waitFor.WaitFor<List<InvestorPositionDetailField>>(iRequestId.ToString(), 5000, "ReqPositionInfoDetail");
        }

        private ResultInfo<List<InvestorPositionCombineDetailField>> GetCombinePositionDetailInfo()
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
            {
                return new ResultInfo<List<InvestorPositionCombineDetailField>>(1, "连接已断开或未初始化，请重新登录");
            }

            // CombInstrumentId is left empty along with the other optional filters, so the query
            // is limited only by broker and investor.
            var queryField = new QryInvestorPositionCombineDetailField
            {
                BrokerId = AdapterCfg.BrokerID,
                InvestorId = AdapterCfg.BrokerAccount,
                Reserve1 = "",
                ExchangeId = "",
                InvestUnitId = "",
                CombInstrumentId = ""
            };

            var iRequestId = Interlocked.Increment(ref _requestID);
            var iResult = CtpWrapper.TraderApi_ReqQryInvestorPositionCombineDetail(_traderHandle, ref queryField, iRequestId);

            if (iResult != 0)
            {
                return ReqError<List<InvestorPositionCombineDetailField>>(iResult, "查询组合持仓失败");
            }

            // The result holds raw combination-detail records. The waiter key is the request id
            // string used by the matching callback.
            return _waitFor.WaitFor<List<InvestorPositionCombineDetailField>>(iRequestId.ToString(), 5000, "GetCombinePositionDetailInfo");
        }

        /// <summary>
        /// Internal method to query position details
        /// </summary>
        private bool GetPositionDetailInternal()
        {
            // Error numbers 90 and -3 get one retry; any other failure falls through to the error
            // check.
            var result = WaitForReqQry(ReqPositionInfoDetail);
            if (result.ErrorNo == 90 || result.ErrorNo == -3)
            {
                result = WaitForReqQry(ReqPositionInfoDetail);
            }

            // Returning false leaves _investorPositionDetailsTimeFirst untouched. The caller has
            // to treat the stored list as stale.
            if (result.IsError)
            {
                LogError("Req PositionDetail Error:" + result.ErrorMsg);
                return false;
            }

            // A successful reply with null data becomes an empty list, so the stored field is
            // cleared rather than left holding earlier details.
            var investorPositionDetails = result.Data ?? [];
            // Details are ordered by OpenDate and then TradeId, and the field gets a new list
            // rather than having the old one edited. With 8-digit yyyyMMdd text, sorting as text
            // keeps them in time order.
            _investorPositionDetailsTimeFirst =
                [.. investorPositionDetails.OrderBy(x => x.OpenDate).ThenBy(x => x.TradeId)];
            return true;
        }

        /// <summary>
        /// Convert CTP position detail to standard model
        /// </summary>
        private List<PositionDetail> ConvertCtpPositionDetail(List<InvestorPositionDetailField> datas)
        {
            // Null input gives an empty list, because ForEach is reached only through the
            // null-conditional call.
            var positionDetails = new List<PositionDetail>();

            datas?.ForEach(o =>
            {
                var pos = new PositionDetail
                {
                    Symbol = o.InstrumentId,
                    Exchange = ConvertHelper.GetExchange(o.ExchangeId),
                    ExecutionID = o.TradeId
                };

                // When the exchange code in the record maps to NONE, the exchange stored for that
                // symbol in ContractDict is used instead. A mapped exchange is never overridden.
                if (ContractDict.TryGetValue(pos.Symbol, out var contractInfo) && pos.Exchange == Exchange_F.NONE)
                {
                    pos.Exchange = contractInfo.Exchange;
                }

                pos.PosSide = CTPConvert.GetDetailPosSide((EnumPosDetailDirectionType)o.Direction);
                pos.Volume = o.Volume;
                pos.CloseVolume = o.CloseVolume;
                pos.OpenPrice = o.OpenPrice;
                pos.Margin = o.Margin;

                // The open date is parsed as exact yyyyMMdd. If the text does not match, OpenDate
                // keeps its default value and no error is raised.
                if (DateTime.TryParseExact(o.OpenDate, "yyyyMMdd", CultureInfo.CurrentCulture, DateTimeStyles.None, out var openDate))
                {
                    pos.OpenDate = openDate;
                }

                // The hedge flag is read as a signed byte before CTPConvert.GetHedgeFlag maps it.
                pos.HedgeFlag = CTPConvert.GetHedgeFlag((sbyte)o.HedgeFlag);

                positionDetails.Add(pos);
            });

            return positionDetails;
        }
        #endregion
    }
}
