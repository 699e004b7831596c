/*
 * Wraps the native CTP trader API for commission, margin and option fee queries, password changes,
 * bank-futures transfers and bank queries, option callback registration, option trade cost and
 * exercise orders. Most public methods validate input, sometimes take a lock, and pass a private
 * or public Req method to WaitForReqQry. Each Req method checks _traderHandle (and usually
 * _isStopped), fills a native field struct from AdapterCfg and the argument, and takes a fresh ID
 * from _requestID with Interlocked.Increment. It then calls the matching TraderApi_ function, and
 * blocks in _waitFor.WaitFor on that ID's string until the result arrives or the timeout passes.
 */
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Helpers;
using System.Collections.Concurrent;
using System.Text.Json;
using static GalvaRia.TradeAdapter.Ctp.CtpWrapper;
#pragma warning disable CS0169, CS0414, CS8632

namespace GalvaRia.TradeAdapter.Ctp
{
    public partial class CTPTradeAdapterMac : ITradeAdapter, IDisposable, ITradeCache, IContractCommision, IOptTradeAdapter
    {
        /// <summary>
        /// Null input returns -1 at once. Symbols that ConvertHelper classes as options go to
        /// GetOptionCommRate. All other symbols go to ReqContractCommission, and the result is
        /// copied into a new ContractCommision inside a one-element list.
        /// </summary>
        public ResultInfo<List<ContractCommision>> GetContractCommision(GetContractCommisionArg arg)
        {
            if (arg == null)
                return new ResultInfo<List<ContractCommision>>(-1, "参数为空");
            // GetOptionCommRate locks _commisionLock again on the same thread; C# Monitor locks
            // are reentrant, so the nested lock does not deadlock.
            lock (_commisionLock)
            {
                if (ConvertHelper.IsOptionSymbol(arg.Symbol))
                    return GetOptionCommRate(arg);
                var res = WaitForReqQry(ReqContractCommission, arg.Symbol);
                // A reply with ErrorNo 0 but no data falls through to the last return, giving a
                // success code with no list.
                if (res.ErrorNo == 0 && res.Data != null)
                {
                    var item = res.Data;
                    var commision = new ContractCommision
                    {
                        Symbol = arg.Symbol,
                        Exchange = item.Exchange,
                        OpenRatioByMoney = item.OpenRatioByMoney,
                        OpenRatioByVolume = item.OpenRatioByVolume,
                        CloseRatioByMoney = item.CloseRatioByMoney,
                        CloseRatioByVolume = item.CloseRatioByVolume,
                        CloseTodayRatioByMoney = item.CloseTodayRatioByMoney,
                        CloseTodayRatioByVolume = item.CloseTodayRatioByVolume
                    };
                    return new ResultInfo<List<ContractCommision>>(0, "OK", new List<ContractCommision> { commision });
                }
                return new ResultInfo<List<ContractCommision>>(res.ErrorNo, res.ErrorMsg);
            }
        }

        /// <summary>
        /// Reads only CommisionDict and sends no request. A blank or whitespace symbol returns
        /// every cached entry, a cached symbol returns a one-element list, and an uncached symbol
        /// returns null.
        /// </summary>
        public List<ContractCommision>? GetCacheCommision(GetContractCommisionArg arg)
        {
            if (string.IsNullOrWhiteSpace(arg.Symbol))
                return CommisionDict.Values.ToList();
            if (CommisionDict.ContainsKey(arg.Symbol))
                return new List<ContractCommision> { CommisionDict[arg.Symbol] };
            return null;
        }

        /// <summary>
        /// The guard returns code 1 when there is no handle or the adapter is stopped, so no native
        /// call is made in that state.
        /// </summary>
        private ResultInfo<ContractMargin> ReqContractMargin(GetContractMarginArg arg)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<ContractMargin>(1, "连接已断开或未初始化，请重新登录");

