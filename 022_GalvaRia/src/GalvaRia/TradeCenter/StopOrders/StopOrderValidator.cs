/*
 * Checks a stop-order command before it is sent and returns the first failure as a ResultInfo with
 * code -1 and a message, or a default ResultInfo when every check passes. Basic field checks run
 * first, then the trigger rules, then the limit price. Price-step checks are delegated to the
 * mapper.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.TradeCenter.StopOrders;

public sealed class StopOrderValidator
{
    private readonly StopOrderProtocolMapper _mapper;

    public StopOrderValidator(StopOrderProtocolMapper mapper)
    {
        _mapper = mapper;
    }

    public ResultInfo Validate(StopOrderCommand command)
    {
        if (command is null) return new ResultInfo(-1, "止盈止损参数为空");
        if (command.Account is null) return new ResultInfo(-1, "未指定交易账户");
        if (string.IsNullOrWhiteSpace(command.Symbol)) return new ResultInfo(-1, "未指定合约");
        if (command.Volume <= 0) return new ResultInfo(-1, "手数必须大于 0");
        if (command.Offset == Offset.Open) return new ResultInfo(-1, "止盈止损只能是平仓方向");

        var triggerResult = ValidateTrigger(command);
        if (triggerResult.IsError) return triggerResult;
        return ValidateOrderPrice(command);
    }

    private ResultInfo ValidateTrigger(StopOrderCommand command)
    {
        var tracking = Math.Abs(command.DynamicTrackUnit) > double.Epsilon;
        // && binds before ||, so this is true for an any-price stop profit or for any command with
        // a non-zero price difference; then the trigger price is neither required nor
        // step-checked.
        var hasTriggerDifference = command.StopType == StopType.StopProfit
            && command.TriggerPriceType == TriggerPriceType.AnyPrice
            || Math.Abs(command.PriceDifference) > double.Epsilon;
        if (!hasTriggerDifference && command.TriggerPrice <= 0) return new ResultInfo(-1, "请输入触发价");
        if (command.DynamicTrackUnit < 0) return new ResultInfo(-1, "回撤价差不能为负");
        if (command.StopType == StopType.BreakEvent && !tracking) return new ResultInfo(-1, "保本需要设置回撤价差");

        if (command.StopType == StopType.BreakEvent && !hasTriggerDifference)
        {
            // This is the base price the mapper encodes for break-even: a Sell with trigger 5 and
            // unit 5 gives 0 and is rejected.
            var breakEvenTrigger = command.TriggerPrice + (command.Side == OrderSide.Sell ? -1 : 1) * command.DynamicTrackUnit;
            if (breakEvenTrigger <= 0) return new ResultInfo(-1, "未取到该持仓的开仓均价，无法计算保本触发价");
        }

        if (!hasTriggerDifference && command.TriggerPrice > 0 && !_mapper.IsAlignedToPriceStep(command.Symbol, command.TriggerPrice))
        {
            return new ResultInfo(-1, "触发价不符合最小变动价位");
        }

        if (tracking && !_mapper.IsAlignedToPriceStep(command.Symbol, command.DynamicTrackUnit))
        {
            return new ResultInfo(-1, "回撤价差不符合最小变动价位");
        }
        return new ResultInfo();
    }

    private ResultInfo ValidateOrderPrice(StopOrderCommand command)
    {
        // Only limit orders have an order price to check; every other order type passes.
        if (command.OrderType != OrderType.Limit) return new ResultInfo();
        if (command.OrderPrice <= 0) return new ResultInfo(-1, "请输入委托价");
        if (!_mapper.IsAlignedToPriceStep(command.Symbol, command.OrderPrice))
        {
            return new ResultInfo(-1, "委托价不符合最小变动价位");
        }
        return new ResultInfo();
    }
}
