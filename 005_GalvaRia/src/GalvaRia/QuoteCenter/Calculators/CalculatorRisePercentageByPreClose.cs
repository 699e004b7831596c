/*
 * Computes the percentage change of the latest price from the previous close alone, dividing by
 * the close's absolute value. It gives NaN for a missing, non-double or zero close.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorRisePercentageByPreClose : CalculatorBase, ICalculatorInterface
    {
        public CalculatorRisePercentageByPreClose() : base(QuoteFields.rise_percentage_byPreClose,
            new QuoteField[]
            {
                QuoteFields.latest,
                QuoteFields.prev_close
            })
        {
        }

        public object Calculator(Security security)
        {
            try
            {
                object ltp = DataPool.GetValue(security, QuoteFields.latest);
                if (ltp == null)
                {
                    return double.NaN;
                }
                if (IsDouble(ltp))
                {
                    // The close stays NaN unless the pooled value passes IsDouble. NaN is unequal
                    // to 0, so it reaches the division and yields NaN. Example: latest 19 and
                    // close 20 give -1 / 20 * 100 = -5.
                    double preClose = double.NaN;
                    object sprevClose = DataPool.GetValue(security, QuoteFields.prev_close);
                    if (IsDouble(sprevClose))
                        preClose = (double)sprevClose;
                    double _ltp = (double)ltp;
                    if (preClose != 0)
                        return (_ltp - preClose) / Math.Abs(preClose) * 100;
                    else if (preClose == 0)
                    {
                        return double.NaN;
                    }
                }
            }
            catch (Exception)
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
}
