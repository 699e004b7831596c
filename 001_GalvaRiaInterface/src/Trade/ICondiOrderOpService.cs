using GalvaRia.Model;
using GalvaRia.Model.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 条件单操作服务（市场条件单 + 条件停止单，统一模型）。
/// 服务端唯一事实源；本地缓存仅做展示和 diff 依据。
///
/// 生产实现（InteractiveTradeService）规则：
///  - 真实调用只进 Task.Run（HTTP 发送 / 轮询收敛）；
///  - UI 事件、WebSocket 通知回调在 Task.Run 之外；
///  - 只提供异步 API，不在 UI 线程做可能阻塞的同步调用。
/// </summary>
public interface ICondiOrderOpService
{
    /// <summary>某账户的条件单列表发生变化时触发（通知驱动或轮询收敛后）。</summary>
    event Action<BrokerAccount> OrdersChanged;

    /// <summary>某条条件单发生变化时触发（增量推送）。</summary>
    event Action<BrokerAccount, CondiOrderInfo> OrderChanged;

    /// <summary>账户会话就绪（登录完成）时触发，供登录后恢复条件单订阅。</summary>
    event Action<BrokerAccount> SessionReady;

    #region 创建 / 修改

    /// <summary>创建条件单。</summary>
    Task<ResultInfo<CondiOrderInfo>> CreateAsync(CondiOrderCommand command, CancellationToken cancellationToken = default);

    /// <summary>创建条件单，并在“触发价成交/处于运行中”后创建父子单。<br/>
    /// 返回条件单 OrderNo，stops 为空时行为完全同 <see cref="CreateAsync"/>。</summary>
    Task<ResultInfo<string>> CreateWithStopsAsync(CondiOrderCommand command, IReadOnlyList<StopOrderCommand> stops, CancellationToken cancellationToken = default);

    /// <summary>建仓条件单 + 建仓时触发止盈止损组合（仅正式单时调用）。<br/>
    /// 继承自原 CondiOrderService.CreateOpenWithStops。</summary>
    Task<ResultInfo<string>> CreateOpenWithStopsAsync(CondiOrderCommand command, IReadOnlyList<StopOrderCommand> stops, CancellationToken cancellationToken = default);

    /// <summary>修改条件单。</summary>
    Task<ResultInfo<CondiOrderInfo>> ModifyAsync(string orderNo, CondiOrderCommand command, CancellationToken cancellationToken = default);

    /// <summary>修改条件单，并按停止单计划对齐服务端父子单。<br/>
    /// 正式条件单仅替换仍为 NotTriggered 的未成交保护单；草稿条件单以合并触发模式创建新停止单。</summary>
    Task<ResultInfo<string>> ModifyWithStopsAsync(CondiOrderInfo existing, CondiOrderCommand command, IReadOnlyList<StopOrderCommand> stops, CancellationToken cancellationToken = default);

    /// <summary>暂停条件单。</summary>
    Task<ResultInfo> PauseAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default);

    /// <summary>将暂停单改为运行中（正式条件单）。</summary>
    Task<ResultInfo> StartAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default);

    #endregion

    #region 状态变更(单笔)

    /// <summary>撤单（节点已撤销 / 手动撤销）。</summary>
    Task<ResultInfo> CancelAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default);

    /// <summary>删除草稿条件单（仅节点未启用时可用）。</summary>
    Task<ResultInfo> DeleteAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default);

    #endregion

    #region 批量操作（只发单次批量触发请求，不做逐条同步）

    /// <summary>批量暂停（继承自原 BatchPauseAndMarkPendingAsync 中的 batch_pause 阶段）。<br/>
    /// 不乐观改状态，等待服务器通知后由 OrdersChanged 刷新。</summary>
    Task<BatchOperationResult> PauseBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default);

    /// <summary>批量启动（继承自原 BatchStartAsync）。</summary>
    Task<BatchOperationResult> StartBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量撤销。
    /// 底层请求 <c>/condition/batchTrigger</c> + <c>action=batch_cancel</c> + 逗号串 <c>niceNames</c>。
    /// </summary>
    Task<BatchOperationResult> CancelBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default);

    #endregion

    #region 查询

    /// <summary>
    /// 查询条件单列表并更新本地缓存。
    /// category 由调用方显式传入，实现层不解释其业务含义（避免把旧视图状态带入新页面）。
    /// </summary>
    Task<ResultInfo<IReadOnlyList<CondiOrderInfo>>> QueryAsync(
        BrokerAccount account,
        ConditionListCategory category = default,
        ProductClass productClass = default,
        CancellationToken cancellationToken = default);

    /// <summary>获取本地缓存的条件单列表，category 为空时返回全部。</summary>
    IReadOnlyList<CondiOrderInfo> GetOrders(BrokerAccount account, ConditionListCategory? category = null);

    /// <summary>统计本地缓存中某分类的条件单数量。</summary>
    int CountByCategory(BrokerAccount account, ConditionListCategory category);

    #endregion

    #region 自动撤销 / 云监控页

    /// <summary>设置账户自动撤销开关，返回服务端确认后的最终值。</summary>
    Task<ResultInfo<bool>> SetAutoCancelAsync(BrokerAccount account, bool autoCancel, CancellationToken cancellationToken = default);

    /// <summary>查询账户自动撤销开关，返回服务端确认后的最终值。</summary>
    Task<ResultInfo<bool>> QueryAutoCancelAsync(BrokerAccount account, CancellationToken cancellationToken = default);

    #endregion
}