            // ExchangeId is sent only for exchanges other than CZCE. For example, arg.Exchange ==
            // CZCE sends "", and any other value sends its enum name.
            var field = new QryInstrumentMarginRateField
            {
                BrokerId = AdapterCfg.BrokerID,
                InvestorId = AdapterCfg.BrokerAccount,
                Reserve1 = "",
                ExchangeId = arg.Exchange != Exchange_F.CZCE ? arg.Exchange.ToString() : "",
                InvestUnitId = "",
                InstrumentId = arg.Symbol,
                HedgeFlag = (byte)CtpconvertMac.ToHedgeFlag(arg.HedgeFlag)
            };

            // The incremented value is both the native request ID and, as a string, the key
            // WaitFor listens on, so the two must stay the same number.
            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQryInstrumentMarginRate(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError<ContractMargin>(ret, "查询保证金率失败");
            // Waits up to 3000 ms, shorter than the 5000 ms used by the commission queries below.
            return _waitFor.WaitFor<ContractMargin>(reqID.ToString(), 3000, nameof(ReqContractMargin));
        }

        /// <summary>
        /// Queries one instrument's commission with an empty ExchangeId, so only the instrument ID
        /// selects the rate.
        /// </summary>
        private ResultInfo<ContractCommision> ReqContractCommission(string symbol)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<ContractCommision>(1, "连接已断开或未初始化，请重新登录");
            var field = new QryInstrumentCommissionRateField
            {
                BrokerId = AdapterCfg.BrokerID,
                InvestorId = AdapterCfg.BrokerAccount,
                Reserve1 = "",
                ExchangeId = "",
                InvestUnitId = "",
                InstrumentId = symbol
            };
            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQryInstrumentCommissionRate(_traderHandle, ref field, reqID);
            // A nonzero return means the native call rejected the request. ReqError wraps that
            // code, and no wait is started.
            if (ret != 0)
                return ReqError<ContractCommision>(ret, "调用查询手续费接口失败");
            var res = _waitFor.WaitFor<ContractCommision>(reqID.ToString(), 5000, nameof(ReqContractCommission));
            // The reply's Symbol is overwritten with the requested symbol, but only when the query
            // succeeded with data.
            if (res.ErrorNo == 0 && res.Data != null)
                res.Data.Symbol = symbol;
            return res;
        }

        /// <summary>
        /// 查询期权手续费率
        /// </summary>
        private ResultInfo<List<ContractCommision>> GetOptionCommRate(GetContractCommisionArg arg)
        {
            lock (_commisionLock)
            {
                var res = WaitForReqQry(ReqOptionInstrCommRate, arg);
                if (res.ErrorNo == 0 && res.Data != null)
                    return new ResultInfo<List<ContractCommision>>(0, "OK", new List<ContractCommision> { res.Data });
                return new ResultInfo<List<ContractCommision>>(res.ErrorNo, res.ErrorMsg);
            }
        }

        /// <summary>
        /// 查询期权手续费率
        /// </summary>
        public ResultInfo<ContractCommision> ReqOptionInstrCommRate(GetContractCommisionArg arg)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<ContractCommision>(1, "连接已断开或未初始化，请重新登录");

            var field = new QryOptionInstrCommRateField
            {
                BrokerId = AdapterCfg.BrokerID,
                InvestorId = AdapterCfg.BrokerAccount,
                Reserve1 = "",
                ExchangeId = "",
                InvestUnitId = "",
                InstrumentId = arg.Symbol
            };
            int reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQryOptionInstrCommRate(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError<ContractCommision>(ret, "调用查询行权接口失败");
            var res = _waitFor.WaitFor<ContractCommision>(reqID.ToString(), 5000, nameof(ReqOptionInstrCommRate));
            // This check tests for a non-null result with data, not ErrorNo, so Symbol is stamped
            // whenever data came back.
            if (res != null && res.Data != null)
                res.Data.Symbol = arg.Symbol;
            return res;
        }

        /// <summary>
        /// Sends no request and always returns success with an empty list.
        /// </summary>
        public ResultInfo<List<QueryCustomizedRateRsp>> GetCustomizedRate(GetCustomizedRateArg arg)
        { return new ResultInfo<List<QueryCustomizedRateRsp>>(0, "OK", new List<QueryCustomizedRateRsp>()); }

        /// <summary>
        /// Sends no request and always returns success.
        /// </summary>
        public ResultInfo SetCustomizedRate(SetCustomizedRateArg arg)
        { return new ResultInfo(0, "OK"); }

