/*
 * Checks a condition-order command before it is submitted, returning the first failure as a
 * ResultInfo with code -1 and a message, or a default ResultInfo when every check passes. Validate
 * runs the basic field checks, then the limit-price check, then the trigger-condition check.
 * ValidateOpenLeg stops after the price check. Limit prices and trigger prices must both sit on a
 * whole multiple of the contract's price step, which comes from the resolver passed to the
 * constructor.
 */
namespace GalvaRia.TradeCenter.ConditionOrders;

using System.Globalization;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;

/// <summary>
/// 条件单下单参数校验。校验只依赖命令本身和注入的最小价格步长解析器，便于脱离 UI 与交易接口单测。
/// </summary>
public sealed class CondiOrderValidator
{
    /// <summary>
    /// 浮点取模的极小容差：8500.000000001 之类的算术尾数需要被判为合法步长。
    /// </summary>
    private const double PriceStepTolerance = 1e-6;

    /// <summary>
    /// May be null; MatchesPriceStep then treats the step as unknown.
    /// </summary>
    private readonly Func<string, double> _priceStepResolver;

    /// <summary>
    /// 最小变动价位解析器：入参为合约代码，返回该合约的 PriceStep；返回 0 或负数表示未知，跳过步长校验。
    /// </summary>
    public CondiOrderValidator(Func<string, double> priceStepResolver)
    {
        _priceStepResolver = priceStepResolver;
    }

    /// <summary>
    /// 校验一条条件单下单参数。
    /// </summary>
    public ResultInfo Validate(CondiOrderCommand command)
    {
        // Checks run in a fixed order, and the first one that fails decides the message.
        if (command == null)
        {
            return new ResultInfo(-1, "条件单参数为空");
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
            return new ResultInfo(-1, "委托数量必须大于 0");
        }
        // Zero passes; only a negative validity is rejected.
        if (command.ValidDays < 0)
        {
            return new ResultInfo(-1, "有效期不能为负");
        }
        // The price is checked before the condition, so a bad limit price is reported even when
        // the condition is also wrong.
        var priceResult = ValidateOrderPrice(command);
        if (priceResult.IsError)
        {
            return priceResult;
        }

        return ValidateCondition(command);
    }

    /// <summary>
    /// 校验组合条件单的开仓腿。此处不校验触发条件，只校验基本参数与委托价。
    /// </summary>
    public ResultInfo ValidateOpenLeg(CondiOrderCommand command)
    {
        if (command == null) return new ResultInfo(-1, "开仓参数为空");
        if (command.Account == null) return new ResultInfo(-1, "未指定交易账户");
        if (string.IsNullOrWhiteSpace(command.Symbol)) return new ResultInfo(-1, "未指定合约");
        if (command.Volume <= 0) return new ResultInfo(-1, "开仓手数必须大于 0");
        if (command.ValidDays < 0) return new ResultInfo(-1, "有效期不能为负");
        return ValidateOrderPrice(command);
    }

    /// <summary>
    /// 限价条件单必须提交合法委托价；其他委托类型不校验委托价。
    /// </summary>
    private ResultInfo ValidateOrderPrice(CondiOrderCommand command)
    {
        // Non-limit order types skip every price check, even if a price is filled in.
        if (command.OrderType != OrderType.Limit)
        {
            return new ResultInfo();
        }
        if (command.OrderPrice <= 0.0)
        {
            return new ResultInfo(-1, "限价单必须填写委托价格");
        }
        if (!MatchesPriceStep(command.OrderPrice, command.Symbol))
        {
            return new ResultInfo(-1, "委托价格不符合最小变动价位");
        }
        return new ResultInfo();
    }

