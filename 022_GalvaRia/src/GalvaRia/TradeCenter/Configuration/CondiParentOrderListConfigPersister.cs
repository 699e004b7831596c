/*
 * Loads and saves the per-user conditional parent order list as a JSON file through the
 * UserJsonConfigPersister base. After each load, it drops entries that lack a parent order id or a
 * child order number list, so readers can rely on both.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter.ConditionOrders;
using GalvaRia.TradeCenter.Infrastructure;

namespace GalvaRia.TradeCenter.Configuration;

internal sealed class CondiParentOrderListConfigPersister
    : UserJsonConfigPersister<CondiParentOrderListModel>
{
    private const string ConfigFileName = "condition-parent-orders.json";

    internal CondiParentOrderListConfigPersister()
        : base(ConfigFileName, TradeCorePaths.GetConditionParentOrderPath)
    {
    }

    /// <summary>
    /// Lets the caller supply how the storage identity is resolved and how it maps to a file path,
    /// in place of the default path resolver.
    /// </summary>
    internal CondiParentOrderListConfigPersister(
        System.Func<string> identityResolver,
        System.Func<string, string> filePathResolver)
        : base(ConfigFileName, identityResolver, filePathResolver)
    {
    }

    protected override CondiParentOrderListModel CreateDefault() =>
        new CondiParentOrderListModel();

    protected override void NormalizeAfterLoad(
        CondiParentOrderListModel config,
        JsonObject source)
    {
        // A null list becomes an empty list. Otherwise null orders, orders with a null or empty
        // ParentOrderId and orders with null ChildOrderNos are removed.
        config.ParentOrders = config.ParentOrders == null
            ? new List<CondiParentOrder>()
            : config.ParentOrders.Where(order =>
                    !string.IsNullOrEmpty(order?.ParentOrderId)
                    && order.ChildOrderNos != null)
                .ToList();
    }
}
