/*
 * Converts between an attached stop draft and stop order commands in both directions. Build reads
 * the draft's StopOrderType and takes the open side, price step, base price and order types from
 * the context; from these it emits at most one loss command and one profit command. ToDraft goes
 * the other way: it turns queried StopOrderInfo rows back into a draft for editing. Both treat a
 * non-positive price step as 1. CreateBase fills the account, symbol, closing side and offset that
 * every command shares.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 附带止赢止损（草稿）构造器。
/// 把止损/止盈意向 + 反向平仓上下文 → 一组可下发的止损/止盈 StopOrderCommand。
/// 纯逻辑，便于单元测试。
/// </summary>
public static class AttachedStopBuilder
{
    /// <summary>由草稿构造止损/止盈参数列表，价格基准取自 context。</summary>
    public static IReadOnlyList<StopOrderCommand> Build(AttachedStopDraft draft, AttachedStopContext context)
    {
        List<StopOrderCommand> result = [];
        // A null argument or a disabled draft yields an empty list rather than an exception.
        if (draft == null || context == null || !draft.IsEnabled)
        {
            return result;
        }

        // Tick counts are multiplied by this step. A step of 0 or less falls back to 1, so ticks
        // become plain price distances instead of zero gaps.
        double priceStep = context.PriceStep > 0 ? context.PriceStep : 1;

        // 止损
        if (IsLimitLoss(draft.StopOrderType) && draft.LossTicks > 0)
        {
            StopOrderCommand loss = CreateBase(context, StopType.StopLoss);
            loss.BasePrice = context.BasePrice;
            // The loss sits against the open side: a buy open with LossTicks 3 and step 0.2 gives
            // -0.6, and a sell open gives +0.6.
            double lossGap = context.OpenSide == OrderSide.Buy ? -draft.LossTicks * priceStep : draft.LossTicks * priceStep;
            // A positive DynamicTrackUnit only switches the limit loss to tracking mode. The
            // distance still comes from the ticks and is stored unsigned as both price difference
            // and track unit (0.6 in the example).
            if (draft.DynamicTrackUnit > 0)
            {
                loss.TriggerPriceType = TriggerPriceType.DynamicTrackPrice;
                loss.PriceDifference = Math.Abs(lossGap);
                loss.DynamicTrackUnit = Math.Abs(lossGap);
            }
            else
            {
                loss.TriggerPriceType = TriggerPriceType.UseSpecificPrice;
                loss.PriceDifference = lossGap;
            }
            result.Add(loss);
        }
        if (IsLimitProfit(draft.StopOrderType) && draft.ProfitTicks > 0)
        {
            // 反向：开多(买) → +step止盈(卖出价高于基准)；开空(卖) → -step(买入价低于基准)
            StopOrderCommand profit = CreateBase(context, StopType.StopProfit);
            profit.OrderType = context.ProfitOrderType;
            profit.BasePrice = context.BasePrice;
            profit.TriggerPriceType = TriggerPriceType.UseSpecificPrice;
            // Example: a buy open with ProfitTicks 5 and step 0.2 gives +1.0; a sell open gives
            // -1.0.
            profit.PriceDifference = context.OpenSide == OrderSide.Buy ? draft.ProfitTicks * priceStep : -draft.ProfitTicks * priceStep;
            result.Add(profit);
        }
        // 市价止损 / 市价止赢
        if (draft.StopOrderType == StopOrderType.MarketLossPrice || draft.StopOrderType == StopOrderType.MarketPriceAndMarketPrice)
        {
            // Market stops carry only an absolute trigger price. A price of 0 or less means that
            // side is unset, and no command is made for it.
            if (draft.LossTriggerPrice > 0)
            {
                StopOrderCommand loss = CreateBase(context, StopType.StopLoss);
                loss.TriggerPrice = draft.LossTriggerPrice;
                result.Add(loss);
            }
        }
        if (draft.StopOrderType == StopOrderType.MarketProfitPrice || draft.StopOrderType == StopOrderType.MarketPriceAndMarketPrice)
        {
            if (draft.ProfitTriggerPrice > 0)
            {
                StopOrderCommand profit = CreateBase(context, StopType.StopProfit);
                profit.OrderType = context.ProfitOrderType;
                profit.TriggerPrice = draft.ProfitTriggerPrice;
                result.Add(profit);
            }
        }
        // 动态止损：跟踪距离同时作为价差与动态移动单元。
        if (draft.StopOrderType == StopOrderType.DynamicStop && draft.DynamicTrackUnit > 0)
        {
            // Here DynamicTrackUnit is used directly as a price distance and is not converted from
            // ticks.
            StopOrderCommand loss = CreateBase(context, StopType.StopLoss);
            loss.OrderType = context.ProfitOrderType;
            loss.BasePrice = context.BasePrice;
            loss.TriggerPriceType = TriggerPriceType.DynamicTrackPrice;
            loss.PriceDifference = draft.DynamicTrackUnit;
            loss.DynamicTrackUnit = draft.DynamicTrackUnit;
            result.Add(loss);
        }

        return result;
    }

    /// <summary>把已有止损单/止盈单反向解析为附带止赢止损草稿（供编辑时回显）。动态跟踪止损优先；有指定价格的止损或止盈时按最小变动价折算为档数；其余按触发价回显为市价止损止盈。</summary>
    public static AttachedStopDraft ToDraft(IReadOnlyList<StopOrderInfo> stops, double priceStep)
    {
        AttachedStopDraft draft = new();
        if (stops == null || stops.Count == 0)
        {
            return draft;
        }

        double step = priceStep > 0 ? priceStep : 1;
        // A stop-loss row is preferred, and a trailing stop is read as the loss only when no
        // stop-loss exists. Find returns the first match in list order.
        StopOrderInfo? loss = Find(stops, StopType.StopLoss) ?? Find(stops, StopType.TrailingStop);
        StopOrderInfo? profit = Find(stops, StopType.StopProfit);
        StopOrderInfo? dynamicLoss = loss != null && loss.TriggerPriceType == TriggerPriceType.DynamicTrackPrice ? loss : null;
        // Dynamic tracking takes priority and returns at once, so any profit row is not reflected
        // in the draft.
        if (dynamicLoss != null)
        {
            draft.StopOrderType = StopOrderType.DynamicStop;
            // Uses the stored track unit when it is non-zero, otherwise the unsigned price
            // difference; Build writes both fields with the same value.
            draft.DynamicTrackUnit = Math.Abs(dynamicLoss.DynamicTrackUnit) > double.Epsilon ? Math.Abs(dynamicLoss.DynamicTrackUnit) : Math.Abs(dynamicLoss.PriceDifference);
            return draft;
        }
        bool lossLand = loss != null && loss.TriggerPriceType == TriggerPriceType.UseSpecificPrice;
        bool profitLand = profit != null && profit.TriggerPriceType == TriggerPriceType.UseSpecificPrice;
        // A specific price on either side makes the draft limit-on-both. The side without one
        // keeps the ticks the new draft holds.
        if (lossLand || profitLand)
        {
            draft.StopOrderType = StopOrderType.LimitPriceAndLimitPrice;
            if (lossLand)
            {
                // Rounding absorbs floating error: 0.6 / 0.2 evaluates just under 3 and still
                // gives 3 ticks, and 2.5 ticks rounds up to 3. The sign is dropped because Build
                // derives direction from the open side.
                draft.LossTicks = (int)Math.Round(Math.Abs(loss!.PriceDifference) / step, MidpointRounding.AwayFromZero);
            }
            if (profitLand)
            {
                draft.ProfitTicks = (int)Math.Round(Math.Abs(profit!.PriceDifference) / step, MidpointRounding.AwayFromZero);
            }
            return draft;
        }
        // Any remaining rows are read as market stops. A missing side gets trigger price 0, which
        // Build treats as unset.
        if (loss != null || profit != null)
        {
            draft.StopOrderType = StopOrderType.MarketPriceAndMarketPrice;
            draft.LossTriggerPrice = loss?.TriggerPrice ?? 0;
            draft.ProfitTriggerPrice = profit?.TriggerPrice ?? 0;
        }
        return draft;
    }

    private static StopOrderInfo? Find(IReadOnlyList<StopOrderInfo> stops, StopType stopType)
    {
        foreach (StopOrderInfo stop in stops)
        {
            if (stop.StopType == stopType)
            {
                return stop;
            }
        }
        return null;
    }

    private static bool IsLimitLoss(StopOrderType type)
    {
        return type == StopOrderType.LimitPriceAndLimitPrice || type == StopOrderType.LimitLossPrice;
    }

    private static bool IsLimitProfit(StopOrderType type)
    {
        return type == StopOrderType.LimitPriceAndLimitPrice || type == StopOrderType.LimitProfitPrice;
    }

    private static StopOrderCommand CreateBase(AttachedStopContext context, StopType stopType)
    {
        // Every command closes the position: the side is the reverse of the open side and the
        // offset is the context's close offset. The order type starts as the loss type, which the
        // profit and dynamic branches overwrite.
        return new StopOrderCommand
        {
            Account = context.Account,
            Symbol = context.Symbol,
            ExchangeId = context.ExchangeId,
            IsOption = context.IsOption,
            StopType = stopType,
            Side = context.OpenSide == OrderSide.Buy ? OrderSide.Sell : OrderSide.Buy,
            Offset = context.CloseOffset,
            Volume = context.Volume,
            ValidDays = context.ValidDays,
            OrderType = context.LossOrderType
        };
    }
}
