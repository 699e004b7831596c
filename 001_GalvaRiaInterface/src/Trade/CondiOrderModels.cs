/*
 * Models the stop-loss and take-profit orders attached to a main order, and converts between them
 * and the order commands and results. A draft holds the chosen stop type and its ticks, trigger
 * prices or trailing amount. A context holds what every leg shares with the main order. Build
 * turns a draft and a context into zero or more close commands, each on the side opposite the open
 * side. ToDraft reads a returned stop list back into a draft, dividing price differences by the
 * price step to get ticks. Both methods use a step of 1 when the given step is not positive.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 附加止损/止盈单草稿，按条件单类型保留手数、触发价或动态追踪参数。
/// </summary>
/// <remarks>
/// 纯数据对象，不访问客户端；构单由 <see cref="AttachedStopBuilder" /> 负责。
/// </remarks>
public sealed class AttachedStopDraft
{
    /// <summary>
    /// 获取或设置附加单类型，<c>CST_NONE</c> 表示不附加。
    /// </summary>
    public StopOrderType StopOrderType { get; set; } = StopOrderType.None;

    /// <summary>
    /// 获取或设置止损手数，由资金计算或价位推算。
    /// </summary>
    public int LossTicks { get; set; }

    /// <summary>
    /// 获取或设置止盈手数，由资金计算或价位推算。
    /// </summary>
    public int ProfitTicks { get; set; }

    /// <summary>
    /// 获取或设置止损触发价。
    /// </summary>
    public double LossTriggerPrice { get; set; }

    /// <summary>
    /// 获取或设置止盈触发价。
    /// </summary>
    public double ProfitTriggerPrice { get; set; }

    /// <summary>
    /// 获取或设置动态止损追踪量（基于主单方向，后续子单 Builder 会自动反向计算）。
    /// </summary>
    public double DynamicTrackUnit { get; set; }

    /// <summary>
    /// 获取一个值，指示是否启用附加单。
    /// </summary>
    /// <returns><c>true</c> 表示类型不为 <c>CST_NONE</c>。</returns>
    public bool IsEnabled => StopOrderType != StopOrderType.None;
}

/// <summary>
/// 构造附加单的上下文，包含主单 ID、方向、账户等共通信息。
/// </summary>
public sealed class AttachedStopContext
{
    /// <summary>
    /// 获取或设置主单账户（通过订阅 OrderChange 控制并发）。
    /// </summary>
    public BrokerAccount Account { get; set; } = null!;

    /// <summary>
    /// 获取或设置合约代码。
    /// </summary>
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置交易所 ID（股指期货、期权依赖此项）。
    /// </summary>
    public string ExchangeId { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置是否期权。
    /// </summary>
    public bool IsOption { get; set; }

    /// <summary>
    /// 获取或设置最小变动价位（用于手数/点数换算）。
    /// </summary>
    public double PriceStep { get; set; } = 1.0;

    /// <summary>
    /// 获取或设置开仓方向，附加平仓会反向。
    /// </summary>
    public OrderSide OpenSide { get; set; }

    /// <summary>
    /// 获取或设置总手数
    /// </summary>
    public int Volume { get; set; }

    /// <summary>
    /// 获取或设置附加单的委托有效天数。
    /// </summary>
    public int ValidDays { get; set; }

    /// <summary>
    /// 获取或设置止损附加单的报单类型。
    /// </summary>
    public OrderType LossOrderType { get; set; } = OrderType.Limit;

    /// <summary>
    /// 获取或设置止盈附加单的报单类型。
    /// </summary>
    public OrderType ProfitOrderType { get; set; } = OrderType.Limit;

    /// <summary>
    /// 获取或设置平仓开平标志。
    /// </summary>
    public Offset CloseOffset { get; set; } = Offset.Close;

    /// <summary>
    /// 获取或设置触发价基准。
    /// </summary>
    public LimitStopBasePrice BasePrice { get; set; }
}

/// <summary>
/// 将 <see cref="AttachedStopDraft" /> 翻译为可发送的附加平仓 <see cref="StopOrderCommand" /> 列表，
/// 并支持从附加单列表反推草稿。
/// </summary>
public static class AttachedStopBuilder
{
    /// <summary>
    /// 按草稿构造附加单指令列表，非附加或无可用子单时返回空列表。
    /// </summary>
    /// <param name="draft">附加单草稿。</param>
    /// <param name="context">主单上下文。</param>
    /// <returns>可按顺序发送的附加平仓委托指令列表。</returns>
    public static IReadOnlyList<StopOrderCommand> Build(AttachedStopDraft draft, AttachedStopContext context)
    {
        var list = new List<StopOrderCommand>();
        if (draft is null || context is null || !draft.IsEnabled)
        {
            return list;
        }

        // A zero or negative step would zero out or flip every tick offset, so 1 is used instead.
        double step = context.PriceStep > 0 ? context.PriceStep : 1.0;

        // 限价止损：条件单中 AdvancedOrderPriceDifference = CBaseOrder.OrderPrice - RefPrice
        //   止盈：OrderPrice 在 RefPrice 之上(差值 = +ticks*qs)
        //   止损：OrderPrice 在 RefPrice 之下(差值 = -ticks*qs)
        bool wantLossLimit = IsLimitLoss(draft.StopOrderType) && draft.LossTicks > 0;
        bool wantProfitLimit = IsLimitProfit(draft.StopOrderType) && draft.ProfitTicks > 0;
        if (wantLossLimit)
        {
            var lossCmd = CreateBase(context, StopType.StopLoss);
            lossCmd.BasePrice = context.BasePrice;
            // Example: a buy open with 5 loss ticks at step 0.2 gives -1.0, so the loss leg sits
            // 1.0 below the base price; a sell open gives +1.0.
            double diff = context.OpenSide == OrderSide.Buy ? -draft.LossTicks * step : draft.LossTicks * step;
            // With a trailing amount set, the difference and the track unit are both the absolute
            // tick offset, not DynamicTrackUnit itself: 5 ticks at step 0.2 gives 1.0 for both,
            // whatever the side.
            if (draft.DynamicTrackUnit > 0)
            {
                // 动态止损：团队规约中 TriggerPriceType=LST_PriceDifference(2)。
                lossCmd.TriggerPriceType = TriggerPriceType.DynamicTrack;
                lossCmd.PriceDifference = Math.Abs(diff);
                lossCmd.DynamicTrackUnit = Math.Abs(diff);
            }
            else
            {
                // 普通限价止损：TriggerPriceType=LST_LastPrice(1)。
                lossCmd.TriggerPriceType = TriggerPriceType.LimitPrice;
                // A plain limit loss keeps the signed offset, so the difference itself carries the
                // direction.
                lossCmd.PriceDifference = diff;
            }

            list.Add(lossCmd);
        }

        if (wantProfitLimit)
        {
            var profitCmd = CreateBase(context, StopType.StopProfit);
            // Only profit legs replace the loss order type that CreateBase sets.
            profitCmd.OrderType = context.ProfitOrderType;
            profitCmd.BasePrice = context.BasePrice;
            profitCmd.TriggerPriceType = TriggerPriceType.LimitPrice; // LST_LastPrice
            // The sign is the opposite of the loss offset: a buy open with 8 ticks at step 0.5
            // gives +4.0.
            profitCmd.PriceDifference = context.OpenSide == OrderSide.Buy ? draft.ProfitTicks * step : -draft.ProfitTicks * step;
            list.Add(profitCmd);
        }

        // 触价止损 / 止盈 / 双边 / 动态止损
        if (draft.StopOrderType == StopOrderType.PriceStopLoss || draft.StopOrderType == StopOrderType.PriceStopOrder)
        {
            // A trigger price of zero or below skips the leg, so PriceStopOrder can build one leg,
            // both legs or none.
            if (draft.LossTriggerPrice > 0)
            {
                var cmd = CreateBase(context, StopType.StopLoss);
                cmd.TriggerPrice = draft.LossTriggerPrice;
                list.Add(cmd);
            }
        }

        if (draft.StopOrderType == StopOrderType.PriceStopProfit || draft.StopOrderType == StopOrderType.PriceStopOrder)
        {
            if (draft.ProfitTriggerPrice > 0)
            {
                var cmd = CreateBase(context, StopType.StopProfit);
                // The profit trigger leg uses the profit order type; the loss trigger leg keeps
                // the loss type.
                cmd.OrderType = context.ProfitOrderType;
                cmd.TriggerPrice = draft.ProfitTriggerPrice;
                list.Add(cmd);
            }
        }

        // This branch uses DynamicTrackUnit directly as the difference and the unit, unlike the
        // trailing limit-loss path above, which derives both from the loss ticks.
        if (draft.StopOrderType == StopOrderType.DynamicTrack && draft.DynamicTrackUnit > 0)
        {
            // 动态止损单（止损方向）：TriggerPriceType=LST_PriceDifference(2)，DynamicTrackUnit 必须为正。
            var cmd = CreateBase(context, StopType.StopLoss);
            // This trailing loss leg takes the profit order type, not the loss type set by
            // CreateBase.
            cmd.OrderType = context.ProfitOrderType;
            cmd.BasePrice = context.BasePrice;
            cmd.TriggerPriceType = TriggerPriceType.DynamicTrack;
            cmd.PriceDifference = draft.DynamicTrackUnit;
            cmd.DynamicTrackUnit = draft.DynamicTrackUnit;
            list.Add(cmd);
        }

        // Legs come in this order: loss limit, profit limit, loss trigger, profit trigger,
        // trailing. An enabled type whose values are all zero gives an empty list.
        return list;
    }

    /// <summary>
    /// 从下单返回的附加 <see cref="StopOrderInfo" /> 列表反推草稿。
    /// </summary>
    /// <param name="stops">主单返回的附加单列表。</param>
    /// <param name="priceStep">合约最小变动价位，用于点数换算。</param>
    /// <returns>重建的附加单草稿。</returns>
    public static AttachedStopDraft ToDraft(IReadOnlyList<StopOrderInfo> stops, double priceStep)
    {
        var draft = new AttachedStopDraft();
        // A null or empty list gives a draft of type None, which is disabled.
        if (stops is null || stops.Count == 0)
        {
            return draft;
        }

        double step = priceStep > 0 ? priceStep : 1.0;

        // A trailing stop is taken as the loss leg only when no StopLoss entry exists.
        var lossLimit = Find(stops, StopType.StopLoss) ?? Find(stops, StopType.Trailing);
        // Only the first entry of each stop type is read; later entries of the same type are
        // ignored.
        var profitLimit = Find(stops, StopType.StopProfit);

        // 优先判定动态止损：止损附加单为 LST_PriceDifference 类型时
        var dynamicChecker = (lossLimit != null && lossLimit.TriggerPriceType == TriggerPriceType.DynamicTrack) ? lossLimit : null;

        // A trailing loss leg takes priority over everything else. The draft then holds only the
        // track unit, and any profit leg is dropped.
        if (dynamicChecker != null)
        {
            draft.StopOrderType = StopOrderType.DynamicTrack;
            // The track unit is used unless its magnitude is about zero. In that case the absolute
            // difference is used, so a unit of 0 and a difference of -1.5 give 1.5.
            draft.DynamicTrackUnit = Math.Abs(dynamicChecker.DynamicTrackUnit) > double.Epsilon ? Math.Abs(dynamicChecker.DynamicTrackUnit) : Math.Abs(dynamicChecker.PriceDifference);
            return draft;
        }

        bool hasLossLimit = lossLimit != null && lossLimit.TriggerPriceType == TriggerPriceType.LimitPrice;
        bool hasProfitLimit = profitLimit != null && profitLimit.TriggerPriceType == TriggerPriceType.LimitPrice;
        // One limit-type leg is enough to make the whole draft a LimitStopOrder, and a missing
        // side keeps 0 ticks. Build skips a side with 0 ticks, so that side is not rebuilt.
        if (hasLossLimit || hasProfitLimit)
        {
            draft.StopOrderType = StopOrderType.LimitStopOrder;
            if (hasLossLimit)
            {
                // Example: a difference of -1.0 at step 0.2 gives 5 ticks; 0.25 at step 0.5 is
                // 0.5, which rounds away from zero to 1.
                draft.LossTicks = (int)Math.Round(Math.Abs(lossLimit!.PriceDifference) / step, MidpointRounding.AwayFromZero);
            }

            if (hasProfitLimit)
            {
                draft.ProfitTicks = (int)Math.Round(Math.Abs(profitLimit!.PriceDifference) / step, MidpointRounding.AwayFromZero);
            }

            return draft;
        }

        // Legs with any other trigger type are read as trigger-price stops, and a side with no leg
        // gets a trigger price of 0.
        if (lossLimit != null || profitLimit != null)
        {
            draft.StopOrderType = StopOrderType.PriceStopOrder;
            draft.LossTriggerPrice = lossLimit?.TriggerPrice ?? 0;
            draft.ProfitTriggerPrice = profitLimit?.TriggerPrice ?? 0;
        }

        // With no loss, trailing or profit entry, the draft keeps type None.
        return draft;
    }

    /// <summary>
    /// A linear scan that returns the first stop of the given type, or null when there is none.
    /// </summary>
    private static StopOrderInfo? Find(IReadOnlyList<StopOrderInfo> stops, StopType stopType)
    {
        foreach (var stop in stops)
        {
            if (stop.StopType == stopType)
            {
                return stop;
            }
        }

        return null;
    }

    /// <summary>
    /// LimitStopOrder counts as both a loss limit and a profit limit, so it can build both legs.
    /// </summary>
    private static bool IsLimitLoss(StopOrderType type)
    {
        return type == StopOrderType.LimitStopOrder || type == StopOrderType.LimitStopLoss;
    }

    private static bool IsLimitProfit(StopOrderType type)
    {
        return type == StopOrderType.LimitStopOrder || type == StopOrderType.LimitStopProfit;
    }

    /// <summary>
    /// Every leg closes the position: the side is the reverse of OpenSide, and the offset, volume
    /// and validity come from the context. The order type defaults to the loss type, which some
    /// callers overwrite.
    /// </summary>
    private static StopOrderCommand CreateBase(AttachedStopContext context, StopType stopType)
    {
        return new StopOrderCommand
        {
            Account = context.Account,
            Symbol = context.Symbol,
            ExchangeId = context.ExchangeId,
            IsOption = context.IsOption,
            StopType = stopType,
            Side = context.OpenSide == OrderSide.Buy ? OrderSide.Sell : OrderSide.Buy, // 反向平仓
            Offset = context.CloseOffset,
            Volume = context.Volume,
            ValidDays = context.ValidDays,
            OrderType = context.LossOrderType
        };
    }
}
