/*
 * Exposes the same trading API as ITradeCaller, but each call takes a BrokerAccount as its first
 * argument, so one service can front many registered callers. Register and UnRegister maintain
 * that set of callers. The events mirror the caller events and tag each payload with its account.
 * Queries, order entry, bank transfers, passwords and certificates keep ITradeCaller's argument
 * types and result shapes.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

public interface ITradeCallerService
{
    /// <summary>
    /// The seven events match ITradeCaller's seven event signatures one for one, so handlers
    /// written for a single caller fit here unchanged.
    /// </summary>
    event Action<BrokerAccount, string> OnConnected;
    event Action<BrokerAccount, string> OnDisConnected;
    event Action<BrokerAccount, OrderInfo> OnOrderChanged;
    event Action<BrokerAccount, TransactionInfo> OnTransactionChanged;
    event Action<BrokerAccount, ExecOrderInfo> OnExecOrderChanged;
    event Action<BrokerAccount, TradeMsg> Notify;
    event Action<BrokerAccount> OnBankBrokerChanged;

    /// <summary>
    /// Registration is synchronous here, unlike the awaited Register on the order and position data
    /// centers.
    /// </summary>
    void Register(ITradeCaller tradeCaller);

    void UnRegister(ITradeCaller tradeCaller);

    /// <summary>
    /// Returns ResultInfo&lt;bool&gt; where ITradeCaller exposes a bare IsValid property, because
    /// the account passed in is looked up rather than implied.
    /// </summary>
    ResultInfo<bool> GetIsValid(BrokerAccount account);

    #region API

    Task<ResultInfo<List<ContractInfo>>> GetContractInfo(BrokerAccount account, GetContractArg arg);

    Task<ResultInfo<List<ContractMargin>>> GetContractMargin(BrokerAccount account, GetContractMarginArg arg);

    Task<ResultInfo<List<OptionTradeCost>>> GetCFFEXOptionMargin(BrokerAccount account, GetOptionTradeCostArg arg);

    Task<ResultInfo<List<ContractCommision>>> GetContractCommision(BrokerAccount account, GetContractCommisionArg arg);

    Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(BrokerAccount account, GetCustomizedRateArg arg);

    Task<ResultInfo> SetCustomizedRate(BrokerAccount account, SetCustomizedRateArg arg);

    /// <summary>
    /// This is void on ITradeCaller but returns ResultInfo here, giving the account-addressed form
    /// an outcome to report.
    /// </summary>
    ResultInfo ClearCommissionAndMarginCache(BrokerAccount account);

    Task<ResultInfo<AssetInfo>> GetAssestInfo(BrokerAccount account);

    Task<ResultInfo<List<OrderInfo>>> GetOrderInfo(BrokerAccount account);

    /// <summary>
    /// useTrafficControl defaults to true for both position and position-detail queries, matching
    /// the ITradeCaller defaults.
    /// </summary>
    Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(BrokerAccount account, bool useTrafficControl = true);

    Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(BrokerAccount account, bool useTrafficControl = true);

    Task<ResultInfo<List<TransactionInfo>>> GetTransactionInfo(BrokerAccount account);

    Task<ResultInfo<List<string>>> GetNoticeInfo(BrokerAccount account);

    Task<ResultInfo<InvestorInfo>> GetInvestorInfo(BrokerAccount account);

    Task<ResultInfo<TradeLoginInfo>> GetTradeLoginInfo(BrokerAccount account);

    Task<ResultInfo<CFMMCTradingAccount>> GetCFMMCTradingAccountToken(BrokerAccount account);

    Task<ResultInfo<string>> GetSettlementInfo(BrokerAccount account, GetSettlementInfoArg arg);

    Task<ResultInfo<int>> GetSettlementInfoConfirm(BrokerAccount account);

    Task<ResultInfo> SettlementInfoConfirm(BrokerAccount account);

    /// <summary>
    /// Order submission and multi-send return ResultInfo&lt;string&gt; carrying a string payload,
    /// while CancelOrder returns a plain ResultInfo.
    /// </summary>
    Task<ResultInfo<string>> SendOrder(BrokerAccount account, SendOrderArg arg);

    Task<ResultInfo<string>> MultiSendOrder(BrokerAccount account, MultiSendOrderArg arg);

    Task<ResultInfo> CancelOrder(BrokerAccount account, CancelOrderArg arg);

    /// <summary>
    /// The bank methods take their own argument objects plus the account. Both transfer directions
    /// share the BankBrokerTransferArg type.
    /// </summary>
    Task<ResultInfo<double>> GetBankBalance(BrokerAccount account, GetBankBalanceArg arg);

    Task<ResultInfo<List<ContractBank>>> GetContractBanks(BrokerAccount account);

    Task<ResultInfo<List<TransferSerial>>> GetTransferSerial(BrokerAccount account, GetTransferSerialArg arg);

    Task<ResultInfo> ReqBankToBroker(BrokerAccount account, BankBrokerTransferArg arg);

    Task<ResultInfo> ReqBrokerToBank(BrokerAccount account, BankBrokerTransferArg arg);

    Task<ResultInfo> ModifyUserPassword(BrokerAccount account, ModifyPasswordArg arg);

    Task<ResultInfo> ModifyFundAccountPassword(BrokerAccount account, ModifyPasswordArg arg);

    Task<ResultInfo<List<ExecOrderInfo>>> GetExecOrder(BrokerAccount account);

    /// <summary>
    /// Exec orders follow the same pattern as normal orders: sending yields
    /// ResultInfo&lt;string&gt;, and cancelling yields a plain ResultInfo.
    /// </summary>
    Task<ResultInfo<string>> SendExecOrder(BrokerAccount account, SendExecOrderArg arg);

    Task<ResultInfo> CancelExecOrder(BrokerAccount account, CancelExecOrderArg arg);

    Task<ResultInfo> SendForQuote(BrokerAccount account, SymbolInfo arg);

    Task<ResultInfo<List<ForQuoteInfo>>> GetForQuote(BrokerAccount account);

    Task<ResultInfo> CertEnroll(BrokerAccount account);

    Task<ResultInfo> CertDelay(BrokerAccount account);

    Task<ResultInfo> CertRevoke(BrokerAccount account, string certID);

    Task<ResultInfo> ResetPin(BrokerAccount account, string pin);

    #endregion

}