        // ========== 密码管理 ==========

        /// <summary>修改用户密码</summary>
        public ResultInfo ModifyUserPassword(ModifyPasswordArg arg)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo(1, "连接已断开或未初始化，请重新登录");

            var field = new UserPasswordUpdateField
            {
                BrokerId = AdapterCfg.BrokerID,
                UserId = AdapterCfg.BrokerAccount,
                OldPassword = arg.OldPassword,
                NewPassword = arg.NewPassword
            };

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqUserPasswordUpdate(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError(ret, "调用修改用户密码接口失败");

            var res = _waitFor.WaitFor<object>(reqID.ToString(), 5000);
            // On success the new password is written back into AdapterCfg, so the stored
            // configuration matches the account.
            if (res.ErrorNo == 0)
                AdapterCfg.Password = arg.NewPassword;
            return res;
        }

        /// <summary>修改资金账户密码</summary>
        public ResultInfo ModifyFundAccountPassword(ModifyPasswordArg arg)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo(1, "连接已断开或未初始化，请重新登录");

            var field = new TradingAccountPasswordUpdateField
            {
                BrokerId = AdapterCfg.BrokerID,
                AccountId = AdapterCfg.BrokerAccount,
                OldPassword = arg.OldPassword,
                NewPassword = arg.NewPassword,
                CurrencyId = "CNY"
            };

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqTradingAccountPasswordUpdate(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError(ret, "调用修改资金密码接口失败");

            return _waitFor.WaitFor<object>(reqID.ToString(), 5000);
        }

        // ========== 查询转账流水 ==========

        /// <summary>查询转账流水</summary>
        public ResultInfo<List<TransferSerial>> GetTransferSerial(GetTransferSerialArg arg)
        {
            var res = WaitForReqQry(ReqTransferSerial, arg);
            if (res.IsError)
                return new ResultInfo<List<TransferSerial>>(res.ErrorNo, res.ErrorMsg);
            res.Data = res.Data ?? new();
            res.Data = res.Data.OrderByDescending(a => a.TradeTime).ToList();
            return res;
        }

        /// <summary>查询签约银行</summary>
        public ResultInfo<List<ContractBank>> GetContractBanks()
        {
            var res = WaitForReqQry(ReqQryAccountregister, "");
            if (res.IsError)
                return new ResultInfo<List<ContractBank>>(res.ErrorNo, res.ErrorMsg);
            if (res.Data == null || res.Data.Count == 0)
                return new ResultInfo<List<ContractBank>>(-1, "未绑定银行卡");

            // When _bankDict holds no names, only a log line is written; the loop below then falls
            // back to the names in the reply.
            if (_bankDict.Count == 0)
                LogInfo("CTP mac skipped ReqQryContractBank because libctpwrapper InvokeRspQryContractBank is unstable.");

            var banks = new List<ContractBank>();
            foreach (var bank in res.Data)
            {
                // The name comes from _bankDict when it has the BankID. Otherwise an existing
                // BankName is kept, and a blank one is replaced by the BankID itself.
                if (_bankDict.TryGetValue(bank.BankID, out var bankName))
                    bank.BankName = bankName;
                else if (string.IsNullOrWhiteSpace(bank.BankName))
                    bank.BankName = bank.BankID;
                banks.Add(bank);
            }
            return new ResultInfo<List<ContractBank>>(0, "OK", banks);
        }

        /// <summary>银行账户转期货账户</summary>
        public ResultInfo ReqBankToBroker(BankBrokerTransferArg arg)
        {
            if (_traderHandle == IntPtr.Zero)
                return new ResultInfo(1, "连接已断开或未初始化，请重新登录");

            var reqID = Interlocked.Increment(ref _requestID);
            // The simple wrapper takes the strings and amount directly with _sessionID, instead of
            // a field struct.
            int ret = TraderApi_ReqFromBankToFutureByFutureSimple(
                _traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount,
                arg.BankID, arg.BankAccount, arg.BankPassword, arg.FundPassword,
                arg.TradeAmount, _sessionID, reqID);
            if (ret != 0)
                return ReqError(ret, "调用银行转期货接口失败");
            // Transfers wait up to 8000 ms, the longest timeout here.
            return _waitFor.WaitFor<object>(reqID.ToString(), 8000);
        }

