using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Contract for account groups; the three events let views track groups being added, removed or
/// having their login strategy changed without polling GetGroups.
/// </summary>
public interface ITradeGroupService
{
    /// <summary>
    /// 添加账户分组事件
    /// </summary>
    event Action<TradeGroup> AddTradeGroupEvent;

    /// <summary>
    /// 删除账户分组事件
    /// </summary>
    event Action<TradeGroup> RemoveTradeGroupEvent;

    /// <summary>
    /// 修改组内账户登录策略
    /// </summary>
    event Action<TradeGroup> UpdateGroupStrategyEvent;

    /// <summary>
    /// 获取账户分组
    /// </summary>
    /// <returns></returns>
    List<TradeGroup> GetGroups();

    /// <summary>
    /// 获取组的登录状态
    /// </summary>
    /// <param name="groupID"></param>
    /// <returns></returns>
    bool? GetLoginStatus(string groupID);

    /// <summary>
    /// 判断组内是否所有账户都被选中
    /// </summary>
    /// <param name="groupID"></param>
    /// <returns></returns>
    bool IsAllAccountsChecked(string groupID);

    /// <summary>
    /// 添加账户分组
    /// </summary>
    /// <param name="groupName"></param>
    /// <returns></returns>
    Task<ResultInfo<TradeGroup>> AddGroup(string groupName);

    /// <summary>
    /// 删除账户分组
    /// </summary>
    /// <param name="groupID"></param>
    /// <returns></returns>
    Task<ResultInfo> RemoveGroup(string groupID);

    /// <summary>
    /// 修改组内账户登录策略
    /// </summary>
    /// <param name="groupID"></param>
    /// <param name="tradeGroupStrategy"></param>
    /// <returns></returns>
    Task<ResultInfo> UpdateGroupStrategy(string groupID, TradeGroupStrategy tradeGroupStrategy);

    /// <summary>
    /// Moves the group to the top of the group order; like the other mutations it reports success
    /// or failure through ResultInfo instead of throwing.
    /// </summary>
    Task<ResultInfo> UpTop(string groupID);

    /// <summary>
    /// 获取组下账户的下单数量
    /// </summary>
    /// <param name="groupID"></param>
    /// <param name="inputVol"></param>
    /// <param name="account"></param>
    /// <returns></returns>
    int GetOrderQuantity(string groupID, int inputVol, BrokerAccount account);

    /// <summary>
    /// 获取组下账户的下单数量
    /// </summary>
    /// <param name="group"></param>
    /// <param name="inputVol"></param>
    /// <param name="account"></param>
    /// <returns></returns>
    int GetOrderQuantity(TradeGroup group, int inputVol, TradeAccount account);
}
