using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 交易器 接口
/// 逻辑上：一个交易器 对应一个用户账户 对应一个交易链路
/// </summary>
public interface ITradeCaller
{
    /// <summary>
    /// 交易账户
    /// </summary>
    BrokerAccount BrokerAccount { get; set; }

    /// <summary>
    /// 经纪商类型
    /// </summary>
    public CounterType CounterType { get; }

    /// <summary>
    /// 是否登录
    /// </summary>
    public bool IsValid { get; }

    #region Events

    /// <summary>
    /// 委托变化
    /// </summary>
    event Action<BrokerAccount, OrderInfo> OnOrderChanged;

    /// <summary>
    /// 成交变化
    /// </summary>
    event Action<BrokerAccount, TransactionInfo> OnTransactionChanged;

    /// <summary>
    /// 已经连接
    /// </summary>
    event Action<BrokerAccount, string> OnConnected;

    /// <summary>
    /// 已经断开
    /// </summary>
    event Action<BrokerAccount, string> OnDisConnected;

    /// <summary>
    /// 询价变化
    /// </summary>
    event Action<BrokerAccount, ExecOrderInfo> OnExecOrderChanged;

    /// <summary>
    /// 银期转账变化
    /// </summary>
    event Action<BrokerAccount> OnBankBrokerChanged;

    /// <summary>
    /// 通知消息
    /// </summary>
    event Action<BrokerAccount, TradeMsg> Notify;

    #endregion

    #region API

    /// <summary>
    /// Call before other API members; a failed Init is reported through ResultInfo.
    /// </summary>
    Task<ResultInfo> Init();

    /// <summary>
    ///  查询合约信息  
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo<List<ContractInfo>>> GetContractInfo(GetContractArg arg);

    /// <summary>
    /// 查询合约保证金率
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo<List<ContractMargin>>> GetContractMargin(GetContractMarginArg arg);

    /// <summary>
    /// 查询中金所期权成交参数（保证金）
    /// </summary>
    Task<ResultInfo<List<OptionTradeCost>>> GetCFFEXOptionMargin(GetOptionTradeCostArg arg);

    /// <summary>
    /// 查询手续费率
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo<List<ContractCommision>>> GetContractCommision(GetContractCommisionArg arg);

    /// <summary>
    /// 查询交易账户自定义费率
    /// </summary>
    Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(GetCustomizedRateArg arg);

    /// <summary>
    /// 设置交易账户自定义费率
    /// </summary>
    Task<ResultInfo> SetCustomizedRate(SetCustomizedRateArg arg);

    /// <summary>
    /// 清除保证金和手续费率本地缓存
    /// </summary>
    void ClearCommissionAndMarginCache();

    #region 信息查询

    /// <summary>
    /// 查询交易账户的资金数据
    /// </summary>
    Task<ResultInfo<AssetInfo>> GetAssestInfo();

    /// <summary>
    /// 查询交易账户的委托数据
    /// </summary>
    Task<ResultInfo<List<OrderInfo>>> GetOrderInfo();

    /// <summary>
    /// 查询交易账户的持仓数据
    /// </summary>
    Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(bool useTrafficControl = true);

    /// <summary>
    /// 查询持仓明细
    /// </summary>
    Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(bool useTrafficControl = true);

    /// <summary>
    /// 查询交易账户的成交数据
    /// </summary>
    Task<ResultInfo<List<TransactionInfo>>> GetTransactionInfo();

    /// <summary>
    /// 查询交易账户
    /// </summary>
    Task<ResultInfo<InvestorInfo>> GetInvestorInfo();

    /// <summary>
    /// 查询交易登录信息
    /// </summary>
    Task<ResultInfo<TradeLoginInfo>> GetTradeLoginInfo();

    /// <summary>
    ///  查询交易所公告
    /// </summary>
    Task<ResultInfo<List<string>>> GetNoticeInfo();

    /// <summary>
    /// 查询交易所指定日期的结算单
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo<string>> GetSettlementInfo(GetSettlementInfoArg arg);

    /// <summary>
    /// 查询最后一次交易所结算单的确认信息
    /// </summary>
    /// <returns></returns>
    Task<ResultInfo<int>> GetSettlementInfoConfirm();

    /// <summary>
    /// 交易所结算单确认
    /// </summary>
    /// <returns></returns>
    Task<ResultInfo> SettlementInfoConfirm();

    /// <summary>
    /// 查询银行账户余额
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo<double>> GetBankBalance(GetBankBalanceArg arg);

    /// <summary>
    /// 查询签约银行信息
    /// </summary>
    /// <returns></returns>
    Task<ResultInfo<List<ContractBank>>> GetContractBanks();

    /// <summary>
    /// 查询转账流水
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo<List<TransferSerial>>> GetTransferSerial(GetTransferSerialArg arg);

    /// <summary>
    /// 请求银行转账到期货
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo> ReqBankToBroker(BankBrokerTransferArg arg);

    /// <summary>
    /// 请求期货转账到银行
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo> ReqBrokerToBank(BankBrokerTransferArg arg);

    /// <summary>
    /// 查询CFMMC帐号Key
    /// </summary>
    /// <returns></returns>
    Task<ResultInfo<CFMMCTradingAccount>> GetCFMMCTradingAccountToken();

    #endregion

    #region 下单交互
    /// <summary>
    /// 发出委托
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo<string>> SendOrder(SendOrderArg arg);

    /// <summary>
    /// 全产品系指令语言支持send,send+遍历和并发
    /// </summary>
    Task<ResultInfo<string>> MultiSendOrder(MultiSendOrderArg arg);

    /// <summary>
    /// 撤单
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo> CancelOrder(CancelOrderArg arg);

    /// <summary>
    /// 询价
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo<string>> SendExecOrder(SendExecOrderArg arg);

    /// <summary>
    /// 查询交易账户的询价数据
    /// </summary>
    Task<ResultInfo<List<ExecOrderInfo>>> GetExecOrder();

    /// <summary>
    /// 撤销询价
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo> CancelExecOrder(CancelExecOrderArg arg);

    /// <summary>
    /// 发出期权询价
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo> SendForQuote(SymbolInfo arg);

    /// <summary>
    /// 查询交易账户的期权询价数据
    /// </summary>
    Task<ResultInfo<List<ForQuoteInfo>>> GetForQuote();

    #endregion

    #region 密码 证书 

    /// <summary>
    /// 修改用户密码
    /// </summary>
    Task<ResultInfo> ModifyUserPassword(ModifyPasswordArg arg);

    /// <summary>
    /// 资金账户口令修改
    /// </summary>
    Task<ResultInfo> ModifyFundAccountPassword(ModifyPasswordArg arg);

    /// <summary>
    /// 申请数字证书
    /// </summary>
    Task<ResultInfo> CertEnroll();

    /// <summary>
    /// 延长时间
    /// </summary>
    Task<ResultInfo> CertDelay();

    /// <summary>
    /// 证书撤销
    /// </summary>
    Task<ResultInfo> CertRevoke(string certID);

    /// <summary>
    /// 重设 Pin
    /// </summary>
    Task<ResultInfo> ResetPin(string pin);

    #endregion

    /// <summary>
    /// Declared directly on this interface, since ITradeCaller does not inherit IDisposable.
    /// </summary>
    void Dispose();

    #endregion

}