        /// <summary>期货账户转银行账户</summary>
        public ResultInfo ReqBrokerToBank(BankBrokerTransferArg arg)
        {
            if (_traderHandle == IntPtr.Zero)
                return new ResultInfo(1, "连接已断开或未初始化，请重新登录");

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqFromFutureToBankByFutureSimple(
                _traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount,
                arg.BankID, arg.BankAccount, arg.BankPassword, arg.FundPassword,
                arg.TradeAmount, _sessionID, reqID);
            if (ret != 0)
                return ReqError(ret, "调用期货转银行接口失败");
            return _waitFor.WaitFor<object>(reqID.ToString(), 8000);
        }

        /// <summary>查询银行余额</summary>
        public ResultInfo<double> GetBankBalance(GetBankBalanceArg arg)
        {
            if (arg == null)
                return new ResultInfo<double>(-1, "参数为空");
                return WaitForReqQry(ReqBankBalance, arg);
        }

        /// <summary>
        /// Queries transfer records in CNY for the broker account.
        /// </summary>
        private ResultInfo<List<TransferSerial>> ReqTransferSerial(GetTransferSerialArg arg)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<List<TransferSerial>>(1, "连接已断开或未初始化，请重新登录");

            var field = new QryTransferSerialField
            {
                BrokerId = AdapterCfg.BrokerID,
                AccountId = AdapterCfg.BrokerAccount,
                BankId = string.IsNullOrWhiteSpace(arg.BankID) ? "" : arg.BankID,
                CurrencyId = "CNY"
            };

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQryTransferSerial(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError<List<TransferSerial>>(ret, "查询转账流水失败");
            // No timeout is given, so WaitFor's default applies.
            return _waitFor.WaitFor<List<TransferSerial>>(reqID.ToString());
        }

        /// <summary>查询签约银行</summary>
        private ResultInfo ReqContractBanks()
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<List<ContractBank>>(1, "连接已断开或未初始化，请重新登录");

            var field = new QryContractBankField
            {
                BrokerId = AdapterCfg.BrokerID,
                BankId = "",
                BankBrchId = ""
            };

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQryContractBank(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError<object>(ret, "调用查询签约银行接口失败");
            return _waitFor.WaitFor<object>(reqID.ToString());
        }

        /// <summary>
        /// An empty bankID, the default, asks for registrations with every bank; any other value
        /// limits the query to that bank.
        /// </summary>
        private ResultInfo<List<ContractBank>> ReqQryAccountregister(string bankID = "")
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<List<ContractBank>>(1, "连接已断开或未初始化，请重新登录");

            var field = new QryAccountregisterField
            {
                BrokerId = AdapterCfg.BrokerID,
                AccountId = AdapterCfg.BrokerAccount,
                BankId = string.IsNullOrWhiteSpace(bankID) ? "" : bankID,
                BankBranchId = "",
                CurrencyId = "CNY"
            };

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQryAccountregister(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError<List<ContractBank>>(ret, "查询银期签约关系失败");
            return _waitFor.WaitFor<List<ContractBank>>(reqID.ToString());
        }

