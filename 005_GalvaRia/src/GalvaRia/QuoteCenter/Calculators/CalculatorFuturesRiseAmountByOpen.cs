/*
 * Computes the change of a security's latest price from the day's open, returning NaN when either
 * price is missing or not a double.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorFuturesRiseAmountByOpen : CalculatorBase, ICalculatorInterface
    {
        public CalculatorFuturesRiseAmountByOpen() : base(QuoteFields.rise_amount_byOpen,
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
                    // Open starts as NaN and is replaced only by a value that passes IsDouble, so
                    // a missing open fails the NaN check below. Example: latest 52.3 and open 50
                    // give about 2.3; an exception also yields NaN.
                    double open = double.NaN;
                    object dopen = DataPool.GetValue(security, QuoteFields.open);
                    if (IsDouble(dopen))
                    {
                        open = (double)dopen;
                    }
                    double _ltp = (double)ltp;
                    if (!double.IsNaN(_ltp) && !double.IsNaN(open))
                    {
                        return _ltp - open;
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