    /// <summary>
    /// 校验触发条件及其取值格式。
    /// </summary>
    private ResultInfo ValidateCondition(CondiOrderCommand command)
    {
        var condition = command.Condition;
        // A Value made only of whitespace counts as missing.
        if (condition == null || string.IsNullOrWhiteSpace(condition.Value))
        {
            return new ResultInfo(-1, "未设置触发条件");
        }
        if (condition.PriceLimitUnit < 0)
        {
            return new ResultInfo(-1, "价格保护档位不能为负");
        }
        // Price reads Value as a trigger price. Time and TimeOpenTrade read Value only as a clock
        // time. TimePrice reads Value as the time and AddedValue as the price. Any other type is
        // rejected.
        return condition.Type switch
        {
            ConditionType.Price => ValidateTriggerPrice(condition.Value, command.Symbol),
            ConditionType.Time => ValidateTime(condition.Value),
            ConditionType.TimePrice => ValidateTimeAndPrice(condition, command.Symbol),
            ConditionType.TimeOpenTrade => ValidateTime(condition.Value),
            _ => new ResultInfo(-1, "不支持的条件类型")
        };
    }

    private ResultInfo ValidateTimeAndPrice(ConditionDraft condition, string symbol)
    {
        // The time is checked first, so a bad time is reported before a missing price.
        var timeResult = ValidateTime(condition.Value);
        if (timeResult.IsError)
        {
            return timeResult;
        }
        if (string.IsNullOrWhiteSpace(condition.AddedValue))
        {
            return new ResultInfo(-1, "未设置触发价格");
        }
        return ValidateTriggerPrice(condition.AddedValue, symbol);
    }

    private ResultInfo ValidateTriggerPrice(string value, string symbol)
    {
        // Comparison signs are removed first, so ">=8500" parses as 8500. Parsing uses the
        // invariant culture without thousands separators, so "8500,5" fails.
        if (!double.TryParse(StripComparators(value), NumberStyles.Float, CultureInfo.InvariantCulture, out var price))
        {
            return new ResultInfo(-1, "触发价格格式不正确");
        }
        // Catches values such as "-5" or "0", which parse successfully.
        if (price <= 0.0)
        {
            return new ResultInfo(-1, "触发价格必须大于 0");
        }
        if (!MatchesPriceStep(price, symbol))
        {
            return new ResultInfo(-1, "触发价格不符合最小变动价位");
        }
        return new ResultInfo();
    }

    private static ResultInfo ValidateTime(string value)
    {
        // Null becomes empty, which fails to parse. Only the format is checked, not whether the
        // time is still ahead.
        var text = value?.Trim() ?? string.Empty;
        // 同时接受 HH:mm 与 HH:mm:ss 两种格式。
        string[] formats = ["HH:mm", "HH:mm:ss"];
        // The parsed value is discarded; the check only proves that the text is a valid time of
        // day.
        return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out _)
            ? new ResultInfo()
            : new ResultInfo(-1, "触发时间格式不正确");
    }

    /// <summary>
    /// 判断传入价格是否落在合约最小变动价位的整数倍上。
    /// 解析器未返回有效步长时（返回 0 或负数），跳过步长校验。
    /// </summary>
    private bool MatchesPriceStep(double price, string symbol)
    {
        // A null resolver or a step of zero or less returns true, so contracts with an unknown
        // step are not blocked.
        var step = _priceStepResolver?.Invoke(symbol) ?? 0.0;
        if (step <= 0.0)
        {
            return true;
        }
        // Example: 0.3 with a step of 0.1 gives a remainder just below 0.1 in double arithmetic,
        // which the second test accepts. 8500.000000001 with a step of 1 leaves about 1e-9, which
        // the first test accepts.
        var remainder = Math.Abs(price % step);
        return remainder < PriceStepTolerance || Math.Abs(remainder - step) < PriceStepTolerance;
    }

    private static string StripComparators(string value)
    {
        // Removes every <, > and = anywhere in the text, not only a leading operator, then trims
        // the result.
        return string.IsNullOrEmpty(value)
            ? string.Empty
            : value.Replace("<", string.Empty).Replace(">", string.Empty).Replace("=", string.Empty).Trim();
    }
}
