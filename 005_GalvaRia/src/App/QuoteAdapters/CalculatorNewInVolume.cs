/*
 * Derives a security's new-in volume as its transaction volume minus its out volume, both read
 * from DataPool. The constructor passes the target field and those two source fields to
 * CalculatorBase.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Calculators;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace App.QuoteAdapters
{
    //新进手数
    sealed class CalculatorNewInVolume : CalculatorBase, ICalculatorInterface
    {
        public CalculatorNewInVolume() : base(QuoteFields.new_in_volume, new QuoteField[] { QuoteFields.transaction_volume, QuoteFields.out_volume })
        {

        }

        public object Calculator(Security security)
        {
            try
            {
                // Both inputs go through ValueAsDouble. If either one comes back NaN, the result
                // is NaN, and any exception also becomes NaN, so callers never see a throw.
                // Example: 1200 transacted and 700 out gives 500.
                double transactionVolume = FieldValueExtension.ValueAsDouble(DataPool.GetValue(security, QuoteFields.transaction_volume));
                double outVolume = FieldValueExtension.ValueAsDouble(DataPool.GetValue(security, QuoteFields.out_volume));
                if (double.IsNaN(transactionVolume) || double.IsNaN(outVolume))
                {
                    return double.NaN;
                }
                return transactionVolume - outVolume;
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        public QuoteField GetCalcField()
        {
            return calc_field;
        }
    }
}
