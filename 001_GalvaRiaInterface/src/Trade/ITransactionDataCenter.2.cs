using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Per-account transaction data cache; a trader has to be registered before Request can fill its
/// data or the change event can fire for it.
/// </summary>
public interface ITransactionDataCenter
{
    /// <summary>
    /// 交易账户数据变化事件
    /// </summary>
    event Action<BrokerAccount, TransactionInfo>? TransactionDataChanged;

    /// <summary>
    /// 注册账户交易数据
    /// </summary>
    /// <param name="trader"></param>
    Task Register(ITradeCaller trader);

    /// <summary>
    /// 取消注册账户交易数据
    /// </summary>
    /// <param name="trader"></param>
    void UnRegister(ITradeCaller trader);

    /// <summary>
    /// 向接口请求交易数据
    /// </summary>
    /// <param name="account"></param>
    /// <param name="source"></param>
    /// <param name="init"></param>
    /// <returns></returns>
    Task Request(BrokerAccount account, string source, bool init = false);

    /// <summary>
    /// 获取交易数据
    /// </summary>
    /// <param name="accounts"></param>
    /// <returns></returns>
    List<TransactionInfo> Get(List<BrokerAccount> accounts);

    /// <summary>
    /// 获取交易数据
    /// </summary>
    /// <param name="account"></param>
    /// <returns></returns>
    List<TransactionInfo> Get(BrokerAccount account);
}
