/*
 * Wraps the trade adapter's optional capabilities in calls that return a ResultInfo, and sends
 * each adapter call through shared wrappers that count, time, log and capture it. Most query,
 * transfer, order and certificate-free methods first test whether the tradeAdapter field
 * implements the capability interface they need. If it does not, they return a failed ResultInfo
 * with a message. Otherwise they pass a lambda to RunAdapterAsync, which invokes it on
 * tradeAdapter. The customized-rate and certificate methods skip that test and call straight
 * through. Contract and commission data flow the other way: the caller pushes a symbol-keyed
 * contract map and the shared commission cache into the adapter, and clearing the caches creates
 * new instances that reach the adapter only when pushed again. Position queries also feed their
 * result into the order manager resolved from the service locator.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.TradeAdapter;
using GalvaRia.TradeAdapter.MockServer;
using App.ConditionalOrder;

namespace GalvaRia.TradeCenter
{
    public partial class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, IDisposable
    {
        // 添加静态属性来获取 OrderParentService
        private static IOrderParentService OrderParentService => ServiceLocator
           .TryGetService<IOrderParentService>();
        /// <summary>
        /// 用户操作日志服务
        /// </summary>
        private static IUserTradeLogService UserTradeLogService => ServiceLocator.TryGetService<IUserTradeLogService>();

        #region 4.0 新增功能函数

        /// <summary>
        /// 初始化交易接口的合约字典
        /// </summary>
        /// <param name="infos"></param>
        public void InitAdapterContractInfos(List<ContractInfo> infos)
        {
            // Without ITradeCache the adapter has nowhere to hold contracts, so the list is
            // ignored and the adapter's existing contract map is left as it was.
            if (tradeAdapter is not ITradeCache)
                return;

            // The map is built separately and assigned once at the end, so the adapter's
            // ContractDict is replaced by a complete map in one assignment; earlier contents are
            // dropped rather than merged.
            var tmpDict = new Dictionary<string, ContractInfo>();
            foreach (ContractInfo info in infos)
            {
                // Null entries and entries with a null or empty Symbol cannot serve as keys and
                // are skipped.
                if (info == null || string.IsNullOrEmpty(info.Symbol))
                    continue;
                // Duplicate symbols keep the last entry seen. For infos [A(first), B, A(second)],
                // the map ends with two keys: A mapped to the second A entry and B mapped to its
                // own entry.
                if (!tmpDict.ContainsKey(info.Symbol))
                    tmpDict.Add(info.Symbol, info);
                else
                    tmpDict[info.Symbol] = info;
            }
            ((ITradeCache)tradeAdapter).ContractDict = tmpDict;
        }

        #region 合约手续费信息

        /// <summary>
        /// 初始化交易接口缓存的手续费信息
        /// </summary>
        public void InitAdapterCommisionDict()
        {
            // Hands the adapter the current contractCommissionCache instance. After
            // ClearCommissionAndMarginCache replaces that field, either this method or
            // GetContractCommision must run again for the adapter to receive the new instance.
            if (tradeAdapter != null && tradeAdapter is IContractCommision)
                ((IContractCommision)tradeAdapter).CommisionDict = contractCommissionCache;
        }

        /// <summary>
        /// 获取标准合约的保证金信息
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo<List<ContractMargin>>> GetContractMargin(GetContractMarginArg arg)
        {
            // Special options are refused before anything else, even when the adapter could answer
            // margin queries.
            if (arg.ContractExchType == ContractExchType.SpecOption)
            {
                return new ResultInfo<List<ContractMargin>>()
                {
                    Success = false,
                    Message = "暂不支持获取特殊期权的标准合约保证金百分比"
                };
            }

            //期权的保证金费率和手续费与产品到交易所，交易所到会员相关
            //收取方法：
            //特定优惠期权：保证金和手续费需要送交易API去获取
            //非特定优惠合约：保证金和手续费直接收取公司的配置
            if (!(tradeAdapter is IContractMargin))
            {
                // The capability check comes before the NormalOption branch. A normal option on an
                // adapter without IContractMargin therefore gets this failure, not the
                // company-configuration success below.
                return new ResultInfo<List<ContractMargin>>()
                {
                    Success = false,
                    Message = "当前交易接口不支持获取保证金"
                };
            }

            // Normal options succeed with a null Value, which callers must read as "use the
            // company's configured rates" rather than as an empty list. Only exchange types other
            // than SpecOption and NormalOption reach the adapter.
            if (arg.ContractExchType == ContractExchType.NormalOption)
            {
                //直接采用公司配置的保证金和手续费处理
                return new ResultInfo<List<ContractMargin>>()
                {
                    Success = true,
                    Message = "非特定优惠的期权合约，采用公司的配置",
                    Value = null
                };
            }

            // Awaiting an already completed task continues synchronously, so this line does not
            // yield. The method stays on the caller's thread through the adapter call, because
            // RunAdapterAsync itself awaits nothing.
            await Task.CompletedTask;

            // GetMarginRate is reached through ITradeAdapter directly. An exception it throws is
            // logged by RunAdapterAsync and rethrown when that task is awaited here, which faults
            // this method's task too.
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => adapter.GetMarginRate(arg), null);

            return ret;
        }

        #region 查询保证金

        /// <summary>
        /// 获取CFFEX交易所的期权保证金
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo<List<OptionTradeCost>>> GetCFFEXOptionMargin(GetOptionTradeCostArg arg)
        {
            // The CFFEX option margin query needs IOptionTradeCostQryTrader; without it the caller
            // gets a failure with no Value set.
            if (!(tradeAdapter is IOptionTradeCostQryTrader))
            {
                return new ResultInfo<List<OptionTradeCost>>()
                {
                    Success = false,
                    Message = "当前交易接口不支持获取CFFEX交易所的期权保证金"
                };
            }

            await Task.CompletedTask;

            // RunAdapterAsync hands the lambda the tradeAdapter field typed as ITradeAdapter, so
            // the capability interface checked above has to be cast to again inside the lambda.
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((IOptionTradeCostQryTrader)adapter).GetOptionTradeMargin(arg), null);

            return ret;
        }
        #endregion
        #region 查询手续费

        /// <summary>
        /// 获取标准合约的手续费信息
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo<List<ContractCommision>>> GetContractCommision(GetContractCommisionArg arg)
        {
            // Commission queries need IContractCommision. When the adapter has it, the current
            // contractCommissionCache is assigned to the adapter before each query, so a cache
            // replaced by ClearCommissionAndMarginCache reaches the adapter here even if
            // InitAdapterCommisionDict has not run again.
            if (!(tradeAdapter is IContractCommision))
            {
                return new ResultInfo<List<ContractCommision>>()
                {
                    Success = false,
                    Message = "交易接口不支持获取手续费"
                };
            }

            ((IContractCommision)tradeAdapter).CommisionDict = contractCommissionCache;

            await Task.CompletedTask;

            // The list returned by the adapter goes back to the caller unchanged; this method does
            // not write it into contractCommissionCache.
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => adapter.GetCommision(arg), null);
            return ret;
        }

        /// <summary>
        /// 查询客户自定义手续费和保证金费率
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(GetCustomizedRateArg arg)
        {
            // There is no capability test here. If the adapter does not implement ICustomizedRate,
            // the cast inside the lambda throws InvalidCastException, which RunAdapterAsync logs
            // and rethrows instead of returning a failed ResultInfo. The null-forgiving operator
            // only affects compiler warnings.
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((ICustomizedRate)adapter!).GetCustomizedRate(arg), null);

            // This await of a completed task comes after the adapter call and changes neither the
            // result nor its timing.
            await Task.CompletedTask;

            return ret;
        }

        /// <summary>
        /// 设置、删除自定义手续费和保证金费率
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo> SetCustomizedRate(SetCustomizedRateArg arg)
        {
            // One adapter call both sets and deletes customized rates, as far as this method is
            // concerned. As in GetCustomizedRate, an adapter without ICustomizedRate makes the
            // cast throw rather than produce a failed ResultInfo.
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((ICustomizedRate)adapter!).SetCustomizedRate(arg), null);

            await Task.CompletedTask;

            return ret;
        }
        #endregion

        #endregion

        #endregion
        #region 清理手续费才保证金费率相关的缓存

        /// <summary>
        /// 清理手续费才保证金费率相关的缓存
        /// </summary>
        public void ClearCommissionAndMarginCache()
        {
            // New empty dictionaries are created rather than the old ones being cleared, so any
            // holder of a previous instance keeps its entries. The adapter sees the new commission
            // cache only after InitAdapterCommisionDict or GetContractCommision assigns it.
            contractMarginCache = new ConcurrentDictionary<string, ContractMargin>();
            contractCommissionCache = new ConcurrentDictionary<string, ContractCommision>();
        }
        #endregion

        #region 资金账户相关功能
        /// <summary>
        /// 获取资金账户信息
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<AssetInfo>> GetAssestInfo()
        {
            // Even when funds cannot be queried, Value carries an AssetInfo tagged with the broker
            // account ID and adapter name, so the failed result still identifies which account and
            // adapter it came from.
            if (!(tradeAdapter is IQryFunds))
            {
                return new ResultInfo<AssetInfo>()
                {
                    Success = false,
                    Message = "交易接口不支持查询资金",
                    Value = new AssetInfo()
                    {
                        BrokerKeyID = this.BrokerAccount.AccountID,
                        AdapterName = this.AdapterCfg.Name
                    }
                };
            }

            await Task.CompletedTask;

            // On the supported path the adapter's result is returned as is. This method does not
            // fill BrokerKeyID or AdapterName there.
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((IQryFunds)adapter).GetAssetInfo(), null);

            return ret;
        }

        /// <summary>
        /// 获取报单
        /// </summary>
        public async Task<ResultInfo<List<OrderInfo>>> GetOrderInfo()
        {
            // An unsupported order query returns an empty list rather than null, so callers can
            // iterate Value on this path without a null check.
            if (!(tradeAdapter is IQryOrder))
            {
                return new ResultInfo<List<OrderInfo>>
                {
                    Success = false,
                    Message = "交易接口不支持查询报单",
                    Value = new List<OrderInfo>()
                };
            }

            await Task.CompletedTask;
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((IQryOrder)adapter).GetOrderInfo(), null);

            return ret;
        }

        /// <summary>
        /// 获取持仓
        /// </summary>
        public async Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(bool useTrafficControl = true, bool isRequestArbitrage = false)
        {
            await Task.CompletedTask; // 保持async签名但移除await

            ResultInfo<List<PositionInfo>> ret;
            
            // The unsupported case returns an empty list without touching the order manager, so
            // the positions stored there stay as they were.
            if (!(tradeAdapter is IQryPosition))
            {
                return new ResultInfo<List<PositionInfo>>
                {
                    Success = false,
                    Message = "交易接口不支持查询持仓",
                    Value = new List<PositionInfo>()
                };
            }

            // 直接调用原交易账户持仓隔离逻辑
            ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((IQryPosition)adapter).GetPositionInfo(), null);
            // 获取交易容器
            var container = ServiceLocator.GetService<IOrderManager>();
            // The order manager is resolved on every call. When one is registered, the newly
            // queried positions are pushed to it; when none is, the query result is still returned
            // unchanged.
            if (container != null)
            {
                // isRequestArbitrage chooses which store in the order manager receives the list:
                // false updates ordinary positions, true updates arbitrage positions. Both
                // branches pass ret.Value without looking at ret.Success.
                if(isRequestArbitrage==false)
                {
                    await container.UpdateMyPositionAsync(ret.Value);
                }
                else
                {
                    await container.UpdateMyArbitragePositionAsync(ret.Value);
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取持仓
        /// </summary>
        public async Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(bool useTrafficControl = true)
        {
            await Task.CompletedTask; // 保持async签名但移除await
            
            // This overload has no arbitrage flag and always feeds the ordinary position store
            // through UpdateMyPositionAsync, never the arbitrage one.
            if (!(tradeAdapter is IQryPosition))
            {
                return new ResultInfo<List<PositionInfo>>
                {
                    Success = false,
                    Message = "交易接口不支持查询持仓",
                    Value = new List<PositionInfo>()
                };
            }

            // 直接调用原交易账户持仓隔离逻辑
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((IQryPosition)adapter).GetPositionInfo(), null);

            // 获取交易容器
            var container = ServiceLocator.GetService<IOrderManager>();
            // As in the two-flag overload, a missing order manager leaves the query result
            // untouched, and the result is simply returned.
            if (container != null)
            {
                 await container.UpdateMyPositionAsync(ret.Value);
            }

            return ret;
        }
        /// <summary>
        /// 获取持仓明细信息
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(bool useTrafficControl = true)
        {
            // Unsupported position-detail queries set Value to null explicitly, unlike the order
            // and position queries, which return empty lists. Callers must check Success or null
            // before iterating.
            if (!(tradeAdapter is IQryPosDetail))
            {
                return new ResultInfo<List<PositionDetail>>()
                {
                    Success = false,
                    Message = "交易接口不支持持仓明细",
                    Value = null
                };
            }
            await Task.CompletedTask;

            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((IQryPosDetail)adapter).GetPositionDetail(), null);
            return ret;
        }

        /// <summary>
        /// 获取持仓明细信息
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(bool useTrafficControl = true, bool isRequestArbitrage = false)
        {
            if (!(tradeAdapter is IQryPosDetail))
            {
                return new ResultInfo<List<PositionDetail>>()
                {
                    Success = false,
                    Message = "交易接口不支持持仓明细",
                    Value = null
                };
            }
            await Task.CompletedTask;

            // Unlike GetPositionInfo, the detail result is returned directly and is not pushed
            // into the order manager.
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((IQryPosDetail)adapter).GetPositionDetail(), null);
            return ret;
        }

        #region 辅助API
        /// <summary>
        /// 获取持仓
        /// </summary>
        async Task<ResultInfo<List<PositionInfo>>> RequestPositionInfo(bool useTrafficControl = true)
        {
            // Skips the IQryPosition test that GetPositionInfo performs, so the caller must
            // already know the adapter supports positions; otherwise the cast throws and
            // RunAdapterAsync logs and rethrows. The result is not forwarded to the order manager.
            var ret = await RunAdapterAsync(GalvaRia.Logging.BusinessType.交易API处理,
                adapter => ((IQryPosition)adapter).GetPositionInfo(), null);
            return ret;
        }

        #endregion

        /// <summary>
        /// 获取成交
        /// </summary>
        public async Task<ResultInfo<List<TransactionInfo>>> GetTransactionInfo()
        {
            // Unsupported transaction queries return an empty list, matching the order and
            // position queries.
            if (!(tradeAdapter is IQryTransaction))
            {
                return new ResultInfo<List<TransactionInfo>>()
                {
                    Success = false,
                    Message = "交易接口不支持获取成交",
                    Value = new List<TransactionInfo>()
                };
            }
            await Task.CompletedTask;

            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                adapter => ((IQryTransaction)adapter).GetTransactionInfo(), null);

            return ret;
        }

        #endregion


        #region 前置查询接口

        #region  交易所公告查询  

        /// <summary>
        /// 交易所公告查询
        /// </summary>
        public async Task<ResultInfo<List<string>>> GetNoticeInfo()
        {
            // Exchange notices come back as plain strings; without ITradeNotice the caller gets an
            // empty list.
            if (!(tradeAdapter is ITradeNotice))
            {
                return new ResultInfo<List<string>>()
                {
                    Success = false,
                    Message = "交易接口不支持获取交易所公告",
                    Value = new List<string>()
                };
            }
            await Task.CompletedTask;
            return await RunAdapterAsync(BusinessType.交易API处理,
                         adapter => ((ITradeNotice)adapter).GetNoticeInfo(), null);
        }

        #endregion

        #region 结算相关操作

        /// <summary>
        /// 结算报告查询
        /// </summary>
        public async Task<ResultInfo<string>> GetSettlementInfo(GetSettlementInfoArg arg)
        {
            // The settlement report and its confirmation status both depend on ITradeSettlement.
            // The report is a single string, and the failure result does not set Value.
            if (!(tradeAdapter is ITradeSettlement))
            {
                return new ResultInfo<string>()
                {
                    Success = false,
                    Message = "交易接口不支持获取结算报告"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                               adapter => ((ITradeSettlement)adapter).GetSettlementInfo(arg), null);
        }

        /// <summary>
        /// 查询结算信息确认状态
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<int>> GetSettlementInfoConfirm()
        {
            // The failure result does not set Value, so Success must be checked before the integer
            // status is read.
            if (!(tradeAdapter is ITradeSettlement))
            {
                return new ResultInfo<int>()
                {
                    Success = false,
                    Message = "交易接口不支持查询结算信息确认状态"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                               adapter => ((ITradeSettlement)adapter).GetSettlementInfoConfirm(), null);
        }

        #endregion

        #region 银行余额查询

        /// <summary>
        /// 银行余额查询
        /// </summary>
        public async Task<ResultInfo<double>> GetBankBalance(GetBankBalanceArg arg)
        {
            // The failure result does not set the balance. Success must be checked, or a default
            // number could be mistaken for a real balance.
            if (!(tradeAdapter is ITradeBankTransfer))
            {
                return new ResultInfo<double>()
                {
                    Success = false,
                    Message = "交易接口不支持获取银行余额"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                               adapter => ((ITradeBankTransfer)adapter).GetBankBalance(arg), null);

        }
        #endregion

        #region 签约银行查询
        /// <summary>
        /// 企业签约银行查询
        /// </summary>
        public async Task<ResultInfo<List<ContractBank>>> GetContractBanks()
        {
            // Signed banks, transfer records and bank balance all require ITradeBankTransfer. On
            // failure this method does not set Value, unlike the order and position queries, which
            // supply an empty list.
            if (!(tradeAdapter is ITradeBankTransfer))
            {
                return new ResultInfo<List<ContractBank>>()
                {
                    Success = false,
                    Message = "交易接口不支持获取企业签约银行"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                               adapter => ((ITradeBankTransfer)adapter).GetContractBanks(), null);

        }
        #endregion

        #region 查询转账流水
        public async Task<ResultInfo<List<TransferSerial>>> GetTransferSerial(GetTransferSerialArg arg)
        {
            // Transfer records likewise go through ITradeBankTransfer, and arg is passed to the
            // adapter unchanged.
            if (!(tradeAdapter is ITradeBankTransfer))
            {
                return new ResultInfo<List<TransferSerial>>()
                {
                    Success = false,
                    Message = "交易接口不支持获取转账流水"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                               adapter => ((ITradeBankTransfer)adapter).GetTransferSerial(arg), null);
        }
        #endregion

        #region  查询投资者信息
        public async Task<ResultInfo<InvestorInfo>> GetInvestorInfo()
        {
            // Investor information is gated on ISecuritiesTrader, the same interface checked by
            // the password, transfer, order, cancel and settlement-confirm methods below.
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo<InvestorInfo>()
                {
                    Success = false,
                    Message = "交易接口不支持获取投资者信息"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                               adapter => ((ISecuritiesTrader)adapter).GetInvestorInfo(), null);
        }
        #endregion

        #endregion

        #region 期权堵操作

        /// <summary>
        /// 修改资金账户密码
        /// </summary>
        /// <param name="arg"></param>
        public async Task<ResultInfo> ModifyFundAccountPassword(ModifyPasswordArg arg)
        {
            // Both password changes take a ModifyPasswordArg and forward it to the adapter without
            // any check of its contents here.
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo()
                {
                    Success = false,
                    Message = "交易接口不支持修改资金账户密码"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                         adapter => ((ISecuritiesTrader)adapter).ModifyFundAccountPassword(arg), null);
        }

        /// <summary>
        /// 修改用户密码
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo> ModifyUserPassword(ModifyPasswordArg arg)
        {
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo()
                {
                    Success = false,
                    Message = "交易接口不支持修改用户密码"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                         adapter => ((ISecuritiesTrader)adapter).ModifyUserPassword(arg), null);
        }

        #region 银期相关操作

        /// <summary>
        /// 资金账户-》交易账户
        /// </summary>
        /// <param name="arg"></param>
        public async Task<ResultInfo> ReqBankToBroker(BankBrokerTransferArg arg)
        {
            // Bank-to-broker and broker-to-bank transfers share BankBrokerTransferArg; the
            // direction is chosen only by which adapter method is called.
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo()
                {
                    Success = false,
                    Message = "交易接口不支持银行入金"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                         adapter => ((ISecuritiesTrader)adapter).ReqBankToBroker(arg), null);
        }

        /// <summary>
        /// 交易账户-》资金账户
        /// </summary>
        /// <param name="arg"></param>
        public async Task<ResultInfo> ReqBrokerToBank(BankBrokerTransferArg arg)
        {
            // Mirrors ReqBankToBroker in the opposite direction, and the adapter's ResultInfo
            // comes back unchanged.
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo()
                {
                    Success = false,
                    Message = "交易接口不支持银行入金"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                         adapter => ((ISecuritiesTrader)adapter).ReqBrokerToBank(arg), null);


        }
        #endregion

        #region 下单操作
        /// <summary>
        /// 下单
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo<string>> SendOrder(SendOrderArg arg)
        {
            // The order goes straight to the adapter with no local checks on arg. On success, the
            // string Value is whatever the adapter returns for the order.
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo<string>()
                {
                    Success = false,
                    Message = "交易接口不支持下单"
                };
            }

            await Task.CompletedTask;

            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((ISecuritiesTrader)adapter).SendOrder(arg), null);

            return ret;
        }

        /// <summary>
        /// 报多笔委托
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo<string>> MultiSendOrder(MultiSendOrderArg arg)
        {

            // Several orders travel in one MultiSendOrderArg and one adapter call, so a single
            // ResultInfo<string> covers the whole batch.
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo<string>()
                {
                    Success = false,
                    Message = "交易接口不支持下多笔委托"
                };
            }

            await Task.CompletedTask;

            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((ISecuritiesTrader)adapter).MultiSendOrder(arg), null);

            return ret;
        }
        #endregion

        #region 撤单操作
        /// <summary>
        /// 撤单
        /// </summary>
        /// <param name="arg"></param>
        public async Task<ResultInfo> CancelOrder(CancelOrderArg arg)
        {
            // Cancellation is forwarded as is and reports only success or failure, with no value.
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo()
                {
                    Success = false,
                    Message = "交易接口不支持下撤单"
                };
            }

            await Task.CompletedTask;
            var ret = await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((ISecuritiesTrader)adapter).CancelOrder(arg), null);
            return ret;
        }
        #endregion

        #region 结算结果确认
        /// <summary>
        /// 结算结果确认
        /// </summary>
        public async Task<ResultInfo> SettlementInfoConfirm()
        {
            // Confirms the settlement through ISecuritiesTrader, whereas GetSettlementInfoConfirm
            // queries the confirmation state through ITradeSettlement. An adapter may therefore
            // support one of these and not the other.
            if (!(tradeAdapter is ISecuritiesTrader))
            {
                return new ResultInfo()
                {
                    Success = false,
                    Message = "交易接口不支持下投资者结算结果确认"
                };
            }

            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((ISecuritiesTrader)adapter).SettlementInfoConfirm(), null);
        }
        #endregion

        #region 美线CFMMC查询
        /// <summary>
        /// 期权进阶(美线)-综合交易平台-获取交易资金账号
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<CFMMCTradingAccount>> GetCFMMCTradingAccountToken()
        {
            // Failure messages from here on name the broker by BrokerAccount.BrokerID instead of
            // using fixed text.
            if (!(tradeAdapter is ICFMMCTradeCenter))
            {
                return new ResultInfo<CFMMCTradingAccount>()
                {
                    Success = false,
                    Message = $"{this.BrokerAccount.BrokerID}暂不支持CFMMC"
                };
            }
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((ICFMMCTradeCenter)adapter).GetCFMMCTradingAccountToken(), null);
        }
        #endregion

        #region 美线交易相关操作
        #region 执行报单
        #region 查询执行报单
        /// <summary>
        /// 获取执行报单
        /// </summary>
        public async Task<ResultInfo<List<ExecOrderInfo>>> GetExecOrder()
        {
            // The exec-order query, submission and cancellation, and the quote-request calls
            // below, all depend on IExecOrderTrader.
            if (!(tradeAdapter is IExecOrderTrader))
            {
                return new ResultInfo<List<ExecOrderInfo>>()
                {
                    Success = false,
                    Message = $"{this.BrokerAccount.BrokerID}不支持获取执行报单"
                };
            }
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((IExecOrderTrader)adapter).GetExecOrder(), null);
        }
        #endregion

        #region 执行报单提交
        /// <summary>
        /// 执行报单提交
        /// </summary>
        public async Task<ResultInfo<string>> SendExecOrder(SendExecOrderArg arg)
        {
            // On success, Value holds the string the adapter returns for the submitted exec order.
            if (!(tradeAdapter is IExecOrderTrader))
            {
                return new ResultInfo<string>()
                {
                    Success = false,
                    Message = $"{this.BrokerAccount.BrokerID}不支持执行报单报价"
                };
            }
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((IExecOrderTrader)adapter).SendExecOrder(arg), null);
        }
        #endregion

        #region 执行报单撤单
        /// <summary>
        /// 执行报单撤单
        /// </summary>
        /// <param name="arg"></param>
        public async Task<ResultInfo> CancelExecOrder(CancelExecOrderArg arg)
        {
            if (!(tradeAdapter is IExecOrderTrader))
            {
                return new ResultInfo()
                {
                    Success = false,
                    Message = $"{this.BrokerAccount.BrokerID}不支持执行报单撤单"
                };
            }
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((IExecOrderTrader)adapter).CancelExecOrder(arg), null);
        }
        #endregion
        #endregion
        #region 询价
        #region 询价提交
        /// <summary>
        /// 询价提交
        /// </summary>
        public async Task<ResultInfo> SendForQuote(SymbolInfo arg)
        {
            // A quote request takes a SymbolInfo and is gated on IExecOrderTrader like the
            // exec-order calls, not on a separate interface.
            if (!(tradeAdapter is IExecOrderTrader))
            {
                return new ResultInfo()
                {
                    Success = false,
                    Message = $"{this.BrokerAccount.BrokerID}不支持询价提交"
                };
            }
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((IExecOrderTrader)adapter).SendForQuote(arg), null);
        }
        #endregion
        #region 查询询价
        /// <summary>
        /// 查询询价
        /// </summary>
        public async Task<ResultInfo<List<ForQuoteInfo>>> GetForQuote()
        {
            if (!(tradeAdapter is IExecOrderTrader))
            {
                return new ResultInfo<List<ForQuoteInfo>>()
                {
                    Success = false,
                    Message = $"{this.BrokerAccount.BrokerID}不支持查询询价"
                };
            }
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                                 adapter => ((IExecOrderTrader)adapter).GetForQuote(), null);
        }
        #endregion
        #endregion
        #region 交易账户登录账号
        /// <summary>
        /// 获取交易账户登录账号
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<TradeLoginInfo>> GetTradeLoginInfo()
        {
            // Login account info requires ITradeLogin, and on failure Value is not set.
            if (!(tradeAdapter is ITradeLogin))
            {
                return new ResultInfo<TradeLoginInfo>()
                {
                    Success = false,
                    Message = $"获取交易账户登录账号-交易接口不支持获取交易账户登录账号"
                };
            }
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                 adapter => ((ITradeLogin)adapter).GetTradeLoginInfo(), null);

        }
        #endregion
        #region 证书签发/SM证书
        #region 证书签发
        /// <summary>
        /// 证书签发（领证）
        /// </summary>
        public async Task<ResultInfo> CertEnroll()
        {
            // The certificate calls have no capability test and call ITradeAdapter members
            // directly. Their outcome is the adapter's own ResultInfo, or an exception rethrown by
            // RunAdapterAsync.
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                 adapter => adapter.CertEnroll(), null);
        }
        #endregion
        #region SM证书查询
        /// <summary>
        /// SM证书查询
        /// </summary>
        public async Task<ResultInfo<List<SMCertInfo>>> CertQuery()
        {
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                 adapter => adapter.CertQuery(), null);
        }
        #endregion
        #endregion
        #region 重置证书PIN
        /// <summary>
        /// 重置证书PIN
        /// </summary>
        /// <param name="pin">PIN（SM4）</param>
        /// <returns></returns>
        public async Task<ResultInfo> ResetPin(string pin)
        {
            // The PIN string is passed to the adapter as received; this method neither transforms
            // nor checks it.
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                 adapter => adapter.ResetPin(pin), null);
        }
        #endregion
        #region 证书作废
        /// <summary>
        /// 证书作废
        /// </summary>
        /// <param name="certID">CertID:证书号(加入SM证书查询消息中获取)</param>
        public async Task<ResultInfo> CertRevoke(string certID)
        {
            // certID is forwarded unchanged to the adapter.
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                 adapter => adapter.CertRevoke(certID), null);
        }
        #endregion
        #region 证书展期
        /// <summary>
        /// 证书展期
        /// </summary>
        public async Task<ResultInfo> CertDelay()
        {
            await Task.CompletedTask;

            return await RunAdapterAsync(BusinessType.交易API处理,
                 adapter => adapter.CertDelay(), null);
        }
        #endregion
        #endregion

        #endregion

        #region 内部工具


        /// <summary>
        /// 交易Api函数的标准通用处理
        /// 捕获异常
        /// 记录日志
        /// </summary>
        async Task<T> RunAdapterAsync<T>(BusinessType type, Func<ITradeAdapter, T> func, Func<T> fInvalid)
        {
            // CaptureSink is read once into a local, so BeginRequest and EndRequest go to the same
            // sink even if the property changes during the call.
            var sink = CaptureSink;
            // -1 means no capture is open. EndRequest runs only when a sink existed and
            // BeginRequest returned a non-negative id.
            long trId = -1;
            if (sink != null)
            {
                // The capture opens with the business type's name and an empty parameter string,
                // because this wrapper sees only a closure. It also records the account ID and
                // adapter address, which fall back to empty strings when BrokerAccount or
                // AdapterCfg is null.
                trId = sink.BeginRequest(
                    type.ToString(), "", BrokerAccount?.AccountID ?? string.Empty,
                    CompanyCollection.GetBrokerAccountName(BrokerAccount),
                    AdapterCfg?.Address ?? string.Empty);
            }
            // The business count is recorded before the delegate runs, so calls that throw are
            // counted too.
            RecordBusinessCount(type);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            T ret;
            try
            {
                // The delegate runs synchronously on the current tradeAdapter. Nothing in this
                // method awaits, so the returned task is already complete, or faulted when the
                // delegate throws.
                ret = func(tradeAdapter);
            }
            catch (Exception ex)
            {
                // Failure path: the timer stops, elapsed time and the exception message are
                // logged, and the bare throw rethrows with the stack trace preserved. The capture
                // end step below is reached only on success.
                sw.Stop();
                LogCenter.WriteFail(EventType.返回, AdapterCfg.BrokerAccountSymbol, "", type, sw.ElapsedMilliseconds, ex.Message);
                throw;
            }
            sw.Stop();
            // Success writes two log entries: one with the elapsed milliseconds, and one carrying
            // the result object.
            LogCenter.Write(EventType.返回, AdapterCfg.BrokerAccountSymbol, "", type, sw.ElapsedMilliseconds);

            // 记录业务日志：交易API调用-上游账户操作
            LogCenter.WriteSuccess(EventType.返回, AdapterCfg.BrokerAccountSymbol, "", type, ret);
            if (trId >= 0)
            {
                // The capture's success flag and message come from
                // TradeCaptureDataHelper.DeriveResult applied to the returned value, not from the
                // fact that no exception occurred.
                var (trSucc, trMsg) = TradeCaptureDataHelper.DeriveResult(ret);
                sink.EndRequest(trId, trSucc, trMsg,
                    TradeCaptureDataHelper.ToDataString(ret), sw.ElapsedMilliseconds);
            }
            return ret;
        }

        /// <summary>
        /// Takes the argument separately so it can be serialized into the capture record. Otherwise
        /// it follows RunAdapterAsync step for step, with the same synchronous execution.
        /// </summary>
        async Task<TResult> RunAdapterWithArgAsync<TArg, TResult>(BusinessType type, Func<ITradeAdapter, TArg, TResult> func, TArg arg, Func<TResult> fInvalid)
        {

            var sink = CaptureSink;
            long trId = -1;
            if (sink != null)
            {
                // Serializing the argument is guarded: an exception or a null result from
                // ToDataString becomes an empty string, so a failure to serialize arg never stops
                // the adapter call.
                string paramsStr;
                try
                {
                    paramsStr = TradeCaptureDataHelper.ToDataString(arg);
                    if (paramsStr == null) paramsStr = string.Empty;
                }
                catch
                {
                    paramsStr = string.Empty;
                }
                trId = sink.BeginRequest(
                    type.ToString(), paramsStr,
                    BrokerAccount?.AccountID ?? string.Empty,
                    CompanyCollection.GetBrokerAccountName(BrokerAccount),
                    AdapterCfg?.Address ?? string.Empty);
            }
            RecordBusinessCount(type);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            TResult ret;
            try
            {
                // The adapter and the argument are handed to the delegate together, so the lambda
                // need not capture arg itself.
                ret = func(tradeAdapter, arg);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LogCenter.WriteFail(EventType.返回, AdapterCfg.BrokerAccountSymbol, "", type, sw.ElapsedMilliseconds, ex.Message);
                throw;
            }
            sw.Stop();
            LogCenter.Write(EventType.返回, AdapterCfg.BrokerAccountSymbol, "", type, sw.ElapsedMilliseconds);
            LogCenter.WriteSuccess(EventType.返回, AdapterCfg.BrokerAccountSymbol, "", type, ret);


            if (trId >= 0)
            {
                var (trSucc, trMsg) = TradeCaptureDataHelper.DeriveResult(ret);
                sink.EndRequest(trId, trSucc, trMsg,
                    TradeCaptureDataHelper.ToDataString(ret), sw.ElapsedMilliseconds);
            }
            return ret;
        }
        /// <summary>
        /// 同步封装
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="type"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        T RunWithCapture<T>(BusinessType type, Func<T> func)
        {
            // Synchronous wrapper for delegates that do not receive the adapter. It names the
            // request with ObjectDumper.GetBusinessTypeName and records timing and errors through
            // RecordTimeCost, RecordFailure and RecordResultError instead of LogCenter.
            var sink = CaptureSink;
            long trId = -1;
            if (sink != null)
            {
                trId = sink.BeginRequest(
                    ObjectDumper.GetBusinessTypeName(type), string.Empty,
                    BrokerAccount?.AccountID ?? string.Empty,
                    CompanyCollection.GetBrokerAccountName(BrokerAccount),
                    AdapterCfg?.Address ?? string.Empty);
            }
            RecordBusinessCount(type);
            var sw = Stopwatch.StartNew();
            T ret;
            try
            {
                ret = func();
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Time is recorded on failure as well as on success. The failure is then recorded
                // with code -1 and the exception message before rethrowing.
                RecordTimeCost(type, sw.ElapsedMilliseconds);
                RecordFailure(type, -1, ex.Message);
                throw;
            }
            sw.Stop();
            RecordTimeCost(type, sw.ElapsedMilliseconds);
            // Only after timing is recorded is the returned value handed to RecordResultError.
            RecordResultError(ret, type);

            if (trId >= 0)
            {
                // Here the status and the serialized result come from ObjectDumper, whereas the
                // async wrappers use TradeCaptureDataHelper.
                var (trSucc, trMsg) = ObjectDumper.GetResultStatus(ret);
                sink.EndRequest(trId, trSucc, trMsg,
                    ObjectDumper.SerializeForLog(ret), sw.ElapsedMilliseconds);
            }
            return ret;
        }

        /// <summary>
        /// 带参数的同步封装
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <typeparam name="TArg"></typeparam>
        /// <param name="type"></param>
        /// <param name="func"></param>
        /// <param name="arg"></param>
        /// <returns></returns>
        TResult RunWithCaptureArg<TResult, TArg>(BusinessType type, Func<TArg, TResult> func, TArg arg)
        {
            var sink = CaptureSink;
            long trId = -1;
            if (sink != null)
            {
                // Unlike RunAdapterWithArgAsync, arg is serialized with
                // ObjectDumper.SerializeForLog outside any try/catch. An exception there
                // propagates before the business count is recorded or the delegate runs.
                trId = sink.BeginRequest(
                    ObjectDumper.GetBusinessTypeName(type), ObjectDumper.SerializeForLog(arg),
                    BrokerAccount?.AccountID ?? string.Empty,
                    CompanyCollection.GetBrokerAccountName(BrokerAccount),
                    AdapterCfg?.Address ?? string.Empty);
            }
            RecordBusinessCount(type);
            var sw = Stopwatch.StartNew();
            TResult ret;
            try
            {
                // The delegate receives only arg, not the adapter; it must reach the adapter on
                // its own if it needs one.
                ret = func(arg);
            }
            catch (Exception ex)
            {
                sw.Stop();
                RecordTimeCost(type, sw.ElapsedMilliseconds);
                RecordFailure(type, -1, ex.Message);
                throw;
            }
            sw.Stop();
            RecordTimeCost(type, sw.ElapsedMilliseconds);
            RecordResultError(ret, type);

            if (trId >= 0)
            {
                var (trSucc, trMsg) = ObjectDumper.GetResultStatus(ret);
                sink.EndRequest(trId, trSucc, trMsg,
                    ObjectDumper.SerializeForLog(ret), sw.ElapsedMilliseconds);
            }
            return ret;
        }
        #endregion
    }
}
