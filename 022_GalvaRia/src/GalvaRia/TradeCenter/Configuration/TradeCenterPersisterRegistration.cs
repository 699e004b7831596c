/*
 * Registers the trade center's fixed per-user persisters for accounts, groups and conditional
 * parent orders. It also registers a factory that builds a ParentOrderListConfigPersister per
 * instance name, and Create requires that name to be a yyyyMMdd trade date.
 */
using System;
using GalvaRia.ServiceBase.Configuration;

namespace GalvaRia.TradeCenter.Configuration;

public static class TradeCenterPersisterRegistration
{
    public static void Register(ConfigPersisterRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        registry.RegisterPersister(new TradeAccountListConfigPersister());
        registry.RegisterPersister(new TradeGroupListConfigPersister());
        registry.RegisterPersister(new CondiParentOrderListConfigPersister());

        InstanceConfigPersisterFactory parentOrderFactory = new();
        parentOrderFactory.Register<ParentOrderListModel>(
            ParentOrderListConfigPersister.Create);
        registry.RegisterFactory(parentOrderFactory);
    }
}
