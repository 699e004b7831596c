/*
 * Computes a futures price change as the latest price minus a reference price that
 * RiseFallReferenceResolver chooses from the previous close and the previous settlement.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Calculators
{
    /// <summary>
    /// 期货 涨跌额
    /// Current.ltp - Current.pre_close
    /// 期货默认：Current.pre_close = PreSettlementPrice
    /// </summary>
    public class CalculatorFuturesRiseAmount : CalculatorBase, ICalculatorInterface   {
        public CalculatorFuturesRiseAmount() : base(QuoteFields.futures_rise_amount,new QuoteField[]{
                        QuoteFields.pre_settlement,
                        QuoteFields.latest,
                        QuoteFields.prev_close
            })
        {
        }

        public object Calculator(Security security)
        {
            try {
                // A null latest price returns NaN at once. A non-null value that fails IsDouble
                // skips the calculation and reaches the NaN at the end.
                object ltp = DataPool.GetValue(security, QuoteFields.latest);
                if (ltp == null) {
                    return double.NaN;
                }
                if (IsDouble(ltp)) {
                    double settlement = double.NaN;
                    object preSettlement = DataPool.GetValue(security, QuoteFields.pre_settlement);
                    if (IsDouble(preSettlement))
                        settlement = (double)preSettlement;
                    object prevClose = DataPool.GetValue(security, QuoteFields.prev_close);
                    // The open price is not consulted here, so NaN fills its slot, and the
                    // strategy is fixed at SettlementPreferred rather than taken from the
                    // security. A close or settlement that fails IsDouble is likewise handed over
                    // as NaN.
                    double preClose = RiseFallReferenceResolver.GetReferencePrice(
                        IsDouble(prevClose) ? (double)prevClose : double.NaN,
                        settlement,
                        double.NaN,
                        RiseFallReferenceStrategy.SettlementPreferred);
                    double _ltp = (double)ltp;
                    // A result is produced only when both the latest and the reference price are
                    // numbers. For example, latest 3520 against reference 3500 gives 20; any other
                    // case, or an exception, yields NaN.
                    if (!double.IsNaN(_ltp) && !double.IsNaN(preClose)) {
                        return _ltp - preClose;
                    }
                }
            } catch  {
                return double.NaN;
            }
            return double.NaN;
        }
        
        public QuoteField GetCalcField() {
            return calc_field;
        }
    }
}
