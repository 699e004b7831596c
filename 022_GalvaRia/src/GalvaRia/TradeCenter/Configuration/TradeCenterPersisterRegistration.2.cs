using System;
using App.ConditionalOrder;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter;

namespace GalvaRia.TradeCenter.Configuration;

/// <summary>
/// TradeCenter 模块「单例模型 + 持久化器」统一注册入口。
/// 把交易中心模块涉及的三个单例持久化器注册到 <paramref name="registry"/>。
/// </summary>
public static class TradeCenterPersisterRegistration
{
    /// <summary>
    /// 注册 TradeCenter 模块的所有单例模型与动态实例工厂持久化器。
    /// 注册三种类型的持久化器：
    /// 1. 用户账户列表（multi.json：TradeAccountListModel）
    /// 2. 用户分组（group.json：TradeGroupListModel）
    /// 3. 条件母单（condition-parent-orders.json：ParentOrderSnapshot）
    /// 另外注册 ParentOrderListModel 的动态实例工厂（按交易日）。
    /// </summary>
    /// <param name="registry">持久化器注册表。</param>
    public static void Register(ConfigPersisterRegistry registry)
    {
        // Register runs once per registry, and a second call would try to add the same persisters
        // again.
        ArgumentNullException.ThrowIfNull(registry);

        // 单例持久化器注册
        // 交易账户列表
        registry.RegisterPersister(new TradeAccountPersister());
        // 交易账户分组
        registry.RegisterPersister(new TradeGroupPersister());
        // 条件母单
        registry.RegisterPersister(new ConditionParentOrderPersister());

        // 动态实例工厂持久化器注册
        // 父单结果（ParentOrderListModel）
        InstanceConfigPersisterFactory parentOrderListfactory = new InstanceConfigPersisterFactory();
        // Parent order results live in one file per trade date, so they come from a factory keyed
        // by instance name and are not registered as a singleton.
        parentOrderListfactory.Register<ParentOrderListModel>(ParentOrderListPersister.Create);

        registry.RegisterFactory(parentOrderListfactory);
    }
}
