using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 登录交易账户
/// </summary>
public interface ITradeLoginService
{
    /// <summary>
    /// 登录检查结束
    /// </summary>
    event Action<ResultInfo<BrokerAccount>>? Inited;

    /// <summary>
    /// 登陆成功事件
    /// </summary>
    event Action<BrokerAccount>? LoginSucceed;

    /// <summary>
    /// 登录交易账户（根据初始化结果判断是否需要重试),在现有trader状态为非错误、初始化状态、已登录状态情况下，不进行任何动作
    /// </summary>
    /// <returns></returns>
    Task<ResultInfo> BeginLoginWithRetry(BrokerAccount account, bool checkAccess = true, bool isReTry = false);

    /// <summary>
    /// 关闭交易账户
    /// </summary>
    /// <param name="account"></param>
    void DisposeTrader(BrokerAccount account);

    /// <summary>
    /// 获取交易接口
    /// </summary>
    /// <param name="account"></param>
    /// <returns></returns>
    ITradeCaller GetTradeCaller(BrokerAccount account);
}
