/*
 * Computes a security's daily change in open position as the current position minus the previous
 * day's position, reading both as doubles from the data pool.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Calculators;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace App.QuoteAdapters;

class CalculatorPositionIncreaseDaily : CalculatorBase,
    ICalculatorInterface
{
    public CalculatorPositionIncreaseDaily() : base(QuoteFields.position_increase_daily, new[]
    {
        QuoteFields.position, //持仓量
        QuoteFields.pre_posistion, //昨日持仓量
    })
    {
    }

    public object Calculator(Security security)
    {
        try
        {
            var positiond = DataPool.GetDoubleValue(security, QuoteFields.position);
            var pre_positiond = DataPool.GetDoubleValue(security, QuoteFields.pre_posistion);

            // E.g. 12000 now and 11500 yesterday give 500; any exception yields NaN.
            return positiond - pre_positiond;
        }
        catch (Exception e)
        {
            return double.NaN;
        }
    }

    public QuoteField GetCalcField()
    {
        return calc_field;
    }
}
