/*
 * Contract for parent orders: lookup by parent or child order ID, creation, attaching per-account
 * child orders, and removal by account or group.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface IOrderParentService
{
    Task<ParentOrder?> GetParentOrderByID(string parentOrderID);

    ParentOrder? GetParentOrder(string orderID, string tradeGroupID = "");

    Task AddParentOrder(ParentOrder parentOrder);

    Task AddOrder(string parentOrderID, BrokerAccount account, string orderID);

    Task Remove(BrokerAccount account);

    Task Remove(string groupID);
}
