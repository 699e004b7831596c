/*
 * Computes a US stock's after-hours change in percent against the latest price, substituting
 * latest when the after-hours price is a NaN double.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;
using static GalvaRia.ServiceBase.MarketData.QuoteFields;

namespace GalvaRia.QuoteCenter.Calculators;

/// <summary>
/// 美股盘后涨跌幅 = (UsaAfterPrice - latest) / latest  UsaAfterPrice 无值时用最新价替代
/// </summary>
public class CalculatorUsaAfterRisePercentage : CalculatorBase, ICalculatorInterface
{
    public CalculatorUsaAfterRisePercentage() : base(UsaAfterRisePercentage, new[]
    {
        UsaAfterPrice, //美股盘后交易的市价
        latest //现在价
    })
    {
    }

    public object Calculator(Security security)
    {
        try
        {
            var AfterPirce = DataPool.GetValue(security, QuoteFields.UsaAfterPrice);
            // Only a NaN double triggers the substitution, which makes the result 0; a null or
            // non-double value skips the formula and ends in NaN.
            if (IsDouble(AfterPirce) && double.IsNaN((double)AfterPirce))
                AfterPirce = DataPool.GetValue(security, latest);

            if (IsDouble(AfterPirce))
            {
                double latestValue = 0;
                var latestObj = DataPool.GetValue(security, latest);
                if (IsDouble(latestObj))
                    latestValue = (double)latestObj;

                var value = (double)AfterPirce;
                // Zero prices skip the division, e.g. after-hours 105 and latest 100 give (105 -
                // 100) / 100 * 100 = 5.
                if (value != 0 && latestValue != 0)
                    return (value - latestValue) / latestValue * 100;
            }
        }
        catch (Exception e)
        {
            return double.NaN;
        }
        return double.NaN;
    }

    public QuoteField GetCalcField()
    {
        return calc_field;
    }
}
