/*
 * Trading-account login: BeginLoginWithRetry starts a login and yields an ITradeCaller, Inited
 * reports each outcome wrapped in ResultInfo, and LoginSucceed passes only the caller.
 * IsAccoutLogging checks one account, and InitVarietyAndContract takes the resulting ITradeCaller
 * with optional counter types.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ILoginTrader
{
    public event Action<ResultInfo<ITradeCaller>> Inited;
    public event Action<ITradeCaller> LoginSucceed;
    public bool IsAccoutLogging(BrokerAccount account);

    /// <summary>
    /// 开始交易账户的登入（内部会缓存，尝试重登入）
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <param name="checkAccess">是否需要检查交易账户的完整权限</param>
    /// <param name="isReTry">是否是重登入</param>
    public Task<ResultInfo<ITradeCaller>> BeginLoginWithRetry(BrokerAccount account, bool checkAccess = true, bool isReTry = false);

    /// <summary>
    /// 交易账户登录成功后会调用这个来设置基础合约和品种（必须先运行，才可以进行下单操作，细分出来的初始化）
    /// </summary>
    /// <param name="trade">要初始化品种合约和合约信息的交易账户</param>
    /// <param name="counterTypes">柜台类型集合</param>
    public Task InitVarietyAndContract(ITradeCaller trade, List<CounterType> counterTypes = null);
}
