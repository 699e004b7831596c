/*
 * Offers take-profit and stop-loss orders on top of a condition-order request service. Create and
 * modify validate the command, reject the one form the single-order path cannot express, turn it
 * into a condition expression and send it, then convert the returned snapshot into a StopOrderInfo
 * kept in a per-account store. Pause, start and cancel share one path that skips the request when
 * the cached order already has the target status and patches the cached copy on success. Queries
 * ask for condition type 26 over a date range and replace that category's cached list. Pushed
 * order, trigger-price and session events subscribed in the constructor update the store and are
 * forwarded through this class's own events, each raised inside a try/catch so a throwing
 * subscriber is logged instead of breaking the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Logging;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.TradeCenter.ConditionOrders;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.TradeCenter.StopOrders;

/// <summary>
/// <para>止盈止损业务服务（IStopOrderOpService 实现）。</para>
/// <para>基于<see cref="GalvaRia.Interface.Trade.IConditionRequestService"/>构建，
/// 仅需关注列表类型 26（止盈止损），其余条件单类型由其它模块管理。</para>
/// <para>职责：协议映射、价格步长对齐验证、按类型筛选查询、事件转发。</para>
/// </summary>
public sealed class StopOrderOp : IStopOrderOpService, IDisposable
{
    private readonly IConditionRequestService _requestService;
    /// <summary>
    /// Per-account cache of StopOrderInfo; its Upsert and Remove return a bool that decides whether
    /// StopOrdersChanged is raised.
    /// </summary>
    private readonly StopOrderStore _store = new();
    private readonly StopOrderProtocolMapper _mapper;
    private readonly StopOrderValidator _validator;
    /// <summary>
    /// Set by the first Dispose call so the three event handlers are removed only once.
    /// </summary>
    private bool _disposed;

    public StopOrderOp(IConditionRequestService requestService,
                       StopOrderProtocolMapper mapper,
                       StopOrderValidator validator)
    {
        _requestService = requestService;
        _mapper = mapper;
        _validator = validator;
        // 止盈止损单只读取/转发条件单的对应列表，其它类型由各自模块负责，这里只是分类订阅。
        _requestService.ConditionOrderChanged += OnConditionOrderChanged;
        // 动态追踪止损的触发价由服务端推送更新，订阅同一推送链路。
        _requestService.TriggerPriceChanged += OnTriggerPriceChanged;
        // Session-init results are handled in OnAccountInited, which clears this account's cache
        // on failure.
        _requestService.Inited += OnAccountInited;
    }

    /// <summary>按注入的条件单服务构建默认实例，供客户端集成使用。</summary>
    public static StopOrderOp CreateDefault(IConditionRequestService requestService)
    {
        // The same mapper instance, built with the price-step resolver below, is handed to the
        // validator.
        var mapper = new StopOrderProtocolMapper(ResolvePriceStep);
        return new StopOrderOp(requestService, mapper, new StopOrderValidator(mapper));
    }

    /// <summary>合约价格步长解析（进程内共享的品种缓存）。</summary>
    private static double ResolvePriceStep(string symbol)
    {
        // Returns 0 when the symbol is empty, the variety cache is not loaded, or the variety is
        // not found.
        if (string.IsNullOrEmpty(symbol) || VarietyManager.VarietyInfos == null)
            return 0;
        // Exchange_F.NONE is passed, so the variety code is derived from the symbol alone.
        var code = new Code_F(symbol, Exchange_F.NONE);
        return VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out var variety) ? variety.PriceStep : 0;
    }

    /// <inheritdoc />
    public event Action<BrokerAccount>? StopOrdersChanged;

    /// <inheritdoc />
    public event Action<BrokerAccount, StopOrderInfo>? StopOrderChanged;

    /// <inheritdoc />
    public event Action<BrokerAccount, string, double>? TriggerPriceChanged;

    /// <inheritdoc />
    public event Action<BrokerAccount>? SessionReady;

    /// <summary>校验命令是否能被条件单单笔开仓路径表达，不能时给出明确业务错误，避免服务端或前端出现难以定位的异常。</summary>
    private static ResultInfo EnsureExpressibleOnSingleOrderPath(StopOrderCommand? command)
    {
        // Only the combination of Trailing stop type and DynamicTrack trigger price type is
        // rejected; any other command, including null, yields a success result.
        if (command is { StopType: StopType.Trailing, TriggerPriceType: TriggerPriceType.DynamicTrack })
            return new ResultInfo(-1, "动态追踪止损不支持服务端自算基准价，请改用开仓附加止盈止损");
        return new ResultInfo();
    }

    /// <inheritdoc />
    public async Task<ResultInfo<StopOrderInfo>> CreateAsync(StopOrderCommand command,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the expressibility check, so a command failing both reports the
        // validator's error.
        var validation = _validator.Validate(command);
        if (validation.IsError)
            return new ResultInfo<StopOrderInfo>(validation.ErrorNo, validation.ErrorMsg);
        var boundary = EnsureExpressibleOnSingleOrderPath(command);
        if (boundary.IsError)
            return new ResultInfo<StopOrderInfo>(boundary.ErrorNo, boundary.ErrorMsg);

        // The current local time is handed to the mapper; a null or empty expression is treated as
        // an unconvertible condition.
        var expression = _mapper.ToExpression(command, DateTime.Now);
        if (string.IsNullOrEmpty(expression))
            return new ResultInfo<StopOrderInfo>(-1, "止盈止损条件无法转换为服务端格式");

        var arg = BuildInsertArg(command, expression);
        // A server error is returned with the server's own error number and message.
        var insertResult = await _requestService.InsertAsync(command.Account, arg, cancellationToken).ConfigureAwait(false);
        if (insertResult.IsError)
            return new ResultInfo<StopOrderInfo>(insertResult.ErrorNo, insertResult.ErrorMsg);

        // ToStopOrderInfo returns null for a missing snapshot or an unparsable expression; the
        // call then still reports success with null data and the store is left unchanged.
        var info = ToStopOrderInfo(command.Account, insertResult.Data);
        if (info != null && _store.Upsert(command.Account, info))
            RaiseStopOrdersChanged(command.Account);
        return new ResultInfo<StopOrderInfo>(0, "OK", info);
    }

    /// <inheritdoc />
    public async Task<ResultInfo<StopOrderInfo>> ModifyAsync(string stopId, StopOrderCommand command,
        CancellationToken cancellationToken = default)
    {
        // A blank order number is rejected before any validation.
        if (string.IsNullOrWhiteSpace(stopId))
            return new ResultInfo<StopOrderInfo>(-1, "未指定止盈止损单号");
        var validation = _validator.Validate(command);
        if (validation.IsError)
            return new ResultInfo<StopOrderInfo>(validation.ErrorNo, validation.ErrorMsg);
        var boundary = EnsureExpressibleOnSingleOrderPath(command);
        if (boundary.IsError)
            return new ResultInfo<StopOrderInfo>(boundary.ErrorNo, boundary.ErrorMsg);

        var expression = _mapper.ToExpression(command, DateTime.Now);
        if (string.IsNullOrEmpty(expression))
            return new ResultInfo<StopOrderInfo>(-1, "止盈止损条件无法转换为服务端格式");

        // The order is identified by stopId; instrument id, instrument type and exchange are not
        // sent, unlike BuildInsertArg.
        var arg = new ConditionModifyArg
        {
            OrderNo = stopId,
            OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(command.OrderType, command.Side),
            Volume = (uint)command.Volume,
            ConditionExpression = expression,
            LimitPrice = command.OrderPrice,
            ValidPeriodCount = (uint)command.ValidDays,
            Direction = ToActionType(command.Side),
            CombOffsetFlag = ConditionOrderOffsetResolver.ResolveFlag(command.Account, command.Symbol, command.ExchangeId, command.Offset),
            ConditionType = ToConditionTypeValue(command),
            SlidePriceType = ToSlidePriceType(command.SlidePriceType),
            SlideValue = command.SlideValue
        };
        var modifyResult = await _requestService.ModifyAsync(command.Account, arg, cancellationToken).ConfigureAwait(false);
        if (modifyResult.IsError)
            return new ResultInfo<StopOrderInfo>(modifyResult.ErrorNo, modifyResult.ErrorMsg);

        // Handled like CreateAsync: a null conversion still returns success without touching the
        // store.
        var info = ToStopOrderInfo(command.Account, modifyResult.Data);
        if (info != null && _store.Upsert(command.Account, info))
            RaiseStopOrdersChanged(command.Account);
        return new ResultInfo<StopOrderInfo>(0, "OK", info);
    }

    /// <inheritdoc />
    public Task<ResultInfo> PauseAsync(BrokerAccount account, string stopId,
        CancellationToken cancellationToken = default) =>
        ExecuteAsync(account, stopId, ConditionStatus.Paused, _requestService.PauseAsync, cancellationToken);

    /// <inheritdoc />
    public Task<ResultInfo> StartAsync(BrokerAccount account, string stopId,
        CancellationToken cancellationToken = default) =>
        ExecuteAsync(account, stopId, ConditionStatus.Running, _requestService.StartAsync, cancellationToken);

    /// <inheritdoc />
    public Task<ResultInfo> CancelAsync(BrokerAccount account, string stopId,
        CancellationToken cancellationToken = default) =>
        ExecuteAsync(account, stopId, ConditionStatus.Canceled, _requestService.CancelAsync, cancellationToken);

    /// <inheritdoc />
    public async Task<ResultInfo> DeleteAsync(BrokerAccount account, string stopId,
        CancellationToken cancellationToken = default)
    {
        // A null account or blank order number is rejected without a server call.
        if (account == null || string.IsNullOrWhiteSpace(stopId))
            return new ResultInfo(-1, "未指定止盈止损单");
        var result = await _requestService.DeleteAsync(account, stopId, cancellationToken).ConfigureAwait(false);
        if (result.IsError)
            return result;
        // The cache entry is removed only after the server confirms the delete, and the list event
        // fires only if an entry was actually removed.
        if (_store.Remove(account, stopId))
            RaiseStopOrdersChanged(account);
        return result;
    }

    /// <inheritdoc />
    public async Task<ResultInfo<IReadOnlyList<StopOrderInfo>>> QueryAsync(BrokerAccount account,
        ConditionListCategory category = ConditionListCategory.Pending, CancellationToken cancellationToken = default)
    {
        if (account == null)
            return new ResultInfo<IReadOnlyList<StopOrderInfo>>(-1, "未指定交易账户");

        // 止盈止损单的历史来源于复杂条件单查询，按分类解析出起止日期区间。
        var (startDate, endDate) = ConditionProtocolMapper.ResolveQueryDateRange(StopOrderProtocolMapper.ResolveQueryDays(category));
        // Type 26 is the stop-order list; the status filter follows the category and all
        // instrument types are included.
        var query = new ComplexConditionQueryArg
        {
            ConditionType = 26u,
            ConditionStatus = ConditionProtocolMapper.ToQueryStatus(category),
            InstrumentType = ConditionInstrumentType.Any,
            StartDate = startDate,
            EndDate = endDate
        };
        var queryResult = await _requestService.ComplexQueryAsync(account, query, cancellationToken).ConfigureAwait(false);
        if (queryResult.IsError)
            return new ResultInfo<IReadOnlyList<StopOrderInfo>>(queryResult.ErrorNo, queryResult.ErrorMsg);

        var list = new List<StopOrderInfo>();
        // A null result list is treated as empty, which still clears the category in the store
        // below.
        foreach (var snapshot in queryResult.Data ?? new List<ConditionOrderSnapshot>())
        {
            // Snapshots that the mapper does not classify as stop orders are skipped, as are any
            // that fail to parse.
            if (!StopOrderProtocolMapper.BelongToStopOrder(snapshot.ConditionType))
                continue;
            var info = ToStopOrderInfo(account, snapshot);
            if (info != null)
                list.Add(info);
        }

        // The whole category is replaced, even with an empty list, and the list event is raised
        // unconditionally, unlike the Upsert paths.
        _store.ReplaceCategory(account, category, list);
        RaiseStopOrdersChanged(account);
        return new ResultInfo<IReadOnlyList<StopOrderInfo>>(0, "OK", list);
    }

    /// <inheritdoc />
    public IReadOnlyList<StopOrderInfo> GetStopOrders(BrokerAccount account,
        ConditionListCategory? category = null) => _store.GetOrders(account, category);

    /// <inheritdoc />
    public int CountByCategory(BrokerAccount account, ConditionListCategory category) =>
        _store.CountByCategory(account, category);

    /// <inheritdoc />
    public StopOrderInfo? Find(BrokerAccount account, string stopId) => _store.Find(account, stopId);

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Unsubscribes the same three handlers attached in the constructor.
        _requestService.ConditionOrderChanged -= OnConditionOrderChanged;
        _requestService.TriggerPriceChanged -= OnTriggerPriceChanged;
        _requestService.Inited -= OnAccountInited;
    }

    /// <summary>状态变更操作的公共执行流程（暂停/启动/撤销）；对象已是目标状态时直接返回成功。</summary>
    private async Task<ResultInfo> ExecuteAsync(BrokerAccount account, string stopId, ConditionStatus targetStatus,
        Func<BrokerAccount, string, CancellationToken, Task<ResultInfo>> action, CancellationToken cancellationToken)
    {
        if (account == null || string.IsNullOrWhiteSpace(stopId))
            return new ResultInfo(-1, "未指定止盈止损单");

        // The short-circuit works only for cached orders: pausing an order cached as Paused
        // returns (0, "OK") with no request, while an uncached order always goes to the server.
        var existing = _store.Find(account, stopId);
        if (existing != null && existing.Status == targetStatus)
            return new ResultInfo(0, "OK");

        var result = await action(account, stopId, cancellationToken).ConfigureAwait(false);
        // If the order was not cached, the server result is returned without adding anything to
        // the store.
        if (result.IsError || existing == null)
            return result;

        // Status and category are set on the object returned by Clone, not on the cached instance,
        // and the category is recomputed from the target status before the Upsert.
        var updated = existing.Clone();
        updated.Status = targetStatus;
        updated.Category = ConditionProtocolMapper.ToCategory(targetStatus);
        if (_store.Upsert(account, updated))
            RaiseStopOrdersChanged(account);
        return result;
    }

    /// <summary>组装条件单插入请求。</summary>
    private ConditionInsertArg BuildInsertArg(StopOrderCommand command, string expression) =>
        new()
        {
            InstrumentId = ConditionProtocolMapper.ToGatewaySymbol(command.Symbol, command.ExchangeId),
            InstrumentType = command.IsOption ? ConditionInstrumentType.Option : ConditionInstrumentType.Future,
            ExchangeId = command.ExchangeId,
            Direction = ToActionType(command.Side),
            CombOffsetFlag = ConditionOrderOffsetResolver.ResolveFlag(command.Account, command.Symbol,
                command.ExchangeId, command.Offset),
            OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(command.OrderType, command.Side),
            LimitPrice = command.OrderPrice,
            Volume = (uint)command.Volume,
            ValidPeriodCount = (uint)command.ValidDays,
            ConditionExpression = expression,
            ConditionType = (uint)ToConditionTypeValue(command),
            SlidePriceType = ToSlidePriceType(command.SlidePriceType),
            SlideValue = command.SlideValue
        };

    /// <summary>组装条件单的服务端条件类型值。</summary>
    private static int ToConditionTypeValue(StopOrderCommand command) =>
        StopOrderProtocolMapper.ToConditionType(command.StopType, command.DynamicTrackUnit);

    /// <summary>将条件单快照转换为业务层的止盈止损快照；条件表达式无法解析时返回 null。</summary>
    internal static StopOrderInfo? ToStopOrderInfo(BrokerAccount account, ConditionOrderSnapshot? snapshot)
    {
        // Null snapshots yield null, as do expressions that TryParseExpression rejects; those are
        // logged here.
        if (snapshot == null)
            return null;
        // Any direction other than Buy is mapped to Sell.
        var side = snapshot.Direction == ConditionActionType.Buy ? OrderSide.Buy : OrderSide.Sell;
        if (!StopOrderProtocolMapper.TryParseExpression(snapshot.ConditionExpression, side, out var stopType,
                out var triggerPrice, out var trackUnit))
        {
            LogHelper.Trade.LogError($"[StopOrderOp] 无法解析止盈止损条件：{snapshot.ConditionExpression}");
            return null;
        }

        // Status is converted from the server status code, and the category is then derived from
        // that status.
        var status = ConditionProtocolMapper.ToStatus((int)snapshot.Status);
        var symbol = ConditionProtocolMapper.ToDisplaySymbol(snapshot.InstrumentId, snapshot.ExchangeId) ?? string.Empty;
        // For Trailing orders whose track unit differs from zero by more than double.Epsilon, the
        // snapshot's trigger price is used instead of the parsed one; ModifyTime falls back to
        // InsertTime when empty, OrderFailed is true only for TriggerAndEntrustFail, and the order
        // type combines the price type with the slide type.
        return new StopOrderInfo
        {
            StopId = snapshot.OrderNo ?? string.Empty,
            Account = account,
            Symbol = symbol,
            ExchangeId = snapshot.ExchangeId ?? string.Empty,
            StopType = stopType,
            // 动态追踪止损的保本价由条件单触发价推送（ConditionTriggerPriceChanged）维护，表达式本身不携带该价格。
            TriggerPrice = stopType == StopType.Trailing && Math.Abs(trackUnit) > double.Epsilon
                ? snapshot.TriggerPrice
                : triggerPrice,
            DynamicTrackUnit = trackUnit,
            TriggerPriceType = ToTriggerPriceType(snapshot.StopLossType),
            BasePrice = ToBasePrice(snapshot.BasePriceType),
            PriceDifference = snapshot.PriceDifference,
            Side = side,
            Offset = ConditionProtocolMapper.ToOffset(snapshot.CombOffsetFlag),
            OrderType = ConditionProtocolMapper.ApplySlidePriceType(
                ConditionProtocolMapper.ToOrderType((int)snapshot.OrderPriceType, side, snapshot.LimitPrice),
                (SlidePriceType)snapshot.SlidePriceType),
            SlidePriceType = (SlidePriceType)snapshot.SlidePriceType,
            OrderPrice = snapshot.LimitPrice,
            Volume = snapshot.Volume,
            ValidDays = snapshot.ValidPeriodCount,
            SlideValue = snapshot.SlideValue,
            Status = status,
            Category = ConditionProtocolMapper.ToCategory(status),
            OrderFailed = snapshot.Status == ConditionOrderStatus.TriggerAndEntrustFail,
            Message = snapshot.Message ?? string.Empty,
            RawCondition = snapshot.ConditionExpression ?? string.Empty,
            CreateTime = snapshot.InsertTime ?? string.Empty,
            ModifyTime = string.IsNullOrEmpty(snapshot.ModifyTime) ? snapshot.InsertTime ?? string.Empty : snapshot.ModifyTime,
            TriggerTime = snapshot.TriggerTime ?? string.Empty,
            ExpireDate = snapshot.ExpireDate.ToString()
        };
    }

    private void OnConditionOrderChanged(BrokerAccount account, ConditionOrderSnapshot snapshot)
    {
        // Pushes for other condition types are ignored, so this service only sees the stop-order
        // lists.
        if (snapshot == null || !StopOrderProtocolMapper.BelongToStopOrder(snapshot.ConditionType))
            return;
        // A push that cannot be parsed is logged and dropped without any event.
        var info = ToStopOrderInfo(account, snapshot);
        if (info == null)
        {
            LogHelper.Trade.LogError($"[StopOrderOp] 损盈单推送无法解析为业务快照，已丢弃。orderNo={snapshot.OrderNo}, status={snapshot.Status}");
            return;
        }
        // The list event fires only when the store reports a change, but the single-order event
        // below fires for every parsed push.
        if (_store.Upsert(account, info))
            RaiseStopOrdersChanged(account);
        RaiseStopOrderChanged(account, info);
    }

    private void RaiseStopOrderChanged(BrokerAccount account, StopOrderInfo info)
    {
        try
        {
            // A subscriber exception is recorded and swallowed so the push handler keeps running.
            StopOrderChanged?.Invoke(account, info);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "StopOrderOp.RaiseStopOrderChanged");
        }
    }

    /// <summary>动态追踪止损的服务端保本触发价变更。</summary>
    private void OnTriggerPriceChanged(BrokerAccount account, ConditionTriggerPriceChanged change)
    {
        // Pushes with no order number or a trigger price of zero or below are ignored.
        if (change == null || string.IsNullOrWhiteSpace(change.OrderNo) || change.TriggerPrice <= 0)
            return;
        // An uncached order leaves the store untouched, but the price is still forwarded to
        // subscribers.
        var existing = _store.Find(account, change.OrderNo);
        // 触发价不属于条件单单表字段，这里只刷新仓储中的动态追踪快照并转发给界面。
        if (existing != null)
        {
            var cloned = existing.Clone();
            cloned.TriggerPrice = change.TriggerPrice;
            // The Upsert result is ignored here, so the list event is raised whenever a cached
            // order is found.
            _store.Upsert(account, cloned);
            RaiseStopOrdersChanged(account);
        }
        // Forwarded to TriggerPriceChanged under its own try/catch so a throwing subscriber is
        // logged.
        try
        {
            TriggerPriceChanged?.Invoke(account, change.OrderNo, change.TriggerPrice);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "StopOrderOp.TriggerPriceChanged");
        }
    }

    /// <summary>会话建立成功：对外通知界面刷新条件单列表；失败时清空该账户的缓存。</summary>
    private void OnAccountInited(BrokerAccount account, bool success)
    {
        // A failed session clears this account's cached orders and notifies list subscribers.
        if (!success)
        {
            _store.Clear(account);
            RaiseStopOrdersChanged(account);
            return;
        }
        // A successful session does not touch the store; it only raises SessionReady so
        // subscribers can query again.
        try
        {
            SessionReady?.Invoke(account);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "StopOrderOp.SessionReady");
        }
    }

    /// <summary>
    /// Shared by every path that changes the store; exceptions from subscribers are recorded, not
    /// rethrown.
    /// </summary>
    private void RaiseStopOrdersChanged(BrokerAccount account)
    {
        try
        {
            StopOrdersChanged?.Invoke(account);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "StopOrderOp.RaiseStopOrdersChanged");
        }
    }

    /// <summary>
    /// Any side other than Buy is sent as Sell.
    /// </summary>
    private static ConditionActionType ToActionType(OrderSide side) =>
        side == OrderSide.Buy ? ConditionActionType.Buy : ConditionActionType.Sell;

    /// <summary>条件单的滑价类型与止盈止损的滑价类型枚举值一致，直接转换。</summary>
    private static ConditionSlidePriceType ToSlidePriceType(SlidePriceType slidePriceType) => (ConditionSlidePriceType)slidePriceType;

    /// <summary>服务端下发的触发价取值→止盈止损触发价取值（0 最新成交价、1 买一卖一价、2 服务端追踪）。</summary>
    private static TriggerPriceType ToTriggerPriceType(int value) =>
        Enum.IsDefined(typeof(TriggerPriceType), value) ? (TriggerPriceType)value : TriggerPriceType.AnyPrice;

    /// <summary>服务端下发的基准价取值→开仓附加止盈止损按成交均价计算的计算值类型（0 当日开仓均价、1 成交均价）。</summary>
    private static LimitStopBasePrice ToBasePrice(int value) =>
        Enum.IsDefined(typeof(LimitStopBasePrice), value) ? (LimitStopBasePrice)value : LimitStopBasePrice.FirstTradePrice;
}
