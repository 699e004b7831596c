/*
 * Declares a per-account order store fed by registered trade callers. Register is awaited but
 * UnRegister is synchronous, and reads return lists for one account or several. Events report
 * changed orders, changed effective orders and orders paired with a transaction.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade
{
    public interface IOrderDataCenter
    {
        /// <summary>
        /// 数据变化（新增或更改）
        /// BrokerAccount - 数据变化的账户
        /// OrderInfo - 变化的数据
        /// </summary>
        event Action<BrokerAccount, OrderInfo> OrderDataChanged;

        /// <summary>
        /// 有效委托变化
        /// </summary>
        event Action<BrokerAccount, OrderInfo> OnEffectOrderChanged;

        /// <summary>
        /// Carries both the order and the transaction tied to it, unlike the two order-only events
        /// above.
        /// </summary>
        event Action<BrokerAccount, OrderInfo, TransactionInfo> TransactionOrderDataChanged;

        Task Register(ITradeCaller trader);

        void UnRegister(ITradeCaller trader);

        List<OrderInfo> Get(List<BrokerAccount> accounts);

        List<OrderInfo> Get(BrokerAccount account);

        List<OrderInfo> GetOpenOrderInfos(BrokerAccount account);

        /// <summary>
        /// 请求检索
        /// </summary>
        /// <param name="account"></param>
        /// <param name="init">是否初始化化</param>
        Task Request(BrokerAccount account, string source, bool init = false);
    }
}
