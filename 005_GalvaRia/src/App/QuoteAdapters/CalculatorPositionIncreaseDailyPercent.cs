/*
 * Computes the day's percentage change in open position against the previous position, both read
 * from DataPool, and returns NaN whenever the change cannot be formed.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Calculators;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace App.QuoteAdapters
{
    //增仓幅度
    sealed class CalculatorPositionIncreaseDailyPercent : CalculatorBase, ICalculatorInterface
    {
        public CalculatorPositionIncreaseDailyPercent() : base(QuoteFields.position_increase_daily_percent, new QuoteField[] { QuoteFields.position, QuoteFields.pre_posistion })
        {

        }

        public object Calculator(Security security)
        {
            try
            {
                double position = DataPool.GetDoubleValue(security, QuoteFields.position);
                double pre_posistion = DataPool.GetDoubleValue(security, QuoteFields.pre_posistion);
                // A zero or NaN previous position would divide to infinity or NaN, so NaN is
                // returned early. A NaN current position still flows through to NaN. Example: 1100
                // now and 1000 before gives 100 / 1000 * 100 = 10.
                if (pre_posistion == 0 || double.IsNaN(pre_posistion))
                {
                    return double.NaN;
                }
                return (position - pre_posistion) / pre_posistion * 100;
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
