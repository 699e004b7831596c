/*
 * Computes futures percentage change: the latest price minus a reference price, divided by the
 * reference's absolute value, times 100. The reference is chosen by RiseFallReferenceResolver
 * under SettlementPreferred from the previous close and previous settlement.
 */
using System;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    /// <summary>
    /// 期货 涨跌幅
    /// (Current.ltp - Current.pre_close)/Current.pre_close * 100
    /// 期货默认：Current.pre_close = PreSettlementPrice
    /// </summary>
    public class CalculatorFuturesRisePercentage : CalculatorBase, ICalculatorInterface
    {
        public CalculatorFuturesRisePercentage() : base(QuoteFields.futures_rise_percentage,new QuoteField[]{
                        QuoteFields.pre_settlement,
                        QuoteFields.latest,
                        QuoteFields.prev_close
            })
        {
        }

        public object Calculator(Security security)
        {
            try {
                object ltp = DataPool.GetValue(security, QuoteFields.latest);
                if (ltp == null) {
                    return double.NaN;
                }
                if (IsDouble(ltp)) {
                    object preSettlement = DataPool.GetValue(security, QuoteFields.pre_settlement);
                    // A settlement or close that fails IsDouble is passed on as NaN, and the open
                    // slot is always NaN here.
                    double settlement = IsDouble(preSettlement) ? (double)preSettlement : double.NaN;
                    object prevClose = DataPool.GetValue(security, QuoteFields.prev_close);
                    double preClose = RiseFallReferenceResolver.GetReferencePrice(
                        IsDouble(prevClose) ? (double)prevClose : double.NaN,
                        settlement,
                        double.NaN,
                        RiseFallReferenceStrategy.SettlementPreferred);
                    double _ltp = (double)ltp;
                    // A zero reference returns NaN instead of dividing. A NaN reference compares
                    // unequal to 0, so it takes the division branch and still yields NaN. Dividing
                    // by the absolute value keeps the sign tied to the price move: latest -90
                    // against reference -100 gives 10 / 100 * 100 = 10, a rise.
                    if(preClose!= 0)
                        return (_ltp - preClose) / Math.Abs(preClose) * 100;
                    else if(preClose == 0) {
                        return double.NaN;
                    }
                }
            } catch {
                return double.NaN;
            }
            return double.NaN;
        }

        public QuoteField GetCalcField() {
            return calc_field;
        }
    }
}
