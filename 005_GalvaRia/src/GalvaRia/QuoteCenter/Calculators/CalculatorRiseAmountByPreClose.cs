/*
 * Computes the change of the latest price from the previous close alone, with no reference
 * resolution. It returns NaN when either price is unavailable.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorRiseAmountByPreClose : CalculatorBase, ICalculatorInterface
    {
        public CalculatorRiseAmountByPreClose() : base(QuoteFields.rise_amount_byPreClose,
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
                    // Previous close starts as NaN and is replaced only by a value that passes
                    // IsDouble. Example: latest 20.5 and previous close 20 give 0.5. A missing
                    // close gives NaN, and so does an exception.
                    double preClose = double.NaN;
                    object sprevClose = DataPool.GetValue(security, QuoteFields.prev_close);
                    if (IsDouble(sprevClose))
                        preClose = (double)sprevClose;
                    double _ltp = (double)ltp;
                    if (!double.IsNaN(_ltp) && !double.IsNaN(preClose))
                    {
                        return _ltp - preClose;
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
