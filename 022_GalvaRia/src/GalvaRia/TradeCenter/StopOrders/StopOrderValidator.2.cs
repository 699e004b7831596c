/*
 * Checks a stop-order command and returns the first failure as a ResultInfo with code -1. When
 * every check passes, it returns a default ResultInfo. Basic fields are checked first, then
 * trigger and track prices, then the limit price. Price steps come from the shared
 * StopOrderProtocolMapper.
 */
using System;

using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Interface.Trade;
using GalvaRia.TradeAdapter;

namespace GalvaRia.TradeCenter.StopOrders;

/// <summary>
/// 止盈止损公共参数与价格规则校验。
/// </summary>
public sealed class StopOrderValidator
{
    private readonly StopOrderProtocolMapper mapper;

    public StopOrderValidator(StopOrderProtocolMapper mapper)
    {
        this.mapper = mapper;
    }

    public ResultInfo Validate(StopOrderCommand command)
    {
        if (command == null)
        {
            return new ResultInfo(-1, "止盈止损参数为空");
        }

        if (command.Account == null)
        {
            return new ResultInfo(-1, "未指定交易账户");
        }

        if (string.IsNullOrWhiteSpace(command.Symbol))
        {
            return new ResultInfo(-1, "未指定合约");
        }

        if (command.Volume <= 0)
        {
            return new ResultInfo(-1, "手数必须大于 0");
        }

        if (command.Offset == Offset.Open)
        {
            return new ResultInfo(-1, "止盈止损只能是平仓方向");
        }

        ResultInfo result = ValidatePrices(command);
        if (result.IsError)
        {
            return result;
        }

        return ValidateOrderPrice(command);
    }

    private ResultInfo ValidatePrices(StopOrderCommand command)
    {
        bool hasDynamicTrack = Math.Abs(command.DynamicTrackUnit) > double.Epsilon;
        bool isMarketTriggered = command.StopType == StopType.StopLoss &&
            command.TriggerPriceType == TriggerPriceType.Market;
        // Market-triggered stop losses and commands with a nonzero PriceDifference need no trigger
        // price, so they skip both the positive-price check and the step check on TriggerPrice.
        bool usesTrackPrice = isMarketTriggered || Math.Abs(command.PriceDifference) > double.Epsilon;
        if (!usesTrackPrice && command.TriggerPrice <= 0)
        {
            return new ResultInfo(-1, "请输入触发价");
        }

        if (command.DynamicTrackUnit < 0)
        {
            return new ResultInfo(-1, "回撤价差不能为负");
        }

        if (command.StopType == StopType.BreakevenProtect && !hasDynamicTrack)
        {
            return new ResultInfo(-1, "保本需要设置回撤价差");
        }

        if (command.StopType == StopType.BreakevenProtect && !usesTrackPrice)
        {
            // Uses the same offset that ToExpression applies for the breakeven lock price; for
            // example sell, trigger 1, unit 2 gives -1, which is rejected.
            double breakevenTriggerPrice = command.TriggerPrice +
                (command.Side == OrderSide.Sell ? -1 : 1) * command.DynamicTrackUnit;
            if (breakevenTriggerPrice <= 0)
            {
                return new ResultInfo(-1, "未取到该持仓的开仓均价，无法计算保本触发价");
            }
        }

        if (!usesTrackPrice && command.TriggerPrice > 0 &&
            !mapper.IsAlignedToPriceStep(command.Symbol, command.TriggerPrice))
        {
            return new ResultInfo(-1, "触发价不符合最小变动价位");
        }

        // Runs only once the unit is known to be non-negative, and a zero unit skips this check.
        if (hasDynamicTrack && !mapper.IsAlignedToPriceStep(command.Symbol, command.DynamicTrackUnit))
        {
            return new ResultInfo(-1, "回撤价差不符合最小变动价位");
        }

        return new ResultInfo();
    }

    private ResultInfo ValidateOrderPrice(StopOrderCommand command)
    {
        // Only limit orders carry a price to check; every other order type passes.
        if (command.OrderType != OrderType.Limit)
        {
            return new ResultInfo();
        }

        if (command.OrderPrice <= 0)
        {
            return new ResultInfo(-1, "请输入委托价");
        }

        if (!mapper.IsAlignedToPriceStep(command.Symbol, command.OrderPrice))
        {
            return new ResultInfo(-1, "委托价不符合最小变动价位");
        }

        return new ResultInfo();
    }
}
