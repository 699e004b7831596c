/*
 * Loads the conditional parent order list from condition-parent-orders.json through the shared
 * user JSON persister. It supplies an empty model as the default and prunes unusable entries after
 * each load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter.ConditionOrders;

namespace App.ConditionalOrder;

internal sealed class ConditionParentOrderPersister : UserJsonConfigPersister<CondiParentOrderListModel>
{
    private const string FileName = "condition-parent-orders.json";

    internal ConditionParentOrderPersister() : base(FileName, UserDataPaths.GetConditionParentOrdersPath, null)
    {
    }

    internal ConditionParentOrderPersister(Func<string> storageDirectory, Func<string, string>? resolveFilePathAndEnsureDirectory)
        : base(FileName, storageDirectory, resolveFilePathAndEnsureDirectory, null)
    {
    }

    protected override CondiParentOrderListModel CreateDefault()
    {
        return new CondiParentOrderListModel();
    }

    /// <summary>
    /// A missing list becomes an empty list without quarantining the file. Otherwise, entries that
    /// are null, lack a ParentOrderId or have a null ChildOrderNos are dropped, so consumers can
    /// read child numbers without null checks.
    /// </summary>
    protected override void NormalizeAfterLoad(CondiParentOrderListModel config, JsonObject? source)
    {
        config.ParentOrders = config.ParentOrders is null
            ? new List<CondiParentOrder>()
            : [..config.ParentOrders
                .Where(item => !string.IsNullOrEmpty(item?.ParentOrderId) && item.ChildOrderNos is not null)];
    }
}
