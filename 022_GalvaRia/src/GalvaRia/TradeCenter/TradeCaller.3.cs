/*
 * Holds the private helpers, caches and nested closure classes behind the trade caller. Exchange
 * order returns go to an optional reporter service. APM counts, time costs, failures and throttled
 * disconnect events are recorded under the broker account's company, counter and account suffix. A
 * query result that signals disconnection triggers a logout and an asynchronous notification. The
 * nested classes capture arguments for adapter calls. The margin and commission queries resolve
 * "TAS" symbols through their base contract, store successful results in the shared concurrent
 * caches, and feed failures to the matching circuit breaker.
 */
using System.Collections.Concurrent;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.TradeAdapter;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter
{
    public partial class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, IDisposable
    {
        #region 私有方法
        /// <summary>
        /// Returns the last four characters of the account ID, or the whole ID when it is four
        /// characters or shorter. For example "12345678" gives "5678" and "123" stays "123". A null
        /// account or a null ID gives an empty string.
        /// </summary>
        private static string GetAccountSuffix(BrokerAccount? account)
        {
            string accountId = account?.AccountID ?? string.Empty;
            // The test is strictly greater than four, so an ID of exactly four characters is
            // returned whole rather than cut.
            if (accountId.Length > 4)
            {
                return accountId.Substring(accountId.Length - 4, 4);
            }

            return accountId;
        }

        /// <summary>
        /// Only orders whose source is Exchange are reported. If no reporter service is registered,
        /// TryGetService yields null and nothing is sent. Any exception from the reporter is caught
        /// and logged, so a failed report never propagates into order-return handling.
        /// </summary>
        private void ReportOrderReturn(OrderInfo order)
        {
            if (order.OrderSource != OrderSource.Exchange)
            {
                return;
            }
            try
            {
                ServiceLocator.TryGetService<ITradeOrderReportReporter>()?.ReportOrderChanged(GetAccountSuffix(BrokerAccount), order.Symbol, GetProductClassName(order.ProductClass));
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message or stack trace.
                LogHelper.Trade.LogWarn("[TradeCaller] 委托回报 CBAS 上报失败: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Maps the product class to the Chinese label the reporter receives. Both Options and
        /// OptionsRiskManagement share the option label, and every other value falls through to the
        /// unknown label.
        /// </summary>
        private static string GetProductClassName(GalvaRia.Model.ProductClass productClass)
        {
            return productClass switch
            {
                GalvaRia.Model.ProductClass.Futures => "期货",
                GalvaRia.Model.ProductClass.Options or GalvaRia.Model.ProductClass.OptionsRiskManagement => "期权",
                GalvaRia.Model.ProductClass.SPD => "套利",
                _ => "未知",
            };
        }

        /// <summary>
        /// The four outputs are set to empty strings before any lookup, so callers see defined
        /// values even when this returns false. It returns false when either the company or the
        /// counter cannot be found for the broker account. Null company or counter names become
        /// empty strings, and the counter type is written as its enum text.
        /// </summary>
        private bool TryGetAccountInfo(out string companyName, out string counterName, out string counterType, out string accountSuffix)
        {
            companyName = string.Empty;
            counterName = string.Empty;
            counterType = string.Empty;
            accountSuffix = string.Empty;
            ICompany? company = CompanyCollection.GetCompany(this.BrokerAccount);
            Counter counter = CompanyCollection.GetCounter(this.BrokerAccount);
            if (company == null || counter == null)
            {
                return false;
            }
            companyName = company.CompanyName ?? string.Empty;
            counterName = counter.CounterName ?? string.Empty;
            counterType = counter.CounterType.ToString();
            accountSuffix = GetAccountSuffix(this.BrokerAccount);
            return true;
        }

        /// <summary>
        /// This method and the two Record methods below share one pattern. When account info cannot
        /// be resolved they record nothing and raise no error.
        /// </summary>
        private void RecordBusinessCount(BusinessType businessType)
        {
            string companyName;
            string counterName;
            string counterType;
            string accountSuffix;
            if (this.TryGetAccountInfo(out companyName, out counterName, out counterType, out accountSuffix))
            {
                APMTradeBusiness.AddCount(companyName, counterName, counterType, accountSuffix, businessType);
            }
        }

        private void RecordTimeCost(BusinessType businessType, long elapsed)
        {
            string companyName;
            string counterName;
            string counterType;
            string accountSuffix;
            if (this.TryGetAccountInfo(out companyName, out counterName, out counterType, out accountSuffix))
            {
                // Clamps the elapsed value to int range before the APM call. For example
                // 3,000,000,000 exceeds int.MaxValue and is recorded as 2,147,483,647, while 1500
                // passes through as 1500. Values below int.MinValue are not clamped by this
                // expression.
                APMTradeBusiness.AddTimeCost((int)((elapsed <= int.MaxValue) ? elapsed : int.MaxValue), companyName, counterName, counterType, accountSuffix, businessType);
            }
        }

        private void RecordFailure(BusinessType businessType, int errorNo, string errorMsg)
        {
            string companyName;
            string counterName;
            string counterType;
            string accountSuffix;
            if (this.TryGetAccountInfo(out companyName, out counterName, out counterType, out accountSuffix))
            {
                APMTradeBusiness.AddFailed(companyName, counterName, counterType, accountSuffix, businessType, errorNo, errorMsg);
            }
        }

        /// <summary>
        /// The result is typed as object so any adapter return value can be passed in. Only a
        /// ResultInfo whose IsError is set records a failure, with its error number and message,
        /// and anything else is ignored.
        /// </summary>
        private void RecordResultError(object result, BusinessType businessType)
        {
            if (result is ResultInfo resultInfo && resultInfo.IsError)
            {
                this.RecordFailure(businessType, resultInfo.ErrorNo, resultInfo.ErrorMsg);
            }
        }

        /// <summary>
        /// Records a disconnect only when TryBeginDisconnect grants it, so repeated disconnect
        /// signals within the throttle window produce one APM entry. The label is company name, a
        /// hyphen, then counter name. Missing parts become empty, so with neither found the label
        /// is just "-".
        /// </summary>
        private void LogDisconnect()
        {
            if (!TryBeginDisconnect())
            {
                return;
            }
            ICompany? company = CompanyCollection.GetCompany(this.BrokerAccount);
            Counter? counter = CompanyCollection.GetCounter(this.BrokerAccount);
            string? companyName;
            if (company == null)
            {
                companyName = null;
            }
            else
            {
                companyName = company.CompanyName;
            }
            if (companyName == null)
            {
                companyName = string.Empty;
            }
            APMTradeBusiness.AddDisconnect(companyName + "-" + (counter?.CounterName ?? string.Empty), GetAccountSuffix(this.BrokerAccount));
        }

        /// <summary>
        /// Implements the throttle with lastActivityTicks, a millisecond stamp from
        /// Environment.TickCount64. A stamp of zero means none has been taken yet, so the first
        /// call always proceeds to the exchange. Otherwise it refuses while fewer than
        /// DisconnectThrottleMs milliseconds have passed since the stamp.
        /// </summary>
        private bool TryBeginDisconnect()
        {
            long result = Environment.TickCount64;
            long num = Interlocked.Read(ref lastActivityTicks);
            if (num != 0 && result - num < DisconnectThrottleMs)
            {
                return false;
            }
            // The compare-exchange stores the new stamp only if no other thread changed it since
            // the read. When two threads race past the time check, only the one whose expected
            // value still matches gets true, and the other gets false and records nothing.
            long num2 = Interlocked.CompareExchange(ref lastActivityTicks, result, num);
            return num2 == num;
        }

        /// <summary>
        /// Runs the action synchronously on the calling thread and lets any exception reach the
        /// caller.
        /// </summary>
        private void InvokeBusinessAction(BusinessType businessType, Action action)
        {
            action();
        }

        /// <summary>
        /// Results that are not ResultInfo are ignored. Error number 1 is treated as a disconnect,
        /// and every other error number leaves the connection alone.
        /// </summary>
        private void HandleQueryDisconnect(object result, BusinessType businessType)
        {
            if (result is not ResultInfo resultInfo)
            {
                return;
            }

            if (resultInfo.ErrorNo == 1)
            {
                // When ConnectStatus is 2, which the warning text calls reconnecting, the
                // disconnect result only produces a log line and the account is not logged out or
                // removed.
                if (this.ConnectStatus == 2)
                {
                    LogHelper.Trade.LogWarn($"{this.BrokerAccount} query returned disconnected while reconnecting, skip remove. businessType={businessType}, errorMsg={resultInfo.ErrorMsg}");
                    return;
                }

                // Logout runs first on the calling thread, then the notification is queued to the
                // thread pool, so the query caller is not blocked by whatever the notifier does.
                TradeCallerManager.Instance.Logout(this.BrokerAccount, false);
                Task.Run(new Action(NotifyDisconnected));
            }
        }

        private void NotifyDisconnected()
        {
            // Nothing happens when no notifier is set. The message passed tells the user that
            // trading has disconnected and they must log in again.
            this.disconnectNotifier?.Invoke(this.BrokerAccount, TradeErrorType.LoginStatus, "交易已断开，请重新登录");
        }
        #endregion
        #region 基础数据
        /// <summary>
        /// Each cache accepts concurrent access. ContractMarginQuery writes margin entries under
        /// the symbol with the hedge flag's text appended, and OptionCostCacher does the same for
        /// option costs. CommissionQuery writes commission entries under the bare symbol.
        /// </summary>
        private ConcurrentDictionary<string, ContractMargin> contractMarginCache = new ConcurrentDictionary<string, ContractMargin>();
        private ConcurrentDictionary<string, ContractCommision> contractCommissionCache = new ConcurrentDictionary<string, ContractCommision>();
        private ConcurrentDictionary<string, OptionTradeCost> optionTradeCostCache = new ConcurrentDictionary<string, OptionTradeCost>();

        // 合约代码/合约状态
        private ConcurrentDictionary<string, TradeStatus> contractStatuses = new ConcurrentDictionary<string, TradeStatus>();

        /// <summary>
        /// One breaker per base-data query. The margin and commission query helpers below call
        /// SetErrorCount whenever the adapter returns a nonzero error number.
        /// </summary>
        private CircuitBreaker contractMarginBreaker = new CircuitBreaker(1000, 3, 3000);
        private CircuitBreaker optionTradeCostBreaker = new CircuitBreaker(1000, 3, 3000);
        private CircuitBreaker contractCommissionBreaker = new CircuitBreaker(1000, 3, 3000);

        /// <summary>
        /// Separate lock objects per concern. Of these, only marginLock is taken in the code here,
        /// and it wraps the whole margin query from adapter check to cache write.
        /// </summary>
        private readonly object tradeStatusLock = new object();
        private readonly object orderReportLock = new object();
        private readonly object accountLock = new object();
        private readonly object connectLock = new object();
        private readonly object commissionLock = new object();
        private readonly object optionCostLock = new object();
        private readonly object marginLock = new object();
        private readonly object pendingCountLock = new object();
        private readonly object callbackLock = new object();
        #endregion
        #region 交易相关
        /// <summary>
        /// Overwrites any product class the caller set with the one derived from symbol and
        /// exchange, and stamps the order with this caller's broker account.
        /// </summary>
        private void PrepareOrder(OrderInfo order)
        {
            order.ProductClass = new Code_F(order.Symbol, order.Exchange).ProductClass;
            order.BrokerAccount = this.BrokerAccount;
        }

        /// <summary>
        /// Forwards the order argument to SendOrder2 and returns its result as is.
        /// </summary>
        private ResultInfo<string> SendOrder3(ITradeAdapter adapter, SendOrderArg orderArg)
        {
            return this.SendOrder2(orderArg);
        }
        #endregion

        /// <summary>
        /// Each adapter operation is paired with an account-exited result carrying error number -1
        /// and the message "账号已退出". Data is null, or 0.0 for the bank balance. The static delegate
        /// slots have the same shapes as these methods and can hold them as reusable delegates
        /// bound to Default.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            public static Func<string>? LogFilePathGetter;
            public static Func<ITradeAdapter, ResultInfo>? InitCall;
            public static Func<ResultInfo>? AccountExitedCall;
            public static Func<ITradeAdapter, GetContractArg, ResultInfo<List<ContractInfo>>>? ContractInfoCall;
            public static Func<ResultInfo<List<ContractInfo>>>? ContractInfoExitedCall;
            public static Func<ITradeAdapter, GetCustomizedRateArg, ResultInfo<List<QueryCustomizedRateRsp>>>? CustomizedRateCall;
            public static Func<ResultInfo<List<QueryCustomizedRateRsp>>>? CustomizedRateExitedCall;
            public static Func<ITradeAdapter, SetCustomizedRateArg, ResultInfo>? SetCustomizedRateCall;
            public static Func<ResultInfo>? SetCustomizedRateExitedCall;
            public static Action<PositionInfo>? PositionProductClassSetter;
            public static Predicate<PositionDetail>? PositionVolumePredicate;
            public static Action<PositionDetail>? PositionDetailProductClassSetter;
            public static Action<TransactionInfo>? TransactionProductClassSetter;
            public static Func<ITradeAdapter, ResultInfo<List<string>>>? NoticeInfoCall;
            public static Func<ResultInfo<List<string>>>? NoticeInfoExitedCall;
            public static Func<ITradeAdapter, GetSettlementInfoArg, ResultInfo<string>>? SettlementInfoCall;
            public static Func<ResultInfo<string>>? SettlementInfoExitedCall;
            public static Func<ITradeAdapter, GetBankBalanceArg, ResultInfo<double>>? BankBalanceCall;
            public static Func<ResultInfo<double>>? BankBalanceExitedCall;
            public static Func<ITradeAdapter, ResultInfo<List<ContractBank>>>? ContractBanksCall;
            public static Func<ResultInfo<List<ContractBank>>>? ContractBanksExitedCall;
            public static Func<ITradeAdapter, GetTransferSerialArg, ResultInfo<List<TransferSerial>>>? TransferSerialCall;
            public static Func<ResultInfo<List<TransferSerial>>>? TransferSerialExitedCall;
            public static Func<ITradeAdapter, ModifyPasswordArg, ResultInfo>? FundPasswordModifyCall;
            public static Func<ResultInfo>? FundPasswordModifyExitedCall;
            public static Func<ITradeAdapter, ModifyPasswordArg, ResultInfo>? UserPasswordModifyCall;
            public static Func<ResultInfo>? UserPasswordModifyExitedCall;
            public static Func<ITradeAdapter, BankBrokerTransferArg, ResultInfo>? BankToBrokerCall;
            public static Func<ResultInfo>? BankToBrokerExitedCall;
            public static Func<ITradeAdapter, BankBrokerTransferArg, ResultInfo>? BrokerToBankCall;
            public static Func<ResultInfo>? BrokerToBankExitedCall;
            public static Func<ResultInfo<string>>? GenericStringExitedCall;
            public static Func<ITradeAdapter, CancelOrderArg, ResultInfo>? CancelOrderCall;
            public static Func<ResultInfo>? CancelOrderExitedCall;
            public static Func<ITradeAdapter, ResultInfo<CFMMCTradingAccount>>? CfmmcTokenCall;
            public static Func<ResultInfo<CFMMCTradingAccount>>? CfmmcTokenExitedCall;
            /// <summary>
            /// The single shared instance whose methods the static delegate slots can be bound to.
            /// </summary>
            public static readonly DelegateCache Default = new DelegateCache();

            internal string GetLogFilePath()
            {
                return LogManager.LogFilePath;
            }

            /// <summary>
            /// A thin wrapper: each adapter call method in this class forwards its argument
            /// directly and returns the adapter's result unchanged.
            /// </summary>
            internal ResultInfo InitAdapter(ITradeAdapter adapter)
            {
                return adapter.Init();
            }

            internal ResultInfo AccountExitedResult()
            {
                return new ResultInfo(-1, "账号已退出");
            }

            internal ResultInfo<List<ContractInfo>> GetContractInfo2(ITradeAdapter adapter, GetContractArg contractArg)
            {
                return adapter.GetContractInfo(contractArg);
            }

            internal ResultInfo<List<ContractInfo>> AccountExitedContractInfoResult()
            {
                return new ResultInfo<List<ContractInfo>>(-1, "账号已退出", null);
            }

            internal ResultInfo<List<QueryCustomizedRateRsp>> GetCustomizedRate2(ITradeAdapter adapter, GetCustomizedRateArg rateArg)
            {
                return adapter.GetCustomizedRate(rateArg);
            }

            internal ResultInfo<List<QueryCustomizedRateRsp>> AccountExitedCustomizedRateResult()
            {
                return new ResultInfo<List<QueryCustomizedRateRsp>>(-1, "账号已退出", null);
            }

            internal ResultInfo SetCustomizedRate2(ITradeAdapter adapter, SetCustomizedRateArg rateArg)
            {
                return adapter.SetCustomizedRate(rateArg);
            }

            internal ResultInfo AccountExitedSetRateResult()
            {
                return new ResultInfo(-1, "账号已退出");
            }

            /// <summary>
            /// This method and the two product-class setters below recompute the product class from
            /// symbol and exchange through Code_F, the same rule PrepareOrder applies to orders.
            /// </summary>
            internal void SetPositionProductClass(PositionInfo position)
            {
                position.ProductClass = new Code_F(position.Symbol, position.Exchange).ProductClass;
            }

            /// <summary>
            /// The test is strictly positive, so details with zero volume are treated like negative
            /// ones and fail the predicate.
            /// </summary>
            internal bool HasPositiveVolume(PositionDetail detail)
            {
                return detail.Volume > 0;
            }

            internal void SetPositionDetailProductClass(PositionDetail detail)
            {
                detail.ProductClass = new Code_F(detail.Symbol, detail.Exchange).ProductClass;
            }

            internal void SetTransactionProductClass(TransactionInfo transaction)
            {
                transaction.ProductClass = new Code_F(transaction.Symbol, transaction.Exchange).ProductClass;
            }

            internal ResultInfo<List<string>> QueryNoticeInfo(ITradeAdapter adapter)
            {
                return adapter.GetNoticeInfo();
            }

            internal ResultInfo<List<string>> AccountExitedNoticeResult()
            {
                return new ResultInfo<List<string>>(-1, "账号已退出", null);
            }

            internal ResultInfo<string> QuerySettlementInfo(ITradeAdapter adapter, GetSettlementInfoArg settlementArg)
            {
                return adapter.GetSettlementInfo(settlementArg);
            }

            internal ResultInfo<string> AccountExitedSettlementResult()
            {
                return new ResultInfo<string>(-1, "账号已退出", null);
            }

            internal ResultInfo<double> QueryBankBalance(ITradeAdapter adapter, GetBankBalanceArg balanceArg)
            {
                return adapter.GetBankBalance(balanceArg);
            }

            /// <summary>
            /// Uses 0.0 instead of null as the data because the result's payload is a double.
            /// </summary>
            internal ResultInfo<double> AccountExitedBankBalanceResult()
            {
                return new ResultInfo<double>(-1, "账号已退出", 0.0);
            }

            internal ResultInfo<List<ContractBank>> QueryContractBanks(ITradeAdapter adapter)
            {
                return adapter.GetContractBanks();
            }

            internal ResultInfo<List<ContractBank>> AccountExitedContractBanksResult()
            {
                return new ResultInfo<List<ContractBank>>(-1, "账号已退出", null);
            }

            internal ResultInfo<List<TransferSerial>> QueryTransferSerial(ITradeAdapter adapter, GetTransferSerialArg serialArg)
            {
                return adapter.GetTransferSerial(serialArg);
            }

            internal ResultInfo<List<TransferSerial>> AccountExitedTransferSerialResult()
            {
                return new ResultInfo<List<TransferSerial>>(-1, "账号已退出", null);
            }

            internal ResultInfo ModifyFundPassword(ITradeAdapter adapter, ModifyPasswordArg passwordArg)
            {
                return adapter.ModifyFundAccountPassword(passwordArg);
            }

            internal ResultInfo AccountExitedFundPasswordResult()
            {
                return new ResultInfo(-1, "账号已退出");
            }

            internal ResultInfo ModifyUserPassword2(ITradeAdapter adapter, ModifyPasswordArg passwordArg)
            {
                return adapter.ModifyUserPassword(passwordArg);
            }

            internal ResultInfo AccountExitedUserPasswordResult()
            {
                return new ResultInfo(-1, "账号已退出");
            }

            internal ResultInfo TransferBankToBroker(ITradeAdapter adapter, BankBrokerTransferArg transferArg)
            {
                return adapter.ReqBankToBroker(transferArg);
            }

            internal ResultInfo AccountExitedBankToBrokerResult()
            {
                return new ResultInfo(-1, "账号已退出");
            }

            internal ResultInfo TransferBrokerToBank(ITradeAdapter adapter, BankBrokerTransferArg transferArg)
            {
                return adapter.ReqBrokerToBank(transferArg);
            }

            internal ResultInfo AccountExitedBrokerToBankResult()
            {
                return new ResultInfo(-1, "账号已退出");
            }

            /// <summary>
            /// One account-exited result for any operation returning a string payload, not tied to
            /// a single adapter call.
            /// </summary>
            internal ResultInfo<string> AccountExitedStringResult()
            {
                return new ResultInfo<string>(-1, "账号已退出", null);
            }

            internal ResultInfo CancelOrderRequest(ITradeAdapter adapter, CancelOrderArg cancelArg)
            {
                return adapter.CancelOrder(cancelArg);
            }

            internal ResultInfo AccountExitedCancelResult()
            {
                return new ResultInfo(-1, "账号已退出");
            }

            internal ResultInfo<CFMMCTradingAccount> QueryCfmmcTradingAccount(ITradeAdapter adapter)
            {
                return adapter.GetCFMMCTradingAccountToken();
            }

            internal ResultInfo<CFMMCTradingAccount> AccountExitedCfmmcResult()
            {
                return new ResultInfo<CFMMCTradingAccount>(-1, "账号已退出", null);
            }
        }

        /// <summary>
        /// Returns the captured status regardless of the symbol and current status passed in. The
        /// signature matches the update-value factory of ConcurrentDictionary.AddOrUpdate for a
        /// string-to-TradeStatus map, so an existing entry is replaced outright.
        /// </summary>
        private sealed class ContractStatusUpdater
        {
            public ContractStatusClass ContractStatus;

            internal TradeStatus GetTradeStatus(string symbol, TradeStatus current)
            {
                return ContractStatus.Status;
            }
        }

        private sealed class ContractInfoFilter
        {
            public GetContractArg ContractArg;

            /// <summary>
            /// Both predicates compare against the captured argument with plain equality, so symbol
            /// matching is exact and case-sensitive.
            /// </summary>
            internal bool MatchesProductClass(ContractInfo contract)
            {
                return contract.ProductClass == ContractArg.ProductClass;
            }

            internal bool MatchesSymbol(ContractInfo contract)
            {
                return contract.Symbol == ContractArg.Symbol;
            }
        }

        private sealed class ContractMarginQuery
        {
            public TradeCaller Owner;
            public GetContractMarginArg MarginArg;

            /// <summary>
            /// The whole query runs under marginLock. It checks, in order, for an exited adapter, a
            /// cache hit, a "TAS" symbol, and finally a plain adapter query. A cache hit returns a
            /// one-item list without calling the adapter. orderSequence is decremented only on the
            /// paths that called the adapter, not on the exited or cache-hit returns.
            /// </summary>
            internal ResultInfo<List<ContractMargin>> QueryContractMargin()
            {
                lock (Owner.marginLock)
                {
                    if (Owner.tradeAdapter == null)
                    {
                        return new ResultInfo<List<ContractMargin>>(-1, "账号已退出", null);
                    }

                    // A null or whitespace symbol skips the cache lookup and always goes to the
                    // adapter.
                    if (!string.IsNullOrWhiteSpace(MarginArg.Symbol) && Owner.contractMarginCache.TryGetValue(MarginArg.Symbol, out ContractMargin? cached))
                    {
                        return new ResultInfo<List<ContractMargin>>
                        {
                            Data = [cached]
                        };
                    }

                    // Replace removes every occurrence of "TAS", not just the suffix. For example
                    // "AB2406TAS" is queried as "AB2406". The argument object itself is changed,
                    // so after the call the caller's MarginArg holds the base symbol.
                    if (!string.IsNullOrEmpty(MarginArg.Symbol) && MarginArg.Symbol.EndsWith("TAS"))
                    {
                        string originalSymbol = MarginArg.Symbol;
                        MarginArg.Symbol = MarginArg.Symbol.Replace("TAS", "");
                        ResultInfo<List<ContractMargin>> baseResult = Owner.RunWithCaptureArg<ResultInfo<List<ContractMargin>>, GetContractMarginArg>(BusinessType.GetContractMargin, Owner.QueryContractMargin, MarginArg);
                        // Errors and empty base results are returned as they are. This branch does
                        // not touch the circuit breaker.
                        if (baseResult.IsError || baseResult.Data == null || !baseResult.Data.Any())
                        {
                            Owner.orderSequence--;
                            return baseResult;
                        }

                        ContractMargin baseMargin = baseResult.Data.First();
                        // Only the exchange and the four margin ratios are copied from the base
                        // contract, and other fields keep their defaults.
                        ContractMargin hedgedMargin = new ContractMargin
                        {
                            Symbol = originalSymbol,
                            Exchange = baseMargin.Exchange,
                            LongMarginRatioByMoney = baseMargin.LongMarginRatioByMoney,
                            LongMarginRatioByVolume = baseMargin.LongMarginRatioByVolume,
                            ShortMarginRatioByMoney = baseMargin.ShortMarginRatioByMoney,
                            ShortMarginRatioByVolume = baseMargin.ShortMarginRatioByVolume
                        };
                        // The derived entry is cached under the original "TAS" symbol plus the
                        // hedge flag text, replacing any older entry for that key.
                        Owner.contractMarginCache.AddOrUpdate(hedgedMargin.Symbol + MarginArg.HedgeFlag.ToString(), hedgedMargin, (string key, ContractMargin existing) => hedgedMargin);
                        Owner.orderSequence--;
                        return new ResultInfo<List<ContractMargin>>
                        {
                            Data = [hedgedMargin]
                        };
                    }

                    ResultInfo<List<ContractMargin>> result = Owner.RunWithCaptureArg<ResultInfo<List<ContractMargin>>, GetContractMarginArg>(BusinessType.GetContractMargin, Owner.QueryContractMargin, MarginArg);
                    // Only error number 0 caches anything. A success with null data caches nothing
                    // and does not count as a failure. Any nonzero error number increments the
                    // margin breaker.
                    if (result.ErrorNo == 0)
                    {
                        if (result.Data != null)
                        {
                            result.Data.ForEach(CacheContractMargin);
                        }
                    }
                    else
                    {
                        Owner.contractMarginBreaker.SetErrorCount();
                    }

                    Owner.orderSequence--;
                    return result;
                }
            }

            /// <summary>
            /// Entries with a blank symbol are skipped. The update factory always replaces an
            /// existing entry with the newest margin.
            /// </summary>
            internal void CacheContractMargin(ContractMargin margin)
            {
                if (!string.IsNullOrWhiteSpace(margin.Symbol))
                {
                    Owner.contractMarginCache.AddOrUpdate(margin.Symbol + MarginArg.HedgeFlag.ToString(), margin, (string key, ContractMargin existing) => margin);
                }
            }
        }

        private sealed class OptionCostCacher
        {
            public TradeCaller Owner;
            public IOptTradeAdapter OptAdapter;
            public GetOptionTradeCostArg CostArg;

            /// <summary>
            /// Uses the same rule as margin caching: blank symbols are skipped, the key is symbol
            /// plus hedge flag text, and the newest cost replaces any existing one.
            /// </summary>
            internal void CacheOptionTradeCost(OptionTradeCost cost)
            {
                if (!string.IsNullOrWhiteSpace(cost.Symbol))
                {
                    Owner.optionTradeCostCache.AddOrUpdate(cost.Symbol + CostArg.HedgeFlag.ToString(), cost, (string key, OptionTradeCost existing) => cost);
                }
            }
        }

        private sealed class CommissionQuery
        {
            public GetContractCommisionArg CommissionArg;
            public TradeCaller Owner;

            /// <summary>
            /// Follows the margin query's "TAS" and caching steps, but takes no lock and has no
            /// exited-adapter check of its own. The "TAS" result is returned without being cached,
            /// and the argument's Symbol is rewritten to the base symbol in place.
            /// </summary>
            internal ResultInfo<List<ContractCommision>> QueryContractCommission()
            {
                if (!string.IsNullOrEmpty(CommissionArg.Symbol) && CommissionArg.Symbol.EndsWith("TAS"))
                {
                    string originalSymbol = CommissionArg.Symbol;
                    CommissionArg.Symbol = CommissionArg.Symbol.Replace("TAS", "");
                    ResultInfo<List<ContractCommision>> baseResult = Owner.RunWithCaptureArg<ResultInfo<List<ContractCommision>>, GetContractCommisionArg>(BusinessType.GetContractCommision, Owner.QueryContractCommision, CommissionArg);
                    // Errors and empty base results are returned directly, without a breaker
                    // count.
                    if (baseResult.IsError || baseResult.Data == null || !baseResult.Data.Any())
                    {
                        return baseResult;
                    }

                    ContractCommision baseCommission = baseResult.Data.First();
                    // Copies the exchange and all six open, close and close-today ratios, by money
                    // and by volume, from the base contract.
                    ContractCommision commission = new ContractCommision
                    {
                        Symbol = originalSymbol,
                        Exchange = baseCommission.Exchange,
                        OpenRatioByMoney = baseCommission.OpenRatioByMoney,
                        OpenRatioByVolume = baseCommission.OpenRatioByVolume,
                        CloseRatioByMoney = baseCommission.CloseRatioByMoney,
                        CloseRatioByVolume = baseCommission.CloseRatioByVolume,
                        CloseTodayRatioByMoney = baseCommission.CloseTodayRatioByMoney,
                        CloseTodayRatioByVolume = baseCommission.CloseTodayRatioByVolume
                    };
                    return new ResultInfo<List<ContractCommision>>
                    {
                        Data = [commission]
                    };
                }

                ResultInfo<List<ContractCommision>> result = Owner.RunWithCaptureArg<ResultInfo<List<ContractCommision>>, GetContractCommisionArg>(BusinessType.GetContractCommision, Owner.QueryContractCommision, CommissionArg);
                // Only error number 0 caches results. Any nonzero error number increments the
                // commission breaker, and null data on success caches nothing.
                if (result.ErrorNo == 0)
                {
                    if (result.Data != null)
                    {
                        result.Data.ForEach(CacheContractCommission);
                    }
                }
                else
                {
                    Owner.contractCommissionBreaker.SetErrorCount();
                }

                return result;
            }

            internal void CacheContractCommission(ContractCommision commission)
            {
                // Commission entries are keyed by the bare symbol with no hedge flag, so each
                // symbol keeps only its most recently stored commission.
                if (!string.IsNullOrWhiteSpace(commission.Symbol))
                {
                    Owner.contractCommissionCache.AddOrUpdate(commission.Symbol, commission, (string key, ContractCommision existing) => commission);
                }
            }
        }

        private sealed class PositionDetailContext
        {
            public TradeCaller Owner;
            public bool IsActive;
        }

        private sealed class ExecOrderContext
        {
            public TradeCaller Owner;
            public IOptTradeAdapter OptAdapter;
        }

        private sealed class ExecOrderSender
        {
            public TradeCaller Owner;
            public IOptTradeAdapter OptAdapter;
            public SendExecOrderArg ExecOrderArg;
            public Func<SendExecOrderArg, ResultInfo<string>>? SendExecOrderFunc;

            /// <summary>
            /// The delegate is created on first use through ??= and reused afterwards. The call is
            /// run through RunWithCaptureArg under the SendExecOrder business type.
            /// </summary>
            internal ResultInfo<string> SendExecOrder3()
            {
                return Owner.RunWithCaptureArg<ResultInfo<string>, SendExecOrderArg>(BusinessType.SendExecOrder, SendExecOrderFunc ??= SendExecOrderWithAdapter, ExecOrderArg);
            }

            /// <summary>
            /// Forwards the argument to the owner's SendExecOrder2 together with the option adapter
            /// captured on this instance.
            /// </summary>
            internal ResultInfo<string> SendExecOrderWithAdapter(SendExecOrderArg execOrderArg)
            {
                return Owner.SendExecOrder2(OptAdapter, execOrderArg);
            }
        }
    }
}
