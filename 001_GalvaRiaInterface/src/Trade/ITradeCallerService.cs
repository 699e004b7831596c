/*
 * Declares the per-account trading surface, in which every query or command takes a BrokerAccount
 * first and answers with a ResultInfo, mostly wrapped in a Task. An ITradeCaller is attached with
 * Register and detached with UnRegister. The seven events all pass the BrokerAccount back with
 * each pushed update, so one subscriber can serve many accounts; all of them except
 * OnBankBrokerChanged also carry a payload.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ITradeCallerService
{
    /// <summary>
    /// The string beside the account is filled in by whoever raises the event; OnDisConnected has
    /// the same shape.
    /// </summary>
    event Action<BrokerAccount, string> OnConnected;

    event Action<BrokerAccount, string> OnDisConnected;

    event Action<BrokerAccount, OrderInfo> OnOrderChanged;

    event Action<BrokerAccount, TransactionInfo> OnTransactionChanged;

    event Action<BrokerAccount, ExecOrderInfo> OnExecOrderChanged;

    event Action<BrokerAccount, TradeMsg> Notify;

    event Action<BrokerAccount> OnBankBrokerChanged;

    void Register(ITradeCaller tradeCaller);

    void UnRegister(ITradeCaller tradeCaller);

    /// <summary>
    /// Synchronous, unlike most members, so the answer must be at hand without a round trip.
    /// </summary>
    ResultInfo<bool> GetIsValid(BrokerAccount account);

    Task<ResultInfo<List<ContractInfo>>> GetContractInfo(BrokerAccount account, GetContractArg arg);

    Task<ResultInfo<List<ContractMargin>>> GetContractMargin(BrokerAccount account, GetContractMarginArg arg);

    Task<ResultInfo<List<OptionTradeCost>>> GetCFFEXOptionMargin(BrokerAccount account, GetOptionTradeCostArg arg);

    Task<ResultInfo<List<ContractCommision>>> GetContractCommision(BrokerAccount account, GetContractCommisionArg arg);

    Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(BrokerAccount account, GetCustomizedRateArg arg);

    Task<ResultInfo> SetCustomizedRate(BrokerAccount account, SetCustomizedRateArg arg);

    /// <summary>
    /// Also synchronous, and returns a plain ResultInfo with no value.
    /// </summary>
    ResultInfo ClearCommissionAndMarginCache(BrokerAccount account);

    Task<ResultInfo<AssetInfo>> GetAssestInfo(BrokerAccount account);

    Task<ResultInfo<List<OrderInfo>>> GetOrderInfo(BrokerAccount account);

    /// <summary>
    /// useTrafficControl defaults to true; passing false is how a caller opts out, and
    /// GetPositionDetail takes the same switch.
    /// </summary>
    Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(BrokerAccount account, bool useTrafficControl = true);

    Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(BrokerAccount account, bool useTrafficControl = true);

    Task<ResultInfo<List<TransactionInfo>>> GetTransactionInfo(BrokerAccount account);

    Task<ResultInfo<List<string>>> GetNoticeInfo(BrokerAccount account);

    Task<ResultInfo<InvestorInfo>> GetInvestorInfo(BrokerAccount account);

    Task<ResultInfo<TradeLoginInfo>> GetTradeLoginInfo(BrokerAccount account);

    Task<ResultInfo<CFMMCTradingAccount>> GetCFMMCTradingAccountToken(BrokerAccount account);

    Task<ResultInfo<string>> GetSettlementInfo(BrokerAccount account, GetSettlementInfoArg arg);

    /// <summary>
    /// Yields an int rather than a bool, so the answer is a value, not a yes or no, unlike
    /// SettlementInfoConfirm, which returns no value.
    /// </summary>
    Task<ResultInfo<int>> GetSettlementInfoConfirm(BrokerAccount account);

    Task<ResultInfo> SettlementInfoConfirm(BrokerAccount account);

    /// <summary>
    /// The string in the result is whatever the implementation hands back for the placed order;
    /// MultiSendOrder and SendExecOrder answer the same way.
    /// </summary>
    Task<ResultInfo<string>> SendOrder(BrokerAccount account, SendOrderArg arg);

    Task<ResultInfo<string>> MultiSendOrder(BrokerAccount account, MultiSendOrderArg arg);

    Task<ResultInfo> CancelOrder(BrokerAccount account, CancelOrderArg arg);

    Task<ResultInfo<double>> GetBankBalance(BrokerAccount account, GetBankBalanceArg arg);

    Task<ResultInfo<List<ContractBank>>> GetContractBanks(BrokerAccount account);

    Task<ResultInfo<List<TransferSerial>>> GetTransferSerial(BrokerAccount account, GetTransferSerialArg arg);

    /// <summary>
    /// Both transfer directions take the same BankBrokerTransferArg, as both password changes share
    /// ModifyPasswordArg.
    /// </summary>
    Task<ResultInfo> ReqBankToBroker(BrokerAccount account, BankBrokerTransferArg arg);

    Task<ResultInfo> ReqBrokerToBank(BrokerAccount account, BankBrokerTransferArg arg);

    Task<ResultInfo> ModifyUserPassword(BrokerAccount account, ModifyPasswordArg arg);

    Task<ResultInfo> ModifyFundAccountPassword(BrokerAccount account, ModifyPasswordArg arg);

    Task<ResultInfo<List<ExecOrderInfo>>> GetExecOrder(BrokerAccount account);

    Task<ResultInfo<string>> SendExecOrder(BrokerAccount account, SendExecOrderArg arg);

    Task<ResultInfo> CancelExecOrder(BrokerAccount account, CancelExecOrderArg arg);

    Task<ResultInfo> SendForQuote(BrokerAccount account, SymbolInfo arg);

    Task<ResultInfo<List<ForQuoteInfo>>> GetForQuote(BrokerAccount account);

    Task<ResultInfo> CertEnroll(BrokerAccount account);

    Task<ResultInfo> CertDelay(BrokerAccount account);

    /// <summary>
    /// Only this certificate call names a certificate; CertEnroll and CertDelay take the account
    /// alone.
    /// </summary>
    Task<ResultInfo> CertRevoke(BrokerAccount account, string certID);

    Task<ResultInfo> ResetPin(BrokerAccount account, string pin);
}
