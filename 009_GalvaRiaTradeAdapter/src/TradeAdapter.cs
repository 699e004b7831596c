/*
 * Declares the contract a trading back end implements. ITradeAdapter carries settable
 * configuration and login info and raises events for connection changes, order and transaction
 * updates, errors, initialisation, bank transfers and messages. Its queries and commands each
 * return a ResultInfo wrapper rather than a bare value. ITradeCache holds a contract dictionary
 * and a separate IsInitContractInfos flag that nothing here ties to the dictionary's contents.
 */
using GalvaRia.Logging;
using GalvaRia.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace GalvaRia.TradeAdapter
{
    /// <summary>
    /// Extends IDisposable and also declares Stop, so an implementation can be stopped, disposed,
    /// or both.
    /// </summary>
    public interface ITradeAdapter : IDisposable
    {
        public TradeAdapterCfg AdapterCfg { get; set; }
        public TradeLoginInfo LoginInfo { get; set; }

        public event Action<string> OnConnected;
        public event Action<string> OnDisConnected;
        public event Action<OrderInfo> OnOrderChanged;
        public event Action<TransactionInfo> OnTransactionChanged;
        /// <summary>
        /// 错误信息
        /// </summary>
        public event Action<TradeErrorType, string> OnError;

        /// <summary>
        /// Reports initialisation as a bool instead of a ResultInfo, so a subscriber gets no error
        /// detail from this event alone.
        /// </summary>
        public event Action<bool> HasInited;

        public event Action OnBankBrokerChanged;

        public event Action<TradeMsg> Notify;

        public void Connect();
        public GalvaRia.Model.ResultInfo Init();
        public ResultInfo<AssetInfo> GetAssestInfo();
        public ResultInfo<List<OrderInfo>> GetOrderInfo();
        public ResultInfo<List<PositionInfo>> GetPositionInfo(bool isNeedArbitrage);
        public ResultInfo<List<PositionDetail>> GetPositionDetail(bool isNeedArbitrage);
        public ResultInfo<List<TransactionInfo>> GetTransactionInfo();
        public ResultInfo<List<ContractInfo>> GetContractInfo(GetContractArg arg);
        /// <summary>
        /// Unlike CancelOrder, which returns a plain ResultInfo, SendOrder's result carries a
        /// string payload.
        /// </summary>
        public ResultInfo<string> SendOrder(SendOrderArg arg);
        public ResultInfo CancelOrder(CancelOrderArg arg);
        public ResultInfo<List<string>> GetNoticeInfo();
        public ResultInfo<int> GetSettlementInfoConfirm();
        public ResultInfo<string> GetSettlementInfo(GetSettlementInfoArg arg);
        public ResultInfo SettlementInfoConfirm();
        public ResultInfo<List<ContractMargin>> GetContractMargin(GetContractMarginArg arg);
        public ResultInfo<List<ContractCommision>> GetContractCommision(GetContractCommisionArg arg);
        public ResultInfo<List<QueryCustomizedRateRsp>> GetCustomizedRate(GetCustomizedRateArg arg);
        public ResultInfo SetCustomizedRate(SetCustomizedRateArg arg);
        public ResultInfo ModifyUserPassword(ModifyPasswordArg arg);
        public ResultInfo ModifyFundAccountPassword(ModifyPasswordArg arg);
        public ResultInfo<List<TransferSerial>> GetTransferSerial(GetTransferSerialArg arg);
        public ResultInfo<List<ContractBank>> GetContractBanks();
        /// <summary>
        /// Transfers return only a plain ResultInfo; OnBankBrokerChanged is the interface's
        /// separate notification for this area.
        /// </summary>
        public ResultInfo ReqBankToBroker(BankBrokerTransferArg arg);
        public ResultInfo ReqBrokerToBank(BankBrokerTransferArg arg);
        public ResultInfo<double> GetBankBalance(GetBankBalanceArg arg);
        public ResultInfo<CFMMCTradingAccount> GetCFMMCTradingAccountToken();
        public ResultInfo<BrokerTradingParams> QryBrokerTradingParams();
        public ResultInfo<InvestorInfo> GetInvestorInfo();
        public ResultInfo<TradeLoginInfo> GetTradeLoginInfo();
        public void Stop();
    }

    public interface ITradeCache
    {
        /// <summary>
        /// Dictionary is not safe for concurrent writes, and the setter lets the whole dictionary
        /// be replaced, so readers holding the old reference keep seeing old contents.
        /// </summary>
        public Dictionary<string, ContractInfo> ContractDict { get; set; }
        public bool IsInitContractInfos { get; set; }
    }
}
