/*
 * Keeps TradeGroup items addressed by string ID, with events for adding, removing and strategy
 * updates. GetOrderQuantity has two overloads: one by group ID with a BrokerAccount, one by
 * TradeGroup with a TradeAccount.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ITradeGroupService
{
    event Action<TradeGroup>? AddTradeGroupEvent;

    event Action<TradeGroup>? RemoveTradeGroupEvent;

    event Action<TradeGroup>? UpdateGroupStrategyEvent;

    List<TradeGroup> GetGroups();

    /// <summary>
    /// Returns bool?, so null is a third answer next to true and false.
    /// </summary>
    bool? GetLoginStatus(string groupID);

    bool IsAllAccountsChecked(string groupID);

    Task<ResultInfo<TradeGroup>> AddGroup(string groupName);

    Task<ResultInfo> RemoveGroup(string groupID);

    Task<ResultInfo> UpdateGroupStrategy(string groupID, TradeGroupStrategy tradeGroupStrategy);

    Task<ResultInfo> UpTop(string groupID);

    int GetOrderQuantity(string groupID, int inputVol, BrokerAccount account);

    int GetOrderQuantity(TradeGroup group, int inputVol, TradeAccount account);
}
