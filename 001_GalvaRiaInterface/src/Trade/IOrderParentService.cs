using GalvaRia.Model;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Tracks parent orders and the child order IDs attached to them.
/// </summary>
public interface IOrderParentService
{

    /// <summary>
    /// An empty tradeGroupID is the default, so an order ID alone is enough to look up.
    /// </summary>
    ParentOrder GetParentOrder(string orderID, string tradeGroupID="");

    /// <summary>
    /// Unlike GetParentOrder, this lookup is asynchronous.
    /// </summary>
    Task<ParentOrder> GetParentOrderByID(string parentOrderID);

    /// <summary>
    /// 添加订单
    /// </summary>
    /// <param name="parentOrderID"></param>
    /// <param name="account"></param>
    /// <param name="orderID"></param>
    Task AddOrder(string parentOrderID, BrokerAccount account, string orderID);

    /// <summary>
    /// 添加父单
    /// </summary>
    /// <param name="parentOrder">父单对象</param>
    Task AddParentOrder(ParentOrder parentOrder);

    /// <summary>
    /// 移除
    /// </summary>
    /// <param name="account"></param>
    Task Remove(BrokerAccount account);

    /// <summary>
    /// 移除组
    /// </summary>
    /// <param name="groupID"></param>
    Task Remove(string groupID);

}
