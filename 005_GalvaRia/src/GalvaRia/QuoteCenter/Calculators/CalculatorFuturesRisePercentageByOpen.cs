/*
 * Computes the percentage change of the latest price from the day's open, dividing by the open's
 * absolute value. It returns NaN for a missing, non-double or zero open.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorFuturesRisePercentageByOpen : CalculatorBase, ICalculatorInterface
    {
        public CalculatorFuturesRisePercentageByOpen() : base(QuoteFields.rise_percentage_byOpen,
            new QuoteField[]
            {
                QuoteFields.latest,
                QuoteFields.open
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
                    // Open stays NaN unless the pooled value passes IsDouble. Since NaN is not
                    // equal to 0, that case goes through the division and comes out NaN.
                    double open = double.NaN;
                    object dopen = DataPool.GetValue(security, QuoteFields.open);
                    if (IsDouble(dopen))
                    {
                        open = (double)dopen;
                    }
                    double _ltp = (double)ltp;
                    // Example: latest 51 and open 50 give 1 / 50 * 100 = 2. An open of 0 returns
                    // NaN rather than an infinite percentage.
                    if (open != 0)
                        return (_ltp - open) / Math.Abs(open) * 100;
                    else if (open == 0)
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
