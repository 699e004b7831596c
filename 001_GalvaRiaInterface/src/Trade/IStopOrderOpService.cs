using GalvaRia.Model;
using GalvaRia.Model.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade
{
    /// <summary>
    /// N8 云条件单操作服务（新增/修改/暂停/启动/撤销/删除/查询，均线程安全）
    /// </summary>
    public interface IStopOrderOpService
    {
        /// <summary>
        /// 账户条件单列表发生变化（增删改）时触发
        /// </summary>
        event System.Action<BrokerAccount>? StopOrdersChanged;

        /// <summary>
        /// 单条条件单发生变化时触发
        /// </summary>
        event System.Action<BrokerAccount, StopOrderInfo>? StopOrderChanged;

        /// <summary>
        /// 条件单触发价实时变化（回调类）时触发
        /// </summary>
        event System.Action<BrokerAccount, string, double>? TriggerPriceChanged;

        /// <summary>
        /// StopSession 就绪/重连成功时触发
        /// </summary>
        event System.Action<BrokerAccount>? SessionReady;

        /// <summary>
        /// 新增条件单；命中缓存直接返回缓存，否则发指令并 await 返回受理ID
        /// </summary>
        Task<ResultInfo<StopOrderInfo>> CreateAsync(StopOrderCommand command,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 修改条件单；仅有效状态（刚启动/暂停）可修改
        /// </summary>
        Task<ResultInfo<StopOrderInfo>> ModifyAsync(string stopId, StopOrderCommand command,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 暂停条件单；true=发指令，false=已暂停无需发指令
        /// </summary>
        Task<ResultInfo> PauseAsync(BrokerAccount account, string stopId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 启动条件单；true=已在运行无需发指令（不重复启动），false=发指令
        /// </summary>
        Task<ResultInfo> StartAsync(BrokerAccount account, string stopId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 撤销条件单（有效状态才发指令）
        /// </summary>
        Task<ResultInfo> CancelAsync(BrokerAccount account, string stopId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 删除条件单（仅有效/已屏蔽可删，需二次确认）
        /// </summary>
        Task<ResultInfo> DeleteAsync(BrokerAccount account, string stopId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 查询条件单（仅马来西亚类；category: 0-条件列表/1-持仓止盈止损/2-单腿止盈止损）
        /// </summary>
        Task<ResultInfo<IReadOnlyList<StopOrderInfo>>> QueryAsync(BrokerAccount account,
            ConditionListCategory category = default,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取缓存内条件单（纯内存，不发CTP）
        /// </summary>
        IReadOnlyList<StopOrderInfo> GetStopOrders(BrokerAccount account, ConditionListCategory? category = null);

        /// <summary>
        /// 某类别数量
        /// </summary>
        int CountByCategory(BrokerAccount account, ConditionListCategory category);

        /// <summary>
        /// 按ID查找
        /// </summary>
        StopOrderInfo? Find(BrokerAccount account, string stopId);
    }
}
