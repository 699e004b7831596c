/*
 * Handles the callbacks of the native trading API for this adapter. Each handler turns a native
 * struct or pointer into model objects and then does one of two things. Unsolicited pushes go to
 * the class events (Notify, OnOrderChanged, OnTransactionChanged, OnBankBrokerChanged). Query and
 * request responses go to _waitFor under the request ID as a string: single-answer requests use
 * AddWhole, and multi-row queries call StepAdd per row and then ComplateStepAdd when isLast
 * arrives. Handlers also read and write shared state: _instrumentCache, _accountCache,
 * _historySessions, _parentOrderDict, _frontID/_sessionID, and _bankDict, which the contract-bank
 * query fills and the transfer-serial query reads.
 */
using System.Runtime.InteropServices;
using GalvaRia.Model;
using GalvaRia.TradeAdapter;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Helpers;
namespace GalvaRia.TradeAdapter.Ctp;

public partial class CTPTradeAdapterMac : ITradeAdapter, IDisposable, ITradeCache, IContractCommision, IOptTradeAdapter
{
    #region Backend API events

    /// <summary>
    /// Instrument trading status push
    /// </summary>
    private void OnRtnInstrumentStatus(nint userData, ref InstrumentStatusField instrumentStatus)
    {
        // Conversion failures are caught and logged, so an exception never escapes this handler
        // back into the caller.
        try
        {
            // The exchange ID goes through ConvertHelper, and the numeric status is cast to
            // EnumInstrumentStatus before it is mapped to the model's status.
            var status = new ContractStatusClass
            {
                Code = instrumentStatus.InstrumentID,
                Exchange = ConvertHelper.GetExchange(instrumentStatus.ExchangeID),
                Status = CtpconvertMac.GetContractStatus((EnumInstrumentStatus)instrumentStatus.InstrumentStatus)
            };
            // With no subscriber, the status update is simply dropped.
            Notify?.Invoke(new TradeMsg
            {
                MsgType = TradeMsgType.InstrumentStatus,
                Data = status
            });
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            LogError($"OnRtnInstrumentStatus exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Bulletin push
    /// </summary>
    private void OnRtnBulletin(nint userData, ref BulletinField bulletin)
    {
        
    }

    /// <summary>
    /// Trading notification push
    /// </summary>
    private void OnRtnTradingNotice(nint userData, ref TradingNoticeInfoField tradingNotice)
    {
        
    }

    #endregion
    
    #region Front API events

    /// <summary>
    /// Query transaction notice callback
    /// </summary>
    private void OnRspQryTradingNotice(nint userData, nint pTradingNotice, nint pRspInfo, int requestId, bool isLast)
    {
        // This handler gets raw pointers rather than ref structs, so each pointer is checked for
        // zero before marshalling. A non-zero error code finishes the request with a null list and
        // returns before any row or completion step.
        if (pRspInfo != IntPtr.Zero)
        {
            var rspInfo = Marshal.PtrToStructure<RspInfoField>(pRspInfo);
            if (rspInfo.ErrorCode != 0)
            {
                _waitFor.AddWhole(requestId.ToString(), rspInfo.ErrorCode, rspInfo.ErrorMsg, (List<string>?)null);
                return;
            }
        }

        // A notice whose content is empty or whitespace is skipped, but a later isLast still
        // completes the request.
        if (pTradingNotice != IntPtr.Zero)
        {
            var tradingNotice = Marshal.PtrToStructure<TradingNoticeInfoField>(pTradingNotice);
            if (!string.IsNullOrWhiteSpace(tradingNotice.FieldContent))
            {
                _waitFor.StepAdd(requestId.ToString(), tradingNotice.FieldContent);
            }
        }

        if (isLast)
        {
            // Completion runs even if no row was added, so an empty result still finishes with
            // code 0 and "OK".
            _waitFor.ComplateStepAdd<string>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// Order submission response callback
    /// </summary>
    private void OnRspOrderInsert(nint userData, ref RspOrderInsertField insertData)
    {
        int errorCode = insertData.RspInfo.ErrorCode;
        string errorMsg = insertData.RspInfo.ErrorMsg;
        string symbol = insertData.InstrumentId;
        string orderRef = insertData.OrderRef;
        // Code 0 completes the request and returns. Code 42 starts SettlementInfoConfirm and then
        // falls through to the failure path. Any other code goes straight to the failure path.
        switch (errorCode)
        {
            case 0:
                LogInfo($"Order submitted: {symbol} (Ref: {orderRef})");
                _waitFor.AddWhole<string?>(insertData.RspInfo.RequestId.ToString(), 0, "OK", null);
                return;
            case 42:
                // The task is started and not awaited, so this handler does not wait for the
                // confirmation, and any exception inside that task is not observed here.
                Task.Run(() => SettlementInfoConfirm());
                break;
        }
        LogError($"Order submission failed: {errorMsg}");
        // Every failure, including code 42, is reported with -1 rather than the native error code,
        // so the caller sees the native code only through errorMsg.
        _waitFor.AddWhole<string?>(insertData.RspInfo.RequestId.ToString(), -1, errorMsg, null);
    }

    /// <summary>
    /// Entrust return
    /// </summary>
    private void OnRtnOrder(nint userData, ref OrderField orderData)
    {
        try
        {
            // Both live order pushes and order queries convert the same way and tag History when
            // the order's session ID is in _historySessions, otherwise Trade.
            var orderInfo = CtpconvertMac.ConvertToOrderInfo(orderData);
            orderInfo.OrderSource = _historySessions.Contains(orderData.SessionId) ? OrderSource.History : OrderSource.Trade;
            // Only orders from this adapter's current front and session can complete a pending
            // insert or get a parent ID. Orders from other sessions skip this block but still
            // reach listeners below.
            if (orderData.FrontId == _frontID && orderData.SessionId == _sessionID)
            {
                // A pending insert completes once the exchange assigns an OrderID while the order
                // is submitted, or when the order is canceled. Other states only update
                // listeners.
                if ((orderInfo.Status == OrderStatus.Submitted && !string.IsNullOrEmpty(orderInfo.OrderID)) || (orderInfo.Status == OrderStatus.Canceled))
                {
                    // The pending request is keyed by the order's RequestId, and its payload is
                    // the OrderID the order carries at this point.
                    _waitFor.AddWhole(orderData.RequestId.ToString(), 0, "OK", orderInfo.OrderID);
                }
                
                // _parentOrderDict maps a request ID string to a parent order ID. The entry is
                // read here and not removed, so later pushes for the same request get the same
                // parent.
                if (_parentOrderDict.TryGetValue(orderData.RequestId.ToString(), out var parentID))
                {
                    orderInfo.ParentOrderID = parentID;
                }
            }
            // The per-order detail line is logged only when AdapterCfg.IsInnerUser is set.
            if (AdapterCfg.IsInnerUser)
            {
                LogInfo($"CTP OnRtnOrder: {orderInfo.OrderID} {orderInfo.Symbol} {orderInfo.OrderSide} {orderInfo.Offset} {orderInfo.Price} {orderInfo.Quantity} {orderInfo.Status},{orderInfo.SessionID}");
            }
            // Listeners get every order push, from any session, after the source and parent ID are
            // set.
            OnOrderChanged?.Invoke(orderInfo);
        }
        catch (Exception ex)
        {
            LogError($"Order return processing exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Transaction push
    /// </summary>
    private void OnRtnTrade(nint userData, ref TradeField tradeData)
    {
        try
        {
            var transactionInfo = CtpconvertMac.ConvertToTransactionInfo(tradeData);
            // FillTradeInfo receives both the converted object and the raw native field before
            // listeners see the trade.
            FillTradeInfo(transactionInfo, tradeData);

            OnTransactionChanged?.Invoke(transactionInfo);
        }
        catch (Exception ex)
        {
            LogError($"Trade return processing exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Order cancellation response callback
    /// </summary>
    private void OnRspOrderAction(nint userData, ref RspOrderActionField actionData)
    {
        int errorCode = actionData.RspInfo.ErrorCode;
        string errorMsg = actionData.RspInfo.ErrorMsg;
        
        // The log reflects the response code; delivering the result to the waiting request is left
        // to ResponeWithNoData.
        if (errorCode == 0)
        {
            LogInfo("Order canceled successfully");
        }
        else
        {
            LogError($"Order cancellation failed: {errorMsg}");
        }
        // The request key comes from RspInfo.RequestId, so a zero ID there means no pending
        // request is completed.
        ResponeWithNoData(actionData.RspInfo, actionData.RspInfo.RequestId);
    }

    /// <summary>
    /// Error callback
    /// </summary>
    private void OnRspError(nint userData, int errorCode, IntPtr errorMsg, int requestId, bool isLast)
    {
        // PtrToStringAnsi returns null for a zero pointer; that case becomes an empty message.
        string msg = Marshal.PtrToStringAnsi(errorMsg) ?? "";
        LogError($"Error return - ErrorCode: {errorCode}, ErrorMsg: {msg}");
        // A request ID of 0 is only logged. Any other ID completes that request with the native
        // error code and a null payload.
        if (requestId != 0)
        {
            _waitFor.AddWhole<object?>(requestId.ToString(), errorCode, msg, null);
        }
    }

    /// <summary>
    /// Respond without data
    /// </summary>
    private void ResponeWithNoData(RspInfoField rspInfo, int requestId)
    {
        // Shared by the cancel response, the cancel error push and both password updates. It
        // ignores request ID 0, maps any non-zero error to -1 with the native message, and
        // otherwise completes with 0, "OK" and a null payload.
        if (requestId != 0)
        {
            if (rspInfo.ErrorCode != 0)
            {
                _waitFor.AddWhole<object?>(requestId.ToString(), -1, rspInfo.ErrorMsg, null);
            }
            else
            {
                _waitFor.AddWhole<object?>(requestId.ToString(), 0, "OK", null);
            }

        } 
    }

    /// <summary>
    /// Update user password callback
    /// </summary>
    private void OnRspUserPasswordUpdate(nint userData, ref RspInfoField rspInfo)
    {
        // A password change has no payload, so only success or failure is delivered.
        ResponeWithNoData(rspInfo, rspInfo.RequestId);
    }

    /// <summary>
    /// Update fund account password callback
    /// </summary>
    private void OnRspTradingAccountPasswordUpdate(nint userData, ref RspInfoField rspInfo)
    {
        // Same handling as the user password update: the result carries no data.
        ResponeWithNoData(rspInfo, rspInfo.RequestId);
    }

    /// <summary>
    /// Query instrument callback
    /// </summary>
    private void OnRspQryInstrument(nint userData, ref InstrumentField instrumentData)
    {
        int errorCode = instrumentData.RspInfo.ErrorCode;
        bool isLast = instrumentData.RspInfo.IsLast;
        int requestId = instrumentData.RspInfo.RequestId;
        // An error ends the whole query with -1 and a fixed message containing the code, and no
        // rows are added.
        if (errorCode != 0)
        {
            LogError($"Query instrument error - ErrorCode: {errorCode}");
            _waitFor.AddWhole<List<ContractInfo>?>(requestId.ToString(), -1, $"查询合约错误 - ErrorCode: {errorCode}", null);
            return;
        }

        // 缓存合约
        string symbol = instrumentData.InstrumentId;
        if (!string.IsNullOrWhiteSpace(symbol))
        {
            // The cache is keyed by symbol and overwritten on repeat, so running the query again
            // replaces entries instead of adding duplicates.
            _instrumentCache[symbol] = instrumentData;
            var contract = CtpconvertMac.ConvertToContractInfo(instrumentData);
            _waitFor.StepAdd(requestId.ToString(), contract);
        }

        if (isLast)
        {
            // The count logged is the size of the whole cache, which can include instruments from
            // earlier queries, not only this one.
            LogInfo($"Query instrument completed, loaded {_instrumentCache.Count} instruments");
            _waitFor.ComplateStepAdd<ContractInfo>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// Query position summary callback
    /// </summary>
    private void OnRspQryInvestorPosition(nint userData, ref InvestorPositionField positionData)
    {
        int errorCode = positionData.RspInfo.ErrorCode;
        bool isLast = positionData.RspInfo.IsLast;
        int requestId = positionData.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = positionData.RspInfo.ErrorMsg;
            _waitFor.AddWhole<List<PositionInfo>?>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        // Rows with an empty instrument ID or a Position of 0 or less are skipped, so flat
        // positions never appear in the result.
        if (!string.IsNullOrEmpty(positionData.InstrumentId) && positionData.Position > 0)
        {
            // When the symbol is not in ContractDict, contract is null and the converter receives
            // null.
            ContractDict.TryGetValue(positionData.InstrumentId, out var contract);
            var position = CtpconvertMac.ConvertToPositionInfo(positionData, contract);
            // The property pattern is false for a null contract, so the extra diagnostic line is
            // written only for known option contracts.
            if (contract is { ProductClass: ProductClass.Option })
            {
                LogInfo($"[对锁诊断] CTP原始持仓 symbol={positionData.InstrumentId} posiDir={positionData.PosiDirection} Position={positionData.Position} UseMargin={positionData.UseMargin:F2} PositionProfit={positionData.PositionProfit:F2} OpenCost={positionData.OpenCost:F2} => PosSide={position.PosSide} Margin={position.Margin:F2} Rolty={position.OptionInfo.Rolty:F2}");
            }
            _waitFor.StepAdd(requestId.ToString(), position);
        }

        if (isLast)
        {
            _waitFor.ComplateStepAdd<PositionInfo>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// Query entrust callback
    /// </summary>
    private void OnRspQryOrder(nint userData, ref OrderField orderData)
    {
        bool isLast = orderData.RspInfo.IsLast;
        int requestId = orderData.RspInfo.RequestId;
        int errorCode = orderData.RspInfo.ErrorCode;
        string errorMsg = orderData.RspInfo.ErrorMsg;
        string symbol = orderData.InstrumentId;

        // Every row is logged, including empty ones and the last one.
        LogInfo($"[OnRspQryOrder] RequestId={requestId}, InstrumentId='{symbol}', ErrorCode={errorCode}, IsLast={isLast}");

        if (errorCode != 0)
        {
            LogError($"[OnRspQryOrder] Query order error: RequestId={requestId}, ErrorCode={errorCode}, ErrorMsg={errorMsg}");
            // Unlike most query handlers here, an error is reported through ComplateStepAdd with
            // the native code and message, not through AddWhole.
            _waitFor.ComplateStepAdd<OrderInfo>(requestId.ToString(), errorCode, errorMsg);
            return;
        }

        // Rows with an empty instrument ID are not added, but their isLast flag is still honoured
        // below.
        if (!string.IsNullOrEmpty(symbol))
        {
            var orderInfo = CtpconvertMac.ConvertToOrderInfo(orderData);
            // History tagging matches OnRtnOrder, but no front/session filter applies to query
            // results.
            orderInfo.OrderSource = _historySessions.Contains(orderData.SessionId) ? OrderSource.History : OrderSource.Trade;
            _waitFor.StepAdd(requestId.ToString(), orderInfo);
        }

        if (isLast)
        {
            LogInfo($"[OnRspQryOrder] Query completed: RequestId={requestId}");
            _waitFor.ComplateStepAdd<OrderInfo>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// Query transaction details callback
    /// </summary>
    private void OnRspQryTrade(nint userData, ref TradeField tradeData)
    {
        int errorCode = tradeData.RspInfo.ErrorCode;
        bool isLast = tradeData.RspInfo.IsLast;
        int requestId = tradeData.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = tradeData.RspInfo.ErrorMsg;
            _waitFor.AddWhole<List<TransactionInfo>?>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        // Query results get only the converter's output; FillTradeInfo is called only for live
        // trade pushes in OnRtnTrade.
        if (!string.IsNullOrEmpty(tradeData.InstrumentId))
        {
            var tradeInfo = CtpconvertMac.ConvertToTransactionInfo(tradeData);
            _waitFor.StepAdd(requestId.ToString(), tradeInfo);
        }

        if (isLast)
        {
            _waitFor.ComplateStepAdd<TransactionInfo>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// Query fund account callback
    /// </summary>
    private void OnRspQryTradingAccount(nint userData, ref TradingAccountField accountData)
    {
        int errorCode = accountData.RspInfo.ErrorCode;
        int requestId = accountData.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = accountData.RspInfo.ErrorMsg;
            _waitFor.AddWhole<AssetInfo?>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        // This handler does not read isLast. Each row is handled on its own, and a result is
        // delivered only from a row that passes the checks below.
        AssetInfo? assetInfo = null;
        if (!string.IsNullOrEmpty(accountData.AccountId))
        {
            // _accountCache is replaced by every row with a non-empty AccountId, so after a
            // multi-currency reply it holds the last such row, whatever its currency.
            _accountCache = accountData;
            assetInfo = CtpconvertMac.ConvertToAssetInfo(accountData);
            
            // 设置币种信息
            if (Enum.TryParse<Currency>(accountData.CurrencyId, out var currency))
            {
                assetInfo.Currency = currency;
            }

            LogInfo($"Account query success - Balance: {accountData.Balance:F2}, Available: {accountData.Available:F2}");
        }


        // Only a CNY account row completes the request. Rows in other currencies update the cache
        // but deliver nothing from this handler.
        if (assetInfo != null && assetInfo != null && assetInfo.Currency == Currency.CNY)
        {
            _waitFor.AddWhole(requestId.ToString(), 0, "OK", assetInfo);
        }
    }

    /// <summary>
    /// Query position details callback (for position close association)
    /// </summary>
    private void OnRspQryInvestorPositionDetail(nint userData, ref InvestorPositionDetailField positionDetail)
    {
        int errorCode = positionDetail.RspInfo.ErrorCode;
        bool isLast = positionDetail.RspInfo.IsLast;
        int requestId = positionDetail.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = positionDetail.RspInfo.ErrorMsg;
            LogError($"Position detail query failed - ErrorCode: {errorCode}, ErrorMsg: {errorMsg}");
            // The error payload is a null List, so the caller gets the code and message with no
            // rows.
            _waitFor.AddWhole<List<InvestorPositionDetailField>>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        if (!string.IsNullOrEmpty(positionDetail.InstrumentId))
        {
            // For CZCE and INE rows, TimeFirstCloseVolume is recomputed as Volume + CloseVolume −
            // TimeFirstVolume before the row is added. For example, Volume 3, CloseVolume 2 and
            // TimeFirstVolume 4 give 1. Rows from other exchanges keep the native value.
            if (positionDetail.ExchangeId == Exchange_F.CZCE.ToString() ||
                positionDetail.ExchangeId == Exchange_F.INE.ToString())
            {
                positionDetail.TimeFirstCloseVolume = (positionDetail.Volume + positionDetail.CloseVolume) - positionDetail.TimeFirstVolume;
            }

            // The row that is added is the struct after the adjustment above.
            _waitFor.StepAdd(requestId.ToString(), positionDetail);
        }

        if (isLast)
        {
            _waitFor.ComplateStepAdd<InvestorPositionDetailField>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// Query combinations details callback (for get option combo relation with underlying)
    /// </summary>
    private void OnRspQryInvestorPositionCombineDetail(nint userData, nint pInvestorPositionCombineDetail,
        nint pRspInfo, int requestId, bool isLast)
    {
        // Like the trading-notice handler, this variant gets raw pointers. A zero pRspInfo means
        // no error check, and a non-zero error code ends the request before any row is marshalled.
        if (pRspInfo != IntPtr.Zero)
        {
            var rspInfo = Marshal.PtrToStructure<RspInfoField>(pRspInfo);
            if (rspInfo.ErrorCode != 0)
            {
                string errorMsg = rspInfo.ErrorMsg;
                _waitFor.AddWhole<List<InvestorPositionCombineDetailField>>(requestId.ToString(),
                    rspInfo.ErrorCode, errorMsg, null);
                return;
            }
        }

        // A zero detail pointer adds nothing but still lets isLast complete the request.
        if (pInvestorPositionCombineDetail != IntPtr.Zero)
        {
            var positionCombination =
                Marshal.PtrToStructure<InvestorPositionCombineDetailField>(
                    pInvestorPositionCombineDetail);
            _waitFor.StepAdd(requestId.ToString(), positionCombination);
        }

        if (isLast)
        {
            // Completion fires on isLast even if no combination rows were added.
            _waitFor.ComplateStepAdd<InvestorPositionCombineDetailField>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// Query contract margin rate callback
    /// </summary>
    private void OnRspQryInstrumentMarginRate(nint userData, ref InstrumentMarginRateField marginRate)
    {
        int errorCode = marginRate.RspInfo.ErrorCode;
        bool isLast = marginRate.RspInfo.IsLast;
        int requestId = marginRate.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = marginRate.RspInfo.ErrorMsg;
            LogError($"Margin rate query failed - ErrorCode: {errorCode}, ErrorMsg: {errorMsg}");
            _waitFor.AddWhole<ContractMargin>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        ContractMargin? marginInfo = null;
        string symbol = marginRate.InstrumentId;
        // A row with an empty instrument ID produces a null ContractMargin, which is still
        // delivered below.
        if (!string.IsNullOrEmpty(symbol))
        {
            marginInfo = new ContractMargin
            {
                Symbol = symbol,
                Exchange = ConvertHelper.GetExchange(marginRate.ExchangeId),
                LongMarginRatioByMoney = marginRate.LongMarginRatioByMoney,
                LongMarginRatioByVolume = marginRate.LongMarginRatioByVolume,
                ShortMarginRatioByMoney = marginRate.ShortMarginRatioByMoney,
                ShortMarginRatioByVolume = marginRate.ShortMarginRatioByVolume
            };
        }

        // A whole result is delivered on every response row, not only the last; isLast here only
        // controls the log line.
        _waitFor.AddWhole(requestId.ToString(), 0, "OK", marginInfo);

        if (isLast)
        {
            LogInfo("Margin rate query completed");
        }
    }

    /// <summary>
    /// Mirrors the margin-rate handler. It builds a ContractCommision from the open, close and
    /// close-today ratios, by money and by volume, and delivers it as a whole result on every row;
    /// an empty instrument ID yields null, and isLast only logs.
    /// </summary>
    private void OnRspQryInstrumentCommissionRate(nint userData, ref InstrumentCommissionRateField commissionRate)
    {
        int errorCode = commissionRate.RspInfo.ErrorCode;
        bool isLast = commissionRate.RspInfo.IsLast;
        int requestId = commissionRate.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = commissionRate.RspInfo.ErrorMsg;
            LogError($"Commission rate query failed - ErrorCode: {errorCode}, ErrorMsg: {errorMsg}");
            _waitFor.AddWhole<ContractCommision>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        ContractCommision? commisionInfo = null;
        string symbol = commissionRate.InstrumentId;
        if (!string.IsNullOrEmpty(symbol))
        {
            commisionInfo = new ContractCommision
            {
                Symbol = symbol,
                Exchange = ConvertHelper.GetExchange(commissionRate.ExchangeId),
                OpenRatioByMoney = commissionRate.OpenRatioByMoney,
                OpenRatioByVolume = commissionRate.OpenRatioByVolume,
                CloseRatioByMoney = commissionRate.CloseRatioByMoney,
                CloseRatioByVolume = commissionRate.CloseRatioByVolume,
                CloseTodayRatioByMoney = commissionRate.CloseTodayRatioByMoney,
                CloseTodayRatioByVolume = commissionRate.CloseTodayRatioByVolume,
            };
        }

        _waitFor.AddWhole(requestId.ToString(), 0, "OK", commisionInfo);

        if (isLast)
        {
            LogInfo($"Commission rate query completed");
        }
    }

    /// <summary>
    /// Order insertion error push callback
    /// </summary>
    private void OnErrRtnOrderInsert(nint userData, ref ErrOrderField errOrder)
    {
        string symbol = errOrder.InstrumentId;
        string orderRef = errOrder.OrderRef;
        string errorMsg = errOrder.ErrorMsg;

        LogError($"Order error push - Instrument: {symbol}, OrderRef: {orderRef}, ErrorCode: {errOrder.ErrorCode}, ErrorMsg: {errorMsg}");

        // A rejected insert becomes a synthetic Rejected order with zero filled and an empty
        // OrderID. Session and front come from this adapter's own fields, not from the error
        // record. The first-leg offset and hedge flag come from CtpconvertMac, and the second-leg
        // ones from CTPConvert.
        var errorOrder = new OrderInfo
        {
            Exchange = ConvertHelper.GetExchange(errOrder.ExchangeId),
            Symbol = symbol,
            Price = errOrder.LimitPrice,
            Quantity = errOrder.VolumeTotalOriginal,
            Filled = 0,
            Offset =CtpconvertMac.GetOffset(errOrder.CombOffsetFlag),
            LegSecondOffset = CTPConvert.GetLegSecondOffset(errOrder.CombOffsetFlag),
            OrderID = string.Empty,
            OrderSide = CtpconvertMac.GetOrderSide((EnumDirectionType)errOrder.Direction),
            OrderType = CtpconvertMac.GetOrderType((EnumOrderPriceTypeType)errOrder.OrderPriceType),
            Status = OrderStatus.Rejected,
            Note = errorMsg,
            SessionID = _sessionID.ToString(),
            FrontID = _frontID,
            OrderRef = orderRef,
            HedgeFlag = CtpconvertMac.GetHedgeFlag(errOrder.CombHedgeFlag),
            LegSecondHedgeFlag = CTPConvert.GetLegSecondHedgeFlag(errOrder.CombHedgeFlag)
        };
        // A request ID of 0 completes nothing, but the rejected order below still reaches
        // listeners.
        if (errOrder.RequestId != 0)
        {
            // The pending insert fails with -1 and the native message, the same shape
            // OnRspOrderInsert uses for failures.
            _waitFor.AddWhole<string?>(errOrder.RequestId.ToString(), -1, errorMsg, null);
        }

        // Listeners always see the rejection, whether or not a pending request was completed.
        OnOrderChanged?.Invoke(errorOrder);
    }

    /// <summary>
    /// Order cancel error push callback
    /// </summary>
    private void OnErrRtnOrderAction(nint userData, ref ErrOrderActionField errOrderAction)
    {
        string orderRef = errOrderAction.OrderRef;
        string errorMsg = errOrderAction.ErrorMsg;

        LogError($"Order cancellation error push - OrderRef: {orderRef}, ErrorCode: {errOrderAction.ErrorCode}, ErrorMsg: {errorMsg}");
        // The error code and message for the waiter come from RspInfo, while the request key comes
        // from the top-level RequestId field.
        ResponeWithNoData(errOrderAction.RspInfo, errOrderAction.RequestId);
    }

    /// <summary>
    /// 广播信息查询回调
    /// </summary>
    private void OnRspQryNotice(nint userData, ref NoticeField notice)
    {
        int errorCode = notice.RspInfo.ErrorCode;
        bool isLast = notice.RspInfo.IsLast;
        int requestId = notice.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = notice.RspInfo.ErrorMsg;
            LogError($"Notice query failed - ErrorCode: {errorCode}, ErrorMsg: {errorMsg}");
            // An error ends the request with a null list and the native code.
            _waitFor.AddWhole<List<string?>>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        string content = notice.Content;
        // Whitespace-only notice content is skipped; isLast still completes the request.
        if (!string.IsNullOrWhiteSpace(content))
        {
            _waitFor.StepAdd(requestId.ToString(), content);
        }

        if (isLast)
        {
            _waitFor.ComplateStepAdd<string?>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// 请求查询结算信息确认回调
    /// </summary>
    private void OnRspQrySettlementInfoConfirm(nint userData, ref SettlementInfoConfirmField confirmData)
    {
        int errorCode = confirmData.RspInfo.ErrorCode;
        int requestId = confirmData.RspInfo.RequestId;

        if (errorCode != 0)
        {
            var errormsg = confirmData.RspInfo.ErrorMsg;
            LogError($"Settlement confirmation query failed - ErrorCode: {errorCode}, ErrorMsg: {errormsg}");
            // The error payload is 0, an int, to match the int result type of the success path.
            _waitFor.AddWhole<int>(requestId.ToString(), errorCode, errormsg, 0);
            return;
        }
        // If either ConfirmDate or ConfirmTime is non-blank, the result is SettlementId clamped to
        // at least 0. If both are blank, the result is -1, so -1 means no confirmation record. For
        // example, ConfirmDate set with SettlementId −5 gives 0.
        int settlementID = (!string.IsNullOrWhiteSpace(confirmData.ConfirmDate) ||
             !string.IsNullOrWhiteSpace(confirmData.ConfirmTime)) ? Math.Max(0, confirmData.SettlementId) : -1;
        _waitFor.AddWhole(requestId.ToString(), 0, "OK", settlementID);
    }

    /// <summary>
    /// 请求查询结算信息回调
    /// </summary>
    private void OnRspQrySettlementInfo(nint userData, ref SettlementInfoField settlementInfo)
    {
        int errorCode = settlementInfo.RspInfo.ErrorCode;
        bool isLast = settlementInfo.RspInfo.IsLast;
        int requestId = settlementInfo.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = settlementInfo.RspInfo.ErrorMsg;
            LogError($"Settlement info query failed - ErrorCode: {errorCode}, ErrorMsg: {errorMsg}");
            _waitFor.AddWhole<List<string?>>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        // Settlement text arrives as raw byte chunks, one per row. Empty chunks are skipped, and
        // the chunks are passed on undecoded.
        byte[] content = settlementInfo.ContentBytes;
        if (content.Length > 0)
        {
            _waitFor.StepAdd(requestId.ToString(), content);
        }

        if (isLast)
        {
            // Completion is typed byte[]?, matching the chunks added with StepAdd.
            _waitFor.ComplateStepAdd<byte[]?>(requestId.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// 经纪公司交易参数查询回调
    /// </summary>
    private void OnRspQryBrokerTradingParams(nint userData, ref BrokerTradingParamsFieldMac tradingParams)
    {
        int errorCode = tradingParams.RspInfo.ErrorCode;
        int requestId = tradingParams.RspInfo.RequestId;
        if (errorCode != 0)
        {
            var msg = tradingParams.RspInfo.ErrorMsg;
            LogError($"Trading parameter query failed - ErrorCode: {errorCode}, ErrorMsg: {msg}");
            // Errors are reported with -1 rather than the native code; the native message is kept.
            _waitFor.AddWhole<BrokerTradingParams?>(requestId.ToString(), -1, msg, null);
            return;
        }
        // The ProfitAlgorithm.None initialiser is overwritten on the next line.
        var result = new BrokerTradingParams { ProfitAlgorithm = ProfitAlgorithm.None };

        // Only the algorithm field is read from the native parameters; it is cast to
        // EnumAlgorithmType and mapped.
        result.ProfitAlgorithm = CtpconvertMac.GetAlgorithmType((EnumAlgorithmType)tradingParams.Algorithm);
        _waitFor.AddWhole(requestId.ToString(), 0, "OK", result);
    }

    /// <summary>
    /// Only a transfer from this adapter's own session completes the pending request keyed by its
    /// RequestID: 0 on success, -1 with the message on failure. OnBankBrokerChanged fires for every
    /// such push, whatever its session.
    /// </summary>
    private void OnRtnFromBankToFutureByFuture(nint userData, ref RspTransferFieldNative transfer)
    {
        if (transfer.SessionID == _sessionID)
        {
            var errorMsg = transfer.ErrorMsg;
            if (transfer.ErrorID == 0)
            {
                _waitFor.AddWhole<object?>(transfer.RequestID.ToString(), 0, "OK", null);
            }
            else
            {
                _waitFor.AddWhole<object?>(transfer.RequestID.ToString(), -1, errorMsg, null);
            }
        }
        OnBankBrokerChanged?.Invoke();
    }

    /// <summary>
    /// Same handling as the bank-to-future push, for the opposite direction: the session filter
    /// applies only to completing the request, not to the change event.
    /// </summary>
    private void OnRtnFromFutureToBankByFuture(nint userData, ref RspTransferFieldNative transfer)
    {
        if (transfer.SessionID == _sessionID)
        {
            var errorMsg = transfer.ErrorMsg;
            if (transfer.ErrorID == 0)
            {
                _waitFor.AddWhole<object?>(transfer.RequestID.ToString(), 0, "OK", null);
            }
            else
            {
                _waitFor.AddWhole<object?>(transfer.RequestID.ToString(), -1, errorMsg, null);
            }
        }
        OnBankBrokerChanged?.Invoke();
    }

    /// <summary>
    /// No session filter applies. The result is keyed only by RequestID and carries BankFetchAmount
    /// on success, or 0 with -1 on failure.
    /// </summary>
    private void OnRtnQueryBankBalanceByFuture(nint userData, ref NotifyQueryAccountFieldNative queryAccount)
    {
        if (queryAccount.ErrorID == 0)
        {
            _waitFor.AddWhole<double>(queryAccount.RequestID.ToString(), 0, "OK", queryAccount.BankFetchAmount);
            return;
        }
        
        var errorMsg = queryAccount.ErrorMsg;
        _waitFor.AddWhole<double>(queryAccount.RequestID.ToString(), -1, errorMsg, 0d);
    }
    /// <summary>
    /// Transfers started from the bank side have no pending request here, so they only raise the
    /// change event.
    /// </summary>
    private void OnRtnFromFutureToBankByBank(nint userData, ref RspTransferFieldNative transfer)
    {
        OnBankBrokerChanged?.Invoke();
    }
    /// <summary>
    /// Like the future-to-bank variant, this only signals listeners.
    /// </summary>
    private void OnRtnFromBankToFutureByBank(nint userData, ref RspTransferFieldNative transfer)
    {
        OnBankBrokerChanged?.Invoke();
    }
    
    /// <summary>
    /// 投资者查询 - 获取开户日期等信息
    /// </summary>
    private void OnRspQryInvestor(nint userData, ref InvestorField investor)
    {
        int errorCode = investor.RspInfo.ErrorCode;
        int requestId = investor.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = investor.RspInfo.ErrorMsg;
            _waitFor.AddWhole<InvestorInfo?>(requestId.ToString(), errorCode, errorMsg, null);
            return;
        }

        InvestorInfo? investorInfo = null;
        string investorId = investor.InvestorId;
        // A blank investor ID leaves investorInfo null, and null is still delivered as a
        // successful result below.
        if (!string.IsNullOrWhiteSpace(investorId))
        {
            investorInfo = new InvestorInfo
            {
                InvestorID = investorId,
                InvestorName = investor.InvestorName
            };

            // 解析开户日期 (格式: yyyyMMdd)
            if (DateTime.TryParseExact(investor.OpenDate, "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out DateTime openDate))
            {
                investorInfo.OpenDate = openDate;
            }
        }

        _waitFor.AddWhole(requestId.ToString(), 0, "OK", investorInfo);
    }

    /// <summary>
    /// 转账流水查询回调
    /// </summary>
    private void OnRspQryTransferSerial(nint userData, ref TransferSerialField transferSerial)
    {
        int errorCode = transferSerial.RspInfo.ErrorCode;
        bool isLast = transferSerial.RspInfo.IsLast;
        int requestId = transferSerial.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = transferSerial.RspInfo.ErrorMsg;
            _waitFor.AddWhole<TransferSerial?>(requestId.ToString(), -1, errorMsg, null);
            return;
        }

        var info = new TransferSerial();

        // Trade codes are matched as literal strings. Two codes map to each transfer direction,
        // one to balance query, and any other code to None.
        switch (transferSerial.TradeCode)
        {
            case "102001":
            case "202001":
                info.TransferType = TransferType.BankToFuture;
                break;
            case "102002":
            case "202002":
                info.TransferType = TransferType.FutureToBank;
                break;
            case "204002":
                info.TransferType = TransferType.QueryBalance;
                break;
            default:
                info.TransferType = TransferType.None;
                break;
        }
        info.BankID = transferSerial.BankId;
        info.BankAccount = transferSerial.BankAccount;
        // The bank name is filled only if OnRspQryContractBank has already put this bank ID into
        // _bankDict; otherwise BankName stays unset.
        if (_bankDict.TryGetValue(info.BankID, out var bankName))
        {
            info.BankName = bankName;
        }
       
        info.TradeAmount = transferSerial.TradeAmount;
        // PlateSerial is numeric in the native record and is stored as its string form.
        info.PlateSerialID = transferSerial.PlateSerial.ToString();
        info.TradeTime = ConvertHelper.ConvertDateTime(transferSerial.TradeDate, transferSerial.TradeTime);
        // The row's own ErrorId decides the status, 0 meaning Success. The query itself succeeded,
        // so failed transfers are still returned as rows.
        info.EntrustStatus = transferSerial.ErrorId == 0 ? EntrustStatus.Success : EntrustStatus.Failed;
        info.ErrorNo = transferSerial.ErrorId;
        info.ErrorMsg = transferSerial.ErrorMsg;

        // Unlike most query handlers, every row is added without checking for empty fields.
        _waitFor.StepAdd(requestId.ToString(), info);

            if (isLast)
        {
            _waitFor.ComplateStepAdd<TransferSerial>(requestId.ToString(), 0, "OK");
        }
    }


    private void OnRspQryContractBank(nint userData, ref ContractBankField contractBank)
    {
        int errorCode = contractBank.RspInfo.ErrorCode;
        bool isLast = contractBank.RspInfo.IsLast;
        int requestId = contractBank.RspInfo.RequestId;

        if (errorCode != 0)
        {
            string errorMsg = contractBank.RspInfo.ErrorMsg;
            _waitFor.AddWhole<object?>(requestId.ToString(), -1, errorMsg, null);
            return;
        }

        var bankID = contractBank.BankId;
        // Blank IDs are skipped, and only the first name seen for each bank ID is kept; later
        // duplicates are ignored.
        if (!string.IsNullOrWhiteSpace(bankID) && !_bankDict.ContainsKey(bankID))
        {
            _bankDict.Add(bankID, contractBank.BankName);
        }
        if (isLast)
        {
            // The query completes with a null payload. The bank names reach callers only through
            // _bankDict, which the transfer-serial handler reads.
            _waitFor.AddWhole<object?>(requestId.ToString(), 0, "OK", null);
        }
    }

    #endregion
}
