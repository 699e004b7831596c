/*
 * Condition-order operations layer: commands go in as StopOrderCommand and CondiOrderCommand,
 * orders come out as CondiOrderInfo wrapping a ConditionOrderSnapshot, and ICondiOrderOpService
 * connects the two. Orders are addressed by account plus order-number string; single-order calls
 * return ResultInfo while batch calls return BatchOperationResult. The service raises events for
 * account-wide changes, single-order changes and session readiness, and offers synchronous
 * GetOrders and CountByCategory beside the async QueryAsync.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Positional sealed record, so equality compares values; only Direction, PriceSource and
/// LowerPrice are required, while UpperPrice defaults to null and StopScaleId to 0.
/// </summary>
public sealed record StopOrderCommand(
    TriggerDirection Direction,
    PriceSource PriceSource,
    decimal LowerPrice,
    decimal? UpperPrice = null,
    int StopScaleId = 0
);

/// <summary>
/// Eight required members, then optional ones defaulting to ConditionMarketOrderType.None, no order
/// price, FAK, no stop profit/loss, no advance quote, speculation hedging, UserForceClose 0 and no
/// minimum quantity; it carries no order number, which ModifyAsync takes separately.
/// </summary>
public sealed record CondiOrderCommand(
    BrokerAccount Account,
    ICodeF Code,
    ConditionType ConditionType,
    ConditionTriggerPrice TriggerPrice,
    DateTime ExpireDateTime,
    OrderSide OrderSide,
    OffsetType OffsetType,
    decimal OrderQty,
    ConditionMarketOrderType OrderTypeExtent = ConditionMarketOrderType.None,
    decimal? OrderPrice = null,
    OrderForceType OrderForceType = OrderForceType.FAK,
    StopProfitStopLoss? StopProfitStopLoss = null,
    AdvanceQuote AdvanceQuote = null,
    HedgeType HedgeType = HedgeType.Speculation,
    int UserForceClose = 0,
    VolCond MinQty = null
);

/// <summary>
/// Every property beyond the four positional ones reads Snapshot on each access, so a null Snapshot
/// makes them throw and record equality compares only Account, Security, Code and Snapshot. Price
/// and TriggerPrice both read Snapshot.Price, and Category reads EffectiveCategory.
/// </summary>
public sealed record CondiOrderInfo(
    BrokerAccount Account,
    Security Security,
    ICodeF Code,
    ConditionOrderSnapshot Snapshot
)
{
    /// <summary>
    /// 条件单单号。
    /// </summary>
    public string OrderNo => Snapshot.OrderNo;

    /// <summary>
    /// 覚書业务编号。
    /// </summary>
    public string BusinessNo => Snapshot.BusinessNo;

    /// <summary>
    /// 条件单类型。
    /// </summary>
    public ConditionType ConditionType => Snapshot.ConditionType;

    /// <summary>
    /// 触发条件方向。
    /// </summary>
    public TriggerDirection Direction => Snapshot.Direction;

    /// <summary>
    /// 触发价源。
    /// </summary>
    public PriceSource PriceSource => Snapshot.PriceSource;

    /// <summary>
    /// 触发价格。
    /// </summary>
    public decimal Price => Snapshot.Price;

    /// <summary>
    /// 触发价格（别名）。
    /// </summary>
    public decimal TriggerPrice => Snapshot.Price;

    /// <summary>
    /// 到期时间。
    /// </summary>
    public DateTime ExpireDateTime => Snapshot.ExpireTime;

    /// <summary>
    /// 覚書业务类型。
    /// </summary>
    public ConditionListCategory Category => Snapshot.EffectiveCategory;

    /// <summary>
    /// 买卖方向。
    /// </summary>
    public OrderSide OrderSide => Snapshot.OrderSide;

    /// <summary>
    /// 订单指令扩展类型。
    /// </summary>
    public ConditionMarketOrderType OrderTypeExtent => Snapshot.OrderTypeExtent;

    /// <summary>
    /// 下单数量。
    /// </summary>
    public decimal OrderQty => Snapshot.OrderQty;

    /// <summary>
    /// 下单价格。
    /// </summary>
    public decimal? OrderPrice => Snapshot.OrderPrice;

    /// <summary>
    /// 开平标记。
    /// </summary>
    public OffsetType OffsetType => Snapshot.OffsetType;

    /// <summary>
    /// 有效期类型。
    /// </summary>
    public OrderForceType OrderForceType => Snapshot.OrderForceType;

    /// <summary>
    /// 套保类型。
    /// </summary>
    public HedgeType HedgeType => Snapshot.HedgeType;

    /// <summary>
    /// 用户强平标志。
    /// </summary>
    public int UserForceClose => Snapshot.UserForceClose;

    /// <summary>
    /// 当前状态。
    /// </summary>
    public int? Status => Snapshot.Status;

    /// <summary>
    /// 完成数量。
    /// </summary>
    public decimal? CompletedQty => Snapshot.CompletedQty;

    /// <summary>
    /// 触发时间。
    /// </summary>
    public string TriggerTime => Snapshot.TriggerTime;

    /// <summary>
    /// 条件单更新时间（yyyyMMddHHmmss）。
    /// </summary>
    public string UpdateTime => Snapshot.UpdateTime;

    /// <summary>
    /// 目录分类（株式（CFD）/株式/オプション）。
    /// </summary>
    public string? Catalogs => Snapshot.Catalogs;

    /// <summary>
    /// 日本株标签（FR/FL/OF/OFX）。
    /// </summary>
    public string? KabuTag => Snapshot.KabuTag;

    /// <summary>
    /// 错误原因。
    /// </summary>
    public string? ErrReason => Snapshot.ErrReason;
}

public interface ICondiOrderOpService
{
    /// <summary>
    /// Carries only the account, not the changed orders.
    /// </summary>
    event Action<BrokerAccount>? OrdersChanged;

    /// <summary>
    /// Carries the account and the one changed order.
    /// </summary>
    event Action<BrokerAccount, CondiOrderInfo>? OrderChanged;

    event Action<BrokerAccount>? SessionReady;

    /// <summary>
    /// Returns the created order as CondiOrderInfo, while the stop-bundling variants below return
    /// only a string result.
    /// </summary>
    Task<ResultInfo<CondiOrderInfo>> CreateAsync(
        CondiOrderCommand command,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 新建条件单 + 止损指列。
    /// 新建条件单与止损指列一起打包后批量发送。
    /// </summary>
    Task<ResultInfo<string>> CreateWithStopsAsync(
        CondiOrderCommand command,
        IReadOnlyList<StopOrderCommand> stops,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 建仓止损下单：条件单 + 止损。
    /// </summary>
    Task<ResultInfo<string>> CreateOpenWithStopsAsync(
        CondiOrderCommand command,
        IReadOnlyList<StopOrderCommand> stops,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The order is named by number and the whole command is passed again.
    /// </summary>
    Task<ResultInfo<CondiOrderInfo>> ModifyAsync(
        string orderNo,
        CondiOrderCommand command,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 修改条件单 + 止损指列。
    /// 覚書要求：订单条件和止损集合必须一起提交；既有止损参数本次未带的 ScaleId 将按删除处理。
    /// </summary>
    Task<ResultInfo<string>> ModifyWithStopsAsync(
        CondiOrderInfo existing,
        CondiOrderCommand command,
        IReadOnlyList<StopOrderCommand> stops,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pause, Start, Cancel and Delete share this shape: account plus order number, returning a
    /// ResultInfo with no payload.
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
    /// Sets the auto-cancel switch for an account; the result carries a bool.
    /// </summary>
    Task<ResultInfo<bool>> SetAutoCancelAsync(
        BrokerAccount account,
        bool autoCancel,
        CancellationToken cancellationToken = default);

    Task<ResultInfo<bool>> QueryAutoCancelAsync(
        BrokerAccount account,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Defaults to every category and ProductClass.None; the result list is read-only.
    /// </summary>
    Task<ResultInfo<IReadOnlyList<CondiOrderInfo>>> QueryAsync(
        BrokerAccount account,
        ConditionListCategory category = ConditionListCategory.All,
        ProductClass productClass = ProductClass.None,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch forms exist for pause, start and cancel only, each returning a BatchOperationResult
    /// rather than ResultInfo.
    /// </summary>
    Task<BatchOperationResult> PauseBatchAsync(
        BrokerAccount account,
        IReadOnlyList<string> orderNos,
        CancellationToken cancellationToken = default);

    Task<BatchOperationResult> StartBatchAsync(
        BrokerAccount account,
        IReadOnlyList<string> orderNos,
        CancellationToken cancellationToken = default);

    Task<BatchOperationResult> CancelBatchAsync(
        BrokerAccount account,
        IReadOnlyList<string> orderNos,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous, unlike QueryAsync; category is nullable with default null, a different default
    /// from QueryAsync's All.
    /// </summary>
    IReadOnlyList<CondiOrderInfo> GetOrders(BrokerAccount account, ConditionListCategory? category = null);

    /// <summary>
    /// Synchronous count for one account and category.
    /// </summary>
    int CountByCategory(BrokerAccount account, ConditionListCategory category);
}
