/*
 * Computes a turnover rate as transaction volume times 100 divided by ZYLTGB, both read from
 * DataPool.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    public class CalculatorRealTurnOverRate : CalculatorBase, ICalculatorInterface
    {
        public CalculatorRealTurnOverRate():base(QuoteFields.real_turnover_rate,
                       new QuoteField[] { QuoteFields.transaction_volume ,
                                        QuoteFields.ZYLTGB,})
        {
        }

        public object Calculator(Security security)
        {
            try
            {
                object transaction_volume = DataPool.GetValue(security, QuoteFields.transaction_volume);
                object unit = DataPool.GetValue(security, QuoteFields.ZYLTGB);
                // Both values must pass IsDouble, otherwise the result is NaN. Example: 5000
                // against 1000000 gives 0.5. With ZYLTGB at 0 the double division does not throw;
                // it gives Infinity, or NaN when the volume is also 0.
                if (IsDouble(transaction_volume) && IsDouble(unit))
                {
                    return ((double)transaction_volume * 100 / (double)unit);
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
