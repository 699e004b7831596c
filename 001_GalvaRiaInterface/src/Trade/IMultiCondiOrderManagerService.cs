/*
 * Declares the contract for managing multi-condition parent orders. The lifecycle calls (create,
 * pause, start, cancel) are async, return MultiCondiOrderResult and take an optional cancellation
 * token. Synchronous members look up parent orders and bind or drop child orders, accounts and
 * groups.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;
using System.Collections.Generic;

namespace GalvaRia.Interface.Trade
{
    public interface IMultiCondiOrderManagerService
    {
        System.Threading.Tasks.Task<MultiCondiOrderResult> CreateAsync(MultiCondiOrderRequest request,
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<MultiCondiOrderResult> PauseAsync(string parentOrderId,
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<MultiCondiOrderResult> StartAsync(string parentOrderId,
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<MultiCondiOrderResult> CancelAsync(string parentOrderId,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// GetParentOrder finds a parent from a child order number, with the group id defaulting to
        /// an empty string. GetParentOrderById takes the parent's own id.
        /// </summary>
        CondiParentOrder GetParentOrder(string orderNo, string groupId = "");
        CondiParentOrder GetParentOrderById(string parentOrderId);
        IReadOnlyList<CondiParentOrder> GetParentOrders(string groupId);
        /// <summary>
        /// BindOrder links one account's order number to a parent. RemoveAccount is scoped to a
        /// single group, while RemoveGroup drops the whole group.
        /// </summary>
        void BindOrder(string parentOrderId, BrokerAccount account, string orderNo);
        void RemoveAccount(BrokerAccount account, string groupId);
        void RemoveGroup(string groupId);
    }
}
