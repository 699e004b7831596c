/*
 * Defines the contract for a condition-order gateway session. It covers session setup, the
 * lifecycle of single condition orders and the auto-cancel setting, and it inserts, modifies and
 * queries complex orders. Setup runs through InitAsync, which takes the gateway login argument
 * along with the session configuration, and through the separate gateway and account login calls.
 * Connection changes, order snapshots and trigger price updates reach the caller through events,
 * each passing the client itself as the sender, rather than through the request results.
 */
namespace GalvaRia.TradeAdapter.ConditionOrders;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

/// <summary>
/// <para>条件单网关连接：一个 apiId 一个会话，请求以 ResultInfo 返回，不抛出业务错误</para>
/// </summary>
public interface IConditionGatewayClient : IDisposable
{
    ulong InvestorKey { get; }

    event Action<IConditionGatewayClient>? Connected;

    event Action<IConditionGatewayClient, ConditionDisconnectedInfo>? Disconnected;

    event Action<IConditionGatewayClient>? AccountKilled;

    event Action<IConditionGatewayClient, ConditionOrderSnapshot>? ConditionOrderChanged;

    event Action<IConditionGatewayClient, ConditionTriggerPriceChanged>? TriggerPriceChanged;

    Task<ResultInfo> InitAsync(ConditionGatewaySessionCfg cfg, ConditionGatewayLoginArg loginArg, CancellationToken cancellationToken = default);

    Task<ResultInfo> LoginGatewayAsync(ConditionGatewayLoginArg loginArg, CancellationToken cancellationToken = default);

    Task<ResultInfo<ConditionAccountLoginResult>> LoginAccountAsync(ConditionAccountLoginArg arg, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result's value type is nullable, so a successful insert may still carry no order
    /// snapshot; the same holds for ModifyAsync.
    /// </summary>
    Task<ResultInfo<ConditionOrderSnapshot?>> InsertAsync(ConditionInsertArg arg, CancellationToken cancellationToken = default);

    Task<ResultInfo<ConditionOrderSnapshot?>> ModifyAsync(ConditionModifyArg arg, CancellationToken cancellationToken = default);

    /// <summary>
    /// A single order number still yields a list, so callers must handle zero or several snapshots.
    /// </summary>
    Task<ResultInfo<List<ConditionOrderSnapshot>>> QueryAsync(string investorId, string orderNo, CancellationToken cancellationToken = default);

    Task<ResultInfo<List<ConditionOrderSnapshot>>> MultiQueryAsync(ConditionMultiQueryArg arg, CancellationToken cancellationToken = default);

    Task<ResultInfo> PauseAsync(string investorId, string orderNo, CancellationToken cancellationToken = default);

    Task<ResultInfo> ActivateAsync(string investorId, string orderNo, CancellationToken cancellationToken = default);

    Task<ResultInfo> CancelAsync(string investorId, string orderNo, CancellationToken cancellationToken = default);

    Task<ResultInfo> DeleteAsync(string investorId, string orderNo, CancellationToken cancellationToken = default);

    Task<ResultInfo<bool>> SetAutoCancelAsync(bool autoCancel, CancellationToken cancellationToken = default);

    Task<ResultInfo<bool>> QueryAutoCancelAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The complex-order list is passed here as raw JSON, while the overload below takes a typed
    /// argument; both return a string.
    /// </summary>
    Task<ResultInfo<string>> ComplexInsertAsync(string conditionItemListJson, CancellationToken cancellationToken = default);

    Task<ResultInfo<string>> ComplexInsertAsync(ConditionNestInsertArg arg, CancellationToken cancellationToken = default);

    /// <summary>
    /// Modification accepts only the raw JSON form of the condition item list; there is no typed
    /// overload.
    /// </summary>
    Task<ResultInfo<string>> ComplexModifyAsync(string conditionItemListJson, CancellationToken cancellationToken = default);

    Task<ResultInfo<List<ConditionOrderSnapshot>>> ComplexQueryAsync(ComplexConditionQueryArg arg, CancellationToken cancellationToken = default);
}