        /// <summary>查询银行余额</summary>
        private ResultInfo<double> ReqBankBalance(GetBankBalanceArg arg)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<double>(1, "连接已断开或未初始化，请重新登录");

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQueryBankAccountMoneyByFutureSimple(
                _traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount,
                arg.BankID, arg.BankPassword, arg.FundPassword,
                _sessionID, reqID);
            if (ret != 0)
                return ReqError<double>(ret, "调用查询银行余额接口失败");
            return _waitFor.WaitFor<double>(reqID.ToString());
        }
        /// <summary>
        /// 注册期权相关回调
        /// </summary>
        public void RegisterOption()
        {
            if (_traderHandle == IntPtr.Zero)
            {
                LogError("RegisterOption: Trade API not initialized");
                return;
            }

            LogInfo("Registering option related callbacks...");
            // 行权
            _rtnExecOrderCallback = new OnRtnExecOrderCallback(OnRtnExecOrder);
            TraderApi_SetOnRtnExecOrder(_traderHandle, _rtnExecOrderCallback, IntPtr.Zero);

            _rspExecOrderInsertCallback = new OnRspExecOrderInsertCallback(OnRspExecOrderInsert);
            TraderApi_SetOnRspExecOrderInsert(_traderHandle, _rspExecOrderInsertCallback, IntPtr.Zero);

            _rspExecOrderActionCallback = new OnRspExecOrderActionCallback(OnRspExecOrderAction);
            TraderApi_SetOnRspExecOrderAction(_traderHandle, _rspExecOrderActionCallback, IntPtr.Zero);

            _errRtnExecOrderInsertCallback = new OnErrRtnExecOrderInsertCallback(OnErrRtnExecOrderInsert);
            TraderApi_SetOnErrRtnExecOrderInsert(_traderHandle, _errRtnExecOrderInsertCallback, IntPtr.Zero);

            _rspQryExecOrderCallback = new OnRspQryExecOrderCallback(OnRspQryExecOrder);
            TraderApi_SetOnRspQryExecOrder(_traderHandle, _rspQryExecOrderCallback, IntPtr.Zero);

            // 期权手续费相关
            _rspQryOptionInstrTradeCostCallback = new OnRspQryOptionInstrTradeCostCallback(OnRspQryOptionInstrTradeCost);
            TraderApi_SetOnRspQryOptionInstrTradeCost(_traderHandle, _rspQryOptionInstrTradeCostCallback, IntPtr.Zero);

            _rspQryOptionInstrCommRateCallback = new OnRspQryOptionInstrCommRateCallback(OnRspQryOptionInstrCommRate);
            TraderApi_SetOnRspQryOptionInstrCommRate(_traderHandle, _rspQryOptionInstrCommRateCallback, IntPtr.Zero);
            // The remaining handlers cover for-quote insert replies, errors, queries and returns.
            _rspForQuoteInsertCallback = new OnRspForQuoteInsertCallback(OnRspForQuoteInsert);
            TraderApi_SetOnRspForQuoteInsert(_traderHandle, _rspForQuoteInsertCallback, IntPtr.Zero);

            _errRtnForQuoteInsertCallback = new OnErrRtnForQuoteInsertCallback(OnErrRtnForQuoteInsert);
            TraderApi_SetOnErrRtnForQuoteInsert(_traderHandle, _errRtnForQuoteInsertCallback, IntPtr.Zero);

            _rspQryForQuoteCallback = new OnRspQryForQuoteCallback(OnRspQryForQuote);
            TraderApi_SetOnRspQryForQuote(_traderHandle, _rspQryForQuoteCallback, IntPtr.Zero);

            _rtnForQuoteRspCallback = new OnRtnForQuoteRspCallback(OnRtnForQuoteRsp);
            TraderApi_SetOnRtnForQuoteRsp(_traderHandle, _rtnForQuoteRspCallback, IntPtr.Zero);
        }

        #region 期权交易成本

        /// <summary>
        /// 获取期权交易成本（用户接口）
        /// </summary>
        public ResultInfo<List<OptionTradeCost>> GetOptionTradeCost(GetOptionTradeCostArg arg)
        {
            if (arg == null) return new ResultInfo<List<OptionTradeCost>>(-1, "参数为空");
            lock (_optionMarginLock)
            {
                return WaitForReqQry(ReqOptionInstrTradeCost, arg);
            }
        }

        /// <summary>
        /// 内部请求期权交易成本
        /// </summary>
        public ResultInfo<List<OptionTradeCost>> ReqOptionInstrTradeCost(GetOptionTradeCostArg arg)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<List<OptionTradeCost>>(1, "连接已断开或未初始化，请重新登录");

            var field = new QryOptionInstrTradeCostField
            {
                BrokerId = AdapterCfg.BrokerID,
                InvestorId = AdapterCfg.BrokerAccount,
                Reserve1 = "",
                ExchangeId = "",
                InvestUnitId = "",
                InstrumentId = arg.Symbol,
                HedgeFlag = (byte)CtpconvertMac.ToHedgeFlag(arg.HedgeFlag),
                InputPrice = arg.InputPrice,
                UnderlyingPrice = 0
            };

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQryOptionInstrTradeCost(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError<List<OptionTradeCost>>(ret, "调用查询期权交易成本接口失败");

            return _waitFor.WaitFor<List<OptionTradeCost>>(reqID.ToString(), 5000,nameof(ReqOptionInstrTradeCost));
        }
        #endregion

        #region 期权交易

        /// <summary>
        /// Submits an exercise order, returning the handle/stop guard error first.
        /// </summary>
        public ResultInfo<string> SendExecOrder(SendExecOrderArg arg)
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<string>(1, "连接已断开或未初始化，请重新登录");

            // The ID is taken before the field is built because the same value goes into
            // RequestId, into the native call and into the wait key.
            var reqID = Interlocked.Increment(ref _requestID);
            var field = new InputExecOrderField
            {
                BrokerId = AdapterCfg.BrokerID,
                InvestorId = AdapterCfg.BrokerAccount,
                UserId = AdapterCfg.BrokerAccount,
                InstrumentId = arg.Symbol,
                ExchangeId = arg.Exchange.ToString(),
                Volume = arg.Quantity,
                ExecOrderRef = (++_orderRef).ToString(),
                RequestId = reqID,
                OffsetFlag = (byte)CtpconvertMac.ToOffset(arg.Offset),
                HedgeFlag = (byte)CtpconvertMac.ToHedgeFlag(arg.HedgeFlag),
                ActionType = (byte)CtpconvertMac.ToActionType(arg.ActionType),
                PosiDirection = (byte)CtpconvertMac.ToPosSide(arg.PosSide),
                ReservePositionFlag = 0x30,
                CloseFlag = arg.AutoClose ? (byte)'0' : (byte)'1',
                AccountId = AdapterCfg.BrokerAccount,
                CurrencyId = "CNY",
                Reserve1 = "",
                BusinessUnit = "",
                InvestUnitId = "",
                ClientId = "",
                Reserve2 = "",
                MacAddress = "",
                IpAddress = ""
            };

            // A nonzero return skips the cache and returns the error.
            int ret = TraderApi_ReqExecOrderInsert(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError<string>(ret, "调用行权接口失败");

            // The sent field is stored in _execOrderInsertCache under its request ID, but only
            // after the native call accepted it.
            _execOrderInsertCache[reqID] = field;
            // Waits only 1000 ms, far shorter than the queries, and passes an extra true flag to
            // WaitFor.
            return _waitFor.WaitFor<string>(reqID.ToString(), 1000,nameof(SendExecOrder), true);
        }

        /// <summary>查询行权信息</summary>
        public ResultInfo<List<ExecOrderInfo>> GetExecOrder()
        {
            // Uses the parameterless form of WaitForReqQry because ReqExecOrder takes no argument.
            return WaitForReqQry(ReqExecOrder);
        }

        private ResultInfo<List<ExecOrderInfo>> ReqExecOrder()
        {
            if (_traderHandle == IntPtr.Zero || _isStopped)
                return new ResultInfo<List<ExecOrderInfo>>(1, "连接已断开或未初始化，请重新登录");

            // Every filter is empty, so the query asks for all exercise orders of the investor.
            var field = new QryExecOrderField
            {
                BrokerId = AdapterCfg.BrokerID,
                InvestorId = AdapterCfg.BrokerAccount,
                Reserve1 = "",
                ExchangeId = "",
                ExecOrderSysId = "",
                InsertTimeStart = "",
                InsertTimeEnd = "",
                InstrumentId = ""
            };

            var reqID = Interlocked.Increment(ref _requestID);
            int ret = TraderApi_ReqQryExecOrder(_traderHandle, ref field, reqID);
            if (ret != 0)
                return ReqError<List<ExecOrderInfo>>(ret, "调用查询行权接口失败");
            // Waits up to 5000 ms for the list.
            return _waitFor.WaitFor<List<ExecOrderInfo>>(reqID.ToString(), 5000, nameof(ReqExecOrder));
        }

        #endregion
    }

}
