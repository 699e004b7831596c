/*
 * Request layer under condition orders, addressing each call by BrokerAccount so one instance can
 * serve several accounts. InitAsync sets an account up and GetInitedAccounts lists accounts;
 * Dispose(BrokerAccount) releases one account, while IDisposable's Dispose applies to the whole
 * instance. Simple calls exchange ConditionOrderSnapshot values, and the complex insert, modify
 * and query calls carry condition lists as JSON or typed arguments. Events report init outcome,
 * order changes, trigger-price changes, disconnection and account kill.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

public interface IConditionRequestService : IDisposable
{
    event Action<BrokerAccount, bool>? Inited;

    /// <summary>
    /// Pushes a changed order as a snapshot, the same type that insert and modify return.
    /// </summary>
    event Action<BrokerAccount, ConditionOrderSnapshot>? ConditionOrderChanged;

    /// <summary>
    /// Trigger-price updates arrive apart from order changes, as ConditionTriggerPriceChanged.
    /// </summary>
    event Action<BrokerAccount, ConditionTriggerPriceChanged>? TriggerPriceChanged;

    /// <summary>
    /// Disconnection carries a ConditionDisconnectedInfo, while AccountKilled carries only the
    /// account.
    /// </summary>
    event Action<BrokerAccount, ConditionDisconnectedInfo>? Disconnected;

    event Action<BrokerAccount>? AccountKilled;

    /// <summary>
    /// Returns a ResultInfo with no payload; the Inited event separately carries a bool with the
    /// account.
    /// </summary>
    Task<ResultInfo> InitAsync(
        BrokerAccount account,
        ConditionRequestInitArg arg,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous, read-only list of accounts.
    /// </summary>
    IReadOnlyList<BrokerAccount> GetInitedAccounts();

    /// <summary>
    /// Insert and Modify return the resulting snapshot, unlike the complex calls below, which
    /// return a string.
    /// </summary>
    Task<ResultInfo<ConditionOrderSnapshot>> InsertAsync(
        BrokerAccount account,
        ConditionInsertArg arg,
        CancellationToken cancellationToken = default);

    Task<ResultInfo<ConditionOrderSnapshot>> ModifyAsync(
        BrokerAccount account,
        ConditionModifyArg arg,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 查询条件单：传入 orderNo，返回单条；不传则返回全部。
    /// </summary>
    Task<ResultInfo<List<ConditionOrderSnapshot>>> QueryAsync(
        BrokerAccount account,
        string orderNo,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a ConditionMultiQueryArg instead of a single order number and returns a list.
    /// </summary>
    Task<ResultInfo<List<ConditionOrderSnapshot>>> MultiQueryAsync(
        BrokerAccount account,
        ConditionMultiQueryArg arg,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pause, Start, Cancel and Delete each name one order by number and return a ResultInfo with
    /// no payload.
    /// </summary>
    Task<ResultInfo> PauseAsync(
        BrokerAccount account,
        string orderNo,
        CancellationToken cancellationToken = default);

    Task<ResultInfo> StartAsync(
        BrokerAccount account,
        string orderNo,
        CancellationToken cancellationToken = default);

    Task<ResultInfo> CancelAsync(
        BrokerAccount account,
        string orderNo,
        CancellationToken cancellationToken = default);

    Task<ResultInfo> DeleteAsync(
        BrokerAccount account,
        string orderNo,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 设成交后剩余委托自动取消开关。
    /// </summary>
    Task<ResultInfo<bool>> SetAutoCancelAsync(
        BrokerAccount account,
        bool autoCancel,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 查询成交后剩余委托自动取消开关。
    /// </summary>
    Task<ResultInfo<bool>> QueryAutoCancelAsync(
        BrokerAccount account,
        CancellationToken cancellationToken = default);

    // ==================== 复合条件 / 止损（F8=101, FL=102） ====================

    /// <summary>
    /// 复合条件单发注：已由 DTO 序列化后 JSON 的入口。
    /// </summary>
    Task<ResultInfo<string>> ComplexInsertAsync(
        BrokerAccount account,
        string conditionItemListJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 复合条件单发注：FR 类型化入参入口。
    /// </summary>
    Task<ResultInfo<string>> ComplexInsertAsync(
        BrokerAccount account,
        ConditionNestInsertArg arg,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 复合条件单改单：已由 DTO 序列化后 JSON 的入口。
    /// </summary>
    Task<ResultInfo<string>> ComplexModifyAsync(
        BrokerAccount account,
        string conditionItemListJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 复合条件单改单：FR 类型化入参入口。
    /// </summary>
    Task<ResultInfo<string>> ComplexModifyAsync(
        BrokerAccount account,
        ConditionNestModifyArg arg,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 复合条件单查询。<see cref="ConditionOrderSnapshot.JsonConditionsItemList"/>
    /// 字段里的中条件会以多个 snapshot 的形式无序返回（非[0]位 OrderNo 是 cond_N 合成），
    /// 消费者必须用 ConditionNestGrouper 还原成逻辑的 DnfGroup。
    /// 止损单 F8 也走这一接口，消费者用 KyotenMarketPriceFlag/WarningPriceType 判定区分。
    /// </summary>
    Task<ResultInfo<List<ConditionOrderSnapshot>>> ComplexQueryAsync(
        BrokerAccount account,
        ComplexConditionQueryArg arg,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 退出托管指定交易账户。
    /// </summary>
    void Dispose(BrokerAccount account);
}
