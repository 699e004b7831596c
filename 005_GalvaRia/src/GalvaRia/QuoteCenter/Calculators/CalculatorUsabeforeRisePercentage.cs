/*
 * Computes a US stock's pre-market change in percent against the previous close, substituting the
 * previous close when the pre-market price is a NaN double.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;
using static GalvaRia.ServiceBase.MarketData.QuoteFields;

namespace GalvaRia.QuoteCenter.Calculators;
using System;
/// <summary>
/// 美股盘前涨跌幅  = (UsaBeforePrice(盘前的市价）- preclose(前收价）)/前收盘价   UsaBeforePrice 无值时用前收盘替代
/// </summary>
public class CalculatorUsabeforeRisePercentage : CalculatorBase, ICalculatorInterface
{
    public CalculatorUsabeforeRisePercentage() : base(USaBeforeRisePercentage, new[]
    {
        UsaBeforePrice, //美股盘前交易的市价
        prev_close //前收价
    })
    {
    }

    public object Calculator(Security security)
    {
        try
        {
            var beforPirce = DataPool.GetValue(security, QuoteFields.UsaBeforePrice);
            // Only a NaN double triggers the substitution, which makes the result 0; a null or
            // non-double value skips the formula and ends in NaN.
            if (IsDouble(beforPirce) && double.IsNaN((double)beforPirce))
                beforPirce = DataPool.GetValue(security, prev_close);

            if (IsDouble(beforPirce))
            {
                double prev_closeValue = 0;
                var prev_closeObj = DataPool.GetValue(security, prev_close);
                if (IsDouble(prev_closeObj))
                    prev_closeValue = (double)prev_closeObj;

                var value = (double)beforPirce;
                // A zero price or a missing previous close skips the division and yields NaN; e.g.
                // pre-market 98 and previous close 100 give -2.
                if (value != 0 && prev_closeValue != 0)
                    return (value - prev_closeValue) / prev_closeValue * 100;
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
