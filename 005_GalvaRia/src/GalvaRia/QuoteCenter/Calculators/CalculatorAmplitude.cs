/*
 * Computes a security's price amplitude, (high − low) divided by the absolute previous close,
 * times 100, from three DataPool values.
 */
using System;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorAmplitude : CalculatorBase, ICalculatorInterface
    {
        public CalculatorAmplitude() : base(QuoteFields.amplitude,new QuoteField []{QuoteFields.high,
                        QuoteFields.low,QuoteFields.prev_close})
        {
            
        }

        public object Calculator(Security security)
        {
            try
            {
                object high = DataPool.GetValue(security, QuoteFields.high);
                object low = DataPool.GetValue(security, QuoteFields.low);
                object preClose = DataPool.GetValue(security, QuoteFields.prev_close);
                // All three values must pass IsDouble before being cast; otherwise execution falls
                // through to the NaN at the end. A zero previous close returns 0 instead of
                // dividing. Example: high 10.5, low 9.5 and previous close 10 give 1 / 10 * 100 =
                // 10.
                if (IsDouble(high) && IsDouble(low) && IsDouble(preClose))
                {
                    double _preClose = (double)preClose;
                    if (_preClose == 0)
                        return 0;
                    else
                        return ((double)high - (double)low) / (Math.Abs((double)preClose)) * 100;
                }
            }
            catch (Exception)
            {
                return double.NaN;
            }
            return double.NaN;
        }

        public QuoteField GetCalcField() {
            return calc_field;
        }
    }
}
